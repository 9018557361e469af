/*
 * Declares the plain data shapes nested inside this partial controller class. They cover lookup
 * code and description pairs, selectable period options, month window bounds, per-month metric
 * rows, a summary across months, and per-vehicle rows. None of them holds logic: each one only
 * exposes public get/set properties. Every string property starts as an empty string, so a new
 * instance has no null strings unless a caller assigns null. Money amounts are decimal, while
 * distances, tonnage, litres and ratios are double.
 */
using System;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelCostVsRevenueController : ControllerBase
    {
        #region DTOs and Classes

        /// <summary>
        /// Holds a code and its description as a pair. Both default to empty strings.
        /// </summary>
        public class LookupItemDto
        {
            public string Code { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
        }

        /// <summary>
        /// Stores the start and end of a period as separate year and month integers, not as dates.
        /// Nothing here checks that the start comes before the end or that a month lies between 1
        /// and 12.
        /// </summary>
        public class PeriodOptionDto
        {
            public int EndYear { get; set; }
            public int EndMonth { get; set; }
            public int StartYear { get; set; }
            public int StartMonth { get; set; }
            public string Label { get; set; } = string.Empty;
            public string WindowText { get; set; } = string.Empty;
            public bool IsCurrentWindow { get; set; }
        }

        /// <summary>
        /// Carries the same month twice: as Year and Month integers and as a StartDate and EndDate
        /// range. Nothing keeps the two in step, so whoever fills one must set the other to match.
        /// Unassigned dates stay at DateTime.MinValue.
        /// </summary>
        public class MonthWindow
        {
            public int Index { get; set; }
            public int Year { get; set; }
            public int Month { get; set; }
            public string MonthKey { get; set; } = string.Empty;
            public string MonthLabel { get; set; } = string.Empty;
            public string ShortLabel { get; set; } = string.Empty;
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
        }

        /// <summary>
        /// Repeats the identifying fields of MonthWindow from Index through ShortLabel, but not its
        /// dates.
        /// </summary>
        public class MonthTrendMetricDto
        {
            public int Index { get; set; }
            public int Year { get; set; }
            public int Month { get; set; }
            public string MonthKey { get; set; } = string.Empty;
            public string MonthLabel { get; set; } = string.Empty;
            public string ShortLabel { get; set; } = string.Empty;

            public int LoadCount { get; set; }
            public double TotalTonnage { get; set; }
            public double AvgPayload { get; set; }
            public double TotalKm { get; set; }
            public double CapturedKm { get; set; }
            public double CalculatedKm { get; set; }
            public double OdoKm { get; set; }

            /// <summary>
            /// Mixes decimal and double fields, so arithmetic between them, such as cost against
            /// litres, needs an explicit cast in C#.
            /// </summary>
            public decimal GrossRevenue { get; set; }
            public double DieselLitres { get; set; }
            public decimal DieselCost { get; set; }
            public decimal FuelContribution { get; set; }

            public decimal DieselCpk { get; set; }
            public decimal Rpk { get; set; }
            public decimal NetMarginKm { get; set; }
            public double FuelRatio { get; set; }
            public decimal RevPerTonKm { get; set; }
            public double LitresPer100Km { get; set; }

            /// <summary>
            /// These change values are nullable, unlike the metrics above, so a row can carry no
            /// change figure at all. They are double even where the metric they track is decimal.
            /// </summary>
            public double? MomRevenueChange { get; set; }
            public double? MomDieselCostChange { get; set; }
            public double? MomDieselCpkChange { get; set; }
            public double? MomRpkChange { get; set; }
            public double? MomFuelRatioChange { get; set; }
            public double? MomPayloadChange { get; set; }
            public double? MomTonnageChange { get; set; }
            public double? MomLoadCountChange { get; set; }
        }

        public class TrendSummaryDto
        {
            public decimal TotalRevenue { get; set; }
            public decimal TotalDieselCost { get; set; }
            public decimal TotalFuelContribution { get; set; }
            public double TotalTonnage { get; set; }
            public int TotalLoads { get; set; }
            public double TotalKm { get; set; }
            public double TotalLitres { get; set; }

            public decimal AvgDieselCpk { get; set; }
            public decimal AvgRpk { get; set; }
            public decimal AvgNetMarginKm { get; set; }
            public double AvgFuelRatio { get; set; }
            public double AvgPayload { get; set; }
            public decimal AvgRevPerTonKm { get; set; }
            public double AvgLitresPer100Km { get; set; }

            /// <summary>
            /// Each extreme is stored as a value plus a month label. Left unset, an extreme reads
            /// as zero with an empty label.
            /// </summary>
            public double HighestFuelRatioVal { get; set; }
            public string HighestFuelRatioMonth { get; set; } = string.Empty;
            public double LowestFuelRatioVal { get; set; }
            public string LowestFuelRatioMonth { get; set; } = string.Empty;

            public decimal HighestMarginVal { get; set; }
            public string HighestMarginMonth { get; set; } = string.Empty;
            public decimal LowestMarginVal { get; set; }
            public string LowestMarginMonth { get; set; } = string.Empty;

            public double HighestPayloadVal { get; set; }
            public string HighestPayloadMonth { get; set; } = string.Empty;
            public double LowestPayloadVal { get; set; }
            public string LowestPayloadMonth { get; set; } = string.Empty;
        }

        /// <summary>
        /// Holds one vehicle's totals as a single Kilometers figure, without the captured,
        /// calculated and odometer split of the monthly row. IsOwnFleet stays false unless it is
        /// set.
        /// </summary>
        public class MonthVehicleBreakdownDto
        {
            public string RegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public string VehGroup { get; set; } = string.Empty;
            public bool IsOwnFleet { get; set; }
            public int LoadCount { get; set; }
            public double Tonnage { get; set; }
            public double AvgPayload { get; set; }
            public double Kilometers { get; set; }
            public decimal GrossRevenue { get; set; }
            public double DieselLitres { get; set; }
            public decimal DieselCost { get; set; }
            public decimal FuelContribution { get; set; }
            public decimal DieselCpk { get; set; }
            public decimal Rpk { get; set; }
            public decimal NetMarginKm { get; set; }
            public double FuelRatio { get; set; }
            public double LitresPer100Km { get; set; }
        }

        #endregion
    }
}
