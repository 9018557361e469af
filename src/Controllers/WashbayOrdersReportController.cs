/*
 * Serves read-only GET endpoints for a washbay orders report: a lookup call (company header and
 * depot dropdown), a per-depot summary with overall KPIs, and an order-level drilldown. The
 * summary and drilldown apply the same date-window defaulting, status choice and depot filter by
 * building a list of SQL conditions joined with AND, while every user value travels as a Dapper
 * parameter. They differ in which columns free-text search looks at and in whether rows are
 * grouped by depot or listed per order. Each request opens its own connection from the injected
 * factory and disposes it when the action returns, and any exception becomes a 500 response
 * carrying the exception message.
 */
using Dapper;

#nullable disable

namespace Talnomex.Dashboard.Backend.Controllers;

using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

/// <summary>
/// All three route prefixes reach the same actions, so for example
/// api/reports/truckstop-orders/depots and api/washbay-orders-report/depots run the same summary
/// code.
/// </summary>
[ApiController]
[Route("api/reports/washbay-orders")]
[Route("api/reports/truckstop-orders")]
[Route("api/washbay-orders-report")]
public class WashbayOrdersReportController : ControllerBase
{
    /// <summary>
    /// Each action takes a new connection from this factory and disposes it at the end of that
    /// action, so no connection is shared between requests.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;

