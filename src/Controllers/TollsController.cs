/*
 * Serves toll transactions over HTTP as a filtered, sorted, paged list and as a single record
 * looked up by order number. The list action turns optional filter fields into SQL WHERE fragments
 * with Dapper parameters and joins them with AND. It then runs two queries that share that clause
 * and parameter set: a summary query for counts and totals, then a page query with ORDER BY and
 * LIMIT/OFFSET. Both actions left-join subcontractor info by SUBCODE to get a display name, format
 * TranTime into TranTimeString, and turn any exception into a 500 carrying the exception message.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class TollsController : ControllerBase
    {
        /// <summary>
        /// Creates a fresh connection for each request; every action disposes its connection
        /// through a using declaration, so no connection is shared between calls.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public TollsController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        [HttpGet]
        public async Task<IActionResult> GetTransactions([FromQuery] TollTransactionFilterDto filter)
        {
            // Any failure, whether in building the query, in the database or in mapping, is caught
            // below and returned as a 500 with the exception text rather than thrown.
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Each entry is a complete boolean fragment ANDed with the others, so any fragment
                // that uses OR must carry its own parentheses. Values always go through the
                // parameter set. The only text spliced into the SQL is the fixed fragments and the
                // sort column and direction picked from fixed lists below.
                var whereClauses = new List<string>();
                var parameters = new DynamicParameters();

                // 1. Invoiced Status Filtering
                if (filter.InvoicedOrders.HasValue)
                {
                    // The bool InvoicedOrders takes priority: when it is set, InvoicedStatus is
                    // ignored. "Invoiced" needs both CINVOICED and SINVOICED to be 'Y'.
                    // "Uninvoiced" is the exact complement, so it also matches NULL flags, which
                    // `= 'N'` alone would miss.
                    if (filter.InvoicedOrders.Value)
                    {
                        whereClauses.Add("t.CINVOICED = 'Y' AND t.SINVOICED = 'Y'");
                    }
                    else
                    {
                        whereClauses.Add("(t.CINVOICED = 'N' OR t.SINVOICED = 'N' OR t.CINVOICED IS NULL OR t.SINVOICED IS NULL)");
                    }
                }
                else if (!string.IsNullOrWhiteSpace(filter.InvoicedStatus) && !filter.InvoicedStatus.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                {
                    // Matched case-insensitively. A blank status, "ALL" or any value other than
                    // INVOICED or UNINVOICED adds no clause.
                    if (filter.InvoicedStatus.Equals("INVOICED", StringComparison.OrdinalIgnoreCase))
                    {
                        whereClauses.Add("t.CINVOICED = 'Y' AND t.SINVOICED = 'Y'");
                    }
                    else if (filter.InvoicedStatus.Equals("UNINVOICED", StringComparison.OrdinalIgnoreCase))
                    {
                        whereClauses.Add("(t.CINVOICED = 'N' OR t.SINVOICED = 'N' OR t.CINVOICED IS NULL OR t.SINVOICED IS NULL)");
                    }
                }

                // 2. Date Range Filtering
                if (filter.FilterDate || filter.StartDate.HasValue || filter.EndDate.HasValue)
                {
                    // FilterDate on its own adds nothing; a bound is applied only when its date is
                    // supplied. Each bound is cut to midnight with .Date, so an EndDate of 2:30 pm
                    // on a day compares as 00:00 that day.
                    if (filter.StartDate.HasValue)
                    {
                        whereClauses.Add("t.TRANDATE >= @StartDate");
                        parameters.Add("StartDate", filter.StartDate.Value.Date);
                    }
                    if (filter.EndDate.HasValue)
                    {
                        whereClauses.Add("t.TRANDATE <= @EndDate");
                        parameters.Add("EndDate", filter.EndDate.Value.Date);
                    }
                }

                // 3. Merchant / Site Filtering
                if ((filter.FilterMerchant || !string.IsNullOrWhiteSpace(filter.MerchantName)) && !string.IsNullOrWhiteSpace(filter.MerchantName))
                {
                    // The condition reduces to MerchantName being non-blank, whatever
                    // FilterMerchant says. The trimmed text is wrapped in % for a contains match,
                    // and any % or _ the user types keeps its LIKE meaning.
                    whereClauses.Add("t.MERCHANTNAME LIKE @MerchantName");
                    parameters.Add("MerchantName", "%" + filter.MerchantName.Trim() + "%");
                }

                // 4. Order No Filtering
                if ((filter.FilterOrderNo || filter.OrderNo.HasValue) && filter.OrderNo.HasValue && filter.OrderNo.Value > 0)
                {
                    // Adds the clause only for a positive order number; zero or a negative value
                    // is ignored even when FilterOrderNo is true.
                    whereClauses.Add("t.ORDERNO = @OrderNo");
                    parameters.Add("OrderNo", filter.OrderNo.Value);
                }

                // 5. Reg No Filtering
                if ((filter.FilterRegNo || !string.IsNullOrWhiteSpace(filter.RegNo)) && !string.IsNullOrWhiteSpace(filter.RegNo))
                {
                    // Unlike merchant name, RegNo is an exact match on the trimmed value, and
                    // FilterRegNo alone never adds the clause.
                    whereClauses.Add("t.REGNO = @RegNo");
                    parameters.Add("RegNo", filter.RegNo.Trim());
                }

                // 6. SubCode Filtering (matches SUBCODE or CRNUMBER)
                if (!string.IsNullOrWhiteSpace(filter.SubCode))
                {
                    // One parameter is compared against two columns, so a value matches whether it
                    // is stored as the transaction's SUBCODE or its CRNUMBER.
                    whereClauses.Add("(t.SUBCODE = @SubCode OR t.CRNUMBER = @SubCode)");
                    parameters.Add("SubCode", filter.SubCode.Trim());
                }

                // 7. Fleet No Filtering
                if (!string.IsNullOrWhiteSpace(filter.FleetNo))
                {
                    whereClauses.Add("t.FLEETNO = @FleetNo");
                    parameters.Add("FleetNo", filter.FleetNo.Trim());
                }

                // 8. Global Search Query String
                if (!string.IsNullOrWhiteSpace(filter.Search))
                {
                    // Searches ten columns, one of them si.CRNAME. That only resolves because both
                    // queries below contain the same `subgeneralinfo si` join; a query that reuses
                    // whereClause without that join would fail.
                    whereClauses.Add(@"(
                        t.ORDERNO LIKE @SearchText 
                        OR t.REGNO LIKE @SearchText 
                        OR t.FLEETNO LIKE @SearchText 
                        OR t.MERCHANTNAME LIKE @SearchText 
                        OR t.TOLLLANE LIKE @SearchText 
                        OR t.CARDNUMBER LIKE @SearchText 
                        OR t.VOUCHER LIKE @SearchText 
                        OR t.BATCHNO LIKE @SearchText 
                        OR si.CRNAME LIKE @SearchText
                        OR t.SUBCODE LIKE @SearchText
                    )");
                    // Contains match on the trimmed search text, for example "ABC" becomes
                    // "%ABC%".
                    parameters.Add("SearchText", "%" + filter.Search.Trim() + "%");
                }

                // 9. Cancelled Order Filtering
                if (!filter.ShowCancelled)
                {
                    // `!= 'Y'` is never true for a NULL CANCELORDER, so the IS NULL test is needed
                    // to keep rows with no cancel flag. When ShowCancelled is true no clause is
                    // added and cancelled rows count toward TotalCount.
                    whereClauses.Add("(t.CANCELORDER != 'Y' OR t.CANCELORDER IS NULL)");
                }

                // With no filters and ShowCancelled set, this is empty and both queries read every
                // row.
                string whereClause = whereClauses.Count > 0 ? "WHERE " + string.Join(" AND ", whereClauses) : "";

                // The match is case-sensitive: "trandate" or an unknown or null value falls back
                // to sorting by order number.
                var sortColumn = filter.SortBy switch
                {
                    "TranDate" => "t.TRANDATE",
                    "RegNo" => "t.REGNO",
                    "MerchantName" => "t.MERCHANTNAME",
                    "TotalIncl" => "t.TOTALINCL",
                    "SubContractorName" => "si.CRNAME",
                    "TollLane" => "t.TOLLLANE",
                    "FleetNo" => "t.FLEETNO",
                    _ => "t.ORDERNO"
                };
                // Only a case-insensitive "ASC" sorts ascending; null, empty or any other text
                // gives DESC.
                var sortDir = filter.SortDirection?.ToUpper() == "ASC" ? "ASC" : "DESC";

                // A. Read SUMMARY STATISTICS SQL
                string summarySql = $@"
                    SELECT 
                        COUNT(*) as TotalCount,
                        COALESCE(SUM(CASE WHEN (t.CINVOICED = 'N' OR t.SINVOICED = 'N' OR t.CINVOICED IS NULL OR t.SINVOICED IS NULL) AND (t.CANCELORDER != 'Y' OR t.CANCELORDER IS NULL) THEN 1 ELSE 0 END), 0) as UninvoicedCount,
                        COALESCE(SUM(CASE WHEN t.CINVOICED = 'Y' AND t.SINVOICED = 'Y' AND (t.CANCELORDER != 'Y' OR t.CANCELORDER IS NULL) THEN 1 ELSE 0 END), 0) as InvoicedCount,
                        COALESCE(SUM(CASE WHEN t.CANCELORDER = 'Y' THEN 1 ELSE 0 END), 0) as CancelledCount,
                        COALESCE(SUM(CASE WHEN t.CANCELORDER != 'Y' OR t.CANCELORDER IS NULL THEN t.TOTALINCL ELSE 0 END), 0) as TotalIncl,
                        COALESCE(SUM(CASE WHEN t.CANCELORDER != 'Y' OR t.CANCELORDER IS NULL THEN t.TOTALEXCL ELSE 0 END), 0) as TotalExcl,
                        COALESCE(SUM(CASE WHEN t.CANCELORDER != 'Y' OR t.CANCELORDER IS NULL THEN t.TOTALVAT ELSE 0 END), 0) as TotalVat
                    FROM tolltrans t
                    LEFT JOIN subgeneralinfo si ON si.CRNUMBER = t.SUBCODE
                    {whereClause};";

                // An aggregate with no GROUP BY returns one row even when nothing matches, and
                // COALESCE turns the NULL sums of an empty set into 0. The null-coalescing
                // fallback covers a missing row. Cancelled rows add to TotalCount and
                // CancelledCount but are left out of the invoiced, uninvoiced and money totals.
                var summary = await connection.QueryFirstOrDefaultAsync<TollTransactionSummary>(summarySql, parameters) ?? new TollTransactionSummary();
                // Used as the paging total, so it follows the same WHERE clause as the page query,
                // including cancelled rows when they are shown.
                int totalRecords = summary.TotalCount;

                // B. Read PAGINATED DATA SQL
                int page = filter.Page < 1 ? 1 : filter.Page;
                // Page below 1 becomes 1, and a page size below 1 becomes 50. With page 3 and size
                // 50, the offset is (3-1)*50 = 100, so rows 101-150 of the sorted result come
                // back.
                int pageSize = filter.PageSize < 1 ? 50 : filter.PageSize;
                int offset = (page - 1) * pageSize;

                // Its SELECT list and aliases match GetTransaction's, and the aliases map columns
                // onto TollTransaction properties by name. A column added to one query and not the
                // other leaves that property unset there. The sort column and direction are
                // spliced in as text, so they must stay limited to the fixed values chosen above.
                string dataSql = $@"
                    SELECT 
                        t.ORDERNO as OrderNo,
                        t.REGNO as RegNo,
                        t.SUBCODE as SubCode,
                        COALESCE(si.CRNAME, t.SUBCODE) as SubContractorName,
                        t.TRANDATE as TranDate,
                        t.TRANTIME as TranTime,
                        t.INVOICED as Invoiced,
                        t.CARDNUMBER as CardNumber,
                        t.CRNUMBER as CrNumber,
                        t.PROCESSDATE as ProcessDate,
                        t.BATCHNO as BatchNo,
                        t.VOUCHER as Voucher,
                        t.MERCHANTNO as MerchantNo,
                        t.MERCHANTNAME as MerchantName,
                        t.TOLLLANE as TollLane,
                        t.CLASS as Class,
                        t.CLASSDESCRIPTION as ClassDescription,
                        t.TOTALINCL as TotalIncl,
                        t.TOTALEXCL as TotalExcl,
                        t.TOTALVAT as TotalVat,
                        t.TRANSINCL as TransIncl,
                        t.TRANSEXCL as TransExcl,
                        t.TRANSVAT as TransVat,
                        t.CANCELORDER as CancelOrder,
                        t.CANCELBY as CancelBy,
                        t.CINVOICED as CInvoiced,
                        t.CINVNO as CInvNo,
                        t.CINVDATE as CInvDate,
                        t.CINVTOTALEXCL as CInvTotalExcl,
                        t.CINVVAT as CInvVat,
                        t.CINVTOTALINCL as CInvTotalIncl,
                        t.CAMOUNTDUE as CAmountDue,
                        t.CINVPERIOD as CInvPeriod,
                        t.CINVOICEDBY as CInvoicedBy,
                        t.CVATPERC as CVatPerc,
                        t.CRE_CODE as CreCode,
                        t.SINVOICED as SInvoiced,
                        t.SINVNO as SInvNo,
                        t.SINVDATE as SInvDate,
                        t.SINVTOTALEXCL as SInvTotalExcl,
                        t.SINVVAT as SInvVat,
                        t.SINVTOTALINCL as SInvTotalIncl,
                        t.SAMOUNTDUE as SAmountDue,
                        t.SINVPERIOD as SInvPeriod,
                        t.SINVOICEDBY as SInvoicedBy,
                        t.SVATPERC as SVatPerc,
                        t.COMPLETED as Completed,
                        t.FLEETNO as FleetNo,
                        t.VEHTYPES as VehTypes,
                        t.COSTGROUP as CostGroup,
                        t.VEHGROUP as VehGroup,
                        t.SITECODE as SiteCode
                    FROM tolltrans t
                    LEFT JOIN subgeneralinfo si ON si.CRNUMBER = t.SUBCODE
                    {whereClause}
                    ORDER BY {sortColumn} {sortDir}
                    LIMIT @Limit OFFSET @Offset;";

                // These are added to the shared parameter set only after the summary query has
                // run, and only the page query refers to them.
                parameters.Add("Limit", pageSize);
                parameters.Add("Offset", offset);

                var items = await connection.QueryAsync<TollTransaction>(dataSql, parameters);
                // Materialised to a list so the formatting loop changes the same objects that are
                // put into the response.
                var itemsList = items.ToList();

                // Format TranTime as hh:mm
                foreach (var item in itemsList)
                {
                    if (item.TranTime.HasValue)
                    {
                        // The escaped colon is needed because a bare ':' is not a literal in this
                        // custom format string. Rows with a null TranTime keep TranTimeString
                        // unset.
                        item.TranTimeString = item.TranTime.Value.ToString("hh\\:mm");
                    }
                }

                // TotalCount repeats Summary.TotalCount, and Page and PageSize echo the values
                // after their defaults were applied, not the raw request values.
                var response = new TollPagedResponse<TollTransaction>
                {
                    Items = itemsList,
                    TotalCount = totalRecords,
                    Page = page,
                    PageSize = pageSize,
                    Summary = summary
                };

                return Ok(response);
            }
            catch (Exception ex)
            {
                // The response carries the exception message to the caller.
                return StatusCode(500, new { Message = "Failed to retrieve toll transactions", Error = ex.Message });
            }
        }

        /// <summary>
        /// The route takes an int, so a non-numeric segment never reaches this action.
        /// </summary>
        [HttpGet("{orderNo}")]
        public async Task<IActionResult> GetTransaction(int orderNo)
        {
            try
            {
                // Uses the same join and column aliases as the page query, so a single record has
                // the same shape and subcontractor-name fallback as a list item.
                using var connection = _dbConnectionFactory.CreateConnection();
                string sql = @"
                    SELECT 
                        t.ORDERNO as OrderNo,
                        t.REGNO as RegNo,
                        t.SUBCODE as SubCode,
                        COALESCE(si.CRNAME, t.SUBCODE) as SubContractorName,
                        t.TRANDATE as TranDate,
                        t.TRANTIME as TranTime,
                        t.INVOICED as Invoiced,
                        t.CARDNUMBER as CardNumber,
                        t.CRNUMBER as CrNumber,
                        t.PROCESSDATE as ProcessDate,
                        t.BATCHNO as BatchNo,
                        t.VOUCHER as Voucher,
                        t.MERCHANTNO as MerchantNo,
                        t.MERCHANTNAME as MerchantName,
                        t.TOLLLANE as TollLane,
                        t.CLASS as Class,
                        t.CLASSDESCRIPTION as ClassDescription,
                        t.TOTALINCL as TotalIncl,
                        t.TOTALEXCL as TotalExcl,
                        t.TOTALVAT as TotalVat,
                        t.TRANSINCL as TransIncl,
                        t.TRANSEXCL as TransExcl,
                        t.TRANSVAT as TransVat,
                        t.CANCELORDER as CancelOrder,
                        t.CANCELBY as CancelBy,
                        t.CINVOICED as CInvoiced,
                        t.CINVNO as CInvNo,
                        t.CINVDATE as CInvDate,
                        t.CINVTOTALEXCL as CInvTotalExcl,
                        t.CINVVAT as CInvVat,
                        t.CINVTOTALINCL as CInvTotalIncl,
                        t.CAMOUNTDUE as CAmountDue,
                        t.CINVPERIOD as CInvPeriod,
                        t.CINVOICEDBY as CInvoicedBy,
                        t.CVATPERC as CVatPerc,
                        t.CRE_CODE as CreCode,
                        t.SINVOICED as SInvoiced,
                        t.SINVNO as SInvNo,
                        t.SINVDATE as SInvDate,
                        t.SINVTOTALEXCL as SInvTotalExcl,
                        t.SINVVAT as SInvVat,
                        t.SINVTOTALINCL as SInvTotalIncl,
                        t.SAMOUNTDUE as SAmountDue,
                        t.SINVPERIOD as SInvPeriod,
                        t.SINVOICEDBY as SInvoicedBy,
                        t.SVATPERC as SVatPerc,
                        t.COMPLETED as Completed,
                        t.FLEETNO as FleetNo,
                        t.VEHTYPES as VehTypes,
                        t.COSTGROUP as CostGroup,
                        t.VEHGROUP as VehGroup,
                        t.SITECODE as SiteCode
                    FROM tolltrans t
                    LEFT JOIN subgeneralinfo si ON si.CRNUMBER = t.SUBCODE
                    WHERE t.ORDERNO = @OrderNo;";

                // A missing order number yields null here and becomes a 404 whose message names
                // the order. No cancelled or invoiced filter applies, so cancelled orders are
                // still returned.
                var item = await connection.QueryFirstOrDefaultAsync<TollTransaction>(sql, new { OrderNo = orderNo });
                if (item == null) return NotFound(new { Message = $"Toll order #{orderNo} not found." });

                // Same formatting as the list action, so both endpoints fill TranTimeString the
                // same way.
                if (item.TranTime.HasValue)
                {
                    item.TranTimeString = item.TranTime.Value.ToString("hh\\:mm");
                }

                return Ok(item);
            }
            catch (Exception ex)
            {
                // The failure message includes the requested order number along with the exception
                // text.
                return StatusCode(500, new { Message = $"Failed to get toll transaction #{orderNo}", Error = ex.Message });
            }
        }

        /// <summary>
        /// Trims the text first, then cuts it to at most maxLength characters: "  ABCDEFG " with a
        /// limit of 4 gives "ABCD". Null or empty input comes back unchanged, before any trim.
        /// </summary>
        private static string Truncate(string? val, int maxLength)
        {
            if (string.IsNullOrEmpty(val)) return val;
            val = val.Trim();
            return val.Length <= maxLength ? val : val.Substring(0, maxLength);
        }
    }
}
