/*
 * Reads and writes a subcontractor's forecourt fuel settings and lists diesel depots with their
 * latest cost price. The route's account code is trimmed and upper-cased, then matched against the
 * trimmed CRNUMBER column in subgeneralinfo and truckinfo. The update writes the general settings,
 * then the per-vehicle manual flags, logs an audit entry, and returns the stored state by calling
 * the read endpoint. Each endpoint turns any exception into a 500 response carrying the exception
 * message.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class SuppliersController : ControllerBase
{
    [HttpGet("{code}/forecourt")]
    public async Task<IActionResult> GetForecourtSettings(string code)
    {
        // A blank or whitespace-only code is rejected before any connection is opened.
        if (string.IsNullOrWhiteSpace(code)) return BadRequest(new { message = "Account Code is required" });

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The SQL trims CRNUMBER but does not change its case, so this upper-cased value is
            // what stored codes are compared against; it is also returned as CrNumber.
            var cleanCode = code.Trim().ToUpper();

            var generalInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        COALESCE(fuelmanprocess, 1) AS FuelmanProcess,
                        COALESCE(fuelmanprintslipprice, 'N') AS FuelmanPrintSlipPrice,
                        COALESCE(extralimit, 0) AS ExtraLimit
                    FROM subgeneralinfo 
                    WHERE TRIM(CRNUMBER) = @Code LIMIT 1;", new { Code = cleanCode });

            // If there is no subgeneralinfo row, the result is 404 and vehicles are never queried.
            if (generalInfo == null)
            {
                return NotFound(new { message = $"Subcontractor '{cleanCode}' not found." });
            }

            int process = (int)generalInfo.FuelmanProcess;
            // COALESCE turns NULL into 1, and a stored 0 is also reported as 1, so the response
            // never shows process 0.
            if (process == 0) process = 1;

            // Only "Y", in any case, gives true; the NULL default 'N' and any other value give
            // false.
            bool printSlip = string.Equals((string)generalInfo.FuelmanPrintSlipPrice, "Y", StringComparison.OrdinalIgnoreCase);
            decimal extraCredit = (decimal)generalInfo.ExtraLimit;

            // Retrieve all registered vehicles of this subcontractor
            var vehiclesData = await connection.QueryAsync<dynamic>(@"
                    SELECT 
                        COALESCE(REGISTRATIONO, '') AS Registration,
                        COALESCE(FLEETNO, '') AS FleetNo,
                        COALESCE(MAKE, '') AS Make,
                        COALESCE(fuelmanmanual, 'N') AS FuelmanManual
                    FROM truckinfo 
                    WHERE TRIM(CRNUMBER) = @Code
                    ORDER BY REGISTRATIONO ASC;", new { Code = cleanCode });

            // AllowManual follows the same Y-only rule, and the rows keep the SQL order by
            // registration.
            var vehicles = vehiclesData.Select(v => new SubcontractorVehicleForecourtDto
            {
                Registration = (string)v.Registration,
                FleetNo = (string)v.FleetNo,
                Make = (string)v.Make,
                AllowManual = string.Equals((string)v.FuelmanManual, "Y", StringComparison.OrdinalIgnoreCase)
            }).ToList();

            var result = new SubcontractorForecourtDto
            {
                CrNumber = cleanCode,
                FuelmanProcess = process,
                PrintSlipPrice = printSlip,
                ExtraCreditLimit = extraCredit,
                Vehicles = vehicles
            };

            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error retrieving forecourt settings: " + ex.Message });
        }
    }

    [HttpPut("{code}/forecourt")]
    public async Task<IActionResult> UpdateForecourtSettings(string code, [FromBody] UpdateForecourtRequest request)
    {
        if (string.IsNullOrWhiteSpace(code)) return BadRequest(new { message = "Account Code is required" });

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var cleanCode = code.Trim().ToUpper();

            // The boolean is stored as the Y/N flag that the read side parses back.
            string printSlipVal = request.PrintSlipPrice ? "Y" : "N";

            // 1. Update General Settings
            await connection.ExecuteAsync(@"
                    UPDATE subgeneralinfo SET
                        fuelmanprocess = @Process,
                        fuelmanprintslipprice = @PrintSlip,
                        extralimit = @ExtraLimit
                    WHERE TRIM(CRNUMBER) = @Code;",
                new
                {
                    Process = request.FuelmanProcess,
                    PrintSlip = printSlipVal,
                    ExtraLimit = request.ExtraCreditLimit,
                    Code = cleanCode
                });

            // 2. Update Individual Vehicles Overrides
            if (request.VehicleOverrides != null && request.VehicleOverrides.Count > 0)
            {
                // Each override runs as its own UPDATE with no transaction, so a failure partway
                // leaves earlier rows changed and ends in a 500. A registration that is not under
                // this code matches no row and changes nothing.
                foreach (var override_ in request.VehicleOverrides)
                {
                    await connection.ExecuteAsync(@"
                            UPDATE truckinfo SET
                                fuelmanmanual = @AllowManual
                            WHERE TRIM(CRNUMBER) = @Code AND TRIM(REGISTRATIONO) = @Reg;",
                        new
                        {
                            AllowManual = override_.AllowManual ? "Y" : "N",
                            Code = cleanCode,
                            Reg = override_.Registration.Trim()
                        });
                }
            }

            // Audit log the update
            await _auditService.LogAsync(
                entityName: "SubcontractorForecourt",
                entityId: cleanCode,
                action: "UPDATE",
                httpContext: HttpContext,
                details: $"Updated forecourt access settings for subcontractor {cleanCode}: Process={request.FuelmanProcess}, PrintSlipPrices={printSlipVal}, ExtraCreditLimit=R{request.ExtraCreditLimit:N2}."
            );

            // The raw code is passed back and normalised again. The response shows the values as
            // stored, so a process of 0 that was sent comes back as 1. A code with no
            // subgeneralinfo row returns 404 even though the vehicle updates and the audit entry
            // have already run.
            return await GetForecourtSettings(code);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error saving forecourt settings: " + ex.Message });
        }
    }

    [HttpGet("depots-lookup")]
    public async Task<IActionResult> GetDepotsLookup()
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // For each depot with a non-blank name, the subquery takes the cost price with the
            // newest FROMDATE, and the higher AUTONO breaks a tie. Depots with no priced rows
            // report 0.
            var chartData = await connection.QueryAsync<DepotLookupItemDto>(@"
                    SELECT 
                        d.DEPOTCODE AS DepotCode,
                        d.DEPOTNAME AS DepotName,
                        COALESCE((
                            SELECT p.COSTPRICE
                            FROM depot_price_list p
                            WHERE p.DEPOTCODE = d.DEPOTCODE AND p.COSTPRICE IS NOT NULL
                            ORDER BY p.FROMDATE DESC, p.AUTONO DESC
                            LIMIT 1
                        ), 0) AS LatestCostPrice
                    FROM diesel_depots d
                    WHERE d.DEPOTNAME IS NOT NULL AND TRIM(d.DEPOTNAME) != ''
                    ORDER BY d.DEPOTNAME ASC;");

            return Ok(chartData);
        }
        catch (Exception ex)
        {
            // As in the other endpoints, the exception text is sent to the caller inside the
            // message.
            return StatusCode(500, new { message = "Error loading depots lookup: " + ex.Message });
        }
    }
}
