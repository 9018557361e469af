/*
 * Serves a GET "trends" endpoint that returns a 12-month series of maintenance cost, kilometres,
 * cost per 1000 km and cost per hour, plus cost and job counts grouped by vehicle type. GetTrends
 * first picks an anchor month from the query filters and derives a trailing 12-month window from
 * it. It then runs four SQL queries through Dapper on one connection: costs, hours and vehicle
 * types share one filter clause, and kilometres use a separate one. The per-month results are
 * keyed by (year, month) and laid onto a fixed month sequence, so months with no rows come out as
 * zeros.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Models.Dashboard;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceDashboardController : ControllerBase
    {
        [HttpGet("trends")]
        public async Task<IActionResult> GetTrends(
            [FromQuery] List<int> financialYears,
            [FromQuery] List<int> years,
            [FromQuery] List<int> months,
            [FromQuery] List<string> fleetNos,
            [FromQuery] List<int> categories,
            [FromQuery] List<int> groups,
            [FromQuery] List<int> maintenancegroups,
            [FromQuery] List<int> jobcardtypes,
            [FromQuery] List<int> jobcostdescs,
            [FromQuery] List<string> suppliers,
            [FromQuery] DateTime? fromDate = null,
            [FromQuery] DateTime? toDate = null)
        {
            // The connection is created outside the try so that the finally block at the end can
            // dispose it on every path, including when the anchor calculation below throws.
            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // The anchor is the day whose month ends the window. The first branch that matches
                // wins, and with no filters the window ends in the current month.
                DateTime anchorDate = DateTime.Today;

                if (toDate.HasValue)
                {
                    anchorDate = toDate.Value.Date;
                }
                else if (years != null && years.Count > 0 && months != null && months.Count > 0)
                {
                    // The largest year and the largest month are taken separately, not as a pair.
                    // For example, years {2023, 2024} and months {3, 7} give an anchor of 31 Jul
                    // 2024 and a window of Aug 2023 to Jul 2024. A month outside 1–12 makes the
                    // DateTime constructor throw here, before the inner try is entered.
                    int maxYear = years.Max();
                    int maxMonth = months.Max();
                    anchorDate = new DateTime(maxYear, maxMonth, DateTime.DaysInMonth(maxYear, maxMonth));
                }
                else if (financialYears != null && financialYears.Count > 0)
                {
                    // The anchor is the end of February in the year after the largest financial
                    // year. For example, {2023, 2024} give 28 Feb 2025 and a window of Mar 2024 to
                    // Feb 2025. DaysInMonth supplies 29 in leap years.
                    int maxFinYear = financialYears.Max();
                    anchorDate = new DateTime(maxFinYear + 1, 2, DateTime.DaysInMonth(maxFinYear + 1, 2));
                }
                else if (years != null && years.Count > 0)
                {
                    int maxYear = years.Max();
                    anchorDate = new DateTime(maxYear, 12, 31);
                }
                else if (fromDate.HasValue)
                {
                    // Adding 11 months makes the window start in fromDate's own month. For
                    // example, 15 Mar 2024 gives 15 Feb 2025 and a window of Mar 2024 to Feb 2025.
                    // If toDate is set it takes precedence, so this branch only runs without it.
                    anchorDate = fromDate.Value.Date.AddMonths(11);
                }

                // Trailing 12-month window ending in the anchor month
                DateTime currentMonthFirstDay = new DateTime(anchorDate.Year, anchorDate.Month, 1);
                // startDate is the first day of the month 11 months before the anchor month, and
                // endDate is the anchor month's last day, so the range covers exactly 12 calendar
                // months.
                DateTime startDate = currentMonthFirstDay.AddMonths(-11);
                DateTime endDate = new DateTime(anchorDate.Year, anchorDate.Month, DateTime.DaysInMonth(anchorDate.Year, anchorDate.Month));

                // Build chronological ordered list of 12 months ending at currentMonthFirstDay
                var monthSequence = new List<(int Year, int Month)>();
                // These 12 (year, month) pairs drive the output order and fix its length.
                // AddMonths carries across year boundaries, so a window ending in Feb 2025 starts
                // at (2024, 3).
                DateTime temp = startDate;
                for (int i = 0; i < 12; i++)
                {
                    monthSequence.Add((temp.Year, temp.Month));
                    temp = temp.AddMonths(1);
                }

                // The costs, hours and vehicle-type queries all embed this one clause and
                // parameter set, so they filter identically. The kilometre clause is built without
                // the job card type, cost description and supplier lists.
                var (baseWhereClause, parameters) = BuildWhereClause(null, null, null, fleetNos, categories, groups, maintenancegroups, jobcardtypes, jobcostdescs, suppliers, startDate, endDate);
                var (kiloWhereClause, kiloParameters) = BuildKiloWhereClause(null, null, null, fleetNos, categories, groups, maintenancegroups, startDate, endDate);
                // kmQuery reads these two names directly to generate its months and to bound the
                // loadcons, dieseltrans and jobcards subqueries.
                kiloParameters.Add("StartKiloDate", startDate);
                kiloParameters.Add("EndKiloDate", endDate);

                // Sums detail-line TOTALEXCL per calendar month of the job card date.
                var costsQuery = $@"
                SELECT 
                    YEAR(j.JOBCARDDATE) AS YearVal,
                    MONTH(j.JOBCARDDATE) AS MonthVal,
                    COALESCE(SUM(d.TOTALEXCL), 0) AS TotalCost
                FROM jobcarddetail d
                JOIN jobcards j ON d.JOBCARDNO = j.JOBCARDNO
                LEFT JOIN purchorder p ON j.ORDERNO = p.ORDERNO
                {baseWhereClause}
                GROUP BY YEAR(j.JOBCARDDATE), MONTH(j.JOBCARDDATE)
                ORDER BY YearVal ASC, MonthVal ASC";

                // For each vehicle and month, the kilometres come from the first source that
                // yields a positive figure. The first is the dashkilos end minus start. The second
                // is the larger of the diesel and job-card odometer maxima minus the dashkilos
                // start. The third is the diesel maximum minus minimum odometer. The last is the
                // summed load-consignment distance. For example, startkilo 1000, endkilo 0, diesel
                // max 4500 and job card max 5200 fall to the second branch and give 4200. The
                // outer query then sums across vehicles per month. Month offsets 0–12 are
                // generated and filtered to the range, and offset 12 lands after endDate, so 12
                // months remain. The vehicle list comes from truckinfo and trailerainfo rows with
                // a fixed company value. The subqueries match on either registration or fleet
                // number.
                var kmQuery = $@"
                SELECT 
                    v_km.Y AS YearVal,
                    v_km.M AS MonthVal,
                    COALESCE(SUM(v_km.Kilometers), 0) AS Kilometers
                FROM (
                    SELECT 
                        tk.REGISTRATIONO AS REGNO,
                        m.Y,
                        m.M,
                        CASE 
                            WHEN COALESCE(MAX(CASE WHEN dk.endkilo > dk.startkilo AND dk.startkilo > 0 THEN (dk.endkilo - dk.startkilo) ELSE 0 END), 0) > 0 
                                THEN MAX(CASE WHEN dk.endkilo > dk.startkilo AND dk.startkilo > 0 THEN (dk.endkilo - dk.startkilo) ELSE 0 END)
                            WHEN COALESCE(MAX(dk.startkilo), 0) > 0 AND GREATEST(COALESCE(MAX(dt.max_odo), 0), COALESCE(MAX(jc.max_jc_odo), 0)) > COALESCE(MAX(dk.startkilo), 0)
                                THEN (GREATEST(COALESCE(MAX(dt.max_odo), 0), COALESCE(MAX(jc.max_jc_odo), 0)) - MAX(dk.startkilo))
                            WHEN COALESCE(MAX(dt.max_odo), 0) > COALESCE(MAX(dt.min_odo), 0) AND COALESCE(MAX(dt.min_odo), 0) > 0
                                THEN (MAX(dt.max_odo) - MAX(dt.min_odo))
                            WHEN COALESCE(MAX(lc.dist), 0) > 0 
                                THEN MAX(lc.dist)
                            ELSE 0
                        END AS Kilometers
                    FROM (
                        SELECT REGISTRATIONO, FLEETNO, CATEGORY, VEHGROUP, CRNUMBER, SUSPENDED, SUSPENDEDDATE FROM truckinfo WHERE CRNUMBER = '999999'
                        UNION ALL
                        SELECT REGISTRATIONNO AS REGISTRATIONO, FLEETNO, CATEGORY, VEHGROUP, COMPANY AS CRNUMBER, SUSPENDED, NULL AS SUSPENDEDDATE FROM trailerainfo WHERE COMPANY = '999999'
                    ) tk
                    CROSS JOIN (
                        SELECT YEAR(m_date) AS Y, MONTH(m_date) AS M, m_date AS DateVal
                        FROM (
                            SELECT DATE_ADD(@StartKiloDate, INTERVAL n MONTH) AS m_date
                            FROM (
                                SELECT 0 n UNION ALL SELECT 1 UNION ALL SELECT 2 UNION ALL SELECT 3 UNION ALL SELECT 4 UNION ALL
                                SELECT 5 UNION ALL SELECT 6 UNION ALL SELECT 7 UNION ALL SELECT 8 UNION ALL SELECT 9 UNION ALL
                                SELECT 10 UNION ALL SELECT 11 UNION ALL SELECT 12
                            ) nums
                        ) dates
                        WHERE dates.m_date >= @StartKiloDate AND dates.m_date <= @EndKiloDate
                    ) m
                    LEFT JOIN dashkilos dk ON dk.truckreg = tk.REGISTRATIONO AND YEAR(dk.startdate) = m.Y AND MONTH(dk.startdate) = m.M
                    LEFT JOIN (
                        SELECT l.REGNO, YEAR(l.LOADEDDATE) AS Y, MONTH(l.LOADEDDATE) AS M, SUM(CASE WHEN l.TOTALKILO > 0 THEN l.TOTALKILO ELSE 0 END) AS dist
                        FROM loadcons l
                        WHERE l.CANCEL != 'Y' AND l.LOADEDDATE >= @StartKiloDate AND l.LOADEDDATE <= @EndKiloDate
                        GROUP BY l.REGNO, YEAR(l.LOADEDDATE), MONTH(l.LOADEDDATE)
                    ) lc ON (lc.REGNO = tk.REGISTRATIONO OR lc.REGNO = tk.FLEETNO) AND lc.Y = m.Y AND lc.M = m.M
                    LEFT JOIN (
                        SELECT d.HORSEREGNO, YEAR(d.ORDERDATE) AS Y, MONTH(d.ORDERDATE) AS M, MIN(d.ODOREADING) AS min_odo, MAX(d.ODOREADING) AS max_odo
                        FROM dieseltrans d
                        WHERE d.CANCELORDER != 'Y' AND d.ODOREADING > 0 AND d.ORDERDATE >= @StartKiloDate AND d.ORDERDATE <= @EndKiloDate
                        GROUP BY d.HORSEREGNO, YEAR(d.ORDERDATE), MONTH(d.ORDERDATE)
                    ) dt ON (dt.HORSEREGNO = tk.REGISTRATIONO OR dt.HORSEREGNO = tk.FLEETNO) AND dt.Y = m.Y AND dt.M = m.M
                    LEFT JOIN (
                        SELECT COALESCE(NULLIF(j.TRUCKREGNO, ''), j.FLEETNO) AS REGNO, YEAR(j.JOBCARDDATE) AS Y, MONTH(j.JOBCARDDATE) AS M, MAX(j.KMREADING) AS max_jc_odo
                        FROM jobcards j
                        WHERE COALESCE(j.JOBCARDCANCEL, 'N') = 'N' AND j.KMREADING > 0 AND j.JOBCARDDATE >= @StartKiloDate AND j.JOBCARDDATE <= @EndKiloDate
                        GROUP BY COALESCE(NULLIF(j.TRUCKREGNO, ''), j.FLEETNO), YEAR(j.JOBCARDDATE), MONTH(j.JOBCARDDATE)
                    ) jc ON (jc.REGNO = tk.REGISTRATIONO OR jc.REGNO = tk.FLEETNO) AND jc.Y = m.Y AND jc.M = m.M
                    {kiloWhereClause}
                    GROUP BY tk.REGISTRATIONO, m.Y, m.M
                ) v_km
                GROUP BY v_km.Y, v_km.M
                ORDER BY v_km.Y ASC, v_km.M ASC";

                // Sums each job card's duration in hours, for example 5400 seconds gives 1.5.
                // Cards with an end before the start, or a start before the fixed lower bound, add
                // 0. The IN subquery applies the shared filter through detail rows but counts each
                // card once, however many detail lines it has.
                var hoursQuery = $@"
                SELECT 
                    YEAR(j.JOBCARDDATE) AS YearVal,
                    MONTH(j.JOBCARDDATE) AS MonthVal,
                    COALESCE(SUM(
                        CASE 
                            WHEN j.JOBCARDDATE >= '2000-01-01' AND j.JOBCARDENDDATE >= j.JOBCARDDATE THEN 
                                TIMESTAMPDIFF(SECOND, j.JOBCARDDATE, j.JOBCARDENDDATE) / 3600.0 
                            ELSE 0 
                        END
                    ), 0) AS TotalHours
                FROM jobcards j
                WHERE j.JOBCARDNO IN (
                    SELECT DISTINCT j.JOBCARDNO
                    FROM jobcards j
                    JOIN jobcarddetail d ON d.JOBCARDNO = j.JOBCARDNO
                    LEFT JOIN jobcardtypes t ON d.jobtypeselection = t.autono
                    LEFT JOIN Maintenancegroups mg ON t.Maintgroup = mg.autono
                    LEFT JOIN purchorder p ON j.ORDERNO = p.ORDERNO
                    {baseWhereClause}
                )
                GROUP BY YEAR(j.JOBCARDDATE), MONTH(j.JOBCARDDATE)
                ORDER BY YearVal ASC, MonthVal ASC";

                // Each detail line is labelled by trying, in order, a truck match and then a
                // trailer match on the line's registration, falling back to the job card's
                // registration. Empty strings count as missing. Only when both registrations are
                // missing are trucks and then trailers matched by fleet number. A TRAILERPOS of 2
                // gives "Trailer 2" and any other value gives "Trailer 1". JobCount counts
                // distinct job cards per label, so a card whose lines map to two labels counts in
                // both.
                var vehicleTypeQuery = $@"
                SELECT 
                    t.VehicleType,
                    COALESCE(SUM(t.TOTALEXCL), 0) AS TotalCost,
                    COUNT(DISTINCT t.JOBCARDNO) AS JobCount
                FROM (
                    SELECT 
                        j.JOBCARDNO,
                        d.TOTALEXCL,
                        (COALESCE(
                            (SELECT 'Truck' FROM truckinfo tk WHERE tk.REGISTRATIONO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tk.CRNUMBER = '999999' LIMIT 1),
                            (SELECT CASE WHEN tl.TRAILERPOS = 2 THEN 'Trailer 2' ELSE 'Trailer 1' END FROM trailerainfo tl WHERE tl.REGISTRATIONNO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tl.COMPANY = '999999' LIMIT 1),
                            (SELECT 'Truck' FROM truckinfo tk WHERE COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) IS NULL AND tk.FLEETNO = COALESCE(d.fleetno, j.FLEETNO) AND tk.CRNUMBER = '999999' LIMIT 1),
                            (SELECT CASE WHEN tl.TRAILERPOS = 2 THEN 'Trailer 2' ELSE 'Trailer 1' END FROM trailerainfo tl WHERE COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) IS NULL AND tl.FLEETNO = COALESCE(d.fleetno, j.FLEETNO) AND tl.COMPANY = '999999' LIMIT 1),
                            'Unknown'
                        )) AS VehicleType
                    FROM jobcarddetail d
                    JOIN jobcards j ON d.JOBCARDNO = j.JOBCARDNO
                    LEFT JOIN purchorder p ON j.ORDERNO = p.ORDERNO
                    {baseWhereClause}
                ) t
                GROUP BY t.VehicleType";

                try
                {
                    // The four queries run one after another on the same connection, each with a
                    // 120-second timeout. Any failure goes to the catch below.
                    var costsData = await connection.QueryAsync<dynamic>(costsQuery, parameters, commandTimeout: 120);
                    var kmsData = await connection.QueryAsync<dynamic>(kmQuery, kiloParameters, commandTimeout: 120);
                    var hoursData = await connection.QueryAsync<dynamic>(hoursQuery, parameters, commandTimeout: 120);
                    var vehicleTypeData = await connection.QueryAsync<dynamic>(vehicleTypeQuery, parameters, commandTimeout: 120);

                    // Each query groups by year and month, so keys are unique. Convert normalises
                    // whatever numeric types the driver returns, so the keys compare equal to the
                    // monthSequence tuples.
                    var costDict = costsData.ToDictionary(
                        r => ((int)Convert.ToInt32(r.YearVal), (int)Convert.ToInt32(r.MonthVal)),
                        r => (object)Convert.ToDecimal(r.TotalCost));

                    var kmDict = kmsData.ToDictionary(
                        r => ((int)Convert.ToInt32(r.YearVal), (int)Convert.ToInt32(r.MonthVal)),
                        r => (object)Convert.ToDouble(r.Kilometers));

                    var hoursDict = hoursData.ToDictionary(
                        r => ((int)Convert.ToInt32(r.YearVal), (int)Convert.ToInt32(r.MonthVal)),
                        r => (object)Convert.ToDouble(r.TotalHours));

                    // Produces exactly one entry per window month in chronological order, for
                    // example (2024, 7) labelled "Jul 2024".
                    var trend = monthSequence.Select(my => {
                        string[] monthNames = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
                        string label = $"{monthNames[my.Month - 1]} {my.Year}";
                        
                        // Months with no result rows default to 0 kilometres and 0 cost rather
                        // than being left out.
                        object curKm = kmDict.ContainsKey(my) ? kmDict[my] : 0.0;
                        object curCost = costDict.ContainsKey(my) ? costDict[my] : Convert.ToDecimal(0);

                        // CostPerKm is cost per 1000 km, rounded to 2 places. For example, 5000
                        // cost over 20000 km gives 5000 × 1000 / 20000 = 250.00. CostPerHour
                        // divides by hours, so 5000 over 40 hours gives 125.00. Zero or missing
                        // kilometres or hours yield 0 instead of dividing by zero.
                        return new
                        {
                            Year = my.Year,
                            Month = my.Month,
                            Label = label,
                            TotalCost = curCost,
                            CostPerKm = Convert.ToDouble(curKm) > 0 ? Math.Round(Convert.ToDecimal(curCost) * 1000m / Convert.ToDecimal(curKm), 2) : 0m,
                            CostPerHour = hoursDict.ContainsKey(my) && Convert.ToDouble(hoursDict[my]) > 0 ? Math.Round(Convert.ToDecimal(curCost) / Convert.ToDecimal(hoursDict[my]), 2) : 0m,
                            Kilometers = curKm,
                            IsSelected = false
                        };
                    }).ToList();

                    var vehicleTypes = vehicleTypeData.Select(v =>
                    {
                        // Dapper's dynamic rows implement IDictionary<string, object>, which
                        // allows checking by column name. If a column is absent, the fallback
                        // value is used.
                        var row = (IDictionary<string, object>)v;
                        return new
                        {
                            VehicleType = row.ContainsKey("VehicleType") ? row["VehicleType"] : "Unknown",
                            TotalCost = row.ContainsKey("TotalCost") ? row["TotalCost"] : 0m,
                            JobCount = row.ContainsKey("JobCount") ? row["JobCount"] : 0
                        };
                    }).ToList();

                    // The JSON body carries the 12-entry trend list and one vehicleTypes entry per
                    // label that occurs.
                    return Ok(new { trend, vehicleTypes });
                }
                catch (Exception ex)
                {
                    // Only failures in the queries and result shaping reach this handler, and it
                    // returns the exception message in the 500 body. Errors raised earlier, such
                    // as an invalid anchor date, propagate out of the method.
                    return StatusCode(500, new ApiResponse<string>($"Failed to compile maintenance trends: {ex.Message}"));
                }
            }
            finally
            {
                // This runs on every exit path, so the connection is released whether the method
                // returns data, returns a 500 or throws.
                connection?.Dispose();
            }
        }
    }
}
