/*
 * Handles an HTTP PUT that rewrites one load row. It reads the stored row together with its
 * contract's client-link flag, then refuses edits to invoiced loads. It also refuses a contract
 * change when the load is intercompany-linked or already loaded, offloaded, received or scanned.
 * If the checks pass, it writes the editable columns from the request body, starts an unawaited
 * status sync with the intercompany service, and writes an audit entry holding the stored row and
 * the request item.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadsController : ControllerBase
    {
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateLoad(int id, [FromBody] LoadCons item)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // --- Security Constraint checking ---
            var currentLoad = await connection.QueryFirstOrDefaultAsync(
                "SELECT l.*, COALESCE(c.CLIENTLINKCONTRACT, 0) as ClientLinkContract \n                FROM loadcons l \n                LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO \n                WHERE l.LOADCONNO = @Id",
                new { Id = id });
            if (currentLoad == null) return NotFound(new { message = "Logistics load transaction not found" });

            // A null CINVOICED counts as "N", so only a trimmed, case-insensitive "Y" blocks the
            // edit.
            string cinvoiced = Convert.ToString(currentLoad.CINVOICED ?? "N").Trim();
            if (cinvoiced.Equals("Y", StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest(new { message = "Cannot edit a load that is in the Invoiced state." });
            }

            int oldContractNo = 0;
            // A value that cannot be converted leaves oldContractNo at 0, and the contract-change
            // guards below are then skipped.
            try { oldContractNo = Convert.ToInt32(currentLoad.CONTRACTNO ?? 0); } catch { }

            // The guards run only when the new and stored contract numbers are both positive and
            // differ. For example, stored 12 with requested 15 runs them, while a requested 0 does
            // not.
            if (item.CONTRACTNO > 0 && oldContractNo > 0 && item.CONTRACTNO != oldContractNo)
            {
                string dbClientLC = Convert.ToString(currentLoad.CLIENTLC ?? "").Trim().ToUpperInvariant();
                int dbLinkedLoad = 0;
                try { dbLinkedLoad = Convert.ToInt32(currentLoad.LINKEDLOADCON ?? 0); } catch { }
                int dbClientLink = 0;
                try { dbClientLink = Convert.ToInt32(currentLoad.ClientLinkContract ?? 0); } catch { }

                // Any one of the three link markers is enough to block the change.
                bool isLinked = dbClientLC == "Y" || dbLinkedLoad > 0 || dbClientLink > 0;
                if (isLinked)
                {
                    return BadRequest(new { message = "Action Blocked: The contract cannot be changed on an intercompany linked load." });
                }

                string dbLoaded = Convert.ToString(currentLoad.LOADED ?? "N").Trim().ToUpperInvariant();
                string dbOffloaded = Convert.ToString(currentLoad.OFFLOADED ?? "N").Trim().ToUpperInvariant();
                string dbReceived = Convert.ToString(currentLoad.RECEIVED ?? "N").Trim().ToUpperInvariant();
                string dbFileScanned = Convert.ToString(currentLoad.FILESCANNED ?? "N").Trim().ToUpperInvariant();
                // The request's own LOADED and OFFLOADED values are checked as well, so one
                // request cannot both switch the contract and mark the load loaded.
                bool isLoadedOrOffloaded = item.LOADED?.Trim().ToUpperInvariant() == "Y" || item.OFFLOADED?.Trim().ToUpperInvariant() == "Y";

                if (dbLoaded == "Y" || dbOffloaded == "Y" || dbReceived == "Y" || dbFileScanned == "Y" || isLoadedOrOffloaded)
                {
                    return BadRequest(new { message = "Action Blocked: The contract cannot be changed because the load is in loaded or offloaded mode." });
                }
            }

            // The route id replaces any LOADCONNO sent in the body, so the WHERE clause targets
            // the row that was checked above.
            item.LOADCONNO = id;
            var sql = @"
                UPDATE loadcons 
                SET CONTRACTNO = @CONTRACTNO, 
                    ALLOCATED = @ALLOCATED, 
                    LOADED = @LOADED, 
                    OFFLOADED = @OFFLOADED, 
                    RECEIVED = @RECEIVED, 
                    LOADEDDATE = @LOADEDDATE, 
                    OFFLOADEDDATE = @OFFLOADEDDATE, 
                    REGNO = @REGNO, 
                    CONTROLLER = @CONTROLLER, 
                    FLEETNO = @FLEETNO, 
                    CINVTONS = @CINVTONS, 
                    CINVRATE = @CINVRATE, 
                    CINVSUBT = @CINVSUBT, 
                    COMPLETED = @COMPLETED
                WHERE LOADCONNO = @LOADCONNO";

            // Dapper binds each @name to the matching property of item, and the number of affected
            // rows is not checked.
            await connection.ExecuteAsync(sql, item);

            // Unlike the checks above, this comparison is exact and case-sensitive. OFFLOADED
            // takes precedence and also reports the load as loaded, and a missing offload date
            // falls back to server local time. The discarded task is not awaited, so the response
            // does not wait for the sync.
            if (item.OFFLOADED == "Y")
            {
                _ = _intercompanyLoadService.SyncClientLoadStatusAsync(id, isLoaded: true, isOffloaded: true, offloadedDate: item.OFFLOADEDDATE ?? DateTime.Now);
            }
            else if (item.LOADED == "Y")
            {
                _ = _intercompanyLoadService.SyncClientLoadStatusAsync(id, isLoaded: true, isOffloaded: false);
            }

            // The audit runs after the update and records the dynamic row from the first query as
            // the before-values.
            await _auditService.LogAsync("Load", id.ToString(), "UPDATE", HttpContext, preChangeValues: currentLoad, postChangeValues: item, details: $"Updated load #{id}");

            return Ok(new { message = "Logistics load updated successfully" });
        }
    }
}
