/*
 * Builds the contract fulfilment list for the dashboard from three kinds of query on one
 * connection. The first query reads the active tonnage allocations that overlap the resolved date
 * range. The second adds contracts that have non-cancelled loads in the range but are not among
 * those allocations. A per-contract query then fills in the loaded and delivered actuals, split
 * into own and subcontracted fleet. From these actuals the method derives run rates and a pacing
 * label, then drops unallocated rows with no activity before sorting.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ContractFulfillmentReportController : ControllerBase
    {
        [HttpGet("contracts")]
        public async Task<IActionResult> GetContracts([FromQuery] FulfillmentFilterRequest req)
        {
            // Every query and the whole sequence of row computations below share this one
            // connection and date range.
            var (startDate, endDate) = ResolveDateRange(req);
            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. ALLOCATED CONTRACTS
            var whereClauses = new List<string>
            {
                "a.status = 'Active'",
                "a.start_date <= @EndDate",
                "a.end_date >= @StartDate"
            };
            // One parameter bag serves both list queries, so the unallocated query can reuse
            // DebCode and ContractNo without adding them again.
            var allocParams = new DynamicParameters();
            allocParams.Add("StartDate", startDate);
            allocParams.Add("EndDate", endDate);

            // Each optional filter adds its condition and its parameter together, so the SQL never
            // refers to an undefined parameter.
            if (!string.IsNullOrWhiteSpace(req.DebCode))
            {
                whereClauses.Add("a.deb_code = @DebCode");
                allocParams.Add("DebCode", req.DebCode.Trim());
            }
            // A contract number of zero or less counts as no filter.
            if (req.ContractNo.HasValue && req.ContractNo.Value > 0)
            {
                whereClauses.Add("a.contract_no = @ContractNo");
                allocParams.Add("ContractNo", req.ContractNo.Value);
            }

            string allocWhere = "WHERE " + string.Join(" AND ", whereClauses);

            // The allocation's start and end dates are returned as the row dates, so actuals for
            // allocated rows are counted over the allocation period and not the requested window.
            // NULLIF makes a stored zero fall through to the next average, ending at 34.0 when
            // every source is zero or missing.
            string allocSql = $@"
                SELECT 
                    a.allocation_id AS AllocationId,
                    1 AS HasFulfillment,
                    a.deb_code AS DebCode,
                    COALESCE(cl.DEB_NAME, a.deb_code) AS DebName,
                    a.contract_no AS ContractNo,
                    COALESCE(c.CONTRACTNAME, CONCAT('Contract #', a.contract_no)) AS ContractName,
                    COALESCE(cm.NAME, '') AS Commodity,
                    a.start_date AS StartDate,
                    a.end_date AS EndDate,
                    a.target_tonnage AS TargetTonnage,
                    a.own_fleet_tons AS OwnFleetTargetTons,
                    a.subs_fleet_tons AS SubsFleetTargetTons,
                    a.subs_target_loads AS SubsTargetLoads,
                    a.total_planned_loads AS PlannedLoads,
                    COALESCE(NULLIF(a.avg_tons_per_load, 0), NULLIF(c.AVGTONS, 0), NULLIF(c.PBSAVGTONS, 0), 34.0) AS AvgTonsPerLoad,
                    a.status AS Status
                FROM contract_tonnage_allocations a
                LEFT JOIN contracts c ON a.contract_no = c.CONTRACTNO
                LEFT JOIN clients cl ON a.deb_code = cl.DEB_CODE
                LEFT JOIN commodities cm ON c.COMMODITIESNO = cm.NO
                {allocWhere}
                ORDER BY a.target_tonnage DESC, a.contract_no ASC;";

            // Each of these rows has HasFulfillment set, because the SQL selects 1 for it.
            var contractsList = (await connection.QueryAsync<ContractFulfillmentRowDto>(allocSql, allocParams)).ToList();

            // 2. UNALLOCATED CONTRACTS (Those having loads in loadcons but NO allocation)
            var unallocWhere = new List<string>
            {
                "lc.CANCEL != 'Y'",
                "((lc.LOADEDDATE >= @StartDate AND lc.LOADEDDATE < @EndDateExclusive) OR (lc.OFFLOADEDDATE >= @StartDate AND lc.OFFLOADEDDATE < @EndDateExclusive))"
            };
            // The list query compares against the day after the end date with a strict less-than,
            // so loads stamped at any time on the last day still match.
            allocParams.Add("EndDateExclusive", endDate.AddDays(1));

            // These reuse the DebCode and ContractNo parameters that were already added for the
            // allocation query.
            if (!string.IsNullOrWhiteSpace(req.DebCode))
            {
                unallocWhere.Add("lc.DEBCODE = @DebCode");
            }
            if (req.ContractNo.HasValue && req.ContractNo.Value > 0)
            {
                unallocWhere.Add("lc.CONTRACTNO = @ContractNo");
            }

            // Only contracts in the filtered allocation list are excluded, so a contract allocated
            // outside the filter can still appear here. Dapper expands the list into an IN list,
            // and the condition is skipped when there are no allocations.
            var allocatedContractNos = contractsList.Select(c => c.ContractNo).Distinct().ToList();
            if (allocatedContractNos.Count > 0)
            {
                unallocWhere.Add("lc.CONTRACTNO NOT IN @AllocContractNos");
                allocParams.Add("AllocContractNos", allocatedContractNos);
            }

            string unallocWhereClause = "WHERE " + string.Join(" AND ", unallocWhere);

            // DISTINCT applies to every selected column, so one contract loaded under two debtor
            // codes yields two rows. These rows carry the requested window as their dates and zero
            // targets.
            string unallocSql = $@"
                SELECT DISTINCT
                    0 AS AllocationId,
                    0 AS HasFulfillment,
                    COALESCE(lc.DEBCODE, '') AS DebCode,
                    COALESCE(cl.DEB_NAME, lc.DEBCODE, 'Unknown') AS DebName,
                    lc.CONTRACTNO AS ContractNo,
                    COALESCE(c.CONTRACTNAME, CONCAT('Contract #', lc.CONTRACTNO)) AS ContractName,
                    COALESCE(cm.NAME, '') AS Commodity,
                    @StartDate AS StartDate,
                    @EndDate AS EndDate,
                    0.0 AS TargetTonnage,
                    0.0 AS OwnFleetTargetTons,
                    0.0 AS SubsFleetTargetTons,
                    0 AS SubsTargetLoads,
                    0 AS PlannedLoads,
                    COALESCE(NULLIF(c.AVGTONS, 0), NULLIF(c.PBSAVGTONS, 0), 34.0) AS AvgTonsPerLoad,
                    'Active' AS Status
                FROM loadcons lc
                LEFT JOIN contracts c ON lc.CONTRACTNO = c.CONTRACTNO
                LEFT JOIN clients cl ON lc.DEBCODE = cl.DEB_CODE
                LEFT JOIN commodities cm ON c.COMMODITIESNO = cm.NO
                {unallocWhereClause}
                ORDER BY lc.CONTRACTNO ASC;";

            // Unallocated rows are appended after the allocated ones, so the loop below handles
            // both kinds.
            var unallocatedList = (await connection.QueryAsync<ContractFulfillmentRowDto>(unallocSql, allocParams)).ToList();
            contractsList.AddRange(unallocatedList);

            // 3. COMPUTE LIVE ACTUALS & FULFILLMENT METRICS FOR EACH CONTRACT
            var today = DateTime.Today;

            // Each row issues its own actuals query in turn on the shared connection.
            foreach (var row in contractsList)
            {
                // Determine OwnPlannedLoads for allocated rows
                if (row.HasFulfillment && row.PlannedLoads > 0)
                {
                    // A subcontracted load target takes priority, and own loads are what remains,
                    // floored at zero. For example, 40 planned and 12 subcontracted gives 28.
                    if (row.SubsTargetLoads > 0)
                    {
                        row.OwnPlannedLoads = Math.Max(0, row.PlannedLoads - row.SubsTargetLoads);
                    }
                    else if (row.TargetTonnage > 0m && row.OwnFleetTargetTons > 0m)
                    {
                        // Without a subcontracted load target, planned loads are split in
                        // proportion to tonnage. For example, 40 loads with 600 of 1000 tons own
                        // gives 24. Decimal Math.Round rounds halves to even, so 22.5 becomes 22.
                        // When neither branch applies, OwnPlannedLoads is left as it was.
                        row.OwnPlannedLoads = (int)Math.Round(row.PlannedLoads * (row.OwnFleetTargetTons / row.TargetTonnage));
                    }
                }

                // Query actuals for this contract
                string actualsSql = @"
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
                        COALESCE(SUM(CASE WHEN (lc.SUBCODE IS NOT NULL AND TRIM(lc.SUBCODE) != '' AND UPPER(TRIM(lc.SUBCODE)) NOT IN ('NONE', '999999', '0')) AND (lc.OFFLOADED = 'Y' OR lc.COMPLETED = 'Y') AND lc.OFFLOADEDDATE >= @StartDate AND lc.OFFLOADEDDATE <= @EndDate THEN lc.CINVTONS ELSE 0 END), 0) AS SubsOffloadedTons
                    FROM loadcons lc
                    WHERE lc.CONTRACTNO = @ContractNo
                      AND lc.CANCEL != 'Y'
                      AND (
                            (lc.LOADEDDATE >= @StartDate AND lc.LOADEDDATE <= @EndDate)
                            OR (lc.OFFLOADEDDATE >= @StartDate AND lc.OFFLOADEDDATE <= @EndDate)
                          );";

                // Actuals are counted per contract, one query each, so response time grows with
                // the number of rows listed. The end bound is pushed to 23:59:59 of the last day
                // so loads stamped later that day still count, as in the unallocated query above.
                var actuals = await connection.QueryFirstOrDefaultAsync<dynamic>(actualsSql, new
                {
                    row.ContractNo,
                    StartDate = row.StartDate.Date,
                    EndDate = row.EndDate.Date.AddDays(1).AddSeconds(-1) // Inclusive end date
                });

                // The aggregate query returns one row even when nothing matches. In that case its
                // SUMs come back NULL, which the ?? fallbacks turn into zero.
                if (actuals != null)
                {
                    // A load counts as loaded only when it is flagged loaded and its loaded date
                    // is in range. It counts as offloaded when it is flagged offloaded or
                    // completed and its offloaded date is in range.
                    row.LoadedLoads = (int)(actuals.LoadedLoads ?? 0);
                    row.OffloadedLoads = (int)(actuals.OffloadedLoads ?? 0);
                    row.LoadedTons = (decimal)(actuals.LoadedTons ?? 0.0m);
                    row.DeliveredTons = (decimal)(actuals.OffloadedTons ?? 0.0m);

                    // A load belongs to the own fleet when SUBCODE is null, blank, or one of the
                    // listed placeholder values. Any other SUBCODE counts as subcontracted, so the
                    // two splits add up to the totals.
                    row.OwnLoadedLoads = (int)(actuals.OwnLoadedLoads ?? 0);
                    row.OwnLoadedTons = (decimal)(actuals.OwnLoadedTons ?? 0.0m);
                    row.OwnOffloadedLoads = (int)(actuals.OwnOffloadedLoads ?? 0);
                    row.OwnFleetDeliveredTons = (decimal)(actuals.OwnOffloadedTons ?? 0.0m);

                    row.SubsLoadedLoads = (int)(actuals.SubsLoadedLoads ?? 0);
                    row.SubsLoadedTons = (decimal)(actuals.SubsLoadedTons ?? 0.0m);
                    row.SubsOffloadedLoads = (int)(actuals.SubsOffloadedLoads ?? 0);
                    row.SubsFleetDeliveredTons = (decimal)(actuals.SubsOffloadedTons ?? 0.0m);

                    // Compute PacingHealth and runrate
                    row.RealizedAvgPayload = row.OffloadedLoads > 0 ? Math.Round(row.DeliveredTons / row.OffloadedLoads, 2) : (row.AvgTonsPerLoad > 0 ? row.AvgTonsPerLoad : 34.0m);

                    // Today is clamped into the row's period, so a finished period counts its full
                    // length and a future period counts from its start.
                    var effectiveToday = today > row.EndDate ? row.EndDate : (today < row.StartDate ? row.StartDate : today);
                    // Days elapsed counts both ends and is at least one, which keeps the per-day
                    // divisions safe. For a period running from day 1 to day 30 with today at day
                    // 10, it gives 10 elapsed and 20 remaining.
                    int daysElapsed = Math.Max(1, (int)(effectiveToday - row.StartDate).TotalDays + 1);
                    int daysRemaining = Math.Max(0, (int)(row.EndDate - effectiveToday).TotalDays);

                    row.DaysElapsed = daysElapsed;
                    row.DaysRemaining = daysRemaining;
                    row.AvgLoadsPerDay = Math.Round((decimal)row.OffloadedLoads / daysElapsed, 1);
                    row.AvgTonsPerDay = Math.Round(row.DeliveredTons / daysElapsed, 1);

                    if (row.HasFulfillment)
                    {
                        // With no days left, the whole remaining tonnage becomes the daily need.
                        decimal neededTonsPerDay = daysRemaining > 0 ? row.RemainingTons / daysRemaining : row.RemainingTons;

                        // The checks run in order, so COMPLETED takes priority and is only
                        // possible with a positive target. The rest compare the daily average to
                        // the need at 110%, 90% and 70%. For example, with a need of 100, an
                        // average of 95 gives ON_TRACK and 75 gives AT_RISK. When the need is
                        // zero, any non-negative average gives AHEAD.
                        if (row.DeliveredTons >= row.TargetTonnage && row.TargetTonnage > 0m)
                        {
                            row.PacingHealth = "COMPLETED";
                        }
                        else if (row.AvgTonsPerDay >= neededTonsPerDay * 1.1m)
                        {
                            row.PacingHealth = "AHEAD";
                        }
                        else if (row.AvgTonsPerDay >= neededTonsPerDay * 0.9m)
                        {
                            row.PacingHealth = "ON_TRACK";
                        }
                        else if (row.AvgTonsPerDay >= neededTonsPerDay * 0.7m)
                        {
                            row.PacingHealth = "AT_RISK";
                        }
                        else
                        {
                            row.PacingHealth = "BEHIND";
                        }
                    }
                    else
                    {
                        // Unallocated rows have no target to pace against. When the actuals row is
                        // null, PacingHealth is left unset for every row.
                        row.PacingHealth = "NO_TARGET";
                    }
                }
            }

            // Allocated rows are always kept, while unallocated rows stay only if they loaded or
            // offloaded something in their window. Allocated rows come first, ordered by target
            // and then by delivered tons. LINQ ordering is stable, so ties keep the query order.
            var sorted = contractsList
                .Where(c => c.HasFulfillment || c.LoadedLoads > 0 || c.OffloadedLoads > 0)
                .OrderByDescending(c => c.HasFulfillment)
                .ThenByDescending(c => c.TargetTonnage)
                .ThenByDescending(c => c.DeliveredTons)
                .ToList();

            return Ok(sorted);
        }
    }
}
