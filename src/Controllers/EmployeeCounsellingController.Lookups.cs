/*
 * Gathers everything a session form needs to pick from in one response, and holds small static
 * helpers for labels and text. GetLookups runs four queries in turn on one connection: drivers not
 * marked suspended, managers, vehicles, and the latest loads. It then adds a fixed category list
 * and preset discussion points keyed by session kind, and returns them all in one object. The
 * helpers map numeric session and scan codes to display labels, turn a raw column value into a
 * string, and cut text to a maximum length. None of them keeps any state.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Dapper;
using MySqlConnector;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class EmployeeCounsellingController : ControllerBase
    {
        // 1. GET lookups (Drivers, Managers, Vehicles, Loads, and Preset Templates)
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            // The connection is disposed when the method returns, and the four queries are awaited
            // one after another on it. In the driver query, a row where DRIVERSUSPENDED is NULL
            // also fails the filter, because `NULL != 'Y'` evaluates to NULL in SQL. The name
            // falls back to given names, a space and surname when FULLNAMES is blank. For example,
            // FULLNAMES '  ', DRIVERNAMES 'Sam' and a NULL surname give 'Sam ', with the trailing
            // space kept. Loads are grouped per LOADCONNO, taking the MAX route text and date per
            // group, and only the 100 highest load numbers are kept, returned as text.
            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. Get Active Drivers
            var drivers = (await connection.QueryAsync<DriverLookupDto>(@"
                SELECT 
                    DRIVERNO AS DriverNo,
                    COALESCE(NULLIF(TRIM(FULLNAMES), ''), CONCAT(TRIM(COALESCE(DRIVERNAMES, '')), ' ', TRIM(COALESCE(DRIVERSURENAME, '')))) AS DriverName,
                    COALESCE(regno, '') AS RegNo
                FROM drivers
                WHERE DRIVERSUSPENDED != 'Y'
                ORDER BY DRIVERNO;")).ToList();

            // 2. Get Managers from workemail
            var managers = (await connection.QueryAsync<ManagerLookupDto>(@"
                SELECT 
                    SLNCODE AS SlnCode,
                    SLNNAME AS ManagerName,
                    COALESCE(EMAIL, '') AS Email
                FROM workemail
                WHERE SLNNAME NOT LIKE '%SUSPENDED%'
                ORDER BY SLNNAME;")).ToList();

            // 3. Get Vehicles from truckinfo
            var vehicles = (await connection.QueryAsync<Models.VehicleLookupDto>(@"
                SELECT 
                    REGISTRATIONO AS RegNo,
                    COALESCE(FLEETNO, '') AS FleetNo,
                    COALESCE(MAKE, '') AS MakeModel
                FROM truckinfo
                ORDER BY REGISTRATIONO;")).ToList();

            // 4. Get Loads from loadcons (Recent loads)
            var loads = (await connection.QueryAsync<LoadLookupDto>(@"
                SELECT 
                    CAST(LOADCONNO AS CHAR) AS LoadNo,
                    COALESCE(MAX(INVLOADING), '') AS RouteDescription,
                    MAX(LOADEDDATE) AS LoadDate
                FROM loadcons
                WHERE LOADCONNO IS NOT NULL
                GROUP BY LOADCONNO
                ORDER BY LOADCONNO DESC
                LIMIT 100;")).ToList();

            // Standard categories
            var categories = new List<string>
            {
                "Safety & PPE", "Vehicle Inspection", "Route & Navigation", "Load & Securing", 
                "Trip Sheets & PODs", "Speed & Telematics", "Fuel & Tolls", "Customer Site Rules",
                "Maintenance Defect", "Driver Conduct", "General"
            };

            // Discussion preset templates for Trip Briefing, De-Briefing and Counselling
            var presets = new Dictionary<string, List<PresetDiscussionPointDto>>
            {
                ["PreTripBriefing"] = new List<PresetDiscussionPointDto>
                {
                    new PresetDiscussionPointDto { Category = "Vehicle Inspection", DiscussionPoint = "Complete 360-degree walkaround inspection, tyres, lights, mirrors, fifth wheel & brake lines.", DefaultAction = "Log inspection on pre-trip checklist" },
                    new PresetDiscussionPointDto { Category = "Load & Securing", DiscussionPoint = "Verify load distribution, twistlocks/straps tightened, tarpaulin secured, and axle mass within legal limit.", DefaultAction = "Check weighbridge slip before departure" },
                    new PresetDiscussionPointDto { Category = "Route & Navigation", DiscussionPoint = "Review designated corridor route, roadworks/chokepoints, approved truck stops, and no-go overnight zones.", DefaultAction = "Stop only at designated safe truckstops" },
                    new PresetDiscussionPointDto { Category = "Safety & PPE", DiscussionPoint = "Verify valid PDP, cross-border permits, hazardous goods documentation, delivery manifest & standard PPE.", DefaultAction = "Wear high-vis, safety boots and hard hat at customer site" },
                    new PresetDiscussionPointDto { Category = "Speed & Telematics", DiscussionPoint = "Confirm DriveCam / fatigue monitoring camera is active, unblocked, and operational.", DefaultAction = "Report any camera fault immediately to control room" },
                    new PresetDiscussionPointDto { Category = "Speed & Telematics", DiscussionPoint = "Strict adherence to speed limits (80km/h max laden), 15-minute rest breaks every 2 hours, zero cellphone use.", DefaultAction = "Maintain continuous following distance and speed limits" }
                },
                ["PostTripDeBriefing"] = new List<PresetDiscussionPointDto>
                {
                    new PresetDiscussionPointDto { Category = "Trip Sheets & PODs", DiscussionPoint = "Hand in completed trip sheet, logbook hours, route times, and sign off shift end.", DefaultAction = "Verify all trip sheet fields filled correctly" },
                    new PresetDiscussionPointDto { Category = "Trip Sheets & PODs", DiscussionPoint = "Hand in signed customer Proof of Delivery (POD) notes, weighbridge tickets, and gate passes.", DefaultAction = "Verify customer stamp and clear signature on POD" },
                    new PresetDiscussionPointDto { Category = "Fuel & Tolls", DiscussionPoint = "Reconcile all fuel purchase slips, truckstop receipts, and litres dispensed vs kilometers traveled.", DefaultAction = "Submit all original fuel and toll receipts to administration" },
                    new PresetDiscussionPointDto { Category = "Maintenance Defect", DiscussionPoint = "Report any vehicle defect, warning light, tyre pressure/wear anomaly, or trailer issue.", DefaultAction = "Book vehicle for workshop inspection if defect reported", DefaultFollowUp = true },
                    new PresetDiscussionPointDto { Category = "Route & Navigation", DiscussionPoint = "Debrief on traffic delays, road incidents, police stops, or offloading delays encountered.", DefaultAction = "Log route delay notes in fleet control room" },
                    new PresetDiscussionPointDto { Category = "Safety & PPE", DiscussionPoint = "Assess driver fatigue level, verify adequate rest hours before next rostered shift.", DefaultAction = "Ensure minimum statutory 12-hour off-duty rest period" }
                },
                ["Counselling"] = new List<PresetDiscussionPointDto>
                {
                    new PresetDiscussionPointDto { Category = "Speed & Telematics", DiscussionPoint = "Review excessive speed or harsh braking/acceleration telematics event logged on trip.", DefaultAction = "Driver reminded of safety policies; defensive driving refresher", DefaultFollowUp = true },
                    new PresetDiscussionPointDto { Category = "Route & Navigation", DiscussionPoint = "Address unauthorized stop or deviation from designated fleet corridor.", DefaultAction = "Driver warned; any further deviation will result in disciplinary action", DefaultFollowUp = true },
                    new PresetDiscussionPointDto { Category = "Driver Conduct", DiscussionPoint = "Discuss failure to report for scheduled shift on time, causing customer dispatch delay.", DefaultAction = "Driver agreed to notify operations at least 2 hours in advance of any delay" },
                    new PresetDiscussionPointDto { Category = "Safety & PPE", DiscussionPoint = "Address failure to wear standard PPE (hard hat, safety boots, high-vis vest) on customer site.", DefaultAction = "Full PPE re-issued and signed for" },
                    new PresetDiscussionPointDto { Category = "Trip Sheets & PODs", DiscussionPoint = "Review inaccurate or missing trip sheet documentation, fuel receipts, or delivery logs.", DefaultAction = "Operations supervisor to review next 3 trip sheets with driver" }
                }
            };

            // The lists are built fresh on each request, and their categories come from the eleven
            // standard ones. The preset keys "PreTripBriefing", "PostTripDeBriefing" and
            // "Counselling" differ from the display labels that GetSessionTypeLabel produces, so a
            // client has to look up presets by these exact keys. DefaultFollowUp is set true on
            // only three points; the rest keep the DTO's default.
            return Ok(new CounsellingLookupsResponse
            {
                Drivers = drivers,
                Managers = managers,
                Vehicles = vehicles,
                RecentLoads = loads,
                StandardCategories = categories,
                PresetChecklists = presets
            });
        }

        /// <summary>
        /// Turns a stored session type code into the text shown to users.
        /// </summary>
        private static string GetSessionTypeLabel(int sType)
        {
            // Only 1, 2 and 3 are known codes. Any other value, including 0 or a negative number,
            // falls back to "Counselling", the same label as code 1, so the label alone cannot
            // tell an unknown code from a real counselling session.
            return sType switch
            {
                1 => "Counselling",
                2 => "Pre-Trip Briefing",
                3 => "Post-Trip De-Briefing",
                _ => "Counselling"
            };
        }

        /// <summary>
        /// Turns a scanned-document type code into a display label.
        /// </summary>
        private static string GetScanTypeLabel(int scanType)
        {
            // Codes 9, 12 and 13 map to the three session slips. Every other code reads as the
            // generic "Document".
            return scanType switch
            {
                9 => "Counselling Slip",
                12 => "Pre-Trip Briefing Slip",
                13 => "Post-Trip De-Briefing Slip",
                _ => "Document"
            };
        }

        /// <summary>
        /// Accepts whatever object a database column value arrives as and always returns a non-null
        /// string.
        /// </summary>
        private static string ReadBlobString(object? rawBlob)
        {
            // A missing value becomes an empty string rather than null.
            if (rawBlob == null) return string.Empty;
            // Text columns that already arrive as a string are returned as they are.
            if (rawBlob is string s) return s;
            // Binary or BLOB columns arrive as a byte array and must be decoded before use.
            if (rawBlob is byte[] bytes)
            {
                // Bytes are decoded as UTF-8 first. If that throws, Latin1 is used, which maps
                // each byte to exactly one character.
                try { return System.Text.Encoding.UTF8.GetString(bytes); }
                catch { return System.Text.Encoding.Latin1.GetString(bytes); }
            }
            // Any other type, such as a number, uses its own ToString. A DBNull value produces an
            // empty string this way.
            return rawBlob.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Limits a string to at most maxLen characters, counted in UTF-16 code units.
        /// </summary>
        private static string Truncate(string val, int maxLen)
        {
            // Null and empty input both come back as an empty string, so callers never receive
            // null.
            if (string.IsNullOrEmpty(val)) return string.Empty;
            // For example, "Hello" with maxLen 3 gives "Hel", and with maxLen 5 it comes back
            // unchanged. A negative maxLen with non-empty text makes Substring throw
            // ArgumentOutOfRangeException.
            return val.Length > maxLen ? val.Substring(0, maxLen) : val;
        }
    }
}
