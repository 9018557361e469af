/*
 * Returns one page of financial transaction rows for a dashboard detail view, merging the
 * audittrans and unalltrans tables into one list. Query-string filters are turned into parallel
 * WHERE clauses for the two source tables, plus an optional text search applied after the
 * account-name joins. A COUNT query and a paged detail query are built on the same union and run
 * in that order with one shared DynamicParameters set. Each row is then mapped into an
 * AuditTransactionDetailDto. Type name, category and document type are added by helper methods
 * from the TranType code.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using Dapper;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FinancialTransactionTotalsController : ControllerBase
    {
        /// <summary>
        /// All filters are optional. With no parameters the endpoint returns the newest 50 rows
        /// across both tables, excluding period 999912.
        /// </summary>
        [HttpGet("details")]
        public async Task<IActionResult> GetDetails(
            [FromQuery] int? period = null,
            [FromQuery] DateTime? fromDate = null,
            [FromQuery] DateTime? toDate = null,
            [FromQuery] int? systemNo = null,
            [FromQuery] string? tranType = null,
            [FromQuery] string? search = null,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50)
        {
            // Any failure in building, querying or mapping is caught below and turned into a 500
            // response instead of an unhandled exception.
            try
            {
                // The factory's connection may arrive closed, so it is opened only when needed.
                // The using declaration disposes it when the method exits, on success or error.
                using var connection = _dbConnectionFactory.CreateConnection();
                if (connection.State != System.Data.ConnectionState.Open)
                    connection.Open();

                // Both tables always exclude period 999912, so each WHERE list starts non-empty
                // and later conditions can simply be joined with AND.
                var auditFilters = new List<string> { "TRANPERIOD != 999912" };
                var unallFilters = new List<string> { "TRANPERIOD != 999912" };

                // A single parameter bag feeds both the count and detail queries, so every
                // parameter named in either SQL string must be added here.
                var parameters = new DynamicParameters();

                // A date range is used only when both ends are supplied. A lone fromDate or toDate
                // is ignored and falls through to the period check.
                if (fromDate.HasValue && toDate.HasValue)
                {
                    auditFilters.Add("TRANDATE >= @FromDate AND TRANDATE <= @ToDate");
                    unallFilters.Add("TRANDATE >= @FromDate AND TRANDATE <= @ToDate");
                    parameters.Add("FromDate", fromDate.Value.Date);
                    // The end date is widened to 23:59:59 of that day, so rows timestamped during
                    // the last day are still inside the inclusive range.
                    parameters.Add("ToDate", toDate.Value.Date.AddDays(1).AddSeconds(-1));
                }
                else if (period.HasValue && period.Value > 0)
                {
                    // Reached only without a complete date range. A period of zero or below adds
                    // no period filter at all.
                    auditFilters.Add("TRANPERIOD = @Period");
                    unallFilters.Add("TRANPERIOD = @Period");
                    parameters.Add("Period", period.Value);
                }

                if (systemNo.HasValue)
                {
                    // Null SYSTEMTYPE is treated as 0 on both sides, so systemNo=0 selects rows
                    // with no system assigned.
                    auditFilters.Add("COALESCE(SYSTEMTYPE, 0) = @SystemNo");
                    unallFilters.Add("COALESCE(SYSTEMTYPE, 0) = @SystemNo");
                    parameters.Add("SystemNo", systemNo.Value);
                }

                if (!string.IsNullOrWhiteSpace(tranType))
                {
                    // Both the column and the argument are trimmed and uppercased, so an input of
                    // " inv " matches a stored "INV".
                    auditFilters.Add("UPPER(TRIM(TRANTYPE)) = @TranType");
                    unallFilters.Add("UPPER(TRIM(TRANTYPE)) = @TranType");
                    parameters.Add("TranType", tranType.Trim().ToUpperInvariant());
                }

                // These WHERE clauses go inside each branch of the union, filtering the raw tables
                // before any joins.
                var auditWhere = "WHERE " + string.Join(" AND ", auditFilters);
                var unallWhere = "WHERE " + string.Join(" AND ", unallFilters);

                var outerFilters = new List<string>();
                if (!string.IsNullOrWhiteSpace(search))
                {
                    // The search runs after the joins so it can match client and supplier names as
                    // well as the raw columns. It is one OR group, so a hit in any listed field
                    // keeps the row.
                    outerFilters.Add(@"(
                        u.TranNo LIKE @Search OR 
                        u.AccountCode LIKE @Search OR 
                        c.DEB_NAME LIKE @Search OR 
                        sgi.CRNAME LIKE @Search OR 
                        u.Reason LIKE @Search OR 
                        u.TranUser LIKE @Search
                    )");
                    // Wrapping in % makes LIKE match the trimmed text anywhere in the field.
                    parameters.Add("Search", "%" + search.Trim() + "%");
                }
                // With no search text the outer WHERE is empty and every joined row passes.
                var outerWhere = outerFilters.Count > 0 ? "WHERE " + string.Join(" AND ", outerFilters) : "";

                // Page numbers start at 1. For example, page 3 with pageSize 50 gives offset 100,
                // while page 0 or below gives 0 instead of a negative offset.
                int offset = Math.Max(0, (page - 1) * pageSize);
                parameters.Add("Offset", offset);
                parameters.Add("PageSize", Math.Clamp(pageSize, 1, 500));

                // The count repeats the same union and client/supplier joins as the detail query,
                // because the search filter can reference the joined names. It skips the
                // systemtypes join, since no filter uses it.
                var countSql = $@"
                    SELECT COUNT(*)
                    FROM (
                        SELECT 'AUDIT' AS Source, AUTONO AS AutoNo, COALESCE(NULLIF(TRIM(TRANTYPE), ''), 'MISC') AS TranType,
                               COALESCE(TRIM(TRANNO), '') AS TranNo, COALESCE(TRIM(ACCOUNT), '') AS AccountCode,
                               TRANDATE AS TranDate, COALESCE(TRANPERIOD, 0) AS Period, COALESCE(SUBTOTAL, 0) AS Subtotal,
                               COALESCE(VATAMOUNT, 0) AS VatAmount, COALESCE(DEBITAMOUNT, 0) AS DebitAmount,
                               COALESCE(CREDITAMOUNT, 0) AS CreditAmount, COALESCE(TRIM(LINKEDINVNO), '') AS LinkedInvNo,
                               COALESCE(TRIM(REASON), '') AS Reason, COALESCE(TRIM(TRANUSER), '') AS TranUser,
                               COALESCE(SYSTEMTYPE, 0) AS SystemType
                        FROM audittrans
                        {auditWhere}

                        UNION ALL

                        SELECT 'UNALL' AS Source, AUTONO AS AutoNo, COALESCE(NULLIF(TRIM(TRANTYPE), ''), 'MISC') AS TranType,
                               COALESCE(TRIM(TRANNO), '') AS TranNo, COALESCE(TRIM(ACCOUNT), '') AS AccountCode,
                               TRANDATE AS TranDate, COALESCE(TRANPERIOD, 0) AS Period, COALESCE(SUBTOTAL, 0) AS Subtotal,
                               COALESCE(VATAMOUNT, 0) AS VatAmount, COALESCE(DEBITAMOUNT, 0) AS DebitAmount,
                               COALESCE(CREDITAMOUNT, 0) AS CreditAmount, '' AS LinkedInvNo, '' AS Reason,
                               COALESCE(TRIM(TRANUSER), '') AS TranUser, COALESCE(SYSTEMTYPE, 0) AS SystemType
                        FROM unalltrans
                        {unallWhere}
                    ) u
                    LEFT JOIN clients c ON u.AccountCode = c.DEB_CODE AND u.TranType LIKE 'D%'
                    LEFT JOIN subgeneralinfo sgi ON u.AccountCode = sgi.CRNUMBER AND u.TranType LIKE 'C%'
                    {outerWhere}";

                // The total reflects all matching rows across both tables, not just the current
                // page.
                int totalCount = await connection.ExecuteScalarAsync<int>(countSql, parameters);

                // AccountName falls back from client name to supplier name to the raw account
                // code. TotalIncl uses Subtotal+VAT when nonzero, otherwise Debit+Credit. For
                // example, 100 and 15 give 115, while zero subtotal and VAT with credit 40 give
                // 40. UNALL rows carry empty LinkedInvNo and Reason. Clients join only for
                // TranType starting with D, suppliers only for C. Sorting by AutoNo after TranDate
                // keeps the order of rows with equal dates the same between pages.
                var detailSql = $@"
                    SELECT 
                        u.AutoNo,
                        u.Source,
                        u.TranType,
                        u.TranNo,
                        u.AccountCode,
                        COALESCE(TRIM(c.DEB_NAME), TRIM(sgi.CRNAME), u.AccountCode, '') AS AccountName,
                        u.TranDate,
                        u.Period,
                        u.Subtotal,
                        u.VatAmount,
                        u.DebitAmount,
                        u.CreditAmount,
                        CASE 
                            WHEN (COALESCE(u.Subtotal, 0) + COALESCE(u.VatAmount, 0)) != 0 
                            THEN (COALESCE(u.Subtotal, 0) + COALESCE(u.VatAmount, 0))
                            ELSE (COALESCE(u.DebitAmount, 0) + COALESCE(u.CreditAmount, 0))
                        END AS TotalIncl,
                        u.LinkedInvNo,
                        u.Reason,
                        u.TranUser,
                        u.SystemType,
                        COALESCE(st.DESCRIPTION, 'UNASSIGNED SYSTEM') AS SystemName
                    FROM (
                        SELECT 'AUDIT' AS Source, AUTONO AS AutoNo, COALESCE(NULLIF(TRIM(TRANTYPE), ''), 'MISC') AS TranType,
                               COALESCE(TRIM(TRANNO), '') AS TranNo, COALESCE(TRIM(ACCOUNT), '') AS AccountCode,
                               TRANDATE AS TranDate, COALESCE(TRANPERIOD, 0) AS Period, COALESCE(SUBTOTAL, 0) AS Subtotal,
                               COALESCE(VATAMOUNT, 0) AS VatAmount, COALESCE(DEBITAMOUNT, 0) AS DebitAmount,
                               COALESCE(CREDITAMOUNT, 0) AS CreditAmount, COALESCE(TRIM(LINKEDINVNO), '') AS LinkedInvNo,
                               COALESCE(TRIM(REASON), '') AS Reason, COALESCE(TRIM(TRANUSER), '') AS TranUser,
                               COALESCE(SYSTEMTYPE, 0) AS SystemType
                        FROM audittrans
                        {auditWhere}

                        UNION ALL

                        SELECT 'UNALL' AS Source, AUTONO AS AutoNo, COALESCE(NULLIF(TRIM(TRANTYPE), ''), 'MISC') AS TranType,
                               COALESCE(TRIM(TRANNO), '') AS TranNo, COALESCE(TRIM(ACCOUNT), '') AS AccountCode,
                               TRANDATE AS TranDate, COALESCE(TRANPERIOD, 0) AS Period, COALESCE(SUBTOTAL, 0) AS Subtotal,
                               COALESCE(VATAMOUNT, 0) AS VatAmount, COALESCE(DEBITAMOUNT, 0) AS DebitAmount,
                               COALESCE(CREDITAMOUNT, 0) AS CreditAmount, '' AS LinkedInvNo, '' AS Reason,
                               COALESCE(TRIM(TRANUSER), '') AS TranUser, COALESCE(SYSTEMTYPE, 0) AS SystemType
                        FROM unalltrans
                        {unallWhere}
                    ) u
                    LEFT JOIN systemtypes st ON u.SystemType = st.SYSTEMNO
                    LEFT JOIN clients c ON u.AccountCode = c.DEB_CODE AND u.TranType LIKE 'D%'
                    LEFT JOIN subgeneralinfo sgi ON u.AccountCode = sgi.CRNUMBER AND u.TranType LIKE 'C%'
                    {outerWhere}
                    ORDER BY u.TranDate DESC, u.AutoNo DESC
                    LIMIT {Math.Clamp(pageSize, 1, 500)} OFFSET {offset}";

                // Rows come back as dynamic objects, so each column is converted explicitly in the
                // mapping below.
                var rows = await connection.QueryAsync<dynamic>(detailSql, parameters);
                var rowList = rows.ToList();

                // Each row becomes one DTO. A null TranDate stays null rather than being
                // converted. Name, category and document type are all derived from the same
                // TranType value by the helper methods.
                var details = rowList.Select(r => new AuditTransactionDetailDto
                {
                    AutoNo = Convert.ToInt32(r.AutoNo),
                    Source = Convert.ToString(r.Source) ?? "AUDIT",
                    TranType = Convert.ToString(r.TranType) ?? "",
                    TranTypeName = GetTranTypeName(Convert.ToString(r.TranType)),
                    Category = GetTranCategory(Convert.ToString(r.TranType)),
                    DocType = GetDocType(Convert.ToString(r.TranType)),
                    TranNo = Convert.ToString(r.TranNo) ?? "",
                    AccountCode = Convert.ToString(r.AccountCode) ?? "",
                    AccountName = Convert.ToString(r.AccountName) ?? "",
                    TranDate = r.TranDate != null ? (DateTime?)Convert.ToDateTime(r.TranDate) : null,
                    Period = Convert.ToInt32(r.Period),
                    Subtotal = Convert.ToDecimal(r.Subtotal),
                    VatAmount = Convert.ToDecimal(r.VatAmount),
                    DebitAmount = Convert.ToDecimal(r.DebitAmount),
                    CreditAmount = Convert.ToDecimal(r.CreditAmount),
                    TotalIncl = Convert.ToDecimal(r.TotalIncl),
                    LinkedInvNo = Convert.ToString(r.LinkedInvNo),
                    Reason = Convert.ToString(r.Reason),
                    TranUser = Convert.ToString(r.TranUser),
                    SystemType = Convert.ToInt32(r.SystemType),
                    SystemName = Convert.ToString(r.SystemName) ?? ""
                }).ToList();

                // The response echoes page and pageSize as received, alongside the total and the
                // mapped rows.
                return Ok(new
                {
                    total = totalCount,
                    page = page,
                    pageSize = pageSize,
                    details = details
                });
            }
            catch (Exception ex)
            {
                // The full exception is written to the console, but only its message is returned
                // to the caller in the 500 body.
                Console.WriteLine($"[FinancialTransactionTotals] GetDetails error: {ex}");
                return StatusCode(500, new { error = $"Failed to load transaction details: {ex.Message}" });
            }
        }
    }
}
