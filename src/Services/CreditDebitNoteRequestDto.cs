namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// A diesel credit or debit note (DC, DD, CC, CD) for api/invoices/credit-debit-notes, stored in
    /// diesel_credit_debit_notes.
    /// </summary>
    public class CreditDebitNoteRequestDto
    {
        public string? NoteNo { get; set; }
        public string? NoteType { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public string? AccountName { get; set; }
        public DateTime NoteDate { get; set; } = DateTime.Today;
        public string? VehicleRegNo { get; set; }
        public string? DepotCode { get; set; }
        public string? DepotName { get; set; }
        public string? RefOrderNo { get; set; }
        public decimal Liters { get; set; }
        public decimal PricePerLiter { get; set; }
        public decimal SubTotal { get; set; }
        public decimal VatRate { get; set; } = 15m;
        public decimal VatAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public string? Reason { get; set; }
        public string? CreatedByUser { get; set; }
    }
}
