namespace Talnomex.Dashboard.Backend.Services;

/// <summary>Customer complaint ranking over a date range; a null filter or code means all.</summary>
public sealed class CustomerInteractionTrendRequest(DateTime? dateFrom, DateTime? dateTo, IReadOnlyCollection<string>? statusFilter, string? customerCode)
{
    public DateTime? DateFrom { get; } = dateFrom;
    public DateTime? DateTo { get; } = dateTo;
    public IReadOnlyCollection<string>? StatusFilter { get; } = statusFilter;
    public string? CustomerCode { get; } = customerCode;
}
