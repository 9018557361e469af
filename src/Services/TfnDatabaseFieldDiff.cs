namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// One column of a dry-run preview: its current value, what TFN holds, the value a sync would
/// write and whether (and how) it would change.
/// </summary>
public class TfnDatabaseFieldDiff
{
    public string Column { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public object? CurrentValue { get; set; }
    public object? TfnValue { get; set; }
    public object? ProposedValue { get; set; }
    public bool WillChange { get; set; }
    public string ChangeType { get; set; } = "Unchanged";
}
