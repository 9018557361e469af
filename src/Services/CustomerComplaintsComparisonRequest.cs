namespace Talnomex.Dashboard.Backend.Services;

/// <summary>A month (yyyymm) and/or a year (yyyy) whose complaint metrics are compared per customer.</summary>
public sealed class CustomerComplaintsComparisonRequest(int? monthKey, int? yearKey, IReadOnlyCollection<string>? statusFilter, string? customerCode)
{
    public int? MonthKey { get; } = monthKey;
    public int? YearKey { get; } = yearKey;
    public IReadOnlyCollection<string>? StatusFilter { get; } = statusFilter;
    public string? CustomerCode { get; } = customerCode;
}
