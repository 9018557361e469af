/*
 * Releases one held maintenance invoice. It loads the hold row and checks that it is still
 * ON_HOLD, then checks the caller's release permission and variance limit from workemail. It
 * rebuilds the held invoice request and posts it through InvoiceOrder. The hold row is marked
 * RELEASED only after that call returns without an error status.
 */
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenanceInvoicingController : ControllerBase
{
    // ─── Individual Invoice Hold Release ────────────────────────────────────
    [HttpPost("holds/{id:int}/release")]
    public async Task<IActionResult> ReleaseInvoiceHold(int id, [FromBody] ReleaseHoldRequest request)
    {
        using var conn = _dbConnectionFactory.CreateConnection();
        var hold = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM maintenance_invoice_holds WHERE id = @Id LIMIT 1",
            new { Id = id });

        if (hold == null) return NotFound(new { message = $"Invoice hold #{id} not found." });
        // The status check ignores case, and any status other than ON_HOLD is rejected, so a
        // released hold is not posted a second time.
        if (!string.Equals(hold.hold_status, "ON_HOLD", StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { message = $"Invoice hold #{id} is already {hold.hold_status}." });

        var user = GetCurrentUserSln(request?.UserCode);
        // A null variance counts as zero; the absolute value makes negative and positive variances
        // share one limit, e.g. -150.00 is checked as 150.00.
        decimal absVariance = Math.Abs(Convert.ToDecimal(hold.variance_amount ?? 0));

        var userSettings = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT
                    COALESCE(access_maint_invoice_hold_release, 1) AS CanRelease,
                    COALESCE(max_invoice_variance_release, -1.00) AS MaxVariance
                FROM workemail
                WHERE SLNCODE = @User OR EMAIL = @User
                LIMIT 1;",
            new { User = user });

        // If no workemail row matches the user, both checks are skipped and the release goes
        // ahead.
        if (userSettings != null)
        {
            // A null permission column falls back to 1, which allows release.
            if (Convert.ToInt32(userSettings.CanRelease ?? 1) != 1)
                return StatusCode(403, new { message = "You do not have permission to release held maintenance invoices." });

            decimal maxVariance = Convert.ToDecimal(userSettings.MaxVariance ?? -1.00m);
            // A negative limit, including the -1.00 default, means no limit; with a limit of
            // 100.00, a variance of 150.00 is rejected but 100.00 passes.
            if (maxVariance >= 0 && absVariance > maxVariance)
                return BadRequest(new { message = $"Invoice variance ({absVariance:N2}) exceeds your release limit ({maxVariance:N2})." });
        }

        SupplierOrderInvoiceRequest? invoiceRequest;
        // A hold with no stored JSON payload is rebuilt from its own columns, and missing totals
        // become zero.
        if (string.IsNullOrWhiteSpace((string)hold.payload_json))
        {
            invoiceRequest = new SupplierOrderInvoiceRequest
            {
                OrderNo = (int)hold.order_no,
                InvoiceNo = (string)hold.invoice_no,
                InvoiceDate = hold.invoice_date,
                SupplierCode = (string)hold.supplier_code,
                TotalExcl = Convert.ToDecimal(hold.invoice_total_excl ?? 0),
                VatAmount = Convert.ToDecimal(hold.invoice_total_vat ?? 0),
                TotalIncl = Convert.ToDecimal(hold.invoice_total_incl ?? 0),
                StagedDocumentToken = (string?)hold.staged_doc_token,
                StagedDocumentFileName = (string?)hold.staged_doc_name
            };
        }
        else
        {
            // Deserialize returns null for the JSON literal null, which the next check rejects.
            invoiceRequest = JsonSerializer.Deserialize<SupplierOrderInvoiceRequest>((string)hold.payload_json);
        }

        if (invoiceRequest == null) return BadRequest(new { message = "Could not reconstruct original invoice payload." });

        // These two values overwrite whatever the stored payload held.
        invoiceRequest.BypassBalanceHold = true;
        invoiceRequest.UserCode = user;

        var invokeResult = await InvoiceOrder(invoiceRequest);
        // Only an ObjectResult with status 400 or above counts as a failure; it is returned
        // unchanged and the hold stays ON_HOLD.
        if (invokeResult is ObjectResult objectResult && objectResult.StatusCode is >= 400)
            return invokeResult;

        await conn.ExecuteAsync(
            @"
                UPDATE maintenance_invoice_holds
                SET hold_status = 'RELEASED',
                    released_by = @User,
                    released_at = NOW(),
                    release_notes = @Notes
                WHERE id = @Id;",
            new { Id = id, User = user, Notes = request?.ReleaseNotes ?? "Released by authorized user" });

        return Ok(new { message = $"Invoice hold #{id} released and posted to Order #{hold.order_no}.", id, user });
    }
}
