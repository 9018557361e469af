namespace Talnomex.Dashboard.Backend.Services;

/// <summary>Filters and page of the process-run history list; a filter left empty or "ALL" is not applied.</summary>
public class ProcessRunHistoryQuery
{
    public string? ProcessKey { get; set; }
    public string? Status { get; set; }
    public string? TriggerType { get; set; }
    public string? Search { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}
