/*
 * Shapes a VAT report. The response holds the selected period or period range, the filters, a
 * summary of sales output and purchase input totals, and breakdowns by client, supplier, system
 * and single transaction. The sales and purchase blocks mirror each other as gross, credit-note
 * and net amounts in excl, VAT and incl forms, each split again into standard-rated and zero-rated
 * parts. Two further classes carry VAT rate rows, one with DateTime dates and one with string
 * dates. Every member is a plain settable property, so nothing here ties a net figure to its gross
 * and credit-note figures.
 */
namespace Talnomex.Dashboard.Backend.Models;

/// <summary>
/// Summary for the period or range. ToPeriod is nullable, so a single-period report can leave it
/// null and use Period alone.
/// </summary>
public class VatReportSummaryDto
{
    public int Period { get; set; }
    public int? ToPeriod { get; set; }
    public string PeriodLabel { get; set; } = string.Empty;
    public string DateRangeText { get; set; } = string.Empty;

    // SALES OUTPUT TOTALS
    public decimal GrossSalesExcl { get; set; }
    public decimal GrossSalesVat { get; set; }
    public decimal GrossSalesIncl { get; set; }

    public decimal SalesCreditNotesExcl { get; set; }
    public decimal SalesCreditNotesVat { get; set; }
    public decimal SalesCreditNotesIncl { get; set; }

    public decimal NetSalesExcl { get; set; }
    public decimal NetSalesVat { get; set; }
    public decimal NetSalesIncl { get; set; }

    public int SalesInvoiceCount { get; set; }
    public int SalesCreditNoteCount { get; set; }
    /// <summary>
    /// Debit notes are counted, but this class has no amount fields of their own for them.
    /// </summary>
    public int SalesDebitNoteCount { get; set; }
    public int SalesTotalCount { get; set; }

    // SALES STANDARD OUTPUT
    public decimal StandardRatedSalesExcl { get; set; }
    public decimal StandardRatedSalesVat { get; set; }
    public decimal StandardRatedSalesCreditNotesExcl { get; set; }
    public decimal StandardRatedSalesCreditNotesVat { get; set; }
    public decimal NetStandardRatedSalesExcl { get; set; }
    public decimal NetStandardRatedSalesVat { get; set; }
    public int StandardRatedSalesInvoiceCount { get; set; }
    public int StandardRatedSalesCreditNoteCount { get; set; }

    // SALES ZERO-RATED OUTPUT
    public decimal ZeroRatedSalesExcl { get; set; }
    public decimal ZeroRatedSalesCreditNotesExcl { get; set; }
    public decimal NetZeroRatedSalesExcl { get; set; }
    public int ZeroRatedSalesInvoiceCount { get; set; }
    public int ZeroRatedSalesCreditNoteCount { get; set; }

    // PURCHASE INPUT TOTALS
    public decimal GrossExpensesExcl { get; set; }
    public decimal GrossExpensesVat { get; set; }
    public decimal GrossExpensesIncl { get; set; }

    public decimal ExpenseCreditNotesExcl { get; set; }
    public decimal ExpenseCreditNotesVat { get; set; }
    public decimal ExpenseCreditNotesIncl { get; set; }

    public decimal NetExpensesExcl { get; set; }
    public decimal NetExpensesVat { get; set; }
    public decimal NetExpensesIncl { get; set; }

    public int ExpenseInvoiceCount { get; set; }
    public int ExpenseCreditNoteCount { get; set; }
    public int ExpenseDebitNoteCount { get; set; }
    public int ExpenseTotalCount { get; set; }

    // PURCHASE STANDARD INPUT
    public decimal StandardRatedExpensesExcl { get; set; }
    public decimal StandardRatedExpensesVat { get; set; }
    public decimal StandardRatedExpensesCreditNotesExcl { get; set; }
    public decimal StandardRatedExpensesCreditNotesVat { get; set; }
    public decimal NetStandardRatedExpensesExcl { get; set; }
    public decimal NetStandardRatedExpensesVat { get; set; }
    public int StandardRatedExpenseInvoiceCount { get; set; }
    public int StandardRatedExpenseCreditNoteCount { get; set; }

    // PURCHASE ZERO-RATED INPUT
    public decimal ZeroRatedExpensesExcl { get; set; }
    public decimal ZeroRatedExpensesCreditNotesExcl { get; set; }
    public decimal NetZeroRatedExpensesExcl { get; set; }
    public int ZeroRatedExpenseInvoiceCount { get; set; }
    public int ZeroRatedExpenseCreditNoteCount { get; set; }

    // VAT BALANCES
    public decimal NetVatPayableOrRefund { get; set; }
    public bool IsPayable { get; set; }
    public string PayableRefundLabel { get; set; } = string.Empty;
    /// <summary>
    /// TotalTransactionCount is a separate int that is not computed from SalesTotalCount and
    /// ExpenseTotalCount.
    /// </summary>
    public int TotalTransactionCount { get; set; }
    /// <summary>
    /// Effective rates are decimal here, unlike the double margin percentages in the gross-profit
    /// classes.
    /// </summary>
    public decimal EffectiveSalesVatRatePct { get; set; }
    public decimal EffectiveExpenseVatRatePct { get; set; }
}

