/*
 * Plain data-transfer classes for a cashbook workflow: listing and filtering imported entries,
 * summary totals, and the results of pulling, posting, batch posting and importing payments, plus
 * lookup rows for system types, accounts and remittances. They hold no logic apart from one
 * derived total. Non-nullable strings and lists are given defaults, so a freshly constructed
 * instance never exposes null for them. Filter values travel in CashbookQueryParams, list results
 * come back as EvoCashbookDto items, and ImportPaymentsRequest carries ImportPaymentItemDto rows.
 */
namespace Talnomex.Dashboard.Backend.Services;

/// <summary>Paginated cashbook item for list responses</summary>
public class EvoCashbookDto
{
    public long Id { get; set; }
    public long EvoAuditNo { get; set; }
    public DateTime TxDate { get; set; }
    public string? AccountName { get; set; }
    public string? Reference { get; set; }
    public string? Description { get; set; }
    public decimal Amount { get; set; }
    public string? BankAccount { get; set; }
    /// <summary>
    /// A new instance counts as a receipt until EntryType is set; the query filter's comment gives
    /// the only other value as PAYMENT.
    /// </summary>
    public string EntryType { get; set; } = "RECEIPT";
    public string? OrderNo { get; set; }
    public string? InvoiceNumber { get; set; }
    public int? RemittanceNo { get; set; }
    public decimal? RemittancePayTotal { get; set; }
    public string? RemittanceStatus { get; set; }
    public DateTime? RemittanceCreateDate { get; set; }
    public decimal? AllocatedAmount { get; set; }
    public int? SystemType { get; set; }
    public string? SystemTypeDescription { get; set; }
    /// <summary>
    /// AccountCode starts as an empty string rather than null, so a missing code must be detected
    /// with an emptiness check, not a null check.
    /// </summary>
    public string AccountCode { get; set; } = "";
    /// <summary>
    /// Marker starts at "N", one of the three marker values the query filter lists, and Status
    /// starts at "PENDING". A newly built item is therefore unmarked and pending until these are
    /// assigned.
    /// </summary>
    public string Marker { get; set; } = "N";
    public string Status { get; set; } = "PENDING";
    public string? MarkerChangedBy { get; set; }
    public DateTime? MarkerChangedAt { get; set; }
    public DateTime? PostedToUnalltransAt { get; set; }
    public int? UnalltransAutono { get; set; }
    public DateTime PulledAt { get; set; }
    public string? Notes { get; set; }
    public string? AccountType { get; set; }
    public string? AccountGroupName { get; set; }
    public string? LinkedGlCode { get; set; }
    public string? LinkedGlName { get; set; }
    public string? MasterAccountingCode { get; set; }
}

/// <summary>Summary statistics for dashboard</summary>
public class CashbookSummaryDto
{
    public int TotalCount { get; set; }
    public int TotalReceiptsCount { get; set; }
    public decimal TotalReceiptsAmount { get; set; }
    public int TotalPaymentsCount { get; set; }
    public decimal TotalPaymentsAmount { get; set; }
    public int PendingCount { get; set; }
    public decimal PendingAmount { get; set; }
    public int MarkedCount { get; set; }
    public decimal MarkedAmount { get; set; }
    public int PostedCount { get; set; }
    public decimal PostedAmount { get; set; }
    public int IgnoredCount { get; set; }
    public decimal IgnoredAmount { get; set; }
    /// <summary>
    /// LastPulledAt is nullable, so a summary built with nothing pulled yet can leave it unset.
    /// </summary>
    public DateTime? LastPulledAt { get; set; }
    public long LastArAuditNo { get; set; }
    public long LastApAuditNo { get; set; }
}

/// <summary>Query parameters for listing cashbook items</summary>
public class CashbookQueryParams
{
    public string? EntryType { get; set; } // RECEIPT, PAYMENT
    public string? Marker { get; set; }    // RECEIPT, PAYMENT, N
    public string? Status { get; set; }     // PENDING, MARKED, POSTED, IGNORED
    public int? SystemType { get; set; }    // Pastel system type filter
    public string? Search { get; set; }     // Free-text search on reference/description/account
    public DateTime? FromDate { get; set; }  // Date range start
    public DateTime? ToDate { get; set; }    // Date range end
    /// <summary>
    /// Page starts at 1, so the first page is page 1. Nothing here clamps Page or PageSize, so zero
    /// or negative values pass through unchanged.
    /// </summary>
    public int Page { get; set; } = 1;
    /// <summary>
    /// The PagedResult wrapper rounds the page count up: 101 items at the default PageSize of 50
    /// gives ceiling(2.02) = 3 pages. A PageSize of 0 or less yields 0 pages instead of dividing by
    /// zero.
    /// </summary>
    public int PageSize { get; set; } = 50;
}

