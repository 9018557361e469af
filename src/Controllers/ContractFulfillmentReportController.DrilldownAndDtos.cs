/*
 * Serves a drill-down endpoint that lists the loads behind one contract over a date window, and
 * defines the DTOs for the fulfillment report. GetDrilldown first tries to resolve the contract
 * number and window from an allocation row. If that yields nothing, it falls back to the
 * query-string values, and only then queries the loads. The DTO classes keep raw totals as
 * settable properties and work out rates, remainders and pacing figures as read-only properties,
 * so whoever fills them only sets the stored values.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ContractFulfillmentReportController : ControllerBase
    {
        /// <summary>
        /// An allocation that resolves takes precedence: the query-string contract and dates are
        /// ignored in that case. They are used only when allocationId is zero or negative, matches
        /// no row, or the row's contract_no is 0.
        /// </summary>
        [HttpGet("drilldown/{allocationId}")]
        public async Task<IActionResult> GetDrilldown(
            int allocationId,
            [FromQuery] int? contractNo = null,
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null)
        {
            // The using declaration disposes the connection when the method returns, after both
            // queries have run.
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // Zero marks "no contract resolved yet" and is what both fallback checks and the
            // NotFound check test. Whichever path sets a nonzero contract also sets both dates.
            var targetContractNo = 0;
            var targetStart = DateTime.MinValue;
            var targetEnd = DateTime.MaxValue;

            if (allocationId > 0)
            {
                var allocQuery = @"
                    SELECT contract_no, start_date, end_date 
                    FROM contract_tonnage_allocations 
                    WHERE allocation_id = @Id LIMIT 1";
                // The row comes back as dynamic, so the casts below are checked at run time; a
                // NULL in any of the three columns makes its cast throw instead of falling back to
                // the query string.
                var alloc = await connection.QueryFirstOrDefaultAsync<dynamic>(allocQuery, new { Id = allocationId });
                if (alloc != null)
                {
                    targetContractNo = (int)alloc.contract_no;
                    targetStart = (DateTime)alloc.start_date;
                    // Turns the date-only end into the last second of that day, so loads timed
                    // during the final day still match: end_date D 00:00 becomes D 23:59:59.
                    targetEnd = ((DateTime)alloc.end_date).AddDays(1).AddSeconds(-1); // End of day inclusive
                }
            }

            if (targetContractNo == 0 && contractNo.HasValue && contractNo.Value > 0)
            {
                targetContractNo = contractNo.Value;
                // With no dates supplied, both start and end default to today, so the window
                // covers only the current day.
                targetStart = startDate ?? DateTime.Today;
                var effectiveEnd = endDate ?? DateTime.Today;
                // Same end-of-day widening as the allocation path; it assumes a midnight input, so
                // an endDate of D 12:00 becomes D+1 11:59:59.
                targetEnd = effectiveEnd.AddDays(1).AddSeconds(-1);
            }

            if (targetContractNo == 0)
            {
                return NotFound(new { error = "Contract or allocation record not found." });
            }

            // A load qualifies if either its loaded or its offloaded timestamp falls inside the
            // window, so a load that was loaded before the window and offloaded inside it is still
            // listed. Rows whose CANCEL is NULL are excluded too, since the != comparison is not
            // true for NULL. SubName falls back to the raw SUBCODE when no subcontractor row
            // joins, and Waybill prefers the offload waybill over the load one. HasPod is true
            // when any scancsloads row exists for the load. Results are newest first and capped at
            // 500, so a busy long window can silently truncate.
            var sql = @"
                SELECT 
                    lc.LOADCONNO AS LoadconNo,
                    lc.LOADEDDATE AS LoadedDate,
                    lc.OFFLOADEDDATE AS OffloadedDate,
                    COALESCE(lc.REGNO, '') AS RegNo,
                    COALESCE(lc.FLEETNO, '') AS FleetNo,
                    COALESCE(lc.SUBCODE, '') AS SubCode,
                    COALESCE(sg.CRNAME, lc.SUBCODE) AS SubName,
                    COALESCE(lc.DRIVER, '') AS Driver,
                    COALESCE(lc.CINVTONS, 0) AS CinvTons,
                    COALESCE(lc.LOADED, 'N') AS Loaded,
                    COALESCE(lc.OFFLOADED, 'N') AS Offloaded,
                    COALESCE(lc.COMPLETED, 'N') AS Completed,
                    COALESCE(lc.OFFLOADWAYBILL, lc.LOADWAYBILL, '') AS Waybill,
                    EXISTS (SELECT 1 FROM scancsloads sl WHERE sl.LOADCONNO = lc.LOADCONNO LIMIT 1) AS HasPod
                FROM loadcons lc
                LEFT JOIN subgeneralinfo sg ON lc.SUBCODE = sg.CRNUMBER
                WHERE lc.CONTRACTNO = @ContractNo
                  AND lc.CANCEL != 'Y'
                  AND (
                        (lc.LOADEDDATE >= @StartDate AND lc.LOADEDDATE <= @EndDate)
                        OR (lc.OFFLOADEDDATE >= @StartDate AND lc.OFFLOADEDDATE <= @EndDate)
                      )
                ORDER BY lc.LOADEDDATE DESC, lc.LOADCONNO DESC
                LIMIT 500;";

            // Dapper maps the result columns to LoadManifestItemDto by name, which is why every
            // column is aliased to a property name.
            var result = await connection.QueryAsync<LoadManifestItemDto>(sql, new
            {
                ContractNo = targetContractNo,
                StartDate = targetStart,
                EndDate = targetEnd
            });

            // A resolved contract with no matching loads still returns 200 with an empty array,
            // not NotFound.
            return Ok(result);
        }
        /// <summary>
        /// Every field is nullable, so a caller can send any subset of the filters.
        /// </summary>
        public class FulfillmentFilterRequest
        {
            public string? DebCode { get; set; }
            public int? ContractNo { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public int? Month { get; set; }
            public int? Year { get; set; }
        }

        /// <summary>
        /// Aggregate KPIs across contracts; the caller sets the totals, and the expression-bodied
        /// members derive everything else from them on read.
        /// </summary>
        public class FulfillmentKpiSummaryDto
        {
            public decimal TotalTargetTons { get; set; }
            public decimal TotalLoadedTons { get; set; }
            public decimal TotalDeliveredTons { get; set; }
            /// <summary>
            /// Clamped at zero, so over-delivery reports 0 remaining rather than a negative figure.
            /// </summary>
            public decimal TotalRemainingTons => Math.Max(0m, TotalTargetTons - TotalDeliveredTons);
            /// <summary>
            /// Percent to one decimal: target 1000 and delivered 437 gives 43.7. A zero target
            /// yields 0 instead of dividing by zero.
            /// </summary>
            public decimal StrikeRate => TotalTargetTons > 0 ? Math.Round((TotalDeliveredTons / TotalTargetTons) * 100, 1) : 0;
            public decimal LoadedStrikeRate => TotalTargetTons > 0 ? Math.Round((TotalLoadedTons / TotalTargetTons) * 100, 1) : 0;

            public int TotalPlannedLoads { get; set; }
            public int TotalLoadedLoads { get; set; }
            public int TotalOffloadedLoads { get; set; }
            /// <summary>
            /// Clamped at zero in case the offloaded count exceeds the loaded count.
            /// </summary>
            public int InTransitLoads => Math.Max(0, TotalLoadedLoads - TotalOffloadedLoads);

            public decimal AvgLoadsPerDay { get; set; }
            public decimal AvgTonsPerDay { get; set; }
            public decimal RealizedAvgPayload { get; set; }
            /// <summary>
            /// Rounded up, since a partial load still needs a truck: 100 tons remaining at a 34-ton
            /// payload is 2.94, which becomes 3 loads.
            /// </summary>
            public int RemainingLoadsNeeded => RealizedAvgPayload > 0 ? (int)Math.Ceiling(TotalRemainingTons / RealizedAvgPayload) : 0;
            public int DaysElapsed { get; set; }
            public int DaysRemaining { get; set; }
            /// <summary>
            /// Example: 3 loads over 2 remaining days gives 1.5 trucks per day; 0 when no days
            /// remain.
            /// </summary>
            public decimal TrucksNeededPerDay => DaysRemaining > 0 ? Math.Round((decimal)RemainingLoadsNeeded / DaysRemaining, 1) : 0;
            public decimal RequiredDailyTonsPace { get; set; }
            /// <summary>
            /// Defaults to 100 when no required pace is set, so a contract with nothing left to
            /// pace reads as fully on pace.
            /// </summary>
            public decimal PacePercentage => RequiredDailyTonsPace > 0 ? Math.Round((AvgTonsPerDay / RequiredDailyTonsPace) * 100, 1) : 100m;
            /// <summary>
            /// Returned as double, unlike the decimal rates: 300 tons remaining at 120 tons/day
            /// gives 2.5 days.
            /// </summary>
            public double EstimatedDaysToComplete => AvgTonsPerDay > 0 ? Math.Round((double)(TotalRemainingTons / AvgTonsPerDay), 1) : 0;
            public DateTime? ProjectedCompletionDate { get; set; }
            /// <summary>
            /// Stored rather than computed, and starts as "ON_TRACK" until the caller sets it.
            /// </summary>
            public string PacingStatus { get; set; } = "ON_TRACK";

            public int TotalContractsWithTargets { get; set; }
            public int TotalContractsUnallocated { get; set; }

            // Fleet Split KPIs
            public decimal OwnFleetTargetTons { get; set; }
            public decimal OwnLoadedTons { get; set; }
            public decimal OwnFleetDeliveredTons { get; set; }
            public decimal OwnFleetStrikeRate => OwnFleetTargetTons > 0 ? Math.Round((OwnFleetDeliveredTons / OwnFleetTargetTons) * 100, 1) : 0;
            public decimal OwnLoadedStrikeRate => OwnFleetTargetTons > 0 ? Math.Round((OwnLoadedTons / OwnFleetTargetTons) * 100, 1) : 0;
            public int OwnLoadedLoads { get; set; }
            public int OwnOffloadedLoads { get; set; }

            public decimal SubsFleetTargetTons { get; set; }
            public decimal SubsLoadedTons { get; set; }
            public decimal SubsFleetDeliveredTons { get; set; }
            public decimal SubsFleetStrikeRate => SubsFleetTargetTons > 0 ? Math.Round((SubsFleetDeliveredTons / SubsFleetTargetTons) * 100, 1) : 0;
            public decimal SubsLoadedStrikeRate => SubsFleetTargetTons > 0 ? Math.Round((SubsLoadedTons / SubsFleetTargetTons) * 100, 1) : 0;
            public int SubsTargetLoads { get; set; }
            public int SubsLoadedLoads { get; set; }
            public int SubsOffloadedLoads { get; set; }
        }

        /// <summary>
        /// Date and DayOfWeek are preformatted strings; the daily totals are derived from the own
        /// and subcontractor splits.
        /// </summary>
        public class DailyTrendPointDto
        {
            public string Date { get; set; } = string.Empty;
            public string DayOfWeek { get; set; } = string.Empty;
            public decimal DailyOwnTons { get; set; }
            public decimal DailySubsTons { get; set; }
            public decimal DailyTotalTons => DailyOwnTons + DailySubsTons;
            public int DailyOwnLoads { get; set; }
            public int DailySubsLoads { get; set; }
            public int DailyTotalLoads => DailyOwnLoads + DailySubsLoads;
            public decimal CumulativeDeliveredTons { get; set; }
            public decimal PlannedTrajectoryTons { get; set; }
            public decimal TargetTonsLine { get; set; }
            public decimal MovingAverageTons { get; set; }
        }

        /// <summary>
        /// One row per allocation; when HasFulfillment is false, every rate is null and the
        /// remaining and pace figures are 0, so the row shows a target without progress.
        /// </summary>
        public class ContractFulfillmentRowDto
        {
            public int AllocationId { get; set; }
            public int ContractNo { get; set; }
            public string DebCode { get; set; } = string.Empty;
            public string DebName { get; set; } = string.Empty;
            public string ContractName { get; set; } = string.Empty;
            public string Commodity { get; set; } = string.Empty;
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public decimal TargetTonnage { get; set; }
            public int PlannedLoads { get; set; }
            public decimal LoadedTons { get; set; }
            public int LoadedLoads { get; set; }
            /// <summary>
            /// Null rather than 0 when there is no fulfillment or no target, which lets the client
            /// tell "not applicable" apart from 0%.
            /// </summary>
            public decimal? LoadedStrikeRate => HasFulfillment && TargetTonnage > 0
                ? Math.Round((LoadedTons / TargetTonnage) * 100, 1) : null;
            public decimal? LoadedLoadsStrikeRate => HasFulfillment && PlannedLoads > 0
                ? Math.Round(((decimal)LoadedLoads / PlannedLoads) * 100, 1) : null;
            public decimal DeliveredTons { get; set; }
            public int OffloadedLoads { get; set; }
            /// <summary>
            /// Loads that are loaded but not yet offloaded, clamped at zero.
            /// </summary>
            public int InTransitLoads => Math.Max(0, LoadedLoads - OffloadedLoads);
            public decimal InTransitTons => Math.Max(0m, LoadedTons - DeliveredTons);
            public decimal? StrikeRate => HasFulfillment && TargetTonnage > 0
                ? Math.Round((DeliveredTons / TargetTonnage) * 100, 1) : null;
            public decimal? OffloadedLoadsStrikeRate => HasFulfillment && PlannedLoads > 0
                ? Math.Round(((decimal)OffloadedLoads / PlannedLoads) * 100, 1) : null;

            /// <summary>
            /// Clamped at zero once delivery meets or exceeds the target.
            /// </summary>
            public decimal RemainingTons => HasFulfillment ? Math.Max(0m, TargetTonnage - DeliveredTons) : 0m;
            /// <summary>
            /// Uses RealizedAvgPayload, which defaults to 34: 50 tons remaining gives 1.47, rounded
            /// up to 2 loads.
            /// </summary>
            public int RemainingLoadsNeeded => HasFulfillment && RealizedAvgPayload > 0
                ? (int)Math.Ceiling(RemainingTons / RealizedAvgPayload) : 0;
            public int DaysElapsed { get; set; }
            public int DaysRemaining { get; set; }
            public decimal TrucksNeededPerDay => HasFulfillment && DaysRemaining > 0
                ? Math.Round((decimal)RemainingLoadsNeeded / DaysRemaining, 1) : 0;
            /// <summary>
            /// Tons per remaining day to hit the target: 70 remaining over 4 days gives 17.5.
            /// </summary>
            public decimal RequiredDailyTonsPace => HasFulfillment && DaysRemaining > 0
                ? Math.Round(RemainingTons / DaysRemaining, 1) : 0;
            public decimal AvgLoadsPerDay { get; set; }
            public decimal AvgTonsPerDay { get; set; }
            /// <summary>
            /// Both payload fields start at 34 tons, so the remaining-loads figure still works if
            /// the caller never sets them.
            /// </summary>
            public decimal AvgTonsPerLoad { get; set; } = 34.0m;
            public decimal RealizedAvgPayload { get; set; } = 34.0m;
            public double EstimatedDaysToComplete => HasFulfillment && AvgTonsPerDay > 0
                ? Math.Round((double)(RemainingTons / AvgTonsPerDay), 1) : 0;

            /// <summary>
            /// Starts true; setting it false switches every derived figure to its null or zero
            /// form.
            /// </summary>
            public bool HasFulfillment { get; set; } = true;
            public string PacingHealth { get; set; } = "ON_TRACK";
            public string Status { get; set; } = "Active";

            // Fleet Split Fields
            public bool HasFleetSplit => OwnFleetTargetTons > 0 || SubsFleetTargetTons > 0;
            
            /// <summary>
            /// Own-fleet and subcontractor targets feed HasFleetSplit: the split counts as present
            /// when either target is above zero.
            /// </summary>
            public decimal OwnFleetTargetTons { get; set; }
            public int OwnPlannedLoads { get; set; }
            public decimal OwnLoadedTons { get; set; }
            public int OwnLoadedLoads { get; set; }
            public decimal OwnFleetDeliveredTons { get; set; }
            public int OwnOffloadedLoads { get; set; }
            /// <summary>
            /// Same null-when-no-target rule as the overall rates, applied to the own-fleet share.
            /// </summary>
            public decimal? OwnLoadedStrikeRate => HasFulfillment && OwnFleetTargetTons > 0 ? Math.Round((OwnLoadedTons / OwnFleetTargetTons) * 100, 1) : null;
            public decimal? OwnOffloadedStrikeRate => HasFulfillment && OwnFleetTargetTons > 0 ? Math.Round((OwnFleetDeliveredTons / OwnFleetTargetTons) * 100, 1) : null;

            public decimal SubsFleetTargetTons { get; set; }
            public int SubsTargetLoads { get; set; }
            public decimal SubsLoadedTons { get; set; }
            public int SubsLoadedLoads { get; set; }
            public decimal SubsFleetDeliveredTons { get; set; }
            public int SubsOffloadedLoads { get; set; }

            /// <summary>
            /// Subcontractor rates are measured against the subcontractor target only, not the
            /// whole contract target.
            /// </summary>
            public decimal? SubsLoadedStrikeRate => HasFulfillment && SubsFleetTargetTons > 0 ? Math.Round((SubsLoadedTons / SubsFleetTargetTons) * 100, 1) : null;
            public decimal? SubsOffloadedStrikeRate => HasFulfillment && SubsFleetTargetTons > 0 ? Math.Round((SubsFleetDeliveredTons / SubsFleetTargetTons) * 100, 1) : null;
        }

        /// <summary>
        /// Property names match the drill-down SQL aliases exactly. The "N" flag defaults mirror
        /// the SQL COALESCE fallbacks.
        /// </summary>
        public class LoadManifestItemDto
        {
            public int LoadconNo { get; set; }
            public DateTime? LoadedDate { get; set; }
            public DateTime? OffloadedDate { get; set; }
            public string RegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public string SubCode { get; set; } = string.Empty;
            public string SubName { get; set; } = string.Empty;
            public string Driver { get; set; } = string.Empty;
            public decimal CinvTons { get; set; }
            public string Loaded { get; set; } = "N";
            public string Offloaded { get; set; } = "N";
            public string Completed { get; set; } = "N";
            public string Waybill { get; set; } = string.Empty;
            public bool HasPod { get; set; }
        }
    }
}
