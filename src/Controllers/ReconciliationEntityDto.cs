namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// One client, subcontractor, fleet vehicle or depot of a statement reconciliation, with its
    /// transactions and running balance.
    /// </summary>
    public class ReconciliationEntityDto
    {
        public string EntityCode { get; set; } = string.Empty;
        public string EntityName { get; set; } = string.Empty;
        public int LoadsCount { get; set; }
        public decimal LoadsAmountExcl { get; set; }
        public decimal LoadsVatAmount { get; set; }
        public decimal LoadsAmountIncl { get; set; }
        public int DieselCount { get; set; }
        public decimal DieselAmountExcl { get; set; }
        public decimal DieselVatAmount { get; set; }
        public decimal DieselAmountIncl { get; set; }
        public int LinkedCreditNotesCount { get; set; }
        public decimal LinkedCreditNotesAmountExcl { get; set; }
        public decimal LinkedCreditNotesAmountIncl { get; set; }
        public int LinkedPaymentsCount { get; set; }
        public decimal LinkedPaymentsAmountIncl { get; set; }
        public int OrphanCreditNotesCount { get; set; }
        public decimal OrphanCreditNotesAmountExcl { get; set; }
        public decimal OrphanCreditNotesAmountIncl { get; set; }
        public int OrphanPaymentsCount { get; set; }
        public decimal OrphanPaymentsAmountIncl { get; set; }
        public decimal Balance { get; set; }
        public List<LinkedTransactionDto> Transactions { get; set; } = new();
    }
}
