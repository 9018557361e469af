/*
 * Finance-house lookups, vehicle permits, licence and COF records and permit types are kept here,
 * along with a registration-number rename across the asset tables. Each action opens its own
 * connection from _dbConnectionFactory and runs Dapper SQL against MySQL. Registrations are
 * matched by applying UPPER(TRIM(...)) to the stored column, so incoming values are trimmed and
 * upper-cased before they are compared or written. Only ReplaceRegistration wraps its statements
 * in a transaction and writes to _auditService. Permit and licence reads link each row to a scan
 * either by ScanAutoNo or by a fallback match on registration, scan type and link number.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class AssetRegisterController : ControllerBase
{
    /// <summary>
    /// Returns every finhouse row as a Code/Description pair sorted by name, with the autono key
    /// exposed as Code.
    /// </summary>
    [HttpGet("finance-houses")]
    public async Task<IActionResult> GetFinanceHouses()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var sql = "SELECT autono as Code, description as Description FROM finhouse ORDER BY description ASC";
        var items = await connection.QueryAsync<SimpleLookupDto>(sql);
        return Ok(items);
    }

    /// <summary>
    /// Acts as find-or-create: a name that differs from a stored one only by case or outer spaces
    /// returns the stored row with 200 and inserts nothing.
    /// </summary>
    [HttpPost("finance-house")]
    public async Task<IActionResult> CreateFinanceHouse([FromBody] CreateFinanceHouseDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Description))
        {
            return BadRequest(new { message = "Finance house name is required." });
        }

        // The trimmed name is used for both the lookup and the insert, and it is stored in the
        // case the caller sent.
        var name = dto.Description.Trim();

        using var connection = _dbConnectionFactory.CreateConnection();

        // Check if already exists to avoid duplicates
        var existing = await connection.QueryFirstOrDefaultAsync<SimpleLookupDto>(
            "SELECT autono as Code, description as Description FROM finhouse WHERE UPPER(TRIM(description)) = UPPER(TRIM(@Desc)) LIMIT 1",
            new { Desc = name });

        if (existing != null)
        {
            return Ok(existing);
        }

        // The insert and LAST_INSERT_ID run as one command on the same connection, so the id read
        // back is the one generated by this insert.
        var insertSql = "INSERT INTO finhouse (description) VALUES (@Desc); SELECT LAST_INSERT_ID();";
        var newId = await connection.ExecuteScalarAsync<int>(insertSql, new { Desc = name });

        return Ok(new SimpleLookupDto { Code = newId, Description = name });
    }

    /// <summary>
    /// Overwrites the description with no duplicate check; the rows-affected count is not read, so
    /// the response echoes the route id and trimmed name whether or not a row matched.
    /// </summary>
    [HttpPut("finance-house/{id}")]
    public async Task<IActionResult> UpdateFinanceHouse(int id, [FromBody] CreateFinanceHouseDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Description))
        {
            return BadRequest(new { message = "Finance house name is required." });
        }

        using var connection = _dbConnectionFactory.CreateConnection();
        var sql = "UPDATE finhouse SET description = @Desc WHERE autono = @Id";
        await connection.ExecuteAsync(sql, new { Id = id, Desc = dto.Description.Trim() });

        return Ok(new SimpleLookupDto { Code = id, Description = dto.Description.Trim() });
    }

    /// <summary>
    /// Refuses the delete with 400 while any truckinfo or trailerainfo row points at this id
    /// through finhouseno; for example, 2 trucks and 1 trailer give "linked to 3 vehicle(s)".
    /// </summary>
    [HttpDelete("finance-house/{id}")]
    public async Task<IActionResult> DeleteFinanceHouse(int id)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // 1. Check if any trucks are linked to this finance house
        var trucksCount = await connection.ExecuteScalarAsync<int>(
            "SELECT COUNT(1) FROM truckinfo WHERE finhouseno = @Id",
            new { Id = id });

        var trailersCount = await connection.ExecuteScalarAsync<int>(
            "SELECT COUNT(1) FROM trailerainfo WHERE finhouseno = @Id",
            new { Id = id });

        if (trucksCount > 0 || trailersCount > 0)
        {
            var totalCount = trucksCount + trailersCount;
            return BadRequest(new { message = $"Cannot delete finance house because it is currently linked to {totalCount} vehicle(s)." });
        }

        // 2. Safe to delete
        await connection.ExecuteAsync("DELETE FROM finhouse WHERE autono = @Id", new { Id = id });
        return Ok(new { message = "Finance house deleted successfully." });
    }
    /// <summary>
    /// Renames a registration in the master tables and the tables that reference it, inside a
    /// single transaction. Both inputs are trimmed and upper-cased, and stored values are compared
    /// through UPPER(TRIM()), so " ab 12 " in a column matches input "AB 12".
    /// </summary>
    [HttpPost("replace-registration")]
    public async Task<IActionResult> ReplaceRegistration([FromBody] ReplaceRegDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.OldRegNo) || string.IsNullOrWhiteSpace(dto.NewRegNo))
        {
            return BadRequest(new { message = "Old and New registration numbers are required." });
        }

        var oldReg = dto.OldRegNo.Trim().ToUpper();
        var newReg = dto.NewRegNo.Trim().ToUpper();

        using var connection = _dbConnectionFactory.CreateConnection();
        // BeginTransaction needs an open connection, so the connection is opened only when it is
        // not open already.
        if (connection.State != ConnectionState.Open) await ((System.Data.Common.DbConnection)connection).OpenAsync();
        // Every command below passes tx, because MySqlConnector rejects commands that omit the
        // connection's active transaction.
        using var tx = connection.BeginTransaction();

        try
        {
            // Check where it exists
            var inTrucks = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM truckinfo WHERE UPPER(TRIM(REGISTRATIONO)) = @OldReg", new { OldReg = oldReg }, tx);
            var inTrailers = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM trailerainfo WHERE UPPER(TRIM(REGISTRATIONNO)) = @OldReg", new { OldReg = oldReg }, tx);

            // No match in either master table rolls back the still read-only transaction and
            // returns 404 naming the normalised old registration.
            if (inTrucks == 0 && inTrailers == 0)
            {
                tx.Rollback();
                return NotFound(new { message = $"Registration '{oldReg}' not found in asset register." });
            }

            // 1. Update master record
            if (inTrucks > 0)
            {
                // The truck branch also renames permitexpdates and vehicleinductions rows, so
                // permits and inductions follow the rename only when the registration exists in
                // truckinfo.
                await connection.ExecuteAsync("UPDATE truckinfo SET REGISTRATIONO = @NewReg WHERE UPPER(TRIM(REGISTRATIONO)) = @OldReg", new { NewReg = newReg, OldReg = oldReg }, tx);
                await connection.ExecuteAsync("UPDATE permitexpdates SET REGNO = @NewReg WHERE UPPER(TRIM(REGNO)) = @OldReg", new { NewReg = newReg, OldReg = oldReg }, tx);
                await connection.ExecuteAsync("UPDATE vehicleinductions SET REGISTRATIONNO = @NewReg WHERE UPPER(TRIM(REGISTRATIONNO)) = @OldReg", new { NewReg = newReg, OldReg = oldReg }, tx);
            }

            if (inTrailers > 0)
            {
                // When the same registration is present in both master tables, both branches run.
                // This branch also rewrites the TRAILERA and TRAILERB references held in
                // truckinfo.
                await connection.ExecuteAsync("UPDATE trailerainfo SET REGISTRATIONNO = @NewReg WHERE UPPER(TRIM(REGISTRATIONNO)) = @OldReg", new { NewReg = newReg, OldReg = oldReg }, tx);
                // Also update any truck references to this trailer
                await connection.ExecuteAsync("UPDATE truckinfo SET TRAILERA = @NewReg WHERE UPPER(TRIM(TRAILERA)) = @OldReg", new { NewReg = newReg, OldReg = oldReg }, tx);
                await connection.ExecuteAsync("UPDATE truckinfo SET TRAILERB = @NewReg WHERE UPPER(TRIM(TRAILERB)) = @OldReg", new { NewReg = newReg, OldReg = oldReg }, tx);
            }

            // Everything above becomes visible together here; any exception before this point
            // discards every rename.
            tx.Commit();

            // The audit entry is written after the commit, outside the transaction. The entity
            // type is "Truck" whenever any truck row matched, even if trailers matched as well.
            await _auditService.LogAsync(
                inTrucks > 0 ? "Truck" : "Trailer",
                newReg,
                "UPDATE",
                HttpContext,
                new { OldReg = oldReg },
                new { NewReg = newReg },
                $"Replaced registration number {oldReg} with {newReg}"
            );

            // The response returns the normalised registrations, not the raw input.
            return Ok(new { success = true, oldReg, newReg });
        }
        catch (Exception ex)
        {
            // Any failure rolls back and surfaces the exception message with status 500.
            tx.Rollback();
            return StatusCode(500, new { message = ex.Message });
        }
    }

    /// <summary>
    /// Lists the permits for a registration, newest expiry first. A missing permit type shows as
    /// 'PERMIT', a null cost as 0 and null remarks as ''. DaysLeft is DATEDIFF(expiry, today):
    /// expiry 10 days ahead gives 10, and expiry 3 days past gives -3. ScanFileSize is the byte
    /// length of the FILENAME column. Because scans are LEFT JOINed with an OR condition, a permit
    /// matched by several scans appears once per scan.
    /// </summary>
    [HttpGet("permits/{regNo}")]
    public async Task<IActionResult> GetPermits(string regNo)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var sql = @"
                SELECT 
                    pe.AUTONO as Id,
                    pe.REGNO as RegNo,
                    pe.CODE as PermitCode,
                    COALESCE(pt.DESCRIPTION, 'PERMIT') as PermitName,
                    pe.EXPDATE as ExpDate,
                    pe.APPLYDATE as ApplyDate,
                    COALESCE(pe.Cost, 0.00) as Cost,
                    COALESCE(pe.Remarks, '') as Remarks,
                    pe.ScanAutoNo,
                    s.FILEDISPLAYNAME as ScanDisplayName,
                    LENGTH(s.FILENAME) as ScanFileSize,
                    DATEDIFF(pe.EXPDATE, CURRENT_DATE()) as DaysLeft
                FROM permitexpdates pe
                LEFT JOIN permittypes pt ON pe.CODE = pt.CODE
                LEFT JOIN scancsvehicles s ON (s.AUTONO = pe.ScanAutoNo OR (UPPER(TRIM(s.REGNO)) = UPPER(TRIM(pe.REGNO)) AND s.SCANTYPE = 2 AND s.LINKNO = pe.AUTONO))
                WHERE UPPER(TRIM(pe.REGNO)) = UPPER(TRIM(@RegNo))
                ORDER BY pe.EXPDATE DESC, pe.AUTONO DESC";
        
        // The rows are untyped dynamic results. The parameter is trimmed here and upper-cased
        // inside the SQL.
        var items = await connection.QueryAsync(sql, new { RegNo = regNo.Trim() });
        return Ok(items);
    }

    /// <summary>
    /// Inserts when Id is 0 or negative and otherwise updates by AUTONO. The user code comes from
    /// the X-User-Code header, falls back to "ADMIN", and is written only on insert.
    /// </summary>
    [HttpPost("permits")]
    public async Task<IActionResult> SavePermit([FromBody] PermitSaveDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.RegNo))
        {
            return BadRequest(new { message = "Registration number is required" });
        }

        if (dto.PermitCode <= 0)
        {
            return BadRequest(new { message = "Permit type is required" });
        }

        // Retrieve UserCode from Request headers or default to "ADMIN"
        var userCode = Request.Headers["X-User-Code"].FirstOrDefault() ?? "ADMIN";

        using var connection = _dbConnectionFactory.CreateConnection();
        
        if (dto.Id <= 0)
        {
            // INSERT new permitexpdates record
            var sql = @"
                    INSERT INTO permitexpdates (REGNO, CODE, EXPDATE, APPLYDATE, Cost, Remarks, CapturedDate, UserCode, ScanAutoNo)
                    VALUES (@RegNo, @PermitCode, @ExpDate, @ApplyDate, @Cost, @Remarks, CURRENT_TIMESTAMP(), @UserCode, @ScanAutoNo);
                    SELECT LAST_INSERT_ID();";
                    
            // Insert defaults: ApplyDate becomes today, Cost 0, Remarks empty, and a ScanAutoNo
            // that is missing, 0 or negative is stored as NULL.
            var newId = await connection.ExecuteScalarAsync<int>(sql, new
            {
                RegNo = dto.RegNo.Trim().ToUpper(),
                PermitCode = dto.PermitCode,
                ExpDate = dto.ExpDate,
                ApplyDate = dto.ApplyDate ?? DateTime.Today,
                Cost = dto.Cost ?? 0.00m,
                Remarks = dto.Remarks?.Trim() ?? string.Empty,
                UserCode = userCode,
                ScanAutoNo = dto.ScanAutoNo > 0 ? dto.ScanAutoNo : null
            });
            
            return Ok(new { success = true, id = newId });
        }
        else
        {
            // UPDATE existing permitexpdates record
            var sql = @"
                    UPDATE permitexpdates
                    SET CODE = @PermitCode,
                        EXPDATE = @ExpDate,
                        APPLYDATE = @ApplyDate,
                        Cost = @Cost,
                        Remarks = @Remarks,
                        ScanAutoNo = @ScanAutoNo
                    WHERE AUTONO = @Id";
                    
            // The update leaves REGNO, UserCode and CapturedDate unchanged. Unlike the insert, a
            // null ApplyDate is written as NULL rather than today.
            await connection.ExecuteAsync(sql, new
            {
                Id = dto.Id,
                PermitCode = dto.PermitCode,
                ExpDate = dto.ExpDate,
                ApplyDate = dto.ApplyDate,
                Cost = dto.Cost ?? 0.00m,
                Remarks = dto.Remarks?.Trim() ?? string.Empty,
                ScanAutoNo = dto.ScanAutoNo > 0 ? dto.ScanAutoNo : null
            });
            
            return Ok(new { success = true, id = dto.Id });
        }
    }

    /// <summary>
    /// Works like GetPermits but reads vehcoflic, and the fallback scan match uses SCANTYPE 1
    /// instead of 2.
    /// </summary>
    [HttpGet("licenses/{regNo}")]
    public async Task<IActionResult> GetVehicleLicenses(string regNo)
    {
        if (string.IsNullOrWhiteSpace(regNo))
        {
            return BadRequest(new { message = "Registration number is required" });
        }

        using var connection = _dbConnectionFactory.CreateConnection();
        var sql = @"
                SELECT 
                    v.AutoNo,
                    v.regno as RegNo,
                    v.ExpDate,
                    v.CofDate,
                    COALESCE(v.CertNo, '') as CertNo,
                    COALESCE(v.TestStation, '') as TestStation,
                    COALESCE(v.Cost, 0.00) as Cost,
                    COALESCE(v.Remarks, '') as Remarks,
                    v.CapturedDate,
                    v.UserCode,
                    v.ScanAutoNo,
                    s.FILEDISPLAYNAME as ScanDisplayName,
                    LENGTH(s.FILENAME) as ScanFileSize,
                    DATEDIFF(v.ExpDate, CURRENT_DATE()) as DaysLeft
                FROM vehcoflic v
                LEFT JOIN scancsvehicles s ON (s.AUTONO = v.ScanAutoNo OR (UPPER(TRIM(s.REGNO)) = UPPER(TRIM(v.regno)) AND s.SCANTYPE = 1 AND s.LINKNO = v.AutoNo))
                WHERE UPPER(TRIM(v.regno)) = UPPER(TRIM(@RegNo))
                ORDER BY v.ExpDate DESC, v.AutoNo DESC";
        
        var items = await connection.QueryAsync(sql, new { RegNo = regNo.Trim() });
        return Ok(items);
    }

    /// <summary>
    /// Creates a licence/COF row when AutoNo is 0 or negative and otherwise updates one. An unset
    /// ExpDate (DateTime's default) is rejected as missing, and all dates are stored with their
    /// time part removed.
    /// </summary>
    [HttpPost("licenses")]
    public async Task<IActionResult> SaveVehicleLicense([FromBody] VehicleLicenseSaveDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.RegNo))
        {
            return BadRequest(new { message = "Registration number is required" });
        }

        if (dto.ExpDate == default)
        {
            return BadRequest(new { message = "License / COF expiry date is required" });
        }

        var cleanReg = dto.RegNo.Trim().ToUpper();
        var userCode = Request.Headers["X-User-Code"].FirstOrDefault() ?? "ADMIN";

        using var connection = _dbConnectionFactory.CreateConnection();

        // autoNo holds the new id after an insert or the caller's id after an update, so the
        // response reports either case.
        int autoNo = dto.AutoNo;
        if (autoNo <= 0)
        {
            // Insert new row
            var insertSql = @"
                    INSERT INTO vehcoflic (
                        regno, ExpDate, CofDate, CertNo, TestStation, Cost, Remarks, CapturedDate, UserCode, ScanAutoNo
                    ) VALUES (
                        @RegNo, @ExpDate, @CofDate, @CertNo, @TestStation, @Cost, @Remarks, CURRENT_TIMESTAMP(), @UserCode, @ScanAutoNo
                    );
                    SELECT LAST_INSERT_ID();";

            // The field defaults follow SavePermit: text fields become empty strings, Cost becomes
            // 0 and a non-positive ScanAutoNo becomes NULL; CofDate stays NULL when absent.
            autoNo = await connection.ExecuteScalarAsync<int>(insertSql, new
            {
                RegNo = cleanReg,
                ExpDate = dto.ExpDate.Date,
                CofDate = dto.CofDate?.Date,
                CertNo = dto.CertNo?.Trim() ?? string.Empty,
                TestStation = dto.TestStation?.Trim() ?? string.Empty,
                Cost = dto.Cost ?? 0.00m,
                Remarks = dto.Remarks?.Trim() ?? string.Empty,
                UserCode = userCode,
                ScanAutoNo = dto.ScanAutoNo > 0 ? dto.ScanAutoNo : null
            });
        }
        else
        {
            // Update existing row
            var updateSql = @"
                    UPDATE vehcoflic SET
                        ExpDate = @ExpDate,
                        CofDate = @CofDate,
                        CertNo = @CertNo,
                        TestStation = @TestStation,
                        Cost = @Cost,
                        Remarks = @Remarks,
                        ScanAutoNo = @ScanAutoNo
                    WHERE AutoNo = @AutoNo";

            // Only the certificate fields change; regno, CapturedDate and UserCode keep their
            // inserted values, and a missing AutoNo updates nothing without an error.
            await connection.ExecuteAsync(updateSql, new
            {
                AutoNo = autoNo,
                ExpDate = dto.ExpDate.Date,
                CofDate = dto.CofDate?.Date,
                CertNo = dto.CertNo?.Trim() ?? string.Empty,
                TestStation = dto.TestStation?.Trim() ?? string.Empty,
                Cost = dto.Cost ?? 0.00m,
                Remarks = dto.Remarks?.Trim() ?? string.Empty,
                ScanAutoNo = dto.ScanAutoNo > 0 ? dto.ScanAutoNo : null
            });
        }

        // ── BIDIRECTIONAL SYNC: Update only master asset register COFDATE when toggled in modal ──
        if (dto.UpdateAssetMasterDate)
        {
            // Copies the licence's ExpDate, not its CofDate, into COFDATE on every truck and
            // trailer master row with this registration. This happens after the record save and
            // outside any transaction.
            try
            {
                await connection.ExecuteAsync(
                    "UPDATE truckinfo SET COFDATE = @CofDate WHERE UPPER(TRIM(REGISTRATIONO)) = @RegNo",
                    new { CofDate = dto.ExpDate.Date, RegNo = cleanReg });

                await connection.ExecuteAsync(
                    "UPDATE trailerainfo SET COFDATE = @CofDate WHERE UPPER(TRIM(REGISTRATIONNO)) = @RegNo",
                    new { CofDate = dto.ExpDate.Date, RegNo = cleanReg });
            }
            catch (Exception ex)
            {
                // A failed sync is only written to the console, so the response still reports
                // success.
                System.Console.WriteLine("[AssetRegister] Sync master COFDATE note: " + ex.Message);
            }
        }

        // expDate is returned as yyyy-MM-dd, giving the client a date with no time or zone part.
        return Ok(new
        {
            success = true,
            autoNo = autoNo,
            regNo = cleanReg,
            expDate = dto.ExpDate.ToString("yyyy-MM-dd"),
            message = "License / Certificate of Fitness record saved successfully."
        });
    }

    /// <summary>
    /// Rejects ids of 0 or below, then reports success even when no row matched; rowsAffected lets
    /// the caller tell the difference.
    /// </summary>
    [HttpDelete("licenses/{autoNo}")]
    public async Task<IActionResult> DeleteVehicleLicense(int autoNo)
    {
        if (autoNo <= 0)
        {
            return BadRequest(new { message = "Invalid AutoNo." });
        }

        using var connection = _dbConnectionFactory.CreateConnection();
        var rows = await connection.ExecuteAsync("DELETE FROM vehcoflic WHERE AutoNo = @AutoNo", new { AutoNo = autoNo });

        return Ok(new { success = true, rowsAffected = rows, message = "License record removed." });
    }

    [HttpGet("permit-types")]
    public async Task<IActionResult> GetPermitTypes()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        // The permit-type CODE doubles as the lookup Code, and permitexpdates.CODE references it.
        var sql = "SELECT CODE as Code, DESCRIPTION as Description FROM permittypes ORDER BY DESCRIPTION ASC";
        var items = await connection.QueryAsync<SimpleLookupDto>(sql);
        return Ok(items);
    }

    /// <summary>
    /// A description that matches an existing one, ignoring case and outer spaces, returns that
    /// type with isExisting true and inserts nothing.
    /// </summary>
    [HttpPost("permit-types")]
    public async Task<IActionResult> CreatePermitType([FromBody] CreatePermitTypeDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Description))
        {
            return BadRequest(new { message = "Permit description is required." });
        }

        var cleanDesc = dto.Description.Trim();

        using var connection = _dbConnectionFactory.CreateConnection();

        // Check if already exists by description
        var existing = await connection.QueryFirstOrDefaultAsync<SimpleLookupDto>(
            "SELECT CODE as Code, DESCRIPTION as Description FROM permittypes WHERE UPPER(TRIM(DESCRIPTION)) = UPPER(TRIM(@Desc))",
            new { Desc = cleanDesc });

        if (existing != null)
        {
            return Ok(new { success = true, code = existing.Code, description = existing.Description, isExisting = true });
        }

        // Determine next available Code
        int code = dto.Code ?? 0;
        // A positive client-supplied code is used as given; otherwise the next code is
        // MAX(CODE)+1. For example, codes 1, 2 and 5 give 6, and an empty table gives 1 because of
        // COALESCE.
        if (code <= 0)
        {
            var maxCode = await connection.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(CODE), 0) FROM permittypes");
            code = maxCode + 1;
        }

        var insertSql = "INSERT INTO permittypes (CODE, DESCRIPTION) VALUES (@Code, @Description)";
        // The new row is stored with the trimmed description, the same value returned to the
        // caller.
        await connection.ExecuteAsync(insertSql, new { Code = code, Description = cleanDesc });

        return Ok(new { success = true, code = code, description = cleanDesc, isExisting = false });
    }

    /// <summary>
    /// The :int route constraint keeps non-numeric codes from reaching this action; codes of 0 or
    /// below are then rejected with 400.
    /// </summary>
    [HttpPut("permit-types/{code:int}")]
    public async Task<IActionResult> UpdatePermitType(int code, [FromBody] UpdatePermitTypeDto dto)
    {
        if (code <= 0)
        {
            return BadRequest(new { message = "Invalid permit code." });
        }

        if (string.IsNullOrWhiteSpace(dto.Description))
        {
            return BadRequest(new { message = "Permit description is required." });
        }

        using var connection = _dbConnectionFactory.CreateConnection();

        var rows = await connection.ExecuteAsync(
            "UPDATE permittypes SET DESCRIPTION = @Description WHERE CODE = @Code",
            new { Code = code, Description = dto.Description.Trim() });

        // No updated row yields 404. Duplicate descriptions are not checked here, unlike on
        // create.
        if (rows == 0)
        {
            return NotFound(new { message = "Permit type not found." });
        }

        return Ok(new { success = true, code = code, description = dto.Description.Trim() });
    }
}
