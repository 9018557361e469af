namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>A payment row (table payment) that the wash bay's InvoiceCustomer endpoint inserts.</summary>
public class Payment
{
    public int Id { get; set; }
    public string JobCardNo { get; set; }
    public int UserId { get; set; }
    public string PaymentMethod { get; set; }
    public decimal Amount { get; set; }
    public string ReceiptNumber { get; set; }
    public bool IsService { get; set; }
    public decimal ServiceCharge { get; set; }
    public string ServiceOrderNo { get; set; }
    public bool IsClosed { get; set; }
    public string LSONo { get; set; }
}
