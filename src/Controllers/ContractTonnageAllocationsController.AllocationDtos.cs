/*
 * Defines the data shapes that a partial controller exchanges for contract tonnage allocations.
 * There is a summary with progress figures, input shapes for creating, updating and cloning
 * allocations, lookup rows for clients and contracts, a validation result, and a raw table row.
 * The summary's computed properties are derived on every read from its settable fields. Those
 * fields must be filled before the computed values mean anything. The classes hold no shared state
 * and have no call order; they are plain containers passed between queries and responses.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Models;
using Dapper;
using Talnomex.Dashboard.Backend.Models.Api;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ContractTonnageAllocationsController : ControllerBase
    {
        // ─────────────── DTOs ───────────────

        public class AllocationSummaryDto
        {
            public int AllocationId { get; set; }
            public string DebCode { get; set; } = string.Empty;
            public string DebName { get; set; } = string.Empty;
            public int ContractNo { get; set; }
            public string ContractName { get; set; } = string.Empty;
            public string Commodity { get; set; } = string.Empty;
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public decimal TargetTonnage { get; set; }
            public decimal OwnFleetTons { get; set; }
            public decimal SubsFleetTons { get; set; }
            public int SubsTargetLoads { get; set; }
            public decimal AvgTonsPerLoad { get; set; }
            public int TotalPlannedLoads { get; set; }
            public string Status { get; set; } = "Active";
            public string? Notes { get; set; }
            public string CreatedBy { get; set; } = string.Empty;
            public DateTime CreatedAt { get; set; }

            // Progress
            public int LoadedLoads { get; set; }
            public int OffloadedLoads { get; set; }
            /// <summary>
            /// Clamped at zero, so a count with more offloaded than loaded loads never shows a
            /// negative number in transit.
            /// </summary>
            public int InTransitLoads => Math.Max(0, LoadedLoads - OffloadedLoads);
            public decimal LoadedTons { get; set; }
            public decimal OffloadedTons { get; set; }
            /// <summary>
            /// Delivering more than the target gives zero remaining, not a negative figure.
            /// </summary>
            public decimal RemainingTons => Math.Max(0, TargetTonnage - OffloadedTons);
            /// <summary>
            /// Percentage of the target already offloaded, rounded to one decimal. For example, 850
            /// of 1000 tons gives 85.0. A zero or negative target returns 0 instead of dividing by
            /// zero.
            /// </summary>
            public decimal StrikeRate => TargetTonnage > 0 ? Math.Round(OffloadedTons / TargetTonnage * 100, 1) : 0;
            /// <summary>
            /// Once any load is offloaded, this uses the actual tons per offloaded load instead of
            /// the planned average. For example, 340 tons over 10 loads gives 34.00. With no
            /// offloads it falls back to AvgTonsPerLoad.
            /// </summary>
            public decimal RealizedAvgPayload => OffloadedLoads > 0 ? Math.Round(OffloadedTons / OffloadedLoads, 2) : AvgTonsPerLoad;
            /// <summary>
            /// Rounded up so that a partial load counts as a whole one. For example, 100 remaining
            /// tons at 34 per load gives 2.94, which becomes 3. A zero or negative payload yields 0
            /// loads.
            /// </summary>
            public int RemainingLoads => RealizedAvgPayload > 0
                ? (int)Math.Ceiling(RemainingTons / RealizedAvgPayload)
                : 0;

            // Breakdown by source (own vs subs)
            public int OwnLoadedLoads { get; set; }
            public int SubsLoadedLoads { get; set; }
            public decimal OwnOffloadedTons { get; set; }
            public decimal SubsOffloadedTons { get; set; }
            /// <summary>
            /// Follows the same rule as StrikeRate but against the own-fleet share of the target. A
            /// zero share gives 0.
            /// </summary>
            public decimal OwnFleetProgress => OwnFleetTons > 0 ? Math.Round(OwnOffloadedTons / OwnFleetTons * 100, 1) : 0;
            /// <summary>
            /// Subcontractor counterpart of OwnFleetProgress, with the same zero guard and
            /// one-decimal rounding.
            /// </summary>
            public decimal SubsFleetProgress => SubsFleetTons > 0 ? Math.Round(SubsOffloadedTons / SubsFleetTons * 100, 1) : 0;
        }

        public class CreateOrUpdateAllocationDto
        {
            public string DebCode { get; set; } = string.Empty;
            public int ContractNo { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public decimal TargetTonnage { get; set; }
            public decimal OwnFleetTons { get; set; }
            public decimal SubsFleetTons { get; set; }
            public int SubsTargetLoads { get; set; }
            /// <summary>
            /// Used as the planned payload when the request body leaves this field out.
            /// </summary>
            public decimal AvgTonsPerLoad { get; set; } = 34.0m;
            public string Status { get; set; } = "Active";
            public string? Notes { get; set; }
            public bool AllowOverlap { get; set; }
        }

        public class CloneAllocationsDto
        {
            /// <summary>
            /// Starts as an empty list, so a body without this field binds to no ids rather than to
            /// null.
            /// </summary>
            public List<int> AllocationIds { get; set; } = [];
            public DateTime NewStartDate { get; set; }
            public DateTime NewEndDate { get; set; }
        }

        // ─────────────── Lookup DTOs ───────────────

        public class ClientLookupDto
        {
            public string DebCode { get; set; } = string.Empty;
            public string DebName { get; set; } = string.Empty;
        }

        public class ContractLookupDto
        {
            public int ContractNo { get; set; }
            public string ContractName { get; set; } = string.Empty;
            public string DebCode { get; set; } = string.Empty;
            public string DebName { get; set; } = string.Empty;
            public string Commodity { get; set; } = string.Empty;
            /// <summary>
            /// Carries the same 34-ton default as the allocation input.
            /// </summary>
            public decimal AvgTons { get; set; } = 34.0m;
            public string Completed { get; set; } = "N";
        }

        public class ContractAllocationValidationResult
        {
            public bool HasAllocation { get; set; }
            public string? Reason { get; set; }
            public int? AllocationId { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public decimal TargetTonnage { get; set; }

            // Overall (own + subs)
            public decimal TotalPlannedTons { get; set; }
            public decimal RemainingTons { get; set; }
            public int TotalTargetLoads { get; set; }
            public int TotalPlannedLoads { get; set; }
            public int RemainingLoads { get; set; }

            /// <summary>
            /// Starts as true, so a result permits the action unless code explicitly sets it to
            /// false.
            /// </summary>
            public bool Allowed { get; set; } = true;

            // Fleet-specific totals
            public bool IsSubcontractor { get; set; }
            public decimal FleetTargetTons { get; set; }
            public decimal FleetPlannedTons { get; set; }
            public decimal FleetRemainingTons { get; set; }
            public int FleetTargetLoads { get; set; }
            public int FleetPlannedLoads { get; set; }
            public int FleetRemainingLoads { get; set; }
        }

        /// <summary>
        /// One contract_tonnage_allocations row as read with SELECT *, under its column names;
        /// ContractNo is the contract number the cancel comment prints.
        /// </summary>
        public class ContractTonnageAllocationDto
        {
            /// <summary>
            /// The lower-case names match the table's column names, so Dapper maps SELECT * rows
            /// without aliases. The nullable types accept columns that hold NULL.
            /// </summary>
            public int allocation_id { get; set; }
            public string? deb_code { get; set; }
            public int contract_no { get; set; }
            public DateTime? start_date { get; set; }
            public DateTime? end_date { get; set; }
            public decimal? target_tonnage { get; set; }
            public decimal? own_fleet_tons { get; set; }
            public decimal? subs_fleet_tons { get; set; }
            public int? subs_target_loads { get; set; }
            public decimal? avg_tons_per_load { get; set; }
            public string? status { get; set; }
            public string? notes { get; set; }
            /// <summary>
            /// Read-only Pascal-case alias that always returns contract_no.
            /// </summary>
            public int ContractNo => contract_no;
        }
    }
}
