namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// A purchase order header with its lines, as shown before goods are received against it.
/// </summary>
public class DeliveryPreviewDto
{
    public int OrderNo { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public int SiteCode { get; set; }
    public DateTime OrderDate { get; set; }
    public List<DeliveryPreviewLineDto> Lines { get; set; } = new();
}
