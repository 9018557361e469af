/*
 * Serves GET endpoints that read supplier remittances for suppliers whose subtype is 1 or 2, using
 * Dapper against the subgeneralinfo and subsremittance tables. Each action opens its own
 * connection from the factory, runs parameterized SQL, and maps the rows to DTOs. Where a DTO has
 * SubTypeName, it is filled in memory afterwards by ResolveSubTypeName. A remittance's status
 * comes from two Y/N flags, COMPLETED and PAYMENT, and the same derivation is repeated in the
 * lookup, grid and stats queries, so a change to it must be made in all of them. The grid action
 * builds its WHERE clause from optional filters and returns totals, one page of rows, and the
 * filtered count together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/supplier-remittance")]
    public partial class SupplierRemittanceController : ControllerBase
    {
        /// <summary>
        /// Supplies a fresh connection per call; each action disposes it through a using
        /// declaration when the method returns.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;
        private readonly ILogger<SupplierRemittanceController> _logger;

        public SupplierRemittanceController(
            DbConnectionFactory dbConnectionFactory,
            IAuditService auditService,
            ILogger<SupplierRemittanceController> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
            _logger = logger;
        }

        /// <summary>
        /// Maps the numeric subtype to a display label; any value other than 1 or 2 keeps its
        /// number visible, so 0 yields "Supplier (0)".
        /// </summary>
        private static string ResolveSubTypeName(int subType) => subType switch
        {
            1 => "Diesel Supplier",
            2 => "Maintenance Supplier",
            _ => $"Supplier ({subType})"
        };

        // =====================================================================
        // 1. GET SUPPLIERS
        // =====================================================================
        [HttpGet("suppliers")]
        public async Task<IActionResult> GetSuppliers([FromQuery] int? subType = null)
        {
            // Suppliers are filtered by the IN (1, 2) clause, so a subType of 3 returns an empty
            // list, while a null subType returns both kinds.
            using var conn = _dbConnectionFactory.CreateConnection();

            // Missing values get defaults: payment terms fall back to 30, and the credit limit
            // takes TOTALCL, then MONTHLYCL, then 0. Sorting uses the raw CRNAME rather than the
            // displayed fallback, so suppliers without a name sort by null and not by their
            // number.
            const string sql = @"
                SELECT 
                    s.CRNUMBER AS CrNumber,
                    COALESCE(s.CRNAME, s.CRNUMBER) AS CrName,
                    COALESCE(s.SUBTYPES, 0) AS SubTypes,
                    s.BANKNAME AS BankName,
                    s.BRANCHNAME AS BranchName,
                    s.BRANCHCODE AS BranchCode,
                    s.ACCOUNTNO AS AccountNo,
                    s.ACCOUNTING_CODE AS AccountingCode,
                    COALESCE(s.SUPTERMS, 30) AS PaymentTerms,
                    COALESCE(s.TOTALCL, s.MONTHLYCL, 0) AS CreditLimit,
                    COALESCE(s.SUSPENDED, 'N') AS Suspended
                FROM subgeneralinfo s
                WHERE COALESCE(s.SUBTYPES, 0) IN (1, 2)
                  AND (@SubType IS NULL OR COALESCE(s.SUBTYPES, 0) = @SubType)
                ORDER BY s.CRNAME ASC;";

            // Dapper binds the nullable subType as @SubType, and a null makes the "@SubType IS
            // NULL" branch true for every row.
            var results = (await conn.QueryAsync<SupplierSummaryDto>(sql, new { SubType = subType })).ToList();

            foreach (var row in results)
            {
                // SubTypeName is not selected by the SQL; it is computed here per row after
                // mapping.
                row.SubTypeName = ResolveSubTypeName(row.SubTypes);
            }

            return Ok(results);
        }

        // =====================================================================
        // 2. LOOKUP REMITTANCES (Navigation list)
        // =====================================================================
        [HttpGet("lookup")]
        public async Task<IActionResult> LookupRemittances([FromQuery] string? subCode = null)
        {
            // Returns the 150 newest remittances by AUTONO for navigation. The inner join drops
            // remittances whose SUBCODE has no matching supplier row, or whose supplier is not of
            // subtype 1 or 2.
            using var conn = _dbConnectionFactory.CreateConnection();

            // NULLIF turns a zero LOADSTOTAL into null, so DIESELTOTAL is used instead. For
            // example, LOADSTOTAL 0 with DIESELTOTAL 500 gives 500, while LOADSTOTAL 1200 gives
            // 1200. The status CASE checks both flags first, so a row with both set to Y is
            // "Completed" rather than "Paid". IsLocked is 1 as soon as either flag is Y.
            const string sql = @"
                SELECT 
                    sr.AUTONO AS AutoNo,
                    sr.SUBCODE AS SubCode,
                    COALESCE(s.CRNAME, sr.SUBCODE) AS SubName,
                    COALESCE(s.SUBTYPES, 0) AS SubTypes,
                    sr.CREATEDATE AS CreateDate,
                    COALESCE(sr.COMPLETED, 'N') AS Completed,
                    sr.COMPLETEDDATE AS CompletedDate,
                    COALESCE(NULLIF(sr.LOADSTOTAL, 0), sr.DIESELTOTAL, 0) AS InvoicesTotal,
                    COALESCE(sr.MAINTENANCETOTAL, 0) AS CreditNotesTotal,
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
                WHERE COALESCE(s.SUBTYPES, 0) IN (1, 2)
                  AND (@SubCode IS NULL OR @SubCode = '' OR sr.SUBCODE = @SubCode)
                ORDER BY sr.AUTONO DESC
                LIMIT 150;";

            // An empty subCode is treated like null here, but it is not trimmed, so a value with
            // surrounding spaces must match SUBCODE exactly.
            var results = (await conn.QueryAsync<SupplierRemittanceLookupItemDto>(sql, new { SubCode = subCode })).ToList();

            foreach (var row in results)
            {
                row.SubTypeName = ResolveSubTypeName(row.SubTypes);
            }

            return Ok(results);
        }

        // =====================================================================
        // 3b. GET REMITTANCES GRID (With dynamic filtering + stats)
        // =====================================================================
        [HttpGet("grid")]
        public async Task<IActionResult> GetRemittancesGrid(
            [FromQuery] string? status = null,
            [FromQuery] int? subType = null,
            [FromQuery] string? subCode = null,
            [FromQuery] string? search = null,
            [FromQuery] DateTime? fromDate = null,
            [FromQuery] DateTime? toDate = null,
            [FromQuery] int limit = 250,
            [FromQuery] int offset = 0)
        {
            // One connection runs three queries in sequence: the stats, the filtered count, then
            // the page of rows.
            using var conn = _dbConnectionFactory.CreateConnection();

            // Fetch stats
            const string statsSql = @"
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
                WHERE COALESCE(s.SUBTYPES, 0) IN (1, 2)
                  AND (@SubType IS NULL OR COALESCE(s.SUBTYPES, 0) = @SubType);";

            // The statistics honour only the subtype filter, not status, subCode, search or dates,
            // so the cards show totals for the whole subtype while the list below is narrowed. The
            // four buckets split every row by the two flags, so their counts add up to TotalCount.
            // The aggregate always returns one row; the ?? fallback only guards a null result.
            var stats = await conn.QueryFirstOrDefaultAsync<SupplierRemittanceGridStatsDto>(statsSql, new { SubType = subType }) 
                        ?? new SupplierRemittanceGridStatsDto();

            // The list starts with the fixed subtype restriction, so the joined string below is
            // never empty and "WHERE" always has a condition.
            var filterClauses = new List<string>
            {
                "COALESCE(s.SUBTYPES, 0) IN (1, 2)"
            };
            var parameters = new DynamicParameters();
            
            // A subType other than 1 or 2 adds no clause, so the list then falls back to both
            // subtypes. The stats query above receives the same value directly and counts no rows
            // for it.
            if (subType.HasValue)
            {
                // Validate subType
                if (subType.Value == 1 || subType.Value == 2)
                {
                    filterClauses.Add("COALESCE(s.SUBTYPES, 0) = @SubType");
                    parameters.Add("SubType", subType.Value);
                }
            }

            // Blank input or "ALL" leaves status unfiltered, as does any unrecognized value.
            // Matching is case-insensitive after trimming, and the underscore and space spellings
            // are both accepted, so " ready for payment " selects completed-but-unpaid rows.
            if (!string.IsNullOrWhiteSpace(status) && !status.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                var st = status.Trim().ToUpperInvariant();
                if (st == "IN_PROGRESS" || st == "IN PROGRESS")
                {
                    // Each status clause reproduces one branch of the Status CASE in the data
                    // query, so a filtered row always shows the status it was filtered by.
                    filterClauses.Add("(COALESCE(sr.COMPLETED, 'N') != 'Y' AND COALESCE(sr.PAYMENT, 'N') != 'Y')");
                }
                else if (st == "READY_FOR_PAYMENT" || st == "READY FOR PAYMENT")
                {
                    filterClauses.Add("(COALESCE(sr.COMPLETED, 'N') = 'Y' AND COALESCE(sr.PAYMENT, 'N') != 'Y')");
                }
                else if (st == "PAID")
                {
                    filterClauses.Add("(COALESCE(sr.PAYMENT, 'N') = 'Y' AND COALESCE(sr.COMPLETED, 'N') != 'Y')");
                }
                else if (st == "COMPLETED")
                {
                    filterClauses.Add("(COALESCE(sr.COMPLETED, 'N') = 'Y' AND COALESCE(sr.PAYMENT, 'N') = 'Y')");
                }
            }

            if (!string.IsNullOrWhiteSpace(subCode))
            {
                filterClauses.Add("sr.SUBCODE = @SubCode");
                // The trimmed code is compared with equality, unlike the substring match used by
                // search.
                parameters.Add("SubCode", subCode.Trim());
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                // AUTONO is cast to text so remittance numbers match by substring; searching "12"
                // matches 12, 120 and 312.
                filterClauses.Add(@"(
                    CAST(sr.AUTONO AS CHAR) LIKE @SearchPattern 
                    OR sr.SUBCODE LIKE @SearchPattern 
                    OR s.CRNAME LIKE @SearchPattern 
                    OR sr.CREATEUSER LIKE @SearchPattern)");
                // The search text is trimmed and wrapped in % on both sides to make a
                // contains-match across all four columns.
                parameters.Add("SearchPattern", $"%{search.Trim()}%");
            }

            if (fromDate.HasValue)
            {
                filterClauses.Add("sr.CREATEDATE >= @FromDate");
                // The time part is dropped, so a fromDate at 14:00 includes the whole of that day
                // from midnight.
                parameters.Add("FromDate", fromDate.Value.Date);
            }

            if (toDate.HasValue)
            {
                // The bound is the start of the day after toDate, so rows created at any time
                // on toDate are included. For example, toDate 2024-03-05 includes a row at
                // 2024-03-05 09:00.
                filterClauses.Add("sr.CREATEDATE < @ToDate");
                parameters.Add("ToDate", toDate.Value.Date.AddDays(1));
            }

            // Only the fixed clause strings are concatenated into the SQL; user values reach the
            // database solely through the named parameters.
            var whereSql = string.Join(" AND ", filterClauses);

            var countSql = @"
                SELECT COUNT(*) 
                FROM subsremittance sr 
                JOIN subgeneralinfo s ON s.CRNUMBER = sr.SUBCODE 
                WHERE " + whereSql + ";";

            // The count uses the same WHERE clause but no paging, so it gives the total number of
            // matches for computing pages. For example, 620 matches with a limit of 250 gives
            // three pages.
            var filteredCount = await conn.ExecuteScalarAsync<int>(countSql, parameters);

            // Paging values are bounded before use: a limit of 0 becomes 1, 5000 becomes 1000, and
            // a negative offset becomes 0. They are added only after the count has run.
            parameters.Add("Limit", Math.Clamp(limit, 1, 1000));
            parameters.Add("Offset", Math.Max(0, offset));

            // Ordering by AUTONO descending keeps pages stable and newest first, matching the
            // lookup endpoint. The column list and aliases mirror the lookup query, so both map to
            // SupplierRemittanceLookupItemDto.
            var dataSql = @"
                SELECT 
                    sr.AUTONO AS AutoNo,
                    sr.SUBCODE AS SubCode,
                    COALESCE(s.CRNAME, sr.SUBCODE) AS SubName,
                    COALESCE(s.SUBTYPES, 0) AS SubTypes,
                    sr.CREATEDATE AS CreateDate,
                    COALESCE(sr.COMPLETED, 'N') AS Completed,
                    sr.COMPLETEDDATE AS CompletedDate,
                    COALESCE(sr.PAYMENT, 'N') AS Payment,
                    sr.PAYMENTDATE AS PaymentDate,
                    COALESCE(sr.TRANSFERPAY, 'N') AS TransferPay,
                    sr.TRANSFERDAY AS TransferDay,
                    COALESCE(NULLIF(sr.LOADSTOTAL, 0), sr.DIESELTOTAL, 0) AS InvoicesTotal,
                    COALESCE(sr.MAINTENANCETOTAL, 0) AS CreditNotesTotal,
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
                WHERE " + whereSql + @"
                ORDER BY sr.AUTONO DESC
                LIMIT @Limit OFFSET @Offset;";

            var items = (await conn.QueryAsync<SupplierRemittanceLookupItemDto>(dataSql, parameters)).ToList();

            foreach (var row in items)
            {
                row.SubTypeName = ResolveSubTypeName(row.SubTypes);
            }

            // Stats, the page of rows, and the filtered count go back in one payload so the client
            // can draw cards, grid and pager from a single request.
            return Ok(new SupplierRemittanceGridResponseDto
            {
                Stats = stats,
                Items = items,
                FilteredCount = filteredCount
            });
        }

        // =====================================================================
        // 4. GET REMITTANCE DETAILS (Header card with summary)
        // =====================================================================
        [HttpGet("{remittanceNo:int}")]
        public async Task<IActionResult> GetRemittanceDetails(int remittanceNo)
        {
            // The route only matches integers; this check additionally rejects zero and negative
            // numbers with 400 before any database work.
            if (remittanceNo <= 0) return BadRequest("Invalid Remittance Number.");

            using var conn = _dbConnectionFactory.CreateConnection();

            // A LEFT JOIN is used here, with no subtype filter, so a remittance whose supplier row
            // is missing or of another subtype is still returned, with SubName falling back to
            // SUBCODE.
            const string headerSql = @"
                SELECT 
                    sr.AUTONO AS AutoNo,
                    sr.SUBCODE AS SubCode,
                    COALESCE(s.CRNAME, sr.SUBCODE) AS SubName,
                    COALESCE(s.SUBTYPES, 0) AS SubTypes,
                    sr.CREATEDATE AS CreateDate,
                    COALESCE(sr.COMPLETED, 'N') AS Completed,
                    sr.COMPLETEDDATE AS CompletedDate,
                    COALESCE(NULLIF(sr.LOADSTOTAL, 0), sr.DIESELTOTAL, 0) AS InvoicesTotal,
                    COALESCE(sr.MAINTENANCETOTAL, 0) AS CreditNotesTotal,
                    COALESCE(sr.SETTLEMENTTOTAL, 0) AS SettlementTotal,
                    COALESCE(sr.PAYTOTAL, 0) AS PayTotal,
                    COALESCE(sr.PAYMENT, 'N') AS Payment,
                    sr.PAYMENTDATE AS PaymentDate,
                    sr.CREATEUSER AS CreateUser
                FROM subsremittance sr
                LEFT JOIN subgeneralinfo s ON s.CRNUMBER = sr.SUBCODE
                WHERE sr.AUTONO = @RemitNo;";

            // The row is read as dynamic, so the response fields are exactly the SQL aliases and
            // there is no SubTypeName, unlike the list endpoints.
            var header = await conn.QueryFirstOrDefaultAsync<dynamic>(headerSql, new { RemitNo = remittanceNo });

            if (header == null)
            {
                // No matching AUTONO gives 404 with the requested number in the message.
                return NotFound($"Remittance #{remittanceNo} not found.");
            }

            return Ok(header);
        }
    }
}
