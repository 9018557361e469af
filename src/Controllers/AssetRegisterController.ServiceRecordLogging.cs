/*
 * Records one completed or in-progress service for a vehicle or trailer and, when asked, moves
 * that asset's service schedule forward. The endpoint normalises the registration and reduces the
 * job card text to an integer. It then opens a connection and a transaction, inserts a history row
 * and reads back its generated id. If UpdateAssetNextService is set, it reads the asset's distance
 * and time intervals from the truck or trailer table, derives the next due kilometres and date
 * from the service reading and date, and writes the last, next and current readings back. Both
 * writes commit together, or a failure rolls both back and returns status 500.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class AssetRegisterController : ControllerBase
    {

        // Log Vehicle/Trailer Service Record
        [HttpPost("vehicles/{regNo}/service-history")]
        public async Task<IActionResult> LogServiceRecord(string regNo, [FromBody] LogServiceRecordDto dto)
        {
            // A blank or whitespace-only registration is refused with 400 before any database work
            // starts.
            if (string.IsNullOrWhiteSpace(regNo)) return BadRequest(new { message = "Registration number is required." });

            // Trimmed and upper-cased once, so the history row stores one spelling; the asset
            // queries also trim and upper-case the stored side, so a stored ' abc123 ' still
            // matches ABC123.
            var cleanReg = regNo.Trim().ToUpper();

            // Determine if it is a trailer
            var isTrailer = (dto.IsTrailer == true) || string.Equals(dto.AssetType, "TRAILER", StringComparison.OrdinalIgnoreCase);

            // Parse JobCardNo to numeric int for MySQL integer columns
            int numericJobCardNo = 0;
            // An absent or blank job card leaves the value at 0.
            if (!string.IsNullOrWhiteSpace(dto.JobCardNo))
            {
                // A failed TryParse sets numericJobCardNo to 0, so if the digit fallback below
                // also fails, the row is stored with job card 0.
                if (!int.TryParse(dto.JobCardNo.Trim(), out numericJobCardNo))
                {
                    // Mixed text keeps only its digits, in order: 'JC-1042' gives 1042 and '12/34'
                    // gives 1234. A digit run too long for int fails the parse below and leaves 0.
                    var digits = new string(dto.JobCardNo.Where(char.IsDigit).ToArray());
                    if (!string.IsNullOrEmpty(digits) && int.TryParse(digits, out var parsed))
                    {
                        numericJobCardNo = parsed;
                    }
                }
            }

            // The connection is disposed when the method returns, on success or on error.
            using var connection = _dbConnectionFactory.CreateConnection();
            // The factory may hand back a closed connection, and BeginTransaction and the Dapper
            // calls need it open. A failure here happens before the try, so it is not turned into
            // the 500 response below.
            if (connection.State != ConnectionState.Open) await ((System.Data.Common.DbConnection)connection).OpenAsync();

            // Every statement below passes tx, so the history insert and the asset update become
            // visible together at Commit or not at all.
            using var tx = connection.BeginTransaction();
            try
            {
                // A service sent without a date counts as today's, for the history row and the
                // asset update alike.
                dto.DateService ??= DateTime.Today;

                // 1. Insert into vehservicehistory
                const string insertSql = @"
                    INSERT INTO vehservicehistory (
                        REGNO,
                        DATESERVICE,
                        KILOSSERVICE,
                        SERVICETYPE,
                        SERVICEDATE,
                        SERVICEKILOS,
                        JOBCARDNO,
                        INPROGRESS,
                        COMPLETED
                    ) VALUES (
                        @RegNo,
                        @DateService,
                        @KilosService,
                        @ServiceType,
                        @TargetServiceDate,
                        @TargetServiceKilos,
                        @JobCardNo,
                        @InProgress,
                        @Completed
                    );
                    SELECT LAST_INSERT_ID();";

                var autoNo = await connection.ExecuteScalarAsync<int>(insertSql, new 
                { 
                    RegNo = cleanReg,
                    DateService = dto.DateService ?? DateTime.Today,
                    KilosService = dto.KilosService ?? 0,
                    ServiceType = dto.ServiceTypeCode ?? 1, // fallback to 1 if unspecified
                    TargetServiceDate = dto.TargetServiceDate,
                    TargetServiceKilos = dto.TargetServiceKilos,
                    JobCardNo = numericJobCardNo,
                    InProgress = dto.InProgress ?? "N",
                    Completed = dto.Completed ?? "Y"
                }, tx);

                // 2. Update Asset Next Service Dates & Kilos if requested
                if (dto.UpdateAssetNextService)
                {
                    // Trucks live in truckinfo, keyed by REGISTRATIONO, and trailers in
                    // trailerainfo, keyed by REGISTRATIONNO. The two branches are otherwise the
                    // same, so a change to one needs the same change in the other.
                    if (!isTrailer)
                    {
                        const string sqlAsset = @"SELECT SERVICEINTERVAL, SERVICEINTERVALTIME, SERVICEINTERVALPERIOD, CURRENTKILOS FROM truckinfo WHERE UPPER(TRIM(REGISTRATIONO)) = UPPER(TRIM(@RegNo))";
                        var assetRow = await connection.QueryFirstOrDefaultAsync<dynamic>(sqlAsset, new { RegNo = cleanReg }, tx);
                        
                        // With no matching asset, the update is skipped without error and the
                        // history row still commits.
                        if (assetRow != null)
                        {
                            // A null interval or interval time becomes 0, which switches off the
                            // matching next-service calculation; a null period falls back to
                            // months.
                            int interval = assetRow.SERVICEINTERVAL != null ? (int)assetRow.SERVICEINTERVAL : 0;
                            int timeVal = assetRow.SERVICEINTERVALTIME != null ? (int)assetRow.SERVICEINTERVALTIME : 0;
                            string period = assetRow.SERVICEINTERVALPERIOD != null ? (string)assetRow.SERVICEINTERVALPERIOD : "Month";
                            
                            int? nextKm = null;
                            // Example: a service at 120000 km with an interval of 15000 gives
                            // 135000. A missing or zero reading leaves nextKm null, and the
                            // COALESCE in the update then keeps the stored next distance.
                            if (dto.KilosService.HasValue && dto.KilosService.Value > 0 && interval > 0)
                            {
                                nextKm = dto.KilosService.Value + interval;
                            }
                            
                            DateTime? nextDate = null;
                            // Any period other than "Year", "Y" or 1 (a year, as UpdateServiceInfo stores it), including a null period, is
                            // treated as months: a service on 2024-01-31 with an interval of 6
                            // gives 2024-07-31. AddMonths clamps to month end, so 1 month from 31
                            // January is 28 or 29 February.
                            if (dto.DateService.HasValue && timeVal > 0)
                            {
                                if (period.Equals("Year", StringComparison.OrdinalIgnoreCase) || period.Equals("Y", StringComparison.OrdinalIgnoreCase) || period == "1")
                                {
                                    // AddYears keeps the day and month, except that 29 February
                                    // moves to 28 February when the target year is not a leap
                                    // year.
                                    nextDate = dto.DateService.Value.AddYears(timeVal);
                                }
                                else
                                {
                                    nextDate = dto.DateService.Value.AddMonths(timeVal);
                                }
                            }
                            
                            // CURRENTKILOS only moves up: a stored 130000 with a service at 125000
                            // stays 130000, while a service at 140000 raises it to 140000. A null
                            // stored value counts as 0.
                            int currentKilos = assetRow.CURRENTKILOS != null ? (int)assetRow.CURRENTKILOS : 0;
                            if (dto.KilosService.HasValue && dto.KilosService.Value > currentKilos)
                            {
                                currentKilos = dto.KilosService.Value;
                            }

                            // LASTSERVICEDATE is always written; like the next distance,
                            // LASTSERVICEKM keeps the stored value when the request has no reading.
                            const string updateAssetSql = @"
                                UPDATE truckinfo SET
                                    LASTSERVICEKM = COALESCE(@LastKm, LASTSERVICEKM),
                                    LASTSERVICEDATE = @LastDate,
                                    NEXTSERVICEKM = COALESCE(@NextKm, NEXTSERVICEKM),
                                    NEXTSERVICEDATE = COALESCE(@NextDate, NEXTSERVICEDATE),
                                    CURRENTKILOS = @CurrentKilos
                                WHERE UPPER(TRIM(REGISTRATIONO)) = UPPER(TRIM(@RegNo))";
                            // The WHERE compares normalised registrations, so every row that
                            // matches is updated, not just one.
                            await connection.ExecuteAsync(updateAssetSql, new { 
                                LastKm = dto.KilosService,
                                LastDate = dto.DateService,
                                NextKm = nextKm,
                                NextDate = nextDate,
                                CurrentKilos = currentKilos,
                                RegNo = cleanReg
                            }, tx);
                        }
                    }
                    else
                    {
                        // Same lookup as the truck branch, against the trailer table and its own
                        // registration column name.
                        const string sqlAsset = @"SELECT SERVICEINTERVAL, SERVICEINTERVALTIME, SERVICEINTERVALPERIOD, CURRENTKILOS FROM trailerainfo WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@RegNo))";
                        var assetRow = await connection.QueryFirstOrDefaultAsync<dynamic>(sqlAsset, new { RegNo = cleanReg }, tx);
                        
                        if (assetRow != null)
                        {
                            int interval = assetRow.SERVICEINTERVAL != null ? (int)assetRow.SERVICEINTERVAL : 0;
                            int timeVal = assetRow.SERVICEINTERVALTIME != null ? (int)assetRow.SERVICEINTERVALTIME : 0;
                            string period = assetRow.SERVICEINTERVALPERIOD != null ? (string)assetRow.SERVICEINTERVALPERIOD : "Month";
                            
                            int? nextKm = null;
                            if (dto.KilosService.HasValue && dto.KilosService.Value > 0 && interval > 0)
                            {
                                nextKm = dto.KilosService.Value + interval;
                            }
                            
                            DateTime? nextDate = null;
                            if (dto.DateService.HasValue && timeVal > 0)
                            {
                                // Periods other than "Year", "Y" or 1 (as UpdateServiceInfo stores a year) count as months, with month-end
                                // clamping from AddMonths.
                                if (period.Equals("Year", StringComparison.OrdinalIgnoreCase) || period.Equals("Y", StringComparison.OrdinalIgnoreCase) || period == "1")
                                {
                                    nextDate = dto.DateService.Value.AddYears(timeVal);
                                }
                                else
                                {
                                    nextDate = dto.DateService.Value.AddMonths(timeVal);
                                }
                            }
                            
                            // Same rule as the truck branch: the trailer's current reading is
                            // never lowered by an older service reading.
                            int currentKilos = assetRow.CURRENTKILOS != null ? (int)assetRow.CURRENTKILOS : 0;
                            if (dto.KilosService.HasValue && dto.KilosService.Value > currentKilos)
                            {
                                currentKilos = dto.KilosService.Value;
                            }

                            const string updateAssetSql = @"
                                UPDATE trailerainfo SET
                                    LASTSERVICEKM = COALESCE(@LastKm, LASTSERVICEKM),
                                    LASTSERVICEDATE = @LastDate,
                                    NEXTSERVICEKM = COALESCE(@NextKm, NEXTSERVICEKM),
                                    NEXTSERVICEDATE = COALESCE(@NextDate, NEXTSERVICEDATE),
                                    CURRENTKILOS = @CurrentKilos
                                WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@RegNo))";
                            await connection.ExecuteAsync(updateAssetSql, new { 
                                LastKm = dto.KilosService,
                                LastDate = dto.DateService,
                                NextKm = nextKm,
                                NextDate = nextDate,
                                CurrentKilos = currentKilos,
                                RegNo = cleanReg
                            }, tx);
                        }
                    }
                }

                // Commit comes only after the optional asset update, so a failed update also
                // discards the history row through the catch below.
                tx.Commit();
                return Ok(new { success = true, id = autoNo, regNo = cleanReg, message = "Service record successfully logged." });
            }
            catch (Exception ex)
            {
                // Rolls back the insert and any asset update; the exception message is passed to
                // the caller inside the 500 response body.
                tx.Rollback();
                return StatusCode(500, new { message = $"Failed to log service record: {ex.Message}" });
            }
        }
    }
}
