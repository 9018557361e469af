/*
 * Decides whether one more load, new or edited, may be planned on a contract under its active
 * tonnage allocation, and returns the figures behind that decision. It reads the newest active
 * allocation covering the date and turns its tonnages into load targets using an average tons per
 * load. It then classifies the truck as own fleet or subcontractor and sums the non-cancelled
 * loads already planned in the allocation period, split the same way. Contract-wide limits are
 * checked first, then the limits for the truck's fleet. The first breach returns with Allowed
 * false and a reason.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ContractTonnageAllocationsController : ControllerBase
    {
        /// <summary>
        /// Validates if planning a new or updating load on a contract with active tonnage allocation is allowed.
        /// Calculates and enforces strict target tonnage and load count limits against the planned loads in loadcons.
        /// </summary>
        public static async Task<ContractAllocationValidationResult> ValidateAllocationInternalAsync(
            IDbConnection connection, 
            int contractNo, 
            DateTime? date, 
            string? regNo = null, 
            decimal? tons = null, 
            int? excludeLoadConNo = null)
        {
            var result = new ContractAllocationValidationResult();
            
            // A non-positive contract number or a missing date skips every check: the result
            // reports no allocation and allows the action, with Reason left unset.
            if (contractNo <= 0 || date == null)
            {
                result.HasAllocation = false;
                result.Allowed = true;
                return result;
            }

            // Dropping the time of day makes the start and end comparisons below purely
            // date-based.
            var queryDate = date.Value.Date;

            // 1. Fetch active contract tonnage allocation containing queryDate
            string allocSql = @"
                SELECT 
                    allocation_id AS AllocationId,
                    deb_code AS DebCode,
                    contract_no AS ContractNo,
                    start_date AS StartDate,
                    end_date AS EndDate,
                    target_tonnage AS TargetTonnage,
                    own_fleet_tons AS OwnFleetTons,
                    subs_fleet_tons AS SubsFleetTons,
                    subs_target_loads AS SubsTargetLoads,
                    avg_tons_per_load AS AvgTonsPerLoad,
                    status AS Status
                FROM contract_tonnage_allocations
                WHERE contract_no = @ContractNo
                  AND status = 'Active'
                  AND start_date <= @Date AND end_date >= @Date
                ORDER BY allocation_id DESC
                LIMIT 1;";

            // If several active allocations cover the date, the ORDER BY and LIMIT pick the one
            // with the highest allocation_id.
            var alloc = await connection.QueryFirstOrDefaultAsync<dynamic>(allocSql, new
            {
                ContractNo = contractNo,
                Date = queryDate
            });

            if (alloc == null)
            {
                result.HasAllocation = false;
                result.Allowed = true;
                result.Reason = "No active contract allocation found for this contract on the specified date.";
                return result;
            }

            result.HasAllocation = true;
            // The id and both dates are read by direct cast. The tonnage and load columns below go
            // through Convert with a zero fallback when null.
            result.AllocationId = (int)alloc.AllocationId;
            result.StartDate = (DateTime)alloc.StartDate;
            result.EndDate = (DateTime)alloc.EndDate;
            result.TargetTonnage = Convert.ToDecimal(alloc.TargetTonnage ?? 0m);
            decimal ownFleetTons = Convert.ToDecimal(alloc.OwnFleetTons ?? 0m);
            decimal subsFleetTons = Convert.ToDecimal(alloc.SubsFleetTons ?? 0m);
            int subsTargetLoads = Convert.ToInt32(alloc.SubsTargetLoads ?? 0);
            // The 34-ton average stands in both for a null value and, on the next line, for zero
            // or negative values, so every division below has a positive divisor.
            decimal avgTonsPerLoad = Convert.ToDecimal(alloc.AvgTonsPerLoad ?? 34.0m);
            if (avgTonsPerLoad <= 0) avgTonsPerLoad = 34.0m;

            // Each load target rounds up. For example, 1000 t at 34 t per load is 29.4, which
            // gives 30 loads. A zero target gives zero loads, and that turns off the contract-wide
            // load check further down.
            int totalTargetLoads = result.TargetTonnage > 0 ? (int)Math.Ceiling(result.TargetTonnage / avgTonsPerLoad) : 0;
            result.TotalTargetLoads = totalTargetLoads;

            // A stored subcontractor load target wins; it is derived from subcontractor tonnage
            // only when absent, e.g. 340 t / 34 = 10 loads.
            if (subsTargetLoads <= 0 && subsFleetTons > 0)
            {
                subsTargetLoads = (int)Math.Ceiling(subsFleetTons / avgTonsPerLoad);
            }

            // Without own-fleet tonnage, the own target is whatever the subcontractors leave of
            // the total, floored at zero; e.g. 30 total minus 10 subs gives 20 loads.
            int ownTargetLoads = ownFleetTons > 0 
                ? (int)Math.Ceiling(ownFleetTons / avgTonsPerLoad)
                : Math.Max(0, totalTargetLoads - subsTargetLoads);

            // Resolve if registration number is a subcontractor truck
            bool isSub = false;
            // The truck is matched by registration or fleet number. A missing regNo, an unknown
            // truck, or a CRNUMBER of "999999" or "NONE" all count as own fleet. These are the
            // same markers the planned-loads query uses to classify SUBCODE.
            if (!string.IsNullOrWhiteSpace(regNo))
            {
                string truckSql = "SELECT CRNUMBER FROM truckinfo WHERE REGISTRATIONO = @RegNo OR FLEETNO = @RegNo LIMIT 1";
                var crNumber = await connection.QueryFirstOrDefaultAsync<string>(truckSql, new { RegNo = regNo.Trim() });
                if (!string.IsNullOrWhiteSpace(crNumber) && crNumber != "999999" && !crNumber.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                {
                    isSub = true;
                }
            }
            result.IsSubcontractor = isSub;

            // 2. Fetch planned totals from loadcons within the validity period
            string plannedSql = @"
                SELECT 
                    COUNT(*) AS TotalPlannedLoads,
                    COALESCE(SUM(lc.CINVTONS), 0) AS TotalPlannedTons,
                    COALESCE(SUM(CASE WHEN (lc.SUBCODE IS NULL OR lc.SUBCODE = '' OR lc.SUBCODE = 'NONE' OR lc.SUBCODE = '999999') THEN 1 ELSE 0 END), 0) AS OwnPlannedLoads,
                    COALESCE(SUM(CASE WHEN (lc.SUBCODE IS NULL OR lc.SUBCODE = '' OR lc.SUBCODE = 'NONE' OR lc.SUBCODE = '999999') THEN lc.CINVTONS ELSE 0 END), 0) AS OwnPlannedTons,
                    COALESCE(SUM(CASE WHEN (lc.SUBCODE IS NOT NULL AND lc.SUBCODE != '' AND lc.SUBCODE != 'NONE' AND lc.SUBCODE != '999999') THEN 1 ELSE 0 END), 0) AS SubsPlannedLoads,
                    COALESCE(SUM(CASE WHEN (lc.SUBCODE IS NOT NULL AND lc.SUBCODE != '' AND lc.SUBCODE != 'NONE' AND lc.SUBCODE != '999999') THEN lc.CINVTONS ELSE 0 END), 0) AS SubsPlannedTons
                FROM loadcons lc
                WHERE lc.CONTRACTNO = @ContractNo
                  AND lc.CANCEL != 'Y'
                  AND (@ExcludeLoadConNo IS NULL OR lc.LOADCONNO != @ExcludeLoadConNo)
                  AND (
                        (lc.LOADEDDATE >= @StartDate AND lc.LOADEDDATE <= @EndDate)
                        OR (lc.ALLOCATEDDATE >= @StartDate AND lc.ALLOCATEDDATE <= @EndDate)
                      );";

            // A load counts if either its loaded date or its allocated date falls in the period.
            // Loads with CANCEL = 'Y' are left out. excludeLoadConNo drops the load being edited
            // so that it is not counted against itself.
            var planned = await connection.QueryFirstOrDefaultAsync<dynamic>(plannedSql, new
            {
                ContractNo = contractNo,
                ExcludeLoadConNo = excludeLoadConNo,
                StartDate = result.StartDate.Value.Date,
                EndDate = result.EndDate.Value.Date.AddDays(1).AddSeconds(-1)
            });

            // Each aggregate is read through a null-conditional with a zero fallback, so a missing
            // row yields zero planned loads and tons.
            int totalPlannedLoads = Convert.ToInt32(planned?.TotalPlannedLoads ?? 0);
            decimal totalPlannedTons = Convert.ToDecimal(planned?.TotalPlannedTons ?? 0m);
            int ownPlannedLoads = Convert.ToInt32(planned?.OwnPlannedLoads ?? 0);
            decimal ownPlannedTons = Convert.ToDecimal(planned?.OwnPlannedTons ?? 0m);
            int subsPlannedLoads = Convert.ToInt32(planned?.SubsPlannedLoads ?? 0);
            decimal subsPlannedTons = Convert.ToDecimal(planned?.SubsPlannedTons ?? 0m);

            // 3. Populate remaining balance metrics
            result.TotalPlannedLoads = totalPlannedLoads;
            result.TotalPlannedTons = totalPlannedTons;
            // Remaining figures are floored at zero, so an already over-planned allocation reports
            // 0 rather than a negative balance.
            result.RemainingTons = Math.Max(0m, result.TargetTonnage - totalPlannedTons);
            result.RemainingLoads = Math.Max(0, totalTargetLoads - totalPlannedLoads);

            // The fleet figures describe only the side the truck belongs to, using the targets
            // worked out above.
            if (isSub)
            {
                result.FleetTargetTons = subsFleetTons;
                result.FleetPlannedTons = subsPlannedTons;
                result.FleetRemainingTons = Math.Max(0m, subsFleetTons - subsPlannedTons);
                result.FleetTargetLoads = subsTargetLoads;
                result.FleetPlannedLoads = subsPlannedLoads;
                result.FleetRemainingLoads = Math.Max(0, subsTargetLoads - subsPlannedLoads);
            }
            else
            {
                result.FleetTargetTons = ownFleetTons;
                result.FleetPlannedTons = ownPlannedTons;
                result.FleetRemainingTons = Math.Max(0m, ownFleetTons - ownPlannedTons);
                result.FleetTargetLoads = ownTargetLoads;
                result.FleetPlannedLoads = ownPlannedLoads;
                result.FleetRemainingLoads = Math.Max(0, ownTargetLoads - ownPlannedLoads);
            }

            // 4. Block if overlimit
            decimal usedTons = tons.HasValue && tons.Value > 0 ? tons.Value : avgTonsPerLoad;

            // The new load weighs the given tons when positive, otherwise the average per load.
            // Contract-wide limits apply only when the allocation has a positive target tonnage.
            if (result.TargetTonnage > 0)
            {
                // A 0.05 t tolerance absorbs rounding. For a 1000 t target with 966 t planned,
                // adding 34 t reaches 1000 and passes, while adding 34.1 t is blocked.
                if (totalPlannedTons + usedTons > (result.TargetTonnage + 0.05m))
                {
                    result.Allowed = false;
                    result.Reason = $"Action Blocked: Contract allocation target exceeded. Target: {result.TargetTonnage:N1}t, already planned: {totalPlannedTons:N1}t ({result.RemainingTons:N1}t left). Adding {usedTons:N1}t exceeds the allocation for {result.StartDate:yyyy-MM-dd} to {result.EndDate:yyyy-MM-dd}.";
                    return result;
                }

                // The load check uses >= because the new load would be one more. With 30 of 30
                // planned it blocks, and with 29 of 30 it passes.
                if (totalTargetLoads > 0 && totalPlannedLoads >= totalTargetLoads)
                {
                    result.Allowed = false;
                    result.Reason = $"Action Blocked: Contract allocation load limit reached ({totalPlannedLoads}/{totalTargetLoads} loads already planned) for period {result.StartDate:yyyy-MM-dd} to {result.EndDate:yyyy-MM-dd}.";
                    return result;
                }
            }

            // Fleet limits are checked only after the contract-wide checks pass. Within each fleet
            // the load limit comes before the tonnage limit, and a zero target turns either check
            // off.
            if (isSub)
            {
                if (subsTargetLoads > 0 && subsPlannedLoads >= subsTargetLoads)
                {
                    result.Allowed = false;
                    result.Reason = $"Action Blocked: Subcontractor load allocation reached ({subsPlannedLoads}/{subsTargetLoads} loads already planned) for contract #{contractNo} ({result.StartDate:yyyy-MM-dd} to {result.EndDate:yyyy-MM-dd}).";
                    return result;
                }
                if (subsFleetTons > 0 && subsPlannedTons + usedTons > (subsFleetTons + 0.05m))
                {
                    result.Allowed = false;
                    result.Reason = $"Action Blocked: Subcontractor tonnage allocation exceeded. Target: {subsFleetTons:N1}t, planned: {subsPlannedTons:N1}t. Adding {usedTons:N1}t exceeds subcontractor limit.";
                    return result;
                }
            }
            else
            {
                // The own load target can come from the derived remainder even when own-fleet
                // tonnage is zero. In that case the load limit applies here while the tonnage
                // limit below does not.
                if (ownTargetLoads > 0 && ownPlannedLoads >= ownTargetLoads)
                {
                    result.Allowed = false;
                    result.Reason = $"Action Blocked: Own Fleet load allocation reached ({ownPlannedLoads}/{ownTargetLoads} loads already planned) for contract #{contractNo} ({result.StartDate:yyyy-MM-dd} to {result.EndDate:yyyy-MM-dd}).";
                    return result;
                }
                if (ownFleetTons > 0 && ownPlannedTons + usedTons > (ownFleetTons + 0.05m))
                {
                    result.Allowed = false;
                    result.Reason = $"Action Blocked: Own Fleet tonnage allocation exceeded. Target: {ownFleetTons:N1}t, planned: {ownPlannedTons:N1}t. Adding {usedTons:N1}t exceeds own fleet limit.";
                    return result;
                }
            }

            // The success message reports contract-wide remaining loads and tons, not the
            // fleet-specific balance.
            result.Allowed = true;
            result.Reason = $"Allocation active: {result.RemainingLoads} loads ({result.RemainingTons:N1}t) remaining.";
            return result;
        }
    }
}
