/*
 * Describes a shift handover for one registration number. It records the offgoing and incoming
 * driver, odometer readings, fuel, defects and a checklist held as a JSON string, with defaults of
 * Day Shift, TRUCK, Full fuel and Completed status.
 */
using System;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public class ShiftChangeDto
    {
        public DateTime ShiftDate { get; set; }
        /// <summary>
        /// ShiftTime is optional and kept apart from ShiftDate, so the date can be set without a
        /// time.
        /// </summary>
        public TimeSpan? ShiftTime { get; set; }
        public string ShiftType { get; set; } = "Day Shift";
        public string RegNo { get; set; } = string.Empty;
        public string AssetType { get; set; } = "TRUCK";
        public string? FleetNo { get; set; }
        public string? OffgoingDriverCode { get; set; }
        public string? OffgoingDriverName { get; set; }
        public string? IncomingDriverCode { get; set; }
        public string? IncomingDriverName { get; set; }
        public int StartKm { get; set; }
        public int EndKm { get; set; }
        /// <summary>
        /// DistanceKm is stored as its own value; nothing here derives it from StartKm and EndKm.
        /// </summary>
        public int DistanceKm { get; set; }
        public decimal? FuelLitres { get; set; }
        public string FuelLevel { get; set; } = "Full";
        public string? ConditionChecklistJson { get; set; }
        public string? DefectsReported { get; set; }
        public string? Notes { get; set; }
        public string Status { get; set; } = "Completed";
        public string? SupervisorCode { get; set; }
    }
}
