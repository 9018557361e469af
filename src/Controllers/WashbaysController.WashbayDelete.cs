/*
 * Handles an HTTP DELETE for a washbay depot by its integer code. If any pricelist rows reference
 * the depot, it sets the depot's SUSPENDED flag to 'Y' and keeps the row; otherwise it deletes the
 * row. Each outcome returns a JSON message with status 200, 404 or 500.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using System;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        // Delete a washbay depot by its depot code.
        [HttpDelete("{depotCode:int}")]
        public async Task<IActionResult> DeleteWashbay(int depotCode)
        {
            try
            {
                // The connection is disposed when this block exits, including on the early returns
                // from the suspend and not-found branches.
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // Check for linked pricelists.
                    int linkedCount = await connection.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM washbay_pricelist WHERE DEPOTCODE = @DepotCode;",
                        new { DepotCode = depotCode }
                    );

                    // Any count above zero, such as 3 pricelist rows, keeps the depot row so the
                    // pricelists still match its code.
                    if (linkedCount > 0)
                    {
                        // Instead of deleting, update the 'SUSPENDED' column to 'Y'
                        await connection.ExecuteAsync(
                            "UPDATE washbay_depots SET SUSPENDED = 'Y' WHERE DEPOTCODE = @DepotCode;",
                            new { DepotCode = depotCode }
                        );
                        return Ok(new { Message = "Depot has linked pricelists, so it has been suspended instead of deleted." });
                    }

                    // no linked pricelists, delete the depot.
                    int affectedRows = await connection.ExecuteAsync(
                        "DELETE FROM washbay_depots WHERE DEPOTCODE = @DepotCode;",
                        new { DepotCode = depotCode }
                    );

                    // Zero deleted rows means no depot row has this code.
                    if (affectedRows == 0)
                    {
                        return NotFound(new { Message = $"Washbay depot with code {depotCode} not found." });
                    }

                    return Ok(new { Message = "Washbay depot deleted successfully." });
                }
            }
            catch (Exception ex)
            {
                // Any exception from opening the connection or running a query ends here, with its
                // message sent back in Details.
                return StatusCode(500, new { Error = "Failed to delete washbay depot", Details = ex.Message });
            }
        }
    }
}
