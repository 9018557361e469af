/*
 * Exposes HTTP endpoints for diesel order invoicing. Most actions pass their inputs to the
 * invoicing service and turn its result into 200, 400 or 404 responses. Before any action that
 * records who acted, the user code is resolved from the signed-in identity, the request body or
 * query, or request headers. The operational-details update works with the database directly: it
 * reads the current order, merges the requested changes, updates the order row, may raise the
 * truck's odometer, and writes an audit entry with before and after values.
 */
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Dapper;
using System;
using System.Linq;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Database;
using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Every route here sits under api/invoices. Each action asks the injected service for its
    /// work, except UpdateOrderOperationalDetails, which uses the connection factory and the audit
    /// service itself.
    /// </summary>
    [ApiController]
    [Route("api/invoices")]
    public class DieselInvoicesController : ControllerBase
    {
        /// <summary>
        /// Does the invoicing, listing, export and PDF work; the controller only checks inputs and
        /// maps results to responses.
        /// </summary>
        private readonly IDieselInvoicingService _invoicingService;
        /// <summary>
        /// Used only by UpdateOrderOperationalDetails, which opens its own connection and runs SQL
        /// through Dapper.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Records before/after snapshots of operational-detail edits, with the resolved user code
        /// passed as an override.
        /// </summary>
        private readonly IAuditService _auditService;

        public DieselInvoicesController(IDieselInvoicingService invoicingService, DbConnectionFactory dbConnectionFactory, IAuditService auditService)
        {
            _invoicingService = invoicingService;
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
        }

        /// <summary>
        /// Picks the acting user's code in this order: the authenticated identity name, the
        /// explicit value, the X-User-Code header, then the X-User-Name header. At each step a
        /// blank value or "SYSTEM" (any case) is skipped, and the chosen value is trimmed and
        /// upper-cased. For example, with no login, an explicit "jdoe " returns "JDOE". With no
        /// login and an X-User-Code of "ab1", it returns "AB1".
        /// </summary>
        private string ResolveUserCode(string? explicitUser = null)
        {
            if (User?.Identity?.IsAuthenticated == true && !string.IsNullOrWhiteSpace(User.Identity.Name)
                && !string.Equals(User.Identity.Name.Trim(), "SYSTEM", StringComparison.OrdinalIgnoreCase))
            {
                return User.Identity.Name.Trim().ToUpper();
            }
            if (!string.IsNullOrWhiteSpace(explicitUser) && !string.Equals(explicitUser.Trim(), "SYSTEM", StringComparison.OrdinalIgnoreCase))
            {
                return explicitUser.Trim().ToUpper();
            }

            if (Request.Headers.TryGetValue("X-User-Code", out var code) && !string.IsNullOrWhiteSpace(code))
            {
                var trimmed = code.ToString().Trim();
                if (!string.Equals(trimmed, "SYSTEM", StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed.ToUpper();
                }
            }
            if (Request.Headers.TryGetValue("X-User-Name", out var name) && !string.IsNullOrWhiteSpace(name))
            {
                var trimmed = name.ToString().Trim();
                if (!string.Equals(trimmed, "SYSTEM", StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed.ToUpper();
                }
            }
            if (User?.Identity?.IsAuthenticated == true && !string.IsNullOrWhiteSpace(User.Identity.Name))
            {
                var trimmed = User.Identity.Name.Trim();
                if (!string.Equals(trimmed, "SYSTEM", StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed.ToUpper();
                }
            }

            // Last resort: the explicit value is used even if it is "SYSTEM", and "SUPPORT" is
            // used when none was given. So ApproveDraftInvoice's default user "SYSTEM", with no
            // login or headers, resolves to "SYSTEM".
            return string.IsNullOrWhiteSpace(explicitUser) ? "SUPPORT" : explicitUser.Trim().ToUpper();
        }

        /// <summary>
        /// Retrieves uninvoiced supplier diesel orders.
        /// </summary>
        [HttpGet("supplier/unposted-deliveries")]
        public async Task<IActionResult> GetUnpostedSupplierOrders([FromQuery] string? supplierCode = null, [FromQuery] string? subCode = null, [FromQuery] string? status = null, [FromQuery] string? search = null, [FromQuery] int? limit = null)
        {
            // All filters are optional and are passed through as given, nulls included; the
            // service decides what each filter and the limit mean.
            var orders = await _invoicingService.GetUnpostedSupplierOrdersAsync(supplierCode, subCode, status, search, limit);
            return Ok(orders);
        }

        /// <summary>
        /// Retrieves totals and per-category counts for the Order Management Ledger.
        /// </summary>
        [HttpGet("supplier/unposted-deliveries/counts")]
        public async Task<IActionResult> GetOrderManagementCounts([FromQuery] string? supplierCode = null, [FromQuery] string? subCode = null, [FromQuery] string? search = null)
        {
            var result = await _invoicingService.GetOrderManagementCountsAsync(supplierCode, subCode, search);
            return Ok(result);
        }

        /// <summary>
        /// Executes supplier invoice matching and posting.
        /// </summary>
        [HttpPost("supplier/match-and-post")]
        public async Task<IActionResult> PostSupplierInvoice([FromBody] SupplierInvoicePostRequestDto request)
        {
            if (request != null)
            {
                // Any user code the client sends is replaced by the resolved one, so a logged-in
                // identity takes priority over the body's PostUser.
                request.PostUser = ResolveUserCode(request.PostUser);
            }
            var result = await _invoicingService.SupplierMatchAndPostAsync(request);
            // The same result object is returned either way; only the status code (200 or 400)
            // depends on Success.
            if (result.Success)
            {
                return Ok(result);
            }
            return BadRequest(result);
        }

        /// <summary>
        /// Retrieves subcontractor diesel orders awaiting invoicing.
        /// </summary>
        [HttpGet("subcontractors/unposted-orders")]
        public async Task<IActionResult> GetUninvoicedSubcontractorOrders([FromQuery] string? subCode = null)
        {
            var orders = await _invoicingService.GetUninvoicedSubcontractorOrdersAsync(subCode);
            return Ok(orders);
        }

        /// <summary>
        /// Generates batch subcontractor invoices.
        /// </summary>
        [HttpPost("subcontractors/generate-batch")]
        public async Task<IActionResult> GenerateSubcontractorInvoices([FromBody] SubcontractorBatchInvoiceRequestDto request)
        {
            if (request != null)
            {
                // Same user resolution as supplier posting, applied to InvoicedByUser before the
                // batch is handed to the service.
                request.InvoicedByUser = ResolveUserCode(request.InvoicedByUser);
            }
            var result = await _invoicingService.SubcontractorBatchInvoiceAsync(request);
            if (result.Success)
            {
                return Ok(result);
            }
            return BadRequest(result);
        }

        /// <summary>
        /// Generates a Pastel accounting export batch for the given orders.
        /// </summary>
        [HttpPost("accounting/export-pastel")]
        public async Task<IActionResult> ExportPastelBatch([FromBody] PastelExportRequestDto request)
        {
            // A missing body, a missing list or an empty list is rejected here, so the service
            // always gets at least one order number.
            if (request == null || request.OrderNumbers == null || request.OrderNumbers.Count == 0)
            {
                return BadRequest(new { message = "Order numbers are required." });
            }

            // The user is resolved separately and passed as its own argument, not written back
            // into the request.
            var exportUser = ResolveUserCode(request.ExportUser);
            var result = await _invoicingService.ExportPastelBatchAsync(request.OrderNumbers, exportUser);
            if (result.Success)
            {
                return Ok(result);
            }
            return BadRequest(result);
        }

        /// <summary>
        /// Retrieves the account statement for a specific subcontractor.
        /// </summary>
        [HttpGet("subcontractors/statement/{subCode}")]
        public async Task<IActionResult> GetSubcontractorStatement(string subCode)
        {
            var statement = await _invoicingService.GetSubcontractorStatementAsync(subCode);
            // A null statement from the service is treated as an unknown subcontractor and becomes
            // 404.
            if (statement == null)
            {
                return NotFound(new { message = $"Subcontractor {subCode} not found." });
            }
            return Ok(statement);
        }

        /// <summary>
        /// Retrieves history of accounting export batches.
        /// </summary>
        [HttpGet("accounting/export-batches")]
        public async Task<IActionResult> GetPastelExportBatches()
        {
            var batches = await _invoicingService.GetPastelExportBatchesAsync();
            return Ok(batches);
        }

        /// <summary>
        /// Manually trigger synchronization of all pending intercompany orders.
        /// </summary>
        [HttpPost("intercompany/sync-all")]
        public async Task<IActionResult> SyncAllIntercompanyInvoices([FromQuery] string? supplierCode = null)
        {
            // Passes "MANUAL" as the trigger label. The user is resolved without an explicit
            // value, so it comes from the login or headers, or falls back to "SUPPORT".
            var result = await _invoicingService.SyncAllPendingIntercompanyOrdersFromSupplierAsync(supplierCode, "MANUAL", ResolveUserCode());
            return Ok(result);
        }

        [HttpGet("drafts")]
        public async Task<IActionResult> GetDraftInvoices()
        {
            var drafts = await _invoicingService.GetDraftInvoicesAsync();
            return Ok(drafts);
        }

        [HttpPost("drafts/{id}/approve-and-post")]
        public async Task<IActionResult> ApproveDraftInvoice(int id, [FromQuery] string user = "SYSTEM")
        {
            // The query default "SYSTEM" loses to a logged-in identity or user headers, but is
            // used when neither is present.
            var approvalUser = ResolveUserCode(user);
            var result = await _invoicingService.ApproveAndPostDraftInvoiceAsync(id, approvalUser);
            if (result.Success)
            {
                return Ok(result);
            }
            return BadRequest(result);
        }

        // ==========================================
        // MANUAL DIESEL INVOICING & CREDIT/DEBIT NOTES ENDPOINTS
        // ==========================================

        [HttpPost("manual")]
        public async Task<IActionResult> PostManualInvoice([FromBody] ManualDieselInvoiceRequestDto request)
        {
            // A body that cannot be bound arrives as null and is rejected before the user code is
            // set on it.
            if (request == null)
            {
                return BadRequest(new { message = "Invalid invoice payload." });
            }
            request.CreatedByUser = ResolveUserCode(request.CreatedByUser);
            var result = await _invoicingService.CreateManualInvoiceAsync(request);
            if (result.Success)
            {
                return Ok(result);
            }
            return BadRequest(result);
        }

        [HttpPost("credit-debit-notes")]
        public async Task<IActionResult> PostCreditDebitNote([FromBody] CreditDebitNoteRequestDto request)
        {
            if (request == null)
            {
                return BadRequest(new { message = "Invalid credit/debit note payload." });
            }
            // Overwrites CreatedByUser with the resolved code, so a logged-in identity wins over
            // the client's value.
            request.CreatedByUser = ResolveUserCode(request.CreatedByUser);
            var result = await _invoicingService.CreateCreditDebitNoteAsync(request);
            if (result.Success)
            {
                return Ok(result);
            }
            return BadRequest(result);
        }

        [HttpGet("order-details/{orderNo}")]
        public async Task<IActionResult> GetFuelInvoiceOrderDetails(int orderNo)
        {
            // The order number comes from the route; a null result means no such fuel order and
            // becomes 404.
            var details = await _invoicingService.GetFuelInvoiceOrderDetailsAsync(orderNo);
            if (details == null)
            {
                return NotFound(new { message = $"Fuel order #{orderNo} not found." });
            }
            return Ok(details);
        }

        [HttpPost("order-subcontractor-invoice")]
        public async Task<IActionResult> PostOrderSubcontractorInvoice([FromBody] SingleSubcontractorInvoiceRequestDto request)
        {
            // Order numbers of zero or less are rejected here and never reach the service.
            if (request == null || request.OrderNo <= 0)
            {
                return BadRequest(new { message = "Invalid subcontractor invoice request payload." });
            }
            request.InvoiceByUser = ResolveUserCode(request.InvoiceByUser);
            var result = await _invoicingService.PostSingleSubcontractorInvoiceAsync(request);
            if (result.Success)
            {
                return Ok(result);
            }
            return BadRequest(result);
        }

        [HttpPost("order-supplier-invoice")]
        public async Task<IActionResult> PostOrderSupplierInvoice([FromBody] SingleSupplierInvoiceRequestDto request)
        {
            if (request == null || request.OrderNo <= 0)
            {
                return BadRequest(new { message = "Invalid supplier invoice request payload." });
            }
            // This DTO carries the user in a property named User; it gets the same resolution as
            // the other posting endpoints.
            request.User = ResolveUserCode(request.User);
            var result = await _invoicingService.PostSingleSupplierInvoiceAsync(request);
            if (result.Success)
            {
                return Ok(result);
            }
            return BadRequest(result);
        }

        /// <summary>
        /// The :int route constraint means non-numeric order numbers do not match this route at
        /// all.
        /// </summary>
        [HttpGet("tax-invoice-pdf/{orderNo:int}")]
        public async Task<IActionResult> GetDieselTaxInvoicePdf(int orderNo, [FromQuery] string? invoiceNo = null, [FromQuery] bool download = false)
        {
            try
            {
                // A missing invoice number is sent to the service as an empty string; the third
                // argument is always null here.
                var pdfBytes = await _invoicingService.GenerateDieselInvoicePdfAsync(orderNo, invoiceNo ?? "", null);
                // The file name uses the trimmed invoice number if given, otherwise the order
                // number, e.g. order 5123 gives Tax_Invoice_Diesel_5123.pdf.
                var safeInvoiceNo = !string.IsNullOrWhiteSpace(invoiceNo) ? invoiceNo.Trim() : orderNo.ToString();
                var fileName = $"Tax_Invoice_Diesel_{safeInvoiceNo}.pdf";

                // Passing a file name to File sets an attachment disposition so the browser saves
                // the file; otherwise an inline header is set so it displays in place.
                if (download)
                {
                    return File(pdfBytes, "application/pdf", fileName);
                }
                Response.Headers.Append("Content-Disposition", $"inline; filename=\"{fileName}\"");
                return File(pdfBytes, "application/pdf");
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException from PDF generation is treated as a client-side
                // problem (400) and its message is returned; any other exception becomes 500.
                return BadRequest(new { message = ex.Message });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to render diesel tax invoice PDF", error = ex.Message });
            }
        }

        /// <summary>
        /// PATCH and PUT behave the same: any request field left null keeps the stored value, so
        /// both act as partial updates.
        /// </summary>
        [HttpPatch("orders/{orderNo:int}/operational-details")]
        [HttpPut("orders/{orderNo:int}/operational-details")]
        public async Task<IActionResult> UpdateOrderOperationalDetails(int orderNo, [FromBody] UpdateOrderOperationalDetailsRequestDto request)
        {
            // The null check comes before the try block, so a missing body gets 400 without
            // opening a connection.
            if (request == null)
            {
                return BadRequest(new { message = "Request body is required." });
            }

            try
            {
                // The connection is disposed when the method exits, including on the early
                // NotFound return.
                using var connection = _dbConnectionFactory.CreateConnection();
                connection.Open();

                // Query old order details to compare/log changes
                var oldInfo = await connection.QueryFirstOrDefaultAsync(
                    @"
                    SELECT dt.ODERNO, dt.HORSEREGNO, dt.FLEETNO, dt.KWSORDER, dt.ODOREADING, dt.DRIVERNUMBER,
                           COALESCE(dt.fuelfulltype, 0) AS FuelFullType,
                           TRIM(CONCAT(COALESCE(dr.DRIVERNAMES, ''), ' ', COALESCE(dr.DRIVERSURENAME, ''))) AS DriverName
                    FROM dieseltrans dt
                    LEFT OUTER JOIN drivers dr ON dt.DRIVERNUMBER = dr.DRIVERNO
                    WHERE dt.ODERNO = @OrderNo",
                    new { OrderNo = orderNo });

                // A missing order returns 404 before anything is written.
                if (oldInfo == null)
                {
                    return NotFound(new { message = $"Order #{orderNo} was not found." });
                }

                // Stored fill type is normalised to 0 or 1; any value other than 1, including
                // NULL, becomes 0.
                int oldFuelFullType = Convert.ToInt32(oldInfo.FuelFullType ?? 0) == 1 ? 1 : 0;
                string oldDocket = (string)(oldInfo.KWSORDER ?? "");
                int oldOdo = Convert.ToInt32(oldInfo.ODOREADING ?? 0);
                string oldDriverNo = (string)(oldInfo.DRIVERNUMBER ?? "");
                string oldDriverName = (string)(oldInfo.DriverName ?? "");
                string regNo = (string)(oldInfo.HORSEREGNO ?? "");

                // Compute new values
                int newFuelFullType = (request.FuelFullType ?? oldFuelFullType) == 1 ? 1 : 0;
                // 1 is labelled "Top-Up Filling" and 0 "Full Filling"; these labels go into the
                // audit snapshots, the details text and the response.
                string oldFillLabel = oldFuelFullType == 1 ? "Top-Up Filling" : "Full Filling";
                string newFillLabel = newFuelFullType == 1 ? "Top-Up Filling" : "Full Filling";

                // An omitted docket keeps the old one; the result is trimmed and cut to 100
                // characters, so a 120-character docket keeps its first 100.
                string newDocket = (request.DocketNo ?? oldDocket).Trim();
                if (newDocket.Length > 100) newDocket = newDocket.Substring(0, 100);

                // A negative reading is clamped to 0, e.g. -50 is stored as 0; an omitted reading
                // keeps the old one.
                int newOdo = request.OdoReading.HasValue ? Math.Max(0, request.OdoReading.Value) : oldOdo;

                // An empty string clears the driver, while null keeps the old one; the value is
                // trimmed and capped at 50 characters.
                string newDriverNo = (request.DriverNumber ?? oldDriverNo).Trim();
                if (newDriverNo.Length > 50) newDriverNo = newDriverNo.Substring(0, 50);

                // Resolve new driver name for logging
                string newDriverName = "";
                // No lookup is made for a blank driver number, and an unknown number also leaves
                // the name empty; the name is used only for logging and the response.
                if (!string.IsNullOrWhiteSpace(newDriverNo))
                {
                    var driverInfo = await connection.QueryFirstOrDefaultAsync<string?>(
                        @"
                        SELECT TRIM(CONCAT(COALESCE(DRIVERNAMES, ''), ' ', COALESCE(DRIVERSURENAME, '')))
                        FROM drivers
                        WHERE DRIVERNO = @DriverNo LIMIT 1",
                        new { DriverNo = newDriverNo });
                    newDriverName = driverInfo ?? "";
                }

                // Update dieseltrans table
                await connection.ExecuteAsync(
                    @"
                    UPDATE dieseltrans
                    SET fuelfulltype = @FuelFullType,
                        KWSORDER = @DocketNo,
                        ODOREADING = @OdoReading,
                        DRIVERNUMBER = @DriverNumber
                    WHERE ODERNO = @OrderNo",
                    new
                    {
                        FuelFullType = newFuelFullType,
                        DocketNo = newDocket,
                        OdoReading = newOdo,
                        DriverNumber = newDriverNo,
                        OrderNo = orderNo
                    });

                // Propagate to truck odometer if reading is higher
                if (newOdo > 0 && !string.IsNullOrWhiteSpace(regNo))
                {
                    try
                    {
                        // The odometer is only ever raised: with CURRENTKILOS at 120000, a reading
                        // of 118000 changes nothing, and 125000 sets it to 125000. A failure here
                        // is caught and ignored, so the order update still proceeds.
                        await connection.ExecuteAsync(
                            @"
                            UPDATE truckinfo 
                            SET CURRENTKILOS = @Odo 
                            WHERE REGISTRATIONO = @RegNo 
                              AND (CURRENTKILOS IS NULL OR CURRENTKILOS < @Odo)",
                            new { Odo = newOdo, RegNo = regNo.Trim() });
                    }
                    catch { }
                }

                // Perform system audit logging
                string userCode = ResolveUserCode();

                // The user is resolved with no explicit value, so it comes from the login or the
                // user headers, or falls back to "SUPPORT". The two snapshots have matching fields
                // so the audit entry can compare old and new values field by field.
                var oldData = new
                {
                    FuelFullType = oldFuelFullType,
                    FillLabel = oldFillLabel,
                    DocketNo = oldDocket,
                    OdoReading = oldOdo,
                    DriverNumber = oldDriverNo,
                    DriverName = oldDriverName
                };

                var newData = new
                {
                    FuelFullType = newFuelFullType,
                    FillLabel = newFillLabel,
                    DocketNo = newDocket,
                    OdoReading = newOdo,
                    DriverNumber = newDriverNo,
                    DriverName = newDriverName
                };

                // Empty docket and driver values are shown as "None", e.g. "Docket: 'None' ->
                // 'KW77'". The odometer is always shown as numbers.
                string details = $"Filling: '{oldFillLabel}' -> '{newFillLabel}', " +
                                 $"Docket: '{(string.IsNullOrEmpty(oldDocket) ? "None" : oldDocket)}' -> '{(string.IsNullOrEmpty(newDocket) ? "None" : newDocket)}', " +
                                 $"Odo: {oldOdo} -> {newOdo}, " +
                                 $"Driver: '{(string.IsNullOrEmpty(oldDriverNo) ? "None" : oldDriverNo)}' -> '{(string.IsNullOrEmpty(newDriverNo) ? "None" : newDriverNo)}'";

                await _auditService.LogAsync(
                    entityName: "DieselOrder",
                    entityId: orderNo.ToString(),
                    action: "UPDATE",
                    httpContext: HttpContext,
                    preChangeValues: oldData,
                    postChangeValues: newData,
                    details: $"Updated operational info for Order #{orderNo} ({regNo}): {details}",
                    overrideUserCode: userCode);

                // The response echoes the values that were actually stored, after trimming,
                // truncation and clamping, not the raw request values.
                return Ok(new
                {
                    success = true,
                    message = $"Order #{orderNo} operational details updated and logged to system audit log.",
                    orderNo = orderNo,
                    fuelFullType = newFuelFullType,
                    useTopUp = newFuelFullType != 1,
                    fillLabel = newFillLabel,
                    docketNo = newDocket,
                    odoReading = newOdo,
                    driverNumber = newDriverNo,
                    driverName = newDriverName
                });
            }
            catch (Exception ex)
            {
                // Any failure in the read, update or audit steps ends here with 500 and the
                // exception message. A failed truck update does not, because it was caught above.
                return StatusCode(500, new { message = "Failed to update order operational details: " + ex.Message });
            }
        }
    }
}
