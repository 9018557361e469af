/*
 * Exposes two token-checked endpoints for reading and advancing the load and offload status of one
 * row in the loadcons table. Both call AuthenticateTokenAsync with the "loads" scope and return
 * 401 with its message on failure, then open a connection from the shared factory and run
 * parameterised Dapper queries.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        /// <summary>
        /// Returns the status flags and vehicle fields of one load as a dynamic row, or 404 when no
        /// row has that number.
        /// </summary>
        [HttpGet("loads/{id}")]
        public async Task<IActionResult> GetLoadStatus(int id)
        {
            var (authSuccess, authError, _) = await AuthenticateTokenAsync("loads");
            if (!authSuccess) return Unauthorized(new { success = false, message = authError });

            using (var conn = _dbConnectionFactory.CreateConnection())
            {
                var sql = @"
                SELECT LOADCONNO, LOADED, OFFLOADED, CINVOICED, MLREADY, CANCEL, REGNO, FLEETNO, CONTRACTNO
                FROM loadcons
                WHERE LOADCONNO = @Id LIMIT 1;";

                var load = await conn.QueryFirstOrDefaultAsync<dynamic>(sql, new { Id = id });
                if (load == null) return NotFound(new { success = false, message = $"Load #{id} not found." });
                return Ok(new { success = true, load = load });
            }
        }

        [HttpPut("loads/{id}/status")]
        public async Task<IActionResult> UpdateLoadStatus(int id, [FromBody] ExternalLoadStatusUpdateRequestDto request)
        {
            var (authSuccess, authError, _) = await AuthenticateTokenAsync("loads");
            if (!authSuccess) return Unauthorized(new { success = false, message = authError });
            if (request == null) return BadRequest(new { success = false, message = "Invalid request payload." });

            using (var conn = _dbConnectionFactory.CreateConnection())
            {
                // Offloaded takes precedence when both flags are set; when neither is set, no
                // update runs but success is still returned.
                if (request.Offloaded)
                {
                    // Offloading implies loading, so both flags are set; COALESCE keeps any
                    // existing offload date on repeat calls, and a missing request date falls back
                    // to today's date with time zeroed.
                    await conn.ExecuteAsync(@"
                    UPDATE loadcons
                    SET OFFLOADED = 'Y',
                        LOADED = 'Y',
                        OFFLOADEDDATE = COALESCE(OFFLOADEDDATE, @OffloadedDate)
                    WHERE LOADCONNO = @Id;", new { Id = id, OffloadedDate = request.OffloadedDate ?? DateTime.Today });
                }
                else if (request.Loaded)
                {
                    // The extra condition leaves rows already marked 'Y' untouched, so repeated
                    // calls write nothing.
                    await conn.ExecuteAsync(@"
                    UPDATE loadcons
                    SET LOADED = 'Y'
                    WHERE LOADCONNO = @Id AND (LOADED IS NULL OR LOADED != 'Y');", new { Id = id });
                }

                // Affected row counts are not checked, so an unknown id still gets this success
                // response.
                return Ok(new { success = true, message = $"Load #{id} status updated." });
            }
        }
    }
}
