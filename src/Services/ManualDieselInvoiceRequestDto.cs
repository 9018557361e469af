namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// A standalone diesel invoice captured by hand (api/invoices/manual), stored in diesel_invoices.
    /// </summary>
    public class ManualDieselInvoiceRequestDto
    {
        public string InvoiceNo { get; set; } = string.Empty;
        public string? InvoiceType { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public string? AccountName { get; set; }
        public DateTime InvoiceDate { get; set; } = DateTime.Today;
        public string? VehicleRegNo { get; set; }
        public string? DepotCode { get; set; }
        public string? DepotName { get; set; }
        public decimal Liters { get; set; }
        public decimal PricePerLiter { get; set; }
        public decimal SubTotal { get; set; }
        public decimal VatAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public string? Notes { get; set; }
        public string? CreatedByUser { get; set; }
    }
}
