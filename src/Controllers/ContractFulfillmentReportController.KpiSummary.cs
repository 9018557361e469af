/*
 * Builds a fulfilment KPI snapshot for a date range from two aggregate queries: one over contract
 * tonnage allocations (targets) and one over load records (actual movements), both filtered the
 * same way by optional debtor code and contract number. Both queries run on one connection and
 * share one DynamicParameters instance, so parameters added while building the first filter are
 * reused by the second. The query results feed day-based pacing maths: elapsed and remaining days,
 * daily averages, the tonnage pace still needed, a status band and a projected completion date.
 * Everything is returned as one FulfillmentKpiSummaryDto.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class ContractFulfillmentReportController : ControllerBase
{
    /// <summary>
    /// Answers GET kpi-summary with targets, actuals, an own-fleet versus subcontractor split and
    /// pacing figures for the requested range and filters.
    /// </summary>
    [HttpGet("kpi-summary")]
    public async Task<IActionResult> GetKpiSummary([FromQuery] FulfillmentFilterRequest req)
    {
        // The returned dates are used as whole days; endDate is the last day included, and its
        // midnight value is kept for the day counts further down.
        var (startDate, endDate) = ResolveDateRange(req);

        using var connection = _dbConnectionFactory.CreateConnection();
        var parameters = new DynamicParameters();
        parameters.Add("StartDate", startDate);
        // An end date at midnight becomes 23:59:59 of that day, so rows time-stamped during the
        // final day still match the <= comparisons in both queries.
        parameters.Add("EndDate", endDate.AddDays(1).AddSeconds(-1)); // Inclusive end date

        // Selects active allocations that overlap the range at all, so an allocation that started
        // before the range or ends after it still counts in full.
        var activeConditions = new List<string>
        {
            "a.status = 'Active'",
            "a.start_date <= @EndDate",
            "a.end_date >= @StartDate"
        };

        // The trimmed value is bound once here and reused by the load query, whose matching
        // condition is added under the same test.
        if (!string.IsNullOrWhiteSpace(req.DebCode))
        {
            activeConditions.Add("a.deb_code = @DebCode");
            parameters.Add("DebCode", req.DebCode.Trim());
        }

        // A contract number of zero or below is treated as no filter.
        if (req.ContractNo.HasValue && req.ContractNo.Value > 0)
        {
            activeConditions.Add("a.contract_no = @ContractNo");
            parameters.Add("ContractNo", req.ContractNo.Value);
        }

        // The list always holds the three base conditions, so the WHERE clause is never empty.
        var activeWhere = "WHERE " + string.Join(" AND ", activeConditions);
        // For each row, the payload falls back from the allocation's own value to the contract's
        // AVGTONS and then PBSAVGTONS, and NULLIF makes zeros fall through. Rows where all three
        // are missing are left out of the average, and if none remain, 34.0 is used.
        var activeSql = $@"
                SELECT 
                    COALESCE(SUM(a.target_tonnage), 0) AS TotalTargetTons,
                    COALESCE(SUM(a.own_fleet_tons), 0) AS OwnFleetTargetTons,
                    COALESCE(SUM(a.subs_fleet_tons), 0) AS SubsFleetTargetTons,
                    COALESCE(SUM(a.subs_target_loads), 0) AS SubsTargetLoads,
                    COALESCE(SUM(a.total_planned_loads), 0) AS TotalPlannedLoads,
                    COALESCE(AVG(COALESCE(NULLIF(a.avg_tons_per_load, 0), NULLIF(c.AVGTONS, 0), NULLIF(c.PBSAVGTONS, 0))), 34.0) AS AvgPlannedPayload,
                    COUNT(DISTINCT a.contract_no) AS AllocatedContractsCount
                FROM contract_tonnage_allocations a
                LEFT JOIN contracts c ON a.contract_no = c.CONTRACTNO
                {activeWhere};";

        // An aggregate without GROUP BY yields one row even when nothing matches. The null checks
        // below still guard against a missing result.
        var activeResult = await connection.QueryFirstOrDefaultAsync<dynamic>(activeSql, parameters);

        // Casting the dynamic columns depends on the provider returning numeric types that convert
        // at runtime. A null column becomes 0.
        decimal totalTargetTons = activeResult != null ? (decimal)(activeResult.TotalTargetTons ?? 0) : 0;
        decimal ownFleetTargetTons = activeResult != null ? (decimal)(activeResult.OwnFleetTargetTons ?? 0) : 0;
        decimal subsFleetTargetTons = activeResult != null ? (decimal)(activeResult.SubsFleetTargetTons ?? 0) : 0;
        int subsTargetLoads = activeResult != null ? (int)(activeResult.SubsTargetLoads ?? 0) : 0;
        int totalPlannedLoads = activeResult != null ? (int)(activeResult.TotalPlannedLoads ?? 0) : 0;
        // The 34.0 fallback matches the default inside the SQL.
        decimal avgPlannedPayload = activeResult != null ? (decimal)(activeResult.AvgPlannedPayload ?? 34.0m) : 34.0m;
        int totalContractsWithTargets = activeResult != null ? (int)(activeResult.AllocatedContractsCount ?? 0) : 0;
        
        // A load qualifies if either its load date or its offload date is in range, so a load
        // loaded before the range but offloaded inside it is included.
        var loadConditions = new List<string>
        {
            "lc.CANCEL != 'Y'",
            "((lc.LOADEDDATE >= @StartDate AND lc.LOADEDDATE <= @EndDate) OR (lc.OFFLOADEDDATE >= @StartDate AND lc.OFFLOADEDDATE <= @EndDate))"
        };

        // This relies on the DebCode parameter added during the allocation filter. The two tests
        // must stay identical, or the query would reference an unbound parameter.
        if (!string.IsNullOrWhiteSpace(req.DebCode))
        {
            loadConditions.Add("lc.DEBCODE = @DebCode");
        }

        if (req.ContractNo.HasValue && req.ContractNo.Value > 0)
        {
            loadConditions.Add("lc.CONTRACTNO = @ContractNo");
        }

        var loadWhere = "WHERE " + string.Join(" AND ", loadConditions);
        // Each metric re-checks its own date window, because the WHERE admits rows on either date.
        // A row included only for its offload date adds nothing to the loaded figures. COMPLETED =
        // 'Y' counts as offloaded. A SUBCODE that is null, blank or one of the listed codes counts
        // as own fleet. The subs test is its exact complement, so own plus subs equals each total.
        var loadSql = $@"
                SELECT 
                    COUNT(*) AS TotalLoads,
                    SUM(CASE WHEN lc.LOADED = 'Y' AND lc.LOADEDDATE >= @StartDate AND lc.LOADEDDATE <= @EndDate THEN 1 ELSE 0 END) AS LoadedLoads,
                    SUM(CASE WHEN (lc.OFFLOADED = 'Y' OR lc.COMPLETED = 'Y') AND lc.OFFLOADEDDATE >= @StartDate AND lc.OFFLOADEDDATE <= @EndDate THEN 1 ELSE 0 END) AS OffloadedLoads,
                    COALESCE(SUM(CASE WHEN lc.LOADED = 'Y' AND lc.LOADEDDATE >= @StartDate AND lc.LOADEDDATE <= @EndDate THEN lc.CINVTONS ELSE 0 END), 0) AS LoadedTons,
                    COALESCE(SUM(CASE WHEN (lc.OFFLOADED = 'Y' OR lc.COMPLETED = 'Y') AND lc.OFFLOADEDDATE >= @StartDate AND lc.OFFLOADEDDATE <= @EndDate THEN lc.CINVTONS ELSE 0 END), 0) AS OffloadedTons,
                    
                    -- Own fleet
                    SUM(CASE WHEN (lc.SUBCODE IS NULL OR TRIM(lc.SUBCODE) = '' OR UPPER(TRIM(lc.SUBCODE)) IN ('NONE', '999999', '0')) AND lc.LOADED = 'Y' AND lc.LOADEDDATE >= @StartDate AND lc.LOADEDDATE <= @EndDate THEN 1 ELSE 0 END) AS OwnLoadedLoads,
                    COALESCE(SUM(CASE WHEN (lc.SUBCODE IS NULL OR TRIM(lc.SUBCODE) = '' OR UPPER(TRIM(lc.SUBCODE)) IN ('NONE', '999999', '0')) AND lc.LOADED = 'Y' AND lc.LOADEDDATE >= @StartDate AND lc.LOADEDDATE <= @EndDate THEN lc.CINVTONS ELSE 0 END), 0) AS OwnLoadedTons,
                    SUM(CASE WHEN (lc.SUBCODE IS NULL OR TRIM(lc.SUBCODE) = '' OR UPPER(TRIM(lc.SUBCODE)) IN ('NONE', '999999', '0')) AND (lc.OFFLOADED = 'Y' OR lc.COMPLETED = 'Y') AND lc.OFFLOADEDDATE >= @StartDate AND lc.OFFLOADEDDATE <= @EndDate THEN 1 ELSE 0 END) AS OwnOffloadedLoads,
                    COALESCE(SUM(CASE WHEN (lc.SUBCODE IS NULL OR TRIM(lc.SUBCODE) = '' OR UPPER(TRIM(lc.SUBCODE)) IN ('NONE', '999999', '0')) AND (lc.OFFLOADED = 'Y' OR lc.COMPLETED = 'Y') AND lc.OFFLOADEDDATE >= @StartDate AND lc.OFFLOADEDDATE <= @EndDate THEN lc.CINVTONS ELSE 0 END), 0) AS OwnOffloadedTons,

                    -- Subs fleet
                    SUM(CASE WHEN (lc.SUBCODE IS NOT NULL AND TRIM(lc.SUBCODE) != '' AND UPPER(TRIM(lc.SUBCODE)) NOT IN ('NONE', '999999', '0')) AND lc.LOADED = 'Y' AND lc.LOADEDDATE >= @StartDate AND lc.LOADEDDATE <= @EndDate THEN 1 ELSE 0 END) AS SubsLoadedLoads,
                    COALESCE(SUM(CASE WHEN (lc.SUBCODE IS NOT NULL AND TRIM(lc.SUBCODE) != '' AND UPPER(TRIM(lc.SUBCODE)) NOT IN ('NONE', '999999', '0')) AND lc.LOADED = 'Y' AND lc.LOADEDDATE >= @StartDate AND lc.LOADEDDATE <= @EndDate THEN lc.CINVTONS ELSE 0 END), 0) AS SubsLoadedTons,
                    SUM(CASE WHEN (lc.SUBCODE IS NOT NULL AND TRIM(lc.SUBCODE) != '' AND UPPER(TRIM(lc.SUBCODE)) NOT IN ('NONE', '999999', '0')) AND (lc.OFFLOADED = 'Y' OR lc.COMPLETED = 'Y') AND lc.OFFLOADEDDATE >= @StartDate AND lc.OFFLOADEDDATE <= @EndDate THEN 1 ELSE 0 END) AS SubsOffloadedLoads,
                    COALESCE(SUM(CASE WHEN (lc.SUBCODE IS NOT NULL AND TRIM(lc.SUBCODE) != '' AND UPPER(TRIM(lc.SUBCODE)) NOT IN ('NONE', '999999', '0')) AND (lc.OFFLOADED = 'Y' OR lc.COMPLETED = 'Y') AND lc.OFFLOADEDDATE >= @StartDate AND lc.OFFLOADEDDATE <= @EndDate THEN lc.CINVTONS ELSE 0 END), 0) AS SubsOffloadedTons,

                    COUNT(DISTINCT lc.CONTRACTNO) AS TotalActiveContractsCount
                FROM loadcons lc
                {loadWhere};";

        // The same parameter set is used again here, carrying the range and any filters from the
        // allocation query.
        var loadResult = await connection.QueryFirstOrDefaultAsync<dynamic>(loadSql, parameters);

        int totalLoadedLoads = loadResult != null ? (int)(loadResult.LoadedLoads ?? 0) : 0;
        int totalOffloadedLoads = loadResult != null ? (int)(loadResult.OffloadedLoads ?? 0) : 0;
        decimal totalLoadedTons = loadResult != null ? (decimal)(loadResult.LoadedTons ?? 0) : 0;
        decimal totalOffloadedTons = loadResult != null ? (decimal)(loadResult.OffloadedTons ?? 0) : 0;

        int ownLoadedLoads = loadResult != null ? (int)(loadResult.OwnLoadedLoads ?? 0) : 0;
        decimal ownLoadedTons = loadResult != null ? (decimal)(loadResult.OwnLoadedTons ?? 0) : 0;
        int ownOffloadedLoads = loadResult != null ? (int)(loadResult.OwnOffloadedLoads ?? 0) : 0;
        decimal ownOffloadedTons = loadResult != null ? (decimal)(loadResult.OwnOffloadedTons ?? 0) : 0;

        int subsLoadedLoads = loadResult != null ? (int)(loadResult.SubsLoadedLoads ?? 0) : 0;
        decimal subsLoadedTons = loadResult != null ? (decimal)(loadResult.SubsLoadedTons ?? 0) : 0;
        int subsOffloadedLoads = loadResult != null ? (int)(loadResult.SubsOffloadedLoads ?? 0) : 0;
        decimal subsOffloadedTons = loadResult != null ? (decimal)(loadResult.SubsOffloadedTons ?? 0) : 0;

        // This counts the distinct contracts with any qualifying load. It is compared with the
        // allocated count when the DTO is built.
        int totalActiveContractsCount = loadResult != null ? (int)(loadResult.TotalActiveContractsCount ?? 0) : 0;

        var today = DateTime.Today;
        // Clamps today into the range. For a past range this gives the end date, so no days
        // remain. For a future range it gives the start date.
        var clampedToday = today > endDate ? endDate : (today < startDate ? startDate : today);
        
        // Both counts are whole days, and the cast drops any fractional day. Elapsed days include
        // today: with the range starting on day 1 and today on day 10, elapsed is 10. If the range
        // ends on day 31, remaining is 21.
        var daysElapsedInt = Math.Max(1, (int)(clampedToday - startDate).TotalDays + 1);
        var daysRemainingInt = Math.Max(0, (int)(endDate - clampedToday).TotalDays);
        
        // daysElapsedInt is at least 1, so the division always runs. The result is rounded to one
        // decimal.
        var avgLoadsPerDay = daysElapsedInt > 0 ? Math.Round((decimal)totalOffloadedLoads / daysElapsedInt, 1) : 0;
        var avgTonsPerDay = daysElapsedInt > 0 ? Math.Round(totalOffloadedTons / daysElapsedInt, 1) : 0;
        
        // Until anything is delivered, the realised payload falls back to the planned average.
        var realizedAvgPayload = totalOffloadedLoads > 0 ? Math.Round(totalOffloadedTons / totalOffloadedLoads, 2) : avgPlannedPayload;
        
        // Over-delivery clamps the remaining tonnage to zero instead of going negative.
        var remainingToDeliver = Math.Max(0m, totalTargetTons - totalOffloadedTons);
        // With no days left, the whole outstanding tonnage becomes the required pace. Example:
        // 1000 t remaining over 4 days gives 250 t per day.
        var requiredDailyTonsPace = daysRemainingInt > 0 ? Math.Round(remainingToDeliver / daysRemainingInt, 1) : remainingToDeliver;
        
        string pacingStatus;
        // COMPLETED needs a positive target. Otherwise the actual daily rate is banded against the
        // required pace. For a required pace of 250: 275 or more is AHEAD, 225 or more is
        // ON_TRACK, 175 or more is AT_RISK, and anything lower is BEHIND. With a required pace of
        // 0, any rate is AHEAD.
        if (totalOffloadedTons >= totalTargetTons && totalTargetTons > 0)
            pacingStatus = "COMPLETED";
        else if (avgTonsPerDay >= requiredDailyTonsPace * 1.1m)
            pacingStatus = "AHEAD";
        else if (avgTonsPerDay >= requiredDailyTonsPace * 0.9m)
            pacingStatus = "ON_TRACK";
        else if (avgTonsPerDay >= requiredDailyTonsPace * 0.7m)
            pacingStatus = "AT_RISK";
        else
            pacingStatus = "BEHIND";

        // Stays null when nothing is being delivered or nothing is left. Otherwise it is rounded
        // up to whole days. Example: 1000 t at 300 t per day needs 3.33 days, so 4 days are added
        // to clampedToday.
        DateTime? projectedCompletionDate = null;
        if (avgTonsPerDay > 0 && remainingToDeliver > 0)
        {
            var daysNeeded = (int)Math.Ceiling(remainingToDeliver / avgTonsPerDay);
            projectedCompletionDate = clampedToday.AddDays(daysNeeded);
        }

        // Delivered tonnage maps to the offloaded figures. Unallocated is the difference between
        // the two contract counts, floored at 0. It does not match individual contracts against
        // each other.
        var summary = new FulfillmentKpiSummaryDto
        {
            TotalTargetTons = totalTargetTons,
            TotalLoadedTons = totalLoadedTons,
            TotalDeliveredTons = totalOffloadedTons,
            TotalPlannedLoads = totalPlannedLoads,
            TotalLoadedLoads = totalLoadedLoads,
            TotalOffloadedLoads = totalOffloadedLoads,
            AvgLoadsPerDay = avgLoadsPerDay,
            AvgTonsPerDay = avgTonsPerDay,
            RealizedAvgPayload = realizedAvgPayload,
            DaysElapsed = daysElapsedInt,
            DaysRemaining = daysRemainingInt,
            RequiredDailyTonsPace = requiredDailyTonsPace,
            PacingStatus = pacingStatus,
            ProjectedCompletionDate = projectedCompletionDate,
            TotalContractsWithTargets = totalContractsWithTargets,
            TotalContractsUnallocated = Math.Max(0, totalActiveContractsCount - totalContractsWithTargets),
            
            OwnFleetTargetTons = ownFleetTargetTons,
            OwnLoadedTons = ownLoadedTons,
            OwnFleetDeliveredTons = ownOffloadedTons,
            OwnLoadedLoads = ownLoadedLoads,
            OwnOffloadedLoads = ownOffloadedLoads,
            
            SubsFleetTargetTons = subsFleetTargetTons,
            SubsLoadedTons = subsLoadedTons,
            SubsFleetDeliveredTons = subsOffloadedTons,
            SubsTargetLoads = subsTargetLoads,
            SubsLoadedLoads = subsLoadedLoads,
            SubsOffloadedLoads = subsOffloadedLoads
        };

        // Returns 200 with the summary. Empty filters or ranges still produce a zero-filled
        // summary rather than a 404.
        return Ok(summary);
    }
}
