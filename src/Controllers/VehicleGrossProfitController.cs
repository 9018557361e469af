/*
 * Builds a monthly gross-profit report for in-house trucks and serves the lookup and month-picker
 * lists for it. GetReport loads the non-suspended trucks and trailers whose company field is
 * 999999 or blank, then loads that month's loads, diesel orders and job cards. It folds each
 * source into case-insensitive dictionaries keyed by registration and by fleet number, and matches
 * every truck against them, registration first. Finance and fixed costs from the truck and its
 * linked trailers are added, and the rows are filtered, grouped by vehicle group and totalled.
 * GetGroupVehicles reruns GetReport with a group filter and returns a single group.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Vehicle Gross Profit — Transport Revenue vs breakdown costs per vehicle.
/// </summary>
[ApiController]
[Route("api/vehiclegrossprofit")]
[Route("api/management-reports/vehicle-gross-profit")]
public class VehicleGrossProfitController : ControllerBase
{
    /// <summary>
    /// Each action asks this factory for its own connection and disposes it at the end of the
    /// action through a using declaration.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;

    public VehicleGrossProfitController(DbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// Returns the vehicle groups whose SUSPENDED flag is not 'Y', sorted by description. A null
    /// flag counts as active because COALESCE turns it into 'N'.
    /// </summary>
    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        const string sql = @"
                SELECT CODE AS Code, DESCRIPTION AS Description 
                FROM vehgroups 
                WHERE COALESCE(SUSPENDED, 'N') != 'Y' 
                ORDER BY Description ASC";
        try
        {
            // Rows are read as untyped objects, so the response carries whatever Code and
            // Description values the query returns. Any exception becomes a 500 response that
            // includes the exception message.
            var groups = (await connection.QueryAsync<object>(sql)).ToList();
            return Ok(new { vehGroups = groups });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to load lookups: " + ex.Message });
        }
    }

    /// <summary>
    /// Builds the month list in memory from today's date; the query data plays no part in it.
    /// </summary>
    [HttpGet("available-months")]
    public async Task<IActionResult> GetAvailableMonths()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        // Rolling window of the past 24 months, newest first.
        var today = DateTime.Today;
        var result = new List<AvailableMonthDto>();

        // Starting from the 1st of the current month keeps AddMonths(-1) from clipping days. For
        // example, 31 March becomes 1 March, then 1 February, and so on.
        var iterDate = new DateTime(today.Year, today.Month, 1);
        // Produces exactly 24 entries, newest first. Only the first entry has IsCurrentMonth set,
        // and the label is the month name and year formatted in the current culture.
        for (int i = 0; i < 24; i++)
        {
            result.Add(new AvailableMonthDto
            {
                Year = iterDate.Year,
                Month = iterDate.Month,
                Label = iterDate.ToString("MMMM yyyy"),
                IsCurrentMonth = iterDate.Year == today.Year && iterDate.Month == today.Month
            });
            iterDate = iterDate.AddMonths(-1);
        }

        return Ok(result);
    }

    /// <summary>
    /// Missing year or month falls back to today's values. The vehicle-group and search filters are
    /// applied only after every vehicle row has been costed, so they never change a row's own
    /// figures.
    /// </summary>
    [HttpGet("report")]
    public async Task<IActionResult> GetReport(
        [FromQuery] int? year,
        [FromQuery] int? month,
        [FromQuery] int? vehGroup = null,
        [FromQuery] string? search = null)
    {
        var today = DateTime.Today;
        int targetYear = year ?? today.Year;
        int targetMonth = month ?? today.Month;

        // Guard against invalid ranges
        if (targetYear < 2000 || targetYear > 2100) return BadRequest("Invalid year");
        if (targetMonth < 1 || targetMonth > 12) return BadRequest("Invalid month");

        // The period runs from the 1st at midnight to the last day at 23:59:59. For example,
        // February 2024 gives 2024-02-01 00:00:00 to 2024-02-29 23:59:59, because DaysInMonth
        // accounts for leap years.
        var startDate = new DateTime(targetYear, targetMonth, 1);
        var endDate = new DateTime(targetYear, targetMonth, DateTime.DaysInMonth(targetYear, targetMonth), 23, 59, 59);

        try
        {
            // The connection is opened once here, so every query that follows in this request runs
            // on the same open connection.
            using var connection = _dbConnectionFactory.CreateConnection();
            if (connection.State != ConnectionState.Open)
                connection.Open();

            // --------------------------------------------------------------------
            // STEP 1: Fetch REAL trucks from truckinfo
            // --------------------------------------------------------------------
            const string trucksSql = @"
                    SELECT 
                        t.REGISTRATIONO AS RegNo,
                        COALESCE(t.FLEETNO, '') AS FleetNo,
                        COALESCE(t.MAKE, '') AS Make,
                        COALESCE(t.model, '') AS Model,
                        COALESCE(t.VEHGROUP, 0) AS VehGroupCode,
                        COALESCE(vg.DESCRIPTION, 'Unassigned / General') AS VehGroupName,
                        COALESCE(st.DESCRIPTION, '') AS SiteName,
                        COALESCE(vc.DESCRIPTION, 'Standard') AS CategoryName,
                        COALESCE(t.CRNUMBER, '999999') AS CrNumber,
                        COALESCE(TRIM(t.TRAILERA), '') AS TrailerA,
                        COALESCE(TRIM(t.TRAILERB), '') AS TrailerB,
                        COALESCE(t.MONTHLYFINCOST, 0) AS MonthlyFinCost,
                        COALESCE(t.TRACKINGCOST, 0) AS TrackingCost,
                        COALESCE(t.GITCOST, 0) AS GitCost,
                        COALESCE(t.INSURANCECOST, 0) AS InsuranceCost,
                        COALESCE(t.ANNUALLICCOST, 0) AS AnnualLicCost,
                        COALESCE(t.CAMERACOST, 0) AS CameraCost
                    FROM truckinfo t
                    LEFT JOIN vehgroups vg ON vg.CODE = t.VEHGROUP
                    LEFT JOIN sites st ON st.CODE = t.SITECODE
                    LEFT JOIN vehcategories vc ON vc.CODE = t.CATEGORY
                    WHERE t.REGISTRATIONO IS NOT NULL AND TRIM(t.REGISTRATIONO) != ''
                      AND (t.CRNUMBER = '999999' OR t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '')
                      AND COALESCE(t.SUSPENDED, 'N') != 'Y'";

            // Selects trucks with a non-blank registration, a CR number of 999999, null or blank,
            // and no 'Y' suspension flag. A truck with no group gets code 0 and the name
            // "Unassigned / General", and every such truck later lands in one report group.
            var trucks = (await connection.QueryAsync<dynamic>(trucksSql)).ToList();

            // --------------------------------------------------------------------
            // STEP 1B: Fetch REAL trailers from trailerainfo (to map in-house CR 999999)
            // --------------------------------------------------------------------
            const string trailersSql = @"
                    SELECT 
                        TRIM(tr.REGISTRATIONNO) AS RegNo,
                        COALESCE(TRIM(tr.FLEETNO), '') AS FleetNo,
                        COALESCE(TRIM(tr.MAKE), '') AS Make,
                        COALESCE(TRIM(tr.model), '') AS Model,
                        COALESCE(tr.MONTHLYFINCOST, 0) AS MonthlyFinCost,
                        COALESCE(tr.TRACKINGCOST, 0) AS TrackingCost,
                        COALESCE(tr.INSURANCECOST, 0) AS InsuranceCost,
                        COALESCE(tr.ANNUALLICCOST, 0) AS AnnualLicCost,
                        COALESCE(tr.CAMERACOST, 0) AS CameraCost
                    FROM trailerainfo tr
                    WHERE tr.REGISTRATIONNO IS NOT NULL AND TRIM(tr.REGISTRATIONNO) != ''
                      AND (tr.COMPANY = '999999' OR tr.COMPANY IS NULL OR TRIM(tr.COMPANY) = '')
                      AND COALESCE(tr.SUSPENDED, 'N') != 'Y'";

            // Trailers are restricted the same way through COMPANY. A trailer missing from this
            // list still has its job cards matched by registration, but it adds no finance or
            // fixed costs and gets no fleet-number fallback.
            var trailers = (await connection.QueryAsync<dynamic>(trailersSql)).ToList();
            // Both lookups ignore case. When two trailer rows share a registration or fleet
            // number, the first row read wins, because the ContainsKey checks stop any later row
            // from replacing it.
            var trailerByReg = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
            var trailerByFleet = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
            foreach (var tr in trailers)
            {
                string rReg = (tr.RegNo as string) ?? "";
                string rFleet = (tr.FleetNo as string) ?? "";
                if (!string.IsNullOrWhiteSpace(rReg) && !trailerByReg.ContainsKey(rReg)) trailerByReg[rReg] = tr;
                if (!string.IsNullOrWhiteSpace(rFleet) && !trailerByFleet.ContainsKey(rFleet)) trailerByFleet[rFleet] = tr;
            }

            // --------------------------------------------------------------------
            // STEP 1C: Fetch REAL Truck-Trailer parent mapping from trucktrailers
            // --------------------------------------------------------------------
            var truckTrailersMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // A failing trucktrailers query is only logged to the console. The map then stays
            // empty, and each truck's linked trailers come solely from its TrailerA and TrailerB
            // fields.
            try
            {
                // Rows are ordered by TrailerPos, so each truck's trailer list keeps position
                // order. Rows with a blank truck or trailer registration are skipped below.
                const string truckTrailersSql = "SELECT TRIM(TRUCKREGNO) AS TruckRegNo, TRIM(TRAILERREGNO) AS TrailerRegNo, TrailerPos FROM trucktrailers WHERE TRAILERREGNO IS NOT NULL AND TRAILERREGNO != '' ORDER BY TrailerPos ASC";
                var ttRows = await connection.QueryAsync<dynamic>(truckTrailersSql);
                foreach (var ttRow in ttRows)
                {
                    string tReg = (ttRow.TruckRegNo as string) ?? "";
                    string trReg = (ttRow.TrailerRegNo as string) ?? "";
                    if (!string.IsNullOrWhiteSpace(tReg) && !string.IsNullOrWhiteSpace(trReg))
                    {
                        if (!truckTrailersMap.TryGetValue(tReg, out var list))
                        {
                            list = new List<string>();
                            truckTrailersMap[tReg] = list;
                        }
                        // The same trailer listed twice for one truck is kept once, whatever its
                        // letter case.
                        if (!list.Contains(trReg, StringComparer.OrdinalIgnoreCase))
                            list.Add(trReg);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[VehicleGrossProfit] trucktrailers table note: " + ex.Message);
            }

            // --------------------------------------------------------------------
            // STEP 2: Fetch Loads (Transport Revenue) for real trucks in period
            // --------------------------------------------------------------------
            const string loadsSql = @"
                    SELECT 
                        TRIM(l.REGNO) AS RegNo,
                        COALESCE(TRIM(l.FLEETNO), '') AS FleetNo,
                        SUM(COALESCE(l.CINVSUBT, 0)) AS Turnover,
                        COUNT(l.LOADCONNO) AS LoadCount,
                        SUM(COALESCE(l.CINVTONS, 0)) AS TotalTons
                    FROM loadcons l
                    INNER JOIN truckinfo t ON t.REGISTRATIONO = l.REGNO
                    WHERE l.CANCEL != 'Y'
                      AND (l.SUBCODE = '999999' OR l.SUBCODE IS NULL OR TRIM(l.SUBCODE) = '')
                      AND (t.CRNUMBER = '999999' OR t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '')
                      AND l.LOADEDDATE >= @StartDate AND l.LOADEDDATE <= @EndDate
                    GROUP BY TRIM(l.REGNO), COALESCE(TRIM(l.FLEETNO), '')";

            // Revenue comes only from non-cancelled loads with an in-house SUBCODE, on in-house
            // trucks, loaded inside the period. The SQL groups by registration and fleet number
            // together, so one truck returns several rows if its loads carry different fleet
            // numbers.
            var loads = (await connection.QueryAsync<dynamic>(loadsSql, new { StartDate = startDate, EndDate = endDate })).ToList();

            // The grouped rows are merged a second time, once per registration and once per fleet
            // number. For example, rows (ABC1, F7, 1000, 2 loads, 30 t) and (ABC1, blank, 500, 1,
            // 10) give ABC1 → (1500, 3, 40) and F7 → (1000, 2, 30); the blank fleet number is not
            // keyed.
            var loadsByTruckReg = new Dictionary<string, (decimal Rev, int Cnt, double Tons)>(StringComparer.OrdinalIgnoreCase);
            var loadsByTruckFleet = new Dictionary<string, (decimal Rev, int Cnt, double Tons)>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in loads)
            {
                string rReg = (l.RegNo as string) ?? "";
                string rFleet = (l.FleetNo as string) ?? "";
                decimal rev = Convert.ToDecimal(l.Turnover);
                int cnt = Convert.ToInt32(l.LoadCount);
                double tons = Convert.ToDouble(l.TotalTons);

                if (!string.IsNullOrWhiteSpace(rReg))
                {
                    if (loadsByTruckReg.TryGetValue(rReg, out var current))
                        loadsByTruckReg[rReg] = (current.Rev + rev, current.Cnt + cnt, current.Tons + tons);
                    else
                        loadsByTruckReg[rReg] = (rev, cnt, tons);
                }

                if (!string.IsNullOrWhiteSpace(rFleet))
                {
                    if (loadsByTruckFleet.TryGetValue(rFleet, out var current))
                        loadsByTruckFleet[rFleet] = (current.Rev + rev, current.Cnt + cnt, current.Tons + tons);
                    else
                        loadsByTruckFleet[rFleet] = (rev, cnt, tons);
                }
            }

            // --------------------------------------------------------------------
            // STEP 3: Fetch Diesel Order costs for real trucks in period
            // --------------------------------------------------------------------
            const string dieselSql = @"
                    SELECT 
                        TRIM(d.HORSEREGNO) AS RegNo,
                        COALESCE(TRIM(d.FLEETNO), '') AS FleetNo,
                        SUM(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END) AS DieselCost,
                        SUM(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICELITERS ELSE d.ORDERLITER END) AS DieselLiters,
                        COUNT(d.ODERNO) AS OrderCount
                    FROM dieseltrans d
                    INNER JOIN truckinfo t ON t.REGISTRATIONO = d.HORSEREGNO
                    WHERE d.CANCELORDER != 'Y'
                      AND (d.SUBCODE = '999999' OR d.SUBCODE IS NULL OR TRIM(d.SUBCODE) = '')
                      AND (t.CRNUMBER = '999999' OR t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '')
                      AND d.ORDERDATE >= @StartDate AND d.ORDERDATE <= @EndDate
                    GROUP BY TRIM(d.HORSEREGNO), COALESCE(TRIM(d.FLEETNO), '')";

            // Each order counts its invoiced amount and litres once INVOICED is 'Y', and its order
            // amount and litres otherwise. Cancelled orders and non-in-house SUBCODEs are
            // excluded, and the order date must fall inside the period.
            var diesels = (await connection.QueryAsync<dynamic>(dieselSql, new { StartDate = startDate, EndDate = endDate })).ToList();

            // Merged by registration and by fleet number in the same way as the load totals above.
            var dieselByTruckReg = new Dictionary<string, (decimal Cost, double Liters, int Cnt)>(StringComparer.OrdinalIgnoreCase);
            var dieselByTruckFleet = new Dictionary<string, (decimal Cost, double Liters, int Cnt)>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in diesels)
            {
                string rReg = (d.RegNo as string) ?? "";
                string rFleet = (d.FleetNo as string) ?? "";
                decimal cost = Convert.ToDecimal(d.DieselCost);
                double liters = Convert.ToDouble(d.DieselLiters);
                int cnt = Convert.ToInt32(d.OrderCount);

                if (!string.IsNullOrWhiteSpace(rReg))
                {
                    if (dieselByTruckReg.TryGetValue(rReg, out var current))
                        dieselByTruckReg[rReg] = (current.Cost + cost, current.Liters + liters, current.Cnt + cnt);
                    else
                        dieselByTruckReg[rReg] = (cost, liters, cnt);
                }

                if (!string.IsNullOrWhiteSpace(rFleet))
                {
                    if (dieselByTruckFleet.TryGetValue(rFleet, out var current))
                        dieselByTruckFleet[rFleet] = (current.Cost + cost, current.Liters + liters, current.Cnt + cnt);
                    else
                        dieselByTruckFleet[rFleet] = (cost, liters, cnt);
                }
            }

            // --------------------------------------------------------------------
            // STEP 4: Fetch Job Card costs linked to real trucks in period
            // --------------------------------------------------------------------
            const string mainJobSql = @"
                    SELECT 
                        j.JOBCARDNO AS JobCardNo,
                        COALESCE(TRIM(j.TRUCKREGNO), '') AS HeaderTruckReg,
                        COALESCE(TRIM(j.FLEETNO), '') AS HeaderFleetNo,
                        COALESCE(j.TOTALCOSTEXCL, 0) AS HeaderTotalCost,
                        d.autono AS DetailAutoNo,
                        COALESCE(TRIM(d.regno), '') AS DetailRegNo,
                        COALESCE(TRIM(d.fleetno), '') AS DetailFleetNo,
                        COALESCE(d.TOTALEXCL, 0) AS DetailCost
                    FROM jobcards j
                    LEFT JOIN jobcarddetail d ON d.JOBCARDNO = j.JOBCARDNO
                    WHERE COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'
                      AND j.JOBCARDDATE >= @StartDate AND j.JOBCARDDATE <= @EndDate";

            // The left join returns one row per detail line, repeating the header on each, or a
            // single row with a null DetailAutoNo for a card without lines. The query is not
            // limited to trucks, so trailer registrations get their own keys too.
            var jobRows = (await connection.QueryAsync<dynamic>(mainJobSql, new { StartDate = startDate, EndDate = endDate })).ToList();

            // Both dictionaries hold job-card cost and count per registration or fleet number. The
            // per-truck step later reads them for trucks and their linked trailers alike.
            var headerJobByReg = new Dictionary<string, (decimal Cost, int Cnt)>(StringComparer.OrdinalIgnoreCase);
            var headerJobByFleet = new Dictionary<string, (decimal Cost, int Cnt)>(StringComparer.OrdinalIgnoreCase);

            // jobsWithDetailsFound marks cards that have at least one detail line. seenHeaderJobs
            // makes sure a card without lines is booked only once, even if its number appears on
            // more than one row.
            var seenHeaderJobs = new HashSet<int>();
            var jobsWithDetailsFound = new HashSet<int>();

            // This first pass has to finish before any booking starts. Whether a card has lines
            // decides how all of that card's rows are treated.
            foreach (var r in jobRows)
            {
                int jcNo = Convert.ToInt32(r.JobCardNo);
                if (r.DetailAutoNo != null)
                {
                    jobsWithDetailsFound.Add(jcNo);
                }
            }

            foreach (var r in jobRows)
            {
                int jcNo = Convert.ToInt32(r.JobCardNo);
                string hReg = (r.HeaderTruckReg as string) ?? "";
                string hFleet = (r.HeaderFleetNo as string) ?? "";
                decimal hCost = Convert.ToDecimal(r.HeaderTotalCost);

                object? detailAutoNo = r.DetailAutoNo;
                string dReg = (r.DetailRegNo as string) ?? "";
                string dFleet = (r.DetailFleetNo as string) ?? "";
                decimal dCost = Convert.ToDecimal(r.DetailCost);

                // For a card with lines, only the line totals are booked and the header total is
                // ignored. The card's cost is therefore the sum of its lines, and the header is
                // not added on top.
                if (jobsWithDetailsFound.Contains(jcNo))
                {
                    if (detailAutoNo != null)
                    {
                        // Detail line: book against the line's own vehicle, else the header's
                        string linkedReg = !string.IsNullOrWhiteSpace(dReg) ? dReg : hReg;
                        string linkedFleet = !string.IsNullOrWhiteSpace(dFleet) ? dFleet : hFleet;

                        if (!string.IsNullOrWhiteSpace(linkedReg))
                        {
                            if (headerJobByReg.TryGetValue(linkedReg, out var current))
                                headerJobByReg[linkedReg] = (current.Cost + dCost, current.Cnt);
                            else
                                headerJobByReg[linkedReg] = (dCost, 1);
                        }

                        if (!string.IsNullOrWhiteSpace(linkedFleet))
                        {
                            if (headerJobByFleet.TryGetValue(linkedFleet, out var current))
                                headerJobByFleet[linkedFleet] = (current.Cost + dCost, current.Cnt);
                            else
                                headerJobByFleet[linkedFleet] = (dCost, 1);
                        }
                    }
                }
                else if (!seenHeaderJobs.Contains(jcNo))
                {
                    // Fallback to header ONLY if standalone
                    seenHeaderJobs.Add(jcNo);
                    // A card without lines books its header total and adds one to the count, under
                    // both its truck registration and its fleet number when those are not blank.
                    if (!string.IsNullOrWhiteSpace(hReg))
                    {
                        if (headerJobByReg.TryGetValue(hReg, out var current))
                            headerJobByReg[hReg] = (current.Cost + hCost, current.Cnt + 1);
                        else
                            headerJobByReg[hReg] = (hCost, 1);
                    }

                    if (!string.IsNullOrWhiteSpace(hFleet))
                    {
                        if (headerJobByFleet.TryGetValue(hFleet, out var current))
                            headerJobByFleet[hFleet] = (current.Cost + hCost, current.Cnt + 1);
                        else
                            headerJobByFleet[hFleet] = (hCost, 1);
                    }
                }
            }

            // --------------------------------------------------------------------
            // STEP 5: Build the final list combining REAL trucks and their linked REAL trailers
            // --------------------------------------------------------------------
            var result = new List<VehicleGrossProfitRowDto>();

            // One output row is built per in-house truck. Trucks with no activity in the month
            // still appear, with zero revenue and their fixed costs.
            foreach (var truck in trucks)
            {
                // The truck query does not trim REGISTRATIONO, while the other queries trim their
                // keys. Trimming here lets the dictionary lookups match.
                string regNo = ((string?)truck.RegNo ?? "").Trim();
                string fleetNo = ((string?)truck.FleetNo ?? "").Trim();

                // Determine linked trailers
                var linkedTrailerRegs = new List<string>();
                // The linked trailers are the trucktrailers entries in position order, then
                // TrailerA and TrailerB if they are not already listed, ignoring case.
                if (truckTrailersMap.TryGetValue(regNo, out var mappedTrs))
                {
                    linkedTrailerRegs.AddRange(mappedTrs);
                }

                string trailerARef = ((string?)truck.TrailerA ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(trailerARef) && !linkedTrailerRegs.Contains(trailerARef, StringComparer.OrdinalIgnoreCase))
                    linkedTrailerRegs.Add(trailerARef);

                string trailerBRef = ((string?)truck.TrailerB ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(trailerBRef) && !linkedTrailerRegs.Contains(trailerBRef, StringComparer.OrdinalIgnoreCase))
                    linkedTrailerRegs.Add(trailerBRef);

                // 1. Transport Revenue for this truck
                decimal transportRevenue = 0;
                int loadCount = 0;
                double totalTons = 0;
                // A registration match takes priority. Fleet-number totals are used only when no
                // registration entry exists and the fleet number is not blank, "0", "NONE", "SUB",
                // "RENTAL" or "SLT". The two are never added together.
                if (loadsByTruckReg.TryGetValue(regNo, out var lref))
                {
                    transportRevenue += lref.Rev; loadCount += lref.Cnt; totalTons += lref.Tons;
                }
                else if (!string.IsNullOrWhiteSpace(fleetNo) && fleetNo != "0" && fleetNo != "NONE" && fleetNo != "SUB" && fleetNo != "RENTAL" && fleetNo != "SLT")
                {
                    if (loadsByTruckFleet.TryGetValue(fleetNo, out var fRef))
                    {
                        transportRevenue += fRef.Rev; loadCount += fRef.Cnt; totalTons += fRef.Tons;
                    }
                }

                // 2. Diesel for this truck
                decimal dieselCost = 0;
                double dieselLiters = 0;
                int fuelOrderCount = 0;
                // Diesel uses the same registration-then-fleet-number rule as revenue, including
                // the same excluded fleet values.
                if (dieselByTruckReg.TryGetValue(regNo, out var dref))
                {
                    dieselCost += dref.Cost; dieselLiters += dref.Liters; fuelOrderCount += dref.Cnt;
                }
                else if (!string.IsNullOrWhiteSpace(fleetNo) && fleetNo != "0" && fleetNo != "NONE" && fleetNo != "SUB" && fleetNo != "RENTAL" && fleetNo != "SLT")
                {
                    if (dieselByTruckFleet.TryGetValue(fleetNo, out var fRef))
                    {
                        dieselCost += fRef.Cost; dieselLiters += fRef.Liters; fuelOrderCount += fRef.Cnt;
                    }
                }

                // 3. Job Card Costs for this truck and its linked trailers
                decimal truckMaintenance = 0;
                int jobCardCount = 0;
                // Truck job-card cost follows the same rule: registration first, then a fleet
                // number that is not one of the excluded values.
                if (headerJobByReg.TryGetValue(regNo, out var jref))
                {
                    truckMaintenance += jref.Cost; jobCardCount += jref.Cnt;
                }
                else if (!string.IsNullOrWhiteSpace(fleetNo) && fleetNo != "0" && fleetNo != "NONE" && fleetNo != "SUB" && fleetNo != "RENTAL" && fleetNo != "SLT" && headerJobByFleet.TryGetValue(fleetNo, out var fref))
                {
                    truckMaintenance += fref.Cost; jobCardCount += fref.Cnt;
                }

                decimal trailerMaintenance = 0;
                // Each linked trailer adds its job-card cost by registration. If none exists and
                // the trailer is in the in-house trailer list, its fleet number is tried instead,
                // with the same exclusions. Trailer card counts are added to the truck's
                // JobCardCount.
                foreach (var lt in linkedTrailerRegs)
                {
                    if (headerJobByReg.TryGetValue(lt, out var trailerJob))
                    {
                        trailerMaintenance += trailerJob.Cost; jobCardCount += trailerJob.Cnt;
                    }
                    else if (trailerByReg.TryGetValue(lt, out var tobj))
                    {
                        string lFleet = ((string?)tobj.FleetNo ?? "").Trim();
                        if (!string.IsNullOrWhiteSpace(lFleet) && lFleet != "0" && lFleet != "NONE" && lFleet != "SUB" && lFleet != "RENTAL" && lFleet != "SLT" && headerJobByFleet.TryGetValue(lFleet, out var fl))
                        {
                            trailerMaintenance += fl.Cost; jobCardCount += fl.Cnt;
                        }
                    }
                }

                decimal totalMaintenance = truckMaintenance + trailerMaintenance;

                // 4. Monthly Financier HP (trucks + linked real trailers)
                decimal truckHp = Convert.ToDecimal(truck.MonthlyFinCost);
                // Finance cost is the truck's MONTHLYFINCOST plus that of each linked trailer
                // found in the in-house trailer list. Other linked registrations add nothing.
                decimal trailerHp = 0;
                foreach (var lt in linkedTrailerRegs)
                {
                    if (trailerByReg.TryGetValue(lt, out var tobj))
                    {
                        trailerHp += Convert.ToDecimal(tobj.MonthlyFinCost);
                    }
                }
                decimal totalHp = truckHp + trailerHp;

                // 5. Fixed costs (trucks + linked real trailers)
                decimal truckTracking = Convert.ToDecimal(truck.TrackingCost);
                decimal truckGit = Convert.ToDecimal(truck.GitCost);
                decimal truckInsurance = Convert.ToDecimal(truck.InsuranceCost);
                // Tracking and insurance are added for linked in-house trailers in the same way as
                // finance cost.
                decimal trailerTracking = 0;
                decimal trailerGit = 0;
                decimal trailerInsurance = 0;
                foreach (var lt in linkedTrailerRegs)
                {
                    if (trailerByReg.TryGetValue(lt, out var tobj))
                    {
                        trailerTracking += Convert.ToDecimal(tobj.TrackingCost);
                        trailerInsurance += Convert.ToDecimal(tobj.InsuranceCost);
                    }
                }
                decimal trackingCost = truckTracking + trailerTracking;
                decimal gitCost = truckGit + trailerGit;
                decimal insuranceCost = truckInsurance + trailerInsurance;
                decimal otherFixCost = 0;

                // The fixed-cost total is tracking, GIT, insurance and the other fixed cost.
                decimal allFixCost = trackingCost + gitCost + insuranceCost + otherFixCost;

                // Gross profit is revenue less diesel, maintenance, finance and fixed costs.
                decimal totalCosts = dieselCost + totalMaintenance + totalHp + allFixCost;
                decimal grossProfit = transportRevenue - totalCosts;
                // Example: revenue 100000 against costs 80000 gives a profit of 20000 and a margin
                // of 20.0. Zero or negative revenue gives a margin of 0, which avoids dividing by
                // zero even when costs exist.
                double marginPct = transportRevenue > 0 ? (double)((grossProfit / transportRevenue) * 100) : 0;

                result.Add(new VehicleGrossProfitRowDto
                {
                    RegNo = regNo,
                    FleetNo = fleetNo,
                    Make = (string?)truck.Make ?? "",
                    Model = (string?)truck.Model ?? "",
                    GroupCode = Convert.ToInt32(truck.VehGroupCode),
                    GroupName = (string?)truck.VehGroupName ?? "",
                    Site = (string?)truck.SiteName ?? "",
                    Category = (string?)truck.CategoryName ?? "",
                    TrailerA = trailerARef,
                    TrailerB = trailerBRef,
                    LinkedTrailerRegs = linkedTrailerRegs,

                    TransportRevenue = transportRevenue,
                    LoadCount = loadCount,
                    TotalTons = totalTons,
                    DieselCost = dieselCost,
                    DieselLiters = dieselLiters,
                    FuelOrderCount = fuelOrderCount,
                    TruckMaintenance = truckMaintenance,
                    TrailerMaintenance = trailerMaintenance,
                    TotalMaintenance = totalMaintenance,
                    JobCardCount = jobCardCount,
                    TruckHp = truckHp,
                    TrailerHp = trailerHp,
                    TotalHp = totalHp,
                    TruckTracking = truckTracking,
                    TrailerTracking = trailerTracking,
                    TrackingCost = trackingCost,
                    TruckGit = truckGit,
                    TrailerGit = trailerGit,
                    GitCost = gitCost,
                    TruckInsurance = truckInsurance,
                    TrailerInsurance = trailerInsurance,
                    InsuranceCost = insuranceCost,
                    OtherFixCost = otherFixCost,
                    AllFixCost = allFixCost,
                    TotalCosts = totalCosts,
                    GrossProfit = grossProfit,
                    MarginPct = Math.Round(marginPct, 2)
                });
            }

            // Apply filters
            if (vehGroup.HasValue && vehGroup.Value > 0)
            {
                // A group code of 0 or below means no group filter. The "Unassigned" code 0
                // therefore cannot be selected on its own.
                result = result.Where(v => v.GroupCode == vehGroup.Value).ToList();
            }

            // The search is a case-insensitive substring match on registration, fleet number,
            // group name, make and model. It combines with the group filter.
            if (!string.IsNullOrWhiteSpace(search))
            {
                string q = search.Trim();
                result = result.Where(v =>
                    v.RegNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    v.FleetNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    v.GroupName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    v.Make.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    v.Model.Contains(q, StringComparison.OrdinalIgnoreCase)
                ).ToList();
            }

            // Group by vehgroup
            var grouped = result
                .GroupBy(v => v.GroupCode)
                .OrderBy(g => g.First().GroupName)
                .ToList();

            // Groups are ordered by the group name of their first row. Vehicles inside a group are
            // ordered by fleet number, then by registration.
            var groupList = new List<VehicleGroupGrossProfitDto>();
            foreach (var gFound in grouped)
            {
                var gVehicles = gFound.OrderBy(v => v.FleetNo).ThenBy(v => v.RegNo).ToList();
                var firstRow = gVehicles.First();

                decimal gRevenue = gVehicles.Sum(v => v.TransportRevenue);
                decimal gDiesel = gVehicles.Sum(v => v.DieselCost);
                decimal gTruckMaintenance = gVehicles.Sum(v => v.TruckMaintenance);
                decimal gTrailerMaintenance = gVehicles.Sum(v => v.TrailerMaintenance);
                decimal gTotalMaintenance = gVehicles.Sum(v => v.TotalMaintenance);
                decimal gTruckHp = gVehicles.Sum(v => v.TruckHp);
                decimal gTrailerHp = gVehicles.Sum(v => v.TrailerHp);
                decimal gTotalHp = gVehicles.Sum(v => v.TotalHp);
                decimal gTracking = gVehicles.Sum(v => v.TrackingCost);
                decimal gGit = gVehicles.Sum(v => v.GitCost);
                decimal gInsurance = gVehicles.Sum(v => v.InsuranceCost);
                decimal gOtherFix = gVehicles.Sum(v => v.OtherFixCost);
                decimal gAllFix = gVehicles.Sum(v => v.AllFixCost);
                decimal gTotalCosts = gVehicles.Sum(v => v.TotalCosts);
                // Group profit and margin come from the group totals, not from averaging vehicle
                // margins. Example: vehicle A has revenue 1000 and profit 200, and vehicle B has
                // no revenue and costs 300. The group then has revenue 1000 and profit -100, a
                // margin of -10.
                decimal gGrossProfit = gRevenue - gTotalCosts;
                double gMarginPct = gRevenue > 0 ? (double)((gGrossProfit / gRevenue) * 100) : 0;

                groupList.Add(new VehicleGroupGrossProfitDto
                {
                    GroupCode = gFound.Key,
                    GroupName = firstRow.GroupName,
                    VehicleCount = gVehicles.Count,

                    TotalTransport = gRevenue,
                    TotalDiesel = gDiesel,

                    TruckMaintenance = gTruckMaintenance,
                    TrailerMaintenance = gTrailerMaintenance,
                    TotalMaintenance = gTotalMaintenance,
                    TruckHp = gTruckHp,
                    TrailerHp = gTrailerHp,
                    TotalHp = gTotalHp,

                    TrackingCost = gTracking,
                    GitCost = gGit,
                    InsuranceCost = gInsurance,
                    OtherFixCost = gOtherFix,
                    AllFixCost = gAllFix,

                    TotalCosts = gTotalCosts,
                    GrossProfit = gGrossProfit,
                    MarginPct = Math.Round(gMarginPct, 2),

                    TotalLoads = gVehicles.Sum(v => v.LoadCount),
                    TotalTons = Math.Round(gVehicles.Sum(v => v.TotalTons), 2),
                    TotalDieselLiters = Math.Round(gVehicles.Sum(v => v.DieselLiters), 2),

                    Vehicles = gVehicles
                });
            }

            // Portfolio full summary
            decimal fRevenue = result.Sum(v => v.TransportRevenue);
            // The summary covers only the rows left after filtering, so a group filter or search
            // narrows the totals as well.
            decimal fDiesel = result.Sum(v => v.DieselCost);
            decimal fTruckMaintenance = result.Sum(v => v.TruckMaintenance);
            decimal fTrailerMaintenance = result.Sum(v => v.TrailerMaintenance);
            decimal fTotalMaintenance = result.Sum(v => v.TotalMaintenance);

            decimal fTruckHp = result.Sum(v => v.TruckHp);
            decimal fTrailerHp = result.Sum(v => v.TrailerHp);
            decimal fTotalHp = result.Sum(v => v.TotalHp);

            decimal fTracking = result.Sum(v => v.TrackingCost);
            decimal fGit = result.Sum(v => v.GitCost);
            decimal fInsurance = result.Sum(v => v.InsuranceCost);
            decimal fOtherFix = result.Sum(v => v.OtherFixCost);
            decimal fAllFix = result.Sum(v => v.AllFixCost);

            // Total costs are rebuilt from the component sums. This equals the sum of the
            // vehicles' TotalCosts, since each vehicle uses the same formula.
            decimal fTotalCosts = fDiesel + fTotalMaintenance + fTotalHp + fAllFix;
            decimal fGrossProfit = fRevenue - fTotalCosts;
            double fMarginPct = fRevenue > 0 ? (double)((fGrossProfit / fRevenue) * 100) : 0;

            // A group with a profit of exactly zero is counted as profitable.
            var summary = new VehicleGrossProfitSummaryDto
            {
                TotalTransport = fRevenue,
                TotalDiesel = fDiesel,

                TotalMaintenance = fTotalMaintenance,
                TotalTruckMaintenance = fTruckMaintenance,
                TotalTrailerMaintenance = fTrailerMaintenance,

                TotalHp = fTotalHp,
                TotalTruckHp = fTruckHp,
                TotalTrailerHp = fTrailerHp,

                TotalTrackingCost = fTracking,
                TotalGitCost = fGit,
                TotalInsuranceCost = fInsurance,
                TotalOtherFixCost = fOtherFix,
                AllFixCost = fAllFix,

                TotalCosts = fTotalCosts,
                GrossProfit = fGrossProfit,
                MarginPct = Math.Round(fMarginPct, 2),

                TotalVehicles = result.Count,
                TotalLoads = result.Sum(v => v.LoadCount),
                TotalTons = Math.Round(result.Sum(v => v.TotalTons), 2),
                TotalDieselLiters = Math.Round(result.Sum(v => v.DieselLiters), 2),

                ProfitableGroupsCount = groupList.Count(g => g.GrossProfit >= 0),
                LossGroupsCount = groupList.Count(g => g.GrossProfit < 0)
            };

            // The month label is the first day of the period, formatted with the month name and
            // year.
            var report = new VehicleGrossProfitReportResponse
            {
                Year = targetYear,
                Month = targetMonth,
                MonthLabel = startDate.ToString("MMMM yyyy"),
                Summary = summary,
                Groups = groupList
            };

            return Ok(report);
        }
        catch (Exception ex)
        {
            // The full exception is written to the console, and the caller receives only its
            // message inside a 500 response.
            Console.WriteLine($"[VehicleGrossProfitController ERROR] {ex}");
            return StatusCode(500, new { error = "Failed to calculate Vehicle Gross Profit report: " + ex.Message });
        }
    }

    /// <summary>
    /// groupCode is a non-nullable int, so it binds to 0 when the query string omits it. GetReport
    /// then applies no group filter.
    /// </summary>
    [HttpGet("group-vehicles")]
    public async Task<IActionResult> GetGroupVehicles(
        [FromQuery] int? year,
        [FromQuery] int? month,
        [FromQuery] int groupCode)
    {
        // The whole report is recomputed for the month, filtered to this group. Any invalid year
        // or month, or a failure inside GetReport, comes back as GetReport's own result.
        var reportResult = await GetReport(year, month, vehGroup: groupCode, search: null);
        if (reportResult is OkObjectResult okRes && okRes.Value is VehicleGrossProfitReportResponse report)
        {
            // Find this group inside
            var targetGroup = report.Groups.FirstOrDefault(g => g.GroupCode == groupCode) ?? report.Groups.FirstOrDefault();
            if (targetGroup != null)
            {
                return Ok(targetGroup);
            }
            return NotFound(new { message = $"Vehicle group {groupCode} not found for selected period" });
        }
        // Non-OK results from GetReport, such as a bad request or a 500 error, are passed through
        // unchanged.
        return reportResult;
    }
}
