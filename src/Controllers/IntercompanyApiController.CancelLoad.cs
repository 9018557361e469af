/*
 * Cancels a load record in the loadcons table through an authenticated POST, as one part of a
 * partial API controller. It authenticates for the "loads" scope, reads the load's status flags
 * and refuses the cancel when any of LOADED, OFFLOADED, CINVOICED or MLREADY is "Y". A load that
 * is already cancelled returns success without a second write. Otherwise it sets CANCEL to "Y" and
 * stores today's date, the user and the reason.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        /// <summary>
        /// The route id is matched against LOADCONNO, and a null body is accepted, in which case
        /// both the reason and the user take their defaults.
        /// </summary>
        [HttpPost("loads/{id}/cancel")]
        public async Task<IActionResult> CancelLoad(int id, [FromBody] CancelIntercompanyLoadRequestDto body)
        {
            // 1. Authenticate, restricted to 'loads' scope
            var (isAuthenticated, authMessage, _) = await AuthenticateTokenAsync("loads");
            if (!isAuthenticated)
            {
                return Unauthorized(new { success = false, message = authMessage });
            }

            // 2. Read the optional reason and user, falling back to defaults
            string reason = !string.IsNullOrWhiteSpace(body?.Reason) ? body.Reason.Trim() : "Cancelled by originating carrier";
            // Whitespace-only values count as absent, so a User of "  " becomes
            // "INTERCOMPANY_API", while any other value is stored trimmed.
            string user = !string.IsNullOrWhiteSpace(body?.User) ? body.User.Trim() : "INTERCOMPANY_API";

            // The using block disposes the connection on every return path, including the early
            // error returns below.
            using (var conn = _dbConnectionFactory.CreateConnection())
            {
                // 3. Fetch parent load record to validate state
                var loadRecord = await conn.QueryFirstOrDefaultAsync<dynamic>("""
                    SELECT LOADCONNO, LOADED, OFFLOADED, CINVOICED, MLREADY, CANCEL
                    FROM loadcons
                    WHERE LOADCONNO = @Id LIMIT 1;
                    """, new { Id = id });

                if (loadRecord == null)
                {
                    return NotFound(new { success = false, message = $"Load #{id} not found." });
                }

                // Each flag is upper-cased and trimmed before comparison, so "y " counts as "Y",
                // and a NULL column counts as "N". This check runs before the state checks, so
                // cancelling again returns 200 even for a load that is now marked Loaded.
                string cancel = loadRecord.CANCEL?.ToString()?.ToUpperInvariant()?.Trim() ?? "N";
                if (cancel == "Y")
                {
                    return Ok(new { success = true, message = $"Load #{id} was already cancelled." });
                }

                string loaded = loadRecord.LOADED?.ToString()?.ToUpperInvariant()?.Trim() ?? "N";
                // The checks run in a fixed order, and the first flag that is set decides which
                // error message the caller gets.
                if (loaded == "Y")
                {
                    return BadRequest(new { success = false, message = $"Cannot cancel: Load #{id} is already marked as Loaded." });
                }

                string offloaded = loadRecord.OFFLOADED?.ToString()?.ToUpperInvariant()?.Trim() ?? "N";
                if (offloaded == "Y")
                {
                    return BadRequest(new { success = false, message = $"Cannot cancel: Load #{id} is already marked as Offloaded." });
                }

                string cinvoiced = loadRecord.CINVOICED?.ToString()?.ToUpperInvariant()?.Trim() ?? "N";
                if (cinvoiced == "Y")
                {
                    return BadRequest(new { success = false, message = $"Cannot cancel: Load #{id} is already Customer Invoiced." });
                }

                string mlready = loadRecord.MLREADY?.ToString()?.ToUpperInvariant()?.Trim() ?? "N";
                if (mlready == "Y")
                {
                    return BadRequest(new { success = false, message = $"Cannot cancel: Load #{id} is marked as Ready to Invoice (MLREADY)." });
                }

                // Mark the load as cancelled
                await conn.ExecuteAsync("""
                    UPDATE loadcons
                    SET CANCEL = 'Y',
                        CANCELDATE = CURDATE(),
                        CANCELBY = @CancelBy,
                        CANCELREASON = @Reason
                    WHERE LOADCONNO = @Id;
                    """, new { Id = id, CancelBy = user, Reason = reason });

                return Ok(new { success = true, message = $"Load #{id} cancelled successfully." });
            }
        }
    }
}
