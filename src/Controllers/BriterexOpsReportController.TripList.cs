/*
 * Serves one page of trip records from the loadcons table for a date range, with optional filters
 * on fleet scope, vehicle, customer, free text and operation, plus totals across all matching
 * trips. The same WHERE clause and parameter set are shared by three queries: a row count, the
 * trip list and a sum of revenue, kilometres, tons and tolls. Each row is classified into an
 * operation and category by ClassifyOperation and mapped into a TripItemDto. With no operation
 * filter, paging is done in SQL and the count and totals come from the database. With an operation
 * filter, every matching row is fetched and the count, totals and page are recomputed in memory
 * from the kept trips.
 */
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.Mvc;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class BriterexOpsReportController : ControllerBase
{
    // GET api/briterex-ops-report/trips
    [HttpGet("trips")]
    public async Task<IActionResult> GetTrips([FromQuery] OpsReportFilterRequest req)
    {
        // The start and end returned here bound LOADEDDATE inclusively at both ends in the base
        // conditions below.
        var (start, end) = ResolveDateRange(req);

        using var connection = _dbConnectionFactory.CreateConnection();
        connection.Open();

        // Every condition is joined with AND into one WHERE clause shared by the count, list and
        // aggregate queries, so any column it names must come from loadcons (l) or clients (cl),
        // the two aliases all three queries join.
        var conditions = new List<string> { "l.CANCEL != 'Y'", "l.LOADEDDATE >= @StartDate", "l.LOADEDDATE <= @EndDate" };
        var parameters = new DynamicParameters();
        parameters.Add("StartDate", start);
        parameters.Add("EndDate", end);

        // A FleetScope other than "own" or "subs", including null, adds no fleet condition and
        // returns all fleets.
        if (req.FleetScope == "own")
        {
            // A trip counts as own fleet when its SUBCODE is '999999', or when its registration is
            // on a truckinfo row whose CRNUMBER is '999999'.
            conditions.Add("(l.SUBCODE = '999999' OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999'))");
        }
        else if (req.FleetScope == "subs")
        {
            conditions.Add("(l.SUBCODE != '999999' AND l.SUBCODE IS NOT NULL AND l.SUBCODE <> '' OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER != '999999' AND CRNUMBER IS NOT NULL AND CRNUMBER <> ''))");
        }

        if (!string.IsNullOrWhiteSpace(req.Vehicle))
        {
            // The vehicle value is matched exactly against the trip's registration, the trip's own
            // fleet number, or the fleet number on truckinfo, so a fleet number stored only on the
            // truck still finds the trip.
            conditions.Add("(l.REGNO = @Vehicle OR l.fleetno = @Vehicle OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE FLEETNO = @Vehicle))");
            parameters.Add("Vehicle", req.Vehicle.Trim());
        }
        if (!string.IsNullOrWhiteSpace(req.Customer))
        {
            // The customer value matches either an exact debtor code or any client whose name
            // contains it, so "ACME" finds debtor codes for every client name that includes that
            // text.
            conditions.Add("(l.DEBCODE = @Customer OR l.DEBCODE IN (SELECT DEB_CODE FROM clients WHERE DEB_NAME LIKE CONCAT('%', @Customer, '%')))");
            parameters.Add("Customer", req.Customer.Trim());
        }
        if (!string.IsNullOrWhiteSpace(req.Search))
        {
            conditions.Add(@"
                    (l.LOADCONNO LIKE CONCAT('%', @Search, '%') OR
                     l.REGNO LIKE CONCAT('%', @Search, '%') OR
                     l.fleetno LIKE CONCAT('%', @Search, '%') OR
                     l.DRIVER LIKE CONCAT('%', @Search, '%') OR
                     l.CORDERNO LIKE CONCAT('%', @Search, '%') OR
                     l.LOADWAYBILL LIKE CONCAT('%', @Search, '%') OR
                     cl.DEB_NAME LIKE CONCAT('%', @Search, '%'))");
            // The value is trimmed before binding, so leading or trailing spaces in the query
            // string do not stop partial matches.
            parameters.Add("Search", req.Search.Trim());
        }

        var whereClause = "WHERE " + string.Join(" AND ", conditions);

        // The count uses only the clients join because the search condition may reference
        // cl.DEB_NAME.
        var countSql = $@"
                SELECT COUNT(*) 
                FROM loadcons l
                LEFT JOIN clients cl ON l.DEBCODE = cl.DEB_CODE
                {whereClause}";
        var totalCount = await connection.ExecuteScalarAsync<int>(countSql, parameters);

        // Page and page size are clamped: a page of 0 becomes 1, a page size of 0 becomes 1 and
        // 1000 becomes 500; page 3 with size 50 gives offset 100.
        var page = Math.Max(1, req.Page);
        var pageSize = Math.Max(1, Math.Min(500, req.PageSize));
        var offset = (page - 1) * pageSize;

        parameters.Add("Offset", offset);
        parameters.Add("PageSize", pageSize);
        // With an operation filter the SQL returns every matching row, because the operation is
        // known only after ClassifyOperation runs, so paging must wait until filtering is done in
        // memory.
        var limitClause = string.IsNullOrWhiteSpace(req.Operation) ? "LIMIT @PageSize OFFSET @Offset" : "";

        // FleetNo falls back from an empty trip fleet number to the truck's, then to the
        // registration; vehicle group and site use the trip's value unless it is 0 or null, then
        // the truck's. ActualKm takes the odometer difference when it is positive and under 50000,
        // otherwise the first positive of TOTALKILO, kmstotal or kms; readings 1000 and 1350 give
        // 350, while 1000 and 61000 fall through to TOTALKILO.
        var listSql = $@"
                SELECT 
                    l.LOADCONNO AS LoadconNo,
                    l.LOADEDDATE AS LoadedDate,
                    l.REGNO AS RegNo,
                    COALESCE(NULLIF(l.fleetno, ''), t.FLEETNO, l.REGNO) AS FleetNo,
                    COALESCE(l.TRAILERA, '') AS TrailerA,
                    COALESCE(l.TRAILERB, '') AS TrailerB,
                    CASE WHEN COALESCE(l.COMPLETED, 'N') = 'Y' THEN 'COMPLETED' ELSE 'WORKING' END AS Status,
                    vg.DESCRIPTION AS VehGroupDesc,
                    st.DESCRIPTION AS SiteDesc,
                    l.DEBCODE AS DebCode,
                    COALESCE(cl.DEB_NAME, l.DEBCODE, '') AS CustomerName,
                    COALESCE(l.DRIVER, '') AS Driver,
                    COALESCE(l.driver2, '') AS Driver2,
                    COALESCE(l.CORDERNO, '') AS OrderNo,
                    COALESCE(l.LOADWAYBILL, l.OFFLOADWAYBILL, '') AS DelNoteNo,
                    COALESCE(lp.NAME, '') AS CollectionPoint,
                    COALESCE(dp.NAME, '') AS DeliveryPoint,
                    COALESCE(cm.NAME, '') AS Commodity,
                    COALESCE(l.KILOREADING, 0) AS StartKm,
                    COALESCE(l.KILOOFFLOAD, 0) AS EndKm,
                    CASE 
                        WHEN l.KILOOFFLOAD > l.KILOREADING AND l.KILOREADING > 0 AND (l.KILOOFFLOAD - l.KILOREADING) < 50000 THEN (l.KILOOFFLOAD - l.KILOREADING)
                        WHEN COALESCE(l.TOTALKILO, 0) > 0 THEN l.TOTALKILO
                        WHEN COALESCE(l.kmstotal, 0) > 0 THEN l.kmstotal
                        WHEN COALESCE(l.kms, 0) > 0 THEN l.kms
                        ELSE 0 
                    END AS ActualKm,
                    CASE 
                        WHEN COALESCE(l.TOTALKILO, 0) > 0 THEN l.TOTALKILO
                        WHEN COALESCE(l.kmstotal, 0) > 0 THEN l.kmstotal
                        WHEN COALESCE(l.kms, 0) > 0 THEN l.kms
                        ELSE 0 
                    END AS ControlKm,
                    COALESCE(l.CINVTONS, 0) AS ActualTons,
                    COALESCE(l.CINVRATE, 0) AS RatePerTon,
                    COALESCE(l.CINVSUBT, 0) AS Revenue,
                    COALESCE(l.tollfees, 0) AS TollFees,
                    l.SITES AS Sites
                FROM loadcons l
                LEFT JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
                LEFT JOIN clients cl ON l.DEBCODE = cl.DEB_CODE
                LEFT JOIN vehgroups vg ON COALESCE(NULLIF(l.VEHGROUP, 0), t.VEHGROUP, 0) = vg.CODE
                LEFT JOIN sites st ON COALESCE(NULLIF(l.SITES, 0), t.SITECODE, 0) = st.CODE
                LEFT JOIN commodities cm ON l.COMMODITIESNO = cm.NO
                LEFT JOIN loadinginfo lp ON l.LOADINGNO = lp.LOADINGNO
                LEFT JOIN loadinginfo dp ON l.OFFLOADINGNO = dp.LOADINGNO
                {whereClause}
                ORDER BY l.LOADEDDATE DESC, l.LOADCONNO DESC
                {limitClause}";

        var rows = await connection.QueryAsync<dynamic>(listSql, parameters);
        var rawRows = rows.ToList();

        var tripItems = new List<TripItemDto>();
        foreach (var r in rawRows)
        {
            // Null columns become empty strings here so ClassifyOperation always receives non-null
            // text.
            string vg = r.VehGroupDesc?.ToString() ?? "";
            string site = r.SiteDesc?.ToString() ?? "";
            string custName = r.CustomerName?.ToString() ?? "";
            string debCode = r.DebCode?.ToString() ?? "";
            string sites = r.Sites?.ToString() ?? "";

            // Item1 is stored as the trip's Category and Item2 as its Operation, and only Item2 is
            // compared against the requested operation.
            var classfied = ClassifyOperation(vg, custName, debCode, sites, site);
            string op = classfied.Item1;
            string opName = classfied.Item2;

            // The operation filter runs in memory over the unpaged list; count, aggregates and
            // paging are then taken from the filtered trips below.
            if (string.IsNullOrWhiteSpace(req.Operation) || string.Equals(opName, req.Operation, StringComparison.OrdinalIgnoreCase))
            {
                // Numeric columns that are null fall back to 0 before Convert.ToDecimal, and a
                // null Status falls back to "WORKING".
                tripItems.Add(new TripItemDto
                {
                    LoadconNo = Convert.ToInt32(r.LoadconNo),
                    LoadedDate = r.LoadedDate == null ? null : Convert.ToDateTime(r.LoadedDate),
                    RegNo = r.RegNo?.ToString() ?? "",
                    FleetNo = r.FleetNo?.ToString() ?? "",
                    TrailerA = r.TrailerA?.ToString() ?? "",
                    TrailerB = r.TrailerB?.ToString() ?? "",
                    Status = r.Status?.ToString() ?? "WORKING",
                    Operation = opName,
                    Category = op,
                    DebCode = debCode,
                    CustomerName = custName,
                    Driver = r.Driver?.ToString() ?? "",
                    Driver2 = r.Driver2?.ToString() ?? "",
                    OrderNo = r.OrderNo?.ToString() ?? "",
                    DelNoteNo = r.DelNoteNo?.ToString() ?? "",
                    CollectionPoint = r.CollectionPoint?.ToString() ?? "",
                    DeliveryPoint = r.DeliveryPoint?.ToString() ?? "",
                    Commodity = r.Commodity?.ToString() ?? "",
                    StartKm = Convert.ToDecimal(r.StartKm ?? 0),
                    EndKm = Convert.ToDecimal(r.EndKm ?? 0),
                    ActualKm = Convert.ToDecimal(r.ActualKm ?? 0),
                    ControlKm = Convert.ToDecimal(r.ControlKm ?? 0),
                    ActualTons = Convert.ToDecimal(r.ActualTons ?? 0),
                    RatePerTon = Convert.ToDecimal(r.RatePerTon ?? 0),
                    Revenue = Convert.ToDecimal(r.Revenue ?? 0),
                    TollFees = Convert.ToDecimal(r.TollFees ?? 0)
                });
            }
        }

        // Aggregates query for overall KPIs
        var aggSql = $@"
                SELECT 
                    SUM(COALESCE(l.CINVSUBT, 0)) AS TotalRevenue,
                    SUM(CASE 
                        WHEN l.KILOOFFLOAD > l.KILOREADING AND l.KILOREADING > 0 AND (l.KILOOFFLOAD - l.KILOREADING) < 50000 THEN (l.KILOOFFLOAD - l.KILOREADING)
                        WHEN COALESCE(l.TOTALKILO, 0) > 0 THEN l.TOTALKILO
                        WHEN COALESCE(l.kmstotal, 0) > 0 THEN l.kmstotal
                        WHEN COALESCE(l.kms, 0) > 0 THEN l.kms
                        ELSE 0 
                    END) AS TotalActualKm,
                    SUM(CASE 
                        WHEN COALESCE(l.TOTALKILO, 0) > 0 THEN l.TOTALKILO
                        WHEN COALESCE(l.kmstotal, 0) > 0 THEN l.kmstotal
                        WHEN COALESCE(l.kms, 0) > 0 THEN l.kms
                        ELSE 0 
                    END) AS TotalControlKm,
                    SUM(COALESCE(l.CINVTONS, 0)) AS TotalTons,
                    SUM(COALESCE(l.tollfees, 0)) AS TotalTolls
                FROM loadcons l
                LEFT JOIN clients cl ON l.DEBCODE = cl.DEB_CODE
                {whereClause}";

        // QueryFirstOrDefaultAsync may return null, which the response treats as all-zero totals
        // through the null-conditional reads.
        var agg = await connection.QueryFirstOrDefaultAsync<dynamic>(aggSql, parameters);

        // The SQL count and totals ignore the operation filter, so here they are replaced by
        // values computed from the kept trips, and the page is then cut with the same offset and
        // size the SQL would have used.
        if (!string.IsNullOrWhiteSpace(req.Operation))
        {
            totalCount = tripItems.Count;
            agg = new
            {
                TotalRevenue = tripItems.Sum(t => t.Revenue),
                TotalActualKm = tripItems.Sum(t => t.ActualKm),
                TotalControlKm = tripItems.Sum(t => t.ControlKm),
                TotalTons = tripItems.Sum(t => t.ActualTons),
                TotalTolls = tripItems.Sum(t => t.TollFees)
            };
            tripItems = tripItems.Skip(offset).Take(pageSize).ToList();
        }

        // TotalPages rounds up, so 101 trips at 50 per page gives 3 pages, and no matches gives 0
        // pages.
        return Ok(new
        {
            Data = tripItems,
            TotalCount = totalCount,
            Page = page,
            PageSize = pageSize,
            TotalPages = (int)Math.Ceiling((double)totalCount / pageSize),
            Aggregates = new
            {
                TotalRevenue = Convert.ToDecimal(agg?.TotalRevenue ?? 0),
                TotalActualKm = Convert.ToDecimal(agg?.TotalActualKm ?? 0),
                TotalControlKm = Convert.ToDecimal(agg?.TotalControlKm ?? 0),
                TotalTons = Convert.ToDecimal(agg?.TotalTons ?? 0),
                TotalTollFees = Convert.ToDecimal(agg?.TotalTolls ?? 0)
            }
        });
    }
}
