/*
 * Cancels a load by id: reads its loadcons row, rejects it if missing, already cancelled, loaded,
 * offloaded, customer-invoiced or ready to invoice, then sets the cancel fields on that row.
 * Client loads and loads linked to another load are first cancelled through the intercompany load
 * service, and a failure there returns before any local change. Each cancel is then recorded by
 * the audit service.
 */
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Utils;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.RateLimiting;
using System.Threading.RateLimiting;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadsController : ControllerBase
    {
        [HttpPost("{id}/cancel")]
        public async Task<IActionResult> CancelLoad(int id, [FromQuery] string? reason)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            
            var load = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT LOADCONNO, CONTRACTNO, DEBCODE, ALLOCATED, LOADED, OFFLOADED, RECEIVED, 
                       CINVOICED, MLREADY, CANCEL, CLIENTLC, LINKEDLOADCON
                FROM loadcons 
                WHERE LOADCONNO = @Id;", new { Id = id });

            if (load == null) return NotFound(new { error = "Logistics load transaction not found" });
            
            // Flags are trimmed and upper-cased and a null column counts as "N", so " y" is
            // treated as set while null or "n" is not.
            string currentCancel = load.CANCEL?.ToString()?.ToUpperInvariant()?.Trim() ?? "N";
            if (currentCancel == "Y") return BadRequest(new { error = $"Load #{id} is already cancelled." });

            string loaded = load.LOADED?.ToString()?.ToUpperInvariant()?.Trim() ?? "N";
            string offloaded = load.OFFLOADED?.ToString()?.ToUpperInvariant()?.Trim() ?? "N";
            string cInvoiced = load.CINVOICED?.ToString()?.ToUpperInvariant()?.Trim() ?? "N";
            string mlReady = load.MLREADY?.ToString()?.ToUpperInvariant()?.Trim() ?? "N";
            
            string clientLc = load.CLIENTLC?.ToString()?.ToUpperInvariant()?.Trim() ?? "";
            int linkedLoadCon = 0;
            // A LINKEDLOADCON value that cannot be converted to an integer is ignored and leaves
            // 0, so the load counts as unlinked.
            try { linkedLoadCon = Convert.ToInt32(load.LINKEDLOADCON ?? 0); } catch { }

            // 2. LOADED / OFFLOADED CHECK
            if (loaded == "Y")
            {
                // The checks run in a fixed order, so a load that is both loaded and invoiced
                // reports only the Loaded error.
                return BadRequest(new { error = $"Cannot cancel load #{id}: Load is marked as Loaded." });
            }
            if (offloaded == "Y")
            {
                return BadRequest(new { error = $"Cannot cancel load #{id}: Load is marked as Offloaded." });
            }

            // 3. NEW CHECKS: CINVOICED & MLREADY
            if (cInvoiced == "Y")
            {
                return BadRequest(new { error = $"Cannot cancel load #{id}: Load has already been Customer Invoiced." });
            }
            if (mlReady == "Y")
            {
                return BadRequest(new { error = $"Cannot cancel load #{id}: Load is marked as Ready to Invoice (MLREADY)." });
            }

            // 4. CONDITIONAL INTERCOMPANY CANCELLATION
            bool requiresBizTalk = (clientLc == "Y" || linkedLoadCon > 0);

            // For example CLIENTLC "y" or LINKEDLOADCON 5 routes through the service, while
            // CLIENTLC "N" with 0 skips it.
            if (requiresBizTalk)
            {
                string currentUser = User?.Identity?.Name ?? "API_VOID";
                // Without a reason the service gets "Cancelled by user", the row stores an empty
                // reason, and the audit text says "None".
                var result = await _intercompanyLoadService.CancelClientLoadAsync(id, reason ?? "Cancelled by user", currentUser);
                if (!result.Success)
                {
                    return BadRequest(new { error = result.Message });
                }
            }

            // 5. COMPLETE CANCELLATION IN LOCAL DATABASE
            string updateSql = @"
                UPDATE loadcons 
                SET CANCEL = 'Y', 
                    CANCELDATE = @Now, 
                    CANCELBY = @CancelBy,
                    CANCELREASON = @Reason
                WHERE LOADCONNO = @Id";

            // CANCELDATE is today's UTC date at midnight, and an unnamed user is stored as
            // "API_VOID", as for the service call.
            await conn.ExecuteAsync(updateSql, new { 
                Id = id, 
                Now = DateTime.UtcNow.Date,
                CancelBy = User?.Identity?.Name ?? "API_VOID",
                Reason = reason ?? ""
            });

            // Logged with action "DELETE" and the row as read before the update as its previous
            // values.
            await _auditService.LogAsync(entityName: "Load", entityId: id.ToString(), action: "DELETE", httpContext: HttpContext, preChangeValues: load, details: $"Cancelled load #{id}. Reason: {reason ?? "None"}");

            return Ok(new { success = true, message = $"Load #{id} and linked records cancelled successfully." });
        }
    }
}
