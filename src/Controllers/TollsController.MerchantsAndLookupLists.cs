/*
 * Handles HTTP create, update and delete for toll merchant records in the tollmerchant table, and
 * serves read-only lists of trucks, subcontractors, vehicle groups, vehicle categories, cost
 * groups and toll classes for the toll screens. Each database action opens its own connection from
 * _dbConnectionFactory, runs parameterised SQL through Dapper and disposes the connection when the
 * using scope ends. Validation failures return 400, and any exception becomes a 500 response
 * carrying the exception message. Create and update both fall back to an insert-or-update
 * statement, so saving a merchant code never fails just because the row already exists or is
 * missing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TollsController : ControllerBase
    {
        #region Toll Merchant CRUD

        /// <summary>
        /// Saves a merchant under either a caller-supplied code or a generated one, and returns the
        /// code actually used so the client can learn a generated value.
        /// </summary>
        [HttpPost("merchants")]
        public async Task<IActionResult> CreateMerchant([FromBody] TollMerchant request)
        {
            // A missing body or a blank name is rejected before any connection is opened; a blank
            // MerchantNo is allowed and triggers code generation.
            if (request == null || string.IsNullOrWhiteSpace(request.MerchantName))
            {
                return BadRequest(new { message = "Merchant / Plaza name is required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Generate a timestamp-based code when none is provided
                bool generatedCode = string.IsNullOrWhiteSpace(request.MerchantNo);
                // The generated code is "TM" followed by a two-digit year, month, day, hour,
                // minute and second in UTC, 14 characters in all, so it can only change once per
                // second.
                string merchantNo = string.IsNullOrWhiteSpace(request.MerchantNo) 
                    ? "TM" + DateTime.UtcNow.ToString("yyMMddHHmmss") 
                    : request.MerchantNo.Trim();

                // Upsert used only for caller-supplied codes: an existing merchant with the same
                // code keeps its code and has its name replaced.
                string insertQuery = @"
                    INSERT INTO tollmerchant (merchantno, merchantname)
                    VALUES (@MerchantNo, @MerchantName)
                    ON DUPLICATE KEY UPDATE merchantname = @MerchantName;";

                // A generated code never overwrites an existing merchant; if it is taken, a new
                // code is generated in the next second.
                while (generatedCode && await connection.ExecuteAsync(@"
                    INSERT IGNORE INTO tollmerchant (merchantno, merchantname)
                    VALUES (@MerchantNo, @MerchantName);", new
                {
                    MerchantNo = merchantNo,
                    MerchantName = request.MerchantName.Trim()
                }) == 0)
                {
                    // Waiting a full second guarantees the next timestamp differs from the taken
                    // one; with two clashes in a row the request waits two seconds before it
                    // succeeds.
                    await Task.Delay(1000);
                    merchantNo = "TM" + DateTime.UtcNow.ToString("yyMMddHHmmss");
                }

                // The generated path has already inserted its row inside the loop condition, which
                // only runs when generatedCode is true, so only supplied codes reach the upsert
                // here.
                if (!generatedCode)
                {
                    await connection.ExecuteAsync(insertQuery, new
                    {
                        MerchantNo = merchantNo,
                        MerchantName = request.MerchantName.Trim()
                    });
                }

                // Returns the trimmed name and final code, which may differ from the request when
                // leading or trailing spaces were sent or a code was generated.
                return Ok(new
                {
                    message = "Merchant saved successfully.",
                    merchantNo = merchantNo,
                    merchantName = request.MerchantName.Trim()
                });
            }
            catch (Exception ex)
            {
                // Any failure, including a connection or SQL error during the retry loop, is
                // reported as 500 with the raw exception message in detail.
                return StatusCode(500, new { error = "Failed to save merchant", detail = ex.Message });
            }
        }

        /// <summary>
        /// Renames the merchant named in the route, creating it if it does not exist, so a PUT to
        /// an unknown code behaves like a create.
        /// </summary>
        [HttpPut("merchants/{merchantNo}")]
        public async Task<IActionResult> UpdateMerchant(string merchantNo, [FromBody] TollMerchant request)
        {
            if (string.IsNullOrWhiteSpace(merchantNo))
            {
                return BadRequest(new { message = "Merchant code is required." });
            }
            if (request == null || string.IsNullOrWhiteSpace(request.MerchantName))
            {
                return BadRequest(new { message = "Merchant / Plaza name is required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                string updateQuery = @"
                    UPDATE tollmerchant 
                    SET merchantname = @MerchantName
                    WHERE merchantno = @MerchantNo;";
                    
                // The route value is URL-unescaped and trimmed before matching, so an encoded code
                // such as one containing %20 matches the stored code with a space.
                int affectedRows = await connection.ExecuteAsync(updateQuery, new
                {
                    MerchantNo = Uri.UnescapeDataString(merchantNo).Trim(),
                    MerchantName = request.MerchantName.Trim()
                });

                // Zero affected rows means the UPDATE changed nothing, so the same code and name
                // are written through the upsert; if a row does exist it just receives the same
                // name again.
                if (affectedRows == 0)
                {
                    // Fallback: create the merchant if it didn't exist
                    await connection.ExecuteAsync(@"
                        INSERT INTO tollmerchant (merchantno, merchantname)
                        VALUES (@MerchantNo, @MerchantName)
                        ON DUPLICATE KEY UPDATE merchantname = @MerchantName;", new
                    {
                        MerchantNo = Uri.UnescapeDataString(merchantNo).Trim(),
                        MerchantName = request.MerchantName.Trim()
                    });
                }

                // The merchantNo echoed back is the route value as received, not the unescaped and
                // trimmed value used in the SQL.
                return Ok(new { message = "Merchant updated successfully.", merchantNo = merchantNo, merchantName = request.MerchantName.Trim() });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to update merchant", detail = ex.Message });
            }
        }

        /// <summary>
        /// Deletes by the unescaped, trimmed route code; deleting a code that does not exist is not
        /// treated as an error.
        /// </summary>
        [HttpDelete("merchants/{merchantNo}")]
        public async Task<IActionResult> DeleteMerchant(string merchantNo)
        {
            if (string.IsNullOrWhiteSpace(merchantNo))
            {
                return BadRequest(new { message = "Merchant code is required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                string deleteQuery = "DELETE FROM tollmerchant WHERE merchantno = @MerchantNo;";
                int affectedRows = await connection.ExecuteAsync(deleteQuery, new { MerchantNo = Uri.UnescapeDataString(merchantNo).Trim() });

                // Always 200 on a completed query; success is false when no row matched, so
                // clients must check the flag instead of the status code.
                return Ok(new { message = "Merchant deleted successfully.", success = affectedRows > 0 });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to delete merchant", detail = ex.Message });
            }
        }

        #endregion

        #region Truck & SubContractor Lookup API

        /// <summary>
        /// Lists every truck that has a registration number, for pickers on the toll screens.
        /// </summary>
        [HttpGet("lookup/trucks")]
        public async Task<IActionResult> GetTruckLookups()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // Column aliases match the TollTruckLookup property names so Dapper can map them;
                // rows with a NULL or empty registration are left out and the rest come back
                // sorted by registration.
                string query = @"
                    SELECT 
                        REGISTRATIONO as RegNo,
                        FLEETNO as FleetNo,
                        CRNUMBER as CrNumber,
                        CARDNUMBER as CardNumber,
                        MAKE as Make,
                        model as Model,
                        SITECODE as SiteCode,
                        CATEGORY as Category,
                        VEHGROUP as VehGroup,
                        COSTGROUP as CostGroup
                    FROM truckinfo
                    WHERE REGISTRATIONO IS NOT NULL AND REGISTRATIONO != ''
                    ORDER BY REGISTRATIONO ASC;";

                var trucks = await connection.QueryAsync<TollTruckLookup>(query);
                return Ok(trucks.ToList());
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to load truck lookups", detail = ex.Message });
            }
        }

        /// <summary>
        /// Lists subcontractors by code and name for selection lists.
        /// </summary>
        [HttpGet("lookup/subs")]
        public async Task<IActionResult> GetSubLookups()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // Rows without a CRNUMBER are dropped, but the list is sorted by name rather than
                // code so it reads alphabetically in a dropdown.
                string query = @"
                    SELECT 
                        CRNUMBER as CrNumber,
                        CRNAME as CrName
                    FROM subgeneralinfo
                    WHERE CRNUMBER IS NOT NULL AND CRNUMBER != ''
                    ORDER BY CRNAME ASC;";

                var subs = await connection.QueryAsync<TollSubcontractorLookup>(query);
                return Ok(subs.ToList());
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to load subcontractor lookups", detail = ex.Message });
            }
        }

        /// <summary>
        /// Returns only vehicle groups not marked suspended ('N'), as code and description pairs
        /// sorted by description.
        /// </summary>
        [HttpGet("lookup/vehgroups")]
        public async Task<IActionResult> GetVehGroupsLookup()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                string query = @"
                    SELECT CODE as Code, DESCRIPTION as Description 
                    FROM vehgroups 
                    WHERE Suspended = 'N' 
                    ORDER BY Description ASC;";

                var items = await connection.QueryAsync<TollLookupItem>(query);
                return Ok(items.ToList());
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to load vehicle groups", detail = ex.Message });
            }
        }

        /// <summary>
        /// Same shape and filter as the vehicle group lookup, reading the vehcategories table into
        /// TollLookupItem.
        /// </summary>
        [HttpGet("lookup/vehcategories")]
        public async Task<IActionResult> GetVehCategoriesLookup()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                string query = @"
                    SELECT CODE as Code, DESCRIPTION as Description 
                    FROM vehcategories 
                    WHERE Suspended = 'N' 
                    ORDER BY Description ASC;";

                var items = await connection.QueryAsync<TollLookupItem>(query);
                return Ok(items.ToList());
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to load vehicle categories", detail = ex.Message });
            }
        }

        /// <summary>
        /// Same shape and filter as the other code and description lookups, reading the costgroups
        /// table.
        /// </summary>
        [HttpGet("lookup/costgroups")]
        public async Task<IActionResult> GetCostGroupsLookup()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                string query = @"
                    SELECT CODE as Code, DESCRIPTION as Description 
                    FROM costgroups 
                    WHERE Suspended = 'N' 
                    ORDER BY Description ASC;";

                var items = await connection.QueryAsync<TollLookupItem>(query);
                return Ok(items.ToList());
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to load cost groups", detail = ex.Message });
            }
        }

        /// <summary>
        /// Serves a fixed in-memory list of four toll classes with no database call, so this
        /// endpoint cannot fail on connectivity and changes to the classes need a code change.
        /// </summary>
        [HttpGet("lookup/classes")]
        public IActionResult GetClassesLookup()
        {
            // Standard toll classes
            var classes = new System.Collections.Generic.List<TollClassLookup>
            {
                new TollClassLookup { ClassCode = "Class 1", ClassDescription = "Class 1 - Light Vehicles & Motorcycles" },
                new TollClassLookup { ClassCode = "Class 2", ClassDescription = "Class 2 - 2 Axles Heavy Vehicles" },
                new TollClassLookup { ClassCode = "Class 3", ClassDescription = "Class 3 - 3 & 4 Axles Heavy Vehicles" },
                new TollClassLookup { ClassCode = "Class 4", ClassDescription = "Class 4 - 5+ Axles Extra Heavy Vehicles" }
            };
            // The ClassCode values are the strings "Class 1" to "Class 4" exactly as written, not
            // bare numbers.
            return Ok(classes);
        }

        #endregion
    }
}
