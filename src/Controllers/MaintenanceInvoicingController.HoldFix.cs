/*
 * Resolves an invoice hold. It loads the hold row, rejects a hold that is missing or not ON_HOLD,
 * layers the caller's corrections over the stored payload and hold columns, then checks the new
 * incl total against the approved order total using the company tolerance. If the variance is
 * still above tolerance, the hold row gets the new figures and reason but stays ON_HOLD. If it
 * balances, the rebuilt request goes through InvoiceOrder, and the hold is marked FIXED only once
 * that call succeeds.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        [HttpPut("holds/{id:int}/fix")]
        public async Task<IActionResult> FixInvoiceHold(int id, [FromBody] FixHoldRequest request)
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            // 1. Get Hold details
            var hold = await conn.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM maintenance_invoice_holds WHERE id = @Id LIMIT 1", new { Id = id });

            if (hold == null) return NotFound(new { error = $"Invoice hold #{id} not found." });
            // The status check ignores case, so "on_hold" also passes; any other status, such as
            // FIXED, returns 400.
            if (!string.Equals(hold.hold_status, "ON_HOLD", StringComparison.OrdinalIgnoreCase))
                return BadRequest(new { error = $"Invoice hold #{id} is already {hold.hold_status}." });

            string user = GetCurrentUserSln(request?.UserCode);

            // Parse original payload to preserve server-staged info
            SupplierOrderInvoiceRequest origRequest = string.IsNullOrWhiteSpace(hold.payload_json) 
                ? new SupplierOrderInvoiceRequest() 
                : System.Text.Json.JsonSerializer.Deserialize<SupplierOrderInvoiceRequest>(hold.payload_json);

            // Deserialize returns null for a payload of JSON null, so this fallback keeps the
            // later assignments from throwing.
            if (origRequest == null) origRequest = new SupplierOrderInvoiceRequest();

            // Order number and supplier always come from the hold row, so the request can only
            // change invoice number, date, totals and lines. Any missing correction falls back to
            // the hold's stored value.
            origRequest.OrderNo = (int)hold.order_no;
            origRequest.InvoiceNo = string.IsNullOrWhiteSpace(request?.InvoiceNo) ? (string)hold.invoice_no : request.InvoiceNo.Trim();
            origRequest.InvoiceDate = request?.InvoiceDate ?? (DateTime?)hold.invoice_date;
            origRequest.SupplierCode = (string)hold.supplier_code;
            origRequest.TotalExcl = request?.TotalExcl ?? (decimal)hold.invoice_total_excl;
            origRequest.VatAmount = request?.VatAmount ?? (decimal)hold.invoice_total_vat;
            origRequest.TotalIncl = request?.TotalIncl ?? (decimal)hold.invoice_total_incl;

            // A null or empty Lines list keeps the lines stored in the payload.
            if (request?.Lines != null && request.Lines.Count > 0)
            {
                origRequest.Lines = request.Lines;
            }

            // The staged document fields are restored from the hold, so resubmission reuses the
            // document staged with the original request.
            origRequest.StagedDocumentToken = (string)hold.staged_doc_token;
            origRequest.StagedDocumentFileName = (string)hold.staged_doc_name;
            origRequest.UserCode = user;

            // Re-validate balance with corrected amounts
            decimal orderIncl = Convert.ToDecimal(hold.order_total_incl ?? 0);
            decimal newIncl = origRequest.TotalIncl ?? 0m;

            decimal toleranceAmount = await conn.ExecuteScalarAsync<decimal?>(
                "SELECT COALESCE(maint_invoice_tolerance_amount, 0.00) FROM companyinfo LIMIT 1") ?? 0.00m;

            // Example: order 1000.00 and new incl 1000.40 give +0.40. With a tolerance of 0.50 it
            // balances; with 0.25 it stays held. The test is strictly greater than, so a variance
            // equal to the tolerance balances.
            decimal newVariance = Math.Round(newIncl - orderIncl, 2);
            if (Math.Abs(newVariance) > toleranceAmount)
            {
                // The format string always shows a sign on the variance, as +0.40 or -0.40, or
                // 0.00.
                string newReason = $"Updated invoice total ({newIncl:N2}) still does not balance with Approved Order #{hold.order_no} ({orderIncl:N2}). Variance: {newVariance:+0.00;-0.00;0.00}.";
                await conn.ExecuteAsync(@"
                    UPDATE maintenance_invoice_holds
                    SET invoice_no = @InvNo,
                        invoice_date = @InvDate,
                        invoice_total_excl = @Excl,
                        invoice_total_vat = @Vat,
                        invoice_total_incl = @Incl,
                        variance_amount = @Variance,
                        hold_reason = @Reason,
                        payload_json = @Payload
                    WHERE id = @Id;", new
                {
                    Id = id,
                    InvNo = origRequest.InvoiceNo,
                    InvDate = origRequest.InvoiceDate,
                    Excl = origRequest.TotalExcl ?? 0,
                    Vat = origRequest.VatAmount ?? 0,
                    Incl = newIncl,
                    Variance = newVariance,
                    Reason = newReason,
                    Payload = System.Text.Json.JsonSerializer.Serialize(origRequest)
                });

                // A still-unbalanced fix also returns 200 with success true. Callers tell it apart
                // from a fixed hold by the variance and reason fields.
                return Ok(new { success = true, holdId = id, variance = newVariance, reason = newReason });
            }

            // Balanced! Resubmit and mark as FIXED
            origRequest.BypassBalanceHold = true;
            // The hold row is untouched until this call returns.
            var submitResult = await InvoiceOrder(origRequest);

            // Only an ObjectResult with status 400 or higher counts as failure; it is passed
            // straight back and the hold stays ON_HOLD. Any other result type is treated as
            // success.
            if (submitResult is ObjectResult objRes && objRes.StatusCode >= 400)
            {
                return submitResult;
            }

            // Unlike the unbalanced branch, this update does not write invoice_date or
            // payload_json, and released_at takes the database clock.
            await conn.ExecuteAsync(@"
                UPDATE maintenance_invoice_holds
                SET invoice_no = @InvNo,
                    invoice_total_excl = @Excl,
                    invoice_total_vat = @Vat,
                    invoice_total_incl = @Incl,
                    variance_amount = @Variance,
                    hold_status = 'FIXED',
                    released_by = @User,
                    released_at = NOW(),
                    release_notes = 'Fixed to balance with approved order'
                WHERE id = @Id;", new
            {
                Id = id,
                InvNo = origRequest.InvoiceNo,
                Excl = origRequest.TotalExcl ?? 0,
                Vat = origRequest.VatAmount ?? 0,
                Incl = newIncl,
                Variance = newVariance,
                User = user
            });

            return Ok(new { success = true, holdId = id, message = $"Invoice hold #{id} fixed and posted to Order #{hold.order_no}." });
        }
    }
}
