/*
 * Two POST endpoints save asset register edits for one registration number, which each trims and
 * upper-cases before comparing it with trimmed, upper-cased registration columns. SaveCompartments
 * replaces a trailer's compartment rows inside one transaction: it writes the count onto the
 * trailerainfo row, deletes the existing traileracomp rows and inserts the posted list.
 * UpdateServiceInfo writes the same service fields to truckinfo or trailerainfo. It tries the
 * table the request's asset type points to first and falls back to the other when no row matched.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Controller for Trailer Compartments and Vehicle Service updates.
    /// </summary>
    public partial class AssetRegisterController : ControllerBase
    {
        [HttpPost("SaveCompartments/{regNo}")]
        public async Task<IActionResult> SaveCompartments(string regNo, [FromBody] TrailerCompartmentsSaveDto? dto)
        {
            if (string.IsNullOrWhiteSpace(regNo))
                return BadRequest(new { message = "Registration number is required." });

            // The key is normalised once so every statement below compares against the same form,
            // e.g. " abc123 " becomes "ABC123".
            var searchReg = regNo.Trim().ToUpper();
            
            using var conn = _dbConnectionFactory.CreateConnection(); 

            // The connection is opened before BeginTransaction because a transaction needs an open
            // connection. Every ExecuteAsync below passes the transaction, so all of them commit
            // or roll back together.
            conn.Open();
            using var transaction = conn.BeginTransaction();

            try
            {
                // An explicit CompartmentQty wins over the list length, and 0 is used when neither
                // is given. With qty 4 and three posted rows, COMPQTY is stored as 4 but only
                // three rows are inserted.
                var compartmentQty = dto.CompartmentQty ?? (dto.Compartments?.Count ?? 0);

                // 1. Update trailerainfo (CompQty)
                var updateMasterSql = "UPDATE trailerainfo SET COMPQTY = @CompQty WHERE UPPER(TRIM(REGISTRATIONNO)) = @RegNo";

                await conn.ExecuteAsync(updateMasterSql, 
                    new { CompQty = compartmentQty, RegNo = searchReg }, 
                    transaction);

                // 2. Delete existing compartments
                var deleteChildSql = "DELETE FROM traileracomp WHERE UPPER(TRIM(REGISTRATIONNO)) = @RegNo";
                // Deleting before inserting makes the posted list replace the stored one entirely.
                // An empty or null list leaves no compartment rows, while the master row still
                // receives its count.
                await conn.ExecuteAsync(deleteChildSql, new { RegNo = searchReg }, transaction);

                // 3. Insert new compartments
                if (dto.Compartments != null && dto.Compartments.Count > 0)
                {
                    int seq = 1;
                    foreach (var comp in dto.Compartments)
                    {
                        // A positive posted number is kept, and zero or negative falls back to the
                        // 1-based list position. For example, posted numbers 0, 5, 0 become 1, 5,
                        // 3. Duplicates are not checked.
                        var compNum = comp.Compartment > 0 ? comp.Compartment : seq;
                        
                        var insertChildSql = @"
                            INSERT INTO traileracomp (REGISTRATIONNO, COMPARTMENT, COMPWEIGHT, COMPVOL)
                            VALUES (@RegNo, @Compartment, @CompWeight, @CompVol)";

                        await conn.ExecuteAsync(insertChildSql, new
                        {
                            RegNo = searchReg,
                            Compartment = compNum,
                            CompWeight = comp.CompWeight ?? 0m,
                            CompVol = comp.CompVol ?? 0m
                        }, transaction);
                        // seq advances for every row, not only for fallbacks, so it always equals
                        // the list position.
                        seq++;
                    }
                }

                transaction.Commit();
                return Ok(new { success = true, message = "Compartment configuration saved successfully." });
            }
            catch (Exception ex)
            {
                // A failure in the master update, the delete or any insert undoes all of them, and
                // the exception message is returned in a 500 body.
                transaction.Rollback();
                return StatusCode(500, new { message = $"Failed to save compartments: {ex.Message}" });
            }
        }

        /// <summary>
        /// Updates latest service information for a vehicle.
        /// </summary>
        [HttpPost("UpdateServiceInfo/{regNo}")]
        public async Task<IActionResult> UpdateServiceInfo(string regNo, [FromBody] VehicleServiceInfoDto dto)
        {
            if (string.IsNullOrWhiteSpace(regNo))
                return BadRequest(new { message = "Registration number is required." });

            var searchReg = regNo.Trim().ToUpper();

            // Determine if trailer
            var isTrailer = dto.IsTrailer == true || string.Equals(dto.AssetType, "TRAILER", StringComparison.OrdinalIgnoreCase);

            using var conn = _dbConnectionFactory.CreateConnection();

            // Parse Period
            int periodInt = 0;
            // Only "Year" or "Y" (case-insensitive) or "1" map to 1. Anything else, including null
            // or "Month", stores 0.
            if (dto.ServiceIntervalPeriod != null && 
               (dto.ServiceIntervalPeriod.Equals("Year", StringComparison.OrdinalIgnoreCase) || 
                dto.ServiceIntervalPeriod.Equals("Y", StringComparison.OrdinalIgnoreCase) || 
                dto.ServiceIntervalPeriod.Equals("1")))
            {
                periodInt = 1; // Year
            }
            // Default is 0

            int? lastServiceTypeInt = null;
            // The trimmed text must parse as a positive integer; "0", "-2" or "abc" store NULL.
            if (!string.IsNullOrWhiteSpace(dto.LastServiceType) && int.TryParse(dto.LastServiceType.Trim(), out var parsedType) && parsedType > 0)
            {
                lastServiceTypeInt = parsedType;
            }
            // We'll leave it null if invalid/missing.

            var parameters = new 
            {
                ServiceInterval = dto.ServiceInterval ?? 0,
                ServiceGrace = dto.ServiceGrace ?? 0,
                ServiceIntervalTime = dto.ServiceIntervalTime ?? 0,
                ServiceIntervalPeriod = periodInt,
                LastServiceKm = dto.LastServiceKm,
                LastServiceDate = dto.LastServiceDate,
                NextServiceKm = dto.NextServiceKm,
                NextServiceDate = dto.NextServiceDate,
                CurrentKilos = dto.CurrentKilos,
                LastServiceType = lastServiceTypeInt,
                ServiceCost = dto.ServiceCost ?? 0m,
                RegNo = searchReg
            };

            var sqlTruck = @"
                UPDATE truckinfo SET
                    SERVICEINTERVAL = @ServiceInterval,
                    SERVICEGRACE = @ServiceGrace,
                    SERVICEINTERVALTIME = @ServiceIntervalTime,
                    SERVICEINTERVALPERIOD = @ServiceIntervalPeriod,
                    LASTSERVICEKM = @LastServiceKm,
                    LASTSERVICEDATE = @LastServiceDate,
                    NEXTSERVICEKM = @NextServiceKm,
                    NEXTSERVICEDATE = @NextServiceDate,
                    CURRENTKILOS = @CurrentKilos,
                    LASTSERVICETYPE = @LastServiceType,
                    SERVICECOST = @ServiceCost
                WHERE UPPER(TRIM(REGISTRATIONO)) = UPPER(TRIM(@RegNo))";

            var sqlTrailer = @"
                UPDATE trailerainfo SET
                    SERVICEINTERVAL = @ServiceInterval,
                    SERVICEGRACE = @ServiceGrace,
                    SERVICEINTERVALTIME = @ServiceIntervalTime,
                    SERVICEINTERVALPERIOD = @ServiceIntervalPeriod,
                    LASTSERVICEKM = @LastServiceKm,
                    LASTSERVICEDATE = @LastServiceDate,
                    NEXTSERVICEKM = @NextServiceKm,
                    NEXTSERVICEDATE = @NextServiceDate,
                    CURRENTKILOS = @CurrentKilos,
                    LASTSERVICETYPE = @LastServiceType,
                    SERVICECOST = @ServiceCost
                WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@RegNo))";
            
            int rows = 0;
            // If the first table matches no row, the other table is tried, so an asset flagged as
            // the wrong type is still updated. The row count from the second attempt decides the
            // response.
            if (!isTrailer)
            {
                rows = await conn.ExecuteAsync(sqlTruck, parameters);
                if (rows == 0)
                {
                     rows = await conn.ExecuteAsync(sqlTrailer, parameters);
                }
            }
            else
            {
                rows = await conn.ExecuteAsync(sqlTrailer, parameters);
                if (rows == 0)
                {
                     rows = await conn.ExecuteAsync(sqlTruck, parameters);
                }
            }

            // Zero here means neither table had a row matching the key.
            if (rows == 0)
                return NotFound(new { message = $"Vehicle '{searchReg}' not found in truckinfo or trailerainfo to update service information." });

            // The echoed values come from the request, not from the database. A null
            // ServiceInterval echoes as null even though 0 was stored.
            return Ok(new
            {
                success = true,
                message = "Service information updated successfully.",
                regNo = searchReg,
                serviceInterval = dto.ServiceInterval,
                serviceGrace = dto.ServiceGrace,
                nextServiceKm = dto.NextServiceKm,
                nextServiceDate = dto.NextServiceDate
            });
        }
    }
}
