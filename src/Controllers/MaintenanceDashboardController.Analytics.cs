/*
 * Serves a GET endpoint that reports maintenance cost per maintenance group, together with a fleet
 * kilometre total and a total job-card duration, under one shared set of query filters. The
 * filters become two SQL clauses through BuildWhereClause and BuildKiloWhereClause. A
 * month-aligned date window is then derived from whichever filters are present. Three queries run
 * in turn on one connection, and each group's cost is divided by the single fleet kilometre total.
 * Exceptions raised while running the queries are turned into a 500 response that carries the
 * exception message.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceDashboardController : ControllerBase
    {
        /// <summary>
        /// Every filter reaches both clause builders except jobcardtypes, jobcostdescs and
        /// suppliers, which only reach the cost and duration clause, so the kilometre total ignores
        /// those three.
        /// </summary>
        [HttpGet("analytics")]
        public async Task<IActionResult> GetAnalytics(
            [FromQuery] List<int>? financialYears,
            [FromQuery] List<int>? years,
            [FromQuery] List<int>? months,
            [FromQuery] List<string>? fleetNos,
            [FromQuery] List<int>? categories,
            [FromQuery] List<int>? groups,
            [FromQuery] List<int>? maintenancegroups,
            [FromQuery] List<int>? jobcardtypes,
            [FromQuery] List<int>? jobcostdescs,
            [FromQuery] List<string>? suppliers,
            [FromQuery] DateTime? fromDate = null,
            [FromQuery] DateTime? toDate = null)
        {
            // The using declaration disposes the connection when the method returns, and all three
            // queries share it.
            using var connection = _dbConnectionFactory.CreateConnection();

            // The same clause and parameter bag are interpolated into both the cost query and the
            // duration query, so those two always see identical filters.
            var (analyticsWhere, parameters) = BuildWhereClause(
                financialYears, years, months, fleetNos, categories, groups, maintenancegroups, 
                jobcardtypes, jobcostdescs, suppliers, fromDate, toDate);

            var (kiloWhere, kiloParameters) = BuildKiloWhereClause(
                financialYears, years, months, fleetNos, categories, groups, maintenancegroups, 
                fromDate, toDate);

            // Every branch below overwrites these values, and the branch order sets the priority:
            // an explicit date range wins, then years with months, then financial years, then
            // plain years, then the current calendar year.
            DateTime startDate = DateTime.Today;
            DateTime endDate = DateTime.Today;

            if (fromDate.HasValue && toDate.HasValue)
            {
                // Widens the range to whole months, e.g. 2024-03-15 to 2024-05-10 becomes
                // 2024-03-01 to 2024-05-31.
                startDate = new DateTime(fromDate.Value.Year, fromDate.Value.Month, 1);
                endDate = new DateTime(toDate.Value.Year, toDate.Value.Month, DateTime.DaysInMonth(toDate.Value.Year, toDate.Value.Month));
            }
            else if (years != null && years.Count > 0 && months != null && months.Count > 0)
            {
                // Minimum year and minimum month are taken independently, e.g. years {2023, 2024}
                // with months {11, 2} give 2023-02-01 to 2024-11-30, which also covers months that
                // were not selected.
                int minYear = years.Min();
                int minMonth = months.Min();
                int maxYear = years.Max();
                int maxMonth = months.Max();
                startDate = new DateTime(minYear, minMonth, 1);
                endDate = new DateTime(maxYear, maxMonth, DateTime.DaysInMonth(maxYear, maxMonth));
            }
            else if (financialYears != null && financialYears.Count > 0)
            {
                int minFy = financialYears.Min();
                int maxFy = financialYears.Max();
                // A financial year runs from March to the end of the next February, e.g. FY 2023
                // gives 2023-03-01 to 2024-02-29, since DaysInMonth accounts for the leap year.
                startDate = new DateTime(minFy, 3, 1);
                endDate = new DateTime(maxFy + 1, 2, DateTime.DaysInMonth(maxFy + 1, 2));
            }
            else if (years != null && years.Count > 0)
            {
                // Whole calendar years from January of the earliest year to December of the
                // latest.
                int minYear = years.Min();
                int maxYear = years.Max();
                startDate = new DateTime(minYear, 1, 1);
                endDate = new DateTime(maxYear, 12, 31);
            }
            else
            {
                // With no usable filter, the window is the current calendar year.
                startDate = new DateTime(DateTime.Today.Year, 1, 1);
                endDate = new DateTime(DateTime.Today.Year, 12, 31);
            }

            // Only the kilometre query gets these. Its month generator adds n months to
            // StartKiloDate for n from 0 to 999 and keeps months not past EndKiloDate. Because
            // startDate is always a 1st, each generated value is the 1st of a month, and windows
            // longer than 1000 months are cut at 1000.
            kiloParameters.Add("StartKiloDate", startDate);
            kiloParameters.Add("EndKiloDate", endDate);

            // Builds one row per vehicle per month by crossing trucks and trailers carrying a
            // fixed company code with the generated months. The first matching case gives that
            // row's kilometres: a positive dashkilos end minus start; else the highest diesel or
            // job-card odometer minus the dashkilos start; else the diesel maximum minus minimum
            // odometer for the month; else summed positive load consignment distances; else 0.
            // kiloWhere filters rows before grouping, and the outer SUM totals all rows, with
            // COALESCE giving 0 when none exist.
            var kiloCalcQuery = $@"
                SELECT COALESCE(SUM(v_km.Kilometers), 0)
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
                                SELECT u.d + 10 * t.d + 100 * h.d AS n
                                FROM (SELECT 0 d UNION ALL SELECT 1 UNION ALL SELECT 2 UNION ALL SELECT 3 UNION ALL SELECT 4 UNION ALL
                                      SELECT 5 UNION ALL SELECT 6 UNION ALL SELECT 7 UNION ALL SELECT 8 UNION ALL SELECT 9) u
                                CROSS JOIN (SELECT 0 d UNION ALL SELECT 1 UNION ALL SELECT 2 UNION ALL SELECT 3 UNION ALL SELECT 4 UNION ALL
                                      SELECT 5 UNION ALL SELECT 6 UNION ALL SELECT 7 UNION ALL SELECT 8 UNION ALL SELECT 9) t
                                CROSS JOIN (SELECT 0 d UNION ALL SELECT 1 UNION ALL SELECT 2 UNION ALL SELECT 3 UNION ALL SELECT 4 UNION ALL
                                      SELECT 5 UNION ALL SELECT 6 UNION ALL SELECT 7 UNION ALL SELECT 8 UNION ALL SELECT 9) h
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
                    {kiloWhere}
                    GROUP BY tk.REGISTRATIONO, m.Y, m.M
                ) v_km";

            // Sums TOTALEXCL per maintenance group of each detail line's job type, and detail
            // lines without a group fall under 'Unassigned'. LaborCost and MaterialCost are
            // constant zeros. JobCount counts distinct job cards per group, so a card with lines
            // in two groups counts in both.
            var analyticsQuery = $@"
                SELECT 
                    COALESCE(mg.Description, 'Unassigned') AS SectionName,
                    COALESCE(SUM(d.TOTALEXCL), 0) AS TotalCost,
                    0.00 AS LaborCost,
                    0.00 AS MaterialCost,
                    COUNT(DISTINCT j.JOBCARDNO) AS JobCount
                FROM jobcarddetail d
                JOIN jobcards j ON d.JOBCARDNO = j.JOBCARDNO
                LEFT JOIN jobcardtypes t ON d.jobtypeselection = t.autono
                LEFT JOIN Maintenancegroups mg ON t.Maintgroup = mg.autono
                LEFT JOIN purchorder p ON j.ORDERNO = p.ORDERNO
                {analyticsWhere}
                GROUP BY mg.Description, t.Maintgroup
                ORDER BY TotalCost DESC";

            // Adds up, in seconds, the time from each job card's date to its end date, or to the
            // current time when no end date is set. Cards dated before 2000-01-01 add 0. The IN
            // subquery applies the cost filter but counts each card once, however many detail
            // lines match.
            var durationQuery = $@"
                SELECT COALESCE(SUM(CASE WHEN j.JOBCARDDATE >= '2000-01-01' THEN TIMESTAMPDIFF(SECOND, j.JOBCARDDATE, COALESCE(j.JOBCARDENDDATE, NOW())) ELSE 0 END), 0)
                FROM jobcards j
                WHERE j.JOBCARDNO IN (
                    SELECT DISTINCT j.JOBCARDNO
                    FROM jobcards j
                    JOIN jobcarddetail d ON d.JOBCARDNO = j.JOBCARDNO
                    LEFT JOIN jobcardtypes t ON d.jobtypeselection = t.autono
                    LEFT JOIN Maintenancegroups mg ON t.Maintgroup = mg.autono
                    LEFT JOIN purchorder p ON j.ORDERNO = p.ORDERNO
                    {analyticsWhere}
                )";

            try
            {
                // Queries run one after another on the shared connection, each allowed 120
                // seconds.
                int totalKilometers = await connection.ExecuteScalarAsync<int>(kiloCalcQuery, kiloParameters, commandTimeout: 120);
                long totalTimeSpentSeconds = await connection.ExecuteScalarAsync<long>(durationQuery, parameters, commandTimeout: 120);

                var result = await connection.QueryAsync<dynamic>(analyticsQuery, parameters, commandTimeout: 120);
                var resultList = result;
                // Select is deferred, so this projection runs when the response is enumerated for
                // serialisation.
                var responseData = resultList.Select(x => 
                {
                    // Dapper's dynamic rows expose their columns as a dictionary keyed by the SQL
                    // aliases.
                    var dict = (IDictionary<string, object>)x;
                    decimal cost = Convert.ToDecimal(dict["TotalCost"]);
                    decimal labour = Convert.ToDecimal(dict["LaborCost"]);
                    decimal mat = Convert.ToDecimal(dict["MaterialCost"]);
                    int count = Convert.ToInt32(dict["JobCount"]);
                    string section = Convert.ToString(dict["SectionName"])!;

                    // E.g. cost 5000 over 20000 km gives 0.25, rounded to 4 places below. Zero
                    // kilometres yields 0 instead of dividing by zero.
                    double costPerKilo = totalKilometers > 0 ? (double)(cost / totalKilometers) : 0.0;

                    return new
                    {
                        SectionName = section,
                        TotalCost = cost,
                        LaborCost = labour,
                        MaterialCost = mat,
                        JobCount = count,
                        CostPerKilo = Math.Round(costPerKilo, 4)
                    };
                });

                // The response pairs the two fleet-wide totals with the per-group sections,
                // ordered by descending cost.
                return Ok(new 
                { 
                    TotalKilometers = totalKilometers,
                    TotalTimeSpentSeconds = totalTimeSpentSeconds,
                    Sections = responseData 
                });
            }
            catch (Exception ex)
            {
                // The exception message is appended to a fixed prefix and returned in the response
                // body.
                return StatusCode(500, new { Error = "Failed to compile maintenance analytics: " + ex.Message });
            }
        }
    }
}
