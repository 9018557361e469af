/*
 * Serves one GET endpoint that loads six lookup lists for the NCR review report and returns them
 * together as a single JSON object. The six Dapper queries run one after another on one
 * connection, and any exception turns into a 500 response carrying the exception message.
 */
using Talnomex.Dashboard.Backend.Database;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        [HttpGet("review-report/lookups")]
        public async Task<IActionResult> GetReviewReportLookups()
        {
            try
            {
                // The connection is disposed only after all six awaited queries have finished.
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // A site whose Suspended flag is NULL counts as active, just like one marked
                    // 'N'.
                    var sites = await connection.QueryAsync(
                        "SELECT CODE AS Code, DESCRIPTION AS Name FROM sites WHERE Suspended = 'N' OR Suspended IS NULL ORDER BY DESCRIPTION"
                    );
                    var subs = await connection.QueryAsync(
                        "SELECT CRNUMBER AS Code, CRNAME AS Name FROM subgeneralinfo WHERE COALESCE(CRNAME, '') != '' ORDER BY CRNAME"
                    );
                    var clients = await connection.QueryAsync(
                        "SELECT DEB_CODE AS Code, DEB_NAME AS Name FROM clients WHERE COALESCE(DEB_NAME, '') != '' ORDER BY DEB_NAME"
                    );
                    // Truck rows use RegNo and FleetNo instead of Code and Name, and DISTINCT
                    // drops repeated registration and fleet pairs.
                    var trucks = await connection.QueryAsync(
                        "SELECT DISTINCT REGISTRATIONO AS RegNo, FLEETNO AS FleetNo FROM truckinfo WHERE COALESCE(REGISTRATIONO, '') != '' ORDER BY FLEETNO, REGISTRATIONO"
                    );
                    var drivers = await connection.QueryAsync(
                        "SELECT DRIVERNO AS Code, FULLNAMES AS Name FROM drivers WHERE COALESCE(FULLNAMES, '') != '' ORDER BY FULLNAMES"
                    );
                    var nonconTypes = await connection.QueryAsync(
                        "SELECT `NO` AS Code, `NAME` AS Name FROM aitypes ORDER BY `NAME`"
                    );

                    return Ok(new { sites, subs, clients, trucks, drivers, nonconTypes });
                }
            }
            catch (System.Exception ex)
            {
                // A failure in any single query discards every list.
                return StatusCode(500, new { error = "Error loading NCR Review report lookups", details = ex.Message });
            }
        }
    }
}
