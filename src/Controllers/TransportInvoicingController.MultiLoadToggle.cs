/*
 * Flips the multi-load allocation flag (MLREADY) on one load confirmation through a single POST
 * endpoint. One query reads the load with its contract's LINKZEROML setting. The endpoint refuses
 * loads already invoiced to the client and, when allocating, blocks a zero or negative invoice
 * amount unless the contract allows it. On success it writes the new flag, records an audit entry
 * and returns the new state.
 */
using Talnomex.Dashboard.Backend.Services;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class TransportInvoicingController : ControllerBase
{
    [HttpPost("toggle-multi-load/{loadconNo}")]
    public async Task<IActionResult> ToggleMultiLoad(int loadconNo)
    {
        if (loadconNo <= 0) return BadRequest(new { message = "Invalid load confirmation number." });

        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            // The LEFT JOIN keeps loads with no matching contract; COALESCE then gives them
            // LinkZeroMl 'N', so they get the amount check.
            var load = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        l.LOADCONNO AS LoadconNo,
                        COALESCE(l.CINVOICED, 'N') AS CInvoiced,
                        COALESCE(l.CINVOICENO, '') AS CInvoiceNo,
                        COALESCE(l.MLREADY, 'N') AS MlReady,
                        COALESCE(l.CINVTOTAL, 0) AS CInvTotal,
                        COALESCE(l.CINVSUBT, 0) AS CInvSubt,
                        COALESCE(ct.LINKZEROML, 'N') AS LinkZeroMl
                    FROM loadcons l
                    LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                    WHERE l.LOADCONNO = @LoadconNo
                    LIMIT 1;",
                new { LoadconNo = loadconNo });

            if (load == null)
                return NotFound(new { message = $"Load #{loadconNo} not found." });

            // Trimming and upper-casing make values such as ' y' count as 'Y'.
            string invoiced = Convert.ToString(load.CInvoiced ?? "N").Trim().ToUpperInvariant();
            string invoiceNo = Convert.ToString(load.CInvoiceNo ?? "").Trim();
            string currentMl = Convert.ToString(load.MlReady ?? "N").Trim().ToUpperInvariant();
            string linkZeroMl = Convert.ToString(load.LinkZeroMl ?? "N").Trim().ToUpperInvariant();
            decimal total = Convert.ToDecimal(load.CInvTotal ?? 0);
            decimal subt = Convert.ToDecimal(load.CInvSubt ?? 0);

            // Either signal alone blocks the change; for example, CINVOICED 'N' with an invoice
            // number present is still rejected.
            if (invoiced == "Y" || !string.IsNullOrWhiteSpace(invoiceNo))
                return BadRequest(new { message = $"Load #{loadconNo} has already been invoiced to the client ({invoiceNo}). Multi-load allocation cannot be changed." });

            // Any stored value other than 'Y', blank included, counts as unallocated and toggles
            // to 'Y'.
            var newStatus = currentMl == "Y" ? "N" : "Y";

            // Only allocating is checked; unallocating is never blocked by the amount.
            if (newStatus == "Y")
            {
                // The total wins when positive: total 0 and subtotal 150 gives 150 and passes.
                // Both at 0 fails unless LinkZeroMl is anything other than 'N'.
                var effective = total > 0 ? total : subt;
                if (effective <= 0 && linkZeroMl == "N")
                    return BadRequest(new { message = "Invoice Amount Can't Be Less Or Equal To Zero" });
            }

            // This runs after all checks, so a rejected request leaves the row unchanged.
            await conn.ExecuteAsync(
                "UPDATE loadcons SET MLREADY = @MlReady WHERE LOADCONNO = @LoadconNo",
                new { MlReady = newStatus, LoadconNo = loadconNo });

            // The audit action code records the direction: ML for allocated, MU for unallocated.
            var action = newStatus == "Y" ? "ML" : "MU";
            await _auditService.LogAsync("LoadConfirmation", loadconNo.ToString(), action, HttpContext,
                details: $"Multi-load status changed to {(newStatus == "Y" ? "Allocated (MLREADY = 'Y')" : "Unallocated (MLREADY = 'N')")} for Load #{loadconNo}");

            return Ok(new
            {
                success = true,
                loadconNo = loadconNo,
                mlReady = newStatus,
                message = newStatus == "Y"
                    ? $"Load #{loadconNo} allocated for Multi Load Invoice."
                    : $"Load #{loadconNo} unallocated from Multi Load Invoice."
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ToggleMultiLoad ERROR] Load #{loadconNo}: {ex}");
            // The exception message is sent in both the message and details fields.
            return StatusCode(500, new { message = "Failed to toggle multi-load allocation: " + ex.Message, details = ex.Message });
        }
    }
}
