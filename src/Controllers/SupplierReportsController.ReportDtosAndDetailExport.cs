/*
 * Declares the DTO classes used for supplier report responses, and implements one endpoint that
 * exports a supplier's ledger movements. The export checks the account code and works out a date
 * window from explicit dates, from a period, or from a default of the last month. It then builds
 * one MySQL statement around the movements CTE returned by GetSupplierTransactionsCte. In
 * "history" mode it adds an opening-balance row from GetOpeningBalanceSql and a running balance
 * computed with a window function; any other mode returns the filtered movements unchanged. Rows
 * come back as dictionaries keyed by column name, and failures become 400 or 500 responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Dapper;
using Talnomex.Dashboard.Backend.Helpers;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SupplierReportsController : ControllerBase
    {
        /// <summary>
        /// Per-document amounts for one open item: the original amount, debit adjustments and total
        /// credits, keyed by TranNo and Period. It is private and sealed, so only this controller
        /// can create or read it.
        /// </summary>
        private sealed class OpenItemAgingDoc
        {
            public int Period { get; set; }
            public decimal OriginalAmount { get; set; }
            public decimal DebitAdjustments { get; set; }
            public decimal TotalCredits { get; set; }
            public string TranNo { get; set; } = string.Empty;
        }

        /// <summary>
        /// One choice in a period list: the period number, the first and last transaction dates in
        /// it, a transaction count and a display label. MinDate and MaxDate are nullable, so an
        /// entry can exist with no dates.
        /// </summary>
        public class SupplierPeriodOptionDto
        {
            public int Period { get; set; }
            public DateTime? MinDate { get; set; }
            public DateTime? MaxDate { get; set; }
            public int TransactionCount { get; set; }
            public string Label { get; set; } = string.Empty;
        }

        /// <summary>
        /// A system type number with its description and the section it belongs to, for lookup
        /// lists.
        /// </summary>
        public class SystemTypeLookupDto
        {
            public int SystemNo { get; set; }
            public string Description { get; set; } = string.Empty;
            public string Section { get; set; } = string.Empty;
        }

        /// <summary>
        /// One supplier in a lookup list. GroupNo and GroupName are nullable, so a supplier with no
        /// group maps to null, while Suspended falls back to "N" when nothing sets it.
        /// </summary>
        public class SupplierLookupItemDto
        {
            public int SubTypes { get; set; }
            public decimal CreditLimit { get; set; }
            public int? GroupNo { get; set; }
            public string? GroupName { get; set; }
            public string CrNumber { get; set; } = string.Empty;
            public string CrName { get; set; } = string.Empty;
            public string SubTypeName { get; set; } = string.Empty;
            public string Suspended { get; set; } = "N";
        }

        /// <summary>
        /// Totals across the age-analysis rows, one field per bucket. It holds both
        /// Total180PlusDays and Total150PlusDays as separate values, matching OneEightyPlusDays and
        /// OneFiftyPlusDays on SupplierAgeAnalysisRowDto.
        /// </summary>
        public class SupplierAgeAnalysisSummaryDto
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
        /// One supplier's row in the age analysis: contact details, credit limit, group, amounts
        /// per aging bucket, balances, overdue days and a risk status.
        /// </summary>
        public class SupplierAgeAnalysisRowDto
        {
            public int SubTypes { get; set; }
            public string? ContactPerson { get; set; }
            public string? TelNo { get; set; }
            public string? Email { get; set; }
            public decimal CreditLimit { get; set; }
            public int? GroupNo { get; set; }
            public string? GroupName { get; set; }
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
            public int OverdueDays { get; set; }
            public string CrNumber { get; set; } = string.Empty;
            public string CrName { get; set; } = string.Empty;
            public string SubTypeName { get; set; } = string.Empty;
            public string Suspended { get; set; } = "N";
            /// <summary>
            /// Every row starts with RiskStatus "CURRENT" and Suspended "N" unless the code that
            /// fills it sets other values.
            /// </summary>
            public string RiskStatus { get; set; } = "CURRENT";
        }

        /// <summary>
        /// A single ledger movement. Its fields match the columns the export query selects from
        /// AllSupplierMovements, from AutoNo through NetAmount, and Source defaults to "AUDIT".
        /// </summary>
        public class SupplierDetailLedgerTransactionLineDto
        {
            public int AutoNo { get; set; }
            public DateTime TranDate { get; set; }
            public int Period { get; set; }
            public int LoadDieselOrder { get; set; }
            public int SystemType { get; set; }
            public decimal Subtotal { get; set; }
            public decimal VatAmount { get; set; }
            public decimal DebitAmount { get; set; }
            public decimal CreditAmount { get; set; }
            public decimal NetAmount { get; set; }
            public string Source { get; set; } = "AUDIT";
            public string TranType { get; set; } = string.Empty;
            public string DocTypeName { get; set; } = string.Empty;
            public string TranNo { get; set; } = string.Empty;
            public string LinkedInvNo { get; set; } = string.Empty;
            public string Reason { get; set; } = string.Empty;
            public string TranUser { get; set; } = string.Empty;
            public string SystemName { get; set; } = string.Empty;
        }

        /// <summary>
        /// A ledger row with the same movement fields, plus RunningBalance, IsConsolidated and a
        /// Lines collection, so one row can carry its underlying
        /// SupplierDetailLedgerTransactionLineDto entries. LineCount starts at 1 and Lines starts
        /// empty, never null.
        /// </summary>
        public class SupplierDetailLedgerTransactionDto
        {
            public int AutoNo { get; set; }
            public DateTime TranDate { get; set; }
            public int Period { get; set; }
            public int LoadDieselOrder { get; set; }
            public int SystemType { get; set; }
            public decimal Subtotal { get; set; }
            public decimal VatAmount { get; set; }
            public decimal DebitAmount { get; set; }
            public decimal CreditAmount { get; set; }
            public decimal NetAmount { get; set; }
            public decimal RunningBalance { get; set; }
            public bool IsConsolidated { get; set; }
            public string Source { get; set; } = "AUDIT";
            public string TranType { get; set; } = string.Empty;
            public string DocTypeName { get; set; } = string.Empty;
            public string TranNo { get; set; } = string.Empty;
            public string LinkedInvNo { get; set; } = string.Empty;
            public string Reason { get; set; } = string.Empty;
            public string TranUser { get; set; } = string.Empty;
            public string SystemName { get; set; } = string.Empty;
            public int LineCount { get; set; } = 1;
            public List<SupplierDetailLedgerTransactionLineDto> Lines { get; set; } = new List<SupplierDetailLedgerTransactionLineDto>();
        }

        /// <summary>
        /// One allocation listed under SupplierRemittanceInvoiceDto.Allocations, with its applied
        /// amount, the item balance stored beside it and a flag for period activity.
        /// </summary>
        public class SupplierRemittanceAllocationDto
        {
            public int AutoNo { get; set; }
            public DateTime TranDate { get; set; }
            public decimal AppliedAmount { get; set; }
            public decimal RunningItemBalance { get; set; }
            public bool IsPeriodActivity { get; set; }
            public string Source { get; set; } = "AUDIT";
            public string TranNo { get; set; } = string.Empty;
            public string TranType { get; set; } = string.Empty;
            public string DocTypeName { get; set; } = string.Empty;
            public string Reason { get; set; } = string.Empty;
        }

        /// <summary>
        /// One invoice in the remittance view. Debit adjustments and credits are stored as separate
        /// prior and period parts, and the totals below are computed from those parts on each read.
        /// </summary>
        public class SupplierRemittanceInvoiceDto
        {
            public int AutoNo { get; set; }
            public DateTime TranDate { get; set; }
            public int Period { get; set; }
            public int LoadDieselOrder { get; set; }
            public int SystemType { get; set; }
            public decimal Subtotal { get; set; }
            public decimal VatAmount { get; set; }
            public decimal OriginalAmount { get; set; }
            public decimal PriorDebitAdjustments { get; set; }
            public decimal PeriodDebitAdjustments { get; set; }
            /// <summary>
            /// For example, prior adjustments of 20 and period adjustments of 5 give 25.
            /// </summary>
            public decimal TotalDebitAdjustments => PriorDebitAdjustments + PeriodDebitAdjustments;
            /// <summary>
            /// For example, an original amount of 1000 plus 25 in adjustments gives 1025. The
            /// result is not rounded.
            /// </summary>
            public decimal AdjustedOriginalAmount => OriginalAmount + TotalDebitAdjustments;
            public decimal PriorCredits { get; set; }
            public decimal PeriodCredits { get; set; }
            /// <summary>
            /// Only this total is rounded, to two places, using Math.Round's default
            /// midpoint-to-even rule. For example, 10.125 + 5 = 15.125 becomes 15.12.
            /// </summary>
            public decimal TotalCredits => Math.Round(PriorCredits + PeriodCredits, 2);
            /// <summary>
            /// RemainingBalance is a settable value, not computed from the totals above. It agrees
            /// with them only if the code that fills it makes it so.
            /// </summary>
            public decimal RemainingBalance { get; set; }
            public int AgeDays { get; set; }
            public bool HasPeriodActivity { get; set; }
            public string TranNo { get; set; } = string.Empty;
            public string TranType { get; set; } = string.Empty;
            public string DocTypeName { get; set; } = string.Empty;
            public string OrderNo { get; set; } = string.Empty;
            public string Reason { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public string TranUser { get; set; } = string.Empty;
            public string SystemName { get; set; } = string.Empty;
            public string AgingCategory { get; set; } = "Current";
            /// <summary>
            /// New invoices start with AgingCategory "Current" and Status "OPEN" until they are
            /// set.
            /// </summary>
            public string Status { get; set; } = "OPEN";
            public List<SupplierRemittanceAllocationDto> Allocations { get; set; } = new List<SupplierRemittanceAllocationDto>();
        }

        /// <summary>
        /// A payment row not tied to any invoice, carrying its amount and source details.
        /// </summary>
        public class SupplierRemittanceUnallocatedPaymentDto
        {
            public int AutoNo { get; set; }
            public DateTime TranDate { get; set; }
            public int Period { get; set; }
            public int SystemType { get; set; }
            public decimal Amount { get; set; }
            public string Source { get; set; } = "AUDIT";
            public string TranType { get; set; } = string.Empty;
            public string DocTypeName { get; set; } = string.Empty;
            public string TranNo { get; set; } = string.Empty;
            public string Reason { get; set; } = string.Empty;
            public string TranUser { get; set; } = string.Empty;
            public string SystemName { get; set; } = string.Empty;
        }

        /// <summary>
        /// Payable amounts per aging bucket, with gross payable, unallocated payments and net
        /// payable totals.
        /// </summary>
        public class SupplierRemittanceAgingSummaryDto
        {
            public decimal Current { get; set; }
            public decimal ThirtyDays { get; set; }
            public decimal SixtyDays { get; set; }
            public decimal NinetyDays { get; set; }
            public decimal OneTwentyDays { get; set; }
            public decimal OneFiftyDays { get; set; }
            public decimal OneEightyPlusDays { get; set; }
            public decimal TotalGrossPayable { get; set; }
            public decimal TotalUnallocatedPayments { get; set; }
            public decimal TotalNetPayable { get; set; }
        }

        /// <summary>
        /// Remittance totals for a supplier, with the aging breakdown nested inside.
        /// </summary>
        public class SupplierRemittanceSummaryDto
        {
            public int TotalInvoicesCount { get; set; }
            public decimal TotalOriginalInvoiced { get; set; }
            public decimal TotalPriorPayments { get; set; }
            public decimal TotalPeriodPayments { get; set; }
            public decimal TotalGrossPayable { get; set; }
            public decimal TotalUnallocatedPayments { get; set; }
            public decimal TotalNetPayable { get; set; }
            /// <summary>
            /// Aging is set to an empty summary at construction, so the serialized output always
            /// has the nested object, with zero buckets if nothing fills them.
            /// </summary>
            public SupplierRemittanceAgingSummaryDto Aging { get; set; } = new SupplierRemittanceAgingSummaryDto();
        }

        /// <summary>
        /// One opening-balance row in an accounts-payable import layout. TransDate is a string, not
        /// a DateTime, so whoever fills it decides its format, and Module and TransCode default to
        /// "AP" and "BF".
        /// </summary>
        public class SageEvolutionApOpeningBalanceRowDto
        {
            public int SubType { get; set; }
            public decimal AmountIncl { get; set; }
            public decimal RawBalance { get; set; }
            public int Period { get; set; }
            public string Account { get; set; } = string.Empty;
            public string SupplierName { get; set; } = string.Empty;
            public string SubTypeName { get; set; } = string.Empty;
            public string GroupName { get; set; } = string.Empty;
            public string TransDate { get; set; } = string.Empty;
            public string Module { get; set; } = "AP";
            public string TransCode { get; set; } = "BF";
            public string Reference { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public string OrderNumber { get; set; } = string.Empty;
            public string DocType { get; set; } = string.Empty;
        }

        /// <summary>
        /// One account choice for that import, with its balance, transaction count, sub-type and
        /// group names.
        /// </summary>
        public class SageEvolutionApAccountOptionDto
        {
            public int SubTypes { get; set; }
            public decimal Balance { get; set; }
            public int TransactionCount { get; set; }
            public string AccountCode { get; set; } = string.Empty;
            public string AccountName { get; set; } = string.Empty;
            public string SubTypeName { get; set; } = string.Empty;
            public string GroupName { get; set; } = string.Empty;
        }

        [HttpGet("detail/export")]
        public async Task<IActionResult> GetSupplierDetailLedgerExport(
            [FromQuery] string crNumber,
            [FromQuery] int? period,
            [FromQuery] string mode = "activity", // "activity" or "history"
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] int? systemType = null,
            [FromQuery] string? tranType = null,
            [FromQuery] string? search = null)
        {
            // A null, empty or whitespace-only account code gets a 400 before any connection is
            // opened.
            if (string.IsNullOrWhiteSpace(crNumber))
                return BadRequest(new { error = "Supplier account code (CrNumber) is required" });

            try
            {
                // The using declaration disposes the connection when the method exits, on the
                // error path as well. The same connection serves both scalar lookups and the main
                // query.
                using var connection = Extensions.DatabaseExtensions.CreateSageConnection(_config);
                
                // Fetch all transactions using the consolidated GetSupplierTransactionsCte
                var queryBase = $@"
                    WITH {GetSupplierTransactionsCte()}
                    SELECT 
                        AutoNo,
                        Source,
                        TranType,
                        DocTypeName,
                        TranDate,
                        Period,
                        TranNo,
                        LinkedInvNo,
                        LoadDieselOrder,
                        SystemType,
                        SystemName,
                        Reason,
                        TranUser,
                        Subtotal,
                        VatAmount,
                        DebitAmount,
                        CreditAmount,
                        NetAmount
                    FROM AllSupplierMovements
                    WHERE (@tranType IS NULL OR @tranType = '' OR TranType = @tranType)
                      AND (@systemType IS NULL OR SystemType = @systemType)
                      AND (@startDate IS NULL OR TranDate >= @startDate)
                      AND (@endDate IS NULL OR TranDate <= @endDate)
                      AND (@searchPattern IS NULL OR @searchPattern = '' OR (
                          TranNo LIKE @searchPattern OR 
                          LinkedInvNo LIKE @searchPattern OR 
                          Reason LIKE @searchPattern OR 
                          SystemName LIKE @searchPattern OR 
                          DocTypeName LIKE @searchPattern))";

                // The window start uses startDate if it was given. Otherwise, with a period, it is
                // the earliest TranDate in that period from the same CTE; with neither, it is one
                // month before today. If the period has no movements the scalar is null, and the
                // "@startDate IS NULL" branch then lets every date through. This lookup runs
                // synchronously and ignores the other filters.
                var startDt = startDate ?? (period.HasValue ? connection.ExecuteScalar<DateTime?>($"WITH {GetSupplierTransactionsCte()} SELECT MIN(TranDate) FROM AllSupplierMovements WHERE Period = @period", new { period, crNumber }) : DateTime.Today.AddMonths(-1));
                // The end works the same way: the latest TranDate in the period, or today. The
                // resolved values, not the raw query values, are bound to @startDate and @endDate,
                // so activity mode is also limited to this window.
                var endDt = endDate ?? (period.HasValue ? connection.ExecuteScalar<DateTime?>($"WITH {GetSupplierTransactionsCte()} SELECT MAX(TranDate) FROM AllSupplierMovements WHERE Period = @period", new { period, crNumber }) : DateTime.Today);
                // Turns a search into a contains match for LIKE across the five text columns. For
                // example, " INV 7 " becomes "%INV 7%". A blank search becomes null, which turns
                // the filter off. Any % or _ the user types is not escaped, so it acts as a
                // wildcard.
                var searchPattern = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";

                // Wraps the filtered select as FilteredMovements so both modes read from the same
                // rows. History mode appends more CTE text after this, so the final SELECT must be
                // added after every appended fragment.
                var query = $@"
                    WITH {GetSupplierTransactionsCte()}
                    , FilteredMovements AS (
                        {queryBase}
                    )";

                // Each branch below assigns this, because the two modes bind different parameter
                // sets.
                object queryParams;
                // The match is exact and case-sensitive. Any other value, "History" included,
                // takes the activity branch.
                if (mode == "history")
                {
                    // Gets the opening balance for the account as of the resolved start. The SQL
                    // fragment is spliced in between FilteredMovements and HistoryBase, and its
                    // openingBalance value is bound as @openingBalance below.
                    var (openingCTE, historyParams) = GetOpeningBalanceSql(crNumber, startDt);
                    // HistoryBase puts one synthetic row ahead of the filtered movements. That
                    // row's NetAmount holds the whole opening balance while its debit and credit
                    // stay 0, so the running sum begins at the opening balance. Its Period is
                    // year*100+month of the day before the start. For example, a start on the
                    // first of March is dated the last day of February, giving year*100+2.
                    query += $@"
                        {openingCTE}
                        , HistoryBase AS (
                            SELECT 
                                'OPENING' as AutoNo,
                                'OPENING' as Source,
                                'BALANCE_FORWARD' as TranType,
                                'Opening Balance Forward' as DocTypeName,
                                DATE_SUB(@startDate, INTERVAL 1 DAY) as TranDate,
                                (YEAR(DATE_SUB(@startDate, INTERVAL 1 DAY)) * 100 + MONTH(DATE_SUB(@startDate, INTERVAL 1 DAY))) as Period,
                                '' as TranNo,
                                '' as LinkedInvNo,
                                0 as LoadDieselOrder,
                                0 as SystemType,
                                '' as SystemName,
                                'Opening Balance Forward' as Reason,
                                '' as TranUser,
                                0 as Subtotal,
                                0 as VatAmount,
                                0 as DebitAmount,
                                0 as CreditAmount,
                                @openingBalance as NetAmount
                            UNION ALL
                            SELECT 
                                AutoNo,
                                Source,
                                TranType,
                                DocTypeName,
                                TranDate,
                                Period,
                                TranNo,
                                LinkedInvNo,
                                LoadDieselOrder,
                                SystemType,
                                SystemName,
                                Reason,
                                TranUser,
                                Subtotal,
                                VatAmount,
                                DebitAmount,
                                CreditAmount,
                                NetAmount
                            FROM FilteredMovements
                        )";
                    
                    // These are the same bindings as activity mode plus openingBalance. crNumber
                    // and period are passed as they were for the scalar lookups.
                    queryParams = new { crNumber, period, tranType, systemType, startDate = startDt, endDate = endDt, searchPattern, openingBalance = historyParams.openingBalance };
                    
                    // The running balance is summed in ascending date order, while the rows come
                    // back newest first. The opening row is dated the day before the start date,
                    // so it sorts first in the sum and seeds the balance. Rows that share a date
                    // and period are ordered by Source and then by number, and the ROWS frame
                    // sums each row only up to itself, so equal-date movements accumulate one by
                    // one in the order they are listed.
                    query += @"
                    SELECT 
                        AutoNo, TranDate, Period, LoadDieselOrder, SystemType, Subtotal, VatAmount, DebitAmount, CreditAmount,
                        SUM(NetAmount) OVER (ORDER BY TranDate ASC, Period ASC, Source ASC, CAST(AutoNo AS UNSIGNED) ASC ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW) as RunningBalance,
                        Source, TranType, DocTypeName, TranNo, LinkedInvNo, Reason, TranUser, SystemName
                    FROM HistoryBase
                    ORDER BY TranDate DESC, Period DESC, Source DESC, CAST(AutoNo AS UNSIGNED) DESC";
                }
                else
                {
                    // Activity mode binds the filters and the resolved window only; there is no
                    // opening balance.
                    queryParams = new { crNumber, period, tranType, systemType, startDate = startDt, endDate = endDt, searchPattern };
                    // Activity rows carry no RunningBalance. Rows that tie on date, period and
                    // source have no further sort key, so their order is left to the database.
                    query += @"
                    SELECT *
                    FROM FilteredMovements
                    ORDER BY TranDate DESC, Period DESC, Source DESC";
                }

                // Dapper maps each row to a dynamic row object whose members are the selected
                // columns.
                var rawData = await connection.QueryAsync<dynamic>(query, queryParams);
                // Each row is cast to IDictionary<string, object>, which Dapper's row type
                // implements, so the JSON output is one object per row keyed by column name. No
                // matches gives a 200 with an empty array.
                var items = rawData.Select(d => (IDictionary<string, object>)d).ToList();
                return Ok(items);
            }
            catch (Exception ex)
            {
                // Any failure is returned as 500 with the exception message in the body.
                return StatusCode(500, new { error = ex.Message });
            }
        }
    }
}
