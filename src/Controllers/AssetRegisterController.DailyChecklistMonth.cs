/*
 * Builds a one-month calendar of daily checklist compliance for one vehicle registration, served
 * by a GET endpoint on the asset register controller. The handler first looks up the vehicle in
 * the truck and trailer tables. It then loads that month's checklist submissions, joined to any
 * matching scanned documents, and the consignment trips that overlap the month, all over one
 * connection from the shared connection factory. Next it walks each day of the month, classes it
 * as scanned, pending, on trip or empty, and keeps running counts. The response carries the
 * vehicle details, the per-day list and summary stats, including a score that counts only scanned
 * days.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class AssetRegisterController : ControllerBase
    {
        [HttpGet("daily-checklist/month")]
        public async Task<IActionResult> GetDailyChecklistMonth([FromQuery] string regNo, [FromQuery] int? year = null, [FromQuery] int? month = null)
        {
            if (string.IsNullOrWhiteSpace(regNo))
                return BadRequest(new { message = "Registration number is required." });

            // The registration is trimmed and upper-cased once here, and every query also trims
            // and upper-cases the stored column, so an input of " abc123 " matches a stored
            // "ABC123 ".
            string cleanReg = regNo.Trim().ToUpper();
            // Year and month fall back to today's when omitted; only the month is range-checked
            // below, and the year is used as given.
            int targetYear = year ?? DateTime.Today.Year;
            int targetMonth = month ?? DateTime.Today.Month;

            if (targetMonth < 1 || targetMonth > 12)
                return BadRequest(new { message = "Invalid month specified." });

            using var connection = _dbConnectionFactory.CreateConnection();

            // The window runs from midnight on the 1st to midnight on the last day, e.g. month 2
            // of a leap year gives day 1 to day 29. Both the checklist and trip filters compare
            // inclusively against these two values.
            var startDate = new DateTime(targetYear, targetMonth, 1);
            int daysInMonth = DateTime.DaysInMonth(targetYear, targetMonth);
            var endDate = new DateTime(targetYear, targetMonth, daysInMonth);

            // 1. Get vehicle details from truckinfo or trailerainfo
            var vehicleSql = @"
                SELECT 
                    REGISTRATIONO as RegistrationNo, 
                    FLEETNO as FleetNo, 
                    MAKE as Make, 
                    model as Model, 
                    CRNUMBER as CompanyCode,
                    'TRUCK' as AssetType
                FROM truckinfo 
                WHERE UPPER(TRIM(REGISTRATIONO)) = UPPER(TRIM(@RegNo))
                UNION
                SELECT 
                    REGISTRATIONNO as RegistrationNo, 
                    FLEETNO as FleetNo, 
                    MAKE as Make, 
                    model as Model, 
                    COMPANY as CompanyCode,
                    'TRAILER' as AssetType
                FROM trailerainfo 
                WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@RegNo))";

            // If the registration exists in both tables, the UNION yields two rows and only the
            // first is kept. No match leaves vehicle null, which the response reports as null
            // rather than as an error.
            var vehicle = await connection.QueryFirstOrDefaultAsync<dynamic>(vehicleSql, new { RegNo = cleanReg });

            // 2. Get all dailychecklist submissions for the selected month
            var checklists = new List<dynamic>();
            // A failure here is logged and answered with a server error.
            try
            {
                // The LEFT JOIN pairs a submission with a scan either by link number equal to the
                // checklist number, or by a type-3 scan on the checklist's date. Several matching
                // scans give several rows for one day, and the day loop uses only the first. The
                // COALESCE defaults make ClScanned 'N' when unset.
                var checklistSql = @"
                    SELECT 
                        d.REGNO as RegNo,
                        d.CLDATE as ClDate,
                        d.CAPTUREDATE as CaptureDate,
                        COALESCE(d.USERCODE, 'ADMIN') as UserCode,
                        COALESCE(d.CLNUMBER, '') as ClNumber,
                        COALESCE(d.EmployeeCode, '') as EmployeeCode,
                        COALESCE(d.CLSCANED, 'N') as ClScanned,
                        d.SCANEDDATE as ScannedDate,
                        COALESCE(d.NOTES, '') as Notes,
                        s.AUTONO as ScannedDocAutoNo,
                        s.FILEDISPLAYNAME as ScannedDocDisplayName
                    FROM dailychecklist d
                    LEFT JOIN scancsvehicles s ON UPPER(TRIM(s.REGNO)) = UPPER(TRIM(d.REGNO))
                        AND (s.LINKNO = d.CLNUMBER OR (s.SCANTYPE = 3 AND s.SCANDATE = d.CLDATE))
                    WHERE UPPER(TRIM(d.REGNO)) = UPPER(TRIM(@RegNo))
                      AND d.CLDATE >= @StartDate AND d.CLDATE <= @EndDate
                    ORDER BY d.CLDATE ASC";

                var checklistResult = await connection.QueryAsync<dynamic>(checklistSql, new
                {
                    RegNo = cleanReg,
                    StartDate = startDate,
                    EndDate = endDate
                });
                checklists = checklistResult.ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AssetRegister] Checklist query note: {ex.Message}");
                return StatusCode(500, new { message = "Failed to load daily checklists." });
            }

            // 3. Get all trips (loadcons) that overlap with the selected month
            var activeTrips = new List<dynamic>();
            // A failure here is only logged, unlike the checklist query. Trips then stay empty, so
            // days are classed from checklists alone and no day reads as ON_TRIP.
            try
            {
                // A trip overlaps the month when it was loaded on or before the last day and was
                // either offloaded on or after the first day or has no offload date yet.
                var tripSql = @"
                    SELECT 
                        CONSNO as ConsNo,
                        REGNO as RegNo,
                        LOADEDDATE as LoadedDate,
                        OFFLOADEDDATE as OffloadedDate,
                        COALESCE(FROMNAME, '') as FromName,
                        COALESCE(TONAME, '') as ToName,
                        COALESCE(DRIVERNAME, '') as DriverName
                    FROM loadcons
                    WHERE UPPER(TRIM(REGNO)) = UPPER(TRIM(@RegNo))
                      AND LOADEDDATE <= @EndDate
                      AND (OFFLOADEDDATE >= @StartDate OR OFFLOADEDDATE IS NULL)";

                var tripResult = await connection.QueryAsync<dynamic>(tripSql, new
                {
                    RegNo = cleanReg,
                    StartDate = startDate,
                    EndDate = endDate
                });
                activeTrips = tripResult.ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AssetRegister] Loadcons trips query note: {ex.Message}");
            }

            // 4. Build the daily list for the selected month
            var dailyList = new List<object>();
            // These counters are filled in the day loop and feed the stats block; each day adds to
            // at most one of them.
            int completedScannedCount = 0;
            int completedPendingCount = 0;
            int onTripCount = 0;

            // Every day of the month yields exactly one entry, so dailyList has daysInMonth items
            // even when no rows were found.
            for (int day = 1; day <= daysInMonth; day++)
            {
                // Checklists and trips are matched by calendar date only, with times ignored. When
                // several rows fit one day, the first in query order wins. A trip covers every day
                // from its loaded date to its offloaded date inclusive, or every later day when it
                // has no offload date.
                var dayDate = new DateTime(targetYear, targetMonth, day);
                string dateStr = dayDate.ToString("yyyy-MM-dd");

                // Check if this day has a checklist submission
                var checklist = checklists.FirstOrDefault(c => c.ClDate != null && ((DateTime)Convert.ToDateTime(c.ClDate)).Date == dayDate.Date);

                // Check if a trip is active on this day
                var trip = activeTrips.FirstOrDefault(t => t.LoadedDate != null &&
                    ((DateTime)Convert.ToDateTime(t.LoadedDate)).Date <= dayDate.Date &&
                    (t.OffloadedDate == null || ((DateTime)Convert.ToDateTime(t.OffloadedDate)).Date >= dayDate.Date));

                string status = "EMPTY";
                bool isChecklist = false;
                bool isScanned = false;
                // isOnTrip stays true even when a checklist decides the status, so a completed day
                // can still show its trip.
                bool isOnTrip = trip != null;

                // A checklist submission decides the status whatever the trip. Only days without
                // one can be ON_TRIP, so onTripCount leaves out days that had both.
                if (checklist != null)
                {
                    isChecklist = true;
                    // A day counts as scanned when the flag is 'Y' in any case, or when the join
                    // found a scanned document even though the flag is 'N'.
                    isScanned = string.Equals(checklist.ClScanned?.ToString(), "Y", StringComparison.OrdinalIgnoreCase) || checklist.ScannedDocAutoNo != null;
                    if (isScanned)
                    {
                        status = "COMPLETED_SCANNED";
                        completedScannedCount++;
                    }
                    else
                    {
                        status = "COMPLETED_PENDING";
                        completedPendingCount++;
                    }
                }
                else if (isOnTrip)
                {
                    status = "ON_TRIP";
                    onTripCount++;
                }

                // Dates in the submission are formatted as yyyy-MM-dd, and clDate takes the loop's
                // day string rather than the stored value.
                var submission = checklist == null ? null : new
                {
                    autoNo = checklist.AutoNo,
                    regNo = checklist.RegNo,
                    clDate = dateStr,
                    clNumber = checklist.ClNumber,
                    employeeCode = checklist.EmployeeCode,
                    clScanned = checklist.ClScanned,
                    scannedDate = checklist.ScannedDate != null ? ((DateTime)checklist.ScannedDate).ToString("yyyy-MM-dd") : null,
                    notes = checklist.Notes,
                    fileDisplayName = checklist.FileDisplayName,
                    scannedDocAutoNo = checklist.ScannedDocAutoNo,
                    scannedDocDisplayName = checklist.ScannedDocDisplayName
                };

                // tripInfo describes only the first matching trip, with its full loaded and
                // offloaded dates, which may lie outside the month.
                var tripInfo = trip == null ? null : new
                {
                    consNo = trip.ConsNo,
                    loadedDate = trip.LoadedDate != null ? ((DateTime)trip.LoadedDate).ToString("yyyy-MM-dd") : null,
                    offloadedDate = trip.OffloadedDate != null ? ((DateTime)trip.OffloadedDate).ToString("yyyy-MM-dd") : null,
                    fromName = trip.FromName,
                    toName = trip.ToName,
                    driverName = trip.DriverName
                };

                // dayOfWeek is the .NET enum number, from Sunday 0 to Saturday 6, and dayOfWeekStr
                // is its name's first three letters upper-cased, e.g. Wednesday gives "WED".
                // isScanned here follows the status.
                dailyList.Add(new
                {
                    day = day,
                    date = dayDate.Day,
                    dateStr = dateStr,
                    dayOfWeek = (int)dayDate.DayOfWeek,
                    dayOfWeekStr = dayDate.DayOfWeek.ToString().Substring(0, 3).ToUpper(),
                    status = status,
                    isChecklist = isChecklist,
                    isScanned = status == "COMPLETED_SCANNED",
                    isOnTrip = isOnTrip,
                    submission = submission,
                    trip = tripInfo
                });
            }

            int daysInMonthTotal = daysInMonth;
            // Fulfilled counts both scanned and pending checklist days.
            int totalFulfilled = completedScannedCount + completedPendingCount;
            // The score counts only scanned days against all days of the month, rounded to one
            // decimal. For example, 20 scanned and 5 pending days in a 30-day month give a score
            // of 66.7, while fulfilled is 25.
            double monthScore = daysInMonthTotal > 0 ? Math.Round((double)completedScannedCount / daysInMonthTotal * 100, 1) : 0;

            // monthName formats the first of the month as the full month name and year in the
            // server's current culture.
            return Ok(new
            {
                regNo = cleanReg,
                year = targetYear,
                month = targetMonth,
                monthName = startDate.ToString("MMMM yyyy"),
                daysInMonth = daysInMonthTotal,
                vehicle = vehicle == null ? null : new
                {
                    registrationNo = vehicle.RegistrationNo,
                    fleetNo = vehicle.FleetNo,
                    make = vehicle.Make,
                    model = vehicle.Model,
                    companyCode = vehicle.CompanyCode,
                    assetType = vehicle.AssetType
                },
                stats = new
                {
                    daysInMonth = daysInMonthTotal,
                    completedScanned = completedScannedCount,
                    completedPending = completedPendingCount,
                    onTrip = onTripCount,
                    fulfilled = totalFulfilled,
                    fulfillmentScore = monthScore
                },
                dailyList = dailyList
            });
        }
    }
}
