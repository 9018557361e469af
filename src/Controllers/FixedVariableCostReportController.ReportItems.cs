/*
 * Declares two private data holders nested in the report controller and has no logic of its own.
 * EnrichedLoadItem carries one load's contract, vehicle, odometer, fuel, cost and paperwork
 * fields, plus a list of slot dates. DailySlotOccurrence describes one slot date of a load: its
 * position among that load's slots and its fixed, variable and extra cost figures. Each occurrence
 * refers back to its load through a reference.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Contracts;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FixedVariableCostReportController : ControllerBase
    {
        /// <summary>
        /// Every string property starts as an empty string rather than null. KmSource is the
        /// exception and starts as "Contract".
        /// </summary>
        private class EnrichedLoadItem
        {
            public int LoadConNo { get; set; }
            public int ContractNo { get; set; }
            public int ContractSlots { get; set; }
            public decimal TonnageFactor { get; set; }
            public decimal SlotRate { get; set; }
            public DateTime LoadDate { get; set; }
            public DateTime OffloadDate { get; set; }
            public bool IsCreditAdjustment { get; set; }
            public bool IsNonRevenueSlot { get; set; }
            public bool HasOdometer { get; set; }
            public decimal KiloReading { get; set; }
            public decimal KiloOffload { get; set; }
            public decimal ContractDistance { get; set; }
            public decimal EffectiveFuelKm { get; set; }
            public decimal EffectiveFuelRate { get; set; }
            public decimal VariableCost { get; set; }
            public decimal ExtraTollCost { get; set; }
            public decimal ActualTons { get; set; }
            public string ContractName { get; set; } = "";
            public string TruckRegNo { get; set; } = "";
            public string TruckFleetNo { get; set; } = "";
            public string TrailerARegNo { get; set; } = "";
            public string TrailerBRegNo { get; set; } = "";
            public string TrailerAFleetNo { get; set; } = "";
            public string TrailerBFleetNo { get; set; } = "";
            public string KmSource { get; set; } = "Contract";
            public string LoadWaybill { get; set; } = "";
            public string OffloadWaybill { get; set; } = "";
            public string SalesOrderNo { get; set; } = "";
            public string DocketNo { get; set; } = "";
            public string Memo { get; set; } = "";
            /// <summary>
            /// Initialised to an empty list, so dates can be added without first allocating one.
            /// </summary>
            public List<DateTime> SlotDates { get; set; } = new();
        }

        /// <summary>
        /// Because Load is a reference, several occurrences can share one EnrichedLoadItem, and a
        /// change made through any of them is seen by all.
        /// </summary>
        private class DailySlotOccurrence
        {
            public DateTime SlotDate { get; set; }       // The specific date of the slot
            public DateTime DespatchDate { get; set; }   // Actual load despatch date
            /// <summary>
            /// The null! initialiser only silences the nullable warning. The property is still null
            /// at runtime until it is assigned, so creators must set it before anything reads it.
            /// </summary>
            public EnrichedLoadItem Load { get; set; } = null!;
            public int SlotIndex { get; set; }           // 0, 1, 2...
            public int TotalSlotsForLoad { get; set; }
            /// <summary>
            /// Starts at 1 independently of TotalSlotsForLoad; nothing here links the two values.
            /// </summary>
            public int SlotsCount { get; set; } = 1;
            public bool IsPrimaryLoadSlot { get; set; }
            public bool IsOverlapSlot { get; set; }
            public decimal FixedCost { get; set; }
            public decimal FixedCostAdjustment { get; set; }
            /// <summary>
            /// Stored as its own value. Nothing here derives it from FixedCost and
            /// FixedCostAdjustment, so whoever fills an occurrence must keep the three consistent.
            /// </summary>
            public decimal NettFixedCost { get; set; }
            public decimal VariableCost { get; set; }
            public decimal ExtraCost { get; set; }
            public decimal DistanceKm { get; set; }
            public decimal ContractDistanceKm { get; set; }
            public decimal ActualTons { get; set; }
            public bool IsCountedAsRevenueLoad { get; set; }
        }
    }
}
