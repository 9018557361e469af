/*
 * Serves HTTP endpoints that read, save and delete supplier invoice drafts in the
 * maintenance_supplier_invoice_drafts table, and that list rows from maintenance_invoice_holds.
 * Each action opens its own connection from the factory, runs Dapper queries, and turns failures
 * into JSON error responses (404, 400, 409 or 500). Saving first checks the supplier and invoice
 * number and runs the validator's uniqueness check. It then resolves a financial period,
 * optionally archives a staged document to get a document number, and normalises totals before it
 * updates or inserts the draft. Drafts are changed or removed only while their status is DRAFT,
 * and line items are stored as a JSON string in lines_json.
 */
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenanceInvoicingController : ControllerBase
{
    [HttpGet("supplier-invoice-drafts/{id:int}")]
    public async Task<IActionResult> GetSupplierInvoiceDraftById(int id)
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            // Reading does not create the table, unlike save and delete. A database without the
            // table gives the same 404 as a missing row.
            if (!await TableExistsCachedAsync(conn, "maintenance_supplier_invoice_drafts", null))
            {
                return NotFound(new { error = $"Draft supplier invoice #{id} not found." });
            }

            // COALESCE fills blank text, the STANDARD tax option, a 15.00 VAT rate and zero totals
            // for NULL columns. The supplier name falls back to the stored code when no
            // subgeneralinfo row matches the code exactly.
            var row = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT d.id AS Id,
                           d.source_mode AS SourceMode,
                           d.status AS Status,
                           COALESCE(d.supplier_code, '') AS SupplierCode,
                           COALESCE(s.CRNAME, d.supplier_code) AS SupplierName,
                           COALESCE(d.invoice_no, '') AS InvoiceNo,
                           d.invoice_date AS InvoiceDate,
                           d.fin_period AS FinPeriod,
                           d.due_date AS DueDate,
                           d.order_no AS OrderNo,
                           d.jobcard_no AS JobCardNo,
                           d.site_code AS SiteCode,
                           COALESCE(d.docket_no, '') AS DocketNo,
                           COALESCE(d.ref_no, '') AS RefNo,
                           COALESCE(d.reg_no, '') AS RegNo,
                           COALESCE(d.trailer_reg_no, '') AS TrailerRegNo,
                           COALESCE(d.tax_option, 'STANDARD') AS TaxOption,
                           COALESCE(d.vat_perc, 15.00) AS VatPerc,
                           COALESCE(d.total_excl, 0) AS TotalExcl,
                           COALESCE(d.vat_amount, 0) AS VatAmount,
                           COALESCE(d.total_incl, 0) AS TotalIncl,
                           COALESCE(d.remarks, '') AS Remarks,
                           d.document_auto_no AS DocumentAutoNo,
                           COALESCE(d.staged_doc_filename, '') AS DocumentFileName,
                           d.lines_json AS LinesJson
                    FROM maintenance_supplier_invoice_drafts d
                    LEFT JOIN subgeneralinfo s ON d.supplier_code = s.CRNUMBER
                    WHERE d.id = @Id
                    LIMIT 1;",
                new { Id = id });

            if (row == null)
            {
                return NotFound(new { error = $"Draft supplier invoice #{id} not found." });
            }

            var lines = new List<InvoiceItemLineDto>();
            // The column value comes back as a dynamic object, so it is converted to a string
            // before parsing. A NULL column leaves the list empty.
            string? linesJsonRaw = row.LinesJson != null ? Convert.ToString(row.LinesJson) : null;
            if (!string.IsNullOrWhiteSpace(linesJsonRaw))
            {
                // Malformed JSON, or a JSON null, gives an empty line list instead of failing the
                // whole request.
                try
                {
                    lines = JsonSerializer.Deserialize<List<InvoiceItemLineDto>>(linesJsonRaw,
                                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                            ?? new List<InvoiceItemLineDto>();
                }
                catch
                {
                    lines = new List<InvoiceItemLineDto>();
                }
            }

            // The dynamic row still carries the raw LinesJson text next to the parsed lines.
            return Ok(new { success = true, draft = row, lines });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to load supplier invoice draft", message = ex.Message });
        }
    }

    [HttpPost("supplier-invoice-drafts")]
    public async Task<IActionResult> SaveSupplierInvoiceDraft([FromBody] SupplierInvoiceDraftSaveRequest request)
    {
        if (request is null)
        {
            return BadRequest(new { error = "Invalid draft payload." });
        }

        // Mode is trimmed and lower-cased, so " Order " becomes "order". Any value other than
        // order, jobcard or direct, such as "invoice", falls back to "direct".
        var normMode = (request.SourceMode ?? "direct").Trim().ToLowerInvariant();
        if (normMode != "order" && normMode != "jobcard" && normMode != "direct")
        {
            normMode = "direct";
        }

        var supplierCode = (request.SupplierCode ?? string.Empty).Trim();
        var invoiceNo = (request.InvoiceNo ?? string.Empty).Trim();

        // Both checks run on the trimmed values, so a code of only spaces is rejected here before
        // any database work.
        if (string.IsNullOrWhiteSpace(supplierCode))
        {
            return BadRequest(new { error = "Please select a Supplier before saving the invoice draft." });
        }

        if (string.IsNullOrWhiteSpace(invoiceNo))
        {
            return BadRequest(new { error = "Supplier Tax Invoice Number is required before saving the invoice draft." });
        }

        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            // The table is ensured before the uniqueness check and the writes, so saving works on
            // a database where it does not yet exist.
            await EnsureSupplierInvoiceDraftsTableAsync(conn, null);

            // The draft's own id and its linked job card and order numbers are passed as
            // exclusions to the validator. A duplicate makes it throw
            // DuplicateSupplierInvoiceException, which becomes a 409 below.
            await _supplierInvoiceValidator.EnforceUniqueSupplierInvoiceAsync(
                supplierCode, invoiceNo,
                excludeJobCardNo: request.JobCardNo,
                excludeOrderNo: request.OrderNo,
                existingConn: conn,
                excludeDraftId: request.Id);

            // A missing invoice date defaults to today's server date, and the period is resolved
            // from that date together with any requested period.
            var invDate = request.InvoiceDate ?? DateTime.Today;
            var finPeriod = await ResolveValidMaintenancePeriodAsync(conn, null, invDate, request.FinPeriod);

            // UserCode is preferred over SlnCode. The result is cut to its first 25 characters, so
            // a 30-character code keeps only 25. It is written only as created_by on insert.
            var user = GetCurrentUserSln(request.UserCode ?? request.SlnCode);
            if (user.Length > 25)
            {
                user = user.Substring(0, 25);
            }

            // The document number from the request is kept unless archiving a staged document
            // yields a positive number.
            var docAutoNo = request.DocumentAutoNo;

            if (!string.IsNullOrWhiteSpace(request.StagedDocumentToken))
            {
                // The source mode picks the archive kind: jobcard gives JOBCARD, order gives
                // ORDER, and direct gives MISC.
                var stagedKind = normMode == "jobcard" ? "JOBCARD" : (normMode == "order" ? "ORDER" : "MISC");
                var archivedAutoNo = await ArchiveStagedSupplierInvoiceDocumentAsync(
                    conn,
                    request.StagedDocumentToken,
                    request.StagedDocumentFileName,
                    supplierCode,
                    !string.IsNullOrWhiteSpace(invoiceNo) ? invoiceNo : $"DRAFT-{DateTime.UtcNow:yyyyMMddHHmmss}",
                    request.JobCardNo,
                    stagedKind);

                // A null or non-positive result from archiving leaves docAutoNo as the request
                // sent it.
                if (archivedAutoNo.HasValue && archivedAutoNo.Value > 0)
                {
                    docAutoNo = archivedAutoNo.Value;
                }
            }

            // Null lines are stored as an empty JSON array rather than NULL.
            var linesJson = JsonSerializer.Serialize(request.Lines ?? new List<InvoiceItemLineDto>());
            // Remarks win over Notes; Notes are used only when Remarks is blank.
            var notesText = string.IsNullOrWhiteSpace(request.Remarks)
                ? (request.Notes?.Trim() ?? string.Empty)
                : request.Remarks.Trim();

            // Normalise totals: direct-capture may carry totals inside the line items array.
            var totalExcl = request.TotalExcl ?? 0m;
            var vatAmount = request.VatAmount ?? 0m;
            // When no inclusive total is sent, it is derived from the other two. For example, excl
            // 100 and VAT 15 give 115.
            var totalIncl = request.TotalIncl ?? (totalExcl + vatAmount);
            // In direct mode with lines and a zero inclusive total, all three totals are
            // recomputed from the lines, replacing any sent excl and VAT. Each line uses
            // AmountIncl, or excl plus VAT when that is zero. For example, lines (100, 15, 0) and
            // (50, 7.5, 57.5) give excl 150, VAT 22.5 and incl 172.5.
            if (normMode == "direct" && request.Lines != null && request.Lines.Count > 0 && totalIncl == 0m)
            {
                totalExcl = request.Lines.Sum(l => l.AmountExcl);
                vatAmount = request.Lines.Sum(l => l.VatAmount);
                totalIncl = request.Lines.Sum(l => l.AmountIncl != 0m ? l.AmountIncl : (l.AmountExcl + l.VatAmount));
            }

            int draftId;

            // A positive id means update. A null, zero or negative id inserts a new draft.
            if (request.Id.HasValue && request.Id.Value > 0)
            {
                // Update existing Draft only.
                const string updateSql = @"
                        UPDATE maintenance_supplier_invoice_drafts
                        SET source_mode = @SourceMode,
                            supplier_code = @SupplierCode,
                            invoice_no = @InvoiceNo,
                            invoice_date = @InvoiceDate,
                            fin_period = @FinPeriod,
                            due_date = @DueDate,
                            order_no = @OrderNo,
                            jobcard_no = @JobCardNo,
                            site_code = @SiteCode,
                            docket_no = @DocketNo,
                            ref_no = @RefNo,
                            reg_no = @RegNo,
                            trailer_reg_no = @TrailerRegNo,
                            tax_option = @TaxOption,
                            vat_perc = @VatPerc,
                            total_excl = @TotalExcl,
                            vat_amount = @VatAmount,
                            total_incl = @TotalIncl,
                            remarks = @Remarks,
                            staged_doc_filename = COALESCE(NULLIF(@DocFileName, ''), staged_doc_filename),
                            document_auto_no = COALESCE(@DocAutoNo, document_auto_no),
                            lines_json = @LinesJson
                        WHERE id = @Id AND status = 'DRAFT';";

                // The status condition leaves posted rows untouched. An empty file name keeps the
                // stored staged_doc_filename, and a null docAutoNo keeps the stored
                // document_auto_no. created_by is never changed on update.
                var updated = await conn.ExecuteAsync(updateSql, new
                {
                    Id = request.Id.Value,
                    SourceMode = normMode,
                    SupplierCode = supplierCode,
                    InvoiceNo = invoiceNo,
                    InvoiceDate = invDate.Date,
                    FinPeriod = finPeriod,
                    DueDate = request.DueDate?.Date,
                    OrderNo = request.OrderNo,
                    JobCardNo = request.JobCardNo,
                    SiteCode = request.SiteCode,
                    DocketNo = request.DocketNo?.Trim() ?? "",
                    RefNo = request.RefNo?.Trim() ?? "",
                    RegNo = request.RegNo?.Trim() ?? "",
                    TrailerRegNo = request.TrailerRegNo?.Trim() ?? "",
                    TaxOption = request.TaxOption ?? "STANDARD",
                    VatPerc = request.VatPerc ?? 15.00m,
                    TotalExcl = totalExcl,
                    VatAmount = vatAmount,
                    TotalIncl = totalIncl,
                    Remarks = notesText,
                    DocFileName = request.StagedDocumentFileName?.Trim() ?? "",
                    DocAutoNo = docAutoNo,
                    LinesJson = linesJson
                });

                // Zero affected rows means there is no row with this id whose status is still
                // DRAFT.
                if (updated == 0)
                {
                    return BadRequest(new { error = "Draft invoice could not be updated (it may have already been posted or removed)." });
                }

                draftId = request.Id.Value;
            }
            else
            {
                // New rows always start with status DRAFT. LAST_INSERT_ID runs in the same command
                // on the same connection, so it returns this insert's generated id.
                const string insertSql = @"
                        INSERT INTO maintenance_supplier_invoice_drafts (
                            source_mode, status, supplier_code, invoice_no, invoice_date, fin_period, due_date,
                            order_no, jobcard_no, site_code, docket_no, ref_no, reg_no, trailer_reg_no,
                            tax_option, vat_perc, total_excl, vat_amount, total_incl, remarks,
                            staged_doc_filename, document_auto_no, lines_json, created_by
                        ) VALUES (
                            @SourceMode, 'DRAFT', @SupplierCode, @InvoiceNo, @InvoiceDate, @FinPeriod, @DueDate,
                            @OrderNo, @JobCardNo, @SiteCode, @DocketNo, @RefNo, @RegNo, @TrailerRegNo,
                            @TaxOption, @VatPerc, @TotalExcl, @VatAmount, @TotalIncl, @Remarks,
                            @DocFileName, @DocAutoNo, @LinesJson, @CreatedBy
                        );
                        SELECT LAST_INSERT_ID();";

                // ExecuteScalarAsync reads the value of the trailing SELECT, which is the new
                // draft id.
                draftId = await conn.ExecuteScalarAsync<int>(insertSql, new
                {
                    SourceMode = normMode,
                    SupplierCode = supplierCode,
                    InvoiceNo = invoiceNo,
                    InvoiceDate = invDate.Date,
                    FinPeriod = finPeriod,
                    DueDate = request.DueDate?.Date,
                    OrderNo = request.OrderNo,
                    JobCardNo = request.JobCardNo,
                    SiteCode = request.SiteCode,
                    DocketNo = request.DocketNo?.Trim() ?? "",
                    RefNo = request.RefNo?.Trim() ?? "",
                    RegNo = request.RegNo?.Trim() ?? "",
                    TrailerRegNo = request.TrailerRegNo?.Trim() ?? "",
                    TaxOption = request.TaxOption ?? "STANDARD",
                    VatPerc = request.VatPerc ?? 15.00m,
                    TotalExcl = totalExcl,
                    VatAmount = vatAmount,
                    TotalIncl = totalIncl,
                    Remarks = notesText,
                    DocFileName = request.StagedDocumentFileName?.Trim() ?? "",
                    DocAutoNo = docAutoNo,
                    LinesJson = linesJson,
                    CreatedBy = user
                });
            }

            // documentAutoNo is returned so the caller learns a number assigned by archiving
            // during this save.
            return Ok(new
            {
                success = true,
                supplierInvoiceId = draftId,
                documentAutoNo = docAutoNo,
                message =
                    $"Supplier Invoice {(string.IsNullOrWhiteSpace(invoiceNo) ? $"Draft #{draftId}" : "#" + invoiceNo)} saved as Draft (not posted to ledger)."
            });
        }
        catch (DuplicateSupplierInvoiceException dupEx)
        {
            // The validator's result object is passed back so the client can show which invoice
            // clashed.
            return Conflict(new { error = dupEx.Message, duplicate = true, duplicateResult = dupEx.Result });
        }
        catch (Exception ex)
        {
            // Any other failure, including a failure inside archiving or period resolution,
            // becomes a 500 with the exception message.
            return StatusCode(500, new { error = "Failed to save supplier invoice draft", message = ex.Message });
        }
    }

    [HttpDelete("supplier-invoice-drafts/{id:int}")]
    public async Task<IActionResult> DeleteSupplierInvoiceDraft(int id)
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            // Ensuring the table here means a delete on a fresh database gives 404 rather than a
            // SQL error.
            await EnsureSupplierInvoiceDraftsTableAsync(conn, null);

            // The status condition means posted invoices can never be deleted through this
            // endpoint.
            const string sql = @"DELETE FROM maintenance_supplier_invoice_drafts WHERE id = @Id AND status = 'DRAFT';";
            var rows = await conn.ExecuteAsync(sql, new { Id = id });
            // Zero rows covers both a missing id and a row whose status is no longer DRAFT; the
            // two cases are not told apart.
            if (rows == 0)
            {
                return NotFound(new { error = "Draft invoice not found or already posted." });
            }

            return Ok(new { success = true, message = $"Draft supplier invoice #{id} deleted." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to delete supplier invoice draft", message = ex.Message });
        }
    }

    // ---- Invoice holds (reconciliation on hold) ----

    [HttpGet("holds")]
    public async Task<IActionResult> GetInvoiceHolds([FromQuery] string status = "ON_HOLD")
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            // The filter is trimmed and upper-cased, so "released" matches RELEASED. A null value
            // falls back to ON_HOLD.
            var filter = (status ?? "ON_HOLD").Trim().ToUpperInvariant();
            // Only one of two fixed fragments is joined into the SQL. The status value itself
            // always goes in as the @Status parameter.
            var where = filter == "ALL"
                ? "1=1"
                : "h.hold_status = @Status";

            // Supplier codes are trimmed on both sides of the join. The name falls back to the
            // stored supplier_name, then the code. Purchase order columns are NULL when no order
            // matches, and the newest holds come first.
            var rows = await conn.QueryAsync(@"
                    SELECT
                        h.id AS Id,
                        h.order_no AS OrderNo,
                        h.jobcard_no AS JobCardNo,
                        h.supplier_code AS SupplierCode,
                        COALESCE(s.CRNAME, h.supplier_name, h.supplier_code) AS SupplierName,
                        h.invoice_no AS InvoiceNo,
                        h.invoice_date AS InvoiceDate,
                        h.capture_mode AS CaptureMode,
                        h.staged_doc_token AS StagedDocToken,
                        h.staged_doc_name AS StagedDocName,
                        h.order_total_excl AS OrderTotalExcl,
                        h.order_total_vat AS OrderTotalVat,
                        h.order_total_incl AS OrderTotalIncl,
                        h.invoice_total_excl AS InvoiceTotalExcl,
                        h.invoice_total_vat AS InvoiceTotalVat,
                        h.invoice_total_incl AS InvoiceTotalIncl,
                        h.variance_amount AS VarianceAmount,
                        h.hold_reason AS HoldReason,
                        h.hold_status AS HoldStatus,
                        h.created_by AS CreatedBy,
                        h.created_at AS CreatedAt,
                        h.released_by AS ReleasedBy,
                        h.released_at AS ReleasedAt,
                        h.release_notes AS ReleaseNotes,
                        p.ORDERDATE AS OrderDate,
                        p.REFNO AS OrderRefNo,
                        p.quotation_id AS QuotationId
                    FROM maintenance_invoice_holds h
                    LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(h.supplier_code)
                    LEFT JOIN purchorder p ON p.ORDERNO = h.order_no
                    WHERE " + where + @"
                    ORDER BY h.id DESC;",
                new { Status = filter });

            // Rows are returned as a bare array, without the success wrapper the draft endpoints
            // use.
            return Ok(rows);
        }
        catch (Exception ex)
        {
            // Any query failure, including a missing holds table, is reported as a 500 with the
            // exception message.
            return StatusCode(500, new { error = "Failed to load invoice holds", message = ex.Message });
        }
    }
}
