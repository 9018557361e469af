/*
 * Builds a twelve-month fleet report that ends at the requested month, or at the current month
 * when none is given, and returns one column of figures per month. The GET action first works out
 * the month windows, oldest first. It then runs one query per data set across the whole span:
 * active vehicle groups, load totals, diesel totals, truck registrations and odometer readings.
 * Each month's column is then filled in memory from those lists. Kilometres come from differences
 * between odometer readings, and net income is revenue minus diesel cost.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend;
using Talnomex.Dashboard.Backend.Database;
using Dapper;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class OwnFleetStatsController : ControllerBase
    {
        /// <summary>
        /// Supplies the connection that all five queries in Get share; it is opened once per
        /// request.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public OwnFleetStatsController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Returns the group descriptions and the month columns as one JSON object. A 400 result
        /// comes back before any database work if the year or month is out of range.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Get([FromQuery] int? year, [FromQuery] int? month)
        {
            var now = DateTime.Today;
            // Each missing part falls back on its own, so a request with only a month uses that
            // month of the current year.
            int anchorYear = year ?? now.Year;
            int anchorMonth = month ?? now.Month;

            // Validation
            if (anchorYear < 2000 || anchorYear > 2100)
                return BadRequest("Invalid year");
            // These range checks also guarantee that the first-of-month DateTime built below
            // cannot throw.
            if (anchorMonth < 1 || anchorMonth > 12)
                return BadRequest("Invalid month");

            var monthsList = new List<MonthInterval>();
            var currentAnchor = new DateTime(anchorYear, anchorMonth, 1);

            // Steps backwards from the anchor month, so an anchor of March collects March back to
            // the previous April.
            for (int i = 0; i < 12; i++)
            {
                monthsList.Add(new MonthInterval
                {
                    Year = currentAnchor.Year,
                    Month = currentAnchor.Month,
                    StartDate = currentAnchor,
                    EndDate = currentAnchor.AddMonths(1).AddDays(-1),
                    Label = currentAnchor.ToString("MMM-yy")
                });
                currentAnchor = currentAnchor.AddMonths(-1);
            }
            // Puts the months oldest first, so First and Last give the start and end of the span.
            monthsList.Reverse();

            var spanStart = monthsList.First().StartDate;
            var spanEnd = monthsList.Last().EndDate;
            // Readings are fetched from one month before the span, so the first month can still
            // find a reading taken before it started.
            var prevStart = spanStart.AddMonths(-1);

            // The using declaration disposes the connection when Get returns.
            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();

            // Groups with a NULL SUSPENDED flag count as active; this list fixes the revenue keys
            // in every column.
            var groups = (await connection.QueryAsync<VehGroupDto>(@"
                SELECT CODE AS Code, DESCRIPTION AS Description 
                FROM vehgroups 
                WHERE COALESCE(SUSPENDED, 'N') != 'Y'
            ")).ToList();

            // Yields at most one row per year, month and vehicle group, counted only for trucks
            // matching the CRNUMBER filter.
            var loadsData = (await connection.QueryAsync<MonthlyGroupLoadDto>(@"
                SELECT 
                    YEAR(l.LOADEDDATE) AS Year,
                    MONTH(l.LOADEDDATE) AS Month,
                    l.VEHGROUP AS VehGroup,
                    COUNT(*) AS Count,
                    SUM(l.CINVTONS) AS Tonnage,
                    SUM(l.CINVSUBT) AS Revenue
                FROM loadcons l
                INNER JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
                WHERE l.CANCEL != 'Y'
                  AND t.CRNUMBER = '999999'
                  AND l.LOADEDDATE >= @StartDate AND l.LOADEDDATE <= @EndDate
                GROUP BY YEAR(l.LOADEDDATE), MONTH(l.LOADEDDATE), l.VEHGROUP
            ", new { StartDate = spanStart, EndDate = spanEnd })).ToList();

            // Invoiced figures replace the ordered amount and litres, and rows are summed per
            // month across all matching trucks.
            var dieselData = (await connection.QueryAsync<MonthlyDieselDto>(@"
                SELECT 
                    YEAR(d.ORDERDATE) AS Year,
                    MONTH(d.ORDERDATE) AS Month,
                    SUM(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END) AS DieselCost,
                    SUM(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICELITERS ELSE d.ORDERLITER END) AS DieselLiters
                FROM dieseltrans d
                INNER JOIN truckinfo t ON d.HORSEREGNO = t.REGISTRATIONO
                WHERE d.CANCELORDER != 'Y'
                  AND t.CRNUMBER = '999999'
                  AND d.ORDERDATE >= @StartDate AND d.ORDERDATE <= @EndDate
                GROUP BY YEAR(d.ORDERDATE), MONTH(d.ORDERDATE)
            ", new { StartDate = spanStart, EndDate = spanEnd })).ToList();

            // Only these registrations are visited in the kilometre loop; readings for other
            // registrations are ignored.
            var truckRegs = (await connection.QueryAsync<string>(@"
                SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999' AND REGISTRATIONO IS NOT NULL AND REGISTRATIONO <> ''
            ")).ToList();

            // Merges three sources of odometer values (loading, offloading and diesel orders) and
            // keeps only positive readings.
            var readingsData = (await connection.QueryAsync<OdoReadingDto>(@"
                SELECT REGNO AS RegistrationNo, LOADEDDATE AS TransactionDate, KILOREADING AS Reading
                FROM loadcons
                WHERE CANCEL != 'Y'
                  AND REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999')
                  AND LOADEDDATE >= @StartDate AND LOADEDDATE <= @EndDate AND KILOREADING > 0
                
                UNION ALL
                
                SELECT REGNO AS RegistrationNo, LOADEDDATE AS TransactionDate, KILOOFFLOAD AS Reading
                FROM loadcons
                WHERE CANCEL != 'Y'
                  AND REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999')
                  AND LOADEDDATE >= @StartDate AND LOADEDDATE <= @EndDate AND KILOOFFLOAD > 0
                
                UNION ALL
                
                SELECT HORSEREGNO AS RegistrationNo, ORDERDATE AS TransactionDate, ODOREADING AS Reading
                FROM dieseltrans
                WHERE CANCELORDER != 'Y'
                  AND HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999')
                  AND ORDERDATE >= @StartDate AND ORDERDATE <= @EndDate AND ODOREADING > 0
            ", new { StartDate = prevStart, EndDate = spanEnd })).ToList();

            // Group readings by registration dict for quick access
            var readingsDict = readingsData
                .GroupBy(r => r.RegistrationNo)
                .ToDictionary(g => g.Key, g => g.OrderBy(r => r.TransactionDate).ToList());

            // Holds one entry per month, in the same oldest-first order as monthsList.
            var mergedColumns = new List<ReportColumnDto>();

            foreach (var monthInt in monthsList)
            {
                var col = new ReportColumnDto
                {
                    MonthLabel = monthInt.Label,
                    Year = monthInt.Year,
                    Month = monthInt.Month
                };

                var monthLoads = loadsData.Where(l => l.Year == monthInt.Year && l.Month == monthInt.Month).ToList();
                // FirstOrDefault is enough because the diesel query returns at most one row per
                // month; a missing month gives zeros below.
                var monthDiesel = dieselData.FirstOrDefault(d => d.Year == monthInt.Year && d.Month == monthInt.Month);

                // Counts and tonnage include every vehicle group, but revenue below only sums the
                // active groups in groups.
                col.TotalLoadsCount = monthLoads.Sum(l => l.Count);
                col.TotalTonnages = monthLoads.Sum(l => (double)l.Tonnage);
                col.TotalDieselCost = monthDiesel != null ? (double)monthDiesel.DieselCost : 0;
                col.TotalDieselLiters = monthDiesel != null ? (double)monthDiesel.DieselLiters : 0;

                foreach (var vg in groups)
                {
                    // Each active group gets an entry, set to 0 when it had no loads that month,
                    // so every column has the same keys.
                    var gl = monthLoads.FirstOrDefault(l => l.VehGroup == vg.Code);
                    double groupRevenue = gl != null ? (double)gl.Revenue : 0;
                    col.RevenuePerGroup[vg.Description] = groupRevenue;
                    col.TotalRevenue += groupRevenue;
                }

                col.NetIncome = col.TotalRevenue - col.TotalDieselCost;

                // Calculate Kilometers: sum of diff per truck during this month
                double monthlyKm = 0;
                // Adds up each truck's distance for the month from its positive readings.
                foreach (var reg in truckRegs)
                {
                    if (readingsDict.TryGetValue(reg, out var readings))
                    {
                        // start-of-month reading (before month start)
                        var beforeMonth = readings.Where(r => r.TransactionDate < monthInt.StartDate).ToList();
                        // Takes the highest reading before the month, not the latest one, so a low
                        // stray reading cannot lower the starting point.
                        int startReading = beforeMonth.Any() ? beforeMonth.Max(r => r.Reading) : 0;

                        // end-of-month reading (up to month end)
                        var upToMonthEnd = readings.Where(r => r.TransactionDate <= monthInt.EndDate).ToList();
                        // Also counts readings from earlier months, so a truck with no readings
                        // this month gets endReading equal to startReading and adds nothing.
                        int endReading = upToMonthEnd.Any() ? upToMonthEnd.Max(r => r.Reading) : 0;

                        // For example, a start of 120000 and an end of 123500 add 3500 km; a lower
                        // or equal end adds nothing.
                        if (endReading > 0 && startReading > 0 && endReading > startReading)
                        {
                            monthlyKm += (endReading - startReading);
                        }
                        else if (endReading > 0 && startReading == 0)
                        {
                            // Fallback to minimum reading within the month if no historic anchor
                            var withinMonth = readings.Where(r => r.TransactionDate >= monthInt.StartDate && r.TransactionDate <= monthInt.EndDate).ToList();
                            // With no reading before the month, the month's lowest reading is used
                            // as the start, for example a minimum of 50000 and an end of 51200
                            // give 1200.
                            int minReading = withinMonth.Any() ? withinMonth.Min(r => r.Reading) : 0;
                            if (minReading > 0 && endReading > minReading)
                            {
                                monthlyKm += (endReading - minReading);
                            }
                        }
                    }
                }
                col.TotalKilometers = monthlyKm;

                mergedColumns.Add(col);
            }

            // Keeps the query's order so the client can lay out the revenue rows in a fixed order.
            var groupDescriptions = groups.Select(g => g.Description).ToList();

            return Ok(new
            {
                GroupDescriptions = groupDescriptions,
                Columns = mergedColumns
            });
        }

        /// <summary>
        /// One calendar month of the report window, whose start and end dates bound the in-memory
        /// filters.
        /// </summary>
        private class MonthInterval
        {
            public int Year { get; set; }
            public int Month { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public string Label { get; set; } = string.Empty;
        }

        /// <summary>
        /// Active vehicle group; Code is matched against the group on each load, and Description
        /// becomes the revenue key.
        /// </summary>
        private class VehGroupDto
        {
            public int Code { get; set; }
            public string Description { get; set; } = string.Empty;
        }

        /// <summary>
        /// One grouped row from the loads query; Tonnage and Revenue are sums.
        /// </summary>
        private class MonthlyGroupLoadDto
        {
            public int Year { get; set; }
            public int Month { get; set; }
            public int VehGroup { get; set; }
            public int Count { get; set; }
            public decimal Tonnage { get; set; }
            public decimal Revenue { get; set; }
        }

        /// <summary>
        /// Monthly diesel totals across all matching trucks.
        /// </summary>
        private class MonthlyDieselDto
        {
            public int Year { get; set; }
            public int Month { get; set; }
            public decimal DieselCost { get; set; }
            public decimal DieselLiters { get; set; }
        }

        /// <summary>
        /// A single odometer value with the date of the transaction it came from.
        /// </summary>
        private class OdoReadingDto
        {
            public string RegistrationNo { get; set; } = string.Empty;
            public DateTime TransactionDate { get; set; }
            public int Reading { get; set; }
        }

        /// <summary>
        /// One month in the response; TotalRevenue is the sum of the RevenuePerGroup values.
        /// </summary>
        private class ReportColumnDto
        {
            public int Year { get; set; }
            public int Month { get; set; }
            public string MonthLabel { get; set; } = string.Empty;
            public Dictionary<string, double> RevenuePerGroup { get; set; } = new();
            public double TotalRevenue { get; set; }
            public double NetIncome { get; set; }
            public double TotalDieselCost { get; set; }
            public double TotalDieselLiters { get; set; }
            public double TotalTonnages { get; set; }
            public int TotalLoadsCount { get; set; }
            public double TotalKilometers { get; set; }
        }
    }
}
