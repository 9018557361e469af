/*
 * Serves a GET endpoint that looks up a vehicle by registration number and returns one JSON
 * profile of it. The profile gathers its linked trailers or truck, permits, inductions, licensing,
 * checklists, scanned documents, tracking history, service history and lookup lists. The assetType
 * query value picks a truck path or a trailer path, and the truck path falls back to a plain
 * trailer lookup when no truck row matches. Registration lookups compare UPPER(TRIM(...)) on both
 * sides, so letter case and edge padding never block a match. Most secondary queries sit in their
 * own try/catch that logs to the console and leaves an empty list or null, so one failing table
 * still gives a 200 response with partial data; one connection serves every query and is disposed
 * in the finally block.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class AssetRegisterController : ControllerBase
    {
        /// <summary>
        /// The route template supplies regNo; assetType comes from the query string and is TRUCK
        /// when the caller omits it.
        /// </summary>
        [HttpGet("vehicle/{regNo}")]
        public async Task<IActionResult> GetVehicleDetails(string regNo, [FromQuery] string assetType = "TRUCK")
        {
            // Whitespace-only values get a 400 before any connection is created, since every later
            // lookup is keyed on this value.
            if (string.IsNullOrWhiteSpace(regNo))
            {
                return BadRequest(new { message = "Registration number is required" });
            }

            // The connection is created before the try, so an exception from the factory skips the
            // finally. Once it exists, it is disposed on every return and on any exception raised
            // inside the try.
            var connection = _dbConnectionFactory.CreateConnection();

            // Only a case-insensitive match of TRAILER selects the trailer path. TRUCK, any other
            // text or a missing value all take the truck path.
            try
            {
                // 1. Search types
                bool isTruck = !string.Equals(assetType, "TRAILER", StringComparison.OrdinalIgnoreCase);
                // These locals are declared once for both paths. The truck path returns them under
                // matching response keys. The trailer path reuses most of them for different data
                // and pairs them with response keys at its end.
                dynamic truck = null;
                dynamic trailerADetail = null;
                dynamic trailerBDetail = null;
                List<dynamic> permits = new();
                List<dynamic> inductions = new();
                List<dynamic> combinationTrailers = new();
                dynamic truckAxleInfo = null;
                List<dynamic> vehCofLicList = new();
                List<dynamic> dailyChecklists = new();
                List<dynamic> registrationTracking = new();
                List<dynamic> fleetNoTracking = new();
                List<dynamic> serviceHistory = new();
                List<dynamic> serviceTypes = new();
                List<dynamic> scannedDocs = new();

                // Once control enters here it leaves through the truck Ok, the trailer fallback or
                // the 404 below. It never reaches the trailer branch further down.
                if (isTruck)
                {
                    // Search truck info
                    string truckSql = "SELECT * FROM truckinfo WHERE UPPER(TRIM(REGISTRATIONO)) = UPPER(TRIM(@RegNo))";
                    // QueryFirstOrDefaultAsync gives null when nothing matches and the first row
                    // when several registrations normalise to the same value. The dynamic row
                    // exposes columns by their database names, such as TRAILERA, TRAILERB and
                    // FLEETNO.
                    truck = await connection.QueryFirstOrDefaultAsync<dynamic>(truckSql, new { RegNo = regNo });

                    // Everything up to the truck Ok runs only for a matched truck. A miss drops to
                    // the trailerainfo lookup after this block.
                    if (truck != null)
                    {
                        // It's a TRUCK. Extract attached TrailerA and TrailerB
                        string trA = truck.TRAILERA ?? "";
                        // A null TRAILERA or TRAILERB column becomes an empty string, so the
                        // whitespace checks below treat an unset trailer and a blank one the same
                        // way.
                        string trB = truck.TRAILERB ?? "";

                        // Each attached trailer is read from trailerainfo. A registration with no
                        // row there leaves its detail null, and that null is returned as trailerA
                        // or trailerB.
                        if (!string.IsNullOrWhiteSpace(trA))
                        {
                            string trASql = "SELECT REGISTRATIONNO, FLEETNO, MAKE, model, TAREWEIGHT, GVM, COFDATE FROM trailerainfo WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@TrA))";
                            trailerADetail = await connection.QueryFirstOrDefaultAsync<dynamic>(trASql, new { TrA = trA });
                        }
                        if (!string.IsNullOrWhiteSpace(trB))
                        {
                            string trBSql = "SELECT REGISTRATIONNO, FLEETNO, MAKE, model, TAREWEIGHT, GVM, COFDATE FROM trailerainfo WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@TrB))";
                            // The B trailer comes from the same trailerainfo table and columns as
                            // the A trailer, keyed by the truck's TRAILERB value.
                            trailerBDetail = await connection.QueryFirstOrDefaultAsync<dynamic>(trBSql, new { TrB = trB });
                        }

                        // 2. Fetch permits for Truck
                        permits = new List<dynamic>();
                        // A failure here is logged and permits keeps the empty list assigned just
                        // above, so the response still carries an array.
                        try
                        {
                            // The LEFT OUTER JOIN keeps permit rows whose code has no permittypes
                            // entry; those rows have null type columns. Rows come back soonest
                            // expiry first.
                            string permitSql = @"
                        SELECT * 
                        FROM permitexpdates pd
                        LEFT OUTER JOIN permittypes pt ON pt.code = pd.code
                        WHERE UPPER(TRIM(pd.regno)) = UPPER(TRIM(@RegNo))
                        ORDER BY pd.expdate";
                            var pQuery = await connection.QueryAsync<dynamic>(permitSql, new { RegNo = regNo });
                            permits = pQuery.ToList();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[AssetRegister] permits query note: " + ex.Message);
                        }

                        // 3. Fetch inductions for Truck
                        inductions = new List<dynamic>();
                        try
                        {
                            // Returns just these six columns, newest induction first by autono.
                            string inductSql = @"
                        SELECT 
                            autono, 
                            APPROVED, 
                            DSICNO, 
                            EXPDATE, 
                            INDUCTIONDATE, 
                            Completed 
                        FROM vehicleinductions
                        WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@RegNo))
                        ORDER BY autono DESC";
                            var iQuery = await connection.QueryAsync<dynamic>(inductSql, new { RegNo = regNo });
                            inductions = iQuery.ToList();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[AssetRegister] vehicleinductions query note: " + ex.Message);
                        }

                        // 4. Fetch Combination Trailers (trucktrailers joined with trailerainfo, traileraaxlemass, unitaxleconfig, unitconfig)
                        combinationTrailers = new List<dynamic>();
                        try
                        {
                            // Rows start from trucktrailers and every other table is left-joined,
                            // so a linked registration with no trailerainfo row still appears with
                            // empty strings and zeros. Pos is 1 when TrailerPos is null. AxleNo
                            // uses the unitaxleconfig count first, then the unitconfig axles, then
                            // 0. A trailer with several matching traileraaxlemass rows appears
                            // once per match.
                            string combTrSql = @"
                        SELECT 
                            COALESCE(t.TrailerPos, 1) as Pos,
                            COALESCE(TRIM(t.TrailerRegNo), TRIM(t1.REGISTRATIONNO), '') as RegistrationNo,
                            COALESCE(TRIM(t1.FLEETNO), '') as FleetNo,
                            t1.COFDATE as LicenseDate,
                            COALESCE(TRIM(t1.MAKE), '') as Make,
                            COALESCE(TRIM(t1.model), '') as Model,
                            COALESCE(t1.TAREWEIGHT, 0) as TareWeight,
                            COALESCE(ua.axlemass, 0) as AxleMass,
                            COALESCE(ua.axleno, uc.axles, 0) as AxleNo
                        FROM trucktrailers t
                        LEFT OUTER JOIN trailerainfo t1 ON UPPER(TRIM(t1.REGISTRATIONNO)) = UPPER(TRIM(t.TrailerRegNo))
                        LEFT OUTER JOIN traileraaxlemass t1a ON UPPER(TRIM(t1a.regno)) = UPPER(TRIM(t.TrailerRegNo))
                        LEFT OUTER JOIN unitaxleconfig ua ON ua.autono = t1a.unitaxelconfig
                        LEFT OUTER JOIN unitconfig uc ON uc.autono = ua.unitconfig
                        WHERE UPPER(TRIM(t.TruckRegNo)) = UPPER(TRIM(@RegNo))
                        ORDER BY t.TrailerPos";
                            var combTrQuery = await connection.QueryAsync<dynamic>(combTrSql, new { RegNo = regNo });
                            combinationTrailers = combTrQuery.ToList();
                        }
                        catch (Exception ex)
                        {
                            // A failed query is handled like an empty result, so it also triggers
                            // the rebuild from TRAILERA and TRAILERB below.
                            Console.WriteLine("[AssetRegister] Combination trailers query note: " + ex.Message);
                        }

                        // Fallbacks for specified linked trailers if the trucktrailers join is empty or missing entries
                        if (combinationTrailers.Count == 0)
                        {
                            // The combination is rebuilt from the truck's own TRAILERA and
                            // TRAILERB columns at positions 1 and 2. This happens only when the
                            // trucktrailers list has no rows at all.
                            var fallbackTrailers = new List<dynamic>();
                            if (!string.IsNullOrWhiteSpace(trA))
                            {
                                try
                                {
                                    // This repeats the combination columns but starts from
                                    // trailerainfo, so no row comes back when the registration is
                                    // absent there. The COALESCE with @TrA covers only a null
                                    // REGISTRATIONNO on a row that did match.
                                    string trASql = @"
                                SELECT 
                                    1 as Pos,
                                    COALESCE(TRIM(t1.REGISTRATIONNO), @TrA) as RegistrationNo,
                                    COALESCE(TRIM(t1.FLEETNO), '') as FleetNo,
                                    t1.COFDATE as LicenseDate,
                                    COALESCE(TRIM(t1.MAKE), '') as Make,
                                    COALESCE(TRIM(t1.model), '') as Model,
                                    COALESCE(t1.TAREWEIGHT, 0) as TareWeight,
                                    COALESCE(ua.axlemass, 0) as AxleMass,
                                    COALESCE(ua.axleno, uc.axles, 0) as AxleNo
                                FROM trailerainfo t1
                                LEFT OUTER JOIN traileraaxlemass t1a ON UPPER(TRIM(t1a.regno)) = UPPER(TRIM(t1.REGISTRATIONNO))
                                LEFT OUTER JOIN unitaxleconfig ua ON ua.autono = t1a.unitaxelconfig
                                LEFT OUTER JOIN unitconfig uc ON uc.autono = ua.unitconfig
                                WHERE UPPER(TRIM(t1.REGISTRATIONNO)) = UPPER(TRIM(@TrA))";
                                    var trADetail = await connection.QueryFirstOrDefaultAsync<dynamic>(trASql, new { TrA = trA });
                                    // A query that succeeds but finds no match adds nothing, so
                                    // that trailer is left out of the combination rather than
                                    // shown with blank details.
                                    if (trADetail != null) fallbackTrailers.Add(trADetail);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("[AssetRegister] Fallback TrailerA query note: " + ex.Message);
                                    // The plain trailerADetail row stands in only after the query
                                    // throws. Axle mass is set to 0 and axle count to 2 because
                                    // that row carries no axle columns.
                                    if (trailerADetail != null)
                                    {
                                        // The property names repeat the SQL aliases of the query
                                        // above, so callers find the same fields whichever source
                                        // filled the row.
                                        fallbackTrailers.Add(new
                                        {
                                            Pos = 1,
                                            RegistrationNo = trailerADetail.REGISTRATIONNO,
                                            FleetNo = trailerADetail.FLEETNO,
                                            LicenseDate = trailerADetail.COFDATE,
                                            Make = trailerADetail.MAKE,
                                            Model = trailerADetail.model,
                                            TareWeight = trailerADetail.TAREWEIGHT,
                                            AxleMass = 0,
                                            AxleNo = 2
                                        });
                                    }
                                }
                            }

                            // TrailerB follows the TrailerA rebuild exactly, but at position 2 and
                            // keyed by the TRAILERB value.
                            if (!string.IsNullOrWhiteSpace(trB))
                            {
                                try
                                {
                                    string trBSql = @"
                                SELECT 
                                    2 as Pos,
                                    COALESCE(TRIM(t1.REGISTRATIONNO), @TrB) as RegistrationNo,
                                    COALESCE(TRIM(t1.FLEETNO), '') as FleetNo,
                                    t1.COFDATE as LicenseDate,
                                    COALESCE(TRIM(t1.MAKE), '') as Make,
                                    COALESCE(TRIM(t1.model), '') as Model,
                                    COALESCE(t1.TAREWEIGHT, 0) as TareWeight,
                                    COALESCE(ua.axlemass, 0) as AxleMass,
                                    COALESCE(ua.axleno, uc.axles, 0) as AxleNo
                                FROM trailerainfo t1
                                LEFT OUTER JOIN traileraaxlemass t1a ON UPPER(TRIM(t1a.regno)) = UPPER(TRIM(t1.REGISTRATIONNO))
                                LEFT OUTER JOIN unitaxleconfig ua ON ua.autono = t1a.unitaxelconfig
                                LEFT OUTER JOIN unitconfig uc ON uc.autono = ua.unitconfig
                                WHERE UPPER(TRIM(t1.REGISTRATIONNO)) = UPPER(TRIM(@TrB))";
                                    var trBDetail = await connection.QueryFirstOrDefaultAsync<dynamic>(trBSql, new { TrB = trB });
                                    if (trBDetail != null) fallbackTrailers.Add(trBDetail);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("[AssetRegister] Fallback TrailerB query note: " + ex.Message);
                                    // As with TrailerA, the plain detail row is used only after an
                                    // exception, with axle mass 0 and axle count 2.
                                    if (trailerBDetail != null)
                                    {
                                        fallbackTrailers.Add(new
                                        {
                                            Pos = 2,
                                            RegistrationNo = trailerBDetail.REGISTRATIONNO,
                                            FleetNo = trailerBDetail.FLEETNO,
                                            LicenseDate = trailerBDetail.COFDATE,
                                            Make = trailerBDetail.MAKE,
                                            Model = trailerBDetail.model,
                                            TareWeight = trailerBDetail.TAREWEIGHT,
                                            AxleMass = 0,
                                            AxleNo = 2
                                        });
                                    }
                                }
                            }
                            // The empty list is replaced by zero, one or two rebuilt rows. Zero
                            // happens when neither trailer column is set or neither lookup returns
                            // anything.
                            combinationTrailers = fallbackTrailers;
                        }

                        // 5. Fetch Truck Axle info for summation fallback
                        try
                        {
                            // Reads the truck's own axle data through traileraaxlemass, keyed by
                            // the truck registration. With no axle rows the truck row still comes
                            // back through the left joins, giving AxleMass 0 and AxleNo 3; the
                            // trailer path defaults AxleNo to 2 instead.
                            string truckAxleSql = @"
                        SELECT 
                            COALESCE(ua.axlemass, 0) as AxleMass,
                            COALESCE(ua.axleno, uc.axles, 3) as AxleNo
                        FROM truckinfo t
                        LEFT OUTER JOIN traileraaxlemass t1a ON UPPER(TRIM(t1a.regno)) = UPPER(TRIM(t.REGISTRATIONO))
                        LEFT OUTER JOIN unitaxleconfig ua ON ua.autono = t1a.unitaxelconfig
                        LEFT OUTER JOIN unitconfig uc ON uc.autono = ua.unitconfig
                        WHERE UPPER(TRIM(t.REGISTRATIONO)) = UPPER(TRIM(@RegNo))";
                            // If this query throws, truckAxleInfo stays null and is returned as
                            // null.
                            truckAxleInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(truckAxleSql, new { RegNo = regNo });
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[AssetRegister] Truck axle query note: " + ex.Message);
                        }

                        // 6. Fetch Liscencing (VehCofLic) for Truck
                        vehCofLicList = new List<dynamic>();
                        try
                        {
                            // Licensing rows are returned with every vehcoflic column, latest
                            // expiry first.
                            string cofLicSql = @"
                        SELECT * 
                        FROM vehcoflic v
                        WHERE UPPER(TRIM(v.regno)) = UPPER(TRIM(@RegNo))
                        ORDER BY v.ExpDate DESC";
                            var vlQuery = await connection.QueryAsync<dynamic>(cofLicSql, new { RegNo = regNo });
                            vehCofLicList = vlQuery.ToList();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[AssetRegister] vehcoflic query note: " + ex.Message);
                        }

                        // 7. Fetch Document Checklists / Compliance for Truck
                        dailyChecklists = new List<dynamic>();
                        try
                        {
                            // Each checklist is left-joined to scans of the same registration that
                            // either carry its CLNUMBER in LINKNO or are type-3 scans dated on its
                            // CLDATE. A checklist with no scan gets null ScanAutoNo and
                            // ScanDisplayName. A checklist with two matching scans appears twice.
                            string dailySql = @"
                        SELECT 
                            d.CLNUMBER, 
                            d.REGNO, 
                            d.CLDATE, 
                            d.CAPTUREDATE, 
                            d.USERCODE, 
                            d.CLSCANED, 
                            d.SCANEDDATE,
                            s.AUTONO as ScanAutoNo,
                            s.FILEDISPLAYNAME as ScanDisplayName
                        FROM dailychecklist d
                        LEFT JOIN scancsvehicles s ON UPPER(TRIM(s.REGNO)) = UPPER(TRIM(d.REGNO)) 
                            AND (s.LINKNO = d.CLNUMBER OR (s.SCANTYPE = 3 AND s.SCANDATE = d.CLDATE))
                        WHERE UPPER(TRIM(d.REGNO)) = UPPER(TRIM(@RegNo))
                        ORDER BY d.CLDATE DESC";
                            var dlQuery = await connection.QueryAsync<dynamic>(dailySql, new { RegNo = regNo });
                            dailyChecklists = dlQuery.ToList();
                        }
                        catch (Exception ex)
                        {
                            // After this fallback the rows have no ScanAutoNo or ScanDisplayName
                            // fields at all, rather than those fields set to null, so clients see
                            // a different shape.
                            Console.WriteLine("[AssetRegister] dailychecklist joined query note: " + ex.Message);
                            // Fallback if join fails
                            try
                            {
                                string fallbackDailySql = @"
                            SELECT 
                                CLNUMBER, 
                                REGNO, 
                                CLDATE, 
                                CAPTUREDATE, 
                                USERCODE, 
                                CLSCANED, 
                                SCANEDDATE 
                            FROM dailychecklist
                            WHERE UPPER(TRIM(REGNO)) = UPPER(TRIM(@RegNo))
                            ORDER BY CLDATE DESC";
                                var dlQuery = await connection.QueryAsync<dynamic>(fallbackDailySql, new { RegNo = regNo });
                                dailyChecklists = dlQuery.ToList();
                            }
                            catch (Exception ex2)
                            {
                                Console.WriteLine("[AssetRegister] direct dailychecklist query note: " + ex2.Message);
                            }
                        }

                        // 8. Fetch Registration Tracking (registrationtracking)
                        registrationTracking = new List<dynamic>();
                        try
                        {
                            // Keeps only rows whose VType is T1 or null, newest change first.
                            string regTrackSql = @"
                        SELECT * 
                        FROM registrationtracking
                        WHERE UPPER(TRIM(CurrentReg)) = UPPER(TRIM(@RegNo))
                          AND (VType = 'T1' OR VType IS NULL)
                        ORDER BY DateChanged DESC";
                            var rlQuery = await connection.QueryAsync<dynamic>(regTrackSql, new { RegNo = regNo });
                            registrationTracking = rlQuery.ToList();
                        }
                        catch (Exception ex)
                        {
                            // The retry drops the VType filter, so after a failure rows of every
                            // VType come back.
                            Console.WriteLine("[AssetRegister] registrationtracking query note: " + ex.Message);
                            // Fallback if VType column is not in registrationtracking table
                            try
                            {
                                string fallbackRegTrackSql = @"
                            SELECT * 
                            FROM registrationtracking
                            WHERE UPPER(TRIM(CurrentReg)) = UPPER(TRIM(@RegNo))
                            ORDER BY DateChanged DESC";
                                var rlQuery = await connection.QueryAsync<dynamic>(fallbackRegTrackSql, new { RegNo = regNo });
                                registrationTracking = rlQuery.ToList();
                            }
                            catch (Exception ex2)
                            {
                                Console.WriteLine("[AssetRegister] fallback registrationtracking query note: " + ex2.Message);
                            }
                        }

                        // 9. Fetch FleetNo Tracking (fleetnotracking)
                        fleetNoTracking = new List<dynamic>();
                        try
                        {
                            // regNo is matched against both the current fleet number and the
                            // current registration, so either identifier returns the same tracking
                            // rows, under the same VType restriction.
                            string fleetTrackSql = @"
                        SELECT * 
                        FROM fleetnotracking
                        WHERE (UPPER(TRIM(CurrentFleetNo)) = UPPER(TRIM(@RegNo)) OR UPPER(TRIM(CurrentReg)) = UPPER(TRIM(@RegNo)))
                          AND (VType = 'T1' OR VType IS NULL)
                        ORDER BY DateChanged DESC";
                            var flQuery = await connection.QueryAsync<dynamic>(fleetTrackSql, new { RegNo = regNo });
                            fleetNoTracking = flQuery.ToList();
                        }
                        catch (Exception ex)
                        {
                            // The retry matches only CurrentFleetNo and applies no VType filter. A
                            // registration that is not also a fleet number therefore finds nothing
                            // here.
                            Console.WriteLine("[AssetRegister] fleetnotracking query note: " + ex.Message);
                            // Fallback if VType or CurrentReg column is not in fleetnotracking table
                            try
                            {
                                string fallbackFleetTrackSql = @"
                            SELECT * 
                            FROM fleetnotracking
                            WHERE UPPER(TRIM(CurrentFleetNo)) = UPPER(TRIM(@RegNo))
                            ORDER BY DateChanged DESC";
                                var flQuery = await connection.QueryAsync<dynamic>(fallbackFleetTrackSql, new { RegNo = regNo });
                                fleetNoTracking = flQuery.ToList();
                            }
                            catch (Exception ex2)
                            {
                                Console.WriteLine("[AssetRegister] fallback fleetnotracking query note: " + ex2.Message);
                            }
                        }

                        // 10. Fetch Service & Repairs History for Truck
                        serviceHistory = new List<dynamic>();
                        try
                        {
                            // FLEETNO comes from the truck row found earlier; the cast turns the
                            // dynamic value into a string, and a null column gives null.
                            string truckFleetNoTrim = (string)truck?.FLEETNO;
                            // REGNO is matched against the registration or against the truck's
                            // fleet number. For example, regNo "ab 12" with FLEETNO "F7" matches
                            // REGNO values "AB 12" and " f7". With a null or empty FLEETNO only
                            // the registration matches. Rows sort by DATESERVICE, or SERVICEDATE
                            // when that is null, newest first, then by AUTONO. A missing
                            // INPROGRESS reads as N and a missing COMPLETED as Y.
                            string serviceHistSql = @"
                        SELECT 
                            v.AUTONO as AutoNo,
                            v.REGNO as RegNo,
                            v.DATESERVICE as DateService,
                            v.KILOSSERVICE as KilosService,
                            v.SERVICETYPE as ServiceTypeCode,
                            COALESCE(st.DESCRIPTION, '') as ServiceTypeName,
                            COALESCE(st.detail, '') as ServiceTypeDetail,
                            v.SERVICEDATE as TargetServiceDate,
                            v.SERVICEKILOS as TargetServiceKilos,
                            v.JOBCARDNO as JobCardNo,
                            COALESCE(v.INPROGRESS, 'N') as InProgress,
                            COALESCE(v.COMPLETED, 'Y') as Completed
                        FROM vehservicehistory v
                        LEFT JOIN servicetype st ON st.AUTONO = v.SERVICETYPE
                        WHERE UPPER(TRIM(v.REGNO)) = UPPER(TRIM(@RegNo))
                           OR (COALESCE(@FleetNo, '') != '' AND UPPER(TRIM(v.REGNO)) = UPPER(TRIM(@FleetNo)))
                        ORDER BY COALESCE(v.DATESERVICE, v.SERVICEDATE) DESC, v.AUTONO DESC";
                            // A null fleet number is sent as a NULL parameter, and the COALESCE in
                            // the WHERE clause turns it into an empty string, so the fleet-number
                            // branch never matches.
                            var shQuery = await connection.QueryAsync<dynamic>(serviceHistSql, new
                            {
                                RegNo = regNo,
                                FleetNo = truckFleetNoTrim
                            });
                            serviceHistory = shQuery.ToList();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[AssetRegister] vehservicehistory truck query note: " + ex.Message);
                        }

                        // 10b. Fetch standard Service Types Options
                        serviceTypes = new List<dynamic>();
                        try
                        {
                            // Lists every service type not marked suspended; a null SUSPENDED
                            // counts as not suspended. The flags default to N. The list does not
                            // depend on the vehicle, and the trailer path runs the same query.
                            string stSql = @"
                        SELECT 
                            AUTONO as AutoNo, 
                            DESCRIPTION as Description, 
                            COALESCE(detail, '') as Detail,
                            COALESCE(SERVICE, 'N') as IsService,
                            COALESCE(REPAIRS, 'N') as IsRepairs,
                            COALESCE(MAINT, 'N') as IsMaint
                        FROM servicetype
                        WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                        ORDER BY DESCRIPTION ASC";
                            var stQuery = await connection.QueryAsync<dynamic>(stSql);
                            serviceTypes = stQuery.ToList();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[AssetRegister] servicetype lookup query note: " + ex.Message);
                        }

                        // 11. Fetch Scanned & Linked Documents for Truck
                        scannedDocs = new List<dynamic>();
                        try
                        {
                            // A null SCANTYPE counts as 1 and a null LINKNO as 0. A missing
                            // FILEDISPLAYNAME becomes Document_<AUTONO>.pdf, for example
                            // Document_57.pdf for AUTONO 57. FileSize is the database LENGTH of
                            // the FILENAME column, not a size read from a file.
                            string docsSql = @"
                        SELECT 
                            AUTONO as AutoNo,
                            COALESCE(SCANTYPE, 1) as ScanType,
                            TRIM(REGNO) as RegNo,
                            COALESCE(LINKNO, 0) as LinkNo,
                            SCANDATE as ScanDate,
                            COALESCE(FILEDISPLAYNAME, CONCAT('Document_', AUTONO, '.pdf')) as FileDisplayName,
                            LENGTH(FILENAME) as FileSize
                        FROM scancsvehicles
                        WHERE UPPER(TRIM(REGNO)) = UPPER(TRIM(@RegNo))
                        ORDER BY SCANDATE DESC, AUTONO DESC";
                            var dQuery = await connection.QueryAsync<dynamic>(docsSql, new { RegNo = regNo });
                            scannedDocs = dQuery.ToList();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[AssetRegister] scancsvehicles truck query note: " + ex.Message);
                        }

                        // Segment docs by ScanType
                        var insp = scannedDocs.Where(d => (int)d.ScanType == 1).ToList();
                        // With the filter just above, types 1, 2 and 3 fill inspectionDocs,
                        // dailyScanDocs and complianceDocs. Each row also stays in the full
                        // scannedDocs list. Rows of any other ScanType appear only in scannedDocs.
                        var dailyScans = scannedDocs.Where(d => (int)d.ScanType == 2).ToList();
                        // The GL account and company-info queries that follow have no try/catch. A
                        // failure there ends the request with the exception once the finally has
                        // disposed the connection. companyInfo is null when companyinfo has no
                        // rows.
                        var complDocs = scannedDocs.Where(d => (int)d.ScanType == 3).ToList();

                        // 12. Fetch GL Accounts
                        var glQ = await connection.QueryAsync<dynamic>("SELECT GLCODE as GlCode, GLDESCRIPTION as GlDescription FROM glaccounts WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY GLCODE ASC");

                        // 13. Fetch Company Info for Sage Connect / DB accounting feature switch
                        var compInfo = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT USEFINLINKSYSTEM as UseFinLinkSystem, FINLINKSYSTEM as FinLinkSystem, FIN1NAME as Fin1Name, FIN2NAME as Fin2Name, FINLINKSYSTEMCOUNT as FinLinkSystemCount, getsageonlinebalance as GetSageOnlineBalance FROM companyinfo LIMIT 1");

                        // Compose Result for Truck
                        return Ok(new
                        {
                            assetType = "TRUCK",
                            details = truck,
                            trailerA = trailerADetail,
                            trailerB = trailerBDetail,
                            combinationTrailers,
                            truckAxleInfo,
                            vehCofLicList,
                            permits,
                            inductions,
                            dailyChecklists,
                            scannedDocs,
                            inspectionDocs = insp,
                            dailyScanDocs = dailyScans,
                            complianceDocs = complDocs,
                            registrationTracking,
                            fleetNoTracking,
                            serviceHistory,
                            serviceTypes,
                            glAccounts = glQ,
                            companyInfo = compInfo
                        });
                    }

                    // Not found as a truck: try the trailer table
                    string fallbackTrailerSql = "SELECT * FROM trailerainfo WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@RegNo))";
                    // Reached only when no truckinfo row matches. The raw trailerainfo row is
                    // returned with assetType TRAILER but without any of the extra data the
                    // trailer path gathers.
                    var trailerFallback = await connection.QueryFirstOrDefaultAsync<dynamic>(fallbackTrailerSql, new { RegNo = regNo });
                    if (trailerFallback != null)
                    {
                        return Ok(new { assetType = "TRAILER", details = trailerFallback });
                    }
                    // The 404 message embeds regNo exactly as the caller sent it, not the trimmed
                    // or upper-cased form.
                    return NotFound(new { message = "Vehicle '" + regNo + "' not found." });
                }

                // 2. If not Truck, search for Trailer
                string trailerSql = "SELECT * FROM trailerainfo WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@RegNo))";
                // On the trailer path truckAxleInfo holds the trailer's own trailerainfo row and
                // becomes the details field of the response. Unlike the truck path, a miss here
                // does not fall back to truckinfo.
                truckAxleInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(trailerSql, new { RegNo = regNo });

                if (truckAxleInfo == null)
                {
                    return NotFound(new { message = $"Trailer '{regNo}' not found." });
                }

                // It's a TRAILER
                trailerBDetail = null;
                // Both locals are cleared here. trailerBDetail then carries the axle data and
                // trailerADetail the linked truck, and each stays null if its query fails.
                trailerADetail = null;

                // 16. Fetch Trailer Axle info
                try
                {
                    // Uses the same axle joins as the truck path but starts from trailerainfo, so
                    // AxleNo defaults to 2 when no axle configuration is found.
                    string truckAxleSql = @"
                        SELECT 
                            COALESCE(ua.axlemass, 0) as AxleMass,
                            COALESCE(ua.axleno, uc.axles, 2) as AxleNo
                        FROM trailerainfo t
                        LEFT OUTER JOIN traileraaxlemass t1a ON UPPER(TRIM(t1a.regno)) = UPPER(TRIM(t.REGISTRATIONNO))
                        LEFT OUTER JOIN unitaxleconfig ua ON ua.autono = t1a.unitaxelconfig
                        LEFT OUTER JOIN unitconfig uc ON uc.autono = ua.unitconfig
                        WHERE UPPER(TRIM(t.REGISTRATIONNO)) = UPPER(TRIM(@RegNo))";
                    trailerBDetail = await connection.QueryFirstOrDefaultAsync<dynamic>(truckAxleSql, new { RegNo = regNo });
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[AssetRegister] Trailer axle query note: " + ex.Message);
                }

                // 17. Fetch linked truck for this trailer
                try
                {
                    // Finds the truck this trailer is attached to through trucktrailers, with that
                    // truck's make, model, tare and GCM. LIMIT 1 keeps a single link when the
                    // trailer sits under several trucks or positions. The truck columns are null
                    // when truckinfo has no match.
                    string linkedTruckSql = @"
                        SELECT 
                            t.TruckRegNo,
                            t.TrailerPos as Pos,
                            t1.MAKE as TruckMake,
                            t1.model as TruckModel,
                            t1.TAREWEIGHT as TruckTare,
                            t1.GCM as TruckGcm
                        FROM trucktrailers t
                        LEFT JOIN truckinfo t1 ON UPPER(TRIM(t1.REGISTRATIONO)) = UPPER(TRIM(t.TruckRegNo))
                        WHERE UPPER(TRIM(t.TrailerRegNo)) = UPPER(TRIM(@RegNo))
                        LIMIT 1";
                    // The result lands in trailerADetail and is returned as linkedTruck; it is
                    // null when the trailer has no trucktrailers row.
                    trailerADetail = await connection.QueryFirstOrDefaultAsync<dynamic>(linkedTruckSql, new { RegNo = regNo });
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[AssetRegister] Linked truck query note: " + ex.Message);
                }

                // 18. Fetch Liscencing (VehCofLic) for Trailer
                scannedDocs = new List<dynamic>();
                // On this path the licensing rows are stored in scannedDocs and returned under the
                // vehCofLicList key.
                try
                {
                    string cofLicSql = @"
                        SELECT * 
                        FROM vehcoflic v
                        WHERE UPPER(TRIM(v.regno)) = UPPER(TRIM(@RegNo))
                        ORDER BY v.ExpDate DESC";
                    var vlQuery = await connection.QueryAsync<dynamic>(cofLicSql, new { RegNo = regNo });
                    scannedDocs = vlQuery.ToList(); // Temp reuse variable
                }
                catch (Exception ex) { Console.WriteLine("[AssetRegister] vehcoflic query note: " + ex.Message); }

                // 19. Fetch permits for Trailer
                serviceTypes = new List<dynamic>();
                try
                {
                    string permitSql = @"
                        SELECT * 
                        FROM permitexpdates pd
                        LEFT OUTER JOIN permittypes pt ON pt.code = pd.code
                        WHERE UPPER(TRIM(pd.regno)) = UPPER(TRIM(@RegNo))
                        ORDER BY pd.expdate";
                    var pQuery = await connection.QueryAsync<dynamic>(permitSql, new { RegNo = regNo });
                    // Permit rows are stored in serviceTypes and returned under the permits key,
                    // soonest expiry first as on the truck path.
                    serviceTypes = pQuery.ToList(); // Temp reuse
                }
                catch (Exception ex) { Console.WriteLine("[AssetRegister] trailer permits query note: " + ex.Message); }

                // 20. Fetch inductions for Trailer
                serviceHistory = new List<dynamic>();
                try
                {
                    string inductSql = @"
                        SELECT 
                            autono, 
                            APPROVED, 
                            DSICNO, 
                            EXPDATE, 
                            INDUCTIONDATE, 
                            Completed 
                        FROM vehicleinductions
                        WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@RegNo))
                        ORDER BY autono DESC";
                    var iQuery = await connection.QueryAsync<dynamic>(inductSql, new { RegNo = regNo });
                    // Induction rows are stored in serviceHistory and returned under the
                    // inductions key.
                    serviceHistory = iQuery.ToList(); // Temp reuse
                }
                catch (Exception ex) { Console.WriteLine("[AssetRegister] trailer vehicleinductions query note: " + ex.Message); }

                // 21. Fetch Document Checklists for Trailer
                fleetNoTracking = new List<dynamic>();
                try
                {
                    // Uses the same checklist-to-scan join as the truck path, so duplicate rows
                    // arise the same way. Rows go into fleetNoTracking and are returned under the
                    // dailyChecklists key.
                    string dailySql = @"
                        SELECT 
                            d.CLNUMBER, 
                            d.REGNO, 
                            d.CLDATE, 
                            d.CAPTUREDATE, 
                            d.USERCODE, 
                            d.CLSCANED, 
                            d.SCANEDDATE,
                            s.AUTONO as ScanAutoNo,
                            s.FILEDISPLAYNAME as ScanDisplayName
                        FROM dailychecklist d
                        LEFT JOIN scancsvehicles s ON UPPER(TRIM(s.REGNO)) = UPPER(TRIM(d.REGNO)) 
                            AND (s.LINKNO = d.CLNUMBER OR (s.SCANTYPE = 3 AND s.SCANDATE = d.CLDATE))
                        WHERE UPPER(TRIM(d.REGNO)) = UPPER(TRIM(@RegNo))
                        ORDER BY d.CLDATE DESC";
                    var dlQuery = await connection.QueryAsync<dynamic>(dailySql, new { RegNo = regNo });
                    fleetNoTracking = dlQuery.ToList(); // Temp reuse
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[AssetRegister] trailer dailychecklist joined query note: " + ex.Message);
                    try
                    {
                        string fallbackDailySql = @"
                            SELECT 
                                CLNUMBER, 
                                REGNO, 
                                CLDATE, 
                                CAPTUREDATE, 
                                USERCODE, 
                                CLSCANED, 
                                SCANEDDATE 
                            FROM dailychecklist
                            WHERE UPPER(TRIM(REGNO)) = UPPER(TRIM(@RegNo))
                            ORDER BY CLDATE DESC";
                        var dlQuery = await connection.QueryAsync<dynamic>(fallbackDailySql, new { RegNo = regNo });
                        // As on the truck path, the retry drops the scan columns, so these rows
                        // lack ScanAutoNo and ScanDisplayName.
                        fleetNoTracking = dlQuery.ToList();
                    }
                    catch (Exception ex2) { Console.WriteLine("[AssetRegister] trailer direct dailychecklist query note: " + ex2.Message); }
                }

                // 22. Fetch Registration Tracking for Trailer
                registrationTracking = new List<dynamic>();
                try
                {
                    // Unlike the truck path, this query has no VType filter and no retry, so a
                    // failure leaves the list empty.
                    string regTrackSql = @"
                        SELECT * 
                        FROM registrationtracking
                        WHERE UPPER(TRIM(CurrentReg)) = UPPER(TRIM(@RegNo))
                        ORDER BY DateChanged DESC";
                    var rlQuery = await connection.QueryAsync<dynamic>(regTrackSql, new { RegNo = regNo });
                    registrationTracking = rlQuery.ToList();
                }
                catch (Exception ex) { Console.WriteLine("[AssetRegister] trailer registrationtracking query note: " + ex.Message); }

                // 23. Fetch FleetNo Tracking for Trailer
                dailyChecklists = new List<dynamic>();
                try
                {
                    // Fleet tracking rows go into dailyChecklists and are returned under the
                    // fleetNoTracking key. regNo is matched against either column, with no VType
                    // filter and no retry.
                    string fleetTrackSql = @"
                        SELECT * 
                        FROM fleetnotracking
                        WHERE UPPER(TRIM(CurrentFleetNo)) = UPPER(TRIM(@RegNo)) OR UPPER(TRIM(CurrentReg)) = UPPER(TRIM(@RegNo))
                        ORDER BY DateChanged DESC";
                    var flQuery = await connection.QueryAsync<dynamic>(fleetTrackSql, new { RegNo = regNo });
                    dailyChecklists = flQuery.ToList();
                }
                catch (Exception ex) { Console.WriteLine("[AssetRegister] trailer fleetnotracking query note: " + ex.Message); }

                // 23b. Fetch Service & Repairs History for Trailer
                vehCofLicList = new List<dynamic>();
                try
                {
                    // The fleet number here comes from the trailer's own trailerainfo row, which
                    // was confirmed non-null above.
                    string trailerFleetNoTrim = (string)truckAxleInfo?.FLEETNO;
                    string serviceHistSql = @"
                        SELECT 
                            v.AUTONO as AutoNo,
                            v.REGNO as RegNo,
                            v.DATESERVICE as DateService,
                            v.KILOSSERVICE as KilosService,
                            v.SERVICETYPE as ServiceTypeCode,
                            COALESCE(st.DESCRIPTION, '') as ServiceTypeName,
                            COALESCE(st.detail, '') as ServiceTypeDetail,
                            v.SERVICEDATE as TargetServiceDate,
                            v.SERVICEKILOS as TargetServiceKilos,
                            v.JOBCARDNO as JobCardNo,
                            COALESCE(v.INPROGRESS, 'N') as InProgress,
                            COALESCE(v.COMPLETED, 'Y') as Completed
                        FROM vehservicehistory v
                        LEFT JOIN servicetype st ON st.AUTONO = v.SERVICETYPE
                        WHERE UPPER(TRIM(v.REGNO)) = UPPER(TRIM(@RegNo))
                           OR (COALESCE(@FleetNo, '') != '' AND UPPER(TRIM(v.REGNO)) = UPPER(TRIM(@FleetNo)))
                        ORDER BY COALESCE(v.DATESERVICE, v.SERVICEDATE) DESC, v.AUTONO DESC";
                    var shQuery = await connection.QueryAsync<dynamic>(serviceHistSql, new
                    {
                        RegNo = regNo,
                        FleetNo = trailerFleetNoTrim
                    });
                    // Service history is stored in vehCofLicList and returned under the
                    // serviceHistory key, with the same matching and ordering as the truck path.
                    vehCofLicList = shQuery.ToList(); // Temp reuse for trailer servicehistory
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[AssetRegister] vehservicehistory trailer query note: " + ex.Message);
                }

                // 23c. Fetch standard Service Types Options
                combinationTrailers = new List<dynamic>();
                try
                {
                    string stSql = @"
                        SELECT 
                            AUTONO as AutoNo, 
                            DESCRIPTION as Description, 
                            COALESCE(detail, '') as Detail,
                            COALESCE(SERVICE, 'N') as IsService,
                            COALESCE(REPAIRS, 'N') as IsRepairs,
                            COALESCE(MAINT, 'N') as IsMaint
                        FROM servicetype
                        WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                        ORDER BY DESCRIPTION ASC";
                    var stQuery = await connection.QueryAsync<dynamic>(stSql);
                    // The service-type list is stored in combinationTrailers and returned under
                    // the serviceTypes key.
                    combinationTrailers = stQuery.ToList();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[AssetRegister] servicetype lookup query note: " + ex.Message);
                }

                // 24. Fetch Scanned Docs for Trailer
                inductions = new List<dynamic>();
                try
                {
                    string docsSql = @"
                        SELECT 
                            AUTONO as AutoNo,
                            COALESCE(SCANTYPE, 1) as ScanType,
                            TRIM(REGNO) as RegNo,
                            COALESCE(LINKNO, 0) as LinkNo,
                            SCANDATE as ScanDate,
                            COALESCE(FILEDISPLAYNAME, CONCAT('Document_', AUTONO, '.pdf')) as FileDisplayName,
                            LENGTH(FILENAME) as FileSize
                        FROM scancsvehicles
                        WHERE UPPER(TRIM(REGNO)) = UPPER(TRIM(@RegNo))
                        ORDER BY SCANDATE DESC, AUTONO DESC";
                    var dQuery = await connection.QueryAsync<dynamic>(docsSql, new { RegNo = regNo });
                    // Scanned documents are stored in inductions and returned under the
                    // scannedDocs key. The type filters below then split this same list.
                    inductions = dQuery.ToList();
                }
                catch (Exception ex) { Console.WriteLine("[AssetRegister] scancsvehicles trailer query note: " + ex.Message); }

                // permits is reassigned to the type-1 scans and returned as inspectionDocs. The
                // type-2 and type-3 subsets become dailyScanDocs and complianceDocs.
                permits = inductions.Where(d => (int)d.ScanType == 1).ToList();
                var dScans = inductions.Where(d => (int)d.ScanType == 2).ToList();
                var cScans = inductions.Where(d => (int)d.ScanType == 3).ToList();

                // 25. Fetch Compartments (traileracomp) for trailer
                var compartmentsList = new List<dynamic>();
                try
                {
                    // Compartments come back in compartment order, with weight and volume as 0
                    // when null. Their count also serves as the carrying-capacity fallback below.
                    string compartSql = @"
                        SELECT 
                            TRIM(REGISTRATIONNO) as RegistrationNo,
                            COMPARTMENT as Compartment,
                            COALESCE(COMPWEIGHT, 0) as CompWeight,
                            COALESCE(COMPVOL, 0) as CompVol
                        FROM traileracomp
                        WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@RegNo))
                        ORDER BY COMPARTMENT ASC";
                    var compQuery = await connection.QueryAsync<dynamic>(compartSql, new { RegNo = regNo });
                    compartmentsList = compQuery.ToList();
                }
                catch (Exception ex) { Console.WriteLine("[AssetRegister] traileracomp query note: " + ex.Message); }

                // 26. Fetch products in traileraproducts joined with commodities
                var productsList = new List<dynamic>();
                try
                {
                    // Products with no commodities match keep their code, and CommodityName
                    // becomes Commodity #<code>, for example Commodity #12. Density and Store
                    // default to 0 and ItemCode to an empty string.
                    string prodSql = @"
                        SELECT 
                            TRIM(tp.REGISTRATIONNO) as RegistrationNo,
                            tp.COMMODITYCODE as CommodityCode,
                            COALESCE(c.NAME, CONCAT('Commodity #', tp.COMMODITYCODE)) as CommodityName,
                            COALESCE(c.DENSITY, 0) as Density,
                            COALESCE(c.STORE, 0) as Store,
                            COALESCE(c.ITEMCODE, '') as ItemCode
                        FROM traileraproducts tp
                        LEFT JOIN commodities c ON tp.COMMODITYCODE = c.NO
                        WHERE UPPER(TRIM(tp.REGISTRATIONNO)) = UPPER(TRIM(@RegNo))
                        ORDER BY c.NAME ASC";
                    var prodQuery = await connection.QueryAsync<dynamic>(prodSql, new { RegNo = regNo });
                    productsList = prodQuery.ToList();
                }
                catch (Exception ex) { Console.WriteLine("[AssetRegister] traileraproducts query note: " + ex.Message); }

                // These aliases point at the same lists and rows as the reused locals. Each one is
                // named after the response key it fills: the trailer row becomes details, the axle
                // row axleInfo, the linked truck linkedTruck, and so on.
                var liveTruck = truckAxleInfo;
                var liveTrailerB = trailerBDetail;
                var liveTrailerA = trailerADetail;
                var liveScannedDocs = scannedDocs;
                var liveServiceTypes = serviceTypes;
                var liveServiceHistory = serviceHistory;
                var liveFleetNoTracking = fleetNoTracking;
                var liveInductions = inductions;
                var livePermits = permits;
                var liveDailyScanDocs = dScans;
                var liveComplianceDocs = cScans;
                var liveRegTracking = registrationTracking;
                var liveDailyChecklists = dailyChecklists;
                var liveVehCofLicList = vehCofLicList;
                var liveCombinationTrailers = combinationTrailers;
                var liveCompartments = compartmentsList;
                var liveProducts = productsList;

                // The trailer row's COMPQTY wins when it is not null. A null COMPQTY falls back to
                // the number of compartment rows, so null with 3 traileracomp rows gives 3. A
                // COMPQTY of 0 stays 0.
                var carryingCapacity = liveTruck?.COMPQTY ?? liveCompartments.Count;
                // These are the same GL and company queries as on the truck path, again without
                // try/catch, so a failure reaches the caller as an exception.
                var liveGlQ = await connection.QueryAsync<dynamic>("SELECT GLCODE as GlCode, GLDESCRIPTION as GlDescription FROM glaccounts WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY GLCODE ASC");
                var liveCompInfo = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT USEFINLINKSYSTEM as UseFinLinkSystem, FINLINKSYSTEM as FinLinkSystem, FIN1NAME as Fin1Name, FIN2NAME as Fin2Name, FINLINKSYSTEMCOUNT as FinLinkSystemCount, getsageonlinebalance as GetSageOnlineBalance FROM companyinfo LIMIT 1");

                // Compared with the truck response, this shape adds compartments, products and
                // carryingCapacity. It returns axleInfo and linkedTruck instead of trailerA,
                // trailerB, combinationTrailers and truckAxleInfo.
                return Ok(new
                {
                    assetType = "TRAILER",
                    details = liveTruck,
                    axleInfo = liveTrailerB,
                    linkedTruck = liveTrailerA,
                    vehCofLicList = liveScannedDocs,
                    permits = liveServiceTypes,
                    inductions = liveServiceHistory,
                    dailyChecklists = liveFleetNoTracking,
                    scannedDocs = liveInductions,
                    inspectionDocs = livePermits,
                    dailyScanDocs = liveDailyScanDocs,
                    complianceDocs = liveComplianceDocs,
                    registrationTracking = liveRegTracking,
                    fleetNoTracking = liveDailyChecklists,
                    serviceHistory = liveVehCofLicList,
                    serviceTypes = liveCombinationTrailers,
                    compartments = liveCompartments,
                    products = liveProducts,
                    carryingCapacity = carryingCapacity,
                    glAccounts = liveGlQ,
                    companyInfo = liveCompInfo
                });
            }
            finally
            {
                // Runs on every exit after the try begins, including the early NotFound returns
                // and exceptions from the unguarded queries. The null-conditional matters only if
                // the factory returned null.
                connection?.Dispose();
            }
        }
    }
}