    public WashbayOrdersReportController(DbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// Turns a loosely typed Dapper column value into a nullable DateTime: null and DBNull give
    /// null, a real DateTime passes through, and anything else is converted to text and parsed with
    /// the current culture, with text that does not parse giving null instead of an exception.
    /// </summary>
    private static DateTime? AsNullableDateTime(object? val)
    {
        if (val == null || val is DBNull) return null;
        if (val is DateTime dt) return dt;
        return DateTime.TryParse(Convert.ToString(val), out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Same approach as the DateTime helper but for time-of-day values: a TimeSpan passes through,
    /// other values are parsed from their text form (for example "08:30:00" gives 8 hours 30
    /// minutes), and unparseable, null or DBNull input gives null.
    /// </summary>
    private static TimeSpan? AsNullableTimeSpan(object? val)
    {
        if (val == null || val is DBNull) return null;
        if (val is TimeSpan ts) return ts;
        return TimeSpan.TryParse(Convert.ToString(val), out var parsed) ? parsed : null;
    }

    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups()
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            
            // LIMIT 1 with QueryFirstOrDefault means company is null when the table is empty; with
            // no ORDER BY, the row returned when there are several is whichever the database
            // yields first.
            var companyQuery = @"
                    SELECT 
                        COMPANYNAME as CompanyName,
                        COMPANYREG as RegNo,
                        COMPANYVAT as VatNo
                    FROM companyinfo
                    LIMIT 1";
            var company = await conn.QueryFirstOrDefaultAsync<dynamic>(companyQuery);

            // Dropdown depots
            var depotsQuery = @"
                    SELECT 
                        d.DEPOTCODE as Code, 
                        COALESCE(NULLIF(TRIM(d.DEPOTNAME), ''), CONCAT('Washbay #', d.DEPOTCODE)) as Description
                    FROM washbay_depots d
                    WHERE d.DEPOTCODE IS NOT NULL
                    ORDER BY Description ASC";
            // Depots with a null or blank trimmed name get a label of "Washbay #" plus their code,
            // so code 7 with name "  " shows as "Washbay #7"; rows with a null code are excluded
            // and the list is sorted by that label.
            var depots = (await conn.QueryAsync<dynamic>(depotsQuery)).ToList();

            // Company can be null in this response, while Depots is an empty list rather than null
            // when there are no depots.
            return Ok(new
            {
                Company = company,
                Depots = depots
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to load washbay orders lookups", details = ex.Message });
        }
    }

    /// <summary>
    /// Groups matching orders by depot and returns one row per depot with cost, revenue, profit,
    /// margin and per-order averages, plus KPIs totalled across those rows.
    /// </summary>
    [HttpGet("depots")]
    public async Task<IActionResult> GetDepotsSummary(
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] string status = "OPEN",
        [FromQuery] int? depotCode = null,
        [FromQuery] string? search = null)
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            var today = DateTime.Today;
            // With no dates given the window runs from the first of the current month through
            // today; any time part the caller sends is dropped by Date.
            var start = (startDate ?? new DateTime(today.Year, today.Month, 1)).Date;
            var end = (endDate ?? today).Date;

            // A reversed range is swapped instead of rejected, so sending the later day as
            // startDate still gives the same window as sending them in order.
            if (end < start)
            {
                (start, end) = (end, start);
            }

            // Moves the upper bound to 23:59:59 on the end day so the inclusive <= comparison
            // keeps the whole last day.
            var endDateTime = end.Date.AddDays(1).AddSeconds(-1);

            // Only "CANCELED" (trimmed, any case) selects cancelled orders; every other value,
            // such as "closed" or "OPEN", takes the open-orders branch.
            bool isCanceled = status.Trim().ToUpperInvariant() == "CANCELED";

            var whereConditions = new List<string>();
            var parameters = new DynamicParameters();
            parameters.Add("StartDate", start);
            parameters.Add("EndDate", endDateTime);

            if (isCanceled)
            {
                // Cancelled orders are dated by order date, then by the day of cancellation, then
                // by the capture day, whichever is first non-null.
                whereConditions.Add("w.CANCELORDER = 'Y'");
                whereConditions.Add("COALESCE(w.ORDERDATE, DATE(w.CANCELDATETIME), DATE(w.CAPTUREDATETIME)) >= @StartDate");
                whereConditions.Add("COALESCE(w.ORDERDATE, DATE(w.CANCELDATETIME), DATE(w.CAPTUREDATETIME)) <= @EndDate");
            }
            else
            {
                // Open means not invoiced (flag 'N', null or empty) and not cancelled, with a null
                // cancel flag counted as 'N'; dating falls back from order date to capture day.
                whereConditions.Add("(w.CINVOICED = 'N' OR w.CINVOICED IS NULL OR w.CINVOICED = '')");
                whereConditions.Add("COALESCE(w.CANCELORDER, 'N') != 'Y'");
                whereConditions.Add("COALESCE(w.ORDERDATE, DATE(w.CAPTUREDATETIME)) >= @StartDate");
                whereConditions.Add("COALESCE(w.ORDERDATE, DATE(w.CAPTUREDATETIME)) <= @EndDate");
            }

            if (depotCode.HasValue)
            {
                // Depot code 0 asks for unassigned orders, matching both null and 0, which is the
                // same set the summary folds into its depot 0 row.
                if (depotCode.Value == 0)
                {
                    whereConditions.Add("(w.DEPOTCODE IS NULL OR w.DEPOTCODE = 0)");
                }
                else
                {
                    whereConditions.Add("w.DEPOTCODE = @DepotCode");
                    parameters.Add("DepotCode", depotCode.Value);
                }
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                // Wrapping the trimmed term in % makes a substring match, so "12" matches depot
                // codes 12, 112 and 120 as well as any depot name containing "12"; the term is
                // bound as a parameter, and only fixed condition text is concatenated into the
                // SQL.
                var searchVal = "%" + search.Trim() + "%";
                whereConditions.Add("(d.DEPOTNAME LIKE @Search OR CAST(w.DEPOTCODE AS CHAR) LIKE @Search)");
                parameters.Add("Search", searchVal);
            }

            var whereClause = whereConditions.Count > 0 ? "WHERE " + string.Join(" AND ", whereConditions) : "";

            // Grouping on the coalesced code and label merges null and 0 depot codes into one
            // depot 0 row, labelled "Unassigned / Voided" when no depot name is found or it is
            // blank; rows are ordered by revenue, then by order count.
            var sql = $@"
                    SELECT 
                        COALESCE(w.DEPOTCODE, 0) as DepotCode,
                        COALESCE(NULLIF(TRIM(d.DEPOTNAME), ''), 'Unassigned / Voided') as DepotName,
                        COUNT(*) as OrderCount,
                        SUM(COALESCE(w.ORDERCOSTPRICE, 0)) as TotalCost,
                        SUM(COALESCE(w.AMOUNT, 0)) as TotalRevenue
                    FROM washbaytrans w
                    LEFT JOIN washbay_depots d ON w.DEPOTCODE = d.DEPOTCODE
                    {whereClause}
                    GROUP BY COALESCE(w.DEPOTCODE, 0), COALESCE(NULLIF(TRIM(d.DEPOTNAME), ''), 'Unassigned / Voided')
                    ORDER BY TotalRevenue DESC, OrderCount DESC";

            var rawData = await conn.QueryAsync<dynamic>(sql, parameters);
            var list = rawData.ToList();

            var summaryList = new List<WashbayDepotSummaryDto>();
            foreach (var row in list)
            {
                // Worked example: count 4, cost 600, revenue 1000 gives profit 400, margin 40.00,
                // average cost 150.00 and average price 250.00; zero revenue or zero count yields
                // 0 instead of dividing by zero.
                int count = Convert.ToInt32(row.OrderCount ?? 0);
                decimal cost = Convert.ToDecimal(row.TotalCost ?? 0m);
                decimal revenue = Convert.ToDecimal(row.TotalRevenue ?? 0m);
                decimal profit = revenue - cost;
                decimal marginPct = revenue > 0 ? Math.Round((profit / revenue) * 100, 2) : 0;

                decimal avgCost = count > 0 ? Math.Round(cost / count, 2) : 0;
                decimal avgPrice = count > 0 ? Math.Round(revenue / count, 2) : 0;

                summaryList.Add(new WashbayDepotSummaryDto
                {
                    DepotCode = Convert.ToInt32(row.DepotCode ?? 0),
                    DepotName = Convert.ToString(row.DepotName ?? "Unassigned / Voided"),
                    OrderCount = count,
                    TotalCost = cost,
                    TotalRevenue = revenue,
                    GrossProfit = profit,
                    MarginPercent = marginPct,
                    AvgCostPerOrder = avgCost,
                    AvgPricePerOrder = avgPrice
                });
            }

            // Totals are summed from the depot rows, and the overall margin is recomputed from
            // those totals rather than averaged, so depots with revenue 1000/profit 400 and
            // revenue 100/profit -50 give 350/1100 = 31.82%.
            int totalOrders = summaryList.Sum(x => x.OrderCount);
            decimal totalCost = summaryList.Sum(x => x.TotalCost);
            decimal totalRevenue = summaryList.Sum(x => x.TotalRevenue);
            decimal totalProfit = totalRevenue - totalCost;
            decimal totalMarginPct = totalRevenue > 0 ? Math.Round((totalProfit / totalRevenue) * 100, 2) : 0;
            decimal avgPriceOverall = totalOrders > 0 ? Math.Round(totalRevenue / totalOrders, 2) : 0;
            decimal avgCostOverall = totalOrders > 0 ? Math.Round(totalCost / totalOrders, 2) : 0;

            // ActiveDepotsCount is the number of grouped rows, which includes the depot 0
            // unassigned row when such orders match.
            var kpis = new WashbayOrdersKpisDto
            {
                TotalOrders = totalOrders,
                TotalCost = totalCost,
                TotalRevenue = totalRevenue,
                GrossProfit = totalProfit,
                MarginPercent = totalMarginPct,
                ActiveDepotsCount = summaryList.Count,
                AvgPricePerOrder = avgPriceOverall,
                AvgCostPerOrder = avgCostOverall
            };

            // Echoes the normalised status and the final, possibly swapped, dates as yyyy-MM-dd,
            // so the client sees the window that was actually applied.
            return Ok(new
            {
                Status = isCanceled ? "CANCELED" : "OPEN",
                StartDate = start.ToString("yyyy-MM-dd"),
                EndDate = end.ToString("yyyy-MM-dd"),
                Kpis = kpis,
                Depots = summaryList
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to generate washbay depots summary", details = ex.Message });
        }
    }

    /// <summary>
    /// Lists individual orders under the same date, status and depot rules as the summary, so a
    /// depot row there can be drilled into by passing its DepotCode here, though search matches
    /// different columns.
    /// </summary>
    [HttpGet("orders")]
    public async Task<IActionResult> GetDepotOrders(
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] string status = "OPEN",
        [FromQuery] int? depotCode = null,
        [FromQuery] string? search = null)
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            var today = DateTime.Today;
            // Same month-to-date default, swap and end-of-day bound as the summary, so both
            // endpoints given the same query values use the same date window.
            var start = (startDate ?? new DateTime(today.Year, today.Month, 1)).Date;
            var end = (endDate ?? today).Date;

            if (end < start)
            {
                (start, end) = (end, start);
            }

            var endDateTime = end.Date.AddDays(1).AddSeconds(-1);
            bool isCanceled = status.Trim().ToUpperInvariant() == "CANCELED";

            var whereConditions = new List<string>();
            var parameters = new DynamicParameters();
            parameters.Add("StartDate", start);
            parameters.Add("EndDate", endDateTime);

            if (isCanceled)
            {
                whereConditions.Add("w.CANCELORDER = 'Y'");
                whereConditions.Add("COALESCE(w.ORDERDATE, DATE(w.CANCELDATETIME), DATE(w.CAPTUREDATETIME)) >= @StartDate");
                whereConditions.Add("COALESCE(w.ORDERDATE, DATE(w.CANCELDATETIME), DATE(w.CAPTUREDATETIME)) <= @EndDate");
            }
            else
            {
                whereConditions.Add("(w.CINVOICED = 'N' OR w.CINVOICED IS NULL OR w.CINVOICED = '')");
                whereConditions.Add("COALESCE(w.CANCELORDER, 'N') != 'Y'");
                whereConditions.Add("COALESCE(w.ORDERDATE, DATE(w.CAPTUREDATETIME)) >= @StartDate");
                whereConditions.Add("COALESCE(w.ORDERDATE, DATE(w.CAPTUREDATETIME)) <= @EndDate");
            }

            if (depotCode.HasValue)
            {
                if (depotCode.Value == 0)
                {
                    // Depot code 0 again means null or 0, the set reported under the summary's
                    // unassigned row.
                    whereConditions.Add("(w.DEPOTCODE IS NULL OR w.DEPOTCODE = 0)");
                }
                else
                {
                    whereConditions.Add("w.DEPOTCODE = @DepotCode");
                    parameters.Add("DepotCode", depotCode.Value);
                }
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                var searchVal = "%" + search.Trim() + "%";
                // Searches order number as text, horse registration, fleet number, docket, driver,
                // customer name and sub-code; the sg alias comes from the subgeneralinfo join in
                // the query below.
                whereConditions.Add(" (\n                        CAST(w.ORDERNO AS CHAR) LIKE @Search \n                        OR w.HORSEREGNO LIKE @Search \n                        OR w.FLEETNO LIKE @Search \n                        OR w.DOCKET LIKE @Search \n                        OR w.DRIVER LIKE @Search\n                        OR sg.CRNAME LIKE @Search\n                        OR w.SUBCODE LIKE @Search\n                    ) ");
                parameters.Add("Search", searchVal);
            }

            var whereClause = whereConditions.Count > 0 ? "WHERE " + string.Join(" AND ", whereConditions) : "";

            // CustomerName falls back from subgeneralinfo name to client name to the raw sub-code,
            // and SupplierName from subgeneralinfo name to the supplier code; Services is a
            // correlated subquery joining that order's wash type names with ", ", null when it has
            // none. CostPrice and TotalCost both come from ORDERCOSTPRICE. Only the 2000 highest
            // order numbers are returned.
            var sql = @"
                    SELECT 
                        w.ORDERNO as OrderNo,
                        w.ORDERDATE as OrderDate,
                        w.TIMEIN as OrderTime,
                        COALESCE(w.DOCKET, '') as DocketNo,
                        COALESCE(w.DEPOTCODE, 0) as DepotCode,
                        COALESCE(NULLIF(TRIM(d.DEPOTNAME), ''), 'Unassigned / Voided') as DepotName,
                        COALESCE(w.HORSEREGNO, '') as HorseRegNo,
                        COALESCE(w.FLEETNO, '') as FleetNo,
                        COALESCE(w.DRIVER, '') as Driver,
                        COALESCE(w.SUBCODE, '') as SubCode,
                        COALESCE(sg.CRNAME, cl.DEB_NAME, w.SUBCODE, '') as CustomerName,
                        COALESCE(w.SUPPLIERCODE, '') as SupplierCode,
                        COALESCE(sp.CRNAME, w.SUPPLIERCODE, '') as SupplierName,
                        COALESCE(w.ORDERCOSTPRICE, 0) as CostPrice,
                        COALESCE(w.DEPOTPRICE, 0) as SellingPrice,
                        COALESCE(w.ORDERCOSTPRICE, 0) as TotalCost,
                        COALESCE(w.AMOUNT, 0) as TotalRevenue,
                        COALESCE(w.CINVOICED, 'N') as Invoiced,
                        COALESCE(w.CINVNO, '') as CInvNo,
                        COALESCE(w.SINVNO, '') as SInvNo,
                        COALESCE(w.CANCELORDER, 'N') as IsCanceled,
                        w.CANCELDATETIME as CancelDateTime,
                        COALESCE(w.CANCELBY, '') as CancelBy,
                        COALESCE(w.CAPTUREBY, '') as CaptureBy,
                        w.CAPTUREDATETIME as CaptureDateTime,
                        (
                            SELECT GROUP_CONCAT(wt.NAME SEPARATOR ', ')
                            FROM washordertypes ot
                            LEFT JOIN washtypes wt ON ot.WASHTYPE = wt.NO
                            WHERE ot.ORDERNO = w.ORDERNO
                        ) as Services
                    FROM washbaytrans w
                    LEFT JOIN washbay_depots d ON w.DEPOTCODE = d.DEPOTCODE
                    LEFT JOIN subgeneralinfo sg ON w.SUBCODE = sg.CRNUMBER
                    LEFT JOIN clients cl ON w.SUBCODE = cl.DEB_CODE
                    LEFT JOIN subgeneralinfo sp ON w.SUPPLIERCODE = sp.CRNUMBER
                    " + whereClause + @"
                    ORDER BY w.ORDERNO DESC
                    LIMIT 2000";

            var rawData = await conn.QueryAsync<dynamic>(sql, parameters);
            var list = rawData.ToList();

            var details = new List<WashbayOrderDetailDto>();
            foreach (var row in list)
            {
                decimal cost = Convert.ToDecimal(row.TotalCost ?? 0m);
                decimal revenue = Convert.ToDecimal(row.TotalRevenue ?? 0m);
                decimal profit = revenue - cost;

                // The cancel timestamp is split into a date and a time of day, so a value at
                // 14:05:30 gives that day at midnight plus 14:05:30; a null timestamp leaves both
                // null.
                DateTime? dt = AsNullableDateTime(row.CancelDateTime);

                // Each nullable column gets a default here ("" for text, 0 for numbers, "N" for
                // flags), so the DTO text fields are never null even if a row value is.
                details.Add(new WashbayOrderDetailDto
                {
                    OrderNo = Convert.ToInt32(row.OrderNo ?? 0),
                    OrderDate = AsNullableDateTime(row.OrderDate),
                    OrderTime = AsNullableTimeSpan(row.OrderTime),
                    DocketNo = Convert.ToString(row.DocketNo ?? ""),
                    DepotCode = Convert.ToInt32(row.DepotCode ?? 0),
                    DepotName = Convert.ToString(row.DepotName ?? ""),
                    HorseRegNo = Convert.ToString(row.HorseRegNo ?? ""),
                    FleetNo = Convert.ToString(row.FleetNo ?? ""),
                    Driver = Convert.ToString(row.Driver ?? ""),
                    SubCode = Convert.ToString(row.SubCode ?? ""),
                    CustomerName = Convert.ToString(row.CustomerName ?? ""),
                    SupplierCode = Convert.ToString(row.SupplierCode ?? ""),
                    SupplierName = Convert.ToString(row.SupplierName ?? ""),
                    Services = Convert.ToString(row.Services ?? ""),
                    CostPrice = Convert.ToDecimal(row.CostPrice ?? 0m),
                    SellingPrice = Convert.ToDecimal(row.SellingPrice ?? 0m),
                    TotalCost = cost,
                    TotalRevenue = revenue,
                    GrossProfit = profit,
                    Invoiced = Convert.ToString(row.Invoiced ?? "N"),
                    CInvNo = Convert.ToString(row.CInvNo ?? ""),
                    SInvNo = Convert.ToString(row.SInvNo ?? ""),
                    IsCanceled = Convert.ToString(row.IsCanceled ?? "N"),
                    CancelDate = dt?.Date,
                    CancelTime = dt?.TimeOfDay,
                    CancelBy = Convert.ToString(row.CancelBy ?? ""),
                    CaptureBy = Convert.ToString(row.CaptureBy ?? ""),
                    CaptureDateTime = AsNullableDateTime(row.CaptureDateTime)
                });
            }

            // These totals cover only the rows returned, so when more than 2000 orders match they
            // reflect just the 2000 highest order numbers, not every match.
            var totalOrdersCount = details.Count;
            var totalOrdersCost = details.Sum(x => x.TotalCost);
            var totalOrdersRevenue = details.Sum(x => x.TotalRevenue);
            var totalOrdersProfit = totalOrdersRevenue - totalOrdersCost;

            // DepotCode echoes the requested filter and is null when no depot was given.
            return Ok(new
            {
                Status = isCanceled ? "CANCELED" : "OPEN",
                DepotCode = depotCode,
                OrdersCount = totalOrdersCount,
                TotalCost = totalOrdersCost,
                TotalRevenue = totalOrdersRevenue,
                GrossProfit = totalOrdersProfit,
                Orders = details
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to load washbay depot orders drilldown", details = ex.Message });
        }
    }

    /// <summary>
    /// One summary row per depot group; GrossProfit, MarginPercent and both averages are derived in
    /// C# from the summed cost, revenue and count.
    /// </summary>
    public class WashbayDepotSummaryDto
    {
        public int DepotCode { get; set; }
        public string DepotName { get; set; } = string.Empty;
        public int OrderCount { get; set; }
        public decimal TotalCost { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal MarginPercent { get; set; }
        public decimal AvgCostPerOrder { get; set; }
        public decimal AvgPricePerOrder { get; set; }
    }

    /// <summary>
    /// Report-wide figures built from the depot summary rows, with margin and averages recomputed
    /// from the summed totals.
    /// </summary>
    public class WashbayOrdersKpisDto
    {
        public int TotalOrders { get; set; }
        public decimal TotalCost { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal MarginPercent { get; set; }
        public int ActiveDepotsCount { get; set; }
        public decimal AvgPricePerOrder { get; set; }
        public decimal AvgCostPerOrder { get; set; }
    }

    /// <summary>
    /// One order row in the drilldown; Invoiced and IsCanceled carry the raw flag text ('N' when
    /// the column is null), and CancelDate and CancelTime are the two halves of one cancel
    /// timestamp.
    /// </summary>
    public class WashbayOrderDetailDto
    {
        public int OrderNo { get; set; }
        public DateTime? OrderDate { get; set; }
        public TimeSpan? OrderTime { get; set; }
        public string DocketNo { get; set; } = string.Empty;
        public int DepotCode { get; set; }
        public string DepotName { get; set; } = string.Empty;
        public string HorseRegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string Driver { get; set; } = string.Empty;
        public string SubCode { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string SupplierCode { get; set; } = string.Empty;
        public string SupplierName { get; set; } = string.Empty;
        public string Services { get; set; } = string.Empty;
        public decimal CostPrice { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal TotalCost { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal GrossProfit { get; set; }
        public string Invoiced { get; set; } = string.Empty;
        public string CInvNo { get; set; } = string.Empty;
        public string SInvNo { get; set; } = string.Empty;
        public string IsCanceled { get; set; } = string.Empty;
        public DateTime? CancelDate { get; set; }
        public TimeSpan? CancelTime { get; set; }
        public string CancelBy { get; set; } = string.Empty;
        public string CaptureBy { get; set; } = string.Empty;
        public DateTime? CaptureDateTime { get; set; }
    }
}
