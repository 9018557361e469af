namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// One line of a statement reconciliation: a load, a diesel issue, a credit note or a payment,
    /// with the credit notes and payments linked to it.
    /// </summary>
    public class LinkedTransactionDto
    {
        public string TransactionId { get; set; } = string.Empty;
        public int IntID { get; set; }
        public int AutoNo { get; set; }
        public string Module { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public DateTime? Date { get; set; }
        public string Reference { get; set; } = string.Empty;
        public string LoadConNo { get; set; } = string.Empty;
        public string OrderNo { get; set; } = string.Empty;
        public string CompCode { get; set; } = string.Empty;
        public string CompName { get; set; } = string.Empty;
        public string SubCrName { get; set; } = string.Empty;
        public string EntityType { get; set; } = string.Empty;
        public string EntityCode { get; set; } = string.Empty;
        public string InvoiceNo { get; set; } = string.Empty;
        public string ConNumber { get; set; } = string.Empty;
        public string OriginalInvoiceNo { get; set; } = string.Empty;
        public DateTime? PaymentDate { get; set; }
        public decimal Amount { get; set; }
        public decimal TotalSalesAmount { get; set; }
        public decimal AmountExcl { get; set; }
        public decimal VatAmount { get; set; }
        public decimal AmountIncl { get; set; }
        public string ReturnType { get; set; } = string.Empty;
        public decimal Tonnes { get; set; }
        public decimal AllocatedCreditsExcl { get; set; }
        public decimal AllocatedCreditsIncl { get; set; }
        public decimal Balance { get; set; }
        public string FleetCode { get; set; } = string.Empty;
        public string FleetNumber { get; set; } = string.Empty;
        public string VehicleReg { get; set; } = string.Empty;
        public string VehicleType { get; set; } = string.Empty;
        public string DriverCode { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public decimal FuelPriceCperL { get; set; }
        public decimal Quantity { get; set; }
        public decimal SettledQuantity { get; set; }
        public string DepotCode { get; set; } = string.Empty;
        public string DepotName { get; set; } = string.Empty;
        public string TransactionStatus { get; set; } = string.Empty;
        public decimal CollectedDieselCost { get; set; }
        public string LoadRef { get; set; } = string.Empty;
        public bool IsOrphanCredit { get; set; }
        public string OrphanReason { get; set; } = string.Empty;
        public List<LinkedCreditNoteDto> LinkedCreditNotes { get; set; } = new();
        public List<LinkedPaymentDto> LinkedPayments { get; set; } = new();
    }
}
