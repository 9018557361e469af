/*
 * Nested classes of the customer reports controller that carry report data between the controller
 * and its callers; they hold data and no behaviour apart from three derived totals on the
 * statement invoice. The account scope groups one customer's accounts with nullable system
 * settings and two filter strings. The other classes shape period pickers, type lookups,
 * age-analysis summaries and rows, detail-ledger entries with their grouped lines, statement
 * invoices with their allocations, unallocated credits, statement aging and summary totals, and
 * opening-balance rows. Nesting ties each type to the controller, so outside code names it through
 * the controller.
 */
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class CustomerReportsController : ControllerBase
{
    /// <summary>
    /// Collects one customer's code, name and type with the list of account codes they cover. Its
    /// string and list properties start empty rather than null, except LinkedCrNumber.
    /// </summary>
    public class CustomerAccountScope
    {
        public string OriginalDebCode { get; set; } = string.Empty;
        public string DebName { get; set; } = string.Empty;
        public int DebType { get; set; }
        /// <summary>
        /// Starts as an empty list, so code can add accounts without a null check; an empty list
        /// means no accounts.
        /// </summary>
        public List<string> Accounts { get; set; } = new();
        /// <summary>
        /// Has no initializer, so it is null unless assigned, unlike the string properties around
        /// it.
        /// </summary>
        public string LinkedCrNumber { get; set; }
        /// <summary>
        /// Nullable, so a missing value stays distinct from any real system number, including zero.
        /// </summary>
        public int? EffectiveSystemType { get; set; }
        /// <summary>
        /// The audit and unallocated filters are separate strings that default to empty.
        /// </summary>
        public string SystemFilterAudit { get; set; } = string.Empty;
        public string SystemFilterUnall { get; set; } = string.Empty;
    }

    /// <summary>
    /// One selectable period, with the earliest and latest dates seen and a transaction count; both
    /// dates are nullable and stay null when no date is set.
    /// </summary>
    public class CustomerPeriodOptionDto
    {
        public int Period { get; set; }
        public string Label { get; set; } = string.Empty;
        public DateTime? MinDate { get; set; }
        public DateTime? MaxDate { get; set; }
        public int TransactionCount { get; set; }
    }

    /// <summary>
    /// Pairs a numeric customer type with its description.
    /// </summary>
    public class CustomerTypeLookupDto
    {
        public int TypeNo { get; set; }
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// Pairs a numeric system number with a description and a section name.
    /// </summary>
    public class SystemTypeLookupDto
    {
        public int SystemNo { get; set; }
        public string Description { get; set; } = string.Empty;
        public string Section { get; set; } = string.Empty;
    }

    /// <summary>
    /// One customer entry for a lookup; CustomerTypeName defaults to "Customers" and Suspended to
    /// "N" until set.
    /// </summary>
    public class CustomerLookupItemDto
    {
        public string DebCode { get; set; } = string.Empty;
        public string DebName { get; set; } = string.Empty;
        public int CustomerType { get; set; }
        public string CustomerTypeName { get; set; } = "Customers";
        public string Suspended { get; set; } = "N";
        public decimal CreditLimit { get; set; }
    }

    /// <summary>
    /// Holds grand totals for an age analysis, an account count and an overdue count. Both a
    /// 180-plus and a 150-plus total are kept as separate fields.
    /// </summary>
    public class CustomerAgeAnalysisSummaryDto
    {
        public int TotalAccounts { get; set; }
        public int OverdueAccounts { get; set; }
        public decimal TotalCurrent { get; set; }
        public decimal Total30Days { get; set; }
        public decimal Total60Days { get; set; }
        public decimal Total90Days { get; set; }
        public decimal Total120Days { get; set; }
        public decimal Total150Days { get; set; }
        public decimal Total180PlusDays { get; set; }
        public decimal Total150PlusDays { get; set; }
        public decimal TotalAuditedBalance { get; set; }
        public decimal TotalUnallocated { get; set; }
        public decimal TotalNetBalance { get; set; }
    }

    /// <summary>
    /// One customer's age-analysis line. The contact fields and Acc have no initializer and are
    /// null until set, while RiskStatus starts as "CURRENT".
    /// </summary>
    public class CustomerAgeAnalysisRowDto
    {
        public string DebCode { get; set; } = string.Empty;
        public string DebName { get; set; } = string.Empty;
        public string ContactPerson { get; set; }
        public string TelNo { get; set; }
        public string Email { get; set; }
        public int CustomerType { get; set; }
        public string CustomerTypeName { get; set; } = "Customers";
        public string Suspended { get; set; } = "N";
        public decimal CreditLimit { get; set; }
        public string Acc { get; set; }
        public decimal CurrentAmount { get; set; }
        public decimal ThirtyDays { get; set; }
        public decimal SixtyDays { get; set; }
        public decimal NinetyDays { get; set; }
        public decimal OneTwentyDays { get; set; }
        public decimal OneFiftyDays { get; set; }
        public decimal OneEightyPlusDays { get; set; }
        public decimal OneFiftyPlusDays { get; set; }
        public decimal TotalAuditedBalance { get; set; }
        public decimal UnallocatedAmount { get; set; }
        public decimal NetBalanceDue { get; set; }
        public string RiskStatus { get; set; } = "CURRENT";
        /// <summary>
        /// Nullable; AgeGroupDescription also has no default, so both stay null until assigned.
        /// </summary>
        public int? AgeGroup { get; set; }
        public string AgeGroupDescription { get; set; }
        public int OverdueDays { get; set; }
    }

    /// <summary>
    /// A single ledger line. It has the same fields as the transaction below, minus the running
    /// balance and grouping fields; Source defaults to "AUDIT".
    /// </summary>
    public class CustomerDetailLedgerTransactionLineDto
    {
        public string Source { get; set; } = "AUDIT";
        public int AutoNo { get; set; }
        public DateTime TranDate { get; set; }
        public int Period { get; set; }
        public string TranType { get; set; } = string.Empty;
        public string DocTypeName { get; set; } = string.Empty;
        public string TranNo { get; set; } = string.Empty;
        public string LinkedInvNo { get; set; } = string.Empty;
        public int LoadDieselOrder { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string TranUser { get; set; } = string.Empty;
        public int SystemType { get; set; }
        public string SystemName { get; set; } = string.Empty;
        public decimal Subtotal { get; set; }
        public decimal VatAmount { get; set; }
        public decimal DebitAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public decimal NetAmount { get; set; }
    }

    /// <summary>
    /// A ledger entry that may stand for one line or a group of lines; LineCount starts at 1 and
    /// IsConsolidated at false, and Lines starts empty.
    /// </summary>
    public class CustomerDetailLedgerTransactionDto
    {
        public string Source { get; set; } = "AUDIT";
        public int AutoNo { get; set; }
        public DateTime TranDate { get; set; }
        public int Period { get; set; }
        public string TranType { get; set; } = string.Empty;
        public string DocTypeName { get; set; } = string.Empty;
        public string TranNo { get; set; } = string.Empty;
        public string LinkedInvNo { get; set; } = string.Empty;
        public int LoadDieselOrder { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string TranUser { get; set; } = string.Empty;
        public int SystemType { get; set; }
        public string SystemName { get; set; } = string.Empty;
        public decimal Subtotal { get; set; }
        public decimal VatAmount { get; set; }
        public decimal DebitAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public decimal NetAmount { get; set; }
        /// <summary>
        /// Stored as given and not computed from the other amounts in this class.
        /// </summary>
        public decimal RunningBalance { get; set; }
        public int LineCount { get; set; } = 1;
        public bool IsConsolidated { get; set; }
        public List<CustomerDetailLedgerTransactionLineDto> Lines { get; set; } = new();
    }

    /// <summary>
    /// One amount applied against a statement invoice, with a flag for whether it falls inside the
    /// period. TranType defaults to "DE" and DocTypeName to "Customer Payment".
    /// </summary>
    public class CustomerStatementInvoiceAllocationDto
    {
        public string Source { get; set; } = "AUDIT";
        public int AutoNo { get; set; }
        public DateTime TranDate { get; set; }
        public string TranNo { get; set; } = string.Empty;
        public string TranType { get; set; } = "DE";
        public string DocTypeName { get; set; } = "Customer Payment";
        public decimal AppliedAmount { get; set; }
        public bool IsPeriodActivity { get; set; }
        public string Reason { get; set; } = string.Empty;
        /// <summary>
        /// A stored value; nothing in this class derives it from AppliedAmount.
        /// </summary>
        public decimal RunningItemBalance { get; set; }
    }

    /// <summary>
    /// A statement invoice whose debit adjustments and credits are split into prior and period
    /// parts. TranType defaults to "DI", Status to "OPEN", and AgingCategory to "Current".
    /// </summary>
    public class CustomerStatementInvoiceDto
    {
        public int AutoNo { get; set; }
        public DateTime TranDate { get; set; }
        public int Period { get; set; }
        public string TranNo { get; set; } = string.Empty;
        public string TranType { get; set; } = "DI";
        public string DocTypeName { get; set; } = "Customer Invoice";
        public string OrderNo { get; set; } = string.Empty;
        public string WaybillNo { get; set; } = string.Empty;
        public int LoadDieselOrder { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int SystemType { get; set; }
        public string TranUser { get; set; } = string.Empty;
        public string SystemName { get; set; } = "General";
        public decimal Subtotal { get; set; }
        public decimal VatAmount { get; set; }
        public decimal OriginalAmount { get; set; }
        public decimal PriorDebitAdjustments { get; set; }
        public decimal PeriodDebitAdjustments { get; set; }
        /// <summary>
        /// Read-only and recomputed on every read: with PriorDebitAdjustments 50 and
        /// PeriodDebitAdjustments 25 this returns 75.
        /// </summary>
        public decimal TotalDebitAdjustments => PriorDebitAdjustments + PeriodDebitAdjustments;
        /// <summary>
        /// Adds the adjustments to the original amount: OriginalAmount 1000 with the 75 above gives
        /// 1075.
        /// </summary>
        public decimal AdjustedOriginalAmount => OriginalAmount + TotalDebitAdjustments;
        public decimal PriorCredits { get; set; }
        public decimal PeriodCredits { get; set; }
        /// <summary>
        /// Read-only sum of the prior and period credits; for example, 200 prior and 300 period
        /// give 500.
        /// </summary>
        public decimal TotalCredits => PriorCredits + PeriodCredits;
        /// <summary>
        /// Set directly, not derived from AdjustedOriginalAmount or TotalCredits, so it only
        /// matches them if the caller makes it match.
        /// </summary>
        public decimal RemainingBalance { get; set; }
        public int AgeDays { get; set; }
        public string AgingCategory { get; set; } = "Current";
        public string Status { get; set; } = "OPEN";
        public bool HasPeriodActivity { get; set; }
        /// <summary>
        /// Starts as an empty list, so an invoice with no allocations serialises an empty
        /// collection rather than null.
        /// </summary>
        public List<CustomerStatementInvoiceAllocationDto> Allocations { get; set; } = new();
    }

    /// <summary>
    /// A credit not matched to any invoice; Source defaults to "UNALL", TranType to "DE" and
    /// SystemName to "General".
    /// </summary>
    public class CustomerStatementUnallocatedCreditDto
    {
        public string Source { get; set; } = "UNALL";
        public int AutoNo { get; set; }
        public DateTime TranDate { get; set; }
        public int Period { get; set; }
        public string TranType { get; set; } = "DE";
        public string DocTypeName { get; set; } = "Unallocated Payment / Receipt";
        public string TranNo { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string TranUser { get; set; } = string.Empty;
        public int SystemType { get; set; }
        public string SystemName { get; set; } = "General";
    }

    /// <summary>
    /// Statement aging buckets plus gross, unallocated-credit and net totals, all stored values
    /// with no computed properties.
    /// </summary>
    public class CustomerStatementAgingSummaryDto
    {
        public decimal Current { get; set; }
        public decimal ThirtyDays { get; set; }
        public decimal SixtyDays { get; set; }
        public decimal NinetyDays { get; set; }
        public decimal OneTwentyDays { get; set; }
        public decimal OneFiftyDays { get; set; }
        public decimal OneEightyPlusDays { get; set; }
        public decimal TotalGrossOutstanding { get; set; }
        public decimal TotalUnallocatedCredits { get; set; }
        public decimal TotalNetDue { get; set; }
    }

    /// <summary>
    /// Statement totals; Aging starts as a new, all-zero aging summary, so it is not null unless
    /// replaced.
    /// </summary>
    public class CustomerStatementSummaryDto
    {
        public int TotalInvoicesCount { get; set; }
        public decimal TotalOriginalInvoiced { get; set; }
        public decimal TotalPriorPayments { get; set; }
        public decimal TotalPeriodPayments { get; set; }
        public decimal TotalGrossOutstanding { get; set; }
        public decimal TotalUnallocatedCredits { get; set; }
        public decimal TotalNetDue { get; set; }
        public CustomerStatementAgingSummaryDto Aging { get; set; } = new();
    }

    public class SageEvolutionArOpeningBalanceRowDto
    {
        /// <summary>
        /// Kept as text rather than a DateTime, so its format is whatever the producer writes.
        /// </summary>
        public string TransDate { get; set; } = string.Empty;
        public int    Period { get; set; }
        public string Module { get; set; } = "AR";

        public string Account { get; set; } = string.Empty;

        public string AccountName { get; set; } = string.Empty;

        public int CustomerType { get; set; }
        public string CustomerTypeName { get; set; } = "Customers";

        /// <summary>
        /// TransCode defaults to "BF", and Module above it defaults to "AR".
        /// </summary>
        public string TransCode { get; set; } = "BF";

        public string Reference   { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        public decimal AmountIncl { get; set; }

        /// <summary>
        /// Held separately from AmountIncl; this class does not relate the two.
        /// </summary>
        public decimal RawBalance { get; set; }

        public string OrderNumber { get; set; } = string.Empty;
        public string DocType     { get; set; } = string.Empty;
    }

    /// <summary>
    /// One account choice for an opening-balance export, with its balance and transaction count.
    /// </summary>
    public class SageEvolutionAccountOptionDto
    {
        public string DebCode { get; set; } = string.Empty;
        public string DebName { get; set; } = string.Empty;
        public int CustomerType { get; set; }
        public string CustomerTypeName { get; set; } = "Customers";
        public decimal Balance { get; set; }
        public int TransactionCount { get; set; }
    }
}
