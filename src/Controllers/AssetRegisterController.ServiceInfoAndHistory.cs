/*
 * Serves HTTP endpoints for vehicle servicing: listing active service types, updating a vehicle's
 * next-service fields, and reading its service history. An update first makes sure the needed
 * columns and table exist. It then writes the vehmaster row and looks up the vehicle's fleet
 * number and tracker registration. With those it finds the latest open vehservicehistory entry and
 * either closes it or marks it in progress. Each endpoint opens its own connection from
 * _dbConnectionFactory and disposes it when the method ends, and all SQL runs through Dapper.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Helpers;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class AssetRegisterController : ControllerBase
{
    /// <summary>
    /// Get list of service types from servicetype table.
    /// </summary>
    [HttpGet("service-types")]
    public async Task<IActionResult> GetServiceTypes()
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // Types with SUSPENDED set to NULL count as not suspended and are listed. A NULL flag
        // column is returned as 'N' and a NULL detail as an empty string, so clients never receive
        // NULL for these fields.
        var sql = @"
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

        var items = await connection.QueryAsync<object>(sql);
        return Ok(items);
    }

    /// <summary>
    /// Update only the service info fields (next service date/km, job card, in-progress)
    /// without overwriting the registry data.
    /// </summary>
    [HttpPut("vehicles/{regNo}/service-info")]
    public async Task<IActionResult> UpdateVehicleServiceInfo(string regNo, [FromBody] VehicleServiceInfoDto dto)
    {
        // A blank or whitespace-only registration is rejected before any database work is done.
        if (string.IsNullOrWhiteSpace(regNo))
        {
            return BadRequest(ApiResponse<string>.Error("Registration number is required."));
        }

        using var connection = _dbConnectionFactory.CreateConnection();
        // The column step runs first. If vehservicehistory is missing, its ALTER is skipped, and
        // the table step then creates it with every column the later update writes.
        await EnsureServiceHistoryColumnsAsync(connection);
        await EnsureServiceHistoryTableAsync(connection);

        // All seven columns are overwritten. Any DTO field left null is stored as NULL rather than
        // keeping the current value.
        var sql = @"
                UPDATE vehmaster
                SET
                    SERVICETYPE = @ServiceType,
                    KILOSSERVICE = @KilosService,
                    DATESERVICE = @DateService,
                    SERVICEDATE = @ServiceDate,
                    SERVICEKILOS = @ServiceKilos,
                    JOBCARDNO = @JobCardNo,
                    INPROGRESS = @InProgress
                WHERE REGNO = @RegNo";

        // A blank InProgress becomes 'N', and any other value is passed through unchanged. The
        // registration is trimmed, so " ABC123 " matches a row stored as "ABC123".
        var parameters = new
        {
            ServiceType = dto.ServiceType?.Trim(),
            KilosService = dto.KilosService,
            DateService = dto.DateService,
            ServiceDate = dto.ServiceDate,
            ServiceKilos = dto.ServiceKilos,
            JobCardNo = dto.JobCardNo?.Trim(),
            InProgress = string.IsNullOrWhiteSpace(dto.InProgress) ? "N" : dto.InProgress,
            RegNo = regNo.Trim()
        };

        var affected = await connection.ExecuteAsync(sql, parameters);

        // Zero affected rows is treated as an unknown registration, so the history step is never
        // reached.
        if (affected == 0)
        {
            return NotFound(ApiResponse<string>.Error($"Vehicle {regNo} not found."));
        }

        // The fleet number and tracker registration are fetched so that history rows filed under
        // either identifier also match. If no row comes back, both are passed as null and only the
        // registration is matched.
        var vehicle = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT FLEETNUMBER, TRACKERSREGNO FROM vehmaster WHERE REGNO = @RegNo LIMIT 1",
            new { RegNo = regNo.Trim() });
        // Only the latest scheduled history entry is closed, or marked in progress. When none
        // exists, the vehmaster update still stands and the call still returns success.
        var scheduledHistory = await GetLatestScheduledHistoryAsync(connection, regNo.Trim(), vehicle?.FLEETNUMBER, vehicle?.TRACKERSREGNO);
        if (scheduledHistory != null)
        {
            // The next-service km is the first non-null of four values, in order. Example: with
            // ServiceKilos null and KilosService 120000 in the DTO, the result is 120000 whatever
            // the history row holds.
            var nextServiceKm = dto.ServiceKilos ?? dto.KilosService
                ?? ParseNullableInt(scheduledHistory.KilosService)
                ?? ParseNullableInt(scheduledHistory.TargetServiceKilos);
            var nextServiceDate = dto.ServiceDate ?? dto.DateService;
            // The history row's date is used only when neither DTO date is set.
            if (!nextServiceDate.HasValue && !string.IsNullOrWhiteSpace(scheduledHistory.DateService))
            {
                // DateService reaches here as text because the lookup query casts it to CHAR. It
                // is parsed with the en-ZA culture and its time part is dropped. Text that cannot
                // be parsed leaves the date null, which is then written as NULL.
                string raw = scheduledHistory.DateService.ToString();
                if (!string.IsNullOrWhiteSpace(raw) &&
                    DateTime.TryParse(raw, System.Globalization.CultureInfo.GetCultureInfo("en-ZA"), System.Globalization.DateTimeStyles.AssumeLocal, out var historyDate))
                {
                    nextServiceDate = historyDate.Date;
                }
            }

            // The previous SERVICEDATE/SERVICEKILOS become the done DATESERVICE/KILOSSERVICE, and
            // the SET order matters: in MySQL each assignment sees values already set to its left,
            // so the target is copied before it is overwritten. While the service is in progress
            // the entry keeps its target and stays open, so the call that finishes it closes it.
            await connection.ExecuteAsync(@"
                    UPDATE vehservicehistory
                    SET DATESERVICE = CASE WHEN @InProgress = 'Y' THEN DATESERVICE ELSE SERVICEDATE END,
                        KILOSSERVICE = CASE WHEN @InProgress = 'Y' THEN KILOSSERVICE ELSE SERVICEKILOS END,
                        SERVICEDATE = CASE WHEN @InProgress = 'Y' THEN SERVICEDATE ELSE @ServiceDate END,
                        SERVICEKILOS = CASE WHEN @InProgress = 'Y' THEN SERVICEKILOS ELSE @ServiceKilos END,
                        JOBCARDNO = @JobCardNo,
                        INPROGRESS = @InProgress,
                        COMPLETED = CASE WHEN @InProgress = 'Y' THEN 'N' ELSE 'Y' END
                    WHERE AUTONO = @AutoNo",
                new {
                    ServiceDate = nextServiceDate,
                    ServiceKilos = nextServiceKm,
                    JobCardNo = dto.JobCardNo?.Trim(),
                    InProgress = parameters.InProgress,
                    scheduledHistory.AutoNo
                });
        }

        // Success is returned whether or not a history entry was found and updated.
        return Ok(ApiResponse<string>.Success("Vehicle service info updated.", $"Vehicle {regNo} service info updated."));
    }

    /// <summary>
    /// Get service history for a vehicle from vehservicehistory.
    /// </summary>
    [HttpGet("vehicles/{regNo}/service-history")]
    public async Task<IActionResult> GetVehicleServiceHistory(string regNo, [FromQuery] string? fleetNo = null)
    {
        if (string.IsNullOrWhiteSpace(regNo))
        {
            return BadRequest(new ApiResponse<string>("Registration number is required."));
        }

        // The value is trimmed and upper-cased here, and the query also upper-cases and trims both
        // sides. As a result, "abc123 " and "ABC123" find the same rows.
        var normalizedRegNo = regNo.Trim().ToUpper();
        using var connection = _dbConnectionFactory.CreateConnection();

        // A row matches the registration, or the fleet number when one is given; a null or empty
        // fleetNo adds no match. The LEFT JOIN keeps rows whose service type is unknown, giving
        // them an empty name and detail. A NULL INPROGRESS reads as 'N' and a NULL COMPLETED as
        // 'Y'. Rows are sorted newest first by done date, falling back to the target date, with
        // the higher AUTONO first on ties.
        var sql = @"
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

        var items = await connection.QueryAsync<object>(sql, new
        {
            RegNo = normalizedRegNo,
            FleetNo = fleetNo?.Trim()
        });

        return Ok(items);
    }

    /// <summary>
    /// Adds the service columns that vehmaster and vehservicehistory rows are updated with, where
    /// an older database lacks them.
    /// </summary>
    private static async Task EnsureServiceHistoryColumnsAsync(System.Data.IDbConnection connection)
    {
        // Both tables are altered in a single command. Columns that already exist are left
        // untouched, and a missing table is skipped rather than raising an error. This runs on
        // every service-info update.
        await connection.ExecuteAsync(@"
                ALTER TABLE IF EXISTS vehmaster
                    ADD COLUMN IF NOT EXISTS SERVICETYPE VARCHAR(50) NULL,
                    ADD COLUMN IF NOT EXISTS KILOSSERVICE INT NULL,
                    ADD COLUMN IF NOT EXISTS DATESERVICE DATETIME NULL,
                    ADD COLUMN IF NOT EXISTS SERVICEDATE DATETIME NULL,
                    ADD COLUMN IF NOT EXISTS SERVICEKILOS INT NULL,
                    ADD COLUMN IF NOT EXISTS JOBCARDNO VARCHAR(50) NULL,
                    ADD COLUMN IF NOT EXISTS INPROGRESS VARCHAR(1) NULL;
                ALTER TABLE IF EXISTS vehservicehistory
                    ADD COLUMN IF NOT EXISTS JOBCARDNO INT NULL,
                    ADD COLUMN IF NOT EXISTS INPROGRESS VARCHAR(1) NULL DEFAULT 'N',
                    ADD COLUMN IF NOT EXISTS COMPLETED VARCHAR(1) NULL DEFAULT 'Y';");
    }

    /// <summary>
    /// Creates vehservicehistory where it does not exist yet.
    /// </summary>
    private static async Task EnsureServiceHistoryTableAsync(System.Data.IDbConnection connection)
    {
        // AUTONO is the key the update uses to address a single entry. The defaults mean a row
        // inserted without INPROGRESS or COMPLETED reads as not in progress and completed.
        await connection.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS vehservicehistory (
                    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
                    REGNO VARCHAR(50) NULL,
                    DATESERVICE DATETIME NULL,
                    KILOSSERVICE INT NULL,
                    SERVICETYPE INT NULL,
                    SERVICEDATE DATETIME NULL,
                    SERVICEKILOS INT NULL,
                    JOBCARDNO INT NULL,
                    INPROGRESS VARCHAR(1) NULL DEFAULT 'N',
                    COMPLETED VARCHAR(1) NULL DEFAULT 'Y'
                );");
    }

    /// <summary>
    /// The latest history row of the vehicle that is not completed yet (a scheduled service),
    /// matched on the registration, fleet number or tracker registration; null when there is none.
    /// </summary>
    private static async Task<dynamic?> GetLatestScheduledHistoryAsync(System.Data.IDbConnection connection, string regNo, string? fleetNo, string? trackersRegNo)
    {
        // Only rows whose COMPLETED is not 'Y' qualify, and a NULL COMPLETED counts as open. A
        // blank fleet number or tracker registration adds no match. Rows are ranked by target
        // date, falling back to the done date, then by the higher AUTONO, and only the first row
        // is returned.
        return await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT
                    AUTONO as AutoNo,
                    CAST(DATESERVICE AS CHAR) as DateService,
                    KILOSSERVICE as KilosService,
                    SERVICEKILOS as TargetServiceKilos
                FROM vehservicehistory
                WHERE COALESCE(COMPLETED, 'N') != 'Y'
                  AND (UPPER(TRIM(REGNO)) = UPPER(TRIM(@RegNo))
                       OR (COALESCE(@FleetNo, '') != '' AND UPPER(TRIM(REGNO)) = UPPER(TRIM(@FleetNo)))
                       OR (COALESCE(@TrackersRegNo, '') != '' AND UPPER(TRIM(REGNO)) = UPPER(TRIM(@TrackersRegNo))))
                ORDER BY COALESCE(SERVICEDATE, DATESERVICE) DESC, AUTONO DESC
                LIMIT 1",
            new { RegNo = regNo, FleetNo = fleetNo?.Trim(), TrackersRegNo = trackersRegNo?.Trim() });
    }

    /// <summary>
    /// Turns a database value into an int, or null when it is absent or cannot be converted. Null
    /// and DBNull give null. Numeric types and numeric text convert, so a long of 150000 gives
    /// 150000. Text such as "abc" makes Convert throw, and the catch returns null instead.
    /// </summary>
    private static int? ParseNullableInt(object? val)
    {
        if (val == null || val == DBNull.Value) return null;
        try
        {
            return Convert.ToInt32(val);
        }
        catch
        {
            return null;
        }
    }
}
