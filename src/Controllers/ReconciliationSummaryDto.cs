namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Totals over the entities of a loads or diesel statement reconciliation.
    /// </summary>
    public class ReconciliationSummaryDto
    {
        public int EntityCount { get; set; }
        public int LoadsCount { get; set; }
        public decimal LoadsTotalExcl { get; set; }
        public decimal LoadsTotalVat { get; set; }
        public decimal LoadsTotalIncl { get; set; }
        public int DieselCount { get; set; }
        public decimal DieselTotalExcl { get; set; }
        public decimal DieselTotalVat { get; set; }
        public decimal DieselTotalIncl { get; set; }
        public int CreditNotesCount { get; set; }
        public decimal CreditNotesTotalExcl { get; set; }
        public decimal CreditNotesTotalIncl { get; set; }
        public int PaymentsCount { get; set; }
        public decimal PaymentsTotalIncl { get; set; }
        public int OrphanCreditNotesCount { get; set; }
        public decimal OrphanCreditNotesTotalExcl { get; set; }
        public decimal OrphanCreditNotesTotalIncl { get; set; }
        public int OrphanPaymentsCount { get; set; }
        public decimal OrphanPaymentsTotalIncl { get; set; }
        public decimal TotalBalance { get; set; }
    }
}