/// <summary>
/// Per-client sales roll-up with the same gross, credit-note and net split as the summary.
/// IsFullyZeroRated is a stored flag, not derived from the zero-rated amounts.
/// </summary>
public class VatClientSummaryDto
{
    public string ClientCode { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public int InvoiceCount { get; set; }
    public int CreditNoteCount { get; set; }
    public int DebitNoteCount { get; set; }
    public int TotalCount { get; set; }

    public decimal GrossSalesExcl { get; set; }
    public decimal CreditNotesExcl { get; set; }
    public decimal NetSalesExcl { get; set; }
    public decimal GrossSalesVat { get; set; }
    public decimal CreditNotesVat { get; set; }
    public decimal NetSalesVat { get; set; }
    public decimal NetSalesIncl { get; set; }
    public decimal EffectiveVatRatePct { get; set; }
    public decimal StandardRatedExcl { get; set; }
    public decimal StandardRatedCreditNotesExcl { get; set; }
    public decimal NetStandardRatedExcl { get; set; }
    public decimal ZeroRatedExcl { get; set; }
    public decimal ZeroRatedCreditNotesExcl { get; set; }
    public decimal NetZeroRatedExcl { get; set; }
    public bool IsFullyZeroRated { get; set; }
}

/// <summary>
/// Per-supplier counterpart of the client roll-up. It adds PrimarySystemName, which holds a single
/// system name for each supplier.
/// </summary>
public class VatSupplierSummaryDto
{
    public string SupplierCode { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public int InvoiceCount { get; set; }
    public int CreditNoteCount { get; set; }
    public int DebitNoteCount { get; set; }
    public int TotalCount { get; set; }

    public decimal GrossExpenseExcl { get; set; }
    public decimal CreditNotesExcl { get; set; }
    public decimal NetExpenseExcl { get; set; }
    public decimal GrossExpenseVat { get; set; }
    public decimal CreditNotesVat { get; set; }
    public decimal NetExpenseVat { get; set; }
    public decimal NetExpenseIncl { get; set; }
    public decimal EffectiveVatRatePct { get; set; }
    public decimal StandardRatedExcl { get; set; }
    public decimal StandardRatedCreditNotesExcl { get; set; }
    public decimal NetStandardRatedExcl { get; set; }
    public decimal ZeroRatedExcl { get; set; }
    public decimal ZeroRatedCreditNotesExcl { get; set; }
    public decimal NetZeroRatedExcl { get; set; }
    public bool IsFullyZeroRated { get; set; }
    public string PrimarySystemName { get; set; } = string.Empty;
}

/// <summary>
/// Totals per system number, with SystemSection and Category held as text labels.
/// </summary>
public class VatSystemSummaryDto
{
    public int SystemNo { get; set; }
    public string SystemName { get; set; } = string.Empty;
    public string SystemSection { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public int TransactionCount { get; set; }
    public decimal TotalExcl { get; set; }
    public decimal TotalVat { get; set; }
    public decimal TotalIncl { get; set; }
    public decimal StandardRatedExcl { get; set; }
    public decimal ZeroRatedExcl { get; set; }
}

/// <summary>
/// One VAT transaction row. TranDate is nullable, while TranPeriod is an int that defaults to 0,
/// and the row carries Subtotal/VatAmount/TotalIncl and Debit/CreditAmount side by side.
/// </summary>
public class VatTransactionDto
{
    public int AutoNo { get; set; }
    public string TranType { get; set; } = string.Empty;
    public string TranTypeName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string TranNo { get; set; } = string.Empty;
    public DateTime? TranDate { get; set; }
    public int TranPeriod { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string SystemName { get; set; } = string.Empty;
    public decimal Subtotal { get; set; }
    public decimal VatAmount { get; set; }
    public decimal TotalIncl { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public int SystemType { get; set; }
    public string VatRateLabel { get; set; } = string.Empty;
    /// <summary>
    /// IsZeroRated and VatRateLabel are both stored values, so they can disagree if they are filled
    /// inconsistently.
    /// </summary>
    public bool IsZeroRated { get; set; }
}

/// <summary>
/// Top-level response. Its nested summary and lists start non-null, so an unfilled report
/// serializes as an object with empty arrays.
/// </summary>
public class VatReportResponse
{
    public int Period { get; set; }
    public int? ToPeriod { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public string PeriodLabel { get; set; } = string.Empty;
    /// <summary>
    /// If the setters are never called, SelectedVatCategory defaults to "ALL" and StandardVatRate
    /// to 15m, while the nullable SelectedSystemType stays null.
    /// </summary>
    public string SelectedVatCategory { get; set; } = "ALL";
    public int? SelectedSystemType { get; set; }
    public decimal StandardVatRate { get; set; } = 15m;
    public VatReportSummaryDto Summary { get; set; } = new VatReportSummaryDto();
    public List<VatClientSummaryDto> Clients { get; set; } = new List<VatClientSummaryDto>();
    public List<VatSupplierSummaryDto> Suppliers { get; set; } = new List<VatSupplierSummaryDto>();
    public List<VatSystemSummaryDto> Systems { get; set; } = new List<VatSystemSummaryDto>();
    public List<VatTransactionDto> Transactions { get; set; } = new List<VatTransactionDto>();
}

/// <summary>
/// Rate row with upper-case property names (ENDATE as spelled) and nullable DateTime start and end.
/// </summary>
public class VatTable
{
    public decimal VATPERC { get; set; }
    public DateTime? STARTDATE { get; set; }
    public DateTime? ENDATE { get; set; }
}

/// <summary>
/// Camel-case counterpart whose dates are nullable strings, so copying from the DateTime row needs
/// a formatting step that this class does not define.
/// </summary>
public class VatTableDto
{
    public decimal vatPerc { get; set; }
    public string? startDate { get; set; }
    public string? endDate { get; set; }
}
