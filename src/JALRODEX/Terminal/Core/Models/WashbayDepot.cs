/*
 * Two data models: WashbayDepot holds one depot's settings (feature switches, slip printing, yard
 * grace periods and billing tier rates) along with a static helper that builds a fixed-length list
 * of slip copy labels, while YardVisit records a single vehicle's stay in the yard, covering
 * driver and permit details, purpose, timings, charges, payment and clearance. The fee and
 * billable-hour fields are plain settable values; only stay length and total due are computed
 * here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALRODEX.Terminal.Core.Models
{
    // 9.1.0: Expanded to support Yard Access rules and configurations
    public class WashbayDepot
    {
        public int DepotCode { get; set; } = 1;
        public int FuelDepotCode { get; set; }
        public string DepotName { get; set; } = "MAIN TRUCK STOP";
        public string FuelDepotName { get; set; } = string.Empty;
        public string DepotTel { get; set; } = string.Empty;
        public string DepotEmail { get; set; } = string.Empty;
        public string Suspended { get; set; } = "N";
        public bool EnableForecourt { get; set; } = true;
        public bool EnableYardAccess { get; set; } = true;
        public bool EnableWashbay { get; set; } = true;
        public bool EnableShopPos { get; set; } = true;
        public bool EnableShifts { get; set; } = true;
        public bool EnableGuardScanner { get; set; } = true;
        public bool EnableSlipCenter { get; set; } = true;
        public bool EnableConnectedPumps { get; set; }
        public int WashbayCount { get; set; } = 2;
        public int SlipPrintCount { get; set; } = 1;
        public List<string> SlipCopyLabels { get; set; } = new() { "Depot Copy", "Customer Copy" };

        /// <summary>Clamps the slip copy count to 1–10 and fills blank labels with defaults.</summary>
        public static List<string> NormalizeSlipCopyLabels(IEnumerable<string>? incoming, int count)
        {
            // Out-of-range counts are pulled into range: 0 or a negative count gives one label,
            // and 15 gives ten.
            var n = Math.Clamp(count, 1, 10);
            // A null sequence becomes an empty list, and null entries become empty strings before
            // trimming, so both later fall back to defaults.
            var source = incoming?.Select(s => (s ?? string.Empty).Trim()).ToList() ?? new List<string>();
            var out_ = new List<string>(n);
            for (var i = 0; i < n; i++)
            {
                // Defaults depend only on position: index 0 gives "Depot Copy", index 1 gives
                // "Customer Copy", and index 4 gives "Copy 5".
                var def = i == 0 ? "Depot Copy" : i == 1 ? "Customer Copy" : $"Copy {i + 1}";
                // Example: incoming [" Driver ", "", "X", "Y"] with count 3 yields ["Driver",
                // "Customer Copy", "X"], because blanks take the default and entries past the
                // count are dropped.
                var val = i < source.Count && !string.IsNullOrWhiteSpace(source[i]) ? source[i] : def;
                out_.Add(val);
            }
            return out_;
        }

        public decimal RefuelGraceHours { get; set; } = 2.0m;
        public int GateClearanceGraceMins { get; set; } = 20;
        public string OverstayBillingMode { get; set; } = "DEDUCT"; // DEDUCT or ADD

        // 9.96: Yard billing tier configuration (editable by management)
        public decimal Tier1HourlyRate { get; set; } = 25.00m;
        public decimal Tier1MaxHours { get; set; } = 5.0m;
        public decimal Tier2DayRate { get; set; } = 185.00m;
        public decimal Tier2MaxHours { get; set; } = 12.0m;
        public decimal Tier3ExtendedRate { get; set; } = 25.00m;
        public decimal WalkinFacilityRate { get; set; } = 25.00m;
        public decimal MaxPenaltyAmount { get; set; } = 2000.00m;
    }

    // 9.1.0: Added new fields for PRDP and Transporter tracking
    public class YardVisit
    {
        public int VisitId { get; set; }
        public string VehicleReg { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string DriverIdOrLicence { get; set; } = string.Empty;
        public string PrdpCategory { get; set; } = string.Empty; // Code 10/14
        public DateTime? PrdpExpiry { get; set; }
        public string TransporterCode { get; set; } = string.Empty;
        public string TransporterName { get; set; } = string.Empty;

        public VisitPurpose Purpose { get; set; }

        public string PurposeDescription => Purpose switch
        {
            VisitPurpose.DieselFuel => "⛽ Diesel Refuel",
            VisitPurpose.Parking    => "🅿️ Parking / Rest",
            VisitPurpose.Washbay    => "🚿 Washbay",
            VisitPurpose.Breakdown  => "🛠️ Breakdown",
            _ => "General"
        };

        /// <summary>
        /// Arrival defaults to the local clock when the object is built, which matches the local
        /// clock used by TotalStayHours.
        /// </summary>
        public DateTime ArrivalTime { get; set; } = DateTime.Now;
        public DateTime? DepartureTime { get; set; }
        public DateTime? BreakdownEta { get; set; }
        public string BreakdownTargetReg { get; set; } = string.Empty;
        public string BreakdownNature { get; set; } = string.Empty;
        /// <summary>
        /// While DepartureTime is null, the stay is measured to the current local time, so the
        /// value grows on every read; a departure earlier than arrival gives a negative result.
        /// </summary>
        public double TotalStayHours => (DepartureTime ?? DateTime.Now).Subtract(ArrivalTime).TotalHours;

        public decimal BillableHours { get; set; }
        public string AppliedRateTier { get; set; } = string.Empty; // e.g., "Tier 1" or "Day Rate"
        public decimal FacilityFee { get; set; }
        public decimal PenaltyFee { get; set; }

        /// <summary>
        /// Recomputed on every read, so changing either fee changes the total at once.
        /// </summary>
        public decimal TotalAmountDue => FacilityFee + PenaltyFee;

        public string PaymentMethod { get; set; } = "CASH";
        public string ReceiptNumber { get; set; } = string.Empty;
        public bool IsCleared { get; set; }
        public DateTime? ClearedTime { get; set; }
        public DateTime? ExitValidUntil { get; set; }

        /// <summary>
        /// Built once per instance from the first 8 hex digits of a new GUID in "N" format,
        /// uppercased.
        /// </summary>
        public string SecurityToken { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
    }
}
