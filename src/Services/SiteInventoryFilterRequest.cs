namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Filters and paging for the site inventory list.
/// </summary>
public class SiteInventoryFilterRequest
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public string? Search { get; set; }
    public int? SiteCode { get; set; }
    public int? Warehouse { get; set; }
    public int? Category { get; set; }
    public bool SerializedOnly { get; set; }
    public bool AvailableOnly { get; set; }
}
