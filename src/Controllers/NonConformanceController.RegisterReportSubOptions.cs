/*
 * Serves a GET endpoint that returns pick-list options for one subcontractor code: truck
 * registrations when dimension is 2 (the default) and drivers for any other dimension. Each branch
 * runs a parameterized Dapper query on a connection from the shared factory and returns rows with
 * Code and Name columns plus branch-specific fields. A blank code short-circuits to an empty list,
 * and any exception becomes a 500 response.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Models.NonConformance;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        // GET: api/NonConformance/register-report/sub-options?subCode=...&dimension=2
        // Fetch subcontractor options (trucks for Dimension 2, drivers otherwise)
        [HttpGet("register-report/sub-options")]
        public async Task<IActionResult> GetRegisterReportSubOptions([FromQuery] string subCode, [FromQuery] int dimension = 2)
        {
            try
            {
                // Null, empty or whitespace-only codes return 200 with an empty array without
                // touching the database.
                if (string.IsNullOrWhiteSpace(subCode))
                {
                    return Ok(new List<object>());
                }

                // The using declaration disposes the connection when the method exits, whichever
                // branch returns or throws.
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Any other value, including 0 or negatives, takes the driver branch.
                if (dimension == 2)
                {
                    // Fetch TRUCKS for selected subcontractor
                    // Query truckinfo table by CRNUMBER
                    // Format: REGISTRATIONO with optional FLEETNO
                    var sql = @"
                        SELECT DISTINCT 
                            t.REGISTRATIONO AS Code,
                            CONCAT(t.REGISTRATIONO, IF(COALESCE(t.FLEETNO, '') != '', CONCAT(' - ', t.FLEETNO), '')) AS Name,
                            t.REGISTRATIONO AS RegNo,
                            t.FLEETNO AS FleetNo
                        FROM truckinfo t
                        WHERE t.CRNUMBER = @SubCode
                        ORDER BY t.REGISTRATIONO";

                    // Example Name: REGISTRATIONO "ABC123" with FLEETNO "F7" gives "ABC123 - F7",
                    // while a null or empty FLEETNO gives "ABC123". Rows come back as dynamic
                    // objects whose keys are the column aliases.
                    var result = await connection.QueryAsync<object>(sql, new { SubCode = subCode });
                    return Ok(result);
                }
                else
                {
                    // Fetch DRIVERS for selected subcontractor
                    // Query drivers table by CRNUMBER (CRNUMBER = Subcontractor's CR Number)
                    // drivers format: FULLNAMES (showing "UNNAMED" if null), DRIVERNO
                    var sql = @"
                        SELECT DISTINCT 
                            d.DRIVERNO AS Code,
                            CONCAT(COALESCE(d.FULLNAMES, 'UNNAMED'), ' - ', d.DRIVERNO) AS Name,
                            d.DRIVERNO AS DriverNo,
                            d.FULLNAMES AS FullNames
                        FROM drivers d
                        WHERE d.CRNUMBER = @SubCode
                        ORDER BY d.FULLNAMES";

                    // Name shows "UNNAMED" for a null FULLNAMES, but the FullNames column and the
                    // ORDER BY still use the raw null.
                    var result = await connection.QueryAsync<object>(sql, new { SubCode = subCode });
                    return Ok(result);
                }
            }
            catch (Exception ex)
            {
                // Every failure, such as a connection or SQL error, is reported the same way, with
                // the exception message in details.
                return StatusCode(500, new { error = "Error loading subcontractor options", details = ex.Message });
            }
        }
    }
}
