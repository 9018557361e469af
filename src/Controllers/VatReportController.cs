/*
 * Serves VAT reporting data from the audittrans table through two read-only endpoints that share
 * one injected connection factory. GetPeriods groups transactions by TRANPERIOD so a client can
 * offer a period selector with per-period counts and VAT totals, and it always includes the
 * current month. GetReport builds a filtered WHERE clause from its query string, loads matching
 * debtor and creditor transactions with account and system names joined in, and aggregates them in
 * one pass into an overall summary, per-client, per-supplier and per-system totals, and an
 * optional transaction list. The two static helpers turn transaction-type codes and yyyymm period
 * numbers into display text for both endpoints.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Database;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// The two Route attributes expose the same actions under both prefixes, so
    /// "api/vatreport/report" and "api/management-reports/vat-report/report" reach the same
    /// GetReport.
    /// </summary>
    [ApiController]
    [Route("api/vatreport")]
    [Route("api/management-reports/vat-report")]
    public class VatReportController : ControllerBase
    {
        /// <summary>
        /// Each action creates its own connection from this factory and disposes it through a using
        /// declaration, so no connection is shared between requests.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public VatReportController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Maps a transaction-type code to a display name after trimming and upper-casing it, so "
        /// di " and "DI" give the same text; GetReport passes codes that are already normalised.
        /// </summary>
        private static string GetTranTypeName(string? code)
        {
            switch ((code ?? "").Trim().ToUpperInvariant())
            {
                case "DI": return "Debtors Tax Invoice (Sales)";
                case "DC": return "Debtors Credit Note (Sales Credit)";
                case "DD": return "Debtors Debit Note (Sales Debit)";
                case "CI": return "Creditors Tax Invoice (Expense)";
                case "CC": return "Creditors Credit Note (Expense Credit)";
                case "CD": return "Creditors Debit Note (Expense Debit)";
                // Unknown codes fall through here and keep the original, untrimmed text in
                // parentheses; a null code gives "Transaction ()" because the interpolation prints
                // null as empty.
                default: return $"Transaction ({code})";
            }
        }

        /// <summary>
        /// Turns a yyyymm period number into a label such as "March 2024 (202403)", with 2024 taken
        /// from 202403 / 100 and 3 from 202403 % 100; anything it cannot read that way is returned
        /// as the plain number.
        /// </summary>
        private static string FormatPeriodLabel(int period)
        {
            // The range check keeps the DateTime constructor away from values that are not yyyymm,
            // such as small sequential period numbers, which would give an invalid year.
            if (period >= 190000 && period <= 210000)
            {
                int year = period / 100;
                int month = period % 100;
                // Month 00 or 13 and above would make the DateTime constructor throw, so such
                // values skip to the plain-number fallback; for example 202413 is returned as
                // "202413".
                if (month >= 1 && month <= 12)
                {
                    DateTime dt = new DateTime(year, month, 1);
                    // The "MMMM" specifier uses the current culture, so the month name follows the
                    // server's culture settings.
                    return $"{dt:MMMM yyyy} ({period})";
                }
            }
            return period.ToString();
        }

        /// <summary>
        /// Returns one option per TRANPERIOD found in audittrans, newest first, each with date
        /// range, counts and VAT totals, plus a zero-filled current-month entry when that month has
        /// no rows.
        /// </summary>
        [HttpGet("periods")]
        public async Task<IActionResult> GetPeriods()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // The factory may hand back a connection that is already open, so Open is called
                // only when it is not.
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                // Sales VAT adds DI and DD amounts and subtracts DC, and expense VAT adds CI and
                // CD and subtracts CC; the outer COALESCE turns an empty sum into 0 so the decimal
                // conversions below never see null.
                string periodSql = @"
                    SELECT 
                        a.TRANPERIOD AS Period,
                        MIN(a.TRANDATE) AS MinDate,
                        MAX(a.TRANDATE) AS MaxDate,
                        COUNT(*) AS TotalTransactionCount,
                        COUNT(CASE WHEN a.TRANTYPE IN ('DI', 'DC', 'DD') THEN 1 END) AS SalesTransactionCount,
                        COUNT(CASE WHEN a.TRANTYPE IN ('CI', 'CC', 'CD') THEN 1 END) AS ExpenseTransactionCount,
                        COALESCE(SUM(CASE WHEN a.TRANTYPE IN ('DI', 'DD') THEN a.VATAMOUNT WHEN a.TRANTYPE = 'DC' THEN -a.VATAMOUNT ELSE 0 END), 0) AS SalesVatTotal,
                        COALESCE(SUM(CASE WHEN a.TRANTYPE IN ('CI', 'CD') THEN a.VATAMOUNT WHEN a.TRANTYPE = 'CC' THEN -a.VATAMOUNT ELSE 0 END), 0) AS ExpenseVatTotal
                    FROM audittrans a
                    WHERE a.TRANPERIOD IS NOT NULL AND a.TRANPERIOD > 0
                    GROUP BY a.TRANPERIOD
                    ORDER BY a.TRANPERIOD DESC";

                // Rows come back as dynamic, so each column is converted explicitly below; the SQL
                // aliases must match the property names read from row.
                var rawRows = await connection.QueryAsync<dynamic>(periodSql);
                var periods = new List<VatPeriodOptionDto>();

                DateTime today = DateTime.Today;
                // Builds the current month in the same yyyymm form as TRANPERIOD, for example 2024
                // * 100 + 3 = 202403, so it can be compared directly with p.
                int currentPeriod = today.Year * 100 + today.Month;

                // Ensure current month period is included in selector list even if it has zero data from server
                bool hasCurrent = false;

                foreach (var row in rawRows)
                {
                    int p = Convert.ToInt32(row.Period);
                    if (p == currentPeriod) hasCurrent = true;

                    // The net figure is derived here and not in SQL; for example sales VAT 1200
                    // and expense VAT 800 give NetVatTotal 400, and a negative result means more
                    // input VAT than output VAT.
                    decimal salesVat = Convert.ToDecimal(row.SalesVatTotal);
                    decimal expVat = Convert.ToDecimal(row.ExpenseVatTotal);

                    periods.Add(new VatPeriodOptionDto
                    {
                        Period = p,
                        Label = FormatPeriodLabel(p),
                        MinDate = row.MinDate != null ? (DateTime?)Convert.ToDateTime(row.MinDate) : null,
                        MaxDate = row.MaxDate != null ? (DateTime?)Convert.ToDateTime(row.MaxDate) : null,
                        TotalTransactionCount = Convert.ToInt32(row.TotalTransactionCount),
                        SalesTransactionCount = Convert.ToInt32(row.SalesTransactionCount),
                        ExpenseTransactionCount = Convert.ToInt32(row.ExpenseTransactionCount),
                        SalesVatTotal = salesVat,
                        ExpenseVatTotal = expVat,
                        NetVatTotal = salesVat - expVat,
                        IsCurrentPeriod = (p == currentPeriod)
                    });
                }

                // hasCurrent stays false when no grouped row equals currentPeriod, including when
                // the query returns no rows at all.
                if (!hasCurrent)
                {
                    // The synthetic entry goes in at index 0 whatever the sort order, so if the
                    // data already holds periods later than the current month, this entry appears
                    // ahead of them; its dates span the whole calendar month, using DaysInMonth
                    // for the last day.
                    periods.Insert(0, new VatPeriodOptionDto
                    {
                        Period = currentPeriod,
                        Label = FormatPeriodLabel(currentPeriod),
                        MinDate = new DateTime(today.Year, today.Month, 1),
                        MaxDate = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month)),
                        TotalTransactionCount = 0,
                        SalesTransactionCount = 0,
                        ExpenseTransactionCount = 0,
                        SalesVatTotal = 0m,
                        ExpenseVatTotal = 0m,
                        NetVatTotal = 0m,
                        IsCurrentPeriod = true
                    });
                }

                return Ok(periods);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VatReport] GetPeriods error: {ex.Message}");
                // Any failure, including connection and conversion errors, becomes a 500 whose
                // ApiResponse text carries the exception message.
                return StatusCode(500, new ApiResponse<string>("Failed to load VAT periods: " + ex.Message));
            }
        }

        /// <summary>
        /// Produces the full VAT report. Date parameters take priority over period parameters,
        /// every query value is bound through DynamicParameters, and includeTransactions false
        /// leaves the transaction list empty while the aggregates are still built.
        /// </summary>
        [HttpGet("report")]
        public async Task<IActionResult> GetReport(
            [FromQuery] int? period = null,
            [FromQuery] int? toPeriod = null,
            [FromQuery] DateTime? fromDate = null,
            [FromQuery] DateTime? toDate = null,
            [FromQuery] int? systemType = null,
            [FromQuery] string? vatCategory = null,
            [FromQuery] string? search = null,
            [FromQuery] bool includeTransactions = true)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                // A missing or non-positive period becomes 0; when fromDate is supplied the value
                // is left as it is, because the date filter replaces the period filter, and it is
                // only echoed back in the response.
                int targetPeriod = period ?? 0;
                if (targetPeriod <= 0 && !fromDate.HasValue)
                {
                    // With no usable period and no fromDate, the report defaults to the latest
                    // period present in audittrans; COALESCE makes an empty table return 0 instead
                    // of null.
                    targetPeriod = await connection.QueryFirstOrDefaultAsync<int>("SELECT COALESCE(MAX(TRANPERIOD), 0) FROM audittrans WHERE TRANPERIOD IS NOT NULL AND TRANPERIOD > 0");
                    if (targetPeriod <= 0)
                    {
                        // Only when the table has no positive periods does the default fall back
                        // to the current calendar month.
                        DateTime today = DateTime.Today;
                        targetPeriod = today.Year * 100 + today.Month;
                    }
                }

                var conditions = new List<string>();
                var parameters = new Dapper.DynamicParameters();

                // This base condition limits every report to the six debtor and creditor types, so
                // any row later treated as not sales is CI, CC or CD, and the WHERE clause is
                // never empty.
                conditions.Add("a.TRANTYPE IN ('DI', 'DC', 'DD', 'CI', 'CC', 'CD')");

                string dateRangeText = "";
                string periodLabel;
                // Filter precedence is fromDate with toDate, then fromDate alone, then a period
                // range, then a single period; a toDate sent without fromDate matches none of the
                // date branches and is ignored.
                if (fromDate.HasValue && toDate.HasValue)
                {
                    conditions.Add("a.TRANDATE >= @FromDate AND a.TRANDATE <= @ToDate");
                    parameters.Add("FromDate", fromDate.Value.Date);
                    // The upper bound is moved to one second before midnight so transactions timed
                    // later on the toDate still match; a toDate on the 31st becomes 23:59:59 on
                    // the 31st.
                    parameters.Add("ToDate", toDate.Value.Date.AddDays(1).AddSeconds(-1));
                    periodLabel = $"{fromDate.Value:dd MMM yyyy} to {toDate.Value:dd MMM yyyy}";
                    dateRangeText = periodLabel;
                }
                else if (fromDate.HasValue)
                {
                    conditions.Add("a.TRANDATE >= @FromDate");
                    parameters.Add("FromDate", fromDate.Value.Date);
                    periodLabel = $"From {fromDate.Value:dd MMM yyyy}";
                    dateRangeText = periodLabel;
                }
                else if (toPeriod.HasValue && toPeriod.Value > targetPeriod)
                {
                    // The range branch applies only when toPeriod is strictly greater than
                    // targetPeriod; an equal or smaller toPeriod drops to the single-period branch
                    // below, for example period 202403 with toPeriod 202401 reports 202403 alone.
                    conditions.Add("a.TRANPERIOD >= @StartPeriod AND a.TRANPERIOD <= @EndPeriod");
                    parameters.Add("StartPeriod", targetPeriod);
                    parameters.Add("EndPeriod", toPeriod.Value);
                    periodLabel = $"{FormatPeriodLabel(targetPeriod)} to {FormatPeriodLabel(toPeriod.Value)}";
                }
                else
                {
                    conditions.Add("a.TRANPERIOD = @Period");
                    parameters.Add("Period", targetPeriod);
                    periodLabel = FormatPeriodLabel(targetPeriod);
                }

                // A systemType of 0 or less is treated as no filter, so it cannot be used to
                // select rows with SYSTEMTYPE 0.
                if (systemType.HasValue && systemType.Value > 0)
                {
                    conditions.Add("a.SYSTEMTYPE = @SystemType");
                    parameters.Add("SystemType", systemType.Value);
                }

                // Null becomes "ALL", and "ALL" or any unrecognised value adds no category
                // condition; the normalised value is echoed back as SelectedVatCategory.
                string selectedCat = (vatCategory ?? "ALL").Trim().ToUpperInvariant();
                if (selectedCat == "SALES")
                {
                    conditions.Add("a.TRANTYPE IN ('DI', 'DC', 'DD')");
                }
                else if (selectedCat == "SALES_STANDARD")
                {
                    // The standard and zero conditions test VATAMOUNT > 0 and = 0, so a row with
                    // negative VATAMOUNT matches neither the *_STANDARD nor the *_ZERO categories,
                    // while the aggregation below counts it as standard-rated.
                    conditions.Add("a.TRANTYPE IN ('DI', 'DC', 'DD') AND a.VATAMOUNT > 0");
                }
                else if (selectedCat == "SALES_ZERO")
                {
                    conditions.Add("a.TRANTYPE IN ('DI', 'DC', 'DD') AND a.VATAMOUNT = 0");
                }
                else if (selectedCat == "EXPENSES")
                {
                    conditions.Add("a.TRANTYPE IN ('CI', 'CC', 'CD')");
                }
                else if (selectedCat == "EXPENSES_STANDARD")
                {
                    conditions.Add("a.TRANTYPE IN ('CI', 'CC', 'CD') AND a.VATAMOUNT > 0");
                }
                else if (selectedCat == "EXPENSES_ZERO")
                {
                    conditions.Add("a.TRANTYPE IN ('CI', 'CC', 'CD') AND a.VATAMOUNT = 0");
                }
                else if (selectedCat == "ZERO_RATED")
                {
                    // ZERO_RATED and STANDARD_RATED apply across both sales and expenses, because
                    // the only type restriction left is the base condition.
                    conditions.Add("a.VATAMOUNT = 0");
                }
                else if (selectedCat == "STANDARD_RATED")
                {
                    conditions.Add("a.VATAMOUNT > 0");
                }

                // The search term can match the transaction number, account code, joined client or
                // supplier name, or reason; it depends on the c and s aliases defined by the joins
                // in txSql.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    conditions.Add("(a.TRANNO LIKE @Search OR a.ACCOUNT LIKE @Search OR c.DEB_NAME LIKE @Search OR s.CRNAME LIKE @Search OR a.REASON LIKE @Search)");
                    // The term is trimmed and wrapped in % for a substring LIKE match; any % or _
                    // typed by the user keeps its wildcard meaning.
                    parameters.Add("Search", "%" + search.Trim() + "%");
                }

                // The conditions are joined with AND, so all chosen filters must hold together.
                string where = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

                // Only the WHERE text built above from fixed fragments is interpolated, and user
                // values reach SQL as parameters. AccountName prefers the client name for sales
                // and the supplier name for expenses, falling back to the account code, and the
                // newest-first order decides which row each client or supplier summary is first
                // built from.
                string txSql = $@"
                    SELECT 
                        a.AUTONO AS AutoNo,
                        a.TRANTYPE AS TranType,
                        a.TRANNO AS TranNo,
                        a.TRANDATE AS TranDate,
                        a.TRANPERIOD AS TranPeriod,
                        COALESCE(a.ACCOUNT, '') AS AccountCode,
                        CASE 
                            WHEN a.TRANTYPE IN ('DI', 'DC', 'DD') THEN COALESCE(c.DEB_NAME, a.ACCOUNT, '')
                            WHEN a.TRANTYPE IN ('CI', 'CC', 'CD') THEN COALESCE(s.CRNAME, a.ACCOUNT, '')
                            ELSE COALESCE(a.ACCOUNT, '')
                        END AS AccountName,
                        COALESCE(a.SUBTOTAL, 0) AS Subtotal,
                        COALESCE(a.VATAMOUNT, 0) AS VatAmount,
                        COALESCE(a.DEBITAMOUNT, 0) AS DebitAmount,
                        COALESCE(a.CREDITAMOUNT, 0) AS CreditAmount,
                        COALESCE(a.REASON, '') AS Reason,
                        COALESCE(a.SYSTEMTYPE, 0) AS SystemType,
                        COALESCE(st.DESCRIPTION, 'UNASSIGNED') AS SystemName,
                        COALESCE(st.SYSTEMSECTION, '') AS SystemSection
                    FROM audittrans a
                    LEFT JOIN clients c ON a.ACCOUNT = c.DEB_CODE
                    LEFT JOIN subgeneralinfo s ON a.ACCOUNT = s.CRNUMBER
                    LEFT JOIN systemtypes st ON a.SYSTEMTYPE = st.SYSTEMNO
                    {where}
                    ORDER BY a.TRANDATE DESC, a.AUTONO DESC";

                // Materialised with ToList so the row count can be used later as
                // TotalTransactionCount.
                var rows = (await connection.QueryAsync<dynamic>(txSql, parameters)).ToList();

                // Defaults to 15 percent; the rate is used only in the VatRateLabel text and plays
                // no part in any calculation.
                decimal stdVatRate = 15.0m;
                try
                {
                    // Takes the positive VATPERC with the latest STARTDATE, using LIMIT syntax;
                    // any failure of this lookup is swallowed, so the report still returns with
                    // the default rate.
                    var activeRate = await connection.QueryFirstOrDefaultAsync<decimal?>("SELECT VATPERC FROM vattable WHERE VATPERC > 0 ORDER BY STARTDATE DESC LIMIT 1;");
                    if (activeRate.HasValue && activeRate.Value > 0) stdVatRate = activeRate.Value;
                }
                catch { }

                var summary = new VatReportSummaryDto
                {
                    Period = targetPeriod,
                    ToPeriod = toPeriod,
                    PeriodLabel = periodLabel,
                    DateRangeText = dateRangeText
                };

                // Client and supplier keys ignore case, so account codes "abc" and "ABC" share one
                // summary entry.
                var clients = new Dictionary<string, VatClientSummaryDto>(StringComparer.OrdinalIgnoreCase);
                var suppliers = new Dictionary<string, VatSupplierSummaryDto>(StringComparer.OrdinalIgnoreCase);
                // The key combines the system number with the category label, for example "3_Sales
                // (Output VAT)", so one system type can appear once under Sales and once under
                // Expense.
                var systems = new Dictionary<string, VatSystemSummaryDto>(); // key = SystemNo + Category
                var parsedTransactions = new List<VatTransactionDto>();

                // Track the earliest and latest TRANDATE seen, used only when the caller gave no
                // date range.
                DateTime? minDate = null;
                DateTime? maxDate = null;

                foreach (var row in rows)
                {
                    int autoNo = Convert.ToInt32(row.AutoNo);
                    // Type codes are trimmed and upper-cased so the comparisons below match even
                    // if the column holds padded or lower-case codes.
                    string tranType = (row.TranType ?? "").ToString().Trim().ToUpperInvariant();
                    string tranNo = (row.TranNo ?? "").ToString().Trim();
                    DateTime? tranDate = row.TranDate != null ? (DateTime?)Convert.ToDateTime(row.TranDate) : null;
                    int tranPeriod = Convert.ToInt32(row.TranPeriod);
                    string accountCode = (row.AccountCode ?? "").ToString().Trim();
                    string accountName = Convert.ToString(row.AccountName)?.Trim() ?? accountCode;
                    decimal subtotal = Convert.ToDecimal(row.Subtotal);
                    decimal vatAmt = Convert.ToDecimal(row.VatAmount);
                    decimal totalIncl = subtotal + vatAmt;
                    decimal debitAmt = Convert.ToDecimal(row.DebitAmount);
                    decimal creditAmt = Convert.ToDecimal(row.CreditAmount);
                    string reason = (row.Reason ?? "").ToString().Trim();
                    int sysType = Convert.ToInt32(row.SystemType);
                    string sysName = Convert.ToString(row.SystemName)?.Trim() ?? "UNASSIGNED";
                    string sysSection = (row.SystemSection ?? "").ToString().Trim();

                    // A transaction counts as zero-rated only when its VAT is exactly 0, so any
                    // non-zero amount, negative included, is handled as standard-rated.
                    bool isZeroRated = (vatAmt == 0m);

                    if (tranDate.HasValue)
                    {
                        if (!minDate.HasValue || tranDate.Value < minDate.Value) minDate = tranDate.Value;
                        if (!maxDate.HasValue || tranDate.Value > maxDate.Value) maxDate = tranDate.Value;
                    }

                    // Because of the base SQL condition, every row that is not DI, DC or DD is one
                    // of CI, CC or CD and is handled as an expense.
                    bool isSales = tranType == "DI" || tranType == "DC" || tranType == "DD";
                    string categoryLabel = isSales ? "Sales (Output VAT)" : "Expense (Input VAT)";

                    // 1. Aggregate Global Summary
                    if (isSales)
                    {
                        summary.SalesTotalCount++;
                        // Summary totals keep credit notes positive in separate buckets and
                        // subtract them only in the net calculations after the loop.
                        if (tranType == "DI")
                        {
                            summary.GrossSalesExcl += subtotal;
                            summary.GrossSalesVat += vatAmt;
                            summary.GrossSalesIncl += totalIncl;
                            summary.SalesInvoiceCount++;
                            if (isZeroRated)
                            {
                                summary.ZeroRatedSalesExcl += subtotal;
                                summary.ZeroRatedSalesInvoiceCount++;
                            }
                            else
                            {
                                summary.StandardRatedSalesExcl += subtotal;
                                summary.StandardRatedSalesVat += vatAmt;
                                summary.StandardRatedSalesInvoiceCount++;
                            }
                        }
                        else if (tranType == "DD")
                        {
                            // Debit notes add to the same gross and rated totals as invoices, and
                            // they also increase the rated invoice counts, while
                            // SalesDebitNoteCount records them separately.
                            summary.GrossSalesExcl += subtotal;
                            summary.GrossSalesVat += vatAmt;
                            summary.GrossSalesIncl += totalIncl;
                            summary.SalesDebitNoteCount++;
                            if (isZeroRated)
                            {
                                summary.ZeroRatedSalesExcl += subtotal;
                                summary.ZeroRatedSalesInvoiceCount++;
                            }
                            else
                            {
                                summary.StandardRatedSalesExcl += subtotal;
                                summary.StandardRatedSalesVat += vatAmt;
                                summary.StandardRatedSalesInvoiceCount++;
                            }
                        }
                        else if (tranType == "DC")
                        {
                            // Credit-note amounts are added as stored, not negated; a DC with
                            // subtotal 100 and VAT 15 raises SalesCreditNotesExcl by 100 and is
                            // later taken off NetSalesExcl.
                            summary.SalesCreditNotesExcl += subtotal;
                            summary.SalesCreditNotesVat += vatAmt;
                            summary.SalesCreditNotesIncl += totalIncl;
                            summary.SalesCreditNoteCount++;
                            if (isZeroRated)
                            {
                                summary.ZeroRatedSalesCreditNotesExcl += subtotal;
                                summary.ZeroRatedSalesCreditNoteCount++;
                            }
                            else
                            {
                                summary.StandardRatedSalesCreditNotesExcl += subtotal;
                                summary.StandardRatedSalesCreditNotesVat += vatAmt;
                                summary.StandardRatedSalesCreditNoteCount++;
                            }
                        }

                        // Client aggregation
                        if (!string.IsNullOrEmpty(accountCode))
                        {
                            // A client entry is created on the first row seen for its account
                            // code, so ClientName comes from that row, which is the newest because
                            // of the query order; rows with an empty account code add to the
                            // summary but to no client.
                            if (!clients.TryGetValue(accountCode, out var cDto))
                            {
                                cDto = new VatClientSummaryDto
                                {
                                    ClientCode = accountCode,
                                    ClientName = accountName
                                };
                                clients[accountCode] = cDto;
                            }
                            cDto.TotalCount++;
                            if (tranType == "DI")
                            {
                                cDto.InvoiceCount++;
                                cDto.GrossSalesExcl += subtotal;
                                cDto.GrossSalesVat += vatAmt;
                                if (isZeroRated) cDto.ZeroRatedExcl += subtotal;
                                else cDto.StandardRatedExcl += subtotal;
                            }
                            else if (tranType == "DD")
                            {
                                cDto.DebitNoteCount++;
                                cDto.GrossSalesExcl += subtotal;
                                cDto.GrossSalesVat += vatAmt;
                                if (isZeroRated) cDto.ZeroRatedExcl += subtotal;
                                else cDto.StandardRatedExcl += subtotal;
                            }
                            else if (tranType == "DC")
                            {
                                cDto.CreditNoteCount++;
                                cDto.CreditNotesExcl += subtotal;
                                cDto.CreditNotesVat += vatAmt;
                                if (isZeroRated) cDto.ZeroRatedCreditNotesExcl += subtotal;
                                else cDto.StandardRatedCreditNotesExcl += subtotal;
                            }
                        }
                    }
                    else
                    {
                        // Expense
                        summary.ExpenseTotalCount++;
                        // Expense handling mirrors the sales branch: CD debit notes are added to
                        // the same gross and rated totals and invoice counts as CI invoices, and
                        // CC credit notes go into separate positive buckets.
                        if (tranType == "CI")
                        {
                            summary.GrossExpensesExcl += subtotal;
                            summary.GrossExpensesVat += vatAmt;
                            summary.GrossExpensesIncl += totalIncl;
                            summary.ExpenseInvoiceCount++;
                            if (isZeroRated)
                            {
                                summary.ZeroRatedExpensesExcl += subtotal;
                                summary.ZeroRatedExpenseInvoiceCount++;
                            }
                            else
                            {
                                summary.StandardRatedExpensesExcl += subtotal;
                                summary.StandardRatedExpensesVat += vatAmt;
                                summary.StandardRatedExpenseInvoiceCount++;
                            }
                        }
                        else if (tranType == "CD")
                        {
                            summary.GrossExpensesExcl += subtotal;
                            summary.GrossExpensesVat += vatAmt;
                            summary.GrossExpensesIncl += totalIncl;
                            summary.ExpenseDebitNoteCount++;
                            if (isZeroRated)
                            {
                                summary.ZeroRatedExpensesExcl += subtotal;
                                summary.ZeroRatedExpenseInvoiceCount++;
                            }
                            else
                            {
                                summary.StandardRatedExpensesExcl += subtotal;
                                summary.StandardRatedExpensesVat += vatAmt;
                                summary.StandardRatedExpenseInvoiceCount++;
                            }
                        }
                        else if (tranType == "CC")
                        {
                            summary.ExpenseCreditNotesExcl += subtotal;
                            summary.ExpenseCreditNotesVat += vatAmt;
                            summary.ExpenseCreditNotesIncl += totalIncl;
                            summary.ExpenseCreditNoteCount++;
                            if (isZeroRated)
                            {
                                summary.ZeroRatedExpensesCreditNotesExcl += subtotal;
                                summary.ZeroRatedExpenseCreditNoteCount++;
                            }
                            else
                            {
                                summary.StandardRatedExpensesCreditNotesExcl += subtotal;
                                summary.StandardRatedExpensesCreditNotesVat += vatAmt;
                                summary.StandardRatedExpenseCreditNoteCount++;
                            }
                        }

                        // Supplier aggregation
                        if (!string.IsNullOrEmpty(accountCode))
                        {
                            if (!suppliers.TryGetValue(accountCode, out var sDto))
                            {
                                // PrimarySystemName is fixed from the first row seen for the
                                // supplier, so it names the system of that supplier's newest
                                // matching transaction, not the most frequent one.
                                sDto = new VatSupplierSummaryDto
                                {
                                    SupplierCode = accountCode,
                                    SupplierName = accountName,
                                    PrimarySystemName = sysName
                                };
                                suppliers[accountCode] = sDto;
                            }
                            sDto.TotalCount++;
                            if (tranType == "CI")
                            {
                                sDto.InvoiceCount++;
                                sDto.GrossExpenseExcl += subtotal;
                                sDto.GrossExpenseVat += vatAmt;
                                if (isZeroRated) sDto.ZeroRatedExcl += subtotal;
                                else sDto.StandardRatedExcl += subtotal;
                            }
                            else if (tranType == "CD")
                            {
                                sDto.DebitNoteCount++;
                                sDto.GrossExpenseExcl += subtotal;
                                sDto.GrossExpenseVat += vatAmt;
                                if (isZeroRated) sDto.ZeroRatedExcl += subtotal;
                                else sDto.StandardRatedExcl += subtotal;
                            }
                            else if (tranType == "CC")
                            {
                                sDto.CreditNoteCount++;
                                sDto.CreditNotesExcl += subtotal;
                                sDto.CreditNotesVat += vatAmt;
                                if (isZeroRated) sDto.ZeroRatedCreditNotesExcl += subtotal;
                                else sDto.StandardRatedCreditNotesExcl += subtotal;
                            }
                        }
                    }

                    // 3. Aggregate System Type
                    string sysKey = $"{sysType}_{categoryLabel}";
                    if (!systems.TryGetValue(sysKey, out var syDto))
                    {
                        syDto = new VatSystemSummaryDto
                        {
                            SystemNo = sysType,
                            SystemName = sysName,
                            SystemSection = sysSection,
                            Category = isSales ? "Sales" : "Expense"
                        };
                        systems[sysKey] = syDto;
                    }
                    syDto.TransactionCount++;

                    // Unlike the summary, system totals negate credit notes as they are added; a
                    // CC with subtotal 100 and VAT 15 adds -100 to TotalExcl, -15 to TotalVat and
                    // -115 to TotalIncl.
                    decimal effSubtotal = (tranType == "DC" || tranType == "CC") ? -subtotal : subtotal;
                    decimal effVat = (tranType == "DC" || tranType == "CC") ? -vatAmt : vatAmt;
                    syDto.TotalExcl += effSubtotal;
                    syDto.TotalVat += effVat;
                    syDto.TotalIncl += effSubtotal + effVat;

                    // The rated split uses the signed subtotal, so credit notes lower
                    // ZeroRatedExcl or StandardRatedExcl directly.
                    if (isZeroRated) syDto.ZeroRatedExcl += effSubtotal;
                    else syDto.StandardRatedExcl += effSubtotal;

                    // 4. Detailed transaction list
                    if (includeTransactions)
                    {
                        // Transaction rows keep the unsigned amounts as stored, keep the
                        // newest-first query order, and are built only when includeTransactions is
                        // true, though all aggregates above are built in either case.
                        parsedTransactions.Add(new VatTransactionDto
                        {
                            AutoNo = autoNo,
                            TranType = tranType,
                            TranTypeName = GetTranTypeName(tranType),
                            Category = categoryLabel,
                            TranNo = tranNo,
                            TranDate = tranDate,
                            TranPeriod = tranPeriod,
                            AccountCode = accountCode,
                            AccountName = accountName,
                            Subtotal = subtotal,
                            VatAmount = vatAmt,
                            TotalIncl = totalIncl,
                            DebitAmount = debitAmt,
                            CreditAmount = creditAmt,
                            Reason = reason,
                            SystemType = sysType,
                            SystemName = sysName,
                            IsZeroRated = isZeroRated,
                            VatRateLabel = isZeroRated ? "Zero Rated (0%)" : $"Standard ({stdVatRate:0.##}%)"
                        });
                    }
                }

                // Calc net summaries
                summary.NetStandardRatedSalesExcl = summary.StandardRatedSalesExcl - summary.StandardRatedSalesCreditNotesExcl;
                // Net figures subtract the positive credit-note buckets from the gross buckets;
                // for example standard sales VAT 1500 less credit-note VAT 150 gives
                // NetStandardRatedSalesVat 1350.
                summary.NetStandardRatedSalesVat = summary.StandardRatedSalesVat - summary.StandardRatedSalesCreditNotesVat;
                summary.NetZeroRatedSalesExcl = summary.ZeroRatedSalesExcl - summary.ZeroRatedSalesCreditNotesExcl;
                summary.NetSalesExcl = summary.GrossSalesExcl - summary.SalesCreditNotesExcl;
                summary.NetSalesVat = summary.GrossSalesVat - summary.SalesCreditNotesVat;
                // Incl totals are rebuilt from the net excl and net VAT figures and are not taken
                // from the gross Incl accumulators.
                summary.NetSalesIncl = summary.NetSalesExcl + summary.NetSalesVat;

                summary.NetStandardRatedExpensesExcl = summary.StandardRatedExpensesExcl - summary.StandardRatedExpensesCreditNotesExcl;
                summary.NetStandardRatedExpensesVat = summary.StandardRatedExpensesVat - summary.StandardRatedExpensesCreditNotesVat;
                summary.NetZeroRatedExpensesExcl = summary.ZeroRatedExpensesExcl - summary.ZeroRatedExpensesCreditNotesExcl;
                summary.NetExpensesExcl = summary.GrossExpensesExcl - summary.ExpenseCreditNotesExcl;
                summary.NetExpensesVat = summary.GrossExpensesVat - summary.ExpenseCreditNotesVat;
                summary.NetExpensesIncl = summary.NetExpensesExcl + summary.NetExpensesVat;

                // Output VAT less input VAT; for example net sales VAT 1350 and net expense VAT
                // 900 give 450, which is positive and so marked payable.
                summary.NetVatPayableOrRefund = summary.NetSalesVat - summary.NetExpensesVat;
                summary.IsPayable = summary.NetVatPayableOrRefund > 0m;
                // Exactly zero gives the nil-balance label, a negative balance gives the refund
                // label, and only a positive one sets IsPayable.
                summary.PayableRefundLabel = summary.IsPayable ? "Net VAT Payable to SARS" : (summary.NetVatPayableOrRefund < 0m ? "Net VAT Refund Due from SARS" : "Nil Balance Return");
                // This counts the rows the filters returned, whether or not their transaction DTOs
                // were built.
                summary.TotalTransactionCount = rows.Count;
                // The rate is net standard VAT over net standard excl times 100, rounded to two
                // places, for example 150 / 1000 * 100 = 15.00; a zero denominator gives 0 so the
                // division cannot throw.
                summary.EffectiveSalesVatRatePct = summary.NetStandardRatedSalesExcl != 0m ? Math.Round((summary.NetStandardRatedSalesVat / summary.NetStandardRatedSalesExcl) * 100m, 2) : 0m;
                summary.EffectiveExpenseVatRatePct = summary.NetStandardRatedExpensesExcl != 0m ? Math.Round((summary.NetStandardRatedExpensesVat / summary.NetStandardRatedExpensesExcl) * 100m, 2) : 0m;

                // Only when no date filter set DateRangeText is it filled from the actual range of
                // transaction dates found, and it stays empty if no row had a date.
                if (string.IsNullOrEmpty(summary.DateRangeText) && minDate.HasValue && maxDate.HasValue)
                {
                    summary.DateRangeText = $"{minDate.Value:dd MMM yyyy} to {maxDate.Value:dd MMM yyyy}";
                }

                // Calc net for clients/suppliers/systems
                var clientList = clients.Values.Select(c => {
                    // These nets are computed inside Select, so they are written onto the
                    // dictionary's DTO objects only when ToList runs the query.
                    c.NetStandardRatedExcl = c.StandardRatedExcl - c.StandardRatedCreditNotesExcl;
                    c.NetZeroRatedExcl = c.ZeroRatedExcl - c.ZeroRatedCreditNotesExcl;
                    c.NetSalesExcl = c.GrossSalesExcl - c.CreditNotesExcl;
                    c.NetSalesVat = c.GrossSalesVat - c.CreditNotesVat;
                    c.NetSalesIncl = c.NetSalesExcl + c.NetSalesVat;
                    // A client counts as fully zero-rated only if no invoice, debit note or credit
                    // note carried VAT and the net excl is non-zero, so a client whose amounts
                    // cancel to 0 is not flagged.
                    c.IsFullyZeroRated = (c.GrossSalesVat == 0m && c.CreditNotesVat == 0m && c.NetSalesExcl != 0m);
                    // Divides total net VAT by the net standard-rated excl amount, and is 0 unless
                    // that amount is positive; for example 300 VAT over 2000 standard excl gives
                    // 15.00.
                    c.EffectiveVatRatePct = (c.NetStandardRatedExcl > 0m) ? Math.Round((c.NetSalesVat / c.NetStandardRatedExcl) * 100m, 2) : 0m;
                    return c;
                }).OrderByDescending(c => c.NetSalesVat).ThenByDescending(c => c.NetSalesExcl).ToList();

                // Suppliers get the same net, zero-rated flag and rate calculations as clients,
                // using expense fields, and are sorted by net VAT and then net excl, largest
                // first.
                var supplierList = suppliers.Values.Select(s => {
                    s.NetStandardRatedExcl = s.StandardRatedExcl - s.StandardRatedCreditNotesExcl;
                    s.NetZeroRatedExcl = s.ZeroRatedExcl - s.ZeroRatedCreditNotesExcl;
                    s.NetExpenseExcl = s.GrossExpenseExcl - s.CreditNotesExcl;
                    s.NetExpenseVat = s.GrossExpenseVat - s.CreditNotesVat;
                    s.NetExpenseIncl = s.NetExpenseExcl + s.NetExpenseVat;
                    s.IsFullyZeroRated = (s.GrossExpenseVat == 0m && s.CreditNotesVat == 0m && s.NetExpenseExcl != 0m);
                    s.EffectiveVatRatePct = (s.NetStandardRatedExcl > 0m) ? Math.Round((s.NetExpenseVat / s.NetStandardRatedExcl) * 100m, 2) : 0m;
                    return s;
                }).OrderByDescending(s => s.NetExpenseVat).ThenByDescending(s => s.NetExpenseExcl).ToList();

                // Ordinal string order puts the "Expense" group before "Sales", with systems in
                // ascending number within each group.
                var systemList = systems.Values.OrderBy(s => s.Category).ThenBy(s => s.SystemNo).ToList();

                // The response echoes the resolved period, the raw date and system inputs and the
                // normalised category, so a client can show which filters produced the figures.
                var response = new VatReportResponse
                {
                    Period = targetPeriod,
                    ToPeriod = toPeriod,
                    PeriodLabel = periodLabel,
                    FromDate = fromDate,
                    ToDate = toDate,
                    SelectedSystemType = systemType,
                    SelectedVatCategory = selectedCat,
                    StandardVatRate = stdVatRate,
                    Summary = summary,
                    Clients = clientList,
                    Suppliers = supplierList,
                    Systems = systemList,
                    Transactions = parsedTransactions
                };

                return Ok(response);
            }
            catch (Exception ex)
            {
                // Errors from the main queries or the aggregation end here as a 500; only a failed
                // VAT-rate lookup is swallowed earlier.
                Console.WriteLine($"[VatReport] GetReport error: {ex.Message}");
                return StatusCode(500, new ApiResponse<string>("Failed to generate VAT report: " + ex.Message));
            }
        }
    }
}
