/*
 * Holds the totals for one whole period as a plain data class with no behaviour. Its counters,
 * sums, differences and flags sit alongside the period fields, and it carries no list of groups or
 * vehicles. Every property is stored as assigned, so no value here keeps another in step.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public class OwnFleetKiloComparisonSummaryDto
    {
        public string Period { get; set; } = string.Empty;

        public int Year { get; set; }

        public int Month { get; set; }

        public string PeriodLabel { get; set; } = string.Empty;

        /// <summary>
        /// A string, not DateTime, so the boundary dates are stored already formatted. Along with
        /// EndDate, it defaults to an empty string.
        /// </summary>
        public string StartDate { get; set; } = string.Empty;

        public string EndDate { get; set; } = string.Empty;

        public int TotalGroups { get; set; }

        /// <summary>
        /// Set separately from TotalGroups, so this type does not check that it stays at or below
        /// that count.
        /// </summary>
        public int GroupsWithShortfall { get; set; }

        public int TotalVehicles { get; set; }

        public int ActiveVehicles { get; set; }

        public int VehiclesWithShortfall { get; set; }

        public int VehiclesLessThanDiesel { get; set; }

        public int VehiclesLessThanLoads { get; set; }

        public int UncapturedEndKiloVehicles { get; set; }

        public double TotalDieselKilos { get; set; }

        public int TotalDieselOrders { get; set; }

        public double TotalDieselLiters { get; set; }

        /// <summary>
        /// Decimal, as is TotalLoadsTurnover, matching the decimal fields on the group and vehicle
        /// classes.
        /// </summary>
        public decimal TotalDieselCost { get; set; }

        public double TotalLoadsKilos { get; set; }

        public int TotalLoadsCount { get; set; }

        public int TotalLoadsWithOdoCount { get; set; }

        public double TotalLoadsTons { get; set; }

        public decimal TotalLoadsTurnover { get; set; }

        public double TotalCapturedKilos { get; set; }

        /// <summary>
        /// Stored as given, so neither this value nor its Pct counterpart is computed here from
        /// TotalCapturedKilos and TotalDieselKilos.
        /// </summary>
        public double DiffVsDiesel { get; set; }

        public double DiffVsDieselPct { get; set; }

        public double DiffVsLoads { get; set; }

        public double DiffVsLoadsPct { get; set; }

        public double LoadsVsDieselDiff { get; set; }

        public double LoadsVsDieselPct { get; set; }

        public bool IsLessThanDiesel { get; set; }

        public bool IsLessThanLoads { get; set; }

        /// <summary>
        /// A separate flag that starts false and does not follow from GroupsWithShortfall or
        /// VehiclesWithShortfall.
        /// </summary>
        public bool HasShortfall { get; set; }
    }
}
