namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// An approved purchase order that still has goods to receive, with its line totals.
/// </summary>
public class PendingDeliveryOrderDto
{
    public int OrderNo { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public int SiteCode { get; set; }
    public string? SiteName { get; set; }
    public decimal TotalCostExcl { get; set; }
    public decimal TotalCostIncl { get; set; }
    public string Completed { get; set; } = "N";
    public int TotalItems { get; set; }
    public decimal TotalOrderedQty { get; set; }
    public decimal TotalDeliveredQty { get; set; }
    public decimal TotalRemainingQty { get; set; }
}
