namespace Talnomex.Dashboard.Backend.Services;

/// <summary>A stored procedure, or a table it reads or writes, is missing from the company database.</summary>
public class StoredProcedureDependencyException(string message, IReadOnlyList<string> missingProcedures, IReadOnlyList<string> missingDependencies) : Exception(message)
{
    public IReadOnlyList<string> MissingProcedures { get; } = missingProcedures;
    public IReadOnlyList<string> MissingDependencies { get; } = missingDependencies;
}
