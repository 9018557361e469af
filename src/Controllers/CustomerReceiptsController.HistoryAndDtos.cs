/*
 * Serves read-only receipt history from the recpayaudit table and declares the nested data classes
 * for account lookups, per-bucket invoice rows, unallocated credits and draft, post and cancel
 * requests. GetReceiptHistory assembles a WHERE clause from fixed text plus optional parameterised
 * filters, groups audit rows by trimmed receipt number and returns per-bucket totals with the
 * newest receipts first. GetReceiptDetails returns every audit row for a single receipt. Each
 * action opens its own connection from _dbConnectionFactory and turns any exception into a 500
 * response carrying the exception message.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class CustomerReceiptsController : ControllerBase
    {
        // ─── GET /api/customer-receipts/history ────────────────────────────────────
        [HttpGet("history")]
        public async Task<IActionResult> GetReceiptHistory(
            [FromQuery] string? accountCode = null,
            [FromQuery] string? search = null,
            [FromQuery] int limit = 60)
        {
            // Connection creation sits inside the try, so a failure to connect is logged and
            // returned as a 500 like a query failure.
            try
            {
                // The using declaration disposes the connection at method exit, after ToList has
                // already read every row.
                using var conn = _dbConnectionFactory.CreateConnection();

                // This base filter is always present, so the joined WHERE clause is never empty
                // even when no optional filter is supplied.
                var conditions = new List<string>
                {
                    "r.trantype IN ('DE', 'DZ', 'DB', 'CE')"
                };

                var parameters = new DynamicParameters();

                if (!string.IsNullOrWhiteSpace(accountCode))
                {
                    // Both sides are trimmed, so a stored account number with padding still
                    // matches the trimmed query value.
                    conditions.Add("TRIM(r.accountno) = @Account");
                    parameters.Add("Account", accountCode.Trim());
                }

                if (!string.IsNullOrWhiteSpace(search))
                {
                    // The single Search parameter is reused for all three columns, so a row is
                    // kept when any one of them contains the text.
                    conditions.Add("(r.receiptno LIKE @Search OR r.accountno LIKE @Search OR r.invoiceno LIKE @Search)");
                    // The value is wrapped in % for substring matching; any % or _ typed by the
                    // caller also acts as a LIKE wildcard.
                    parameters.Add("Search", $"%{search.Trim()}%");
                }

                // The row count is held between 10 and 200: a limit of 5 becomes 10, 500 becomes
                // 200, and the default of 60 passes through unchanged.
                parameters.Add("Limit", Math.Clamp(limit, 10, 200));

                // Only fixed condition strings are joined into the SQL; every caller-supplied
                // value reaches the query through parameters.
                var whereClause = string.Join(" AND ", conditions);
                // Rows are grouped by trimmed receipt number and blank numbers are dropped. Bucket
                // totals add debit and credit as magnitudes, while NetReceiptAmount is debit minus
                // credit. For example, a DE row with systemtype 1 and debit 100 plus a DZ row with
                // systemtype 1 and credit 5 gives LoadsTotal 100, DiscountTotal 5 and
                // NetReceiptAmount 95. The buckets can overlap: a DZ row with systemtype 2 counts
                // in both DieselTotal and DiscountTotal.
                var sql = $@"
                    SELECT 
                        TRIM(r.receiptno) AS ReceiptNo,
                        MAX(r.trandate) AS ReceiptDate,
                        MAX(r.tranperiod) AS Period,
                        GROUP_CONCAT(DISTINCT TRIM(r.accountno) SEPARATOR ', ') AS Accounts,
                        COUNT(*) AS LineCount,
                        SUM(CASE WHEN r.systemtype = 1 AND r.trantype = 'DE' THEN COALESCE(r.debitamount, 0) + COALESCE(r.creditamount, 0) ELSE 0 END) AS LoadsTotal,
                        SUM(CASE WHEN r.systemtype = 2 THEN COALESCE(r.debitamount, 0) + COALESCE(r.creditamount, 0) ELSE 0 END) AS DieselTotal,
                        SUM(CASE WHEN r.systemtype >= 3 THEN COALESCE(r.debitamount, 0) + COALESCE(r.creditamount, 0) ELSE 0 END) AS MaintTotal,
                        SUM(CASE WHEN r.trantype = 'DZ' THEN COALESCE(r.debitamount, 0) + COALESCE(r.creditamount, 0) ELSE 0 END) AS DiscountTotal,
                        SUM(CASE WHEN r.trantype = 'DB' THEN COALESCE(r.debitamount, 0) + COALESCE(r.creditamount, 0) ELSE 0 END) AS WriteOffTotal,
                        SUM(COALESCE(r.debitamount, 0) - COALESCE(r.creditamount, 0)) AS NetReceiptAmount
                    FROM recpayaudit r
                    WHERE {whereClause}
                      AND COALESCE(TRIM(r.receiptno), '') != ''
                    GROUP BY TRIM(r.receiptno)
                    ORDER BY MAX(r.autono) DESC
                    LIMIT @Limit;";

                // The untyped QueryAsync yields dynamic rows, so the SQL column aliases become the
                // property names in the JSON response.
                var result = await conn.QueryAsync(sql, parameters);
                return Ok(result.ToList());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading customer receipt history");
                // The response includes the exception message in details alongside the fixed error
                // text.
                return StatusCode(500, new { error = "Failed to load receipt history", details = ex.Message });
            }
        }

        // ─── GET /api/customer-receipts/history/{receiptNo} ────────────────────────
        [HttpGet("history/{receiptNo}")]
        public async Task<IActionResult> GetReceiptDetails(string receiptNo)
        {
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                // A null route value becomes an empty string, and trimming aligns the value with
                // the TRIM applied to receiptno in the SQL.
                var cleanNo = (receiptNo ?? "").Trim();

                // Unlike the history query, this query has no transaction type filter, so it
                // returns every audit line for the receipt. Rows are ordered by system type and
                // then by insertion order.
                var sql = @"
                    SELECT 
                        r.autono AS AutoNo,
                        TRIM(r.receiptno) AS ReceiptNo,
                        TRIM(r.accountno) AS AccountNo,
                        TRIM(r.invoiceno) AS InvoiceNo,
                        r.systemtype AS SystemType,
                        r.debitamount AS DebitAmount,
                        r.creditamount AS CreditAmount,
                        TRIM(r.trantype) AS TranType,
                        r.trandate AS TranDate,
                        r.tranperiod AS Period,
                        r.refperiod AS RefPeriod,
                        TRIM(r.allocatetype) AS AllocateType
                    FROM recpayaudit r
                    WHERE TRIM(r.receiptno) = @ReceiptNo
                    ORDER BY r.systemtype ASC, r.autono ASC;";

                var result = await conn.QueryAsync(sql, new { ReceiptNo = cleanNo });
                // When no rows match, the response is still 200, with an empty details list and
                // the cleaned receipt number echoed back.
                return Ok(new { receiptNo = cleanNo, details = result.ToList() });
            }
            catch (Exception ex)
            {
                // The raw route value is logged rather than the trimmed one.
                _logger.LogError(ex, "Error loading receipt details for {ReceiptNo}", receiptNo);
                return StatusCode(500, new { error = "Failed to load receipt details", details = ex.Message });
            }
        }

        /// <summary>
        /// Describes one account in a receipt lookup: its ledger side, optional suggested diesel
        /// and maintenance accounts, contact details and balance figures. LedgerSide defaults to
        /// DEBTOR and Suspended defaults to N when they are not set.
        /// </summary>
        public class ReceiptAccountLookupDto
        {
            public string Code { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string LedgerSide { get; set; } = "DEBTOR";
            public int AccountType { get; set; }
            public string AccountTypeLabel { get; set; } = string.Empty;
            public string? SuggestedDieselAccount { get; set; }
            public string? SuggestedDieselSide { get; set; }
            public string? SuggestedMaintAccount { get; set; }
            public string? SuggestedMaintSide { get; set; }
            public string Suspended { get; set; } = "N";
            public string? ContactPerson { get; set; }
            public string? Telephone { get; set; }
            public string? Email { get; set; }
            public decimal CreditLimit { get; set; }
            public decimal OpenBalance { get; set; }
            public int OpenInvoiceCount { get; set; }
            public decimal UnallocatedBalance { get; set; }
            public bool HasDraftAllocations { get; set; }
        }


        /// <summary>
        /// Describes one bank account choice, with a flag marking contra accounts.
        /// </summary>
        public class BankAccountLookupDto
        {
            public string Code { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public bool IsContra { get; set; }
        }

        /// <summary>
        /// Pairs a numeric period with its display label.
        /// </summary>
        public class PeriodLookupDto
        {
            public int Period { get; set; }
            public string Label { get; set; } = string.Empty;
        }

        /// <summary>
        /// Describes one load invoice row. It carries its original total, the balance due before
        /// this receipt, and the payment, discount and write-off applied to reach AmountDue.
        /// LoadCount defaults to 1 and TranType defaults to DI.
        /// </summary>
        public class LoadInvoiceRowDto
        {
            public int AutoNo { get; set; }
            public string LoadConNo { get; set; } = string.Empty;
            public string OrderNo { get; set; } = string.Empty;
            public string DocketNo { get; set; } = string.Empty;
            public string InvoiceNo { get; set; } = string.Empty;
            public DateTime InvoiceDate { get; set; }
            public DateTime? DueDate { get; set; }
            public int Period { get; set; }
            public string TranType { get; set; } = "DI";
            public string Account { get; set; } = string.Empty;
            public decimal OriginalTotal { get; set; }
            public decimal PriorBalanceDue { get; set; }
            public decimal PaymentReceived { get; set; }
            public decimal DiscountAmount { get; set; }
            public decimal WriteOff { get; set; }
            public decimal AmountDue { get; set; }
            public int LoadCount { get; set; } = 1;
            public bool IsPaid { get; set; }
            public bool IsMultiLoad { get; set; }
            public int RawLoadDieselOrder { get; set; }
        }

        /// <summary>
        /// Describes one diesel invoice row. It carries original, invoiced, paid and remaining
        /// amounts, the ledger side it belongs to, and whether it is already allocated.
        /// </summary>
        public class DieselInvoiceRowDto
        {
            public int AutoNo { get; set; }
            public int RawOrderNo { get; set; }
            public string InvoiceNo { get; set; } = string.Empty;
            public string OrderNo { get; set; } = string.Empty;
            public string DocketNo { get; set; } = string.Empty;
            public DateTime InvoiceDate { get; set; }
            public DateTime? DueDate { get; set; }
            public int Period { get; set; }
            public decimal OriginalAmount { get; set; }
            public decimal InvoiceAmount { get; set; }
            public decimal PaidAmount { get; set; }
            public decimal Balance { get; set; }
            public string TranType { get; set; } = "DI";
            public string LedgerSide { get; set; } = "DEBTOR";
            public string Account { get; set; } = string.Empty;
            public bool IsAllocated { get; set; }
        }

        /// <summary>
        /// Describes one maintenance invoice row. SystemType defaults to 3, which the history query
        /// counts under MaintTotal because it sums systemtype values of 3 and above.
        /// </summary>
        public class MaintenanceInvoiceRowDto
        {
            public int AutoNo { get; set; }
            public string InvoiceNo { get; set; } = string.Empty;
            public string OrderNo { get; set; } = string.Empty;
            public DateTime TransactionDate { get; set; }
            public DateTime? DueDate { get; set; }
            public int Period { get; set; }
            public decimal OriginalTotal { get; set; }
            public decimal InvoiceTotal { get; set; }
            public decimal PayAmount { get; set; }
            public decimal BalanceDue { get; set; }
            public string TranType { get; set; } = "DI";
            public string LedgerSide { get; set; } = "DEBTOR";
            public int SystemType { get; set; } = 3;
            public string Account { get; set; } = string.Empty;
            public bool IsFullPaid { get; set; }
        }

        /// <summary>
        /// Describes one unallocated credit that can be consumed by a receipt. It defaults to the
        /// unalltrans source table, the LOADS bucket and TranType DE, and AvailableAmount is the
        /// amount still open.
        /// </summary>
        public class UnallocatedCreditItemDto
        {
            public int AutoNo { get; set; }
            public string SourceTable { get; set; } = "unalltrans";
            public DateTime TranDate { get; set; }
            public int Period { get; set; }
            public string TranNo { get; set; } = string.Empty;
            public string TranType { get; set; } = "DE";
            public string Account { get; set; } = string.Empty;
            public string Bucket { get; set; } = "LOADS";
            public int SystemType { get; set; }
            public decimal AvailableAmount { get; set; }
            public string BankAccount { get; set; } = string.Empty;
            public string TranUser { get; set; } = string.Empty;
        }


        /// <summary>
        /// Describes one allocation line against an invoice, splitting the applied value into
        /// payment, discount and write-off amounts.
        /// </summary>
        public class SaveDraftLineDto
        {
            public int AutoNo { get; set; }
            public string InvoiceNo { get; set; } = string.Empty;
            public decimal PayAmount { get; set; }
            public decimal DiscountAmount { get; set; }
            public decimal WriteOffAmount { get; set; }
        }

        /// <summary>
        /// Groups the draft allocation lines by bucket for a client and its optional diesel and
        /// maintenance accounts. The lists start empty, so a request body that omits a bucket
        /// yields an empty list rather than null.
        /// </summary>
        public class SaveCustomerReceiptDraftRequest
        {
            public string? ClientCode { get; set; }
            public string? DieselAccountCode { get; set; }
            public string? MaintAccountCode { get; set; }
            public List<SaveDraftLineDto> LoadAllocations { get; set; } = new();
            public List<SaveDraftLineDto> DieselAllocations { get; set; } = new();
            public List<SaveDraftLineDto> MaintAllocations { get; set; } = new();
        }

        /// <summary>
        /// Identifies a consumed credit by SourceTable and AutoNo, the same keys as
        /// UnallocatedCreditItemDto, together with the amount taken from it.
        /// </summary>
        public class ConsumedUnallocatedItemDto
        {
            public string SourceTable { get; set; } = "unalltrans";
            public int AutoNo { get; set; }
            public string TranNo { get; set; } = string.Empty;
            public string Account { get; set; } = string.Empty;
            public decimal ConsumedAmount { get; set; }
        }

        /// <summary>
        /// Carries a full receipt for posting: the bank account, date and period, per-bucket
        /// amounts and upfront payments, discount and write-off totals, allocation lines and
        /// consumed credits. BankAccount defaults to BANK, and ReceiptDate defaults to the current
        /// date at the time the object is constructed.
        /// </summary>
        public class PostCustomerReceiptRequest
        {
            public string? ClientCode { get; set; }
            public string? DieselAccountCode { get; set; }
            public string? DieselLedgerSide { get; set; }
            public string? MaintAccountCode { get; set; }
            public string? MaintLedgerSide { get; set; }
            public string BankAccount { get; set; } = "BANK";
            public DateTime ReceiptDate { get; set; } = DateTime.Today;
            public int PaymentPeriod { get; set; }
            public decimal ReceiptAmount { get; set; }
            public decimal LoadsAmount { get; set; }
            public decimal LoadsUpfrontPayment { get; set; }
            public decimal DieselAmount { get; set; }
            public decimal DieselUpfrontPayment { get; set; }
            public decimal MaintAmount { get; set; }
            public decimal MaintUpfrontPayment { get; set; }
            public decimal DiscountTotal { get; set; }
            public decimal WriteOffTotal { get; set; }
            public List<SaveDraftLineDto> LoadAllocations { get; set; } = new();
            public List<SaveDraftLineDto> DieselAllocations { get; set; } = new();
            public List<SaveDraftLineDto> MaintAllocations { get; set; } = new();
            public List<ConsumedUnallocatedItemDto> ConsumedUnallocatedItems { get; set; } = new();
        }

        /// <summary>
        /// Identifies a draft for cancellation only by its client, diesel and maintenance account
        /// codes.
        /// </summary>
        public class CancelCustomerReceiptDraftRequest
        {
            public string? ClientCode { get; set; }
            public string? DieselAccountCode { get; set; }
            public string? MaintAccountCode { get; set; }
        }

    }
}