/// <summary>Result of a pull operation</summary>
public class PullPaymentsResultDto
{
    public bool Success { get; set; }
    public int ArPulled { get; set; }
    public int ApPulled { get; set; }
    /// <summary>
    /// TotalPulled is recomputed on every read and has no setter; for example, ArPulled 3 and
    /// ApPulled 4 read back as 7.
    /// </summary>
    public int TotalPulled => ArPulled + ApPulled;
    public long LastArAuditNo { get; set; }
    public long LastApAuditNo { get; set; }
    public string Message { get; set; } = "";
    public string OutputLog { get; set; } = "";
}

/// <summary>Result of a post operation</summary>
public class PostResultDto
{
    public bool Success { get; set; }
    public int? UnalltransAutono { get; set; }
    public long CashbookId { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>Result of a batch post operation</summary>
public class BatchPostResultDto
{
    public bool Success { get; set; }
    public int PostedCount { get; set; }
    public decimal TotalAmount { get; set; }
    public int FailedCount { get; set; }
    /// <summary>
    /// A new result starts with an empty PostedAutonos list, so autonos can be added without
    /// allocating one first.
    /// </summary>
    public List<int> PostedAutonos { get; set; } = new();
    public string Message { get; set; } = "";
}

/// <summary>System type from Pastel Evolution penSystems</summary>
public class SystemTypeLookupDto
{
    public int SystemNo { get; set; }
    public string? SystemSection { get; set; }
    /// <summary>
    /// Description defaults to an empty string, while SystemSection may be null.
    /// </summary>
    public string Description { get; set; } = "";
}

/// <summary>Pastel Evolution account from penMaster</summary>
public class AccountLookupDto
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Code, Name and Type default to empty strings. The linked-GL, group and master-code fields
    /// are nullable and may be absent.
    /// </summary>
    public string Type { get; set; } = "";
    public string? LinkedGlCode { get; set; }
    public string? LinkedGlName { get; set; }
    public string? GroupName { get; set; }
    public string? MasterAccountingCode { get; set; }
}

/// <summary>Outstanding remittance for reconciliation</summary>
public class RemittanceLookupDto
{
    public int AutoNo { get; set; }
    public string SubCode { get; set; } = "";
    public string? SubName { get; set; }
    public DateTime? CreateDate { get; set; }
    public decimal LoadsTotal { get; set; }
    public decimal DieselTotal { get; set; }
    public decimal MaintenanceTotal { get; set; }
    public decimal PayTotal { get; set; }
    /// <summary>
    /// Completed and Payment are single-letter string flags rather than booleans, and both start as
    /// "N".
    /// </summary>
    public string Completed { get; set; } = "N";
    public string Payment { get; set; } = "N";
    public DateTime? PaymentDate { get; set; }
}

/// <summary>Individual import payment item</summary>
public class ImportPaymentItemDto
{
    public DateTime TxDate { get; set; }
    public string? AccountName { get; set; }
    public string? Reference { get; set; }
    public string? Description { get; set; }
    public decimal Amount { get; set; }
    public string? BankAccount { get; set; }
    public string AccountCode { get; set; } = "";
    public int? RemittanceNo { get; set; }
    public string? OrderNo { get; set; }
    public string? InvoiceNumber { get; set; }
    public int? SystemType { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Request to import payments from JSON</summary>
public class ImportPaymentsRequest
{
    /// <summary>Operator has arranged payment in regular bank - mark linked remittances as paid</summary>
    public bool MarkRemittanceAsPaid { get; set; } = false;
    /// <summary>Target BankAccount code for Pastel - operator selects from dropdown</summary>
    public string? TargetBankAccount { get; set; }
    /// <summary>
    /// A newly constructed request holds an empty Items list, not null, so it can be enumerated
    /// without a null check.
    /// </summary>
    public List<ImportPaymentItemDto> Items { get; set; } = new();
}

/// <summary>Result of import payments operation</summary>
public class ImportPaymentsResultDto
{
    public bool Success { get; set; }
    public int ImportedCount { get; set; }
    public decimal TotalAmount { get; set; }
    public int LinkedRemittancesCount { get; set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// CreatedIds starts empty and uses long, the same type as EvoCashbookDto.Id.
    /// </summary>
    public List<long> CreatedIds { get; set; } = new();
}
