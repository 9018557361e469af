/*
 * Receives a diesel invoice for an intercompany order over POST, checks the caller's token with
 * the "diesel" argument, resolves the order number and passes the invoice figures to the diesel
 * invoicing service for settlement and email; every response is a JSON object carrying a success
 * flag.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyApiController : ControllerBase
{
    [HttpPost("diesel/invoices/sync")]
    public async Task<IActionResult> SyncDieselInvoice([FromBody] SyncIntercompanyDieselInvoiceRequestDto body)
    {
        (bool IsValid, string Error, dynamic? TokenRecord) auth = await AuthenticateTokenAsync("diesel");
        if (!auth.IsValid) return Unauthorized(new { success = false, error = auth.Error });

        if (body == null) return BadRequest(new { success = false, error = "Invalid request payload." });

        try
        {
            var orderNo = body.OrderNo;
            // Null text fields become trimmed empty strings before they reach the service.
            var remoteOrderNo = (body.RemoteOrderNo ?? "").Trim();
            var amount = body.Amount;
            var liters = body.Liters;
            var unitPrice = body.UnitPrice;
            var invoiceNo = (body.InvoiceNo ?? "").Trim();
            var supplierCode = (body.SupplierCode ?? "").Trim();

            // A non-positive OrderNo falls back to RemoteOrderNo; failed parsing leaves orderNo at
            // 0, so "A17" ends in the BadRequest below.
            if (orderNo <= 0 && !string.IsNullOrWhiteSpace(remoteOrderNo))
                int.TryParse(remoteOrderNo, out orderNo);

            if (orderNo > 0)
            {
                var result = await _dieselInvoicingService.CompleteIntercompanySettlementAndEmailAsync(
                    orderNo, invoiceNo, liters, amount, unitPrice, supplierCode, null);
                // The status stays 200 even when the service reports failure.
                return Ok(new { success = result.Success, orderNo, remoteOrderNo, message = result.Message });
            }

            return BadRequest(new { success = false, error = "No valid order number provided." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing intercompany diesel invoice");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }
}
