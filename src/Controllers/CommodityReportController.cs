/*
 * Serves a monthly tonnage report per commodity for a date range. Get normalizes the range and
 * builds one header per calendar month. It then runs two Dapper queries on one connection: one for
 * commodity names linked to contracts, one for non-cancelled loads in the range with their month
 * key, commodity, tons and sub-code. Loads are summed into a commodity-by-month map split into
 * own-fleet and sub-fleet tons. Rows, per-month footer sums and period grand totals are built from
 * that map, rounded to three decimals, and commodities with zero tonnage in the period are
 * dropped.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/reports/commodity-monthly")]
    public class CommodityReportController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;

        public CommodityReportController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        [HttpGet]
        public async Task<IActionResult> Get([FromQuery] DateTime? startDate = null, [FromQuery] DateTime? endDate = null)
        {
            DateTime now = DateTime.Now;
            DateTime sDate = startDate ?? new DateTime(now.Year, 1, 1);
            DateTime eDate = endDate ?? now.Date;

            if (sDate > eDate)
            {
                var temp = sDate;
                sDate = eDate;
                eDate = temp;
            }

            sDate = sDate.Date;
            // Moving the end to the last tick of its day lets a load at 23:59 on the end date
            // still pass the <= filter in loadsSql.
            eDate = eDate.Date.AddDays(1).AddTicks(-1); // inclusive end of day

            // 1. Build month columns
            var months = new List<MonthHeaderDto>();
            // Headers run from the first of the start month to the first of the end month,
            // inclusive; a range from the 20th of March to the 5th of May yields March, April and
            // May.
            DateTime current = new DateTime(sDate.Year, sDate.Month, 1);
            DateTime last = new DateTime(eDate.Year, eDate.Month, 1);

            while (current <= last)
            {
                months.Add(new MonthHeaderDto
                {
                    Key = current.ToString("yyyy-MM"),
                    Label = current.ToString("MMM yyyy"),
                    Year = current.Year,
                    Month = current.Month
                });
                current = current.AddMonths(1);
            }

            using IDbConnection connection = _dbConnectionFactory.CreateConnection();

            // 2. Fetch active commodities directly from commodities table that are tied to at least one contract
            string contractCommoditiesSql = @"
                SELECT DISTINCT TRIM(cm.NAME) AS Name
                FROM commodities cm
                JOIN contracts c ON c.COMMODITIESNO = cm.NO
                WHERE cm.NAME IS NOT NULL AND TRIM(cm.NAME) != ''
                ORDER BY Name ASC";
            // The query trims and deduplicates names; its ordering is lost because the names are
            // re-sorted after merging with load names.
            var contractCommodityNames = (await connection.QueryAsync<string>(contractCommoditiesSql)).ToList();

            // 3. Fetch Loads in the selected period, resolving commodity from contract or direct load assignment
            string loadsSql = @"
                SELECT 
                    DATE_FORMAT(l.LOADEDDATE, '%Y-%m') AS MonthKey,
                    TRIM(COALESCE(cm1.NAME, cm2.NAME, 'Unspecified Commodity')) AS CommodityName,
                    COALESCE(l.CINVTONS, 0) AS Tons,
                    l.SUBCODE AS SubCode
                FROM loadcons l
                LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                LEFT JOIN commodities cm1 ON l.COMMODITIESNO = cm1.NO
                LEFT JOIN commodities cm2 ON c.COMMODITIESNO = cm2.NO
                WHERE COALESCE(l.CANCEL, 'N') != 'Y'
                  AND l.LOADEDDATE >= @StartDate AND l.LOADEDDATE <= @EndDate";

            // DATE_FORMAT gives each load a year-month MonthKey in the same shape as the header
            // Key, so lookups by month.Key find it; loads with no commodity on the load or its
            // contract get a fixed placeholder name.
            var loads = (await connection.QueryAsync<LoadItemDto>(loadsSql, new { StartDate = sDate, EndDate = eDate })).ToList();

            // 4. Group active commodity names (combine database fetches and active ones in selected period)
            var allCommodityNamesSet = new HashSet<string>(contractCommodityNames, StringComparer.OrdinalIgnoreCase);
            // Contract names seed a case-insensitive set, so a load name differing only in case
            // merges with them and the first spelling is kept; whitespace-only load names are
            // skipped.
            foreach (var load in loads)
            {
                if (!string.IsNullOrWhiteSpace(load.CommodityName))
                {
                    allCommodityNamesSet.Add(load.CommodityName);
                }
            }

            var activeCommodityNames = allCommodityNamesSet.OrderBy(c => c).ToList();

            // 5. Aggregate load tonnage
            var commodityMonthlyTotals = new Dictionary<string, Dictionary<string, MonthTonnageDto>>(StringComparer.OrdinalIgnoreCase);

            // The outer map ignores case on commodity names, like the set above, so each sorted
            // name finds its entry.
            foreach (var load in loads)
            {
                // Loads with no month key, or whose trimmed commodity name is empty, are left out
                // of every total.
                if (string.IsNullOrEmpty(load.MonthKey) || string.IsNullOrEmpty(load.CommodityName)) continue;

                if (!commodityMonthlyTotals.TryGetValue(load.CommodityName, out var monthMap))
                {
                    monthMap = new Dictionary<string, MonthTonnageDto>();
                    commodityMonthlyTotals[load.CommodityName] = monthMap;
                }

                if (!monthMap.TryGetValue(load.MonthKey, out var stats))
                {
                    stats = new MonthTonnageDto();
                    monthMap[load.MonthKey] = stats;
                }

                stats.TotalTons += load.Tons;

                // Own Fleet = SUBCODE = '999999'
                bool isOwnFleet = load.SubCode != null && load.SubCode.Trim() == "999999";
                // Each load adds to the total and to exactly one fleet figure, so before rounding
                // TotalTons equals OwnFleetTons plus SubFleetTons; a null or any other sub-code
                // counts as sub fleet.
                if (isOwnFleet)
                {
                    stats.OwnFleetTons += load.Tons;
                }
                else
                {
                    stats.SubFleetTons += load.Tons;
                }
            }

            // 6. Construct data rows and footer sums
            var resultRows = new List<CommodityRowDto>();
            // Footer entries exist for every month up front, so months with no tonnage still
            // appear with zeros.
            var footerSum = months.ToDictionary(m => m.Key, m => new MonthTonnageDto());
            decimal periodGrandTotal = 0m;
            decimal periodOwnFleetGrandTotal = 0m;
            decimal periodSubFleetGrandTotal = 0m;

            foreach (var commodityName in activeCommodityNames)
            {
                var monthlyDataForRow = new Dictionary<string, MonthTonnageDto>();
                decimal rowTotal = 0m;
                decimal rowOwnTotal = 0m;
                decimal rowSubTotal = 0m;

                foreach (var month in months)
                {
                    MonthTonnageDto stats;
                    // A month with no loads for this commodity gets a fresh zero entry; an
                    // existing entry from the aggregation map is rounded in place and reused in
                    // the response.
                    if (!commodityMonthlyTotals.TryGetValue(commodityName, out var monthMap) || !monthMap.TryGetValue(month.Key, out stats))
                    {
                        stats = new MonthTonnageDto();
                    }

                    // Round to 3 decimals
                    stats.TotalTons = Math.Round(stats.TotalTons, 3);
                    stats.OwnFleetTons = Math.Round(stats.OwnFleetTons, 3);
                    stats.SubFleetTons = Math.Round(stats.SubFleetTons, 3);

                    monthlyDataForRow[month.Key] = stats;

                    // Row totals add the already rounded cells so they match the values shown in
                    // the row, and are rounded again after the loop.
                    rowTotal += stats.TotalTons;
                    rowOwnTotal += stats.OwnFleetTons;
                    rowSubTotal += stats.SubFleetTons;
                }

                rowTotal = Math.Round(rowTotal, 3);
                rowOwnTotal = Math.Round(rowOwnTotal, 3);
                rowSubTotal = Math.Round(rowSubTotal, 3);

                // Commodities known only from the contract query, or whose tons cancel out to
                // zero, get no row and add nothing to the footer or grand totals.
                if (rowTotal != 0m) // only display rows that have tonnage in this specific period
                {
                    // Only kept rows feed the footer, so each footer month is the sum of the
                    // displayed cells in that column.
                    foreach (var month in months)
                    {
                        var stats = monthlyDataForRow[month.Key];
                        var footer = footerSum[month.Key];
                        footer.TotalTons += stats.TotalTons;
                        footer.OwnFleetTons += stats.OwnFleetTons;
                        footer.SubFleetTons += stats.SubFleetTons;
                    }

                    resultRows.Add(new CommodityRowDto
                    {
                        CommodityName = commodityName,
                        MonthlyData = monthlyDataForRow,
                        PeriodTotalTons = rowTotal,
                        PeriodOwnFleetTons = rowOwnTotal,
                        PeriodSubFleetTons = rowSubTotal
                    });

                    periodGrandTotal += rowTotal;
                    periodOwnFleetGrandTotal += rowOwnTotal;
                    periodSubFleetGrandTotal += rowSubTotal;
                }
            }

            // Round footer values
            foreach (var key in footerSum.Keys)
            {
                // Footer cells add rounded values, and rounding again keeps them at three
                // decimals.
                footerSum[key].TotalTons = Math.Round(footerSum[key].TotalTons, 3);
                footerSum[key].OwnFleetTons = Math.Round(footerSum[key].OwnFleetTons, 3);
                footerSum[key].SubFleetTons = Math.Round(footerSum[key].SubFleetTons, 3);
            }

            // Dates are formatted without time, so the adjusted end shows as the requested end
            // day.
            return Ok(new
            {
                StartDate = sDate.ToString("yyyy-MM-dd"),
                EndDate = eDate.ToString("yyyy-MM-dd"),
                Months = months,
                Commodities = resultRows,
                FooterTotals = new
                {
                    MonthlySums = footerSum,
                    PeriodGrandTotal = Math.Round(periodGrandTotal, 3),
                    PeriodOwnFleetGrandTotal = Math.Round(periodOwnFleetGrandTotal, 3),
                    PeriodSubFleetGrandTotal = Math.Round(periodSubFleetGrandTotal, 3)
                }
            });
        }

        /// <summary>
        /// Key has the same year-month form as load month keys and the keys of row and footer data;
        /// Label is only for display.
        /// </summary>
        public class MonthHeaderDto
        {
            public string Key { get; set; } = string.Empty;
            public string Label { get; set; } = string.Empty;
            public int Year { get; set; }
            public int Month { get; set; }
        }

        /// <summary>
        /// One load row from the database, in the shape that loadsSql returns.
        /// </summary>
        public class LoadItemDto
        {
            /// <summary>
            /// Property names match the column aliases in loadsSql, which Dapper maps by name.
            /// </summary>
            public string MonthKey { get; set; } = string.Empty;
            public string CommodityName { get; set; } = string.Empty;
            public decimal Tons { get; set; }
            public string? SubCode { get; set; }
        }

        public class MonthTonnageDto
        {
            public decimal TotalTons { get; set; }
            public decimal OwnFleetTons { get; set; }
            public decimal SubFleetTons { get; set; }
        }

        public class CommodityRowDto
        {
            public string CommodityName { get; set; } = string.Empty;
            /// <summary>
            /// Keyed by month header Key, with one entry for every header.
            /// </summary>
            public Dictionary<string, MonthTonnageDto> MonthlyData { get; set; } = new();
            public decimal PeriodTotalTons { get; set; }
            public decimal PeriodOwnFleetTons { get; set; }
            public decimal PeriodSubFleetTons { get; set; }
        }
    }
}
