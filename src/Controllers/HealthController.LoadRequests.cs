/*
 * Plain request classes carry the fields for a load, a consignment with its movement legs, an
 * operation group change, a status change, a date move and a truck/trailer swap. A comparer orders
 * strings so that numbers inside them sort by value. The classes hold no logic beyond two alias
 * properties and their default values, so any field a request leaves out keeps its default. The
 * comparer keeps no state and splits both strings into digit and non-digit runs on every call.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Most optional values are nullable, while strings either start empty or stay null. A body
    /// that omits ContractNo gets 0, and the non-nullable decimal totals also get 0.
    /// </summary>
    public class CaptureLoadRequest
    {
        public int ContractNo { get; set; }
        /// <summary>
        /// LoadedDate and OffloadedDate are not nullable, so a request that leaves them out holds
        /// default(DateTime), which is 0001-01-01 at midnight, not null.
        /// </summary>
        public DateTime LoadedDate { get; set; }
        public decimal CinvTons { get; set; }
        public decimal CinvRate { get; set; }
        public decimal CinvSubt { get; set; }
        public decimal CinvTotal { get; set; }
        public DateTime OffloadedDate { get; set; }
        
        public decimal? LoadTare { get; set; }
        public decimal? LoadGross { get; set; }
        public decimal? OffTare { get; set; }
        public decimal? OffGross { get; set; }
        
        public DateTime? LoadingSt { get; set; }
        public DateTime? LoadingEt { get; set; }
        public DateTime? LoadingArrTime { get; set; }
        public DateTime? LoadingDepTime { get; set; }
        public DateTime? OffloadingSt { get; set; }
        public DateTime? OffloadingEt { get; set; }
        public DateTime? OffloadingArrTime { get; set; }
        public DateTime? OffloadingDepTime { get; set; }
        
        /// <summary>
        /// Loaded and Offloaded have no initializer, unlike the strings further down, so they are
        /// null when not supplied.
        /// </summary>
        public string Loaded { get; set; }
        public string Offloaded { get; set; }
        
        public int? KiloReading { get; set; }
        public int? KiloOffload { get; set; }
        
        // Scheduling Fields
        public DateTime? BookingDate { get; set; }
        public string? BookingTime { get; set; }
        
        public int? VehGroup { get; set; } 
        /// <summary>
        /// OperationGroup stores nothing of its own. Reading or writing it goes straight to
        /// VehGroup, so both names always show the same value.
        /// </summary>
        public int? OperationGroup { get => VehGroup; set => VehGroup = value; } // Alias helper

        public string RegNo { get; set; } = string.Empty;
        public string Driver { get; set; } = string.Empty;
        public string TrailerA { get; set; } = string.Empty;
        public string TrailerB { get; set; } = string.Empty;
        public string Controller { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string DebCode { get; set; } = string.Empty;

        public bool IsNonContract { get; set; }
        public int? CommoditiesNo { get; set; }
        public int? LoadCityNo { get; set; }
        public int? LoadingNo { get; set; }
        public int? LoadingNo2 { get; set; }
        public int? LoadingNo3 { get; set; }
        public int? OffloadCityNo { get; set; }
        public int? OffloadingNo { get; set; }
        public int? OffloadingNo2 { get; set; }
        public int? OffloadingNo3 { get; set; }

        // Financial Logic Fields
        public string? InvRate { get; set; }
        public string? InvLoading { get; set; }
        public string? InvOffLoading { get; set; }
        public string? InvVat { get; set; }
        public decimal? SinvRate { get; set; }
        public int? LoadTypes { get; set; }
        public int? Sites { get; set; }
        
        public string? Memo { get; set; }
        /// <summary>
        /// Notes reads and writes Memo, so both names share one stored value.
        /// </summary>
        public string? Notes { get => Memo; set => Memo = value; }
        
        /// <summary>
        /// SlotDates starts as an empty list rather than null, so it can be enumerated without a
        /// null check when no dates are sent.
        /// </summary>
        public List<DateTime> SlotDates { get; set; } = new();
        public string Driver2 { get; set; }  = string.Empty;
        public string CorderNo { get; set; }  = string.Empty;
        public string DocketNo { get; set; }  = string.Empty;
        public string LoadWaybill { get; set; }  = string.Empty;
        public string OffloadWaybill { get; set; }  = string.Empty;
        /// <summary>
        /// A request that sets no status carries "Planned".
        /// </summary>
        public string Status { get; set; } = "Planned"; 

        // Planner consignment fields (api/loads/planner/update)
        public int Authorised { get; set; }
        public string? ServiceCode { get; set; }
        public DateTime? PrefetchDate { get; set; }
        public DateTime? DateDue { get; set; }
        public DateTime? AtCompDate { get; set; }
        public string? UnitNo { get; set; }
        public string? TrailerNo1 { get; set; }
        public string? TrailerNo2 { get; set; }
        public string? RfIdTag { get; set; }
        public string? Mawb { get; set; }
        public string? Awb { get; set; }
        public string? Hawb { get; set; }
        public string? HawbOther { get; set; }
        public string? LoadType { get; set; }
        public string? LoadArea { get; set; }
        public string? CargoDescription { get; set; }
        public string? FlightNo { get; set; }
        public DateTime? FlightDate { get; set; }
        public DateTime? InspLeave { get; set; }
        public DateTime? AgentLeave { get; set; }
        public DateTime? ActualDeparture { get; set; }
        public DateTime? ConsComplete { get; set; }
        public string? Clerky { get; set; }
        public string? Plates { get; set; }
        public string? TrailerType { get; set; }
        public int? WtPal { get; set; }
        public int? PhysPal { get; set; }
        public string? WhUserCode { get; set; }
        public string? TransferAcc { get; set; }
        public decimal? CostHandlingAtComp { get; set; }
        public string? ForeignTrailNo { get; set; }
        public int? NoManifestsReq { get; set; }
        public string? Rebilled { get; set; }
        public decimal? SnetDiscPercentage { get; set; }
        public string? SafeNet { get; set; }
        public decimal? FixedDisc { get; set; }
        public decimal? AgreedDisc { get; set; }
        public string? CustomManifestAdded { get; set; }
        public string? CustomManifestCode { get; set; }
        public int? ConsAttempts { get; set; }
        public string? DebtorType { get; set; }
        // Movements 1 to 5: collection (P) and delivery (D) points, their dates and times, and the leg's km
        public string? P1Code { get; set; }
        public string? P1Name { get; set; }
        public string? D1Code { get; set; }
        public string? D1Name { get; set; }
        public DateTime? P1Date { get; set; }
        public DateTime? P1Time { get; set; }
        public DateTime? D1Date { get; set; }
        public DateTime? D1Time { get; set; }
        public decimal? Km1 { get; set; }
        public string? P2Code { get; set; }
        public string? P2Name { get; set; }
        public string? D2Code { get; set; }
        public string? D2Name { get; set; }
        public DateTime? P2Date { get; set; }
        public DateTime? P2Time { get; set; }
        public DateTime? D2Date { get; set; }
        public DateTime? D2Time { get; set; }
        public decimal? Km2 { get; set; }
        public string? P3Code { get; set; }
        public string? P3Name { get; set; }
        public string? D3Code { get; set; }
        public string? D3Name { get; set; }
        public DateTime? P3Date { get; set; }
        public DateTime? P3Time { get; set; }
        public DateTime? D3Date { get; set; }
        public DateTime? D3Time { get; set; }
        public decimal? Km3 { get; set; }
        public string? P4Code { get; set; }
        public string? P4Name { get; set; }
        public string? D4Code { get; set; }
        public string? D4Name { get; set; }
        public DateTime? P4Date { get; set; }
        public DateTime? P4Time { get; set; }
        public DateTime? D4Date { get; set; }
        public DateTime? D4Time { get; set; }
        public decimal? Km4 { get; set; }
        public string? P5Code { get; set; }
        public string? P5Name { get; set; }
        public string? D5Code { get; set; }
        public string? D5Name { get; set; }
        public DateTime? P5Date { get; set; }
        public DateTime? P5Time { get; set; }
        public DateTime? D5Date { get; set; }
        public DateTime? D5Time { get; set; }
        public decimal? Km5 { get; set; }
    }
    
    public class OperationGroupUpdateRequest
    {
        public int OperationGroup { get; set; }
    }

    public class StatusUpdateRequest 
    {
        /// <summary>
        /// Unlike CaptureLoadRequest, an omitted Status here is an empty string, not "Planned".
        /// </summary>
        public string Status { get; set; } = string.Empty;
    }
    
    public class DateUpdateRequest
    {
        public DateTime NewDate { get; set; }
        /// <summary>
        /// RegNo, FleetNo and Reason may be null. Only NewDate is a non-nullable value, and it
        /// holds 0001-01-01 when absent.
        /// </summary>
        public string? RegNo { get; set; }
        public string? FleetNo { get; set; }
        public string? Reason { get; set; }
    }

    /// <summary>
    /// These strings have no initializers, so any one left out of a request is null.
    /// </summary>
    public class UpdateTruckTrailersRequest
    {
        public string RegNo { get; set; }
        public string FleetNo { get; set; }
        public string TrailerA { get; set; }
        public string TrailerB { get; set; }
    }

    // Natural sort: orders "2" before "10"
    public class NaturalStringComparer : IComparer<string>
    {
        /// <summary>
        /// Returns a negative number when x sorts first, a positive one when y does, and 0 for a
        /// match. For example, "Truck2" sorts before "Truck10" because 2 and 10 are compared as
        /// numbers, not as text.
        /// </summary>
        public int Compare(string x, string y)
        {
            // The same reference or equal text, including both being null, returns 0. A single
            // null sorts before any string.
            if (x == y) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            // Each match is a maximal run of digits or of non-digits, so "AB12c" splits into "AB",
            // "12" and "c". An empty string yields no parts.
            var regex = new System.Text.RegularExpressions.Regex("(\\d+|\\D+)");
            var xParts = regex.Matches(x);
            var yParts = regex.Matches(y);

            int minLen = Math.Min(xParts.Count, yParts.Count);
            for (int i = 0; i < minLen; i++)
            {
                string xVal = xParts[i].Value;
                string yVal = yParts[i].Value;

                // A numeric comparison happens only when both parts at this index are digit runs.
                // A digit run set against text falls through to the text comparison below.
                if (char.IsDigit(xVal[0]) && char.IsDigit(yVal[0]))
                {
                    // If a run is too long for a long, TryParse fails and the runs compare as
                    // text. When the numbers are equal, as with "007" and "7", the text comparison
                    // still decides, putting "007" first because '0' precedes '7'.
                    if (long.TryParse(xVal, out long xNum) && long.TryParse(yVal, out long yNum))
                    {
                        int numCmp = xNum.CompareTo(yNum);
                        if (numCmp != 0) return numCmp;
                    }
                }
                // Case is ignored, so "abc" and "ABC" compare as 0 even though the equality check
                // at the top treated them as different.
                int textCmp = string.Compare(xVal, yVal, StringComparison.OrdinalIgnoreCase);
                if (textCmp != 0) return textCmp;
            }
            // When every shared part matches, the string with fewer parts sorts first: "A" before
            // "A1", and "" before any non-empty string.
            return xParts.Count.CompareTo(yParts.Count);
        }
    }
}
