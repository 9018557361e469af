/*
 * Registers or updates a vehicle record for an external caller through one POST endpoint. The raw
 * request body is read first and passed to AuthenticateExternalRequestAsync. If that succeeds, it
 * returns a credential whose SubCode serves as a fallback value. The registration number is then
 * looked up in truckinfo, and the method either updates the matching rows or inserts a new one.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/external")]
    public partial class ExternalOrdersController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly ITfnService _tfnService;
        private readonly IAntiBruteForceService _antiBruteForceService;
        private readonly ITelegramBotService _telegramBotService;
        private readonly IDieselNotificationService _dieselNotificationService;
        private readonly IFuelU2Service _fuelU2Service;
        private readonly ITalnoMexFmsService _talnoMexFmsService;

        /// <summary>
        /// Only the connection factory is required; every other service parameter defaults to null,
        /// so those fields may hold null when the container does not supply them.
        /// </summary>
        public ExternalOrdersController(
            DbConnectionFactory dbConnectionFactory, 
            ITfnService tfnService = null,
            IAntiBruteForceService antiBruteForceService = null,
            ITelegramBotService telegramBotService = null,
            IDieselNotificationService dieselNotificationService = null,
            IFuelU2Service fuelU2Service = null,
            ITalnoMexFmsService talnoMexFmsService = null)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _tfnService = tfnService;
            _antiBruteForceService = antiBruteForceService;
            _telegramBotService = telegramBotService;
            _dieselNotificationService = dieselNotificationService;
            _fuelU2Service = fuelU2Service;
            _talnoMexFmsService = talnoMexFmsService;
        }

        [HttpPost("vehicles")]
        public async Task<IActionResult> RegisterExternalVehicle([FromBody] ExternalVehicleRegistrationDto request)
        {
            // Read raw body for request authentication
            string rawBody = string.Empty;
            try
            {
                Request.EnableBuffering();
                // EnableBuffering makes the body seekable, and rewinding to 0 makes the read start
                // at the first byte wherever earlier reads stopped.
                Request.Body.Position = 0;
                // The last argument, true, keeps the request stream open when the reader is
                // disposed; a buffer size of -1 selects the default.
                using (var reader = new StreamReader(Request.Body, Encoding.UTF8, true, -1, true))
                {
                    rawBody = await reader.ReadToEndAsync();
                    // Rewinds again so any later reader of the body also starts at the beginning.
                    Request.Body.Position = 0;
                }
            }
            catch { }

            // Authentication runs before payload validation, so an unauthorized caller gets 401
            // even when regNo is missing.
            var (isAuthorized, authError, externalCredential) = await AuthenticateExternalRequestAsync(rawBody);
            if (!isAuthorized)
            {
                return Unauthorized(new { success = false, error = authError ?? "Unauthorized request" });
            }

            if (request == null || string.IsNullOrWhiteSpace(request.RegNo))
            {
                return BadRequest(new { success = false, error = "regNo is required" });
            }

            string cleanReg = request.RegNo.Trim();
            // SubCode precedence is the trimmed request value, then the credential's SubCode, then
            // "999999"; for example, a blank request SubCode with a null credential SubCode yields
            // "999999".
            string subCode = string.IsNullOrWhiteSpace(request.SubCode) ? externalCredential?.SubCode ?? "999999" : request.SubCode.Trim();
            string fleetNo = !string.IsNullOrWhiteSpace(request.FleetNo) ? request.FleetNo.Trim() : cleanReg;
            // The fleet number defaults to the registration and keeps only its first 10
            // characters; for example, "ABC123456789" becomes "ABC1234567".
            if (fleetNo.Length > 10) fleetNo = fleetNo.Substring(0, 10);

            using var connection = _dbConnectionFactory.CreateConnection();

            // Check if vehicle exists
            const string CHECK_SQL = "SELECT COUNT(*) FROM truckinfo WHERE REGISTRATIONO = @RegNo";
            // The row count for the exact trimmed registration decides between update and insert;
            // the check and the write are separate statements.
            int count = await connection.ExecuteScalarAsync<int>(CHECK_SQL, new { RegNo = cleanReg });

            if (count > 0)
            {
                // Update existing vehicle
                const string UPDATE_SQL = "UPDATE truckinfo SET FLEETNO = @FleetNo, CRNUMBER = @SubCode WHERE REGISTRATIONO = @RegNo";
                // Existing rows get only FLEETNO and CRNUMBER changed; CostGroup and VehGroup from
                // the request are not applied here.
                await connection.ExecuteAsync(UPDATE_SQL, new { FleetNo = fleetNo, SubCode = subCode, RegNo = cleanReg });
                return Ok(new { success = true, message = $"Vehicle '{cleanReg}' updated successfully." });
            }
            else
            {
                // Insert new vehicle
                const string INSERT_SQL = @"
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER, COSTGROUP, VEHGROUP, SUSPENDED)
                VALUES (@RegNo, @FleetNo, @SubCode, @CostGroup, @VehGroup, 'N')";
                
                // New rows take CostGroup and VehGroup exactly as sent, possibly null, and are
                // always stored with SUSPENDED 'N'.
                await connection.ExecuteAsync(INSERT_SQL, new { 
                    RegNo = cleanReg, 
                    FleetNo = fleetNo, 
                    SubCode = subCode, 
                    CostGroup = request.CostGroup, 
                    VehGroup = request.VehGroup 
                });
                return Ok(new { success = true, message = $"Vehicle '{cleanReg}' registered successfully on target FMS." });
            }
        }
    }
}
