namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Outcome of a bulk site link update: counts of linked and unlinked items and the skipped ones.
/// </summary>
public class BulkSiteLinkResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public int LinkedCount { get; set; }
    public int UnlinkedCount { get; set; }
    public List<string> Warnings { get; set; } = new();
}
