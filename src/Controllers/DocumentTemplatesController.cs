/*
 * Serves an HTTP API over the document_templates table, plus helper endpoints that support
 * building templates. Reads and writes go through Dapper on a fresh connection from the factory in
 * each action. Actions that touch the default flag run in one transaction: they first set
 * is_default to 'N' for the other rows of the same upper-cased type, then write the target row, so
 * after the call the target is the only default of that type. Create, update, set-default and
 * delete add an audit entry after the change succeeds. Any exception becomes a 500 whose message
 * ends with the exception text. The helper endpoints return a sample client, parse an uploaded
 * layout file, render QR code PNGs, and synthesize template HTML from a sample document.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Models;
using DocumentTemplateDto = Talnomex.Dashboard.Backend.Models.DocumentTemplate;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Both route attributes point at the same actions, so the paths "api/DocumentTemplates" (from the
/// controller token) and "api/document-templates" behave identically.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Route("api/document-templates")]
public class DocumentTemplatesController : ControllerBase
{
    /// <summary>
    /// Each action creates and disposes its own connection from this factory. SynthesizeTemplate
    /// also passes the factory's DatabaseName to the synthesis service.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;
    /// <summary>
    /// Receives one entry per successful create, update, set-default or delete, keyed by entity
    /// name "DocumentTemplate" and the row's autono as a string.
    /// </summary>
    private readonly IAuditService _auditService;
    /// <summary>
    /// Used only by GetQrCode.
    /// </summary>
    private readonly IQrCodeService _qrCodeService;
    /// <summary>
    /// Used only by SynthesizeTemplate. A blank result from it falls back to the parser's HTML.
    /// </summary>
    private readonly IGeminiDocumentExtractionService _geminiService;

    public DocumentTemplatesController(
        DbConnectionFactory dbConnectionFactory,
        IAuditService auditService,
        IQrCodeService qrCodeService,
        IGeminiDocumentExtractionService geminiService)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _auditService = auditService;
        _qrCodeService = qrCodeService;
        _geminiService = geminiService;
    }

    /// <summary>
    /// Lists templates, filtered by type when a non-blank type is given, sorted by type and then
    /// name.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetTemplates([FromQuery] string? templateType = null)
    {
        try
        {
            // The connection is not opened here. Dapper opens and closes a closed connection
            // around each query on its own.
            using var connection = _dbConnectionFactory.CreateConnection();
            // The aliases map the snake_case columns onto the PascalCase properties of the
            // template model, which Dapper matches by name.
            var query = @"
                    SELECT 
                        autono AS AutoNo,
                        template_code AS TemplateCode,
                        name AS Name,
                        template_type AS TemplateType,
                        description AS Description,
                        content AS Content,
                        file_path AS FilePath,
                        is_default AS IsDefault,
                        is_active AS IsActive,
                        source_system AS SourceSystem,
                        source_tables AS SourceTables,
                        created_by AS CreatedBy,
                        created_at AS CreatedAt,
                        updated_at AS UpdatedAt
                    FROM document_templates";

            // A null, empty or whitespace-only type adds no WHERE clause, so every row is
            // returned.
            if (!string.IsNullOrWhiteSpace(templateType))
            {
                query += " WHERE template_type = @TemplateType";
            }

            query += " ORDER BY template_type ASC, name ASC";

            // The filter value is trimmed and upper-cased to match how create and update store the
            // type. For example, " invoice " becomes "INVOICE". Without a WHERE clause the
            // parameter is passed but unused.
            var templates = await connection.QueryAsync<DocumentTemplateDto>(query, new { TemplateType = templateType?.Trim().ToUpper() });
            return Ok(templates);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error retrieving document templates: " + ex.Message });
        }
    }

    /// <summary>
    /// The int constraint means a non-numeric segment such as "sample-client" never reaches this
    /// action and goes to its own route instead.
    /// </summary>
    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetTemplateById(int id)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var query = @"
                    SELECT 
                        autono AS AutoNo,
                        template_code AS TemplateCode,
                        name AS Name,
                        template_type AS TemplateType,
                        description AS Description,
                        content AS Content,
                        file_path AS FilePath,
                        is_default AS IsDefault,
                        is_active AS IsActive,
                        source_system AS SourceSystem,
                        source_tables AS SourceTables,
                        created_by AS CreatedBy,
                        created_at AS CreatedAt,
                        updated_at AS UpdatedAt
                    FROM document_templates
                    WHERE autono = @Id";

            // Dapper returns null when no row has this autono, which leads to the 404 below.
            var template = await connection.QueryFirstOrDefaultAsync<DocumentTemplateDto>(query, new { Id = id });

            if (template is null)
            {
                return NotFound(new { message = $"Document template with ID {id} was not found." });
            }

            return Ok(template);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error retrieving document template: " + ex.Message });
        }
    }

    /// <summary>
    /// Returns one client record, with trimmed fields and assembled address lines, for previewing
    /// templates. A specific client is chosen by code, otherwise a representative one.
    /// </summary>
    [HttpGet("sample-client")]
    public async Task<IActionResult> GetSampleClient([FromQuery] string? debCode = null)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            dynamic? clientData = null;

            // Both the stored code and the argument are trimmed, so a padded DEB_CODE in the table
            // still matches.
            if (!string.IsNullOrWhiteSpace(debCode))
            {
                clientData = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT DEB_CODE, DEB_NAME, DEB_VAT_NO, DEB_REG_NO, VENDORNO,
                               DEB_ADDRESS_NO1, DEB_ADDRESS_NO2, DEB_ADDRESS_NO3, DEB_ADDRESS_NO4, DEB_ADDRESS_CODE,
                               DEB_POSTAL_NO1, DEB_POSTAL_NO2, DEB_POSTAL_NO3, DEB_POSTAL_NO4, DEB_POSTAL_CODE,
                               DEB_TEL_NO1, DEB_FAX_NO, DEB_INVOICE_EMAIL, DEB_CONTACT_PERSON1
                        FROM clients_info
                        WHERE TRIM(DEB_CODE) = TRIM(@DebCode)
                        LIMIT 1;", new { DebCode = debCode.Trim() });
            }

            // Reached when no code was given or the code matched nothing. The query picks a client
            // with a non-blank name. Clients with an invoice in multiloadinvoices sort first,
            // because the boolean (INVOICENO IS NOT NULL) sorts true before false under DESC. Ties
            // go to the latest invoice date, then the lowest code. The LEFT JOIN can repeat a
            // client once per invoice, but LIMIT 1 keeps one row.
            if (clientData == null)
            {
                clientData = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT ci.DEB_CODE, ci.DEB_NAME, ci.DEB_VAT_NO, ci.DEB_REG_NO, ci.VENDORNO,
                               ci.DEB_ADDRESS_NO1, ci.DEB_ADDRESS_NO2, ci.DEB_ADDRESS_NO3, ci.DEB_ADDRESS_NO4, ci.DEB_ADDRESS_CODE,
                               ci.DEB_POSTAL_NO1, ci.DEB_POSTAL_NO2, ci.DEB_POSTAL_NO3, ci.DEB_POSTAL_NO4, ci.DEB_POSTAL_CODE,
                               ci.DEB_TEL_NO1, ci.DEB_FAX_NO, ci.DEB_INVOICE_EMAIL, ci.DEB_CONTACT_PERSON1
                        FROM clients_info ci
                        LEFT JOIN multiloadinvoices m ON TRIM(m.CLIENTCODE) = TRIM(ci.DEB_CODE)
                        WHERE ci.DEB_NAME IS NOT NULL AND TRIM(ci.DEB_NAME) <> ''
                        ORDER BY (m.INVOICENO IS NOT NULL) DESC, m.INVOICEDATE DESC, ci.DEB_CODE ASC
                        LIMIT 1;");
            }

            if (clientData == null)
            {
                // An empty or unusable clients table yields a successful response with a null body
                // rather than a 404.
                return Ok(null);
            }

            // Combine address line fields into array for frontend parser
            var rawAddressLines = new object?[]
            {
                    clientData.DEB_ADDRESS_NO1,
                    clientData.DEB_ADDRESS_NO2,
                    clientData.DEB_ADDRESS_NO3,
                    clientData.DEB_ADDRESS_NO4,
                    clientData.DEB_ADDRESS_CODE
            };

            // Null or blank parts are dropped and the rest keep their order. For example, ["12
            // Main Rd", "  ", null, "Town", "2000"] becomes ["12 Main Rd", "Town", "2000"].
            var cleanAddressLines = rawAddressLines
                .Select(v => Convert.ToString(v)?.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();

            // Combine postal fields
            var rawPostalLines = new object?[]
            {
                    clientData.DEB_POSTAL_NO1,
                    clientData.DEB_POSTAL_NO2,
                    clientData.DEB_POSTAL_NO3,
                    clientData.DEB_POSTAL_NO4,
                    clientData.DEB_POSTAL_CODE
            };

            // The same cleaning as the physical address, applied to the postal fields.
            var cleanPostalLines = rawPostalLines
                .Select(v => Convert.ToString(v)?.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();

            // If address is empty, fallback to postal address fields
            var activeAddressLines = cleanAddressLines.Count > 0 ? cleanAddressLines : cleanPostalLines;

            // Every scalar field is trimmed, and null becomes an empty string. DEB_ADDRESS_LINES
            // holds postal lines when there is no physical address. DEB_ADDRESS_STR always joins
            // the physical lines only, so it can be empty while DEB_ADDRESS_LINES is not.
            return Ok(new
            {
                DEB_CODE = Convert.ToString(clientData.DEB_CODE)?.Trim() ?? string.Empty,
                DEB_NAME = Convert.ToString(clientData.DEB_NAME)?.Trim() ?? string.Empty,
                DEB_VAT_NO = Convert.ToString(clientData.DEB_VAT_NO)?.Trim() ?? string.Empty,
                DEB_REG_NO = Convert.ToString(clientData.DEB_REG_NO)?.Trim() ?? string.Empty,
                VENDORNO = Convert.ToString(clientData.VENDORNO)?.Trim() ?? string.Empty,
                DEB_ADDRESS_NO1 = Convert.ToString(clientData.DEB_ADDRESS_NO1)?.Trim() ?? string.Empty,
                DEB_ADDRESS_NO2 = Convert.ToString(clientData.DEB_ADDRESS_NO2)?.Trim() ?? string.Empty,
                DEB_ADDRESS_NO3 = Convert.ToString(clientData.DEB_ADDRESS_NO3)?.Trim() ?? string.Empty,
                DEB_ADDRESS_NO4 = Convert.ToString(clientData.DEB_ADDRESS_NO4)?.Trim() ?? string.Empty,
                DEB_ADDRESS_CODE = Convert.ToString(clientData.DEB_ADDRESS_CODE)?.Trim() ?? string.Empty,
                DEB_POSTAL_NO1 = Convert.ToString(clientData.DEB_POSTAL_NO1)?.Trim() ?? string.Empty,
                DEB_POSTAL_NO2 = Convert.ToString(clientData.DEB_POSTAL_NO2)?.Trim() ?? string.Empty,
                DEB_POSTAL_NO3 = Convert.ToString(clientData.DEB_POSTAL_NO3)?.Trim() ?? string.Empty,
                DEB_POSTAL_NO4 = Convert.ToString(clientData.DEB_POSTAL_NO4)?.Trim() ?? string.Empty,
                DEB_POSTAL_CODE = Convert.ToString(clientData.DEB_POSTAL_CODE)?.Trim() ?? string.Empty,
                DEB_TEL_NO1 = Convert.ToString(clientData.DEB_TEL_NO1)?.Trim() ?? string.Empty,
                DEB_FAX_NO = Convert.ToString(clientData.DEB_FAX_NO)?.Trim() ?? string.Empty,
                DEB_INVOICE_EMAIL = Convert.ToString(clientData.DEB_INVOICE_EMAIL)?.Trim() ?? string.Empty,
                DEB_CONTACT_PERSON1 = Convert.ToString(clientData.DEB_CONTACT_PERSON1)?.Trim() ?? string.Empty,
                DEB_ADDRESS_LINES = activeAddressLines,
                DEB_ADDRESS_STR = string.Join(", ", cleanAddressLines),
                DEB_POSTAL_STR = string.Join(", ", cleanPostalLines)
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error retrieving sample client from clients_info: " + ex.Message });
        }
    }

    /// <summary>
    /// Parses an uploaded layout file and returns the parser's result unchanged. Nothing is stored.
    /// </summary>
    [HttpPost("import-parse")]
    public async Task<IActionResult> ParseImportedFile([FromForm] IFormFile file)
    {
        // A missing form field or a zero-length upload is rejected before any parsing.
        if (file == null || file.Length == 0)
        {
            return BadRequest(new { message = "No file uploaded." });
        }

        try
        {
            // A new parser is built per request. The upload stream passed to it is disposed when
            // the action returns.
            var parserService = new RtmPdfParserService();
            using var stream = file.OpenReadStream();
            var parsedResult = parserService.ParseFile(file.FileName, stream);

            return Ok(parsedResult);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error parsing layout file: " + ex.Message });
        }
    }

    /// <summary>
    /// Synchronous endpoint that returns a PNG QR code for the given text.
    /// </summary>
    [HttpGet("qrcode")]
    public IActionResult GetQrCode([FromQuery] string? payload = null, [FromQuery] int size = 8)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            // A blank payload is replaced by a fixed label, so the endpoint always renders
            // something.
            payload = "TALNOMEX TRANSPORT DOCUMENT";
        }

        try
        {
            // The size is held between 4 and 20. For example, 2 becomes 4, 50 becomes 20, and the
            // default 8 is unchanged.
            var pngBytes = _qrCodeService.GenerateQrCodePng(payload, Math.Clamp(size, 4, 20));
            // The image depends only on the query string, so clients and proxies may reuse it for
            // an hour.
            Response.Headers["Cache-Control"] = "public, max-age=3600";
            return File(pngBytes, "image/png");
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error generating QR code: " + ex.Message });
        }
    }

    /// <summary>
    /// Builds draft template HTML from a sample document. It combines structural data from the
    /// local parser with HTML from the synthesis service. Nothing is saved.
    /// </summary>
    [HttpPost("synthesize")]
    public async Task<IActionResult> SynthesizeTemplate([FromForm] IFormFile file, [FromForm] string? templateType = null)
    {
        if (file == null || file.Length == 0)
        {
            return BadRequest(new { message = "No sample document uploaded." });
        }

        try
        {
            // The upload is copied to memory once because its bytes are needed twice: by the
            // parser and by the synthesis call.
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var bytes = ms.ToArray();

            // First extract stencils and structural layout details using the parser
            var parserService = new RtmPdfParserService();
            // A fresh stream over the buffered bytes starts at position 0 for the parser,
            // independent of the copy stream above.
            using var readStream = new MemoryStream(bytes);
            var parsed = parserService.ParseFile(file.FileName, readStream);

            // A caller-supplied type wins after trimming and invariant upper-casing, for example "
            // waybill" becomes "WAYBILL". Otherwise the parser's suggested type is used.
            var effectiveType = !string.IsNullOrWhiteSpace(templateType)
                ? templateType.Trim().ToUpperInvariant()
                : parsed.SuggestedType;

            // Call Gemini model to generate fully synthesized and database mapped HTML
            var geminiHtml = await _geminiService.SynthesizeTemplateHtmlAsync(bytes, file.FileName, effectiveType, _dbConnectionFactory.DatabaseName);

            // A null or whitespace result from the synthesis service falls back to the parser's
            // generated HTML, so generatedHtml is filled whenever the parser produced HTML.
            var finalHtml = string.IsNullOrWhiteSpace(geminiHtml) ? parsed.GeneratedHtml : geminiHtml;

            // suggestedType reports the effective type, which echoes the caller's value when one
            // was given. The suggested name and fields always come from the parser.
            return Ok(new
            {
                success = true,
                generatedHtml = finalHtml,
                suggestedType = effectiveType,
                suggestedName = parsed.SuggestedName,
                extractedFields = parsed.ExtractedFields,
                originalFilename = file.FileName
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error synthesizing document template: " + ex.Message });
        }
    }

    /// <summary>
    /// Inserts a template with normalized values and, when it is flagged as default, demotes the
    /// other templates of its type in the same transaction.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateTemplate([FromBody] SaveDocumentTemplateRequest request)
    {
        // Name and type must be non-blank. Every other field is optional and gets normalized
        // below.
        if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.TemplateType))
        {
            return BadRequest(new { message = "Template Name and Template Type are required." });
        }

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The connection is opened explicitly because a transaction can only begin on an open
            // connection.
            connection.Open();
            using var transaction = connection.BeginTransaction();

            // The type is stored upper-cased, which the list filter and the default-clearing
            // queries rely on.
            var typeUpper = request.TemplateType.Trim().ToUpper();

            // If set to default, unset default on others of the same type
            if (string.Equals(request.IsDefault, "Y", StringComparison.OrdinalIgnoreCase))
            {
                // The clearing runs before the insert in the same transaction. If the insert
                // throws, the transaction is disposed uncommitted and the cleared flags are not
                // kept.
                await connection.ExecuteAsync("UPDATE document_templates SET is_default = 'N' WHERE template_type = @TemplateType", new { TemplateType = typeUpper }, transaction);
            }

            // LAST_INSERT_ID() in the same batch returns the autono generated by this insert.
            // ExecuteScalar reads it because the INSERT produces no result set of its own.
            var insertQuery = @"
                    INSERT INTO document_templates (
                        template_code, name, template_type, description, content, file_path, is_default, is_active, source_system, source_tables, created_by, created_at
                    ) VALUES (
                        @TemplateCode, @Name, @TemplateType, @Description, @Content, @FilePath, @IsDefault, @IsActive, @SourceSystem, @SourceTables, @CreatedBy, NOW()
                    );
                    SELECT LAST_INSERT_ID();";

            // IsDefault becomes 'Y' only for "Y" in any case. IsActive becomes 'N' only for "N",
            // so null means active. Null source fields get fixed defaults, but an empty string
            // stays empty. CreatedBy falls back to the authenticated user name, then "ADMIN".
            var newId = await connection.ExecuteScalarAsync<int>(insertQuery, new
            {
                TemplateCode = request.TemplateCode?.Trim(),
                Name = request.Name.Trim(),
                TemplateType = typeUpper,
                Description = request.Description?.Trim(),
                Content = request.Content,
                FilePath = request.FilePath?.Trim(),
                IsDefault = string.Equals(request.IsDefault, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
                IsActive = string.Equals(request.IsActive, "N", StringComparison.OrdinalIgnoreCase) ? "N" : "Y",
                SourceSystem = request.SourceSystem?.Trim() ?? "TalnoMex Transport",
                SourceTables = request.SourceTables?.Trim() ?? "loads, contracts, debtors",
                CreatedBy = request.CreatedBy ?? User.Identity?.Name ?? "ADMIN"
            }, transaction);

            // The audit entry is written only after the commit, so no entry is logged for a
            // rolled-back insert.
            transaction.Commit();

            await _auditService.LogAsync("DocumentTemplate", newId.ToString(), "CREATE", HttpContext, postChangeValues: request, details: $"Created new document template '{request.Name}' ({typeUpper})");

            // The new autono lets the caller open or update the row it just created.
            return Ok(new { message = "Document template created successfully.", autoNo = newId });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error creating document template: " + ex.Message });
        }
    }

    /// <summary>
    /// Overwrites the editable columns of an existing template. created_by and created_at are left
    /// untouched, and updated_at is set to the current time.
    /// </summary>
    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateTemplate(int id, [FromBody] SaveDocumentTemplateRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.TemplateType))
        {
            return BadRequest(new { message = "Template Name and Template Type are required." });
        }

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();

            // The full existing row is read inside the transaction and becomes the audit
            // pre-image.
            var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM document_templates WHERE autono = @Id", new { Id = id }, transaction);

            if (existing == null)
            {
                return NotFound(new { message = $"Document template with ID {id} was not found." });
            }

            var typeUpper = request.TemplateType.Trim().ToUpper();

            // If set to default, unset default on others of the same type
            if (string.Equals(request.IsDefault, "Y", StringComparison.OrdinalIgnoreCase))
            {
                // The row being updated is excluded, so it keeps or gains its flag through the
                // UPDATE below.
                await connection.ExecuteAsync("UPDATE document_templates SET is_default = 'N' WHERE template_type = @TemplateType AND autono <> @Id", new { TemplateType = typeUpper, Id = id }, transaction);
            }

            var updateQuery = @"
                    UPDATE document_templates SET
                        template_code = @TemplateCode,
                        name = @Name,
                        template_type = @TemplateType,
                        description = @Description,
                        content = @Content,
                        file_path = @FilePath,
                        is_default = @IsDefault,
                        is_active = @IsActive,
                        source_system = @SourceSystem,
                        source_tables = @SourceTables,
                        updated_at = NOW()
                    WHERE autono = @Id;";

            // Same normalization as create, except that SourceSystem and SourceTables get no
            // defaults. A null in the request stores NULL in those columns.
            await connection.ExecuteAsync(updateQuery, new
            {
                Id = id,
                TemplateCode = request.TemplateCode?.Trim(),
                Name = request.Name.Trim(),
                TemplateType = typeUpper,
                Description = request.Description?.Trim(),
                Content = request.Content,
                FilePath = request.FilePath?.Trim(),
                IsDefault = string.Equals(request.IsDefault, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
                IsActive = string.Equals(request.IsActive, "N", StringComparison.OrdinalIgnoreCase) ? "N" : "Y",
                SourceSystem = request.SourceSystem?.Trim(),
                SourceTables = request.SourceTables?.Trim()
            }, transaction);

            transaction.Commit();

            // The audit entry gets both the old row and the request, so the change can be
            // compared.
            await _auditService.LogAsync("DocumentTemplate", id.ToString(), "UPDATE", HttpContext, preChangeValues: existing, postChangeValues: request, details: $"Updated document template '{request.Name}' ({typeUpper})");

            return Ok(new { message = "Document template updated successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error updating document template: " + ex.Message });
        }
    }

    /// <summary>
    /// Makes one template the default for its stored type, demoting all others of that type.
    /// </summary>
    [HttpPost("{id:int}/set-default")]
    public async Task<IActionResult> SetDefaultTemplate(int id)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();

            // Only autono, type and name are loaded, which is all this action needs. The model's
            // other properties keep their default values.
            var template = await connection.QueryFirstOrDefaultAsync<DocumentTemplateDto>(
                "SELECT autono AS AutoNo, template_type AS TemplateType, name AS Name FROM document_templates WHERE autono = @Id", new { Id = id }, transaction);

            if (template is null)
            {
                return NotFound(new { message = $"Template with ID {id} not found." });
            }

            // The type comes from the stored row, not from the request. The whole type is cleared
            // first, this row included, and then the target is set. In the reverse order the type
            // would end with no default at all.
            await connection.ExecuteAsync("UPDATE document_templates SET is_default = 'N' WHERE template_type = @TemplateType", new { TemplateType = template.TemplateType }, transaction);
            await connection.ExecuteAsync("UPDATE document_templates SET is_default = 'Y' WHERE autono = @Id", new { Id = id }, transaction);

            transaction.Commit();

            // No before or after values are passed, only the descriptive details text.
            await _auditService.LogAsync("DocumentTemplate", id.ToString(), "SET_DEFAULT", HttpContext, details: $"Set template '{template.Name}' as default for type '{template.TemplateType}'");

            return Ok(new { message = $"Template '{template.Name}' is now set as the default {template.TemplateType} template." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error setting default template: " + ex.Message });
        }
    }

    /// <summary>
    /// Removes a template by autono after reading it for the audit record. The delete runs without
    /// a transaction.
    /// </summary>
    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteTemplate(int id)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The whole row is read first to check that it exists and to keep its values for the
            // audit entry.
            var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM document_templates WHERE autono = @Id", new { Id = id });

            if (existing == null)
            {
                return NotFound(new { message = $"Document template with ID {id} was not found." });
            }

            // The row read above may have been the default of its type. Nothing promotes another
            // row in its place.
            await connection.ExecuteAsync("DELETE FROM document_templates WHERE autono = @Id", new { Id = id });

            // existing.name reads the row's name column by its table name, since SELECT * returns
            // the columns unaliased.
            await _auditService.LogAsync("DocumentTemplate", id.ToString(), "DELETE", HttpContext, preChangeValues: existing, details: $"Deleted document template '{existing.name}'");

            return Ok(new { message = "Document template deleted successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error deleting document template: " + ex.Message });
        }
    }
}
