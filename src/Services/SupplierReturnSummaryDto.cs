namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// One posted return to a supplier (credit note), summed over its stock transaction lines.
/// </summary>
public class SupplierReturnSummaryDto
{
    public string CreditNoteNo { get; set; } = string.Empty;
    public string SupplierCode { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public DateTime ReturnDate { get; set; }
    public int SiteCode { get; set; }
    public string? SiteName { get; set; }
    public string? Reason { get; set; }
    public int LineCount { get; set; }
    public decimal TotalQty { get; set; }
    public decimal TotalCreditExcl { get; set; }
    public decimal TotalCreditIncl { get; set; }
}
