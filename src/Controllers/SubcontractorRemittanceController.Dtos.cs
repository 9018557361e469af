namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SubcontractorRemittanceController
    {
        // ── DTOs ──────────────────────────────────────────────────────────────────

        public class SubcontractorSummaryDto
        {
            public string CrNumber { get; set; } = string.Empty;
            public string CrName { get; set; } = string.Empty;
            public string? DieselLinkAccount { get; set; }
            public string? MaintenanceLinkAccount { get; set; }
            public string? BankName { get; set; }
            public string? BranchName { get; set; }
            public string? BranchCode { get; set; }
            public string? AccountNo { get; set; }
            public string? AccountingCode { get; set; }
            public decimal UpfrontCreditLimit { get; set; }
            public string Suspended { get; set; } = "N";
        }

        public class RemittanceLookupItemDto
        {
            public int AutoNo { get; set; }
            public string SubCode { get; set; } = string.Empty;
            public string SubName { get; set; } = string.Empty;
            public DateTime? CreateDate { get; set; }
            public string Completed { get; set; } = "N";
            public DateTime? CompletedDate { get; set; }
            public decimal LoadsTotal { get; set; }
            public decimal DieselTotal { get; set; }
            public decimal MaintenanceTotal { get; set; }
            public decimal SettlementTotal { get; set; }
            public decimal PayTotal { get; set; }
            public string Payment { get; set; } = "N";
            public DateTime? PaymentDate { get; set; }
            public string TransferPay { get; set; } = "N";
            public DateTime? TransferDay { get; set; }
            public string? CreateUser { get; set; }
            public string Status { get; set; } = "In Progress";
            public bool IsLocked { get; set; }
        }

        public class RemittanceGridStatsDto
        {
            public int TotalCount { get; set; }
            public decimal TotalAmount { get; set; }
            public int InProgressCount { get; set; }
            public decimal InProgressTotal { get; set; }
            public int ReadyForPaymentCount { get; set; }
            public decimal ReadyForPaymentTotal { get; set; }
            public int PaidCount { get; set; }
            public decimal PaidTotal { get; set; }
            public int CompletedCount { get; set; }
            public decimal CompletedTotal { get; set; }
        }

        public class RemittanceGridResponseDto
        {
            public RemittanceGridStatsDto Stats { get; set; } = new RemittanceGridStatsDto();
            public List<RemittanceLookupItemDto> Items { get; set; } = new List<RemittanceLookupItemDto>();
            public int FilteredCount { get; set; }
        }

        public class LoadAllocationItemDto
        {
            public int LoadConNo { get; set; }
            public string SubCode { get; set; } = string.Empty;
            public string InvoiceNo { get; set; } = string.Empty;
            public DateTime? InvoiceDate { get; set; }
            public DateTime? LoadDate { get; set; }
            public decimal Amount { get; set; }
            public decimal StPayment { get; set; }
            public decimal Spayment { get; set; }
            public decimal AmountDue { get; set; }
            public decimal PaymentAmount { get; set; }
            public DateTime? DateReceived { get; set; }
            public DateTime? DateDue { get; set; }
            public string Cpayed { get; set; } = "N";
            public string Cinvoiced { get; set; } = "N";
            public string ClientInvoiceNo { get; set; } = string.Empty;
            public int RemittanceNo { get; set; }
            public string ContractName { get; set; } = string.Empty;
            public int RouteNo { get; set; }
            public bool IsAllocated { get; set; }
            public bool IsFullPayment { get; set; }
        }

        public class AuditAllocationItemDto
        {
            public int AutoNo { get; set; }
            public int SystemType { get; set; }
            public string TranType { get; set; } = string.Empty;
            public string TranNo { get; set; } = string.Empty;
            public string Account { get; set; } = string.Empty;
            public DateTime? TranDate { get; set; }
            public DateTime? DueDate { get; set; }
            public decimal TotalAmount { get; set; }
            public decimal TPayAmount { get; set; }
            public decimal BalanceDue { get; set; }
            public decimal TBalanceDue { get; set; }
            public decimal PaymentAmount { get; set; }
            public int RemittanceNo { get; set; }
            public string FullPaid { get; set; } = "N";
            public bool IsAllocated { get; set; }
            public bool IsFullPayment { get; set; }
        }

        public class RemittanceAllocationsResultDto
        {
            public string SubCode { get; set; } = string.Empty;
            public string SubName { get; set; } = string.Empty;
            public string? DieselLinkAccount { get; set; }
            public string? MaintenanceLinkAccount { get; set; }
            public int? RemittanceNo { get; set; }
            public DateTime DueDate { get; set; }
            public string Status { get; set; } = "New";
            public bool IsLocked { get; set; }
            public decimal LoadsNotInvoiced { get; set; }
            public decimal LoadsInvoiced { get; set; }
            public List<LoadAllocationItemDto> Loads { get; set; } = new List<LoadAllocationItemDto>();
            public List<AuditAllocationItemDto> DieselInvoices { get; set; } = new List<AuditAllocationItemDto>();
            public List<AuditAllocationItemDto> MaintenanceInvoices { get; set; } = new List<AuditAllocationItemDto>();
            public List<string> RouteGroups { get; set; } = new List<string>();
            public decimal UpfrontPayments { get; set; }
            public decimal Settlement { get; set; }
            public DateTime? AllocateForPaymentDate { get; set; }
        }

        public class SaveRemittanceRequest
        {
            public int RemittanceNo { get; set; }
            public string SubCode { get; set; } = string.Empty;
            public DateTime RemittanceDate { get; set; }
            public decimal LoadsTotal { get; set; }
            public decimal DieselTotal { get; set; }
            public decimal MaintenanceTotal { get; set; }
            public decimal UpfrontPayments { get; set; }
            public decimal SettlementTotal { get; set; }
            public decimal PayTotal { get; set; }

            public List<LoadAllocationItemDto> Loads { get; set; } = new List<LoadAllocationItemDto>();
            public List<AuditAllocationItemDto> DieselInvoices { get; set; } = new List<AuditAllocationItemDto>();
            public List<AuditAllocationItemDto> MaintenanceInvoices { get; set; } = new List<AuditAllocationItemDto>();
        }

        public class AllocatePaymentRequest
        {
            public int RemittanceNo { get; set; }
            public DateTime PaymentDate { get; set; }
        }
    }
}
