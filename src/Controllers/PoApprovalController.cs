/*
 * Exposes an HTTP API for reviewing and deciding purchase orders attached to workshop job cards,
 * running MySQL-style SQL through Dapper on one connection per action. The listing and detail
 * actions link an order to a job card in two ways: through the card's own ORDERNO and through
 * detlorderno on its detail lines. They derive a status from purchorder.approved, where Y is
 * approved, R is rejected and anything else is pending. The approve, reject and reset actions,
 * single or batched, first run a validation helper that reads per-user limits from workemail and,
 * for approvals, a prorated monthly budget from maintbudget, and then update purchorder directly.
 * Rejection also clears detlorderno on detail lines, which drops those links from later listings.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Routed under api/PoApproval. Every action reports an unexpected exception as a 500 whose
    /// body carries the exception message, validation failures come back as 400, and the
    /// single-item actions answer 404 for rows that do not exist.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class PoApprovalController : ControllerBase
    {
        /// <summary>
        /// Every action calls CreateConnection once and disposes the connection at the end of its
        /// using block, passing that same connection to the private helpers rather than opening new
        /// ones.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public PoApprovalController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Static, so it outlives the per-request controller instance and is shared by concurrent
        /// requests, which is why it is a concurrent dictionary. Entries are never removed, so a
        /// column added to the schema after its absence was cached stays reported missing until the
        /// process restarts.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _columnExistsCache = new();

        /// <summary>
        /// Asks INFORMATION_SCHEMA whether a column exists in the connection's current database, so
        /// callers can select either that column or a blank literal. Successful answers are cached
        /// for the life of the process; a failed lookup returns false without caching, so the next
        /// call queries again.
        /// </summary>
        private async Task<bool> ColumnExistsAsync(System.Data.IDbConnection conn, string table, string column)
        {
            // The key joins database, table and column in lower case, so callers that differ only
            // in casing share one entry, and two databases served by one process keep separate
            // answers.
            string cacheKey = $"{conn.Database}.{table}.{column}".ToLowerInvariant();
            if (_columnExistsCache.TryGetValue(cacheKey, out bool cached))
            {
                return cached;
            }

            try
            {
                int count = await conn.ExecuteScalarAsync<int>(
                    @"
                    SELECT COUNT(*) 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() 
                      AND TABLE_NAME = @Table 
                      AND COLUMN_NAME = @Column",
                    new { Table = table, Column = column }
                );
                bool exists = count > 0;
                // Two concurrent requests may both miss the cache and both query; the indexer just
                // stores the same answer twice.
                _columnExistsCache[cacheKey] = exists;
                return exists;
            }
            catch
            {
                // Any error, such as no access to INFORMATION_SCHEMA, is treated as the column
                // being absent, which makes callers fall back to the empty-string select.
                return false;
            }
        }

        // 1. Get list of jobcards with searching, filtering, sorting and pagination
        [HttpGet("jobcards")]
        public async Task<IActionResult> GetJobCards(
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 15,
            [FromQuery] string? search = null,
            [FromQuery] string? fleetNo = null,
            [FromQuery] string? approvalStatus = null,
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] string? sortColumn = "JobCardDate",
            [FromQuery] string? sortDirection = "desc")
        {
            // Builds one shared WHERE clause and parameter set, counts the matching job cards,
            // fetches one sorted page, then loads order links for just that page and folds them
            // into per-card counts and a combined status. Search may first run one or two lookup
            // queries so that typed text can match job cards through their orders.
            try
            {
                if (page < 1) page = 1;
                // An out-of-range page size resets to the default instead of clamping: 0 and 200
                // both become 15. With page 3 and size 15 the offset is 30, which skips the first
                // two pages.
                if (pageSize < 1 || pageSize > 100) pageSize = 15;
                int offset = (page - 1) * pageSize;

                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // Clauses are joined with AND later. The cancellation filter is always added,
                    // so the WHERE keyword is never left without a condition; a JOBCARDCANCEL of Y
                    // excludes the card, while null or any other value keeps it.
                    var whereClauses = new List<string>();
                    var parameters = new DynamicParameters();

                    // Filter out cancelled/deleted job cards
                    whereClauses.Add("(j.JOBCARDCANCEL IS NULL OR j.JOBCARDCANCEL != 'Y')");

                    // Search Filter (JobCard, Order, Fleet, Truck, Reg No)
                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        string trimmedSearch = search.Trim();
                        // int.TryParse picks the search route. "1234" goes numeric, as does " 0012
                        // ", which is trimmed and parsed as 12. Text such as "12A", or a number
                        // beyond int range, takes the text route and matches only through supplier
                        // codes, fleet and registration.
                        bool isNumeric = int.TryParse(trimmedSearch, out int searchNum);

                        if (isNumeric)
                        {
                            // First query JobCard Detail to see if this is a child order (detlorderno)
                            const string joinQuery = @"
                            SELECT DISTINCT JOBCARDNO 
                            FROM jobcarddetail 
                            WHERE detlorderno = @SearchNum 
                            LIMIT 50";
                            // Finds job cards whose detail lines name the searched number as a
                            // detail order, capped at 50 distinct cards with a 10 second timeout,
                            // so a card can be found through an order that is not its header
                            // order.
                            var matchingJcNos = (await connection.QueryAsync<int>(joinQuery, new { SearchNum = searchNum }, commandTimeout: 10)).ToList();

                            // The IN branch is built only when the lookup found cards. Dapper
                            // expands the list parameter into one placeholder per value.
                            if (matchingJcNos.Count > 0)
                            {
                                whereClauses.Add(@"(
                                j.JOBCARDNO = @SearchNum OR 
                                j.ORDERNO = @SearchNum OR
                                j.FLEETNO LIKE @SearchText OR
                                j.TRUCKREGNO LIKE @SearchText OR
                                j.JOBCARDNO IN @JcNosFromDetail
                            )");
                                parameters.Add("JcNosFromDetail", matchingJcNos);
                            }
                            else
                            {
                                whereClauses.Add(@"(
                                j.JOBCARDNO = @SearchNum OR 
                                j.ORDERNO = @SearchNum OR
                                j.FLEETNO LIKE @SearchText OR
                                j.TRUCKREGNO LIKE @SearchText
                            )");
                            }

                            // Both parameters are added in either branch. The number matches job
                            // card and header order numbers exactly, while the same text wrapped
                            // in % matches anywhere inside fleet and registration numbers, so 12
                            // also finds fleet T120.
                            parameters.Add("SearchNum", searchNum);
                            parameters.Add("SearchText", $"%{trimmedSearch}%");
                        }
                        else
                        {
                            // Non-numeric string: search in ACCOUNTCODE of purchorder
                            const string supplierQuery = @"
                            SELECT ORDERNO 
                            FROM purchorder 
                            WHERE ACCOUNTCODE = @SearchExact OR ACCOUNTCODE LIKE @SearchPrefix
                            LIMIT 100";
                            // Text search goes through supplier account codes, taking an exact
                            // code or any code that starts with the text: ABC matches ABC and
                            // ABC01. The lookup is capped at 100 orders.
                            var matchingOrderNos = (await connection.QueryAsync<int>(supplierQuery, new { SearchExact = trimmedSearch, SearchPrefix = $"{trimmedSearch}%" }, commandTimeout: 10)).ToList();

                            if (matchingOrderNos.Count > 0)
                            {
                                // UNION collects job cards linked to those orders either as their
                                // header order or through a detail line, and removes cards found
                                // by both routes.
                                const string jcFromOrdersQuery = @"
                                SELECT JOBCARDNO FROM jobcards WHERE ORDERNO IN @OrderNos
                                UNION
                                SELECT JOBCARDNO FROM jobcarddetail WHERE detlorderno IN @OrderNos";
                                var matchingJcNos = (await connection.QueryAsync<int>(jcFromOrdersQuery, new { OrderNos = matchingOrderNos }, commandTimeout: 10)).ToList();

                                // Whatever the supplier lookups find, the fleet and registration
                                // substring tests stay in the clause, so every text branch still
                                // matches on those two columns.
                                if (matchingJcNos.Count > 0)
                                {
                                    whereClauses.Add("(j.FLEETNO LIKE @SearchText OR j.TRUCKREGNO LIKE @SearchText OR j.JOBCARDNO IN @MatchingJcNos)");
                                    parameters.Add("MatchingJcNos", matchingJcNos);
                                }
                                else
                                {
                                    whereClauses.Add("(j.FLEETNO LIKE @SearchText OR j.TRUCKREGNO LIKE @SearchText)");
                                }
                            }
                            else
                            {
                                whereClauses.Add("(j.FLEETNO LIKE @SearchText OR j.TRUCKREGNO LIKE @SearchText)");
                            }

                            // SearchText is added once, after the branches, because all three text
                            // clauses use it.
                            parameters.Add("SearchText", $"%{trimmedSearch}%");
                        }
                    }

                    // Fleet/Truck Dropdown Filter
                    if (!string.IsNullOrWhiteSpace(fleetNo))
                    {
                        // Exact trimmed match against either fleet or truck registration. It is
                        // joined with AND to any search clause, so both must hold.
                        whereClauses.Add("(j.FLEETNO = @FleetNo OR j.TRUCKREGNO = @FleetNo)");
                        parameters.Add("FleetNo", fleetNo.Trim());
                    }

                    // Date range filter
                    if (startDate.HasValue)
                    {
                        whereClauses.Add("j.JOBCARDDATE >= @StartDate");
                        // The start date drops its time part, so the whole first day is included.
                        parameters.Add("StartDate", startDate.Value.Date);
                    }
                    if (endDate.HasValue)
                    {
                        whereClauses.Add("j.JOBCARDDATE <= @EndDate");
                        // The end date is moved to 23:59:59 of its own day, so cards later on that
                        // day still match whatever time the caller sent.
                        parameters.Add("EndDate", endDate.Value.Date.AddDays(1).AddSeconds(-1));
                    }

                    // Filter by approval status of associated purchorder
                    if (!string.IsNullOrWhiteSpace(approvalStatus) && !approvalStatus.Equals("All", StringComparison.OrdinalIgnoreCase))
                    {
                        // A status filter matches a card when any linked order, header or detail,
                        // has that status, so a card with one approved and one pending order
                        // appears under both Pending and Approved. Values other than Pending,
                        // Approved, Rejected or All add no filter.
                        if (approvalStatus.Equals("Pending", StringComparison.OrdinalIgnoreCase))
                        {
                            // Pending here means approved is null, empty, N or P. The outer jcNo >
                            // 0 test drops rows whose card number is null or not positive.
                            whereClauses.Add(@"j.JOBCARDNO IN (
                            SELECT jcNo FROM (
                                SELECT j_in.JOBCARDNO as jcNo 
                                FROM purchorder p_in 
                                JOIN jobcards j_in ON j_in.ORDERNO = p_in.ORDERNO 
                                WHERE (p_in.approved IS NULL OR p_in.approved = '' OR p_in.approved = 'N' OR p_in.approved = 'P')
                                UNION
                                SELECT d_in.JOBCARDNO as jcNo 
                                FROM purchorder p_in 
                                JOIN jobcarddetail d_in ON d_in.detlorderno = p_in.ORDERNO 
                                WHERE (p_in.approved IS NULL OR p_in.approved = '' OR p_in.approved = 'N' OR p_in.approved = 'P')
                            ) t_in WHERE jcNo IS NOT NULL AND jcNo > 0
                        )");
                        }
                        else if (approvalStatus.Equals("Approved", StringComparison.OrdinalIgnoreCase))
                        {
                            // Same two-route union as the pending filter, keeping only orders
                            // marked Y.
                            whereClauses.Add(@"j.JOBCARDNO IN (
                            SELECT jcNo FROM (
                                SELECT j_in.JOBCARDNO as jcNo 
                                FROM purchorder p_in 
                                JOIN jobcards j_in ON j_in.ORDERNO = p_in.ORDERNO 
                                WHERE p_in.approved = 'Y'
                                UNION
                                SELECT d_in.JOBCARDNO as jcNo 
                                FROM purchorder p_in 
                                JOIN jobcarddetail d_in ON d_in.detlorderno = p_in.ORDERNO 
                                WHERE p_in.approved = 'Y'
                            ) t_in WHERE jcNo IS NOT NULL AND jcNo > 0
                        )");
                        }
                        else if (approvalStatus.Equals("Rejected", StringComparison.OrdinalIgnoreCase))
                        {
                            // Same union again for orders marked R, the value that RejectOrder and
                            // the batch reject write.
                            whereClauses.Add(@"j.JOBCARDNO IN (
                            SELECT jcNo FROM (
                                SELECT j_in.JOBCARDNO as jcNo 
                                FROM purchorder p_in 
                                JOIN jobcards j_in ON j_in.ORDERNO = p_in.ORDERNO 
                                WHERE p_in.approved = 'R'
                                UNION
                                SELECT d_in.JOBCARDNO as jcNo 
                                FROM purchorder p_in 
                                JOIN jobcarddetail d_in ON d_in.detlorderno = p_in.ORDERNO 
                                WHERE p_in.approved = 'R'
                            ) t_in WHERE jcNo IS NOT NULL AND jcNo > 0
                        )");
                        }
                    }

                    // One string feeds both the count query and the page query, so the two use
                    // exactly the same filters.
                    string whereSql = "WHERE " + string.Join(" AND ", whereClauses);

                    // Sorting Logic
                    string sortDir = string.Equals(sortDirection, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                    string orderBySql;
                    // Only these fixed column strings reach the interpolated ORDER BY, and the
                    // direction is ASC only for asc in any case and DESC for anything else, so
                    // request text never enters the SQL. Matching ignores case, so FleetNo selects
                    // j.FLEETNO.
                    switch (sortColumn?.ToLower())
                    {
                        case "jobcardno":
                            orderBySql = $"j.JOBCARDNO {sortDir}";
                            break;
                        case "fleetno":
                            orderBySql = $"j.FLEETNO {sortDir}";
                            break;
                        case "truckregno":
                            orderBySql = $"j.TRUCKREGNO {sortDir}";
                            break;
                        case "totalcostexcl":
                            orderBySql = $"j.TOTALCOSTEXCL {sortDir}";
                            break;
                        case "totalcostincl":
                            orderBySql = $"j.TOTALCOSTINCL {sortDir}";
                            break;
                        case "jobcarddate":
                            orderBySql = $"j.JOBCARDDATE {sortDir}";
                            break;
                        default:
                            // Unknown or missing sort names fall back to date with job card number
                            // as a tiebreak, which keeps cards with equal dates in a fixed order
                            // across pages. The explicit jobcarddate case has no tiebreak.
                            orderBySql = $"j.JOBCARDDATE {sortDir}, j.JOBCARDNO {sortDir}";
                            break;
                    }

                    // The paging values go into the same parameter set that the count query uses,
                    // although the count query never references them.
                    parameters.Add("Limit", pageSize);
                    parameters.Add("Offset", offset);

                    // Execute Count Query
                    const string baseCountQuery = "SELECT COUNT(*) FROM jobcards j ";
                    string fullCountQuery = baseCountQuery + whereSql;
                    int totalRecords = await connection.ExecuteScalarAsync<int>(fullCountQuery, parameters, commandTimeout: 60);

                    // No matches returns the same envelope shape with an empty list, and the page
                    // and stats queries are skipped.
                    if (totalRecords == 0)
                    {
                        return Ok(new
                        {
                            items = new List<object>(),
                            totalRecords = 0,
                            page = page,
                            pageSize = pageSize,
                            totalPages = 0
                        });
                    }

                    // Execute Select Query
                    string selectQuery = $@"
                    SELECT 
                        j.JOBCARDNO AS JobCardNo,
                        j.JOBCARDDATE AS JobCardDate,
                        j.JOBCARDENDDATE AS JobCardEndDate,
                        j.FLEETNO AS FleetNo,
                        j.TRUCKREGNO AS TruckRegNo,
                        j.COMPLETED AS Completed,
                        j.TOTALCOSTEXCL AS TotalCostExcl,
                        j.TOTALCOSTVAT AS TotalCostVat,
                        j.TOTALCOSTINCL AS TotalCostIncl,
                        j.ORDERNO AS HeaderOrderNo
                    FROM jobcards j
                    {whereSql}
                    ORDER BY {orderBySql}
                    LIMIT @Limit OFFSET @Offset";

                    // The page query reuses whereSql and the full parameter set. Sorting is
                    // applied before LIMIT and OFFSET, so pages follow one another in the chosen
                    // order.
                    var pageJobCards = (await connection.QueryAsync<JobCardSummaryDto>(selectQuery, parameters, commandTimeout: 60)).ToList();

                    // Retrieve purchase orders for these jobcards
                    var jcNosList = pageJobCards.Select(x => x.JobCardNo).ToList();
                    // Maps each card to its number of distinct linked orders and their split by
                    // status. Cards missing from the map have no linked order that exists in
                    // purchorder.
                    var poStatsMap = new Dictionary<int, (int TotalLinked, int Pending, int Approved, int Rejected)>();

                    if (jcNosList.Count > 0)
                    {
                        // Links each card on the page to its header order and to every order named
                        // on its detail lines, ignoring numbers of zero or below, then keeps only
                        // links whose order exists in purchorder. UNION collapses a pair repeated
                        // by several detail lines, or by header and detail naming the same order.
                        const string statsQuery = @"
                        SELECT 
                            links.JobCardNo,
                            p.ORDERNO AS OrderNo,
                            p.approved AS ApprovedStatus
                        FROM (
                            SELECT j.JOBCARDNO AS JobCardNo, j.ORDERNO AS OrderNo
                            FROM jobcards j 
                            WHERE j.JOBCARDNO IN @JcNos AND j.ORDERNO > 0
                            
                            UNION
                            
                            SELECT d.JOBCARDNO AS JobCardNo, d.detlorderno AS OrderNo
                            FROM jobcarddetail d
                            WHERE d.JOBCARDNO IN @JcNos AND d.detlorderno > 0
                        ) links
                        JOIN purchorder p ON p.ORDERNO = links.OrderNo";

                        var rawRows = await connection.QueryAsync<PoLinkRow>(statsQuery, new { JcNos = jcNosList }, commandTimeout: 60);
                        var grouped = rawRows.GroupBy(r => r.JobCardNo);

                        foreach (var group in grouped)
                        {
                            // Each order is counted once per card even if the join yields it
                            // twice; the first row's status is the one used.
                            var uniquePOs = group.GroupBy(r => r.OrderNo).Select(og => og.First()).ToList();
                            int totalLinked = uniquePOs.Count;
                            // Status letters are compared ignoring case here, so y counts as
                            // approved and r as rejected.
                            int approved = uniquePOs.Count(r => string.Equals(r.ApprovedStatus, "Y", StringComparison.OrdinalIgnoreCase));
                            int rejected = uniquePOs.Count(r => string.Equals(r.ApprovedStatus, "R", StringComparison.OrdinalIgnoreCase));
                            // Pending is the remainder: null, empty, N, P or any other value.
                            // Orders Y, Y, R and N give total 4, approved 2, rejected 1 and
                            // pending 1.
                            int pending = totalLinked - approved - rejected;

                            poStatsMap[group.Key] = (totalLinked, pending, approved, rejected);
                        }
                    }

                    // Build items list
                    var items = pageJobCards.Select(x =>
                    {
                        // A card with no entry gets the default tuple of zeros, so it reports No
                        // Orders.
                        poStatsMap.TryGetValue(x.JobCardNo, out var stats);
                        int totalLinked = stats.TotalLinked;
                        int pending = stats.Pending;
                        int approved = stats.Approved;
                        int rejected = stats.Rejected;

                        string combinedStatus = "No Orders";
                        if (totalLinked > 0)
                        {
                            // Any pending order makes the whole card Pending, so the example of 2
                            // approved, 1 rejected and 1 pending shows Pending. A card whose
                            // orders are all R shows Rejected.
                            if (pending > 0)
                            {
                                combinedStatus = "Pending";
                            }
                            else if (rejected > 0 && approved == 0)
                            {
                                combinedStatus = "Rejected";
                            }
                            else if (approved > 0 && pending == 0)
                            {
                                combinedStatus = "Approved";
                            }
                            else
                            {
                                combinedStatus = "Partial"; // Mixed approved and rejected
                            }
                        }

                        return new
                        {
                            jobCardNo = x.JobCardNo,
                            jobCardDate = x.JobCardDate,
                            jobCardEndDate = x.JobCardEndDate,
                            fleetNo = x.FleetNo ?? "",
                            truckRegNo = x.TruckRegNo ?? "",
                            completed = x.Completed ?? "",
                            totalCostExcl = x.TotalCostExcl,
                            totalCostVat = x.TotalCostVat,
                            totalCostIncl = x.TotalCostIncl,
                            headerOrderNo = x.HeaderOrderNo,
                            totalPos = totalLinked,
                            pendingPos = pending,
                            approvedPos = approved,
                            rejectedPos = rejected,
                            approvalStatus = combinedStatus
                        };
                    });

                    // items is a lazy projection that is enumerated when the result is serialized.
                    // It reads only in-memory lists, so the already-disposed connection is not
                    // needed. totalPages rounds up: 31 records at 15 per page gives 3.
                    return Ok(new
                    {
                        items,
                        totalRecords,
                        page,
                        pageSize,
                        totalPages = (int)Math.Ceiling((double)totalRecords / pageSize)
                    });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = $"Failed to query job cards for PO approval: {ex.Message}" });
            }
        }

        // 2. Get job card details with purchase totals and line items
        [HttpGet("jobcards/{jobCardNo}")]
        public async Task<IActionResult> GetJobCardDetails(int jobCardNo)
        {
            // Returns one job card with its detail lines and every linked order, each order
            // carrying its own order lines and the card's detail lines that point at it. The
            // queries run in sequence because the order query needs the header's ORDERNO and the
            // order-line query needs the order numbers found.
            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // Fetch JobCard Header
                    const string jcQuery = @"
                    SELECT 
                        j.JOBCARDNO AS JobCardNo,
                        j.JOBCARDDATE AS JobCardDate,
                        j.JOBCARDENDDATE AS JobCardEndDate,
                        j.FLEETNO AS FleetNo,
                        j.TRUCKREGNO AS TruckRegNo,
                        j.COMPLETED AS Completed,
                        j.COMPLETEDDATE AS CompletedDate,
                        j.COMPLETEDUSER AS CompletedUser,
                        j.TOTALCOSTEXCL AS TotalCostExcl,
                        j.TOTALCOSTVAT AS TotalCostVat,
                        j.TOTALCOSTINCL AS TotalCostIncl,
                        j.TOTALMANCOST AS TotalManCost,
                        j.TOTALMATERIALCOST AS TotalMaterialCost,
                        j.ORDERNO AS HeaderOrderNo,
                        j.REFERENCENO AS ReferenceNo
                    FROM jobcards j
                    WHERE j.JOBCARDNO = @JobCardNo AND (j.JOBCARDCANCEL IS NULL OR j.JOBCARDCANCEL != 'Y')";

                    // Cancelled cards are excluded here too, so a cancelled card number answers
                    // 404 just like a missing one.
                    var jc = await connection.QueryFirstOrDefaultAsync<JobCardHeaderDto>(jcQuery, new { JobCardNo = jobCardNo }, commandTimeout: 60);

                    if (jc == null)
                    {
                        return NotFound(new { message = $"Jobcard #{jobCardNo} not found" });
                    }

                    // Check if nssupplierorder exists in jobcarddetail
                    bool hasJcdSupplierOrder = await ColumnExistsAsync(connection, "jobcarddetail", "nssupplierorder");
                    // nssupplierorder is optional. When the column is absent, the query selects an
                    // empty string under the same alias, so the DTO mapping and the response shape
                    // stay the same.
                    string jcdSupplierSelect = hasJcdSupplierOrder ? "d.nssupplierorder AS SupplierOrderNo" : "'' AS SupplierOrderNo";

                    // Fetch JobCard Detail (Line Items of Materials/Tasks)
                    string jcdQuery = $@"
                    SELECT 
                        d.AUTONO AS AutoNo,
                        d.JOBCARDNO AS JobCardNo,
                        d.detlorderno AS DetlOrderNo,
                        d.STOCKDESCRIPTION AS StockDescription,
                        d.STOCKQTY AS StockQty,
                        d.STOCKUNITPRICE AS StockUnitPrice,
                        d.TOTALEXCL AS TotalExcl,
                        d.TOTALVAT AS TotalVat,
                        d.TOTALINCL AS TotalIncl,
                        d.reason AS Reason,
                        d.glcode AS GlCode,
                        {jcdSupplierSelect}
                    FROM jobcarddetail d
                    WHERE d.JOBCARDNO = @JobCardNo";
                    var jcLineItems = (await connection.QueryAsync<JobCardDetailDto>(jcdQuery, new { JobCardNo = jobCardNo }, commandTimeout: 60)).ToList();

                    // Check if docketno exists
                    bool hasDocket = await ColumnExistsAsync(connection, "purchorder", "docketno");
                    // docketno is handled the same way: an empty string is selected under the
                    // DocketNo alias when purchorder lacks the column.
                    string docketSelect = hasDocket ? "p.docketno AS DocketNo" : "'' AS DocketNo";

                    // Fetch linked PurchOrder Headers
                    string poQuery = $@"
                    SELECT DISTINCT
                        p.ORDERNO AS OrderNo,
                        p.REQNO AS ReqNo,
                        p.ACCOUNTCODE AS AccountCode,
                        COALESCE(s.CRNAME, p.ACCOUNTCODE) AS SupplierName,
                        p.ORDERDATE AS OrderDate,
                        p.CAPTUREDATE AS CaptureDate,
                        p.CAPTUREUSER AS CaptureUser,
                        p.TOTALCOSTEXCL AS TotalCostExcl,
                        p.TOTALCOSTVAT AS TotalCostVat,
                        p.TOTALCOSTINCL AS TotalCostIncl,
                        p.REMARKS AS Remarks,
                        {docketSelect},
                        p.REFNO AS RefNo,
                        p.approved AS Approved,
                        p.approvedby AS ApprovedBy,
                        p.approveddate AS ApprovedDate,
                        p.ordrejectreason AS RejectReason,
                        p.COMPLETED AS Completed
                    FROM purchorder p
                    LEFT JOIN subgeneralinfo s ON p.ACCOUNTCODE = s.CRNUMBER
                    WHERE p.ORDERNO = @HeaderOrderNo 
                       OR p.ORDERNO IN (SELECT detlorderno FROM jobcarddetail WHERE JOBCARDNO = @JobCardNo AND detlorderno > 0)";
                    // The orders are the header order plus every positive detlorderno on the card,
                    // and DISTINCT merges the case where both name the same order. A null header
                    // order is sent as 0. The supplier name falls back to the account code when no
                    // subgeneralinfo row matches.
                    var orders = (await connection.QueryAsync<PurchOrderDto>(poQuery, new { JobCardNo = jobCardNo, HeaderOrderNo = jc.HeaderOrderNo ?? 0 }, commandTimeout: 60)).ToList();

                    // Fetch order line items for these orders
                    var orderNos = orders.Select(o => o.OrderNo).ToList();
                    var poLineItems = new List<PurchOrderDetailDto>();
                    // The IN query runs only for a non-empty list; with no orders there is nothing
                    // to attach.
                    if (orderNos.Count > 0)
                    {
                        const string poDetailQuery = @"
                        SELECT 
                            pd.AUTONO AS AutoNo,
                            pd.ORDERNO AS OrderNo,
                            pd.STOCKCODE AS StockCode,
                            pd.STOCKDESCRIPTION AS StockDescription,
                            pd.STOCKQTY AS StockQty,
                            pd.STOCKUNITPRICE AS StockUnitPrice,
                            pd.TOTALEXCL AS TotalExcl,
                            pd.TOTALVAT AS TotalVat,
                            pd.TOTALINCL AS TotalIncl,
                            pd.reason AS Reason
                        FROM purchorderdetail pd
                        WHERE pd.ORDERNO IN @OrderNos";
                        var itemsList = await connection.QueryAsync<PurchOrderDetailDto>(poDetailQuery, new { OrderNos = orderNos }, commandTimeout: 60);
                        poLineItems.AddRange(itemsList);
                    }

                    var formattedOrders = orders.Select(o =>
                    {
                        // Order lines and detail lines are matched to each order in memory by
                        // scanning the full lists, which keeps the query count at one per table no
                        // matter how many orders there are.
                        var relatedItems = poLineItems.Where(pi => pi.OrderNo == o.OrderNo).Select(pi => new
                        {
                            autoNo = pi.AutoNo,
                            orderNo = pi.OrderNo,
                            stockCode = pi.StockCode ?? "",
                            stockDescription = pi.StockDescription ?? "",
                            stockQty = pi.StockQty,
                            stockUnitPrice = pi.StockUnitPrice,
                            totalExcl = pi.TotalExcl,
                            totalVat = pi.TotalVat,
                            totalIncl = pi.TotalIncl,
                            reason = pi.Reason ?? ""
                        }).ToList();

                        // Only detail lines whose detlorderno equals this order are attached here.
                        // Lines with a null or zero detlorderno appear only in the flat
                        // jobCardDetails list.
                        var relatedJcItems = jcLineItems.Where(jcd => jcd.DetlOrderNo.HasValue && jcd.DetlOrderNo.Value == o.OrderNo).Select(jcd => new
                        {
                            autoNo = jcd.AutoNo,
                            stockDescription = jcd.StockDescription ?? "",
                            stockQty = jcd.StockQty,
                            stockUnitPrice = jcd.StockUnitPrice,
                            totalExcl = jcd.TotalExcl,
                            totalVat = jcd.TotalVat,
                            totalIncl = jcd.TotalIncl,
                            reason = jcd.Reason ?? "",
                            glCode = jcd.GlCode ?? ""
                        }).ToList();

                        // Uses the same letters as the listing: Y is Approved, R is Rejected, and
                        // anything else, including empty, is Pending. The raw letter is still
                        // returned as approved.
                        string approvedStr = o.Approved ?? "";
                        string statusText = "Pending";
                        if (string.Equals(approvedStr, "Y", StringComparison.OrdinalIgnoreCase))
                        {
                            statusText = "Approved";
                        }
                        else if (string.Equals(approvedStr, "R", StringComparison.OrdinalIgnoreCase))
                        {
                            statusText = "Rejected";
                        }

                        return new
                        {
                            orderNo = o.OrderNo,
                            reqNo = o.ReqNo,
                            accountCode = o.AccountCode ?? "",
                            supplierName = o.SupplierName ?? o.AccountCode ?? "",
                            orderDate = o.OrderDate,
                            captureDate = o.CaptureDate,
                            captureUser = o.CaptureUser ?? "",
                            totalCostExcl = o.TotalCostExcl,
                            totalCostVat = o.TotalCostVat,
                            totalCostIncl = o.TotalCostIncl,
                            remarks = o.Remarks ?? "",
                            docketNo = o.DocketNo ?? "",
                            refNo = o.RefNo ?? "",
                            approved = approvedStr,
                            statusText = statusText,
                            approvedBy = o.ApprovedBy ?? "",
                            approvedDate = o.ApprovedDate,
                            rejectReason = o.RejectReason ?? "",
                            completed = o.Completed ?? "",
                            items = relatedItems,
                            detailItems = relatedJcItems
                        };
                    }).ToList();

                    // Format the full JobCard Detail list
                    var formattedJobCardDetails = jcLineItems.Select(jcd => new
                    {
                        autoNo = jcd.AutoNo,
                        jobCardNo = jcd.JobCardNo,
                        detlOrderNo = jcd.DetlOrderNo,
                        stockDescription = jcd.StockDescription ?? "",
                        stockQty = jcd.StockQty,
                        stockUnitPrice = jcd.StockUnitPrice,
                        totalExcl = jcd.TotalExcl,
                        totalVat = jcd.TotalVat,
                        totalIncl = jcd.TotalIncl,
                        reason = jcd.Reason ?? "",
                        glCode = jcd.GlCode ?? "",
                        supplierOrderNo = jcd.SupplierOrderNo ?? ""
                    }).ToList();

                    var result = new
                    {
                        jobCard = new
                        {
                            jobCardNo = jc.JobCardNo,
                            jobCardDate = jc.JobCardDate,
                            jobCardEndDate = jc.JobCardEndDate,
                            fleetNo = jc.FleetNo ?? "",
                            truckRegNo = jc.TruckRegNo ?? "",
                            completed = jc.Completed ?? "",
                            completedDate = jc.CompletedDate,
                            completedUser = jc.CompletedUser ?? "",
                            totalCostExcl = jc.TotalCostExcl,
                            totalCostVat = jc.TotalCostVat,
                            totalCostIncl = jc.TotalCostIncl,
                            totalManCost = jc.TotalManCost,
                            totalMaterialCost = jc.TotalMaterialCost,
                            headerOrderNo = jc.HeaderOrderNo,
                            referenceNo = jc.ReferenceNo ?? ""
                        },
                        purchaseOrders = formattedOrders,
                        jobCardDetails = formattedJobCardDetails
                    };

                    return Ok(result);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = $"Failed to get details for Job Card #{jobCardNo}: {ex.Message}" });
            }
        }

        /// <summary>
        /// Builds a comma-separated list of workemail names allowed to approve a given amount, for
        /// use inside refusal messages. A null limit counts as -1, meaning unlimited, and a limit
        /// of 0 never qualifies. With requireUnlimited only -1 users qualify; otherwise -1 users
        /// and anyone whose limit is at least requiredAmount do. For 5000, limits of -1 and 8000
        /// qualify, while 2000 and 0 do not.
        /// </summary>
        private async Task<string> GetAuthorizedApproverNamesAsync(System.Data.IDbConnection conn, decimal requiredAmount, bool requireUnlimited = false)
        {
            try
            {
                // Rows whose code, email or name contains SUPPORT in any case are left out. The
                // display name falls back from name to code to email, with empty strings treated
                // as missing.
                const string query = @"
                    SELECT 
                        COALESCE(NULLIF(SLNNAME, ''), NULLIF(SLNCODE, ''), EMAIL) AS Name,
                        COALESCE(maxorderconfirmamount, -1) AS LimitAmt
                    FROM workemail
                    WHERE UPPER(COALESCE(SLNCODE, '')) NOT LIKE '%SUPPORT%'
                      AND UPPER(COALESCE(EMAIL, '')) NOT LIKE '%SUPPORT%'
                      AND UPPER(COALESCE(SLNNAME, '')) NOT LIKE '%SUPPORT%'";

                // Any exception here, from the query or from the dynamic casts and decimal
                // conversions below, is swallowed, and control falls through to the generic text.
                var rowsList = await conn.QueryAsync<dynamic>(query, commandTimeout: 60);
                
                var approvers = rowsList.Select(r => new
                {
                    Name = (string)r.Name,
                    LimitAmt = Convert.ToDecimal(r.LimitAmt)
                }).ToList().Where(u =>
                {
                    if (u.LimitAmt == 0)
                    {
                        return false;
                    }
                    if (requireUnlimited)
                    {
                        return u.LimitAmt == -1;
                    }
                    else
                    {
                        return u.LimitAmt == -1 || u.LimitAmt >= requiredAmount;
                    }
                }).Select(u => u.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();

                // Distinct removes names shared by several rows, and blank names were dropped just
                // before, so the joined list has no empty entries.
                if (approvers.Count > 0)
                {
                    return string.Join(", ", approvers);
                }
            }
            catch
            {
            }

            // This text is used when no one qualifies or the lookup failed. It describes the
            // authority needed instead of naming users, with the amount formatted to two decimals
            // in the current culture.
            if (requireUnlimited)
            {
                return "a Manager with unlimited approval authority (-1)";
            }
            else
            {
                return $"a Manager with an approval limit of at least R{requiredAmount:N2}";
            }
        }

        /// <summary>
        /// Decides whether a user may approve a set of orders and returns the first reason to
        /// refuse. The checks run in a fixed order. A rejected, completed or reason-bearing order
        /// blocks the whole set. Next comes the prorated monthly budget, which only an unlimited
        /// (-1) user may exceed. Then a zero limit blocks. Last, each order's value is compared
        /// with a positive limit. So a -1 user passes whenever the first check does.
        /// </summary>
        private async Task<(bool success, string errorMessage)> ValidateApprovalPermissionsAsync(System.Data.IDbConnection conn, string? userCodeOrEmail, List<int> orderNos)
        {
            // A null or empty list passes without any query.
            if (orderNos == null || orderNos.Count == 0) return (true, "");

            // Check for cancelled/rejected orders
            const string checkQuery = @"
                SELECT ORDERNO, CASE WHEN COMPLETED = 'C' THEN 'C' ELSE approved END AS approved, COALESCE(ordrejectreason, '') AS Reason
                FROM purchorder
                WHERE ORDERNO IN @OrderNos";
            // COMPLETED = C is reported as status C, so completed orders are refused like rejected
            // ones. Order numbers that are not in purchorder return no row and are not checked
            // here.
            var ordersListRows = await conn.QueryAsync<dynamic>(checkQuery, new { OrderNos = orderNos }, commandTimeout: 60);
            var ordersList = ordersListRows.ToList();
            foreach (var o in ordersList)
            {
                string status = Convert.ToString(o.approved)?.Trim().ToUpper() ?? "";
                string reason = Convert.ToString(o.Reason)?.Trim() ?? "";
                
                // A non-empty reject reason blocks on its own, even when the status is N.
                // Approving and resetting clear the reason, and rejecting sets it.
                if (status == "R" || status == "C" || !string.IsNullOrWhiteSpace(reason))
                {
                    int orderNo = (int)o.ORDERNO;
                    return (false, $"Cannot approve Order #{orderNo}. This purchase order has been cancelled/rejected and cannot be approved.");
                }
            }

            // Look up user's approval limit
            string userKey = !string.IsNullOrWhiteSpace(userCodeOrEmail) ? userCodeOrEmail.Trim() : "";
            // The limit stays 0, which means not authorised, when the user key is blank or no
            // workemail row matches.
            decimal userLimit = 0;
            if (!string.IsNullOrWhiteSpace(userKey))
            {
                const string limitQuery = @"
                    SELECT COALESCE(maxorderconfirmamount, -1) 
                    FROM workemail 
                    WHERE SLNCODE = @UserKey OR EMAIL = @UserKey OR SLNNAME = @UserKey 
                    LIMIT 1";
                // The key may be a code, an email or a name. LIMIT 1 without ORDER BY takes
                // whichever matching row comes back first, and a matched row with a null limit
                // yields -1, unlimited.
                decimal? fetchedLimit = await conn.QueryFirstOrDefaultAsync<decimal?>(limitQuery, new { UserKey = userKey }, commandTimeout: 60);
                if (fetchedLimit.HasValue)
                {
                    userLimit = fetchedLimit.Value;
                }
            }

            // Determine the reference date for the budget period
            const string dateQuery = @"
                SELECT COALESCE(
                    p.ORDERDATE,
                    (SELECT j.JOBCARDDATE FROM jobcards j WHERE j.ORDERNO = p.ORDERNO LIMIT 1),
                    NOW()
                ) AS TargetDate
                FROM purchorder p
                WHERE p.ORDERNO IN @OrderNos
                ORDER BY TargetDate DESC
                LIMIT 1";
            // The budget month comes from the latest of the orders' reference dates: the order
            // date, else the date of a job card carrying the order as its header, else now.
            // Approving an order dated in an earlier month therefore tests that month's budget and
            // spend.
            DateTime? targetDateVal = await conn.ExecuteScalarAsync<DateTime?>(dateQuery, new { OrderNos = orderNos }, commandTimeout: 60);
            // With no rows at all, which happens when none of the orders exist in purchorder, the
            // local clock is used.
            DateTime today = targetDateVal ?? DateTime.Now;
            int currentYear = today.Year;
            int currentMonth = today.Month;
            int currentDay = today.Day;
            // currentDay and daysInMonth drive the proration below: day 10 of a 30-day month
            // allows ten thirtieths of the monthly budget.
            int daysInMonth = DateTime.DaysInMonth(currentYear, currentMonth);

            // Look up monthly maintenance budget from maintbudget and compute daily run-rate
            decimal monthlyBudget = 0;
            bool budgetFound = true;

            // The budget lookup adapts to whatever columns maintbudget has. Any exception inside
            // leaves monthlyBudget at 0, which turns the budget check off.
            try
            {
                // Fetch column names from maintbudget
                const string colsQuery = @"
                    SELECT COLUMN_NAME 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() 
                      AND TABLE_NAME = 'maintbudget'";
                var cols = await conn.QueryAsync<string>(colsQuery, commandTimeout: 60);
                // Column names are lowered so the pattern tests below ignore case. An empty list
                // means the table is absent, and the budget then stays 0.
                var columns = cols.Select(c => c.ToLower()).ToList();

                if (columns.Count > 0)
                {
                    // The period key is year times 100 plus month, so month 3 gives a number
                    // ending in 03. It is matched both as a number and as text.
                    int periodIntVal = currentYear * 100 + currentMonth;
                    string periodStrVal = periodIntVal.ToString();

                    // Identify columns for Period, Year, Month, Budget Amount
                    string periodCol = columns.FirstOrDefault(c => c == "period" || c.Contains("period") || c.Contains("ym") || c.Contains("yrmth") || c.Contains("fin")) ?? "";
                    // As with periodCol above, each search is one predicate joined with OR, so the
                    // first column in returned order that fits any pattern wins, not the column
                    // fitting the most specific pattern. Check a new column name against all four
                    // searches, since periodCol also accepts broad fragments such as fin.
                    string yearCol = columns.FirstOrDefault(c => c == "budgetyear" || c == "year" || c.Contains("year") || c.Contains("yr")) ?? "";
                    string monthCol = columns.FirstOrDefault(c => c == "budgetmonth" || c == "month" || c.Contains("month") || c.Contains("mth")) ?? "";
                    // The amount search skips budget-named columns that also name a year, month or
                    // period. When nothing matches, it assumes a column named budget; if that
                    // column is missing, the query throws into the catch.
                    string amountCol = columns.FirstOrDefault(c => c == "budget" || c == "budgetamount" || c == "amount" || c.Contains("amount") || c.Contains("amt") || (c.Contains("budget") && !c.Contains("year") && !c.Contains("month") && !c.Contains("period"))) ?? "budget"; // Fallback default

                    // Best available sorting column
                    string orderByCol = !string.IsNullOrEmpty(periodCol) ? periodCol : !string.IsNullOrEmpty(yearCol) ? yearCol : "1";

                    // 1st try: Look for exact match with period OR (matching year and month)
                    string budgetQueryByYearMonth = $@"
                        SELECT `{amountCol}` 
                        FROM maintbudget 
                        WHERE (
                          {(!string.IsNullOrEmpty(periodCol) ? $"`{periodCol}` = @PeriodInt OR CAST(`{periodCol}` AS CHAR) = @PeriodStr OR " : "")}
                          {(!string.IsNullOrEmpty(yearCol) ? $"`{yearCol}` = @PeriodInt OR CAST(`{yearCol}` AS CHAR) = @PeriodStr" : "1=0")}
                        ) OR (
                          {(!string.IsNullOrEmpty(yearCol) ? $"(`{yearCol}` = @YearInt OR CAST(`{yearCol}` AS CHAR) = @YearStr)" : "1=1")}
                          AND {(!string.IsNullOrEmpty(monthCol) ? $"(`{monthCol}` = @MonthInt OR CAST(`{monthCol}` AS CHAR) = @MonthStr OR CAST(`{monthCol}` AS CHAR) = @MonthPadded OR LOWER(CAST(`{monthCol}` AS CHAR)) = @MonthNameLower OR LOWER(CAST(`{monthCol}` AS CHAR)) = @MonthShortLower)" : "1=1")}
                        )
                        LIMIT 1";

                    // First try: a row whose period or year column equals the period key, or whose
                    // year and month both match, with the month accepted as 3, 03, or the
                    // lower-case English full or short name. A missing year or month column turns
                    // its test into 1=1, so with neither present any row matches and LIMIT 1 takes
                    // the first one returned.
                    var budgetVal = await conn.ExecuteScalarAsync<object>(budgetQueryByYearMonth, new
                    {
                        PeriodInt = periodIntVal,
                        PeriodStr = periodStrVal,
                        YearInt = currentYear,
                        YearStr = currentYear.ToString(),
                        MonthInt = currentMonth,
                        MonthStr = currentMonth.ToString(),
                        MonthPadded = currentMonth.ToString("D2"),
                        MonthNameLower = today.ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture).ToLower(),
                        MonthShortLower = today.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture).ToLower()
                    }, commandTimeout: 60);

                    // Only a positive value from the first try is used; zero, null or no row moves
                    // on to the fallbacks.
                    if (budgetVal != null && budgetVal != DBNull.Value && Convert.ToDecimal(budgetVal) > 0)
                    {
                        monthlyBudget = Convert.ToDecimal(budgetVal);
                    }
                    else
                    {
                        // 2nd try: Look for the latest available budget up to the current period
                        string budgetQueryLatest = $@"
                            SELECT `{amountCol}` 
                            FROM maintbudget 
                            WHERE `{amountCol}` IS NOT NULL 
                              AND `{amountCol}` > 0 
                              {(!string.IsNullOrEmpty(periodCol) ? $"AND (`{periodCol}` <= @PeriodInt OR CAST(`{periodCol}` AS CHAR) <= @PeriodStr)" : "")}
                            ORDER BY `{orderByCol}` DESC 
                            LIMIT 1";

                        // Second try: the newest positive amount whose period is at or before the
                        // key, newest by the period column, else by the year column.
                        var budgetValLatest = await conn.ExecuteScalarAsync<object>(budgetQueryLatest, new
                        {
                            PeriodInt = periodIntVal,
                            PeriodStr = periodStrVal
                        }, commandTimeout: 60);

                        // Any non-null value is accepted here, because the query itself already
                        // requires a positive amount.
                        if (budgetValLatest != null && budgetValLatest != DBNull.Value)
                        {
                            monthlyBudget = Convert.ToDecimal(budgetValLatest);
                        }
                        else
                        {
                            // 3rd try: Just get any positive budget amount from the table (maximum)
                            string budgetQueryAny = $"SELECT `{amountCol}` FROM maintbudget WHERE `{amountCol}` > 0 ORDER BY `{amountCol}` DESC LIMIT 1";
                            // Last resort: the largest positive amount anywhere in the table,
                            // whatever its period.
                            var budgetValAny = await conn.ExecuteScalarAsync<object>(budgetQueryAny, commandTimeout: 60);
                            if (budgetValAny != null && budgetValAny != DBNull.Value)
                            {
                                monthlyBudget = Convert.ToDecimal(budgetValAny);
                            }
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }

            // Project monthly/daily budget limits
            bool limitReached = false;
            decimal prorataLimitToDate = 0;
            decimal approvedSpendMonth = 0;
            decimal currentOrdersTotal = 0;

            // The budget check runs only when a positive monthly budget was found; otherwise
            // approval depends on the user-limit checks alone.
            if (budgetFound && monthlyBudget > 0)
            {
                decimal dayLimit = monthlyBudget / daysInMonth;
                // Daily allowance times the day of the month, rounded to cents. A budget of 30000
                // over 30 days is 1000 a day, so on day 10 the allowance to date is 10000.
                prorataLimitToDate = Math.Round(dayLimit * currentDay, 2);

                DateTime monthStart = new DateTime(currentYear, currentMonth, 1);
                // The month window is half-open: from the first day inclusive to the first day of
                // the next month exclusive.
                DateTime monthEnd = monthStart.AddMonths(1);

                // Sums approved spend in the month, valuing each order by its summed detail lines
                // excluding VAT, or by its header TOTALCOSTEXCL when that sum is zero or absent.
                // Orders without an order date count by the date of a job card that has them as
                // its header order.
                const string spendQuery = @"
                    SELECT COALESCE(SUM(
                        COALESCE(
                            NULLIF(pd.DetailTotal, 0),
                            p.TOTALCOSTEXCL,
                            0
                        )
                    ), 0)
                    FROM purchorder p
                    LEFT JOIN (
                        SELECT ORDERNO, SUM(TOTALEXCL) as DetailTotal
                        FROM purchorderdetail
                        GROUP BY ORDERNO
                    ) pd ON pd.ORDERNO = p.ORDERNO
                    WHERE p.approved = 'Y'
                      AND (
                        (p.ORDERDATE >= @MonthStart AND p.ORDERDATE < @MonthEnd)
                        OR (p.ORDERDATE IS NULL AND EXISTS (
                            SELECT 1 FROM jobcards j 
                            WHERE j.ORDERNO = p.ORDERNO AND j.JOBCARDDATE >= @MonthStart AND j.JOBCARDDATE < @MonthEnd
                        ))
                      )";
                approvedSpendMonth = await conn.ExecuteScalarAsync<decimal>(spendQuery, new { MonthStart = monthStart, MonthEnd = monthEnd }, commandTimeout: 60);

                // Values the orders being approved in the same way, so both sides of the
                // comparison are excl-VAT figures.
                const string currentOrderQuery = @"
                    SELECT COALESCE(SUM(
                        COALESCE(
                            NULLIF((SELECT SUM(pd.TOTALEXCL) FROM purchorderdetail pd WHERE pd.ORDERNO = p.ORDERNO), 0),
                            p.TOTALCOSTEXCL,
                            0
                        )
                    ), 0)
                    FROM purchorder p
                    WHERE p.ORDERNO IN @OrderNos";
                currentOrdersTotal = await conn.ExecuteScalarAsync<decimal>(currentOrderQuery, new { OrderNos = orderNos }, commandTimeout: 60);

                // Spend of 8000 plus these orders at 2500 gives 10500, which is over the 10000
                // allowance, so the limit is reached; a total of exactly 10000 still passes.
                if (approvedSpendMonth + currentOrdersTotal > prorataLimitToDate)
                {
                    limitReached = true;
                }
            }

            // This goes negative once spend has passed the allowance; it only appears in the
            // message.
            decimal scopedProrataRemaining = prorataLimitToDate - approvedSpendMonth;

            if (limitReached)
            {
                // Only unlimited (-1) users may approve beyond the allowance, and they skip the
                // remaining checks.
                if (userLimit == -1) return (true, "");
                // The required amount of 0 has no effect here, because requireUnlimited keeps only
                // -1 users.
                string authorizedApprovers = await GetAuthorizedApproverNamesAsync(conn, 0, requireUnlimited: true);
                return (false, $"Cannot approve purchase order. The daily prorated maintenance budget limit to date is finished. " +
                               $"(Monthly Budget: R{monthlyBudget:N2}, Allowed to Date [Day {currentDay}/{daysInMonth}]: R{prorataLimitToDate:N2}, " +
                               $"Approved Spend: R{approvedSpendMonth:N2}, Remaining Allowed Budget: R{scopedProrataRemaining:N2}, Order Total: R{currentOrdersTotal:N2} [Excl VAT]). " +
                               $"Please request approval from: {authorizedApprovers}.");
            }

            // Reached by blank or unknown users and by an explicit 0 limit. A required amount of
            // 0.01 lists everyone with a positive or unlimited limit.
            if (userLimit == 0)
            {
                string authorizedApprovers = await GetAuthorizedApproverNamesAsync(conn, 0.01m);
                return (false, $"User '{userKey}' has an approval limit of R0.00 and is not authorized to approve purchase orders. Please request approval from: {authorizedApprovers}.");
            }

            // Check against jobcard limits only
            if (userLimit > 0)
            {
                // Each order is valued like the budget figures: its detail lines excluding VAT,
                // else its header excl total.
                const string totalCostQuery = @"
                        SELECT 
                            p.ORDERNO AS OrderNo,
                            COALESCE(
                                NULLIF((SELECT SUM(pd.TOTALEXCL) FROM purchorderdetail pd WHERE pd.ORDERNO = p.ORDERNO), 0),
                                p.TOTALCOSTEXCL,
                                0
                            ) AS JobCardTotalCost
                        FROM purchorder p
                        WHERE p.ORDERNO IN @OrderNos";
                var poTotalsListRows = await conn.QueryAsync<dynamic>(totalCostQuery, new { OrderNos = orderNos }, commandTimeout: 60);
                var poTotalsList = poTotalsListRows.ToList();

                foreach (var o in poTotalsList)
                {
                    int loopOrderNo = (int)o.OrderNo;
                    decimal costExcl = o.JobCardTotalCost != null ? Convert.ToDecimal(o.JobCardTotalCost) : 0m;
                    // Limits apply to each order, not to the batch sum. With a 5000 limit, two
                    // orders of 3000 pass, while one of 6000 fails and is the order named in the
                    // message.
                    if (costExcl > userLimit)
                    {
                        // Names users whose limit covers this order's value, or who are unlimited.
                        string authorizedApprovers = await GetAuthorizedApproverNamesAsync(conn, costExcl);
                        return (false, $"Cannot approve Order #{loopOrderNo}. The jobcard total cost (R{costExcl:N2} Excl VAT) exceeds your maximum approval limit of R{userLimit:N2}. Please request approval from: {authorizedApprovers}.");
                    }
                }
            }

            // -1 users also arrive here when the budget is not exceeded, because the per-order
            // check runs only for positive limits.
            return (true, "");
        }

        /// <summary>
        /// Decides whether a user may reject or reset orders. An unlimited (-1) user may act on any
        /// order. Anyone else may act on orders that are not currently approved, but an order
        /// marked Y with a recorded approver may be changed only by that approver. The approver is
        /// recognised by an exact key match ignoring case, or by one workemail row that matches
        /// both the user key and the stored approver.
        /// </summary>
        private async Task<(bool success, string errorMessage)> ValidateCancellationPermissionsAsync(System.Data.IDbConnection conn, string? userCodeOrEmail, List<int> orderNos)
        {
            if (orderNos == null || orderNos.Count == 0) return (true, "");

            string userKey = !string.IsNullOrWhiteSpace(userCodeOrEmail) ? userCodeOrEmail.Trim() : "";

            // Get user's approval limit
            decimal userLimit = 0;
            if (!string.IsNullOrWhiteSpace(userKey))
            {
                // Unlike the approval lookup, a null limit maps to 0 here, so only an explicit -1
                // grants unrestricted rights.
                const string limitQuery = @"
                    SELECT COALESCE(maxorderconfirmamount, 0) 
                    FROM workemail 
                    WHERE SLNCODE = @UserKey OR EMAIL = @UserKey OR SLNNAME = @UserKey 
                    LIMIT 1";
                decimal? fetchedLimit = await conn.QueryFirstOrDefaultAsync<decimal?>(limitQuery, new { UserKey = userKey }, commandTimeout: 60);
                if (fetchedLimit.HasValue)
                {
                    userLimit = fetchedLimit.Value;
                }
            }

            if (userLimit == -1)
            {
                return (true, ""); // Unlimited ability to manage/cancel any order
            }

            // Query purchase orders
            const string query = @"
                SELECT ORDERNO, approved AS ApprovedStatus, approvedby AS ApprovedBy 
                FROM purchorder 
                WHERE ORDERNO IN @OrderNos";
            // Orders missing from purchorder return no row and pass unchecked.
            var ordersListRows = await conn.QueryAsync<dynamic>(query, new { OrderNos = orderNos }, commandTimeout: 60);
            var ordersList = ordersListRows.ToList();

            foreach (var o in ordersList)
            {
                string status = System.Convert.ToString(o.ApprovedStatus) ?? "";
                string originalApprover = System.Convert.ToString(o.ApprovedBy) ?? "";
                
                // Approved orders with a blank approvedby are open to anyone, as are pending and
                // rejected orders.
                if (status.Equals("Y", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(originalApprover))
                {
                    int orderNo = System.Convert.ToInt32(o.ORDERNO);

                    // Compare user key with approver string (case-insensitive)
                    bool isSameUser = userKey.Equals(originalApprover, StringComparison.OrdinalIgnoreCase);

                    // Also check workemail table to see if session user code matches approver email/code
                    if (!isSameUser)
                    {
                        // Covers a user who logs in with a code while the approval stored their
                        // email or name, or the reverse, as long as both values sit on the same
                        // workemail row.
                        const string mapCheckQuery = @"
                            SELECT COUNT(*) FROM workemail 
                            WHERE (SLNCODE = @UserKey OR EMAIL = @UserKey OR SLNNAME = @UserKey)
                              AND (SLNCODE = @Approver OR EMAIL = @Approver OR SLNNAME = @Approver)";
                        int mappedMatch = await conn.QueryFirstOrDefaultAsync<int>(mapCheckQuery, new { UserKey = userKey, Approver = originalApprover }, commandTimeout: 60);
                        if (mappedMatch > 0)
                        {
                            isSameUser = true;
                        }
                    }

                    // The first approved order owned by someone else fails the whole request.
                    if (!isSameUser)
                    {
                        return (false, $"Only the user who approved Purchase Order #{orderNo} ({originalApprover}) or a user with unlimited approval authority (-1) is allowed to cancel or reset this order.");
                    }
                }
            }

            return (true, "");
        }

        // 3. Approve a Purchase Order
        [HttpPost("approve/{orderNo}")]
        public async Task<IActionResult> ApproveOrder(int orderNo, [FromBody] ApprovalActionRequest request)
        {
            // Approves one order: 404 when no purchorder row exists, then the same validation as
            // batch approval with a one-element list, then a single update.
            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    const string checkQuery = "SELECT COUNT(*) FROM purchorder WHERE ORDERNO = @OrderNo";
                    int exists = await connection.ExecuteScalarAsync<int>(checkQuery, new { OrderNo = orderNo }, commandTimeout: 60);

                    if (exists == 0)
                    {
                        return NotFound(new { message = $"Purchase Order #{orderNo} not found" });
                    }

                    // A missing body or a blank ApprovedBy acts as ADMIN, whose limit is looked up
                    // in workemail like any other key.
                    string approvedBy = !string.IsNullOrWhiteSpace(request?.ApprovedBy) ? request.ApprovedBy.Trim() : "ADMIN";

                    var val = await ValidateApprovalPermissionsAsync(connection, approvedBy, new List<int> { orderNo });
                    if (!val.success)
                    {
                        return BadRequest(new { message = val.errorMessage });
                    }

                    // Approval records the approver and the server time and clears any reject
                    // reason, so a later validation does not find a leftover reason.
                    const string updateQuery = @"
                    UPDATE purchorder 
                    SET approved = 'Y', 
                        approvedby = @ApprovedBy, 
                        approveddate = NOW(),
                        ordrejectreason = ''
                    WHERE ORDERNO = @OrderNo";

                    await connection.ExecuteAsync(updateQuery, new
                    {
                        OrderNo = orderNo,
                        ApprovedBy = approvedBy
                    }, commandTimeout: 60);

                    return Ok(new
                    {
                        message = $"Purchase Order #{orderNo} approved successfully.",
                        orderNo,
                        approvedBy
                    });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = $"Failed to approve Order #{orderNo}: {ex.Message}" });
            }
        }

        // 4. Reject a Purchase Order
        [HttpPost("reject/{orderNo}")]
        public async Task<IActionResult> RejectOrder(int orderNo, [FromBody] RejectionActionRequest request)
        {
            // Rejects one order under the cancellation rules, so an order that is already approved
            // can be rejected only by its approver or by an unlimited user.
            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    const string checkQuery = "SELECT COUNT(*) FROM purchorder WHERE ORDERNO = @OrderNo";
                    int exists = await connection.ExecuteScalarAsync<int>(checkQuery, new { OrderNo = orderNo }, commandTimeout: 60);

                    if (exists == 0)
                    {
                        return NotFound(new { message = $"Purchase Order #{orderNo} not found" });
                    }

                    string rejectedBy = !string.IsNullOrWhiteSpace(request?.RejectedBy) ? request.RejectedBy.Trim() : "ADMIN";
                    // A blank reason gets a default text, so a rejected order always carries a
                    // non-empty reason, and that reason blocks approval until a reset clears it.
                    string reason = !string.IsNullOrWhiteSpace(request?.RejectReason) ? request.RejectReason.Trim() : "Rejected by manager";

                    var val = await ValidateCancellationPermissionsAsync(connection, rejectedBy, new List<int> { orderNo });
                    if (!val.success)
                    {
                        return BadRequest(new { message = val.errorMessage });
                    }

                    // The rejecter is written into approvedby. From here on the order is R, so the
                    // cancellation check no longer ties it to the original approver.
                    const string updateQuery = @"
                    UPDATE purchorder 
                    SET approved = 'R', 
                        approvedby = @RejectedBy, 
                        approveddate = NOW(),
                        ordrejectreason = @RejectReason
                    WHERE ORDERNO = @OrderNo";

                    await connection.ExecuteAsync(updateQuery, new
                    {
                        OrderNo = orderNo,
                        RejectedBy = rejectedBy,
                        RejectReason = reason
                    }, commandTimeout: 60);

                    // Clear the linked references in jobcarddetail without deleting the job card
                    const string updateJcdQuery = @"
                    UPDATE jobcarddetail 
                    SET detlorderno = 0 
                    WHERE detlorderno = @OrderNo";

                    // Detail lines that pointed at the order are set to 0, so listings and details
                    // stop counting the order through them. A header ORDERNO link on the job card
                    // is left in place.
                    await connection.ExecuteAsync(updateJcdQuery, new
                    {
                        OrderNo = orderNo
                    }, commandTimeout: 60);

                    return Ok(new
                    {
                        message = $"Purchase Order #{orderNo} rejected.",
                        orderNo,
                        rejectedBy,
                        reason
                    });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = $"Failed to reject Order #{orderNo}: {ex.Message}" });
            }
        }

        // 5. Batch action: Approve, Reject, or Reset multiple Purchase Orders
        [HttpPost("batch-action")]
        public async Task<IActionResult> BatchAction([FromBody] BatchApprovalRequest request)
        {
            // Applies one action, Approve, Reject or Reset, matched ignoring case, to many orders.
            // Validation covers the whole list before any update, so a failed validation changes
            // no order.
            try
            {
                if (request == null || request.OrderNos == null || request.OrderNos.Count == 0)
                {
                    return BadRequest(new { message = "No order numbers supplied for batch action." });
                }

                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // A blank ActionBy acts as ADMIN, the same default as the single-order
                    // actions.
                    string user = !string.IsNullOrWhiteSpace(request.ActionBy) ? request.ActionBy.Trim() : "ADMIN";

                    if (request.Action.Equals("Approve", StringComparison.OrdinalIgnoreCase))
                    {
                        // The orders are validated as one set: the budget test adds all their
                        // values together, while user limits are checked order by order.
                        var val = await ValidateApprovalPermissionsAsync(connection, user, request.OrderNos);
                        if (!val.success)
                        {
                            return BadRequest(new { message = val.errorMessage });
                        }

                        // One UPDATE covers all the listed numbers. The reply counts the numbers
                        // supplied, so duplicates and unknown orders are included in that figure.
                        const string updateQuery = @"
                        UPDATE purchorder 
                        SET approved = 'Y', approvedby = @User, approveddate = NOW(), ordrejectreason = ''
                        WHERE ORDERNO IN @OrderNos";

                        await connection.ExecuteAsync(updateQuery, new { OrderNos = request.OrderNos, User = user }, commandTimeout: 60);
                        return Ok(new { message = $"Batch approved {request.OrderNos.Count} purchase order(s)." });
                    }
                    else if (request.Action.Equals("Reset", StringComparison.OrdinalIgnoreCase))
                    {
                        // Reset requires checking permissions too, since approved orders can only be reset by
                        // the user who approved them, or someone with unlimited (-1) limits.
                        var val = await ValidateCancellationPermissionsAsync(connection, user, request.OrderNos);
                        if (!val.success)
                        {
                            return BadRequest(new { message = val.errorMessage });
                        }

                        // Reset returns orders to N with no approver, date or reason. The listing
                        // then counts them as pending, and the cleared reason no longer blocks
                        // re-approval, although a completed order stays blocked by its C status.
                        const string updateQuery = @"
                        UPDATE purchorder 
                        SET approved = 'N', approvedby = '', approveddate = NULL, ordrejectreason = ''
                        WHERE ORDERNO IN @OrderNos";

                        await connection.ExecuteAsync(updateQuery, new { OrderNos = request.OrderNos }, commandTimeout: 60);
                        return Ok(new { message = $"Batch reset {request.OrderNos.Count} purchase order(s) to pending." });
                    }
                    else if (request.Action.Equals("Reject", StringComparison.OrdinalIgnoreCase))
                    {
                        var val = await ValidateCancellationPermissionsAsync(connection, user, request.OrderNos);
                        if (!val.success)
                        {
                            return BadRequest(new { message = val.errorMessage });
                        }

                        // The default reason for a batch rejection differs from the single-reject
                        // default.
                        string reason = !string.IsNullOrWhiteSpace(request.RejectReason) ? request.RejectReason.Trim() : "Batch rejected";
                        const string updateQuery = @"
                        UPDATE purchorder 
                        SET approved = 'R', approvedby = @User, approveddate = NOW(), ordrejectreason = @Reason
                        WHERE ORDERNO IN @OrderNos";

                        await connection.ExecuteAsync(updateQuery, new { OrderNos = request.OrderNos, User = user, Reason = reason }, commandTimeout: 60);

                        // Clear linked jobcarddetail detlorderno
                        const string updateJcdQuery = @"
                        UPDATE jobcarddetail 
                        SET detlorderno = 0 
                        WHERE detlorderno IN @OrderNos";

                        // As with single rejection, detail lines stop pointing at any of the
                        // rejected orders.
                        await connection.ExecuteAsync(updateJcdQuery, new { OrderNos = request.OrderNos }, commandTimeout: 60);

                        return Ok(new { message = $"Batch rejected {request.OrderNos.Count} purchase order(s)." });
                    }

                    // Any other action text is refused without running a query.
                    return BadRequest(new { message = "Invalid action specified." });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = $"Batch action failed: {ex.Message}" });
            }
        }
    }
}
