namespace Talnomex.Dashboard.Backend.Services;

/// <summary>The date range (and optionally one customer) whose monthly complaint snapshots are rebuilt.</summary>
public sealed class CustomerComplaintSyncRequest(DateTime? startDate, DateTime? endDate, string? customerCode)
{
    public DateTime? StartDate { get; } = startDate;
    public DateTime? EndDate { get; } = endDate;
    public string? CustomerCode { get; } = customerCode;
}
