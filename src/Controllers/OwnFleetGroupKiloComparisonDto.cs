/*
 * Holds the totals for one group as a plain data class with no behaviour. It combines integer
 * counters, double kilo and liter figures, decimal amounts, signed differences with their
 * percentages, boolean flags, a status string, and the list of per-vehicle rows the group covers.
 * Every value is stored as assigned, and nothing here derives one property from another.
 */
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public class OwnFleetGroupKiloComparisonDto
    {
        public int GroupCode { get; set; }

        /// <summary>
        /// Defaults to an empty string, like the other non-nullable strings in these classes, so a
        /// new instance never holds null text here.
        /// </summary>
        public string GroupName { get; set; } = string.Empty;

        public int VehicleCount { get; set; }

        public int ActiveVehicleCount { get; set; }

        public int ShortfallVehicleCount { get; set; }

        public int LessThanDieselVehicleCount { get; set; }

        public int LessThanLoadsVehicleCount { get; set; }

        public int UncapturedEndKiloCount { get; set; }

        public double DieselKilos { get; set; }

        public int DieselOrderCount { get; set; }

        public double DieselLiters { get; set; }

        /// <summary>
        /// Decimal, like LoadsTurnover, so sums of these amounts keep exact base-10 values rather
        /// than the binary approximations double gives the kilo and liter figures.
        /// </summary>
        public decimal DieselCost { get; set; }

        public double LoadsKilos { get; set; }

        public double LoadsSumKilos { get; set; }

        public double LoadsContinuousKilos { get; set; }

        public int LoadsCount { get; set; }

        public int LoadsWithOdoCount { get; set; }

        public double LoadsTons { get; set; }

        public decimal LoadsTurnover { get; set; }

        public double CapturedKilos { get; set; }

        public double StrictCapturedKilos { get; set; }

        public double FlashCapturedKilos { get; set; }

        /// <summary>
        /// Stored as given, so this type does not keep it in step with CapturedKilos or
        /// DieselKilos, or keep the Pct value in step with either.
        /// </summary>
        public double DiffVsDiesel { get; set; }

        public double DiffVsDieselPct { get; set; }

        public double DiffVsLoads { get; set; }

        public double DiffVsLoadsPct { get; set; }

        public double LoadsVsDieselDiff { get; set; }

        public double LoadsVsDieselPct { get; set; }

        public bool IsLessThanDiesel { get; set; }

        public bool IsLessThanLoads { get; set; }

        public bool HasShortfall { get; set; }

        public bool HasVehicleShortfalls { get; set; }

        /// <summary>
        /// Starts as "OK" on each new instance, matching the per-vehicle and summary defaults, so a
        /// status that is never assigned still reads "OK".
        /// </summary>
        public string ShortfallStatus { get; set; } = "OK";

        /// <summary>
        /// Starts as an empty list, so a group with no vehicles can be enumerated or added to
        /// without a null check.
        /// </summary>
        public List<OwnFleetVehicleKiloComparisonDto> Vehicles { get; set; } =
            new List<OwnFleetVehicleKiloComparisonDto>();
    }
}
