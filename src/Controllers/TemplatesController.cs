/*
 * Serves the document template API. It reads and saves per-document-type table layouts stored as
 * JSON in the document_templates table, renders PDFs through the injected PDF service, and lists
 * the fields a layout may use. Layout reads, saves and the saved-preview helper pick a row the
 * same way: by explicit template id when one is given, otherwise by upper-cased type, preferring
 * the default row and then the highest autono. When no row or no parsable JSON is found,
 * DocumentLayoutConfig.GetDefault supplies a baseline, so reads and previews still return a
 * layout. Saves validate and renumber columns, write inside a transaction, and then record an
 * audit entry.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// [ApiController] has the framework bind complex parameters such as the request bodies from
    /// JSON and answer 400 on model-binding failures before an action runs. [controller] resolves
    /// to "Templates", so every route below starts with api/Templates, e.g. GET
    /// api/Templates/INVOICE.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class TemplatesController : ControllerBase
    {
        /// <summary>
        /// Each action creates its own connection from this factory and disposes it in a using
        /// block, so no connection is kept between requests.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Produces the PDF bytes for previews and for invoice, jobcard and statement documents.
        /// The controller only wraps those bytes in a file response.
        /// </summary>
        private readonly IDocumentPdfService _pdfService;
        /// <summary>
        /// Receives one audit record after each layout save, and only after the transaction has
        /// committed.
        /// </summary>
        private readonly IAuditService _auditService;

        /// <summary>
        /// All three dependencies come from ASP.NET Core dependency injection. The constructor only
        /// stores them and performs no null checks.
        /// </summary>
        public TemplatesController(
            DbConnectionFactory dbConnectionFactory,
            IDocumentPdfService pdfService,
            IAuditService auditService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _pdfService = pdfService;
            _auditService = auditService;
        }

        // ==========================================
        // REST API ENDPOINTS
        // ==========================================

        // 1. Get Template Configuration by Document Type (e.g. INVOICE, JOBCARD, STATEMENT)
        [HttpGet("{documentType}")]
        public async Task<IActionResult> GetTemplateLayout(string documentType, [FromQuery] int? templateId = null)
        {
            // Blank input, such as a route segment that decodes to spaces, is rejected before any
            // database work.
            if (string.IsNullOrWhiteSpace(documentType))
            {
                return BadRequest(new { message = "Document type is required." });
            }

            // Normalises the route value, so "invoice " and "Invoice" both become "INVOICE". The
            // SQL compares against UPPER(template_type), so stored casing does not matter. The
            // same value names the fallback defaults and the response's TemplateType.
            string typeUpper = documentType.Trim().ToUpperInvariant();

            // This try covers connection creation and the query. JSON problems are handled by the
            // inner try, so they fall back to defaults instead of ending here.
            try
            {
                // Dapper opens a closed connection for the query and closes it again, so this read
                // path does not call Open. The using block disposes the connection even when an
                // exception jumps to the catch below.
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // Query active system default template for this document type
                    string sql = @"
                    SELECT 
                        autono AS AutoNo,
                        template_code AS TemplateCode,
                        name AS Name,
                        template_type AS TemplateType,
                        description AS Description,
                        is_default AS IsDefault,
                        is_active AS IsActive,
                        layout_config AS LayoutConfig,
                        updated_at AS UpdatedAt
                    FROM document_templates
                    WHERE (@TemplateId IS NOT NULL AND autono = @TemplateId) OR (@TemplateId IS NULL AND UPPER(template_type) = @Type)
                    ORDER BY CASE WHEN is_default = 'Y' THEN 0 ELSE 1 END, autono DESC

                    LIMIT 1;";

                    // When templateId is given, only that autono can match and the type plays no
                    // part in selection. Otherwise every row of the type matches. The ORDER BY
                    // puts the is_default 'Y' row first and, among equals, the highest autono, so
                    // LIMIT 1 keeps that one. Example: INVOICE rows 4 (default) and 9 (not
                    // default) yield row 4. No match gives null rather than an exception.
                    var template = await connection.QueryFirstOrDefaultAsync<DocumentTemplate>(sql, new { Type = typeUpper, TemplateId = templateId });

                    // Each branch below assigns this before the response is built.
                    DocumentLayoutConfig config = null;
                    // A row whose layout_config is empty or whitespace gets the baseline layout,
                    // but its own metadata is still used in the response below.
                    if (template != null && !string.IsNullOrWhiteSpace(template.LayoutConfig))
                    {
                        try
                        {
                            // Deserialize returns null for the literal JSON null, which the ??
                            // maps to the baseline. Malformed JSON throws instead and lands in the
                            // catch. Either way a bad stored layout still yields a 200 with the
                            // default layout rather than a 500.
                            config = JsonSerializer.Deserialize<DocumentLayoutConfig>(template.LayoutConfig) ?? DocumentLayoutConfig.GetDefault(typeUpper);
                        }
                        catch
                        {
                            // JSON parsing error fallback
                            config = DocumentLayoutConfig.GetDefault(typeUpper);
                        }
                    }
                    else
                    {
                        // If template doesn't exist in database, auto-provision baseline configuration
                        config = DocumentLayoutConfig.GetDefault(typeUpper);
                    }

                    // Every field has a fallback for the no-row case, so the client always gets a
                    // complete object. Example: type JOBCARD with no row gives AutoNo 0,
                    // TemplateCode "JOBCARD-DEF" and Name "Default JOBCARD Template". TemplateType
                    // always echoes the normalised route value, even when templateId selected a
                    // row stored under another type.
                    var response = new TemplateConfigResponse
                    {
                        AutoNo = template?.AutoNo ?? 0,
                        TemplateCode = template?.TemplateCode ?? (typeUpper + "-DEF"),
                        Name = template?.Name ?? ("Default " + typeUpper + " Template"),
                        TemplateType = typeUpper,
                        Description = template?.Description ?? ("Standard default layout for " + typeUpper),
                        IsDefault = template?.IsDefault ?? "Y",
                        IsActive = template?.IsActive ?? "Y",
                        LayoutConfig = config,
                        UpdatedAt = template?.UpdatedAt
                    };

                    // A successful query always answers 200, even when no row exists, because a
                    // default layout is synthesised above.
                    return Ok(response);
                }
            }
            catch (Exception ex)
            {
                // Connection and SQL failures end here as a 500 whose message carries the
                // normalised type and the exception text.
                return StatusCode(500, new { message = "Error retrieving template layout for '" + typeUpper + "': " + ex.Message });
            }
        }

        // 2. Save current layout configurations as the default database template row
        [HttpPut("{documentType}")]
        public async Task<IActionResult> SaveTemplateLayout(string documentType, [FromBody] SaveTemplateConfigRequest request, [FromQuery] int? templateId = null)
        {
            if (string.IsNullOrWhiteSpace(documentType))
            {
                return BadRequest(new { message = "Document type is required." });
            }

            // Normalised exactly as in GetTemplateLayout, so a save and a later read with the same
            // type address the same rows.
            string typeUpper = documentType.Trim().ToUpperInvariant();

            // This check must come first, because every following step dereferences
            // request.LayoutConfig.
            if (request == null || request.LayoutConfig == null)
            {
                return BadRequest(new { message = "Invalid request payload. LayoutConfig is required." });
            }

            // Ensure document type consistency
            var config = request.LayoutConfig;
            // Replaces whatever DocumentType the client sent, so the stored JSON always carries
            // the route's normalised type. This mutates the bound request object, which is also
            // what the audit entry and the response carry.
            config.DocumentType = typeUpper;

            // Validate table columns
            if (config.Columns == null || !config.Columns.Any())
            {
                // A null or empty Columns list ends the request with 400, so the Any, GroupBy and
                // OrderBy calls below never see null.
                return BadRequest(new { message = "Template layout configuration must contain at least one column definition." });
            }

            // Ensure at least 1 column is visible
            bool hasVisibleColumn = config.Columns.Any(c => c.Visible);
            if (!hasVisibleColumn)
            {
                return BadRequest(new { message = "At least one table column must be marked visible." });
            }

            // Check for duplicated column IDs
            var duplicatedIds = config.Columns
                .GroupBy(c => c.Id)
                .Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            // The grouping above puts all null or blank Ids into groups but leaves them out of the
            // report, so several columns without an Id pass here and receive generated Ids in the
            // loop below. Comparison is case-sensitive, so "qty" and "Qty" are distinct. Example:
            // Ids a, b, a, null, null report only "a".
            if (duplicatedIds.Any())
            {
                // All duplicated Ids appear in one message, e.g. "Duplicate column ID detected: a,
                // qty".
                return BadRequest(new { message = "Duplicate column ID detected: " + string.Join(", ", duplicatedIds) });
            }

            // Reorder visible columns before writing to DB
            int order = 1;
            // Renumbers every column, hidden ones included, to 1..n in ascending order of the
            // Order the client sent. LINQ OrderBy is a stable sort, so columns with equal Order
            // keep their list position. Example: columns A, B, C with Orders 5, 2, 2 become 3, 1,
            // 2. Only the Order values change; the Columns list keeps its original sequence in the
            // saved JSON.
            foreach (var col in config.Columns.OrderBy(c => c.Order))
            {
                col.Order = order++;
                if (string.IsNullOrWhiteSpace(col.Id))
                {
                    // order was already incremented on the line above, so the suffix is one more
                    // than the column's new Order. Example: the first column, with a blank Id and
                    // Field "qty", gets Order 1 and Id "col_qty_2". Each column gets a distinct
                    // suffix within one save, so generated Ids do not collide with each other.
                    col.Id = "col_" + col.Field + "_" + order;
                }
            }

            // Serialised only after validation and renumbering, so the stored text carries the
            // normalised type, the sequential orders and the generated Ids. Indentation only
            // affects the stored text's layout. Property naming uses the default System.Text.Json
            // settings, the same defaults the read paths use when deserialising.
            string jsonConfig = JsonSerializer.Serialize(config, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            try
            {
                // Unlike the read paths, this one needs the transaction below, and
                // BeginTransaction requires an already open connection, so Open is called
                // explicitly.
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    connection.Open();
                    // The lookup and the write both pass this transaction and run as one unit. If
                    // anything throws before Commit, disposing the transaction in its using block
                    // discards the uncommitted write.
                    using (IDbTransaction transaction = connection.BeginTransaction())
                    {
                        // Check if custom template already exists for this document type
                        string upsertSql = @"
                    SELECT autono AS AutoNo, name AS Name, template_type AS TemplateType, layout_config AS LayoutConfig 
                    FROM document_templates 
                    WHERE (@TemplateId IS NOT NULL AND autono = @TemplateId) OR (@TemplateId IS NULL AND UPPER(template_type) = @Type)
                    ORDER BY CASE WHEN is_default = 'Y' THEN 0 ELSE 1 END, autono DESC
                    LIMIT 1;";

                        // Uses the same selection rule as GetTemplateLayout, so a save updates the
                        // row that a read with the same type and templateId would return. If
                        // templateId names an autono that does not exist, nothing matches and the
                        // else branch inserts a new row instead.
                        var existing = await connection.QueryFirstOrDefaultAsync<DocumentTemplate>(upsertSql, new { Type = typeUpper, TemplateId = templateId }, transaction);

                        // Both branches assign this value. It feeds the audit entry and the
                        // response.
                        int savedTemplateId;
                        if (existing != null)
                        {
                            savedTemplateId = existing.AutoNo;
                            // Updates the matched row in place. COALESCE keeps the stored name and
                            // description when the request leaves them blank, because blank values
                            // are sent as DBNull below. updated_at comes from the database clock
                            // via NOW().
                            string updateSql = @"
                        UPDATE document_templates SET
                            layout_config = @LayoutConfig,
                            name = COALESCE(@Name, name),
                            description = COALESCE(@Description, description),
                            updated_at = NOW()
                        WHERE autono = @Id;";

                            // A whitespace-only Name or Description counts as absent and goes in
                            // as DBNull, so "  " leaves the stored value unchanged, while "Main "
                            // is saved trimmed as "Main".
                            await connection.ExecuteAsync(updateSql, new
                            {
                                Id = savedTemplateId,
                                LayoutConfig = jsonConfig,
                                Name = !string.IsNullOrWhiteSpace(request.Name) ? request.Name.Trim() : (object)DBNull.Value,
                                Description = !string.IsNullOrWhiteSpace(request.Description) ? request.Description.Trim() : (object)DBNull.Value
                            }, transaction);
                        }
                        else
                        {
                            // Create baseline default template row for this document type
                            string insertSql = @"
                        INSERT INTO document_templates (
                            template_code, name, template_type, description, is_default, is_active, source_system, source_tables, layout_config, created_by, created_at
                        ) VALUES (
                            @TemplateCode, @Name, @TemplateType, @Description, 'Y', 'Y', 'TalnoMex Transport', 'loads, contracts, debtors', @LayoutConfig, @CreatedBy, NOW()
                        );
                        SELECT LAST_INSERT_ID();";

                            // Inserts a new default, active row and reads its generated key back
                            // with LAST_INSERT_ID in the same command. The code is always the type
                            // plus "-DEF", e.g. "INVOICE-DEF". Here a whitespace-only Name trims
                            // to an empty string instead of falling back, because ?? replaces only
                            // null. created_by takes the signed-in user's name, or "ADMIN" when no
                            // name is available.
                            savedTemplateId = await connection.ExecuteScalarAsync<int>(insertSql, new
                            {
                                TemplateCode = typeUpper + "-DEF",
                                Name = request.Name?.Trim() ?? "Standard " + typeUpper + " Template",
                                TemplateType = typeUpper,
                                Description = request.Description?.Trim() ?? "Default layout for " + typeUpper,
                                LayoutConfig = jsonConfig,
                                CreatedBy = User.Identity?.Name ?? "ADMIN"
                            }, transaction);
                        }

                        // Commit happens before the audit call, so an exception from auditing
                        // cannot undo the saved layout. That exception still reaches the outer
                        // catch and is answered with a 500.
                        transaction.Commit();

                        // Log change to Audit table
                        await _auditService.LogAsync(
                            entityName: "DocumentTemplate",
                            entityId: savedTemplateId.ToString(),
                            action: "UPDATE_LAYOUT_CONFIG",
                            httpContext: HttpContext,
                            preChangeValues: null,
                            postChangeValues: config,
                            details: $"Updated dynamic layout configuration for template '{typeUpper}' (ID: {savedTemplateId})"
                        );

                        // Built from the request and fixed defaults, not re-read from the
                        // database. After an update, TemplateCode, Name and Description may
                        // therefore differ from the row, e.g. when a blank name kept the stored
                        // one through COALESCE. UpdatedAt is the server's UTC clock rather than
                        // the database NOW() value.
                        var finalResponse = new TemplateConfigResponse
                        {
                            AutoNo = savedTemplateId,
                            TemplateCode = typeUpper + "-DEF",
                            Name = request.Name?.Trim() ?? "Standard " + typeUpper + " Template",
                            TemplateType = typeUpper,
                            Description = request.Description?.Trim() ?? "Default layout for " + typeUpper,
                            IsDefault = "Y",
                            IsActive = "Y",
                            LayoutConfig = config,
                            UpdatedAt = DateTime.UtcNow
                        };

                        return Ok(finalResponse);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached by connection, query, commit and audit failures. Validation problems
                // were already answered with 400 above.
                return StatusCode(500, new { message = "Error saving template layout for '" + typeUpper + "': " + ex.Message });
            }
        }

        // 3. Generate Interactive Live Preview PDF using Dynamic Layout Builder
        [HttpPost("{documentType}/preview-pdf")]
        public async Task<IActionResult> GeneratePreviewPdfPost(string documentType, [FromBody] DocumentLayoutConfig config)
        {
            // If the body binds to null, the preview uses the baseline layout for the type instead
            // of failing. documentType is used exactly as sent, without trimming or upper-casing.
            if (config == null)
            {
                config = DocumentLayoutConfig.GetDefault(documentType);
            }

            try
            {
                // The layout from the body goes straight to the renderer. Nothing is saved, and
                // none of the column checks from SaveTemplateLayout are applied, so unsaved edits
                // can be previewed.
                var pdfBytes = await _pdfService.GeneratePreviewPdfAsync(documentType, config);
                // The third argument sets the download name, e.g. "INVOICE_Preview.pdf", built
                // from documentType as it appeared in the route.
                return File(pdfBytes, "application/pdf", documentType + "_Preview.pdf");
            }
            catch (Exception ex)
            {
                // Only renderer or baseline-creation exceptions reach here, since no database work
                // happens in this action.
                return StatusCode(500, new { message = "Failed to render preview PDF: " + ex.Message });
            }
        }

        // 3.1 Generate Interactive Live Preview PDF using Dynamic Layout Builder (GET fallback so browser URLs always fallback to saved DB config)
        [HttpGet("{documentType}/preview-pdf")]
        public async Task<IActionResult> GeneratePreviewPdfGet(string documentType)
        {
            try
            {
                // Loads the stored layout for the type only, never by template id, because the
                // helper always queries with a null TemplateId. Lookup and parse errors are
                // absorbed inside the helper, so they do not reach this catch.
                var config = await GetSavedOrFallbackConfig(documentType);

                // The raw route value, not the helper's normalised one, is what the renderer
                // receives.
                var pdfBytes = await _pdfService.GeneratePreviewPdfAsync(documentType, config);
                return File(pdfBytes, "application/pdf", documentType + "_Preview.pdf");
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to render preview PDF: " + ex.Message });
            }
        }

        // 4. Generate Invoice PDF
        [HttpGet("invoices/{invoiceNo}/pdf")]
        public async Task<IActionResult> GenerateInvoicePdf(string invoiceNo, [FromQuery] int? templateId = null)
        {
            // Only a blank number is rejected here. Whether the invoice exists is left to the PDF
            // service, and its exceptions become a 500 below.
            if (string.IsNullOrWhiteSpace(invoiceNo))
            {
                return BadRequest(new { message = "Invoice Number is required." });
            }

            try
            {
                // The second argument is passed as null, and templateId is forwarded unchanged,
                // including when it is null.
                var pdfBytes = await _pdfService.GenerateInvoicePdfAsync(invoiceNo, null, templateId);
                // The number goes into the file name as received, e.g. "Invoice_1001.pdf".
                return File(pdfBytes, "application/pdf", "Invoice_" + invoiceNo + ".pdf");
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to generate invoice PDF: " + ex.Message });
            }
        }

        // 5. Generate Jobcard PDF
        [HttpGet("jobcards/{jobcardNo:int}/pdf")]
        public async Task<IActionResult> GenerateJobcardPdf(int jobcardNo, [FromQuery] int? templateId = null)
        {
            // The :int route constraint means a non-numeric jobcard number never matches this
            // action, so the framework answers 404 and no blank check is needed.
            try
            {
                // Same call pattern as the invoice action: null as the second argument and
                // templateId passed through.
                var pdfBytes = await _pdfService.GenerateJobcardPdfAsync(jobcardNo, null, templateId);
                return File(pdfBytes, "application/pdf", $"Jobcard_{jobcardNo}.pdf");
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to generate jobcard PDF: " + ex.Message });
            }
        }

        // 6. Generate Account Statement PDF
        [HttpGet("statements/{debCode}/pdf")]
        public async Task<IActionResult> GenerateStatementPdf(string debCode, [FromQuery] DateTime? start = null, [FromQuery] DateTime? end = null, [FromQuery] int? templateId = null)
        {
            // Only the debtor code is required. The date range is optional and is not checked
            // here.
            if (string.IsNullOrWhiteSpace(debCode))
            {
                return BadRequest(new { message = "Debtor Code is required." });
            }

            try
            {
                // start and end are passed as null when absent, leaving the period choice to the
                // service. Nothing here checks that start precedes end.
                var pdfBytes = await _pdfService.GenerateStatementPdfAsync(debCode, start, end, null, templateId);
                return File(pdfBytes, "application/pdf", "Statement_" + debCode + ".pdf");
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to generate statement PDF: " + ex.Message });
            }
        }

        // 7. Query list of available fields for a given document type
        [HttpGet("available-fields/{documentType}")]
        public IActionResult GetAvailableFields(string documentType)
        {
            // Padded or lower-cased input such as " jobcard" still selects the jobcard list. The
            // null check falls back to INVOICE.
            string typeUpper = (documentType ?? "INVOICE").Trim().ToUpperInvariant();

            // The list is rebuilt on every call and returned in the order written. Each entry
            // carries a field name, label, source table, category, format, default width and
            // alignment, a description and a sample value.
            var fields = new List<AvailableFieldDefinition>();
            // Only the exact normalised names JOBCARD, STATEMENT, DIESEL and TRUCKSTOP_WASHBAY
            // select a specialised list. Any other type, including INVOICE and unknown values,
            // falls through to the invoice catalogue in the final branch.
            if (typeUpper == "JOBCARD")
            {
                // Eleven jobcard entries: seven workshop line fields followed by four vehicle and
                // instruction fields. Widths are percentage strings and are not checked to add up
                // to any total.
                fields.AddRange(new[]
                {
                    // Jobcard Lines
                    new AvailableFieldDefinition { Field = "stockItem", Label = "Item Type (Part / Labour)", SourceTable = "jobcards_detail", Category = "Workshop Lines", Format = "text", DefaultWidth = "10%", DefaultAlign = "center", Description = "Designates whether line is a fitted replacement part or mechanic labour", SampleValue = "Part" },
                    new AvailableFieldDefinition { Field = "trailerNo",  Label = "Unit (Truck / Trailer)",  SourceTable = "jobcards_detail", Category = "Workshop Lines", Format = "text", DefaultWidth = "12%", DefaultAlign = "left", Description = "Asset unit allocation (Truck, Trailer 1, or Trailer 2)", SampleValue = "Truck" },
                    new AvailableFieldDefinition { Field = "stockCode",  Label = "Part / Labour Code",      SourceTable = "jobcards_detail", Category = "Workshop Lines", Format = "text", DefaultWidth = "14%", DefaultAlign = "left", Description = "ERP inventory item stock code or labour service code", SampleValue = "FLT-OIL-55" },
                    new AvailableFieldDefinition { Field = "stockDescription", Label = "Description of Work / Parts", SourceTable = "jobcards_detail", Category = "Workshop Lines", Format = "text", DefaultWidth = "30%", DefaultAlign = "left", Description = "Full description of fitted components or maintenance tasks", SampleValue = "Fleetguard High Efficiency Oil Filter Cartridge" },
                    new AvailableFieldDefinition { Field = "stockQty",   Label = "Quantity / Hours",        SourceTable = "jobcards_detail", Category = "Workshop Lines", Format = "number", DefaultWidth = "10%", DefaultAlign = "right", Description = "Units fitted or technician labour hours expended", SampleValue = 2.0 },
                    new AvailableFieldDefinition { Field = "stockUnitPrice", Label = "Unit Cost / Rate",    SourceTable = "jobcards_detail", Category = "Workshop Lines", Format = "currency", DefaultWidth = "12%", DefaultAlign = "right", Description = "Cost per unit or mechanic hourly labour charge", SampleValue = 480.00 },
                    new AvailableFieldDefinition { Field = "totalExcl",  Label = "Total (Excl VAT)",      SourceTable = "jobcards_detail", Category = "Workshop Lines", Format = "currency", DefaultWidth = "12%", DefaultAlign = "right", Description = "Line subtotal excluding VAT", SampleValue = 960.00 },
                    
                    // Vehicle / Fleet & Defect
                    new AvailableFieldDefinition { Field = "vehicleReg", Label = "Horse Registration",    SourceTable = "jobcards", Category = "Vehicle Assets", Format = "text", DefaultWidth = "12%", DefaultAlign = "left", Description = "Primary vehicle registration number", SampleValue = "AB12CDGP" },
                    new AvailableFieldDefinition { Field = "fleetNo",      Label = "Fleet Number",         SourceTable = "jobcards", Category = "Vehicle Assets", Format = "text", DefaultWidth = "10%", DefaultAlign = "left", Description = "Internal company fleet unit number", SampleValue = "FL-108" },
                    new AvailableFieldDefinition { Field = "odometer",     Label = "Odometer Reading",     SourceTable = "jobcards", Category = "Vehicle Assets", Format = "text", DefaultWidth = "12%", DefaultAlign = "right", Description = "Vehicle km reading recorded upon workshop intake", SampleValue = "556 230 km" },
                    new AvailableFieldDefinition { Field = "instructionMemo", Label = "Instructions / Job Notes", SourceTable = "jobcards", Category = "Jobcard Details", Format = "text", DefaultWidth = "25%", DefaultAlign = "left", Description = "Foreman instructions and reported driver defect memo", SampleValue = "Conduct 500,000km Major Service" }
                });
            }
            else if (typeUpper == "STATEMENT")
            {
                // Seven statement entries. The balance and account number are attributed to the
                // debtors table, the other ledger fields to loadcons.
                fields.AddRange(new[]
                {
                    // Standard Debtor Statement Ledger Lines
                    new AvailableFieldDefinition { Field = "docDate",      Label = "Transaction Date",      SourceTable = "loadcons", Category = "Ledger Activity", Format = "date", DefaultWidth = "12%", DefaultAlign = "left", Description = "Posting date of haulage freight invoice or credit payment", SampleValue = "2026-08-20" },
                    new AvailableFieldDefinition { Field = "documentNo",   Label = "Document / Invoice No",   SourceTable = "loadcons", Category = "Ledger Activity", Format = "text", DefaultWidth = "15%", DefaultAlign = "left", Description = "Invoice, debit note, or payment receipt number", SampleValue = "SGI05856" },
                    new AvailableFieldDefinition { Field = "description",  Label = "Transaction Description", SourceTable = "loadcons", Category = "Ledger Activity", Format = "text", DefaultWidth = "35%", DefaultAlign = "left", Description = "Detailed description of route haulage or remittance details", SampleValue = "Chrome Freight Haulage: Waterval to Richards Bay" },
                    new AvailableFieldDefinition { Field = "debitAmount",  Label = "Debit (Billed Amount)", SourceTable = "loadcons", Category = "Ledger Activity", Format = "currency", DefaultWidth = "12%", DefaultAlign = "right", Description = "Amount billed to debtor account", SampleValue = 34169.88 },
                    new AvailableFieldDefinition { Field = "creditAmount", Label = "Credit (Paid Amount)",  SourceTable = "loadcons", Category = "Ledger Activity", Format = "currency", DefaultWidth = "12%", DefaultAlign = "right", Description = "Remittance or credit note applied to account", SampleValue = 0.0 },
                    new AvailableFieldDefinition { Field = "runningBalance", Label = "Running Account Balance", SourceTable = "debtors", Category = "Ledger Activity", Format = "currency", DefaultWidth = "14%", DefaultAlign = "right", Description = "Cumulative outstanding balance after transaction", SampleValue = 34169.88 },
                    new AvailableFieldDefinition { Field = "accountNo",    Label = "Debtor Account No",     SourceTable = "debtors", Category = "Customer Account", Format = "text", DefaultWidth = "14%", DefaultAlign = "left", Description = "Debtor billing account code", SampleValue = "ACC-EXC-884" }
                });
            }
            else if (typeUpper == "DIESEL" || typeUpper == "TRUCKSTOP_WASHBAY")
            {
                // DIESEL and TRUCKSTOP_WASHBAY share these ten entries, so both types offer
                // identical fields. Names such as docDate, qtyTons and totalExcl reuse field names
                // from other lists under different labels.
                fields.AddRange(new[]
                {
                    // Truckstop & Washbay Transaction Fields
                    new AvailableFieldDefinition { Field = "docDate",      Label = "Order / Issue Date",    SourceTable = "loadcons", Category = "Fuel & Truckstop", Format = "date", DefaultWidth = "14%", DefaultAlign = "left", Description = "Date of fuel issue or truckstop service voucher", SampleValue = "2026-09-20" },
                    new AvailableFieldDefinition { Field = "docketNo",     Label = "Order / Voucher No",    SourceTable = "loadcons", Category = "Fuel & Truckstop", Format = "text", DefaultWidth = "14%", DefaultAlign = "left", Description = "Fuel order slip or washbay voucher reference", SampleValue = "DSL-10482" },
                    new AvailableFieldDefinition { Field = "vehicleReg",   Label = "Horse Registration",    SourceTable = "loadcons", Category = "Fleet & Crew", Format = "text", DefaultWidth = "14%", DefaultAlign = "left", Description = "Truck registration number", SampleValue = "AB12CDGP" },
                    new AvailableFieldDefinition { Field = "fleetNo",      Label = "Fleet Number",          SourceTable = "loadcons", Category = "Fleet & Crew", Format = "text", DefaultWidth = "10%", DefaultAlign = "left", Description = "Internal fleet asset code", SampleValue = "FL-108" },
                    new AvailableFieldDefinition { Field = "driver",       Label = "Driver Name",           SourceTable = "loadcons", Category = "Fleet & Crew", Format = "text", DefaultWidth = "16%", DefaultAlign = "left", Description = "Allocated vehicle driver", SampleValue = "Thomas Example" },
                    new AvailableFieldDefinition { Field = "description",  Label = "Fuel / Service Description", SourceTable = "loadcons", Category = "Fuel & Truckstop", Format = "text", DefaultWidth = "26%", DefaultAlign = "left", Description = "Diesel 50ppm or Truckstop Washbay service description", SampleValue = "50ppm Low Sulphur Diesel Issue" },
                    new AvailableFieldDefinition { Field = "qtyTons",      Label = "Litres / Quantity",     SourceTable = "loadcons", Category = "Weights & Quantities", Format = "number", DefaultWidth = "12%", DefaultAlign = "right", Description = "Total litres dispensed or service units", SampleValue = 650.00 },
                    new AvailableFieldDefinition { Field = "unitPrice",    Label = "Pump Rate / Tariff",    SourceTable = "loadcons", Category = "Pricing & Financials", Format = "currency", DefaultWidth = "12%", DefaultAlign = "right", Description = "Rate per litre or service unit price", SampleValue = 21.85 },
                    new AvailableFieldDefinition { Field = "totalExcl",    Label = "Total (Excl VAT)",      SourceTable = "loadcons", Category = "Pricing & Financials", Format = "currency", DefaultWidth = "14%", DefaultAlign = "right", Description = "Subtotal excluding VAT", SampleValue = 14202.50 },
                    new AvailableFieldDefinition { Field = "totalIncl",    Label = "Total (Incl VAT)",      SourceTable = "loadcons", Category = "Pricing & Financials", Format = "currency", DefaultWidth = "14%", DefaultAlign = "right", Description = "Total inclusive of VAT", SampleValue = 16332.88 }
                });
            }
            else
            {
                // INVOICE (Load Consignment / Transport Waybill) Fields
                fields.AddRange(new[]
                {
                    // Logistics Identifiers
                    new AvailableFieldDefinition { Field = "loadconNo",   Label = "Internal Loadcon No",    SourceTable = "loadcons", Category = "Transport References", Format = "text", DefaultWidth = "8%", DefaultAlign = "left", Description = "Internal Load Confirmation number (loadcons.LOADCONNO)", SampleValue = "6011" },
                    new AvailableFieldDefinition { Field = "description", Label = "Commodity / Description", SourceTable = "loadcons", Category = "Transport & Cargo", Format = "text", DefaultWidth = "14%", DefaultAlign = "left", Description = "Cargo commodity description (loadcons.COMMODITY)", SampleValue = "COAL" },
                    
                    // Route Waypoints
                    new AvailableFieldDefinition { Field = "loadingCity",   Label = "Loading City",           SourceTable = "city", Category = "Route & Waypoints", Format = "text", DefaultWidth = "10%", DefaultAlign = "left", Description = "Origin loading city or town (city.NAME)", SampleValue = "WITBANK" },
                    new AvailableFieldDefinition { Field = "loadingPoint",  Label = "Loading Point (Origin)", SourceTable = "loadcons", Category = "Route & Waypoints", Format = "text", DefaultWidth = "14%", DefaultAlign = "left", Description = "Dispatch mine or depot loading facility (loadcons.LOADING)", SampleValue = "SAMPLE MINE" },
                    new AvailableFieldDefinition { Field = "offloadingCity", Label = "Off-Loading City",       SourceTable = "city", Category = "Route & Waypoints", Format = "text", DefaultWidth = "10%", DefaultAlign = "left", Description = "Destination offloading city or town (city.NAME)", SampleValue = "RICHARDSBAY" },
                    new AvailableFieldDefinition { Field = "offloadingPoint", Label = "Offloading Point (Destination)", SourceTable = "loadcons", Category = "Route & Waypoints", Format = "text", DefaultWidth = "14%", DefaultAlign = "left", Description = "Port terminal or delivery destination (loadcons.OFFLOADING)", SampleValue = "HARBOUR" },
                    new AvailableFieldDefinition { Field = "kmReading", Label = "KM Reading (Odometer)", SourceTable = "loadcons", Category = "Fleet & Crew", Format = "number", DefaultWidth = "9%", DefaultAlign = "right", Description = "Vehicle odometer / KM reading (loadcons.KILOREADING)", SampleValue = 593160 },
                    new AvailableFieldDefinition { Field = "loadingWaybill",  Label = "Loading Waybill",        SourceTable = "loadcons", Category = "Transport References", Format = "text", DefaultWidth = "12%", DefaultAlign = "left", Description = "Origin dispatch waybill document number (loadcons.LOADING_WAYBILL)", SampleValue = "WB00000216233" },
                    new AvailableFieldDefinition { Field = "offloadingWaybill",  Label = "Offloading Waybill",  SourceTable = "loadcons", Category = "Transport References", Format = "text", DefaultWidth = "12%", DefaultAlign = "left", Description = "Receiver offloading waybill document number (loadcons.OFFLOAD_WAYBILL)", SampleValue = "1001681" },
                    new AvailableFieldDefinition { Field = "docketNo",      Label = "Delivery Docket Ref",  SourceTable = "loadcons", Category = "Transport References", Format = "text", DefaultWidth = "12%", DefaultAlign = "left", Description = "Delivery docket / delivery note number (loadcons.DOCKETNO)", SampleValue = "222036" },
                    new AvailableFieldDefinition { Field = "orderNo",       Label = "Client Order / PO No", SourceTable = "loadcons", Category = "Transport References", Format = "text", DefaultWidth = "12%", DefaultAlign = "left", Description = "Debtor purchase order reference (loadcons.CORDERNO)", SampleValue = "PO-884192" },
                    new AvailableFieldDefinition { Field = "clientRef",     Label = "Client Reference",     SourceTable = "loadcons", Category = "Transport References", Format = "text", DefaultWidth = "12%", DefaultAlign = "left", Description = "Secondary client consignment reference (loadcons.CLIENTREF)", SampleValue = "EXC-REF-992" },
                    
                    // Dates & Quantities & Financials
                    new AvailableFieldDefinition { Field = "loadedDate",     Label = "Loading Date",           SourceTable = "loadcons", Category = "Dates & Schedule", Format = "date", DefaultWidth = "10%", DefaultAlign = "center", Description = "Date freight was loaded at origin (loadcons.LOADEDDATE)", SampleValue = "2026-09-20" },
                    new AvailableFieldDefinition { Field = "offloadedDate",  Label = "Offloading Date",        SourceTable = "loadcons", Category = "Dates & Schedule", Format = "date", DefaultWidth = "10%", DefaultAlign = "center", Description = "Date freight was discharged at destination (loadcons.OFFLOADEDDATE)", SampleValue = "2026-09-22" },
                    new AvailableFieldDefinition { Field = "qtyTons",        Label = "Quantity (Tons)",        SourceTable = "loadcons", Category = "Weights & Quantities", Format = "number", DefaultWidth = "10%", DefaultAlign = "right", Description = "Billable payload mass in metric tons (loadcons.CINVTONS)", SampleValue = 36.12 },
                    new AvailableFieldDefinition { Field = "loadTare",       Label = "Loading Tare Mass (kg)",  SourceTable = "loadcons", Category = "Weights & Quantities", Format = "number", DefaultWidth = "12%", DefaultAlign = "right", Description = "Vehicle empty tare weighbridge mass at loading (loadcons.LOADTARE)", SampleValue = 18450 },
                    new AvailableFieldDefinition { Field = "loadGross",      Label = "Loading Gross Mass (kg)", SourceTable = "loadcons", Category = "Weights & Quantities", Format = "number", DefaultWidth = "12%", DefaultAlign = "right", Description = "Vehicle loaded gross weighbridge mass at loading (loadcons.LOADGROSS)", SampleValue = 54570 },
                    new AvailableFieldDefinition { Field = "loadMass",       Label = "Loading Net Mass (kg)",   SourceTable = "loadcons", Category = "Weights & Quantities", Format = "number", DefaultWidth = "12%", DefaultAlign = "right", Description = "Net payload weighbridge mass at loading (loadcons.LOADMASS)", SampleValue = 36120 },
                    new AvailableFieldDefinition { Field = "offTare",        Label = "Offloading Tare Mass (kg)", SourceTable = "loadcons", Category = "Weights & Quantities", Format = "number", DefaultWidth = "12%", DefaultAlign = "right", Description = "Weighbridge tare mass upon discharge (loadcons.OFFTARE)", SampleValue = 18460 },
                    new AvailableFieldDefinition { Field = "offGross",       Label = "Offloading Gross Mass (kg)", SourceTable = "loadcons", Category = "Weights & Quantities", Format = "number", DefaultWidth = "12%", DefaultAlign = "right", Description = "Weighbridge gross mass upon arrival (loadcons.OFFGROSS)", SampleValue = 54560 },
                    new AvailableFieldDefinition { Field = "offMass",        Label = "Offloading Net Mass (kg)",   SourceTable = "loadcons", Category = "Weights & Quantities", Format = "number", DefaultWidth = "12%", DefaultAlign = "right", Description = "Net payload weighbridge mass at offload (loadcons.OFFMASS)", SampleValue = 36100 },
                    new AvailableFieldDefinition { Field = "unitPrice",      Label = "Tariff Rate per Ton",  SourceTable = "loadcons", Category = "Pricing & Financials", Format = "currency", DefaultWidth = "11%", DefaultAlign = "right", Description = "Agreed freight tariff rate per ton (loadcons.CINVRATE)", SampleValue = 946.01 },
                    new AvailableFieldDefinition { Field = "lineTax",        Label = "VAT Amount (15%)",     SourceTable = "loadcons", Category = "Pricing & Financials", Format = "currency", DefaultWidth = "10%", DefaultAlign = "right", Description = "Line output VAT calculated amount (loadcons.CINVVAT)", SampleValue = 5125.48 },
                    new AvailableFieldDefinition { Field = "totalExcl",      Label = "Amount Excl VAT",    SourceTable = "loadcons", Category = "Pricing & Financials", Format = "currency", DefaultWidth = "12%", DefaultAlign = "right", Description = "Line subtotal amount excluding VAT (loadcons.CINVSUBT)", SampleValue = 34169.88 },
                    new AvailableFieldDefinition { Field = "totalIncl",      Label = "Amount Incl VAT",    SourceTable = "loadcons", Category = "Pricing & Financials", Format = "currency", DefaultWidth = "12%", DefaultAlign = "right", Description = "Total line revenue including VAT (loadcons.CINVTOTAL)", SampleValue = 39295.36 },
                    
                    // Vehicle / Fleet & Crew
                    new AvailableFieldDefinition { Field = "vehicleReg",     Label = "Vehicle Reg (Horse)",    SourceTable = "loadcons", Category = "Fleet & Crew", Format = "text", DefaultWidth = "11%", DefaultAlign = "left", Description = "Truck tractor registration plate (loadcons.REGNO)", SampleValue = "AB12CDGP" },
                    new AvailableFieldDefinition { Field = "fleetNo",        Label = "Fleet Unit No",          SourceTable = "loadcons", Category = "Fleet & Crew", Format = "text", DefaultWidth = "10%", DefaultAlign = "left", Description = "Internal company fleet asset number (loadcons.FLEETNO)", SampleValue = "FL-108" },
                    new AvailableFieldDefinition { Field = "driver",         Label = "Primary Driver",         SourceTable = "loadcons", Category = "Fleet & Crew", Format = "text", DefaultWidth = "14%", DefaultAlign = "left", Description = "Lead professional truck driver allocated to load (loadcons.DRIVER)", SampleValue = "Thomas Example" },
                    new AvailableFieldDefinition { Field = "driver2",        Label = "Co-Driver / Assistant",  SourceTable = "loadcons", Category = "Fleet & Crew", Format = "text", DefaultWidth = "14%", DefaultAlign = "left", Description = "Secondary driver or crew assistant (loadcons.DRIVER2)", SampleValue = "Daniel Example" },
                    new AvailableFieldDefinition { Field = "trailerA",       Label = "Trailer 1 (Front)",      SourceTable = "loadcons", Category = "Fleet & Crew", Format = "text", DefaultWidth = "11%", DefaultAlign = "left", Description = "Front interlink trailer registration (loadcons.TRAILERA)", SampleValue = "TR-8812-GP" },
                    new AvailableFieldDefinition { Field = "trailerB",       Label = "Trailer 2 (Rear)",       SourceTable = "loadcons", Category = "Fleet & Crew", Format = "text", DefaultWidth = "11%", DefaultAlign = "left", Description = "Rear interlink trailer registration (loadcons.TRAILERB)", SampleValue = "TR-8813-GP" },
                    new AvailableFieldDefinition { Field = "totalKilo",      Label = "Trip Distance (KM)",     SourceTable = "loadcons", Category = "Route & Waypoints", Format = "number", DefaultWidth = "10%", DefaultAlign = "right", Description = "Total route trip kilometers recorded (loadcons.TOTALKILO)", SampleValue = 742 },
                    new AvailableFieldDefinition { Field = "controller",     Label = "Fleet Controller",       SourceTable = "loadcons", Category = "Fleet & Crew", Format = "text", DefaultWidth = "12%", DefaultAlign = "left", Description = "Operations controller monitoring load (loadcons.CONTROLLER)", SampleValue = "Michael Example" },
                    
                    // Client & Debtor
                    new AvailableFieldDefinition { Field = "clientName",     Label = "Debtor / Client Name",     SourceTable = "clients_info", Category = "Client & Debtor", Format = "text", DefaultWidth = "20%", DefaultAlign = "left", Description = "Full registered customer name (clients_info.DEB_NAME)", SampleValue = "EXAMPLE CLIENT LTD" },
                    new AvailableFieldDefinition { Field = "clientCode",     Label = "Debtor Account Code",    SourceTable = "clients_info", Category = "Client & Debtor", Format = "text", DefaultWidth = "11%", DefaultAlign = "left", Description = "Debtor account code (clients_info.DEB_CODE)", SampleValue = "EXC001" },
                    new AvailableFieldDefinition { Field = "accountNo",      Label = "Debtor Account Number",  SourceTable = "clients_info", Category = "Client & Debtor", Format = "text", DefaultWidth = "12%", DefaultAlign = "left", Description = "Debtor account number (clients_info.DEB_CODE)", SampleValue = "EXC001" },
                    new AvailableFieldDefinition { Field = "clientVatNo",     Label = "Client VAT Number",      SourceTable = "clients_info", Category = "Client & Debtor", Format = "text", DefaultWidth = "12%", DefaultAlign = "left", Description = "Client SARS VAT registration number (clients_info.DEB_VAT_NO)", SampleValue = "4000000000" },
                    new AvailableFieldDefinition { Field = "clientRegNo",     Label = "Client Registration No",  SourceTable = "clients_info", Category = "Client & Debtor", Format = "text", DefaultWidth = "13%", DefaultAlign = "left", Description = "Client company registration number (clients_info.DEB_REG_NO)", SampleValue = "2000/000000/07" },
                    new AvailableFieldDefinition { Field = "vendorNo",       Label = "Client Vendor Number",    SourceTable = "clients_info", Category = "Client & Debtor", Format = "text", DefaultWidth = "12%", DefaultAlign = "left", Description = "Supplier vendor number assigned by client (clients_info.VENDORNO)", SampleValue = "" },
                    new AvailableFieldDefinition { Field = "clientAddress",   Label = "Client Physical Address", SourceTable = "clients_info", Category = "Client & Debtor", Format = "text", DefaultWidth = "24%", DefaultAlign = "left", Description = "Client street address lines (clients_info.DEB_ADDRESS_NO1..4, DEB_ADDRESS_CODE)", SampleValue = "1 EXAMPLE STREET, SAMPLETOWN, 0000" },
                    new AvailableFieldDefinition { Field = "contactPerson",  Label = "Contact Person",          SourceTable = "clients_info", Category = "Client & Debtor", Format = "text", DefaultWidth = "14%", DefaultAlign = "left", Description = "Client logistics or accounts liaison (clients_info.DEB_CONTACT_PERSON1)", SampleValue = "Accounts Payable" },
                    new AvailableFieldDefinition { Field = "clientPhone",    Label = "Telephone Number",       SourceTable = "clients_info", Category = "Client & Debtor", Format = "text", DefaultWidth = "13%", DefaultAlign = "left", Description = "Customer telephone contact (clients_info.DEB_TEL_NO1)", SampleValue = "000 000 0000" },
                    new AvailableFieldDefinition { Field = "clientEmail",    Label = "Billing Email",          SourceTable = "clients_info", Category = "Client & Debtor", Format = "text", DefaultWidth = "18%", DefaultAlign = "left", Description = "Customer invoice email (clients_info.DEB_INVOICE_EMAIL)", SampleValue = "accounts@client.example" },
                    
                    // Contract
                    new AvailableFieldDefinition { Field = "contractNo",     Label = "Contract Number",        SourceTable = "contracts", Category = "Contracts & Agreements", Format = "text", DefaultWidth = "12%", DefaultAlign = "left", Description = "Transport contract agreement number (contracts.CONTRACTNO)", SampleValue = "CNT-2026-CHROME" },
                    new AvailableFieldDefinition { Field = "contractName",   Label = "Contract Description",   SourceTable = "contracts", Category = "Contracts & Agreements", Format = "text", DefaultWidth = "22%", DefaultAlign = "left", Description = "Commercial contract agreement title (contracts.CONTRACTNAME)", SampleValue = "Waterval to Richards Bay Corridor" },
                });
            }

            // Every input is answered with 200 and a JSON array. An unknown type is not an error;
            // it yields the invoice fields.
            return Ok(fields);
        }

        // Helper: Get saved JSON template config from database or baseline fallback
        private async Task<DocumentLayoutConfig> GetSavedOrFallbackConfig(string documentType)
        {
            // Normalised like the actions, so the lookup against UPPER(template_type) ignores case
            // and padding. A null documentType looks up INVOICE.
            string typeUpper = (documentType ?? "INVOICE").Trim().ToUpperInvariant();
            // The connection, the query and the JSON parse all sit inside this try. Any failure
            // falls through to the baseline instead of reaching the caller.
            try
            {
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // TemplateId is always null in this helper, so the first OR branch is false
                    // and only rows of the type with a non-empty layout_config can match. The
                    // ORDER BY then prefers the default row and then the highest autono, as the
                    // other lookups do.
                    string sql = @"
                    SELECT layout_config 
                    FROM document_templates 
                    WHERE (@TemplateId IS NOT NULL AND autono = @TemplateId) OR (@TemplateId IS NULL AND UPPER(template_type) = @Type)
                    AND layout_config IS NOT NULL AND layout_config <> ''
                    ORDER BY CASE WHEN is_default = 'Y' THEN 0 ELSE 1 END, autono DESC
                    LIMIT 1;";

                    // Dapper maps the single selected column to a string and returns null when no
                    // row matches.
                    string json = await connection.QueryFirstOrDefaultAsync<string>(sql, new { Type = typeUpper, TemplateId = (int?)null });
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        // Literal JSON null deserialises to null and falls through to the baseline
                        // below, just like a missing row. Malformed JSON throws into the catch.
                        var parsed = JsonSerializer.Deserialize<DocumentLayoutConfig>(json);
                        if (parsed != null) return parsed;
                    }
                }
            }
            catch
            {
                // fallthrough to default baseline fallback
            }

            // Reached when no row matched, the stored text was blank or null, or anything in the
            // try threw. The normalised type selects the baseline, so a null documentType gets the
            // INVOICE default.
            return DocumentLayoutConfig.GetDefault(typeUpper);
        }
    }
}
