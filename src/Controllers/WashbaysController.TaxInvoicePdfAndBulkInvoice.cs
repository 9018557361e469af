/*
 * Adds three washbay invoicing endpoints to the controller: a manual intercompany invoice sync, a
 * tax invoice PDF render, and a bulk auto-invoice run. They share the partial class's invoicing
 * service, connection factory, audit service and current-user lookup. The sync and PDF endpoints
 * return 500 when the invoicing service is null. The bulk endpoint takes order numbers from the
 * request or from a query, runs ExecuteAutoInvoiceAsync on each in turn, and writes one audit
 * entry.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class WashbaysController : ControllerBase
{
    [HttpPost("intercompany/sync/{orderNo:int}")]
    public async Task<IActionResult> SyncIntercompanyOrder(int orderNo)
    {
        if (_washbayInvoicingService == null)
        {
            return StatusCode(500, new { success = false, errorMessage = "Washbay Invoicing Service is not available." });
        }

        var (userCode, _) = GetCurrentUserInfo();
        // "MANUAL" is passed as the sync source, and also as the user when the current user code
        // is null, empty or whitespace.
        var result = await _washbayInvoicingService.SyncInterCompanyWashbayInvoiceAsync(orderNo, "MANUAL", string.IsNullOrWhiteSpace(userCode) ? "MANUAL" : userCode);
        if (!result.Success)
        {
            // A failed sync returns the service result as the 400 body, and no audit entry is
            // written.
            return BadRequest(result);
        }

        var (actionCode, actionName) = GetCurrentUserInfo();
        await _auditService.LogAsync("washbaytrans", orderNo.ToString(), "INTERCOMPANY_SYNC", HttpContext, null, result, 
            $"Manual intercompany sync completed for order #{orderNo}: {result.Message}", actionCode, actionName);
            
        return Ok(result);
    }

    [HttpGet("transactions/{orderNo:int}/tax-invoice-pdf")]
    public async Task<IActionResult> GetWashbayTaxInvoicePdf(int orderNo, [FromQuery] bool download = false)
    {
        if (_washbayInvoicingService == null)
        {
            return StatusCode(500, new { message = "Washbay Invoicing Service is not available." });
        }

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // Yields null when no row matches the order number, which leads to the fallback below.
            var invNo = await connection.QueryFirstOrDefaultAsync<string?>(
                "SELECT CINVNO FROM washbaytrans WHERE ORDERNO = @OrderNo LIMIT 1;", new { OrderNo = orderNo });

            // Fallback for legacy/external cases where CINVNO is empty
            string effectiveInv;
            if (!string.IsNullOrWhiteSpace(invNo))
            {
                effectiveInv = invNo.Trim();
            }
            else
            {
                var prefix = await GetInvoicePrefixAsync(connection, "WASHBAY", "AWI");
                // D6 pads the order number to six digits, so order 42 becomes the prefix followed
                // by 000042; numbers above 999999 keep all their digits.
                effectiveInv = $"{prefix}{orderNo:D6}";
            }

            // The open connection is passed on, so the service runs on the same connection as the
            // invoice lookup.
            var pdf = await _washbayInvoicingService.GenerateWashbayInvoicePdfAsync(orderNo, effectiveInv, connection);
            var fileName = $"Tax_Invoice_{effectiveInv}.pdf";

            if (download)
            {
                // With download=true, File with a file name sends the PDF as an attachment under
                // that name.
                return File(pdf, "application/pdf", fileName);
            }

            // Force inline browser preview instead of downloading/native handling
            Response.Headers.Append("Content-Disposition", $"inline; filename=\"{fileName}\"");
            return File(pdf, "application/pdf");
        }
        catch (Exception ex)
        {
            // Any exception, including a failed query or render, becomes a 500 with the exception
            // message.
            return StatusCode(500, new { message = "Failed to render washbay tax invoice PDF", error = ex.Message });
        }
    }

    [HttpPost("transactions/bulk-auto-invoice")]
    public async Task<IActionResult> BulkAutoInvoice([FromBody] BulkAutoInvoiceRequest? request = null)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var (userCode, userName) = GetCurrentUserInfo();

            List<int> targetOrderNos;
            if (request?.OrderNos != null && request.OrderNos.Count > 0)
            {
                // An explicit list is used as given, with no eligibility check or removal of
                // duplicates here.
                targetOrderNos = request.OrderNos;
            }
            else
            {
                // Default: select ONLINE/external orders (st_onlinelink = Y, tfn_onlinelink = Y, or presence of tfnorderno/externalorderno)
                // that are eligible uninvoiced and not cancelled.
                var wbCols = await GetWashbayDepotsColumnsAsync(connection);
                // The tfn_onlinelink test is added only when that column exists, so the query
                // still runs on databases without it.
                var tfnClause = wbCols.Contains("tfn_onlinelink") ? "d.tfn_onlinelink = 'Y' OR " : "";
                // A row is picked when it is not cancelled, MANUALTRAN is set and not 'Y' (null
                // counts as manual), and either CINVOICED or SINVOICED is not 'Y'. Only the 200
                // lowest order numbers are returned.
                var bulkSql = $@"
                        SELECT dt.ORDERNO 
                        FROM washbaytrans dt
                        LEFT JOIN washbay_depots d ON d.DEPOTCODE = dt.DEPOTCODE
                        WHERE dt.CANCELORDER != 'Y'
                          AND COALESCE(dt.MANUALTRAN, 'Y') != 'Y'
                          AND (COALESCE(dt.CINVOICED, 'N') != 'Y' OR COALESCE(dt.SINVOICED, 'N') != 'Y')
                          AND (@OnlyExternal = 0 OR ({tfnClause}d.st_onlinelink = 'Y' OR dt.tfnorderno IS NOT NULL OR dt.externalorderno IS NOT NULL))
                        ORDER BY dt.ORDERNO ASC
                        LIMIT 200;";
                // With no body, or OnlyExternalOrTfn not true, OnlyExternal is 0 and the external
                // filter lets every row through.
                var eligible = await connection.QueryAsync<int>(bulkSql, new { OnlyExternal = (request?.OnlyExternalOrTfn == true) ? 1 : 0 });
                targetOrderNos = eligible.ToList();
            }

            int successCount = 0;
            var results = new List<AutoInvoiceResult>();

            foreach (var no in targetOrderNos)
            {
                // Orders are invoiced one after another on the shared connection. A failed order
                // is counted and reported but does not stop the loop.
                var resp = await ExecuteAutoInvoiceAsync(connection, no, userCode, null, null);
                if (resp.Success) successCount++;
                results.Add(resp);
            }

            // TotalEligible is the size of the target list, whether it came from the request or
            // from the query.
            await _auditService.LogAsync(
                "washbaytrans",
                "BULK",
                "BULK_AUTO_INVOICE_WASHBAY_ORDERS",
                HttpContext,
                null,
                new
                {
                    SuccessCount = successCount,
                    TotalEligible = targetOrderNos.Count
                },
                $"Bulk auto-invoiced {successCount} of {targetOrderNos.Count} washbay orders",
                userCode,
                userName);

            // success is true even when no order was invoiced, so callers must check successCount
            // and details.
            return Ok(new
            {
                success = true,
                totalEligible = targetOrderNos.Count,
                successCount = successCount,
                message = $"Successfully auto-invoiced {successCount} of {targetOrderNos.Count} washbay orders.",
                details = results
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to bulk auto-invoice washbay orders", error = ex.Message });
        }
    }
}
