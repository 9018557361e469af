/*
 * Builds a day-by-day delivery trend for contract fulfilment over a date window, returned as a
 * list of chart points. A private helper turns the query's month/year or start/end values into an
 * inclusive day range, defaulting to the current month. GetTrends sums the active allocation
 * targets that overlap that range, then fetches per-day delivered tonnage and load counts split
 * into own and subcontracted. It then walks every day of the range to build cumulative, seven-day
 * moving-average and straight-line planned values. Both queries share one parameter bag, so
 * filters bound for the first query also bind in the second.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/contract-fulfillment")]
    public partial class ContractFulfillmentReportController : ControllerBase
    {
        /// <summary>
        /// Injected factory; each request opens its own connection from it and disposes it when the
        /// action ends.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public ContractFulfillmentReportController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Month plus Year wins over StartDate plus EndDate, and a pair is used only when both
        /// halves are present; for example Month=2, Year=2024 yields 1 Feb to 29 Feb. Explicit
        /// dates are cut to midnight, so both ends are whole days.
        /// </summary>
        private (DateTime StartDate, DateTime EndDate) ResolveDateRange(FulfillmentFilterRequest req)
        {
            if (req.Month.HasValue && req.Year.HasValue)
            {
                int daysInMonth = DateTime.DaysInMonth(req.Year.Value, req.Month.Value);
                return (new DateTime(req.Year.Value, req.Month.Value, 1), new DateTime(req.Year.Value, req.Month.Value, daysInMonth));
            }
            if (req.StartDate.HasValue && req.EndDate.HasValue)
            {
                return (req.StartDate.Value.Date, req.EndDate.Value.Date);
            }

            // The fallback reads local server time, not UTC.
            var now = DateTime.Now;
            int currentDaysInMonth = DateTime.DaysInMonth(now.Year, now.Month);
            return (new DateTime(now.Year, now.Month, 1), new DateTime(now.Year, now.Month, currentDaysInMonth));
        }

        [HttpGet("trends")]
        public async Task<IActionResult> GetTrends([FromQuery] FulfillmentFilterRequest req)
        {
            var (startDate, endDate) = ResolveDateRange(req);
            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. Build SQL conditions for ALLOCATIONS query
            var allocWhereClauses = new List<string> 
            { 
                "a.status = 'Active'", 
                "a.start_date <= @EndDate", 
                "a.end_date >= @StartDate"
            };
            // This bag is passed to the deliveries query too, so every parameter added here is
            // visible there.
            var allocParams = new DynamicParameters();
            allocParams.Add("StartDate", startDate);
            allocParams.Add("EndDate", endDate);

            // A blank or whitespace-only code means no customer filter; otherwise the trimmed
            // value is bound.
            if (!string.IsNullOrWhiteSpace(req.DebCode))
            {
                allocWhereClauses.Add("a.deb_code = @DebCode");
                allocParams.Add("DebCode", req.DebCode.Trim());
            }

            // Zero or a negative contract number is treated as no contract filter.
            if (req.ContractNo.HasValue && req.ContractNo.Value > 0)
            {
                allocWhereClauses.Add("a.contract_no = @ContractNo");
                allocParams.Add("ContractNo", req.ContractNo.Value);
            }

            string allocWhereString = "WHERE " + string.Join(" AND ", allocWhereClauses);

            // Sum target tons from contracts ledger bounded by dates
            string allocSql = $@"SELECT COALESCE(SUM(a.target_tonnage), 0) FROM contract_tonnage_allocations a {allocWhereString};";
            // COALESCE makes an empty match return 0 rather than null, so the decimal scalar is
            // safe to read.
            decimal totalTargetTons = await connection.ExecuteScalarAsync<decimal>(allocSql, allocParams);

            // 2. Build SQL conditions for DELIVERIES (LOADCONS) query
            var loadWhereClauses = new List<string> 
            { 
                "lc.CANCEL != 'Y'",
                "(lc.OFFLOADED = 'Y' OR lc.COMPLETED = 'Y')",
                "lc.OFFLOADEDDATE >= @StartDate",
                "lc.OFFLOADEDDATE < @EndDateExclusive"
            };
            // The exclusive bound is the day after EndDate, so offloads at any time of day on the
            // last day are counted even when OFFLOADEDDATE carries a time part.
            allocParams.Add("EndDateExclusive", endDate.AddDays(1));

            // These clauses reuse @DebCode and @ContractNo already bound above; the conditions
            // match the allocation ones, so every referenced name exists.
            if (!string.IsNullOrWhiteSpace(req.DebCode))
            {
                loadWhereClauses.Add("lc.DEBCODE = @DebCode");
            }
            if (req.ContractNo.HasValue && req.ContractNo.Value > 0)
            {
                loadWhereClauses.Add("lc.CONTRACTNO = @ContractNo");
            }

            string loadWhereString = "WHERE " + string.Join(" AND ", loadWhereClauses);

            // Aggregate delivered tonnage grouped by day
            string advancedDailySql = $@"
                SELECT 
                    DATE(lc.OFFLOADEDDATE) AS OffloadDate,
                    SUM(CASE WHEN (lc.SUBCODE IS NULL OR TRIM(lc.SUBCODE) = '' OR UPPER(TRIM(lc.SUBCODE)) IN ('NONE', '999999', '0')) THEN lc.CINVTONS ELSE 0 END) AS OwnTons,
                    SUM(CASE WHEN (lc.SUBCODE IS NOT NULL AND TRIM(lc.SUBCODE) != '' AND UPPER(TRIM(lc.SUBCODE)) NOT IN ('NONE', '999999', '0')) THEN lc.CINVTONS ELSE 0 END) AS SubsTons,
                    SUM(CASE WHEN (lc.SUBCODE IS NULL OR TRIM(lc.SUBCODE) = '' OR UPPER(TRIM(lc.SUBCODE)) IN ('NONE', '999999', '0')) THEN 1 ELSE 0 END) AS OwnLoads,
                    SUM(CASE WHEN (lc.SUBCODE IS NOT NULL AND TRIM(lc.SUBCODE) != '' AND UPPER(TRIM(lc.SUBCODE)) NOT IN ('NONE', '999999', '0')) THEN 1 ELSE 0 END) AS SubsLoads
                FROM loadcons lc
                {loadWhereString}
                GROUP BY DATE(lc.OFFLOADEDDATE)
                ORDER BY OffloadDate ASC;";

            // A load counts as own when SUBCODE is null, blank, or one of the listed values after
            // trimming and upper-casing; every other load counts as subcontracted.
            var dailyDeliveriesRaw = await connection.QueryAsync<dynamic>(advancedDailySql, allocParams);
            // The keys use the same yyyy-MM-dd format as the loop below. Grouping by DATE gives
            // one row per day, so no key repeats.
            var dailyDeliveriesMap = dailyDeliveriesRaw.ToDictionary(r => ((DateTime)r.OffloadDate).ToString("yyyy-MM-dd"), r => r);

            // The range is inclusive, so 1 Jan to 31 Jan gives 30 + 1 = 31 days.
            int totalDaysInPeriod = (int)(endDate - startDate).TotalDays + 1;
            var chartPoints = new List<DailyTrendPointDto>();
            decimal cumulative = 0m;
            var rollingWindow = new Queue<decimal>();

            for (int i = 0; i < totalDaysInPeriod; i++)
            {
                DateTime currentDate = startDate.AddDays(i);
                string dateStr = currentDate.ToString("yyyy-MM-dd");

                decimal dayOwn = 0m;
                decimal daySubs = 0m;
                int dayOwnLoads = 0;
                int daySubsLoads = 0;

                // A day with no deliveries keeps all four values at zero, so the range still gets
                // a point for every day.
                if (dailyDeliveriesMap.TryGetValue(dateStr, out var row))
                {
                    // The null fallbacks cover sums the database returns as null.
                    dayOwn = (decimal)(row.OwnTons ?? 0m);
                    daySubs = (decimal)(row.SubsTons ?? 0m);
                    dayOwnLoads = (int)(row.OwnLoads ?? 0);
                    daySubsLoads = (int)(row.SubsLoads ?? 0);
                }

                cumulative += (dayOwn + daySubs);

                // The queue holds at most the last seven daily totals; early days average fewer
                // values, so day 3 averages three.
                rollingWindow.Enqueue(dayOwn + daySubs);
                if (rollingWindow.Count > 7)
                {
                    rollingWindow.Dequeue();
                }
                decimal movingAvg = Math.Round(rollingWindow.Average(), 1);

                // The target is spread evenly across the days: 310 tons over 31 days is 10 per
                // day, so day 5 plans 50.0. With no target, the line stays at 0.
                decimal plannedTrajectory = totalTargetTons > 0 
                    ? Math.Round((totalTargetTons / totalDaysInPeriod) * (i + 1), 1) 
                    : 0m;

                chartPoints.Add(new DailyTrendPointDto
                {
                    Date = dateStr,
                    DayOfWeek = currentDate.ToString("ddd"),
                    DailyOwnTons = Math.Round(dayOwn, 1),
                    DailySubsTons = Math.Round(daySubs, 1),
                    DailyOwnLoads = dayOwnLoads,
                    DailySubsLoads = daySubsLoads,
                    CumulativeDeliveredTons = Math.Round(cumulative, 1),
                    PlannedTrajectoryTons = plannedTrajectory,
                    TargetTonsLine = totalTargetTons,
                    MovingAverageTons = movingAvg
                });
            }

            return Ok(chartPoints);
        }
    }
}
