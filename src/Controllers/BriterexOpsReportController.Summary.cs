/*
 * Builds a per-vehicle revenue and distance report for a date range. Loads are filtered and
 * grouped in one SQL query, then each grouped row is classified into a category and operation by
 * ClassifyOperation. The rows are then regrouped in memory, totalled for the "IDWALA" and "OTHER"
 * categories, and reshaped into an operation summary, a customer split and a vehicle-by-operation
 * cross tab. The WHERE clause list and the DynamicParameters object are built side by side, so any
 * clause that names a parameter needs a matching p.Add before the query runs.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class BriterexOpsReportController : ControllerBase
    {
        /// <summary>
        /// GET /api/briterex-ops-report/summary
        /// Query params: startDate, endDate, fleetScope (own|subs|all), vehicle?, customer?, operation?
        /// </summary>
        [HttpGet("summary")]
        public async Task<IActionResult> GetSummary([FromQuery] OpsReportFilterRequest req)
        {
            // Both bounds are used inclusively in the SQL below, through >= and <= on LOADEDDATE.
            var (startDate, endDate) = this.ResolveDateRange(req);
            using (var connection = _dbConnectionFactory.CreateConnection())
            {
                // The connection belongs to the using block and is disposed when the method
                // returns, including on an early exception from the query.
                connection.Open();

                // ── Base WHERE clause builder ────────────────────────────
                var whereClauses = new List<string>
                {
                    "l.CANCEL != 'Y'",
                    "l.LOADEDDATE >= @StartDate",
                    "l.LOADEDDATE <= @EndDate"
                };

                // User input is passed only through these named parameters; the clause strings
                // joined into the SQL are fixed literals.
                var p = new DynamicParameters();
                p.Add("StartDate", startDate);
                p.Add("EndDate",   endDate);

                // ── Fleet scope filter ───────────────────────────────────
                if (req.FleetScope == "own")
                {
                    // FleetScope is compared exactly and case-sensitively, so "own", "subs" and
                    // any other value, including null or "OWN", fall through to the unfiltered
                    // "all" behaviour. Here a load counts as own if its SUBCODE is '999999' or its
                    // registration belongs to a truck whose CRNUMBER is '999999'.
                    whereClauses.Add(
                        "(l.SUBCODE = '999999' OR l.REGNO IN " +
                        "(SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999'))");
                }
                else if (req.FleetScope == "subs")
                {
                    // SQL AND binds tighter than OR, so this reads as (SUBCODE set and not
                    // '999999') OR (REGNO on a truck with a non-empty CRNUMBER other than
                    // '999999'). The outer parentheses keep that OR from escaping the AND-joined
                    // clause list.
                    whereClauses.Add(
                        "(l.SUBCODE != '999999' AND l.SUBCODE IS NOT NULL AND l.SUBCODE <> '' OR " +
                        "l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER != '999999' AND CRNUMBER IS NOT NULL AND CRNUMBER <> ''))");
                }
                // "all" → no extra subcode filter

                // ── Optional filters ─────────────────────────────────────
                if (!string.IsNullOrWhiteSpace(req.Vehicle))
                {
                    // A vehicle matches by load registration, by load fleet number, or by the
                    // fleet number recorded on its truck.
                    whereClauses.Add("(l.REGNO = @Vehicle OR l.fleetno = @Vehicle OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE FLEETNO = @Vehicle))");
                    // The blank check runs on the raw value, but the trimmed value is what gets
                    // bound.
                    p.Add("Vehicle", req.Vehicle.Trim());
                }
                if (!string.IsNullOrWhiteSpace(req.Customer))
                {
                    // Customer text matches an exact DEBCODE or any client whose name contains it;
                    // % or _ typed by the user act as LIKE wildcards.
                    whereClauses.Add("(l.DEBCODE = @Customer OR l.DEBCODE IN (SELECT DEB_CODE FROM clients WHERE DEB_NAME LIKE CONCAT('%', @Customer, '%')))");
                    p.Add("Customer", req.Customer.Trim());
                }

                // ── Main query ───────────────────────────────────────────
                var sql = $@"
                SELECT 
                    COALESCE(NULLIF(l.fleetno, ''), t.FLEETNO, l.REGNO) AS Vehicle,
                    l.REGNO AS RegNo,
                    vg.DESCRIPTION AS VehGroupDesc,
                    st.DESCRIPTION AS SiteDesc,
                    cl.DEB_NAME AS DebName,
                    l.DEBCODE AS DebCode,
                    l.SITES AS Sites,
                    SUM(COALESCE(l.CINVSUBT, 0)) AS Revenue,
                    SUM(CASE 
                        WHEN l.KILOOFFLOAD > l.KILOREADING AND l.KILOREADING > 0 AND (l.KILOOFFLOAD - l.KILOREADING) < 50000 THEN (l.KILOOFFLOAD - l.KILOREADING)
                        WHEN COALESCE(l.TOTALKILO, 0) > 0 THEN l.TOTALKILO
                        WHEN COALESCE(l.kmstotal, 0) > 0 THEN l.kmstotal
                        WHEN COALESCE(l.kms, 0) > 0 THEN l.kms
                        ELSE 0 
                    END) AS ActualKm,
                    SUM(CASE 
                        WHEN COALESCE(l.TOTALKILO, 0) > 0 THEN l.TOTALKILO
                        WHEN COALESCE(l.kmstotal, 0) > 0 THEN l.kmstotal
                        WHEN COALESCE(l.kms, 0) > 0 THEN l.kms
                        ELSE 0 
                    END) AS ControlKm,
                    SUM(COALESCE(l.tollfees, 0)) AS TollFees,
                    SUM(COALESCE(l.CINVTONS, 0)) AS TotalTons,
                    COUNT(l.LOADCONNO) AS LoadCount
                FROM loadcons l
                LEFT JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
                LEFT JOIN clients cl ON l.DEBCODE = cl.DEB_CODE
                LEFT JOIN vehgroups vg ON COALESCE(NULLIF(l.VEHGROUP, 0), t.VEHGROUP, 0) = vg.CODE
                LEFT JOIN sites st ON COALESCE(NULLIF(l.SITES, 0), t.SITECODE, 0) = st.CODE
                WHERE {string.Join(" AND ", whereClauses)}
                GROUP BY 
                    COALESCE(NULLIF(l.fleetno, ''), t.FLEETNO, l.REGNO),
                    l.REGNO,
                    vg.DESCRIPTION,
                    st.DESCRIPTION,
                    cl.DEB_NAME,
                    l.DEBCODE,
                    l.SITES";

                // Rows are grouped per vehicle label, registration, group, site, customer and site
                // code, so one vehicle can yield several rows. The vehicle label is the load's
                // fleet number if non-empty, else the truck's, else the registration. ActualKm
                // prefers the odometer difference: reading 1000 and offload 1350 give 350. It
                // falls back to TOTALKILO, then kmstotal, then kms when the reading is 0, the
                // offload is not higher, or the gap is 50000 or more. ControlKm uses only that
                // fallback chain.
                var rawData = (await connection.QueryAsync<dynamic>(sql, p)!).ToList();

                // ── Classify each row ────────────────────────────────────
                var summaryList = new List<VehicleOpsRowDto>();

                // Left joins can return nulls for group, site and customer, so each is turned into
                // "" before classification.
                foreach (var row in rawData)
                {
                    string vehGroup = row.VehGroupDesc?.ToString() ?? "";
                    string siteDesc = row.SiteDesc?.ToString()     ?? "";
                    string debName  = row.DebName?.ToString()      ?? "";
                    string debCode  = row.DebCode?.ToString()      ?? "";
                    string sites    = row.Sites?.ToString()        ?? "";

                    // The returned category decides which total a row reaches; only "IDWALA" and
                    // "OTHER" are totalled below.
                    var (category, operation) = ClassifyOperation(vehGroup, debName, debCode, sites, siteDesc);

                    // Apply operation filter if requested
                    if (!string.IsNullOrWhiteSpace(req.Operation) &&
                        !string.Equals(operation, req.Operation, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Operation is only known after classification, so its filter runs here in
                    // memory rather than in SQL. With an operation set, every total and revenue
                    // share below covers that operation alone. Null sums become 0.
                    summaryList.Add(new VehicleOpsRowDto
                    {
                        Vehicle   = row.Vehicle?.ToString() ?? "Unknown",
                        RegNo     = row.RegNo?.ToString()   ?? "",
                        Operation = operation,
                        Category  = category,
                        Revenue   = Convert.ToDecimal(row.Revenue   ?? 0),
                        ActualKm  = Convert.ToDecimal(row.ActualKm  ?? 0),
                        ControlKm = Convert.ToDecimal(row.ControlKm ?? 0),
                        TollFees  = Convert.ToDecimal(row.TollFees  ?? 0),
                        TotalTons = Convert.ToDecimal(row.TotalTons ?? 0),
                        LoadCount = Convert.ToInt32(row.LoadCount   ?? 0)
                    });
                }

                // ── Aggregate per vehicle per operation ──────────────────
                // Merges lines of one vehicle whose group, site or customer map to the same operation
                var vehicleOpsRows = summaryList
                    .GroupBy(x => new { x.Vehicle, x.Operation, x.Category })
                    .Select(g => new VehicleOpsRowDto
                    {
                        Vehicle   = g.Key.Vehicle,
                        RegNo     = g.First().RegNo,
                        Operation = g.Key.Operation,
                        Category  = g.Key.Category,
                        Revenue   = g.Sum(x => x.Revenue),
                        ActualKm  = g.Sum(x => x.ActualKm),
                        ControlKm = g.Sum(x => x.ControlKm),
                        TollFees  = g.Sum(x => x.TollFees),
                        TotalTons = g.Sum(x => x.TotalTons),
                        LoadCount = g.Sum(x => x.LoadCount)
                    })
                    .OrderBy(x => x.Category == "IDWALA" ? 0 : 1)
                    .ThenBy(x => x.Operation)
                    .ThenBy(x => x.Vehicle)
                    .ToList();

                // ── Category totals ──────────────────────────────────────
                var jaldazoRows = vehicleOpsRows.Where(x => x.Category == "IDWALA").ToList();
                // Rows are totalled only if their category is exactly "IDWALA" or "OTHER"; any
                // other category value from the classifier would appear in the cross tab and
                // operation summary but in neither total.
                var otherRows  = vehicleOpsRows.Where(x => x.Category == "OTHER").ToList();

                // vehicleOpsRows is ordered with "IDWALA" first, then by operation and vehicle,
                // and jaldazoRows keeps that order. Each merged row takes RegNo from the first
                // source row, so a label covering several registrations shows only one.
                var jaldazoTotals = new VehicleOpsRowDto
                {
                    Vehicle   = "TOTAL JALDAZO", Operation = "JALDAZO OPERATIONS", Category = "IDWALA",
                    Revenue   = jaldazoRows.Sum(x => x.Revenue),  ActualKm  = jaldazoRows.Sum(x => x.ActualKm),
                    ControlKm = jaldazoRows.Sum(x => x.ControlKm), TollFees  = jaldazoRows.Sum(x => x.TollFees),
                    TotalTons = jaldazoRows.Sum(x => x.TotalTons), LoadCount = jaldazoRows.Sum(x => x.LoadCount)
                };

                // Sums only the rows whose category is exactly "OTHER".
                var otherTotals = new VehicleOpsRowDto
                {
                    Vehicle   = "TOTAL OTHER", Operation = "OTHER CONTRACTS", Category = "OTHER",
                    Revenue   = otherRows.Sum(x => x.Revenue),   ActualKm  = otherRows.Sum(x => x.ActualKm),
                    ControlKm = otherRows.Sum(x => x.ControlKm), TollFees  = otherRows.Sum(x => x.TollFees),
                    TotalTons = otherRows.Sum(x => x.TotalTons), LoadCount = otherRows.Sum(x => x.LoadCount)
                };

                // The grand total adds the two category totals rather than summing every row.
                var grandTotals = new VehicleOpsRowDto
                {
                    Vehicle   = "GRAND TOTAL", Operation = "ALL OPERATIONS", Category = "ALL",
                    Revenue   = jaldazoTotals.Revenue  + otherTotals.Revenue,   ActualKm  = jaldazoTotals.ActualKm  + otherTotals.ActualKm,
                    ControlKm = jaldazoTotals.ControlKm + otherTotals.ControlKm, TollFees  = jaldazoTotals.TollFees  + otherTotals.TollFees,
                    TotalTons = jaldazoTotals.TotalTons + otherTotals.TotalTons, LoadCount = jaldazoTotals.LoadCount + otherTotals.LoadCount
                };

                // ── Operation summary table ──────────────────────────────
                var totalRevenue = grandTotals.Revenue > 0 ? grandTotals.Revenue : 1;
                // totalRevenue falls back to 1 when the grand revenue is zero or negative, which
                // avoids dividing by zero: with all revenue at 0, every share comes out 0.
                var operationSummary = vehicleOpsRows
                    .GroupBy(x => new { x.Category, x.Operation })
                    .Select(g =>
                    {
                        var rev = g.Sum(x => x.Revenue);
                        var km  = g.Sum(x => x.ActualKm);
                        var ckm = g.Sum(x => x.ControlKm);
                        // A share is the operation's revenue over the grand total, rounded to two
                        // places: 2500 of 10000 gives 25.00. The list is sorted by revenue,
                        // highest first.
                        return new OperationSummaryDto
                        {
                            Category    = g.Key.Category,
                            Operation   = g.Key.Operation,
                            Revenue     = rev,
                            ActualKm    = km,
                            ControlKm   = ckm,
                            RevenueShare = Math.Round(rev / totalRevenue * 100, 2),
                            TotalTons   = g.Sum(x => x.TotalTons),
                            LoadCount   = g.Sum(x => x.LoadCount)
                        };
                    })
                    .OrderByDescending(x => x.Revenue)
                    .ToList();

                // ── Customer split ───────────────────────────────────────
                var customerSplit = new List<CustomerSplitDto>
                {
                    new CustomerSplitDto { CustomerGroup = "Jaldazo Operations", Revenue = jaldazoTotals.Revenue, ActualKm = jaldazoTotals.ActualKm, ControlKm = jaldazoTotals.ControlKm, RevenueShare = Math.Round(jaldazoTotals.Revenue / totalRevenue * 100, 2) },
                    new CustomerSplitDto { CustomerGroup = "Other Contracts",    Revenue = otherTotals.Revenue,  ActualKm = otherTotals.ActualKm,  ControlKm = otherTotals.ControlKm,  RevenueShare = Math.Round(otherTotals.Revenue  / totalRevenue * 100, 2) },
                    new CustomerSplitDto { CustomerGroup = "Total Operations",   Revenue = grandTotals.Revenue,   ActualKm = grandTotals.ActualKm,  ControlKm = grandTotals.ControlKm,  RevenueShare = 100 }
                };

                // ── Cross tab ────────────────────────────────────────────
                var distinctOps = vehicleOpsRows.Select(x => x.Operation).Distinct().OrderBy(x => x).ToList();
                // In the customer split above, the total row's share is fixed at 100 even when
                // there is no revenue. Here, cross-tab rows are the distinct vehicle labels in
                // sorted order, and columns are the sorted distinct operations.
                var vehicles    = vehicleOpsRows.Select(x => x.Vehicle).Distinct().OrderBy(x => x).ToList();

                var crossTab = vehicles.Select(v =>
                {
                    // Each row is a dictionary keyed by "vehicle", one key per operation name, and
                    // "total", so column names come from the data.
                    var row = new Dictionary<string, object> { { "vehicle", v } };
                    decimal rowTotal = 0;
                    foreach (var op in distinctOps)
                    {
                        // A vehicle with no row for an operation gets 0 in that cell.
                        var rec     = vehicleOpsRows.FirstOrDefault(x => x.Vehicle == v && x.Operation == op);
                        var revenue = rec?.Revenue ?? 0;
                        row[op]     = revenue;
                        rowTotal   += revenue;
                    }
                    // The row total is the sum of its cells: 1000 in one operation and 500 in
                    // another give 1500.
                    row["total"] = rowTotal;
                    return row;
                }).ToList();

                // year, month and monthName come from startDate only, so a range spanning months
                // is labelled by its first month, and MMMM uses the current culture.
                return Ok(new
                {
                    generated   = new { startDate = startDate.ToString("yyyy-MM-dd"), endDate = endDate.ToString("yyyy-MM-dd"), year = startDate.Year, month = startDate.Month, monthName = startDate.ToString("MMMM yyyy") },
                    jaldazoRows,
                    jaldazoTotal = jaldazoTotals,
                    otherRows,
                    otherTotal  = otherTotals,
                    grandTotal  = grandTotals,
                    operationSummary,
                    customerSplit,
                    crossTab    = new { operations = distinctOps, rows = crossTab }
                });
            }
        }
    }
}
