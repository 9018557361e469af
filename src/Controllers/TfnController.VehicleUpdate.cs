/*
 * Handles a PUT that sends a vehicle's registration, tank size, status, fleet number and external
 * number to the TFN service. The registration is normalised first. A missing or non-positive tank
 * size and a missing fleet number are filled from the truckinfo table, with an 800 litre tank as
 * the last fallback. Stored TFN credentials are then resolved on the same connection before the
 * service call. The service's boolean result picks the success or BadRequest response.
 */
using System;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TfnController : ControllerBase
    {
        [HttpPut("vehicles/{registration}")]
        public async Task<IActionResult> UpdateVehicle(string registration, [FromQuery] int? tankSize = null, [FromQuery] int status = 4, [FromQuery] string? fleetNumber = null, [FromQuery] string? externalNumber = null)
        {
            if (string.IsNullOrWhiteSpace(registration))
                return BadRequest(new { error = "Registration is required." });

            using var connection = _dbConnectionFactory.CreateConnection();
            // Removes all spaces and uppercases, e.g. "ab 12 cde" becomes "AB12CDE". This form is
            // used for the lookup and is the registration sent to TFN.
            string cleanReg = registration.Replace(" ", "").Trim().ToUpper();

            // Look up existing vehicle info in TRUCKINFO if tankSize is 0 or fleet number is missing
            int targetTankSize = tankSize ?? 0;
            string? fleetNo = fleetNumber;
            if (targetTankSize <= 0 || string.IsNullOrWhiteSpace(fleetNo))
            {
                // Matches the stored registration with its spaces removed against the cleaned
                // value, or the stored value against the raw input, and takes one row.
                var info = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    @"
                    SELECT tanksize, FLEETNO 
                    FROM truckinfo 
                    WHERE REPLACE(REGISTRATIONO, ' ', '') = @RegClean 
                       OR REGISTRATIONO = @Reg 
                    LIMIT 1",
                    new { RegClean = cleanReg, Reg = registration });
                if (info != null)
                {
                    // Database values only fill what the caller left empty, so a positive tankSize
                    // or a non-blank fleetNumber from the query always wins.
                    if (targetTankSize <= 0 && info.tanksize != null) targetTankSize = Convert.ToInt32(info.tanksize);
                    if (string.IsNullOrWhiteSpace(fleetNo) && info.FLEETNO != null) fleetNo = info.FLEETNO.ToString();
                }
            }

            // E.g. tankSize omitted and no matching row gives 800.
            if (targetTankSize <= 0) targetTankSize = 800;

            var creds = await ResolveTfnApiCredentialsAsync(connection, null, null);
            // A missing username or password stops the request before TFN is contacted.
            if (string.IsNullOrWhiteSpace(creds.Username) || string.IsNullOrWhiteSpace(creds.Password))
                return BadRequest(new { error = "TFN credentials not configured." });

            var success = await _tfnService.UpdateVehicleAsync(
                creds.Environment,
                creds.Username,
                creds.Password,
                creds.CustomerNumber,
                cleanReg,
                targetTankSize,
                status,
                fleetNo,
                externalNumber);

            if (success)
            {
                return Ok(new { success = true, message = $"Vehicle '{cleanReg}' updated in TFN successfully with tank size {targetTankSize}L.", registration = cleanReg, tankSize = targetTankSize, fleetNumber = fleetNo });
            }

            // The service reports only true or false, so every failure returns 400 with the same
            // message.
            return BadRequest(new { success = false, message = $"Failed to update vehicle '{cleanReg}' in TFN." });
        }
    }
}
