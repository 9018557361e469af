/*
 * Serves three read-only portal endpoints that return a subcontractor's load, diesel and washbay
 * rows as a JSON object with a single rows array. Each action follows the same path: reject a
 * blank code, turn the optional start and end strings into an inclusive day range, open a
 * connection from _dbConnectionFactory, check IsAuthorizedForSubCodeAsync on that connection, and
 * only then run one Dapper query filtered by SUBCODE. The date range applies only when both
 * strings are present, neither is "all" and both parse; otherwise the query runs without that
 * range. The row count is capped at 1000 whatever the caller asks for.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class SubcontractorPortalController : ControllerBase
{
    /// <summary>
    /// Get loads for a subcontractor portal with date filter
    /// </summary>
    [HttpGet("portal/loads")]
    public async Task<IActionResult> GetLoads(
        [FromQuery] string subCode,
        [FromQuery] string startDate = null,
        [FromQuery] string endDate = null,
        [FromQuery] int limit = 500)
    {
        // A missing or whitespace code returns 400 before any database work, so no connection is
        // opened for it.
        if (string.IsNullOrWhiteSpace(subCode))
        {
            return BadRequest(new { message = "Subcontractor code is required." });
        }

        bool hasDateFilter = false;
        // The comparison with "all" is case-insensitive through ToLower, so "ALL" or "All" in
        // either parameter also switches the range off, and supplying only one of the two dates
        // does the same.
        if (!string.IsNullOrWhiteSpace(startDate) && !string.IsNullOrWhiteSpace(endDate) &&
            startDate.ToLower() != "all" && endDate.ToLower() != "all")
        {
            hasDateFilter = true;
        }

        // These defaults are still passed as parameters when no range applies, but the SQL then
        // has no placeholders that use them.
        DateTime parsedStart = DateTime.MinValue;
        DateTime parsedEnd = DateTime.MaxValue;

        if (hasDateFilter)
        {
            if (DateTime.TryParse(startDate, out var s))
            {
                parsedStart = s;
            }
            else
            {
                // One unparseable date drops the whole range rather than leaving a one-sided
                // bound, so a bad start with a good end returns unfiltered rows.
                hasDateFilter = false;
            }

            if (DateTime.TryParse(endDate, out var e))
            {
                // Moves the end to the last tick of its calendar day so the whole day counts; an
                // end given with a time of day, such as noon, is widened the same way.
                parsedEnd = e.Date.AddDays(1).AddTicks(-1);
            }
            else
            {
                hasDateFilter = false;
            }
        }

        // A load's date is the first non-null of its allocated, offloaded and loaded dates, the
        // same expression that drives the ORDER BY, so filtering and sorting agree on which date a
        // load has.
        string loadDateClause = hasDateFilter
            ? "AND COALESCE(ALLOCATEDDATE, OFFLOADEDDATE, LOADEDDATE) >= @StartDate AND COALESCE(ALLOCATEDDATE, OFFLOADEDDATE, LOADEDDATE) <= @EndDate"
            : "";

        // The using declaration disposes the connection when the method returns, including on the
        // early Forbid path.
        using var connection = _dbConnectionFactory.CreateConnection();
        
        // Enforce subcontractor authorization
        var authorized = await IsAuthorizedForSubCodeAsync(connection, subCode);
        // The check runs on the same connection before the data query, so an unauthorized code
        // never reaches loadcons.
        if (!authorized)
        {
            return Forbid();
        }

        // Only the fixed clause text is interpolated into the SQL; the code, dates and limit go in
        // as Dapper parameters. Tonnage takes the first non-zero, non-null value of SINVTONS,
        // OFFMASS and LOADMASS, so SINVTONS 0 with OFFMASS 34 gives 34, and all three zero or null
        // give 0.
        var sql = $@"
                SELECT 
                    LOADCONNO AS LoadconNo,
                    ALLOCATED AS Allocated,
                    LOADED AS Loaded,
                    OFFLOADED AS Offloaded,
                    RECEIVED AS Received,
                    SINVOICED AS SInvoiced,
                    ALLOCATEDDATE AS AllocatedDate,
                    LOADEDDATE AS LoadedDate,
                    OFFLOADEDDATE AS OffloadedDate,
                    RECEIVEDDATE AS ReceivedDate,
                    SINVOICEDDATE AS SInvoicedDate,
                    SINVOICENO AS SInvoiceNo,
                    REGNO AS RegNo,
                    DRIVER AS Driver,
                    COALESCE(NULLIF(SINVTONS, 0), NULLIF(OFFMASS, 0), NULLIF(LOADMASS, 0), 0) AS Tonnage,
                    COALESCE(KILOREADING, 0) AS StartKilos,
                    COALESCE(KILOOFFLOAD, 0) AS EndKilos,
                    COALESCE(TOTALKILO, 0) AS TotalKilos,
                    COALESCE(SINVRATE, 0) AS SubRate,
                    COALESCE(SINVSUBT, 0) AS SubTotal,
                    INVLOADING AS LoadingPoint,
                    INVOFFLOADING AS OffloadingPoint,
                    OFFLOADWAYBILL AS OffloadWaybill,
                    LOADWAYBILL AS LoadWaybill
                FROM loadcons
                WHERE SUBCODE = @SubCode {loadDateClause}
                ORDER BY COALESCE(ALLOCATEDDATE, OFFLOADEDDATE, LOADEDDATE) DESC, LOADCONNO DESC
                LIMIT @Limit";

        // Dates are sent as yyyy-MM-dd text, so only the calendar day of each bound reaches the
        // query. A limit of 5000 becomes 1000, while smaller values pass through unchanged.
        var loads = await connection.QueryAsync<object>(sql, new
        {
            SubCode = subCode,
            StartDate = parsedStart.ToString("yyyy-MM-dd"),
            EndDate = parsedEnd.ToString("yyyy-MM-dd"),
            Limit = Math.Min(limit, 1000)
        });

        // Each row carries the column aliases as its names, such as LoadconNo and Tonnage, wrapped
        // in a rows property.
        return Ok(new { rows = loads });
    }

    /// <summary>
    /// Get diesel transactions for a subcontractor portal with date filter
    /// </summary>
    [HttpGet("portal/diesel")]
    public async Task<IActionResult> GetDiesel(
        [FromQuery] string subCode,
        [FromQuery] string startDate = null,
        [FromQuery] string endDate = null,
        [FromQuery] int limit = 500)
    {
        if (string.IsNullOrWhiteSpace(subCode))
        {
            return BadRequest(new { message = "Subcontractor code is required." });
        }

        bool hasDateFilter = false;
        if (!string.IsNullOrWhiteSpace(startDate) && !string.IsNullOrWhiteSpace(endDate) &&
            startDate.ToLower() != "all" && endDate.ToLower() != "all")
        {
            hasDateFilter = true;
        }

        DateTime parsedStart = DateTime.MinValue;
        DateTime parsedEnd = DateTime.MaxValue;

        if (hasDateFilter)
        {
            if (DateTime.TryParse(startDate, out var s))
            {
                parsedStart = s;
            }
            else
            {
                hasDateFilter = false;
            }

            if (DateTime.TryParse(endDate, out var e))
            {
                parsedEnd = e.Date.AddDays(1).AddTicks(-1);
            }
            else
            {
                hasDateFilter = false;
            }
        }

        // Diesel rows are filtered on ORDERDATE alone, and with no range every order date for the
        // code is returned.
        string dieselDateClause = hasDateFilter
            ? "AND ORDERDATE >= @StartDate AND ORDERDATE <= @EndDate"
            : "";

        using var connection = _dbConnectionFactory.CreateConnection();

        // Enforce subcontractor authorization
        var authorized = await IsAuthorizedForSubCodeAsync(connection, subCode);
        if (!authorized)
        {
            return Forbid();
        }

        // Invoiced orders (INVOICED = 'Y') report invoice liters, price and amount, each falling
        // back to the order or depot figure when null; any other flag uses only the order and
        // depot figures, defaulting to 0. Orders on the same date are ordered by ORDERTIME, newest
        // first.
        var sql = $@"
                SELECT 
                    ODERNO AS OrderNo,
                    ORDERDATE AS OrderDate,
                    ORDERTIME AS OrderTime,
                    HORSEREGNO AS HorseRegNo,
                    FLEETNO AS FleetNo,
                    DEPOTCODE AS DepotCode,
                    COALESCE(MERCHANTNAME, DEPOTCODE) AS DepotName,
                    ODOREADING AS OdometerReading,
                    CASE WHEN INVOICED = 'Y' THEN COALESCE(INVOICELITERS, ORDERLITER, 0) ELSE COALESCE(ORDERLITER, 0) END AS Liters,
                    CASE WHEN INVOICED = 'Y' THEN COALESCE(INVOICEPRICE, DEPOTPRICE, 0) ELSE COALESCE(DEPOTPRICE, 0) END AS PricePerLiter,
                    CASE WHEN INVOICED = 'Y' THEN COALESCE(INVOICEAMOUNT, ORDERAMOUNT, 0) ELSE COALESCE(ORDERAMOUNT, 0) END AS TotalAmount,
                    INVOICED AS Invoiced
                FROM dieseltrans
                WHERE SUBCODE = @SubCode {dieselDateClause}
                ORDER BY ORDERDATE DESC, ORDERTIME DESC
                LIMIT @Limit";

        // Uses the same parameter shape and 1000-row cap as the loads query.
        var diesel = await connection.QueryAsync<object>(sql, new
        {
            SubCode = subCode,
            StartDate = parsedStart.ToString("yyyy-MM-dd"),
            EndDate = parsedEnd.ToString("yyyy-MM-dd"),
            Limit = Math.Min(limit, 1000)
        });

        return Ok(new { rows = diesel });
    }

    /// <summary>
    /// Get washbay/truckwash records for a subcontractor portal with date filter
    /// </summary>
    [HttpGet("portal/washbay")]
    public async Task<IActionResult> GetWashbay(
        [FromQuery] string subCode,
        [FromQuery] string startDate = null,
        [FromQuery] string endDate = null,
        [FromQuery] int limit = 500)
    {
        if (string.IsNullOrWhiteSpace(subCode))
        {
            return BadRequest(new { message = "Subcontractor code is required." });
        }

        bool hasDateFilter = false;
        if (!string.IsNullOrWhiteSpace(startDate) && !string.IsNullOrWhiteSpace(endDate) &&
            startDate.ToLower() != "all" && endDate.ToLower() != "all")
        {
            hasDateFilter = true;
        }

        DateTime parsedStart = DateTime.MinValue;
        DateTime parsedEnd = DateTime.MaxValue;

        // Unlike the other two endpoints, the branch without a range here still bounds ORDERDATE,
        // so switching the range off returns nothing dated after tomorrow.
        if (hasDateFilter)
        {
            if (DateTime.TryParse(startDate, out var s))
            {
                parsedStart = s;
            }
            else
            {
                hasDateFilter = false;
            }

            if (DateTime.TryParse(endDate, out var e))
            {
                parsedEnd = e.Date.AddDays(1).AddTicks(-1);
            }
            else
            {
                hasDateFilter = false;
            }
        }

        // Future-date cap only in the default branch
        string washbayDateClause = hasDateFilter
            ? "AND ORDERDATE >= @StartDate AND ORDERDATE <= @EndDate"
            : "AND ORDERDATE <= CURDATE() + INTERVAL 1 DAY";

        using var connection = _dbConnectionFactory.CreateConnection();

        // Enforce subcontractor authorization
        var authorized = await IsAuthorizedForSubCodeAsync(connection, subCode);
        if (!authorized)
        {
            return Forbid();
        }

        // The LEFT JOINs keep orders with no matching depot or wash type, which then show the
        // depot code and 'Wash / Truckstop'. An order linked to several washordertypes rows
        // appears once per row, and LIMIT counts those joined rows rather than distinct orders.
        // Amount prefers AMOUNT over CINVEXCL.
        var sql = $@"
                SELECT 
                    w.ORDERNO AS OrderNo,
                    w.ORDERDATE AS OrderDate,
                    w.HORSEREGNO AS HorseRegNo,
                    w.FLEETNO AS FleetNo,
                    w.DEPOTCODE AS DepotCode,
                    COALESCE(d.DEPOTNAME, w.DEPOTCODE) AS DepotName,
                    COALESCE(wt.NAME, 'Wash / Truckstop') AS WashType,
                    COALESCE(w.AMOUNT, w.CINVEXCL, 0) AS Amount,
                    COALESCE(w.CINVINCL, 0) AS AmountIncl,
                    w.CINVOICED AS Invoiced,
                    w.CANCELORDER AS Cancelled,
                    w.DOCKET AS Docket
                FROM washbaytrans w
                LEFT JOIN washbay_depots d ON d.DEPOTCODE = w.DEPOTCODE
                LEFT JOIN washordertypes wot ON wot.ORDERNO = w.ORDERNO
                LEFT JOIN washtypes wt ON wt.NO = wot.WASHTYPE
                WHERE w.SUBCODE = @SubCode {washbayDateClause}
                ORDER BY w.ORDERDATE DESC, w.ORDERNO DESC
                LIMIT @Limit";

        var washbay = await connection.QueryAsync<object>(sql, new
        {
            SubCode = subCode,
            StartDate = parsedStart.ToString("yyyy-MM-dd"),
            EndDate = parsedEnd.ToString("yyyy-MM-dd"),
            Limit = Math.Min(limit, 1000)
        });

        // Cancelled orders are returned with their Cancelled flag set rather than filtered out.
        return Ok(new { rows = washbay });
    }
}
