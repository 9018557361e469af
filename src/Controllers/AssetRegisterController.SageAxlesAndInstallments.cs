/*
 * Reads and writes vehicle-related records through Dapper: it deletes service history entries,
 * writes Sage account codes to a truck or trailer record, and handles create, read, update and
 * delete for axle configurations and loan installments. Each action opens its own connection from
 * _dbConnectionFactory and trims and upper-cases the registration taken from the route. Blank
 * registrations and ids of zero or less get a 400. The installment actions first call
 * EnsureTruckInfoInstallmentsSchema, which creates or extends the installments table until the
 * shared _installmentsSchemaEnsured flag is set, guarded by _installmentsSchemaLock. Sage updates
 * try the truck table first and fall back to the trailer table when no truck row is affected.
 */
using System.Data;
using System.Text.Json;
using System.Net.Http.Headers;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class AssetRegisterController : ControllerBase
{
    // ==========================================
    // VEHICLE SERVICE HISTORY CRUD ENDPOINTS
    // ==========================================

    /// <summary>
    /// Deletes a specific service history entry by AutoNo.
    /// </summary>
    [HttpDelete("vehicles/service-history/{autoNo}")]
    public async Task<IActionResult> DeleteServiceRecord(int autoNo)
    {
        // Zero or negative ids are rejected up front, so no connection is opened for them.
        if (autoNo <= 0)
        {
            return BadRequest(new { error = "Valid AutoNo is required." });
        }

        using var connection = _dbConnectionFactory.CreateConnection();
        // The delete matches the key exactly and returns how many rows it removed. That count
        // alone decides between the 404 below and success, without a separate existence query.
        int rowsAffected = await connection.ExecuteAsync("DELETE FROM vehservicehistory WHERE AUTONO = @AutoNo", new { AutoNo = autoNo });
        
        if (rowsAffected == 0)
        {
            return NotFound(new { error = "Service history record not found." });
        }

        return Ok(new
        {
            success = true,
            deletedAutoNo = autoNo
        });
    }

    // ==========================================
    // FINANCE & SAGE PROFILE UPDATE ENDPOINT
    // ==========================================

    [HttpPut("vehicles/{regNo}/sage-info")]
    public async Task<IActionResult> UpdateSageInfo(string regNo, [FromBody] VehicleSageInfoDto dto)
    {
        // Only the route value is checked here. Every body field is optional and trimmed, and a
        // null field stays null, so its column is written as NULL.
        if (string.IsNullOrWhiteSpace(regNo))
        {
            return BadRequest(new { error = "Registration number is required." });
        }

        using var connection = _dbConnectionFactory.CreateConnection();
        
        // The registration is normalised once and reused. The WHERE clauses also apply
        // UPPER(TRIM()) to the stored column, so a route value of ' abc 123 ' still matches a
        // stored 'Abc 123'.
        string cleanReg = regNo.Trim().ToUpper();

        // Check if it's a trailer asset
        if (string.Equals(dto.AssetType, "TRAILER", StringComparison.OrdinalIgnoreCase) || dto.IsTrailer == true)
        {
            // 1. Update trailerainfo table
            string trailerUpdateQuery = @"
                UPDATE trailerainfo SET
                    projectcode = @SageCode,
                    SAGECODE = @SageCode,
                    SAGESALESACC = @SageSalesAcc,
                    SAGEDIESELACC = @SageDieselAcc,
                    SAGEMAINTACC = @SageMaintAcc,
                    SAGETYRESACC = @SageTyresAcc,
                    SAGETOLLSACC = @SageTollsAcc,
                    SAGEWASHBACC = @SageWashbAcc,
                    SAGETRUCKSACC = @SageTrucksAcc,
                    SAGEMISCACC = @SageMiscAcc,
                    assetglaccount = @AssetGlAccount,
                    hpglaccount = @HpGlAccount
                WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@RegNo))";

            // Trailer rows receive SageCode in both projectcode and SAGECODE. They have no columns
            // for the analysis categories, the expense accounts or the second account set, so
            // those body fields are ignored here. The affected-row count is not read, so the
            // request reports success whether or not a trailer matched.
            await connection.ExecuteAsync(trailerUpdateQuery, new
            {
                SageCode = dto.SageCode?.Trim(),
                SageSalesAcc = dto.SageSalesAcc?.Trim(),
                SageDieselAcc = dto.SageDieselAcc?.Trim(),
                SageMaintAcc = dto.SageMaintAcc?.Trim(),
                SageTyresAcc = dto.SageTyresAcc?.Trim(),
                SageTollsAcc = dto.SageTollsAcc?.Trim(),
                SageWashbAcc = dto.SageWashbAcc?.Trim(),
                SageTrucksAcc = dto.SageTrucksAcc?.Trim(),
                SageMiscAcc = dto.SageMiscAcc?.Trim(),
                AssetGlAccount = dto.AssetGlAccount?.Trim(),
                HpGlAccount = dto.HpGlAccount?.Trim(),
                RegNo = cleanReg
            });
        }
        else
        {
            // 1. Update truckinfo table
            string truckUpdateQuery = @"
                UPDATE truckinfo SET
                    SAGECODE = @SageCode,
                    soanalysiscat1 = @SoAnalysisCat1,
                    soanalysiscat2 = @SoAnalysisCat2,
                    soanalysiscat3 = @SoAnalysisCat3,
                    SAGESALESACC = @SageSalesAcc,
                    sageexploads = @SageExpLoads,
                    SAGEDIESELACC = @SageDieselAcc,
                    SAGEMAINTACC = @SageMaintAcc,
                    SAGETYRESACC = @SageTyresAcc,
                    SAGETOLLSACC = @SageTollsAcc,
                    SAGEWASHBACC = @SageWashbAcc,
                    SAGETRUCKSACC = @SageTrucksAcc,
                    SAGEMISCACC = @SageMiscAcc,
                    sageexpacc = @SageExpAcc,
                    SAGECODE2 = @SageCode2,
                    SAGESALESACC2 = @SageSalesAcc2,
                    SAGEDIESELACC2 = @SageDieselAcc2,
                    SAGEMAINTACC2 = @SageMaintAcc2,
                    SAGETYRESACC2 = @SageTyresAcc2,
                    SAGETOLLSACC2 = @SageTollsAcc2,
                    SAGEWASHBACC2 = @SageWashbAcc2,
                    SAGETRUCKSACC2 = @SageTrucksAcc2,
                    SAGEMISCACC2 = @SageMiscAcc2,
                    assetglaccount = @AssetGlAccount,
                    hpglaccount = @HpGlAccount
                WHERE UPPER(TRIM(REGISTRATIONO)) = UPPER(TRIM(@RegNo))";

            // Analysis categories arrive as strings but are written as integers. Trimmed text that
            // parses, such as ' 12 ', becomes 12, while null, empty or non-numeric text such as
            // 'A1' becomes null and clears the column.
            int? cat1 = int.TryParse(dto.SoAnalysisCat1?.Trim(), out int v1) ? v1 : null;
            int? cat2 = int.TryParse(dto.SoAnalysisCat2?.Trim(), out int v2) ? v2 : null;
            int? cat3 = int.TryParse(dto.SoAnalysisCat3?.Trim(), out int v3) ? v3 : null;

            // The returned row count decides whether the registration is retried as a trailer, so
            // this truck update has to run before the fallback below.
            int rows = await connection.ExecuteAsync(truckUpdateQuery, new
            {
                SageCode = dto.SageCode?.Trim(),
                SoAnalysisCat1 = cat1,
                SoAnalysisCat2 = cat2,
                SoAnalysisCat3 = cat3,
                SageSalesAcc = dto.SageSalesAcc?.Trim(),
                SageExpLoads = dto.SageExpLoads?.Trim(),
                SageDieselAcc = dto.SageDieselAcc?.Trim(),
                SageMaintAcc = dto.SageMaintAcc?.Trim(),
                SageTyresAcc = dto.SageTyresAcc?.Trim(),
                SageTollsAcc = dto.SageTollsAcc?.Trim(),
                SageWashbAcc = dto.SageWashbAcc?.Trim(),
                SageTrucksAcc = dto.SageTrucksAcc?.Trim(),
                SageMiscAcc = dto.SageMiscAcc?.Trim(),
                SageExpAcc = dto.SageExpAcc?.Trim(),
                SageCode2 = dto.SageCode2?.Trim(),
                SageSalesAcc2 = dto.SageSalesAcc2?.Trim(),
                SageDieselAcc2 = dto.SageDieselAcc2?.Trim(),
                SageMaintAcc2 = dto.SageMaintAcc2?.Trim(),
                SageTyresAcc2 = dto.SageTyresAcc2?.Trim(),
                SageTollsAcc2 = dto.SageTollsAcc2?.Trim(),
                SageWashbAcc2 = dto.SageWashbAcc2?.Trim(),
                SageTrucksAcc2 = dto.SageTrucksAcc2?.Trim(),
                SageMiscAcc2 = dto.SageMiscAcc2?.Trim(),
                AssetGlAccount = dto.AssetGlAccount?.Trim(),
                HpGlAccount = dto.HpGlAccount?.Trim(),
                RegNo = cleanReg
            });

            // With this fallback, a request that did not mark the asset as a trailer can still
            // update a trailer record. It writes only the columns trailers share with trucks, and
            // the truck-only fields of the body are dropped.
            if (rows == 0)
            {
                // No truck row matched: apply the same values to a trailer row instead
                string trailerUpdateQueryFallback = @"
                    UPDATE trailerainfo SET
                        projectcode = @SageCode,
                        SAGECODE = @SageCode,
                        SAGESALESACC = @SageSalesAcc,
                        SAGEDIESELACC = @SageDieselAcc,
                        SAGEMAINTACC = @SageMaintAcc,
                        SAGETYRESACC = @SageTyresAcc,
                        SAGETOLLSACC = @SageTollsAcc,
                        SAGEWASHBACC = @SageWashbAcc,
                        SAGETRUCKSACC = @SageTrucksAcc,
                        SAGEMISCACC = @SageMiscAcc,
                        assetglaccount = @AssetGlAccount,
                        hpglaccount = @HpGlAccount
                    WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@RegNo))";

                // As in the explicit trailer branch, this row count is not inspected, so a
                // registration that matches neither table still reaches the success response.
                await connection.ExecuteAsync(trailerUpdateQueryFallback, new
                {
                    SageCode = dto.SageCode?.Trim(),
                    SageSalesAcc = dto.SageSalesAcc?.Trim(),
                    SageDieselAcc = dto.SageDieselAcc?.Trim(),
                    SageMaintAcc = dto.SageMaintAcc?.Trim(),
                    SageTyresAcc = dto.SageTyresAcc?.Trim(),
                    SageTollsAcc = dto.SageTollsAcc?.Trim(),
                    SageWashbAcc = dto.SageWashbAcc?.Trim(),
                    SageTrucksAcc = dto.SageTrucksAcc?.Trim(),
                    SageMiscAcc = dto.SageMiscAcc?.Trim(),
                    AssetGlAccount = dto.AssetGlAccount?.Trim(),
                    HpGlAccount = dto.HpGlAccount?.Trim(),
                    RegNo = cleanReg
                });
            }
        }

        // The normalised registration is returned, which is the form used in every WHERE clause
        // above.
        return Ok(new
        {
            success = true,
            regNo = cleanReg,
            message = "Sage information successfully updated."
        });
    }

    // ==========================================
    // VEHICLE AXLE CONFIGURATIONS ENDPOINTS
    // ==========================================

    /// <summary>
    /// Lists all Axle Configurations for a registration number.
    /// </summary>
    [HttpGet("vehicles/{regNo}/axle-configs")]
    public async Task<IActionResult> GetVehicleAxleConfigs(string regNo)
    {
        // Blank or whitespace-only registrations return 400 before any database work.
        if (string.IsNullOrWhiteSpace(regNo))
        {
            return BadRequest(new { error = "Registration number is required." });
        }

        // The parameter is upper-cased here because the query compares it directly against
        // UPPER(TRIM(RegNo)) without normalising it again.
        string cleanReg = regNo.Trim().ToUpper();

        using var connection = _dbConnectionFactory.CreateConnection();
        // Null descriptions come back as empty strings and a null AxleNo as 1, the same default
        // the create and update actions write. Rows are sorted by axle number, with AutoNo
        // breaking ties so the order stays stable.
        string sql = @"
                SELECT 
                    AutoNo,
                    RegNo,
                    GrossAxleMass,
                    MaxMass,
                    COALESCE(Description, '') AS Description,
                    COALESCE(AxleNo, 1) AS AxleNo,
                    CreatedAt,
                    UpdatedAt
                FROM vehicle_axle_configs
                WHERE UPPER(TRIM(RegNo)) = @RegNo
                ORDER BY AxleNo ASC, AutoNo ASC";

        // Rows map to dynamic objects, so the JSON property names follow the column names in the
        // SELECT.
        var axles = await connection.QueryAsync<dynamic>(sql, new { RegNo = cleanReg });
        return Ok(axles.ToList());
    }

    /// <summary>
    /// Creates a new Axle Configuration.
    /// </summary>
    [HttpPost("vehicles/{regNo}/axle-configs")]
    public async Task<IActionResult> CreateVehicleAxleConfig(string regNo, [FromBody] VehicleAxleConfigDto dto)
    {
        if (string.IsNullOrWhiteSpace(regNo))
        {
            return BadRequest(new { error = "Registration number is required." });
        }

        string cleanReg = regNo.Trim().ToUpper();

        using var connection = _dbConnectionFactory.CreateConnection();
        // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same connection, so the
        // id read back is the one generated by this insert.
        string sql = @"
                INSERT INTO vehicle_axle_configs (RegNo, GrossAxleMass, MaxMass, Description, AxleNo)
                VALUES (@RegNo, @GrossAxleMass, @MaxMass, @Description, @AxleNo);
                SELECT LAST_INSERT_ID();";

        // Missing masses are stored as 0 and a missing description as an empty string. Any AxleNo
        // of 0 or below, such as 0 or -2, is stored as 1. ExecuteScalarAsync reads the single
        // value produced by the trailing SELECT.
        int newId = await connection.ExecuteScalarAsync<int>(sql, new
        {
            RegNo = cleanReg,
            GrossAxleMass = dto.GrossAxleMass ?? 0m,
            MaxMass = dto.MaxMass ?? 0m,
            Description = (dto.Description ?? "").Trim(),
            AxleNo = dto.AxleNo > 0 ? dto.AxleNo : 1
        });

        // The new AutoNo is returned, and it is the key the update and delete routes below take.
        return Ok(new
        {
            success = true,
            autoNo = newId,
            message = "Axle configuration added successfully."
        });
    }

    /// <summary>
    /// Updates an existing Axle Configuration.
    /// </summary>
    [HttpPut("vehicles/axle-configs/{autoNo}")]
    public async Task<IActionResult> UpdateVehicleAxleConfig(int autoNo, [FromBody] VehicleAxleConfigDto dto)
    {
        // Non-positive ids are rejected without touching the database.
        if (autoNo <= 0)
        {
            return BadRequest(new { error = "Invalid axle configuration ID." });
        }

        using var connection = _dbConnectionFactory.CreateConnection();
        // Every editable column is overwritten, so fields left out of the body are reset to their
        // defaults rather than kept. RegNo is not in the SET, so this action cannot move an axle
        // to another registration.
        string sql = @"
                UPDATE vehicle_axle_configs 
                SET GrossAxleMass = @GrossAxleMass,
                    MaxMass = @MaxMass,
                    Description = @Description,
                    AxleNo = @AxleNo,
                    UpdatedAt = CURRENT_TIMESTAMP
                WHERE AutoNo = @AutoNo";

        // Defaults mirror the create action: null masses become 0, a null description becomes
        // empty, and an AxleNo below 1 becomes 1.
        int rowsAffected = await connection.ExecuteAsync(sql, new
        {
            AutoNo = autoNo,
            GrossAxleMass = dto.GrossAxleMass ?? 0m,
            MaxMass = dto.MaxMass ?? 0m,
            Description = (dto.Description ?? "").Trim(),
            AxleNo = dto.AxleNo > 0 ? dto.AxleNo : 1
        });

        // A zero count is reported as 404.
        if (rowsAffected == 0)
        {
            return NotFound(new { error = "Axle configuration record not found." });
        }

        return Ok(new
        {
            success = true,
            message = "Axle configuration updated successfully."
        });
    }

    /// <summary>
    /// Deletes an existing Axle Configuration.
    /// </summary>
    [HttpDelete("vehicles/axle-configs/{autoNo}")]
    public async Task<IActionResult> DeleteVehicleAxleConfig(int autoNo)
    {
        if (autoNo <= 0)
        {
            return BadRequest(new { error = "Invalid axle configuration ID." });
        }

        using var connection = _dbConnectionFactory.CreateConnection();
        // The row count from the delete alone decides between 404 and success.
        int rowsAffected = await connection.ExecuteAsync("DELETE FROM vehicle_axle_configs WHERE AutoNo = @AutoNo", new { AutoNo = autoNo });

        if (rowsAffected == 0)
        {
            return NotFound(new { error = "Axle configuration record not found." });
        }

        return Ok(new
        {
            success = true,
            message = "Axle configuration deleted successfully."
        });
    }

    // ==========================================
    // VEHICLE INSTALLMENTS (LOAN REPAYMENTS) ENDPOINTS
    // ==========================================

    private async Task EnsureTruckInfoInstallmentsSchema(IDbConnection connection)
    {
        // Fast path: once an earlier call has completed every step, later calls skip the lock and
        // all schema queries.
        if (_installmentsSchemaEnsured)
        {
            return;
        }

        // Only one caller at a time runs the checks below. The flag is read again after the lock
        // is taken, because another caller may have finished the work while this one waited.
        await _installmentsSchemaLock.WaitAsync();
        try
        {
            if (_installmentsSchemaEnsured)
            {
                return;
            }

            // Create table only if it doesn't exist (never drops existing/populated tables!)
            await connection.ExecuteAsync(@"
                    CREATE TABLE IF NOT EXISTS `truckinfoinstallments` (
                        `AUTONO` INT AUTO_INCREMENT PRIMARY KEY,
                        `RegNo` VARCHAR(50) NOT NULL,
                        `InstallmentDate` DATE NOT NULL,
                        `Installmentamount` DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                        `finperiodclosed` VARCHAR(10) NULL DEFAULT 'N',
                        `finjournaldone` VARCHAR(10) NULL DEFAULT 'N',
                        `finjournalno` VARCHAR(50) NULL DEFAULT '',
                        `interestrate` DECIMAL(8,2) NULL DEFAULT 0.00,
                        `capitalamount` DECIMAL(18,2) NULL DEFAULT 0.00,
                        `interestamount` DECIMAL(18,2) NULL DEFAULT 0.00,
                        `remarks` VARCHAR(255) NULL DEFAULT '',
                        `CreatedAt` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                        `UpdatedAt` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
                        INDEX `idx_trkinst_reg` (`RegNo`),
                        INDEX `idx_trkinst_date` (`InstallmentDate`)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;", null);

            // Dynamically verify columns and add any missing columns without loosing any data
            var columns = await connection.QueryAsync<string>(@"
                    SELECT COLUMN_NAME 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() 
                    AND TABLE_NAME = 'truckinfoinstallments'");
            // INFORMATION_SCHEMA may report names in any case, so they are lowered here to match
            // the lowercase names used in every lookup below.
            var cols = columns.Select(c => c.ToLowerInvariant()).ToHashSet();

            // Each missing column is added on its own, and a failed ALTER is swallowed so the
            // remaining columns are still attempted. This brings a table created earlier with
            // fewer columns up to the shape the queries in this file use. Existing rows take each
            // added column's default.
            if (!cols.Contains("finperiodclosed"))
            {
                try { await connection.ExecuteAsync("ALTER TABLE `truckinfoinstallments` ADD COLUMN `finperiodclosed` VARCHAR(10) NULL DEFAULT 'N';"); } catch { }
            }
            if (!cols.Contains("finjournaldone"))
            {
                try { await connection.ExecuteAsync("ALTER TABLE `truckinfoinstallments` ADD COLUMN `finjournaldone` VARCHAR(10) NULL DEFAULT 'N';"); } catch { }
            }
            if (!cols.Contains("finjournalno"))
            {
                try { await connection.ExecuteAsync("ALTER TABLE `truckinfoinstallments` ADD COLUMN `finjournalno` VARCHAR(50) NULL DEFAULT '';"); } catch { }
            }
            if (!cols.Contains("interestrate"))
            {
                try { await connection.ExecuteAsync("ALTER TABLE `truckinfoinstallments` ADD COLUMN `interestrate` DECIMAL(8,2) NULL DEFAULT 0.00;"); } catch { }
            }
            if (!cols.Contains("capitalamount"))
            {
                try { await connection.ExecuteAsync("ALTER TABLE `truckinfoinstallments` ADD COLUMN `capitalamount` DECIMAL(18,2) NULL DEFAULT 0.00;"); } catch { }
            }
            if (!cols.Contains("interestamount"))
            {
                try { await connection.ExecuteAsync("ALTER TABLE `truckinfoinstallments` ADD COLUMN `interestamount` DECIMAL(18,2) NULL DEFAULT 0.00;"); } catch { }
            }
            if (!cols.Contains("remarks"))
            {
                try { await connection.ExecuteAsync("ALTER TABLE `truckinfoinstallments` ADD COLUMN `remarks` VARCHAR(255) NULL DEFAULT '';"); } catch { }
            }
            // CreatedAt and UpdatedAt are looked up in lowercase like the rest, while the ALTER
            // keeps their mixed-case names.
            if (!cols.Contains("createdat"))
            {
                try { await connection.ExecuteAsync("ALTER TABLE `truckinfoinstallments` ADD COLUMN `CreatedAt` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP;"); } catch { }
            }
            if (!cols.Contains("updatedat"))
            {
                try { await connection.ExecuteAsync("ALTER TABLE `truckinfoinstallments` ADD COLUMN `UpdatedAt` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP;"); } catch { }
            }

            // The flag is set only after every step ran without an unhandled exception. If CREATE
            // TABLE or the column query throws, the flag stays false and the next call repeats the
            // whole check.
            _installmentsSchemaEnsured = true;
        }
        catch (Exception ex)
        {
            // Errors are written to the console and not rethrown, so the calling action goes on to
            // run its own query.
            Console.WriteLine("[EnsureTruckInfoInstallmentsSchema] Note: " + ex.Message);
        }
        finally
        {
            // Release runs on every path, including the early return inside the try, so a waiting
            // caller is not left blocked.
            _installmentsSchemaLock.Release();
        }
    }

    /// <summary>
    /// Lists all loan repayment installments for a registration number from truckinfoinstallments.
    /// </summary>
    [HttpGet("vehicles/{regNo}/installments")]
    public async Task<IActionResult> GetVehicleInstallments(string regNo)
    {
        if (string.IsNullOrWhiteSpace(regNo))
        {
            return BadRequest(new { error = "Registration number is required." });
        }

        string cleanReg = regNo.Trim().ToUpper();

        using var connection = _dbConnectionFactory.CreateConnection();
        // The schema check runs before the SELECT so that the table and every selected column are
        // in place, even on a database where the table did not yet exist.
        await EnsureTruckInfoInstallmentsSchema(connection);

        // COALESCE returns 'N' flags, empty strings and zero amounts in place of NULLs, and the
        // aliases set the JSON property casing. Installments come back oldest first, with AUTONO
        // ordering entries on the same date.
        string sql = @"
                SELECT 
                    AUTONO as AutoNo,
                    RegNo,
                    InstallmentDate,
                    Installmentamount as InstallmentAmount,
                    COALESCE(finperiodclosed, 'N') as FinPeriodClosed,
                    COALESCE(finjournaldone, 'N') as FinJournalDone,
                    COALESCE(finjournalno, '') as FinJournalNo,
                    COALESCE(interestrate, 0) as InterestRate,
                    COALESCE(capitalamount, 0) as CapitalAmount,
                    COALESCE(interestamount, 0) as InterestAmount,
                    COALESCE(remarks, '') as Remarks
                FROM truckinfoinstallments
                WHERE UPPER(TRIM(RegNo)) = @RegNo
                ORDER BY InstallmentDate ASC, AUTONO ASC";

        var installments = await connection.QueryAsync<dynamic>(sql, new { RegNo = cleanReg });
        return Ok(installments.ToList());
    }

    /// <summary>
    /// Creates a new loan repayment installment in truckinfoinstallments.
    /// </summary>
    [HttpPost("vehicles/{regNo}/installments")]
    public async Task<IActionResult> CreateVehicleInstallment(string regNo, [FromBody] VehicleInstallmentSaveDto dto)
    {
        if (string.IsNullOrWhiteSpace(regNo))
        {
            return BadRequest(new { error = "Registration number is required." });
        }

        string cleanReg = regNo.Trim().ToUpper();

        using var connection = _dbConnectionFactory.CreateConnection();
        // The check is needed here too, because the insert names columns that the schema check may
        // have to add.
        await EnsureTruckInfoInstallmentsSchema(connection);

        // interestrate, capitalamount and interestamount are not inserted, so new rows take their
        // 0.00 defaults. CreatedAt and UpdatedAt are filled by the table's own defaults.
        string sql = @"
                INSERT INTO truckinfoinstallments 
                    (RegNo, InstallmentDate, Installmentamount, finperiodclosed, finjournaldone, finjournalno, remarks)
                VALUES 
                    (@RegNo, @InstallmentDate, @InstallmentAmount, @FinPeriodClosed, @FinJournalDone, @FinJournalNo, @Remarks);
                SELECT LAST_INSERT_ID();";

        // The flags default to 'N' and are trimmed and upper-cased, so ' y ' is stored as 'Y'. A
        // missing date becomes today's date by the server's clock, and a missing amount becomes 0.
        int newId = await connection.ExecuteScalarAsync<int>(sql, new
        {
            RegNo = cleanReg,
            InstallmentDate = dto.InstallmentDate ?? DateTime.Today,
            InstallmentAmount = dto.InstallmentAmount ?? 0m,
            FinPeriodClosed = (dto.FinPeriodClosed ?? "N").Trim().ToUpper(),
            FinJournalDone = (dto.FinJournalDone ?? "N").Trim().ToUpper(),
            FinJournalNo = (dto.FinJournalNo ?? "").Trim(),
            Remarks = (dto.Remarks ?? "").Trim()
        });

        return Ok(new
        {
            success = true,
            autoNo = newId,
            message = "Installment record added successfully."
        });
    }

    /// <summary>
    /// Updates an existing loan repayment installment in truckinfoinstallments.
    /// </summary>
    [HttpPut("vehicles/installments/{autoNo}")]
    public async Task<IActionResult> UpdateVehicleInstallment(int autoNo, [FromBody] VehicleInstallmentSaveDto dto)
    {
        if (autoNo <= 0)
        {
            return BadRequest(new { error = "Invalid installment ID." });
        }

        using var connection = _dbConnectionFactory.CreateConnection();
        await EnsureTruckInfoInstallmentsSchema(connection);

        // The interest and capital columns are left out of the SET, so an update keeps the values
        // they already hold. Every other editable field is overwritten, and fields left out of the
        // body fall back to the same defaults as in create.
        string sql = @"
                UPDATE truckinfoinstallments
                SET InstallmentDate = @InstallmentDate,
                    Installmentamount = @InstallmentAmount,
                    finperiodclosed = @FinPeriodClosed,
                    finjournaldone = @FinJournalDone,
                    finjournalno = @FinJournalNo,
                    remarks = @Remarks,
                    UpdatedAt = CURRENT_TIMESTAMP
                WHERE AUTONO = @AutoNo";

        int rowsAffected = await connection.ExecuteAsync(sql, new
        {
            AutoNo = autoNo,
            InstallmentDate = dto.InstallmentDate ?? DateTime.Today,
            InstallmentAmount = dto.InstallmentAmount ?? 0m,
            FinPeriodClosed = (dto.FinPeriodClosed ?? "N").Trim().ToUpper(),
            FinJournalDone = (dto.FinJournalDone ?? "N").Trim().ToUpper(),
            FinJournalNo = (dto.FinJournalNo ?? "").Trim(),
            Remarks = (dto.Remarks ?? "").Trim()
        });

        // A zero count is reported as 404.
        if (rowsAffected == 0)
        {
            return NotFound(new { error = "Installment record not found." });
        }

        return Ok(new
        {
            success = true,
            message = "Installment record updated successfully."
        });
    }
}
