namespace Talnomex.Dashboard.Backend.Constants;

/// <summary>
/// Permission names. Endpoints name them as authorization policies (nameof), which Program.cs
/// registers.
/// </summary>
public static class Permissions
{
    public static class Configuration
    {
        public const string EditDepotFuel = nameof(EditDepotFuel);
    }
}
