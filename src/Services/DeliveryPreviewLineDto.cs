namespace Talnomex.Dashboard.Backend.Services;

public class DeliveryPreviewLineDto
{
    public int AutoNo { get; set; }
    public string StockCode { get; set; } = string.Empty;
    public string StockDescription { get; set; } = string.Empty;
    public decimal OrderedQty { get; set; }
    public decimal DeliveredQty { get; set; }
    public decimal RemainingQty { get; set; }
    public decimal StockUnitPrice { get; set; }
    public decimal VatPerc { get; set; }
    public int WarehouseNo { get; set; }
    public bool Serialized { get; set; }
}
