/*
 * Holds driver data: a wide row of a driver's identity, document expiry dates, company, site and
 * pay details, and a trip activity row with start and end odometer readings. The activity row
 * derives the distance driven and the trip duration from its own values. A separate request type
 * carries only the values a caller supplies when saving an activity, none of the derived ones.
 */
using System;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// Represents a fully detailed driver row, including company, site,
    /// employee type and shift names for profile rendering.
    /// </summary>
    public class DriverEmployee
    {
        /// <summary>
        /// The only string property that is not nullable; it defaults to empty rather than null.
        /// </summary>
        public string DRIVERNO { get; set; } = string.Empty;
        public string? DRIVERSURENAME { get; set; }
        public string? DRIVERNAMES { get; set; }
        public string? FULLNAMES { get; set; }
        public string? INITIALS { get; set; }
        public string? DRIVERID { get; set; }
        public string? DRIVERPASSPORT { get; set; }
        public DateTime? DRIVERPASSPORTEXPDATE { get; set; }
        public string? DRIVERWORKSPERMIT { get; set; }
        public DateTime? DRIVERWORKSPERMITEXPDATE { get; set; }
        public string? DRIVERCELL { get; set; }
        public string? CRNUMBER { get; set; }
        public string? CRNAME { get; set; }
        public string? CompanyName { get; set; }
        public int? SITECODE { get; set; }
        public string? SiteName { get; set; }
        public string? DRIVERLICENSE { get; set; }
        public string? LICENSECODE { get; set; }
        public DateTime? DRIVERLICENSEEXPDATE { get; set; }
        public DateTime? DRIVERPDPEXPDATE { get; set; }
        public DateTime? DRIVERMEDICALEXPDATE { get; set; }
        public DateTime? DATEOFBIRTH { get; set; }
        public string? SEX { get; set; }
        public int? ETHNIC { get; set; }
        public int? EMPLOYEETYPE { get; set; }
        public string? EmployeeTypeName { get; set; }
        public int? SHIFTS { get; set; }
        public string? ShiftName { get; set; }
        public decimal? PAYRATE { get; set; }
        public decimal? SUBSISTENCEALLOWANCE { get; set; }
        public decimal? COMPANYCONTRIBUTION { get; set; }
        public decimal? HOURLYRATE { get; set; }
        public DateTime? startdate { get; set; }
        public DateTime? leavingdate { get; set; }
        public string? reasonforleaving { get; set; }
        /// <summary>
        /// A "Y"/"N" text flag that defaults to "N" when the value is not supplied.
        /// </summary>
        public string? DRIVERSUSPENDED { get; set; } = "N";
        public string? regno { get; set; }
        public string? sapnumber { get; set; }
        public decimal? selfonebudget { get; set; }
        public int? kilosbudget { get; set; }
        public string? foreman { get; set; }
        public string? ANGLONO { get; set; }
        public string? SAGECODE { get; set; }
        public string? SAGECODE2 { get; set; }
        public decimal? demeritpoints { get; set; }
    }

    /// <summary>
    /// Represents a driver activity row with start and end odometer readings.
    /// Calculates kilos driven and duration.
    /// </summary>
    public class EmployeeActivity
    {
        public int AutoNo { get; set; }
        public string? EmployeeNo { get; set; }
        public string? DriverName { get; set; }
        public string? RegNo { get; set; }
        public string? CrNumber { get; set; }
        public string? CompanyName { get; set; }
        public DateTime? StartDate { get; set; }
        /// <summary>
        /// Defaults to 0, and so does EndKilos. A missing reading therefore counts as zero, not as
        /// unknown.
        /// </summary>
        public int StartKilos { get; set; } = 0;
        public DateTime? EndDate { get; set; }
        public int EndKilos { get; set; } = 0;
        /// <summary>
        /// Gates KilosDriven. Only the exact, case-sensitive string "Y" counts as completed. For
        /// example, a start of 1000 and an end of 1250 with "Y" gives 250. The same readings with
        /// "y" or "N" give 0, and so does an end reading below the start.
        /// </summary>
        public string? Completed { get; set; } = "N";

        // Computed Properties
        public int KilosDriven => (Completed == "Y" && EndKilos >= StartKilos) ? (EndKilos - StartKilos) : 0;
        /// <summary>
        /// Null unless both dates are present; otherwise the value is rounded to two decimals. For
        /// example, 08:00 to 17:20 gives 9.33. There is no clamping and no Completed check, so an
        /// end before the start gives a negative value.
        /// </summary>
        public double? DurationHours => (StartDate.HasValue && EndDate.HasValue) 
            ? Math.Round((EndDate.Value - StartDate.Value).TotalHours, 2) 
            : null;
    }

    /// <summary>
    /// Request model to save a driver activity.
    /// </summary>
    public class EmployeeActivitySaveRequest
    {
        /// <summary>
        /// Has no AutoNo and none of EmployeeActivity's derived distance or duration values; the
        /// caller supplies only raw readings and dates. Completed defaults to "N", and the readings
        /// default to 0 when omitted.
        /// </summary>
        public string? EmployeeNo { get; set; }
        public string? RegNo { get; set; }
        public string? CrNumber { get; set; }
        public DateTime? StartDate { get; set; }
        public int StartKilos { get; set; } = 0;
        public DateTime? EndDate { get; set; }
        public int EndKilos { get; set; } = 0;
        public string? Completed { get; set; } = "N";
    }
}
