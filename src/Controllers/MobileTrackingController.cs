/*
 * Serves the driver mobile app and the controller dashboard for GPS tracking, with geofence zones,
 * one shared settings row, telemetry pings, shift pauses and fleet or history views, all read and
 * written through Dapper. Each action opens its own connection from the factory and disposes it
 * when the action ends, so no state is kept between requests apart from the injected services. A
 * driver first calls driver/active-trip to learn whether tracking is allowed, then posts telemetry
 * pings and waits the returned next_ping_seconds between them. A pause request, once approved by a
 * controller through the review endpoint or approved at once by settings, makes the active-trip
 * and telemetry endpoints report tracking as off until resume-trip marks the pause resumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Microsoft.Extensions.Configuration;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;


/// <summary>
/// Routes are fixed under api/mobile-tracking. Several actions resolve the caller through
/// ResolveCurrentUser and look the caller up in workemail by code or email before they decide
/// anything about tracking.
/// </summary>
[ApiController]
[Route("api/mobile-tracking")]
public class MobileTrackingController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly ISessionTokenService _sessionTokenService;

    public MobileTrackingController(DbConnectionFactory dbConnectionFactory, ISessionTokenService sessionTokenService)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _sessionTokenService = sessionTokenService;
    }

    /// <summary>
    /// Returns the verified session's user code and email, or two empty strings when there is no
    /// verified session or its user code is blank. Callers then match workemail on SLNCODE = '' and
    /// on a null email, and in SQL a comparison with NULL is never true.
    /// </summary>
    private (string userCode, string email) ResolveCurrentUser()
    {
        var session = _sessionTokenService.GetVerifiedSession(HttpContext);
        if (session != null && !string.IsNullOrWhiteSpace(session.UserCode))
        {
            return (session.UserCode, session.Email);
        }

        return ("", "");
    }

    /// <summary>
    /// Ray-casting test: each polygon entry is read as [latitude, longitude], so index 0 is
    /// compared with pLat and index 1 with pLon. Each edge whose ends lie on opposite sides of
    /// pLon, and which crosses that line at a latitude greater than pLat, flips the result, so an
    /// odd number of crossings means the point is inside. Fewer than three vertices or a null list
    /// gives false.
    /// </summary>
    private static bool IsPointInPolygon(decimal pLat, decimal pLon, List<decimal[]> polygon)
    {
        if (polygon == null || polygon.Count < 3) return false;
        bool inside = false;
        int j = polygon.Count - 1;
        for (int i = 0; i < polygon.Count; i++)
        {
            decimal xi = polygon[i][0], yi = polygon[i][1];
            decimal xj = polygon[j][0], yj = polygon[j][1];

            // The division is only reached when yi and yj lie on opposite sides of pLon, so yj -
            // yi is never zero at that point. Here j trails i by one, so the first pass pairs the
            // last vertex with the first and closes the ring.
            bool intersect = ((yi > pLon) != (yj > pLon)) &&
                (pLat < (xj - xi) * (pLon - yi) / (yj - yi) + xi);
            if (intersect)
                inside = !inside;
            j = i;
        }
        return inside;
    }

    /// <summary>
    /// Great-circle distance by the spherical law of cosines, returned in metres. Any exception or
    /// a NaN result comes back as 0.0, which callers read as "at the centre" of a circle zone.
    /// </summary>
    private static double CalculateDistanceMeters(decimal lat1, decimal lon1, decimal lat2, decimal lon2)
    {
        try
        {
            double dLat1 = (Math.PI * (double)lat1 / 180.0);
            double dLat2 = (Math.PI * (double)lat2 / 180.0);
            double dLon = (double)(lon1 - lon2);
            double dIncRad = (Math.PI * dLon / 180.0);
            // Cosine of the central angle between the two points. Only the longitude difference
            // enters, since the formula is symmetric in longitude.
            double dist = (Math.Sin(dLat1) * Math.Sin(dLat2)) + (Math.Cos(dLat1) * Math.Cos(dLat2) * Math.Cos(dIncRad));
            // Rounding can push the cosine slightly past 1 for points that are very close, so it
            // is clamped to [-1, 1] before Acos to keep the result from becoming NaN.
            dist = Math.Acos(Math.Min(1.0, Math.Max(-1.0, dist)));
            dist = dist * 180.0 / Math.PI;
            // The angle in degrees times 60 nautical miles per degree, times 1.1515 statute miles
            // per nautical mile, times 1609.344 metres per mile. Example: points one degree of
            // latitude apart on the same meridian give 60 × 1.1515 × 1609.344 ≈ 111,190 m.
            dist = dist * 60.0 * 1.1515 * 1609.344;
            return double.IsNaN(dist) ? 0.0 : dist;
        }
        catch
        {
            return 0.0;
        }
    }

    // ─── 1. Geofence Endpoints ───────────────────────────────────

    [HttpGet("geofences")]
    public async Task<IActionResult> GetGeofences([FromQuery] bool? activeOnly)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        string sql = "SELECT * FROM mobile_geofences";
        // Only an explicit true filters to active zones. A null or false activeOnly returns every
        // zone.
        if (activeOnly == true) sql += " WHERE is_active = 1";
        sql += " ORDER BY zone_name ASC";
        var rows = await connection.QueryAsync<dynamic>(sql);
        return Ok(rows);
    }

    [HttpPost("geofences")]
    public async Task<IActionResult> CreateGeofence([FromBody] GeofenceDto dto)
    {
        // Only the code and the name are required here. Coordinates may be zero, and the
        // zero-or-negative numeric fields are replaced with defaults below.
        if (string.IsNullOrWhiteSpace(dto.ZoneCode) || string.IsNullOrWhiteSpace(dto.ZoneName))
        {
            return BadRequest(new { message = "Zone code and name are required." });
        }

        using var connection = _dbConnectionFactory.CreateConnection();
        var sql = @"
                INSERT INTO mobile_geofences 
                (zone_code, zone_name, zone_type, latitude, longitude, radius_meters, speed_limit_kmh, max_dwell_minutes, is_active, notes)
                VALUES 
                (@ZoneCode, @ZoneName, @ZoneType, @Latitude, @Longitude, @RadiusMeters, @SpeedLimitKmh, @MaxDwellMinutes, @IsActive, @Notes);
                SELECT LAST_INSERT_ID();";

        try
        {
            // The zone code is stored trimmed and upper-cased, the type defaults to DEPOT, radius
            // to 250 m, speed limit to 20 km/h and dwell to 60 minutes. IsActive counts as active
            // unless it is explicitly false. The trailing SELECT LAST_INSERT_ID() in the same
            // batch returns the new row id.
            var id = await connection.ExecuteScalarAsync<int>(sql, new
            {
                ZoneCode = dto.ZoneCode.Trim().ToUpper(),
                ZoneName = dto.ZoneName.Trim(),
                ZoneType = string.IsNullOrWhiteSpace(dto.ZoneType) ? "DEPOT" : dto.ZoneType.Trim().ToUpper(),
                dto.Latitude,
                dto.Longitude,
                RadiusMeters = dto.RadiusMeters > 0 ? dto.RadiusMeters : 250,
                SpeedLimitKmh = dto.SpeedLimitKmh > 0 ? dto.SpeedLimitKmh : 20,
                MaxDwellMinutes = dto.MaxDwellMinutes > 0 ? dto.MaxDwellMinutes : 60,
                IsActive = dto.IsActive != false ? 1 : 0,
                dto.Notes
            });
            return Ok(new { success = true, id, message = "Geofence created successfully." });
        }
        catch (Exception ex)
        {
            // Any database error, for example a constraint rejecting a duplicate zone code, is
            // returned as a 400 that carries the exception message.
            return BadRequest(new { message = "Error saving geofence: " + ex.Message });
        }
    }

    [HttpPut("geofences/{id}")]
    public async Task<IActionResult> UpdateGeofence(int id, [FromBody] GeofenceDto dto)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var sql = @"
                UPDATE mobile_geofences 
                SET zone_code = @ZoneCode,
                    zone_name = @ZoneName,
                    zone_type = @ZoneType,
                    latitude = @Latitude,
                    longitude = @Longitude,
                    radius_meters = @RadiusMeters,
                    speed_limit_kmh = @SpeedLimitKmh,
                    max_dwell_minutes = @MaxDwellMinutes,
                    is_active = @IsActive,
                    notes = @Notes
                WHERE id = @Id;";

        // Applies the same trimming and defaults as CreateGeofence. Every column is overwritten,
        // so a field left out of the body falls back to its default instead of keeping its stored
        // value.
        var count = await connection.ExecuteAsync(sql, new
        {
            Id = id,
            ZoneCode = dto.ZoneCode.Trim().ToUpper(),
            ZoneName = dto.ZoneName.Trim(),
            ZoneType = string.IsNullOrWhiteSpace(dto.ZoneType) ? "DEPOT" : dto.ZoneType.Trim().ToUpper(),
            dto.Latitude,
            dto.Longitude,
            RadiusMeters = dto.RadiusMeters > 0 ? dto.RadiusMeters : 250,
            SpeedLimitKmh = dto.SpeedLimitKmh > 0 ? dto.SpeedLimitKmh : 20,
            MaxDwellMinutes = dto.MaxDwellMinutes > 0 ? dto.MaxDwellMinutes : 60,
            IsActive = dto.IsActive != false ? 1 : 0,
            dto.Notes
        });

        // A zero affected-row count is reported as not found. With MySQL's default client flags,
        // which count matched rows, an update that changes nothing still returns 1.
        if (count == 0) return NotFound(new { message = "Geofence not found." });
        return Ok(new { success = true, message = "Geofence updated." });
    }

    [HttpDelete("geofences/{id}")]
    public async Task<IActionResult> DeleteGeofence(int id)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        // The zone is removed outright rather than flagged inactive. Telemetry rows already
        // written keep the zone code and name as plain text.
        var count = await connection.ExecuteAsync("DELETE FROM mobile_geofences WHERE id = @Id", new { Id = id });
        if (count == 0) return NotFound(new { message = "Geofence not found." });
        return Ok(new { success = true, message = "Geofence deleted." });
    }

    // ─── 2. Settings Endpoints ───────────────────────────────────

    [HttpGet("settings")]
    public async Task<IActionResult> GetSettings()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        // Reads the row with the lowest id. UpdateSettings always writes id 1, so that is the row
        // in normal use.
        var settings = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM mobile_tracking_settings ORDER BY id ASC LIMIT 1;");
        if (settings == null)
        {
            // When no settings row exists, these defaults are returned. They are the same values
            // UpdateSettings falls back to for non-positive input.
            return Ok(new
            {
                id = 1,
                ping_interval_moving_seconds = 120,
                ping_interval_stopped_seconds = 600,
                speed_threshold_moving_kmh = 10.0,
                speeding_alert_kmh = 85.0,
                require_controller_approval = 1,
                track_only_active_trips = 1
            });
        }
        return Ok(settings);
    }

    [HttpPut("settings")]
    public async Task<IActionResult> UpdateSettings([FromBody] TrackingSettingsDto dto)
    {
        var (userCode, _) = ResolveCurrentUser();
        using var connection = _dbConnectionFactory.CreateConnection();
        // Upsert pinned to id 1: the first call inserts the row, and later calls hit the duplicate
        // key and overwrite every column, which keeps the table at a single settings row.
        var sql = @"
                INSERT INTO mobile_tracking_settings 
                (id, ping_interval_moving_seconds, ping_interval_stopped_seconds, speed_threshold_moving_kmh, speeding_alert_kmh, require_controller_approval, track_only_active_trips, updated_by)
                VALUES (1, @MovingSec, @StoppedSec, @MovingSpeed, @SpeedingAlert, @RequireApproval, @TrackOnlyActive, @UpdatedBy)
                ON DUPLICATE KEY UPDATE 
                    ping_interval_moving_seconds = VALUES(ping_interval_moving_seconds),
                    ping_interval_stopped_seconds = VALUES(ping_interval_stopped_seconds),
                    speed_threshold_moving_kmh = VALUES(speed_threshold_moving_kmh),
                    speeding_alert_kmh = VALUES(speeding_alert_kmh),
                    require_controller_approval = VALUES(require_controller_approval),
                    track_only_active_trips = VALUES(track_only_active_trips),
                    updated_by = VALUES(updated_by);";

        // Non-positive numbers are replaced with the defaults, so a body of all zeros resets the
        // settings to 120 s, 600 s, 10 km/h and 85 km/h. The two flags stay on unless they are
        // explicitly false.
        await connection.ExecuteAsync(sql, new
        {
            MovingSec = dto.PingIntervalMovingSeconds > 0 ? dto.PingIntervalMovingSeconds : 120,
            StoppedSec = dto.PingIntervalStoppedSeconds > 0 ? dto.PingIntervalStoppedSeconds : 600,
            MovingSpeed = dto.SpeedThresholdMovingKmh > 0 ? dto.SpeedThresholdMovingKmh : 10.0m,
            SpeedingAlert = dto.SpeedingAlertKmh > 0 ? dto.SpeedingAlertKmh : 85.0m,
            RequireApproval = dto.RequireControllerApproval != false ? 1 : 0,
            TrackOnlyActive = dto.TrackOnlyActiveTrips != false ? 1 : 0,
            UpdatedBy = userCode ?? "SYSTEM"
        });

        return Ok(new { success = true, message = "Settings updated successfully." });
    }

    // ─── 3. Driver App Endpoints ─────────────────────────────────

    [HttpGet("driver/active-trip")]
    public async Task<IActionResult> GetDriverActiveTrip()
    {
        // Builds the driver app's start-up payload: who the caller is, whether GPS access is
        // granted, the current trip, any open pause, the settings and the active zones to show.
        var (userCode, email) = ResolveCurrentUser();
        using var connection = _dbConnectionFactory.CreateConnection();

        // COALESCE turns missing access flags into 0, so a user whose flag was never set counts as
        // having no access. A blank email is sent as NULL so it cannot match an empty EMAIL
        // column.
        var currentUser = await connection.QueryFirstOrDefaultAsync<dynamic>(
            @"SELECT SLNCODE, EMAIL, SLNNAME, cellnumber, 
                       COALESCE(access_mobile_app, 0) AS AccessMobileApp,
                       COALESCE(access_mobile_gps_tracking, 0) AS AccessGpsTracking
                FROM workemail
                WHERE SLNCODE = @UserCode OR EMAIL = @Email LIMIT 1;",
            new { UserCode = userCode, Email = string.IsNullOrWhiteSpace(email) ? null : email });

        // The workemail code wins over the session code. Name and cell stay empty when the user
        // row is missing, and an empty cell is excluded from matching by the @Cell != '' guard in
        // the trip query.
        string resolvedUserCode = currentUser?.SLNCODE ?? userCode ?? "";
        string resolvedName = currentUser?.SLNNAME ?? "";
        string resolvedCell = currentUser?.cellnumber ?? "";

        // Access requires both a workemail row and a flag of exactly 1. A missing row denies
        // access even when the session is valid.
        bool hasGpsAccess = currentUser != null && Convert.ToInt32(currentUser.AccessGpsTracking) == 1;

        // This fallback object mirrors the GetSettings defaults so the dynamic property reads
        // below work when the table is empty.
        var settings = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM mobile_tracking_settings ORDER BY id ASC LIMIT 1;")
            ?? new { ping_interval_moving_seconds = 120, ping_interval_stopped_seconds = 600, speed_threshold_moving_kmh = 10.0, speeding_alert_kmh = 85.0, require_controller_approval = 1, track_only_active_trips = 1 };

        // A trip is active unless COMPLETED or CANCEL is 'Y', with NULL treated as 'N'. The driver
        // is matched case- and space-insensitively by user code, by name, or through the drivers
        // table by cell, full name or driver number. When several trips match, the most recently
        // loaded one is taken, and LOADCONNO breaks ties.
        var activeTripSql = @"
                SELECT lc.LOADCONNO, lc.CONTRACTNO, lc.REGNO, lc.FLEETNO, lc.CONTROLLER, lc.DRIVER, 
                       lc.LOADEDDATE, lc.OFFLOADEDDATE, lc.kms, lc.CINVTONS,
                       c.CONTRACTNAME,
                       lcity.CITYNAME AS LoadCity,
                       ocity.CITYNAME AS OffloadCity
                FROM loadcons lc
                LEFT JOIN contracts c ON lc.CONTRACTNO = c.CONTRACTNO
                LEFT JOIN cities lcity ON lc.LOADCITYNO = lcity.CITYNO
                LEFT JOIN cities ocity ON lc.OFFLOADCITYNO = ocity.CITYNO
                WHERE COALESCE(lc.COMPLETED, 'N') != 'Y' 
                  AND COALESCE(lc.CANCEL, 'N') != 'Y'
                  AND (
                      UPPER(TRIM(lc.DRIVER)) = UPPER(TRIM(@UserCode))
                      OR UPPER(TRIM(lc.DRIVER)) = UPPER(TRIM(@UserName))
                      OR lc.DRIVER IN (
                          SELECT DRIVERNO FROM drivers 
                          WHERE (CELLNO = @Cell AND @Cell != '') 
                             OR UPPER(TRIM(FULLNAMES)) = UPPER(TRIM(@UserName)) 
                             OR UPPER(TRIM(DRIVERNO)) = UPPER(TRIM(@UserCode))
                      )
                  )
                ORDER BY lc.LOADEDDATE DESC, lc.LOADCONNO DESC
                LIMIT 1;";

        var activeTrip = await connection.QueryFirstOrDefaultAsync<dynamic>(activeTripSql, new
        {
            UserCode = resolvedUserCode,
            UserName = resolvedName,
            Cell = resolvedCell
        });

        bool hasActiveTrip = activeTrip != null;
        // The flag is compared with 1 after conversion, so any other value, including 0, turns off
        // trips-only mode.
        bool trackOnlyActive = Convert.ToInt32(settings.track_only_active_trips) == 1;

        // Check if driver has a pending/approved active shift pause request
        dynamic? activePauseRequest = null;
        if (activeTrip != null)
        {
            // Both PENDING and APPROVED open requests are fetched so the app can show a pending
            // request. Only an approved one counts as paused below. A row with resumed_at set
            // counts as closed.
            activePauseRequest = await connection.QueryFirstOrDefaultAsync<dynamic>(
                @"SELECT * FROM mobile_shift_pause_requests
                    WHERE load_con_no = @LoadConNo AND status IN ('PENDING', 'APPROVED') AND resumed_at IS NULL
                    ORDER BY requested_at DESC LIMIT 1;",
                new { LoadConNo = (int)activeTrip.LOADCONNO });
        }

        // A PENDING request leaves tracking authorized. Only status APPROVED suspends it.
        bool isApprovedPaused = activePauseRequest != null && activePauseRequest.status == "APPROVED";

        // Authorization check:
        // - The user needs explicit GPS access.
        // - In trips-only mode, tracking also needs an active trip.
        // - An approved shift pause suspends tracking.
        bool isTrackingAuthorized = hasGpsAccess && (!trackOnlyActive || hasActiveTrip) && !isApprovedPaused;

        // The active zones go to the app regardless of authorization, sorted by name for display.
        var zones = await connection.QueryAsync<dynamic>("SELECT * FROM mobile_geofences WHERE is_active = 1 ORDER BY zone_name ASC;");

        return Ok(new
        {
            user_code = resolvedUserCode,
            user_name = resolvedName,
            has_gps_access = hasGpsAccess,
            has_active_trip = hasActiveTrip,
            is_tracking_authorized = isTrackingAuthorized,
            is_paused = isApprovedPaused,
            pause_reason = activePauseRequest?.reason,
            pause_request = activePauseRequest,
            active_trip = activeTrip,
            settings = settings,
            geofences = zones.ToList()
        });
    }

    [HttpPost("telemetry")]
    public async Task<IActionResult> RecordTelemetry([FromBody] TelemetryPingDto dto)
    {
        // Decides whether to store a ping. It checks GPS access, then trips-only mode, then an
        // approved pause. When it stores one, it classifies the ping against the zones and speed,
        // writes one truck_telemetry row and tells the app when to ping next.
        var (userCode, email) = ResolveCurrentUser();
        using var connection = _dbConnectionFactory.CreateConnection();

        var currentUser = await connection.QueryFirstOrDefaultAsync<dynamic>(
            @"SELECT SLNCODE, EMAIL, SLNNAME, COALESCE(access_mobile_gps_tracking, 0) AS AccessGpsTracking
                FROM workemail
                WHERE SLNCODE = @UserCode OR EMAIL = @Email LIMIT 1;",
            new { UserCode = userCode, Email = string.IsNullOrWhiteSpace(email) ? null : email });

        // Falls back to the session code and then to "UNKNOWN". The driver name falls back to the
        // code, so the name-based trip match below can still compare against something.
        string driverUserCode = currentUser?.SLNCODE ?? userCode ?? "UNKNOWN";
        string driverName = currentUser?.SLNNAME ?? userCode ?? "";

        var settings = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM mobile_tracking_settings ORDER BY id ASC LIMIT 1;")
            ?? new { ping_interval_moving_seconds = 120, ping_interval_stopped_seconds = 600, speed_threshold_moving_kmh = 10.0m, speeding_alert_kmh = 85.0m, track_only_active_trips = 1 };

        // Every early refusal returns 200 with tracking = false and the stopped-interval delay, so
        // the app keeps polling slowly instead of treating the refusal as an error.
        bool hasGpsAccess = currentUser != null && Convert.ToInt32(currentUser.AccessGpsTracking) == 1;
        if (!hasGpsAccess)
        {
            return Ok(new
            {
                tracking = false,
                success = true,
                message = "Tracking disabled: GPS tracking access is not enabled for this user.",
                next_ping_seconds = Convert.ToInt32(settings.ping_interval_stopped_seconds)
            });
        }

        // If trips-only mode is enabled, automatically resolve active trip if loadConNo is missing
        int? loadConNo = dto.LoadConNo;
        string regNo = dto.RegNo?.Trim().ToUpper() ?? "";
        string fleetNo = dto.FleetNo?.Trim() ?? "";

        // A LoadConNo sent by the client skips this lookup and is used as given. The lookup
        // matches DRIVER by code or name only, without the drivers-table matching that
        // driver/active-trip uses. Registration and fleet numbers from the body take priority over
        // the trip's values.
        if (!loadConNo.HasValue && Convert.ToInt32(settings.track_only_active_trips) == 1)
        {
            var activeTrip = await connection.QueryFirstOrDefaultAsync<dynamic>(
                @"SELECT LOADCONNO, REGNO, FLEETNO FROM loadcons 
                    WHERE COALESCE(COMPLETED, 'N') != 'Y' AND COALESCE(CANCEL, 'N') != 'Y'
                      AND (UPPER(TRIM(DRIVER)) = UPPER(TRIM(@UserCode)) OR UPPER(TRIM(DRIVER)) = UPPER(TRIM(@UserName)))
                    ORDER BY LOADEDDATE DESC LIMIT 1;",
                new { UserCode = driverUserCode, UserName = driverName });

            if (activeTrip != null)
            {
                loadConNo = (int)activeTrip.LOADCONNO;
                if (string.IsNullOrEmpty(regNo)) regNo = (string)(activeTrip.REGNO ?? "");
                if (string.IsNullOrEmpty(fleetNo)) fleetNo = (string)(activeTrip.FLEETNO ?? "");
            }
            else
            {
                // No active trip -> skip telemetry recording to maintain POPIA privacy
                return Ok(new
                {
                    tracking = false,
                    success = true,
                    message = "Tracking disabled: No active trip currently assigned to driver (POPIA privacy guard active).",
                    next_ping_seconds = Convert.ToInt32(settings.ping_interval_stopped_seconds)
                });
            }
        }

        // Only an APPROVED open pause blocks recording here. Without a trip number, for example
        // when trips-only mode is off and none was sent, no pause check is made.
        if (loadConNo.HasValue)
        {
            var approvedPause = await connection.QueryFirstOrDefaultAsync<dynamic>(
                @"SELECT id FROM mobile_shift_pause_requests
                    WHERE load_con_no = @LoadConNo AND status = 'APPROVED' AND resumed_at IS NULL
                    ORDER BY requested_at DESC LIMIT 1;",
                new { LoadConNo = loadConNo.Value });

            if (approvedPause != null)
            {
                return Ok(new
                {
                    tracking = false,
                    success = true,
                    message = "Tracking disabled: Shift pause is currently approved for this trip.",
                    next_ping_seconds = Convert.ToInt32(settings.ping_interval_stopped_seconds)
                });
            }
        }

        // Resolve Fleet No if empty from Reg No
        if (string.IsNullOrEmpty(fleetNo) && !string.IsNullOrEmpty(regNo))
        {
            // Looks up the fleet number by exact registration number, which has already been
            // trimmed and upper-cased. No match leaves it empty.
            var trip = await connection.QueryFirstOrDefaultAsync<string>(
                "SELECT FLEETNO FROM truckinfo WHERE REGISTRATIONO = @RegNo LIMIT 1;", new { RegNo = regNo });
            fleetNo = trip ?? "";
        }

        // Geofence matching engine
        var zones = await connection.QueryAsync<dynamic>("SELECT * FROM mobile_geofences WHERE is_active = 1;");
        // Zones are checked in the order the database returns them, with no ORDER BY, and the
        // first match wins, so overlapping zones resolve to whichever comes first.
        var zonesList = zones.ToList();

        string currentZoneCode = "";
        string currentZoneName = "";
        string zoneType = "";

        foreach (var z in zonesList)
        {
            // Use ToDecimal to explicitly cast MySQL DECIMAL columns
            decimal zLat = Convert.ToDecimal(z.latitude);
            decimal zLon = Convert.ToDecimal(z.longitude);
            int zRadius = Convert.ToInt32(z.radius_meters);

            // Check if point falls inside custom polygon
            bool inside = false;
            // A zone with polygon_coords is tested only as a polygon. The JSON must be an array of
            // [lat, lon] number pairs. Invalid JSON, or fewer than three points, is swallowed and
            // leaves inside false.
            string polygonJson = z.polygon_coords ?? "";
            if (!string.IsNullOrWhiteSpace(polygonJson))
            {
                try
                {
                    var polyCoords = System.Text.Json.JsonSerializer.Deserialize<List<decimal[]>>(polygonJson);
                    if (polyCoords != null && polyCoords.Count >= 3)
                    {
                        inside = IsPointInPolygon(dto.Latitude, dto.Longitude, polyCoords);
                    }
                }
                catch { }
            }

            // Fall back to circle distance calculation when no polygon coordinates are set
            if (!inside && string.IsNullOrWhiteSpace(polygonJson))
            {
                // The circle test runs only for zones with no polygon text at all, so a zone whose
                // polygon text is malformed never matches. Example: a ping 200 m from the centre
                // of a 250 m zone matches, and one 260 m away does not.
                double dist = CalculateDistanceMeters(dto.Latitude, dto.Longitude, zLat, zLon);
                inside = dist <= zRadius;
            }

            if (inside)
            {
                currentZoneCode = z.zone_code ?? "";
                currentZoneName = z.zone_name ?? "";
                zoneType = z.zone_type ?? "";
                break;
            }
        }

        // This one threshold drives both the activity type and the next ping interval. With the
        // defaults, 10 km/h counts as moving and 9.9 km/h as stopped.
        decimal speedThreshold = Convert.ToDecimal(settings.speed_threshold_moving_kmh);
        string activityType;
        string statusLabel;

        // A ping inside a zone is always GEOFENCE_DWELL, whatever its speed. The speed only
        // changes the label, for example "Standing at Depot A (DEPOT)" below the threshold or
        // "Inside Depot A (45 km/h)" at or above it.
        if (!string.IsNullOrEmpty(currentZoneCode))
        {
            activityType = "GEOFENCE_DWELL";
            statusLabel = dto.SpeedKmh < speedThreshold ? $"Standing at {currentZoneName} ({zoneType})" : $"Inside {currentZoneName} ({dto.SpeedKmh:0} km/h)";
        }
        else if (dto.SpeedKmh >= speedThreshold)
        {
            activityType = "MOVING";
            statusLabel = $"Moving at {dto.SpeedKmh:0} km/h";
        }
        else
        {
            activityType = "STATIONARY";
            statusLabel = "Stopped / Idling";
        }

        var insertSql = @"
                INSERT INTO truck_telemetry
                (load_con_no, reg_no, fleet_no, driver_user_code, driver_name, latitude, longitude, speed_kmh, heading, accuracy_meters, activity_type, current_zone_code, current_zone_name, status_label, recorded_at)
                VALUES 
                (@LoadConNo, @RegNo, @FleetNo, @DriverUserCode, @DriverName, @Latitude, @Longitude, @SpeedKmh, @Heading, @AccuracyMeters, @ActivityType, @CurrentZoneCode, @CurrentZoneName, @StatusLabel, @RecordedAt);";

        // The zone code and name are stored as NULL rather than empty strings when no zone
        // matched. A missing client timestamp is replaced with the server's UTC time.
        await connection.ExecuteAsync(insertSql, new
        {
            LoadConNo = loadConNo,
            RegNo = regNo,
            FleetNo = fleetNo,
            DriverUserCode = driverUserCode,
            DriverName = driverName,
            dto.Latitude,
            dto.Longitude,
            dto.SpeedKmh,
            dto.Heading,
            dto.AccuracyMeters,
            ActivityType = activityType,
            CurrentZoneCode = string.IsNullOrEmpty(currentZoneCode) ? null : currentZoneCode,
            CurrentZoneName = string.IsNullOrEmpty(currentZoneName) ? null : currentZoneName,
            StatusLabel = statusLabel,
            RecordedAt = dto.RecordedAt ?? DateTime.UtcNow
        });

        // Calculate next ping interval dynamically
        int nextPingSeconds = dto.SpeedKmh >= speedThreshold
            ? Convert.ToInt32(settings.ping_interval_moving_seconds)
            : Convert.ToInt32(settings.ping_interval_stopped_seconds);

        // The next ping is the moving interval when the speed is at or above the threshold,
        // otherwise the stopped interval. With defaults, 12 km/h gives 120 s and 5 km/h gives 600
        // s. current_zone is null outside any zone.
        return Ok(new
        {
            success = true,
            activity_type = activityType,
            status_label = statusLabel,
            current_zone = string.IsNullOrEmpty(currentZoneCode) ? null : new { zone_code = currentZoneCode, zone_name = currentZoneName, zone_type = zoneType },
            next_ping_seconds = nextPingSeconds
        });
    }

    // ─── 4. Shift Pause & Breakdown Endpoints ────────────────────

    [HttpPost("pause-request")]
    public async Task<IActionResult> RequestShiftPause([FromBody] PauseRequestDto dto)
    {
        // Opens a pause on a trip the caller drives. The trip's controller is recorded as the
        // reviewer, and the request is approved at once when settings do not require approval.
        var (userCode, email) = ResolveCurrentUser();
        using var connection = _dbConnectionFactory.CreateConnection();

        var currentUser = await connection.QueryFirstOrDefaultAsync<dynamic>(
            @"SELECT SLNCODE, EMAIL, SLNNAME, cellnumber FROM workemail
                WHERE SLNCODE = @UserCode OR EMAIL = @Email LIMIT 1;",
            new { UserCode = userCode, Email = string.IsNullOrWhiteSpace(email) ? null : email });

        string driverUserCode = currentUser?.SLNCODE ?? userCode ?? "UNKNOWN";
        string driverName = currentUser?.SLNNAME ?? userCode ?? "";
        string driverCell = currentUser?.cellnumber ?? "";

        // Only the trip's own driver may pause it (matched as driver/active-trip matches the driver)
        int ownTrips = await connection.ExecuteScalarAsync<int>(
            @"SELECT COUNT(*) FROM loadcons lc
                WHERE lc.LOADCONNO = @LoadConNo
                  AND (UPPER(TRIM(lc.DRIVER)) = UPPER(TRIM(@UserCode))
                       OR UPPER(TRIM(lc.DRIVER)) = UPPER(TRIM(@UserName))
                       OR lc.DRIVER IN (SELECT DRIVERNO FROM drivers
                                        WHERE (CELLNO = @Cell AND @Cell != '') OR UPPER(TRIM(FULLNAMES)) = UPPER(TRIM(@UserName)) OR UPPER(TRIM(DRIVERNO)) = UPPER(TRIM(@UserCode))));",
            new { LoadConNo = dto.LoadConNo, UserCode = driverUserCode, UserName = driverName, Cell = driverCell });
        // Ownership is checked with the same code, name, cell and drivers-table matching as
        // driver/active-trip, but the trip's completed or cancelled state is not checked. Zero
        // matches returns 404.
        if (ownTrips == 0) return NotFound(new { message = "Trip not found for this driver." });

        // Determine controller from loadcons record
        string controller = await connection.QueryFirstOrDefaultAsync<string>(
            "SELECT CONTROLLER FROM loadcons WHERE LOADCONNO = @LoadConNo LIMIT 1;", new { LoadConNo = dto.LoadConNo }) ?? "";

        // Check settings whether approval is required
        var settings = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT require_controller_approval FROM mobile_tracking_settings LIMIT 1;");
        // With no settings row, requireApproval is false, so the request is auto-approved.
        // GetSettings instead reports a default of 1 when the row is missing.
        bool requireApproval = settings != null && Convert.ToInt32(settings.require_controller_approval) == 1;
        string initialStatus = requireApproval ? "PENDING" : "APPROVED";

        var sql = @"
                INSERT INTO mobile_shift_pause_requests
                (load_con_no, reg_no, driver_user_code, driver_name, controller_user_code, reason, notes, latitude, longitude, location_name, status, reviewed_by, reviewed_at)
                VALUES
                (@LoadConNo, @RegNo, @DriverUserCode, @DriverName, @ControllerUserCode, @Reason, @Notes, @Latitude, @Longitude, @LocationName, @Status, @ReviewedBy, @ReviewedAt);
                SELECT LAST_INSERT_ID();";

        // An auto-approved request gets SYSTEM_AUTO_APPROVED as its reviewer and the current UTC
        // time. A pending one leaves both null until ReviewPauseRequest fills them. A blank reason
        // becomes the rest-period default text.
        int id = await connection.ExecuteScalarAsync<int>(sql, new
        {
            LoadConNo = dto.LoadConNo,
            RegNo = dto.RegNo?.Trim().ToUpper() ?? "",
            DriverUserCode = driverUserCode,
            DriverName = driverName,
            ControllerUserCode = controller,
            Reason = string.IsNullOrWhiteSpace(dto.Reason) ? "Driver Off-Duty / Rest Period" : dto.Reason.Trim(),
            dto.Notes,
            dto.Latitude,
            dto.Longitude,
            dto.LocationName,
            Status = initialStatus,
            ReviewedBy = requireApproval ? null : "SYSTEM_AUTO_APPROVED",
            ReviewedAt = requireApproval ? null : (DateTime?)DateTime.UtcNow
        });

        return Ok(new
        {
            success = true,
            id = id,
            status = initialStatus,
            message = requireApproval ? "Shift pause requested. Pending controller confirmation." : "Shift pause approved automatically."
        });
    }

    [HttpPost("resume-trip")]
    public async Task<IActionResult> ResumeTrip([FromBody] ResumeTripDto dto)
    {
        var (userCode, _) = ResolveCurrentUser();
        using var connection = _dbConnectionFactory.CreateConnection();

        // Closes every open pending or approved pause on the trip that was filed under the
        // caller's session user code. A request stored under a different code, such as the
        // workemail SLNCODE or UNKNOWN, is not matched.
        var sql = @"
                UPDATE mobile_shift_pause_requests
                SET status = 'RESUMED', resumed_at = NOW()
                WHERE load_con_no = @LoadConNo AND driver_user_code = @UserCode AND status IN ('PENDING', 'APPROVED') AND resumed_at IS NULL;";

        int count = await connection.ExecuteAsync(sql, new { LoadConNo = dto.LoadConNo, UserCode = userCode });

        // Success is returned even when count is 0, so the app cannot tell from success alone
        // whether anything was closed.
        return Ok(new { success = true, count = count, message = "Trip resumed. Live tracking is active." });
    }

    [HttpGet("pause-requests")]
    public async Task<IActionResult> GetPauseRequests([FromQuery] string? status)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        string sql = @"
                SELECT p.*, lc.CONTRACTNO, c.CONTRACTNAME, lcity.CITYNAME AS LoadCity, ocity.CITYNAME AS OffloadCity
                FROM mobile_shift_pause_requests p
                LEFT JOIN loadcons lc ON p.load_con_no = lc.LOADCONNO
                LEFT JOIN contracts c ON lc.CONTRACTNO = c.CONTRACTNO
                LEFT JOIN cities lcity ON lc.LOADCITYNO = lcity.CITYNO
                LEFT JOIN cities ocity ON lc.OFFLOADCITYNO = ocity.CITYNO";

        // A blank status or "ALL" (any case) returns every status. Otherwise the status is
        // upper-cased, so "pending" matches PENDING. At most the 100 newest requests are returned.
        if (!string.IsNullOrWhiteSpace(status) && status.ToUpper() != "ALL")
        {
            sql += " WHERE p.status = @Status";
        }
        sql += " ORDER BY p.requested_at DESC LIMIT 100;";

        var requests = await connection.QueryAsync<dynamic>(sql, new { Status = status?.ToUpper() });
        return Ok(requests);
    }

    [HttpPost("pause-requests/{id}/review")]
    public async Task<IActionResult> ReviewPauseRequest(int id, [FromBody] ReviewPauseDto dto)
    {
        var (userCode, _) = ResolveCurrentUser();
        using var connection = _dbConnectionFactory.CreateConnection();

        // A missing status means APPROVED. Anything other than APPROVED or REJECTED after trimming
        // and upper-casing is rejected.
        string statusUpper = dto.Status?.Trim().ToUpper() ?? "APPROVED";
        if (statusUpper != "APPROVED" && statusUpper != "REJECTED")
        {
            return BadRequest(new { message = "Status must be APPROVED or REJECTED." });
        }

        // Sets the new status whatever the current one is, and keeps resumed_at unchanged. An
        // APPROVED request with no resumed_at stops telemetry recording until ResumeTrip closes
        // it.
        var sql = @"
                UPDATE mobile_shift_pause_requests
                SET status = @Status,
                    reviewed_by = @ReviewedBy,
                    reviewed_at = NOW(),
                    reviewer_notes = @ReviewerNotes
                WHERE id = @Id;";

        int count = await connection.ExecuteAsync(sql, new
        {
            Id = id,
            Status = statusUpper,
            ReviewedBy = userCode ?? "CONTROLLER",
            ReviewerNotes = dto.ReviewerNotes
        });

        if (count == 0) return NotFound(new { message = "Pause request not found." });
        return Ok(new { success = true, status = statusUpper, message = $"Pause request {statusUpper.ToLower()}." });
    }

    // ─── 5. Controller Monitoring Endpoints ──────────────────────

    [HttpGet("live-fleet")]
    public async Task<IActionResult> GetLiveFleet()
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // Picks one row per registration, the one with the highest id, taken as that truck's
        // latest ping. age_seconds is how many seconds ago the ping was recorded, by the database
        // clock. Pings stored with an empty reg_no form their own single group.
        var sql = @"
                SELECT t.*, 
                       TIMESTAMPDIFF(SECOND, t.recorded_at, NOW()) AS age_seconds,
                       lc.CONTRACTNO, c.CONTRACTNAME
                FROM truck_telemetry t
                INNER JOIN (
                    SELECT reg_no, MAX(id) AS max_id
                    FROM truck_telemetry
                    GROUP BY reg_no
                ) latest ON t.id = latest.max_id
                LEFT JOIN loadcons lc ON t.load_con_no = lc.LOADCONNO
                LEFT JOIN contracts c ON lc.CONTRACTNO = c.CONTRACTNO
                ORDER BY t.recorded_at DESC;";

        var fleet = await connection.QueryAsync<dynamic>(sql);
        return Ok(fleet);
    }

    [HttpGet("history")]
    public async Task<IActionResult> GetTelemetryHistory([FromQuery] string? regNo, [FromQuery] int? loadConNo, [FromQuery] int limit = 100)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var filters = new List<string>();
        // Only fixed column fragments enter the SQL text. The filter values and the limit travel
        // as Dapper parameters.
        var parameters = new DynamicParameters();

        if (!string.IsNullOrWhiteSpace(regNo))
        {
            filters.Add("reg_no = @RegNo");
            parameters.Add("RegNo", regNo.Trim().ToUpper());
        }
        if (loadConNo.HasValue)
        {
            filters.Add("load_con_no = @LoadConNo");
            parameters.Add("LoadConNo", loadConNo.Value);
        }

        // With no filters the history covers all trucks and trips mixed together, still bounded by
        // the limit.
        string whereClause = filters.Count > 0 ? "WHERE " + string.Join(" AND ", filters) : "";
        // Clamps the limit into 10–500. Example: limit=5 becomes 10, limit=1000 becomes 500, and
        // the default 100 stays 100.
        parameters.Add("Limit", Math.Min(500, Math.Max(10, limit)));

        // The inner query takes the newest N pings, and the outer query re-sorts them
        // oldest-first, so a map trail is drawn in time order while still showing the most recent
        // points.
        var historySql = $@"
                SELECT * FROM (
                    SELECT * FROM truck_telemetry
                    {whereClause}
                    ORDER BY recorded_at DESC
                    LIMIT @Limit
                ) h
                ORDER BY recorded_at ASC;";

        var history = await connection.QueryAsync<dynamic>(historySql, parameters);
        return Ok(history);
    }
}
