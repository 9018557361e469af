using System.Reflection;

namespace Talnomex.Fleetwise.Classes;

/// <summary>Name and version of the running program, for document footers.</summary>
public class AppDataAccess
{
    public static AppDataAccess Instance { get; } = new();

    public string? appName { get; } = Assembly.GetEntryAssembly()?.GetName().Name;

    public string? appVersion { get; } = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
}
