/*
 * Serves read-only HTTP endpoints for subcontractor remittances, each opening its own connection
 * from the injected factory and mapping SQL column aliases onto DTOs with Dapper. The dropdown,
 * lookup and grid queries keep only subcontractors whose SUBTYPES is null or 0, while the
 * single-remittance query applies no such filter. A remittance's status comes from two Y/N flags,
 * with null read as N: both set gives Completed, payment alone Paid, completion alone Ready for
 * Payment, neither In Progress, and either flag marks the row locked. The grid endpoint returns
 * unfiltered totals, a filtered count and one page of rows together.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/subcontractor-remittance")]
    public partial class SubcontractorRemittanceController : ControllerBase
    {
        /// <summary>
        /// Each action asks this factory for a fresh connection and disposes it through a using
        /// declaration when the action returns.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;
        private readonly ILogger<SubcontractorRemittanceController> _logger;
        public SubcontractorRemittanceController(
            DbConnectionFactory dbConnectionFactory,
            IAuditService auditService,
            ILogger<SubcontractorRemittanceController> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
            _logger = logger;
        }
        // 1. Subcontractors List for Dropdown
        [HttpGet("subcontractors")]
        public async Task<IActionResult> GetSubcontractors()
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            // A null credit limit reads as 0 and a null suspended flag as N, so these two fields
            // never reach the DTO as null. Suspended subcontractors are not filtered out; the flag
            // is returned for the caller to act on.
            var sql = @"
                SELECT 
                    s.CRNUMBER AS CrNumber,
                    s.CRNAME AS CrName,
                    s.DIESELLINKACCOUNT AS DieselLinkAccount,
                    s.MAINTENANCELINKACCOUNT AS MaintenanceLinkAccount,
                    s.BANKNAME AS BankName,
                    s.BRANCHNAME AS BranchName,
                    s.BRANCHCODE AS BranchCode,
                    s.ACCOUNTNO AS AccountNo,
                    s.ACCOUNTING_CODE AS AccountingCode,
                    COALESCE(s.UPFRONTCL, 0) AS UpfrontCreditLimit,
                    COALESCE(s.SUSPENDED, 'N') AS Suspended
                FROM subgeneralinfo s
                WHERE COALESCE(s.SUBTYPES, 0) = 0
                ORDER BY s.CRNAME ASC;";
            // When nothing matches, the result is an empty JSON array with 200, not a 404.
            var result = await conn.QueryAsync<SubcontractorSummaryDto>(sql);
            return Ok(result);
        }
        // 2. Quick Lookup with Optional Extra Filter
        [HttpGet("lookup")]
        public async Task<IActionResult> LookupRemittances([FromQuery] string? subCode = null)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            // There is no paging here: the query returns at most the 150 highest AUTONO values.
            // The inner join drops remittances with no matching subcontractor row, so the COALESCE
            // on the name falls back to SUBCODE only when CRNAME itself is null.
            var sql = @"
                SELECT 
                    sr.AUTONO AS AutoNo,
                    sr.SUBCODE AS SubCode,
                    COALESCE(s.CRNAME, sr.SUBCODE) AS SubName,
                    sr.CREATEDATE AS CreateDate,
                    COALESCE(sr.COMPLETED, 'N') AS Completed,
                    sr.COMPLETEDDATE AS CompletedDate,
                    COALESCE(sr.LOADSTOTAL, 0) AS LoadsTotal,
                    COALESCE(sr.DIESELTOTAL, 0) AS DieselTotal,
                    COALESCE(sr.MAINTENANCETOTAL, 0) AS MaintenanceTotal,
                    COALESCE(sr.SETTLEMENTTOTAL, 0) AS SettlementTotal,
                    COALESCE(sr.PAYTOTAL, 0) AS PayTotal,
                    COALESCE(sr.PAYMENT, 'N') AS Payment,
                    sr.PAYMENTDATE AS PaymentDate,
                    COALESCE(sr.TRANSFERPAY, 'N') AS TransferPay,
                    sr.TRANSFERDAY AS TransferDay,
                    sr.CREATEUSER AS CreateUser,
                    CASE 
                        WHEN COALESCE(sr.COMPLETED, 'N') = 'Y' AND COALESCE(sr.PAYMENT, 'N') = 'Y' THEN 'Completed'
                        WHEN COALESCE(sr.PAYMENT, 'N') = 'Y' THEN 'Paid'
                        WHEN COALESCE(sr.COMPLETED, 'N') = 'Y' THEN 'Ready for Payment'
                        ELSE 'In Progress'
                    END AS Status,
                    CASE 
                        WHEN COALESCE(sr.COMPLETED, 'N') = 'Y' OR COALESCE(sr.PAYMENT, 'N') = 'Y' THEN 1 
                        ELSE 0 
                    END AS IsLocked
                FROM subsremittance sr
                JOIN subgeneralinfo s ON s.CRNUMBER = sr.SUBCODE
                WHERE COALESCE(s.SUBTYPES, 0) = 0
                  AND (@SubCode IS NULL OR @SubCode = '' OR sr.SUBCODE = @SubCode)
                ORDER BY sr.AUTONO DESC
                LIMIT 150;";
            // A null or empty subCode makes the first two tests in the parenthesised condition
            // true, so remittances for every subcontractor are returned.
            var result = await conn.QueryAsync<RemittanceLookupItemDto>(sql, new { SubCode = subCode });
            return Ok(result);
        }
        // 3. Load Remittances for Transaction List
        [HttpGet("grid")]
        public async Task<IActionResult> GetRemittancesGrid(
            [FromQuery] string? status = null,
            [FromQuery] string? subCode = null,
            [FromQuery] string? search = null,
            [FromQuery] DateTime? fromDate = null,
            [FromQuery] DateTime? toDate = null,
            [FromQuery] int limit = 250,
            [FromQuery] int offset = 0)
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            // Fetch stats (Unfiltered)
            var statsSql = @"
                SELECT 
                    COUNT(*) AS TotalCount,
                    COALESCE(SUM(sr.PAYTOTAL), 0) AS TotalAmount,
                    COALESCE(SUM(CASE WHEN COALESCE(sr.COMPLETED, 'N') != 'Y' AND COALESCE(sr.PAYMENT, 'N') != 'Y' THEN 1 ELSE 0 END), 0) AS InProgressCount,
                    COALESCE(SUM(CASE WHEN COALESCE(sr.COMPLETED, 'N') != 'Y' AND COALESCE(sr.PAYMENT, 'N') != 'Y' THEN COALESCE(sr.PAYTOTAL, 0) ELSE 0 END), 0) AS InProgressTotal,
                    COALESCE(SUM(CASE WHEN COALESCE(sr.COMPLETED, 'N') = 'Y' AND COALESCE(sr.PAYMENT, 'N') != 'Y' THEN 1 ELSE 0 END), 0) AS ReadyForPaymentCount,
                    COALESCE(SUM(CASE WHEN COALESCE(sr.COMPLETED, 'N') = 'Y' AND COALESCE(sr.PAYMENT, 'N') != 'Y' THEN COALESCE(sr.PAYTOTAL, 0) ELSE 0 END), 0) AS ReadyForPaymentTotal,
                    COALESCE(SUM(CASE WHEN COALESCE(sr.PAYMENT, 'N') = 'Y' AND COALESCE(sr.COMPLETED, 'N') != 'Y' THEN 1 ELSE 0 END), 0) AS PaidCount,
                    COALESCE(SUM(CASE WHEN COALESCE(sr.PAYMENT, 'N') = 'Y' AND COALESCE(sr.COMPLETED, 'N') != 'Y' THEN COALESCE(sr.PAYTOTAL, 0) ELSE 0 END), 0) AS PaidTotal,
                    COALESCE(SUM(CASE WHEN COALESCE(sr.COMPLETED, 'N') = 'Y' AND COALESCE(sr.PAYMENT, 'N') = 'Y' THEN 1 ELSE 0 END), 0) AS CompletedCount,
                    COALESCE(SUM(CASE WHEN COALESCE(sr.COMPLETED, 'N') = 'Y' AND COALESCE(sr.PAYMENT, 'N') = 'Y' THEN COALESCE(sr.PAYTOTAL, 0) ELSE 0 END), 0) AS CompletedTotal
                FROM subsremittance sr
                JOIN subgeneralinfo s ON s.CRNUMBER = sr.SUBCODE
                WHERE COALESCE(s.SUBTYPES, 0) = 0;";
            // The four status buckets split every row by the two flags, so the four counts add up
            // to TotalCount and the four totals to TotalAmount. None of the request filters apply
            // to these figures. The fallback object covers a null result from
            // QueryFirstOrDefaultAsync.
            var stats = await conn.QueryFirstOrDefaultAsync<RemittanceGridStatsDto>(statsSql) ?? new RemittanceGridStatsDto();

            // Filtered query
            var whereClauses = new System.Collections.Generic.List<string> { "COALESCE(s.SUBTYPES, 0) = 0" };
            // The clauses are joined with AND. User input goes in only as Dapper parameters, and
            // just the fixed fragments written in this method are spliced into the SQL text.
            // Because the SUBTYPES clause is always present, the WHERE is never empty.
            var parameters = new DynamicParameters();

            // The status is trimmed and upper-cased before matching, with underscore or space
            // forms accepted, so " ready for payment " matches READY FOR PAYMENT. An unrecognised
            // value adds no clause and behaves like ALL.
            if (!string.IsNullOrWhiteSpace(status) && !status.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                var s = status.Trim().ToUpperInvariant();
                if (s == "IN_PROGRESS" || s == "IN PROGRESS")
                {
                    whereClauses.Add("(COALESCE(sr.COMPLETED, 'N') != 'Y' AND COALESCE(sr.PAYMENT, 'N') != 'Y')");
                }
                else if (s == "READY_FOR_PAYMENT" || s == "READY FOR PAYMENT")
                {
                    whereClauses.Add("(COALESCE(sr.COMPLETED, 'N') = 'Y' AND COALESCE(sr.PAYMENT, 'N') != 'Y')");
                }
                else if (s == "PAID")
                {
                    // Paid excludes rows that are also completed. This matches the Status CASE in
                    // the list query, which labels rows with both flags as Completed.
                    whereClauses.Add("(COALESCE(sr.PAYMENT, 'N') = 'Y' AND COALESCE(sr.COMPLETED, 'N') != 'Y')");
                }
                else if (s == "COMPLETED")
                {
                    whereClauses.Add("(COALESCE(sr.COMPLETED, 'N') = 'Y' AND COALESCE(sr.PAYMENT, 'N') = 'Y')");
                }
            }

            // The trimmed code must equal SUBCODE exactly, unlike search, which matches part of a
            // value.
            if (!string.IsNullOrWhiteSpace(subCode))
            {
                whereClauses.Add("sr.SUBCODE = @SubCode");
                parameters.Add("SubCode", subCode.Trim());
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                whereClauses.Add(@"(
                    CAST(sr.AUTONO AS CHAR) LIKE @SearchPattern 
                    OR sr.SUBCODE LIKE @SearchPattern 
                    OR s.CRNAME LIKE @SearchPattern 
                    OR sr.CREATEUSER LIKE @SearchPattern)");
                // The text is wrapped in % for a contains match on the remittance number, code,
                // name or creating user. For example, search=12 matches AUTONO 1203 and any name
                // containing 12. A % or _ typed by the user also acts as a LIKE wildcard.
                parameters.Add("SearchPattern", $"%{search.Trim()}%");
            }

            if (fromDate.HasValue)
            {
                whereClauses.Add("sr.CREATEDATE >= @FromDate");
                // The time of day is dropped, so the range starts at midnight of fromDate and
                // includes that day.
                parameters.Add("FromDate", fromDate.Value.Date);
            }

            if (toDate.HasValue)
            {
                whereClauses.Add("sr.CREATEDATE < @ToDate");
                // ToDate is moved to midnight after the end date, so rows created at any time of
                // day on the end date fall inside the range. For example, toDate=2024-03-10
                // keeps 10:00 on the 9th and 10:00 on the 10th.
                parameters.Add("ToDate", toDate.Value.Date.AddDays(1));
            }

            var whereSql = string.Join(" AND ", whereClauses);

            var countSql = $@"
                SELECT COUNT(*) 
                FROM subsremittance sr 
                JOIN subgeneralinfo s ON s.CRNUMBER = sr.SUBCODE 
                WHERE {whereSql};";
            // The count runs with the same filters before Limit and Offset are added, so
            // FilteredCount covers all pages and not just the page returned.
            var filteredCount = await conn.ExecuteScalarAsync<int>(countSql, parameters);

            // The limit is clamped to 1 through 1000, so 0 becomes 1 and 5000 becomes 1000. A
            // negative offset becomes 0.
            parameters.Add("Limit", Math.Clamp(limit, 1, 1000));
            parameters.Add("Offset", Math.Max(0, offset));

            // This returns the same columns and the same derived Status and IsLocked as the lookup
            // query, plus any filters built above, with the highest AUTONO values first.
            var listSql = $@"
                SELECT 
                    sr.AUTONO AS AutoNo,
                    sr.SUBCODE AS SubCode,
                    COALESCE(s.CRNAME, sr.SUBCODE) AS SubName,
                    sr.CREATEDATE AS CreateDate,
                    COALESCE(sr.COMPLETED, 'N') AS Completed,
                    sr.COMPLETEDDATE AS CompletedDate,
                    COALESCE(sr.PAYMENT, 'N') AS Payment,
                    sr.PAYMENTDATE AS PaymentDate,
                    COALESCE(sr.TRANSFERPAY, 'N') AS TransferPay,
                    sr.TRANSFERDAY AS TransferDay,
                    COALESCE(sr.LOADSTOTAL, 0) AS LoadsTotal,
                    COALESCE(sr.DIESELTOTAL, 0) AS DieselTotal,
                    COALESCE(sr.MAINTENANCETOTAL, 0) AS MaintenanceTotal,
                    COALESCE(sr.SETTLEMENTTOTAL, 0) AS SettlementTotal,
                    COALESCE(sr.PAYTOTAL, 0) AS PayTotal,
                    sr.CREATEUSER AS CreateUser,
                    CASE 
                        WHEN COALESCE(sr.COMPLETED, 'N') = 'Y' AND COALESCE(sr.PAYMENT, 'N') = 'Y' THEN 'Completed'
                        WHEN COALESCE(sr.PAYMENT, 'N') = 'Y' THEN 'Paid'
                        WHEN COALESCE(sr.COMPLETED, 'N') = 'Y' THEN 'Ready for Payment'
                        ELSE 'In Progress'
                    END AS Status,
                    CASE 
                        WHEN COALESCE(sr.COMPLETED, 'N') = 'Y' OR COALESCE(sr.PAYMENT, 'N') = 'Y' THEN 1 
                        ELSE 0 
                    END AS IsLocked
                FROM subsremittance sr
                JOIN subgeneralinfo s ON s.CRNUMBER = sr.SUBCODE
                WHERE {whereSql}
                ORDER BY sr.AUTONO DESC
                LIMIT @Limit OFFSET @Offset;";

            var items = (await conn.QueryAsync<RemittanceLookupItemDto>(listSql, parameters)).ToList();

            // Stats ignores the filters while FilteredCount and Items respect them, so a client
            // can show overall totals beside the current filtered page.
            var response = new RemittanceGridResponseDto
            {
                Stats = stats,
                Items = items,
                FilteredCount = filteredCount
            };

            return Ok(response);
        }
        // 4. Get single remittance details (Header part)
        [HttpGet("{remittanceNo:int}")]
        public async Task<IActionResult> GetRemittanceDetails(int remittanceNo)
        {
            // Zero and negative numbers are rejected before any database work. A non-integer
            // segment never reaches this action, because the int route constraint fails and
            // produces a 404.
            if (remittanceNo <= 0)
            {
                return BadRequest("Invalid Remittance Number.");
            }
            using var conn = _dbConnectionFactory.CreateConnection();

            // A LEFT JOIN with no SUBTYPES filter returns any remittance number, even one whose
            // subcontractor row is missing or has a nonzero SUBTYPES. In that case SubName falls
            // back to SUBCODE and the link-account columns are null. Status, IsLocked and the
            // transfer columns returned by the list queries are not included here.
            var sql = @"
                SELECT 
                    sr.AUTONO AS AutoNo,
                    sr.SUBCODE AS SubCode,
                    COALESCE(s.CRNAME, sr.SUBCODE) AS SubName,
                    sr.CREATEDATE AS CreateDate,
                    COALESCE(sr.COMPLETED, 'N') AS Completed,
                    sr.COMPLETEDDATE AS CompletedDate,
                    COALESCE(sr.LOADSTOTAL, 0) AS LoadsTotal,
                    COALESCE(sr.DIESELTOTAL, 0) AS DieselTotal,
                    COALESCE(sr.MAINTENANCETOTAL, 0) AS MaintenanceTotal,
                    COALESCE(sr.SETTLEMENTTOTAL, 0) AS SettlementTotal,
                    COALESCE(sr.PAYTOTAL, 0) AS PayTotal,
                    COALESCE(sr.PAYMENT, 'N') AS Payment,
                    sr.PAYMENTDATE AS PaymentDate,
                    sr.CREATEUSER AS CreateUser,
                    s.DIESELLINKACCOUNT AS DieselLinkAccount,
                    s.MAINTENANCELINKACCOUNT AS MaintenanceLinkAccount
                FROM subsremittance sr
                LEFT JOIN subgeneralinfo s ON s.CRNUMBER = sr.SUBCODE
                WHERE sr.AUTONO = @RemitNo;";
            // No type argument is given, so Dapper returns a dynamic row whose member names are
            // the column aliases, and that row is serialised as the response body.
            var header = await conn.QueryFirstOrDefaultAsync(sql, new { RemitNo = remittanceNo });
            if (header == null)
            {
                // A missing row gives 404 with the requested number in the message, while a bad
                // number has already given 400.
                return NotFound($"Remittance #{remittanceNo} not found.");
            }
            return Ok(header);
        }
    }
}
