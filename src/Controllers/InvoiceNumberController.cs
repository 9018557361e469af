/*
 * Exposes an HTTP API over the invoicenumber table, which maps each transaction type code to a
 * prefix, a numeric suffix counter, a description and a category. The read, create, update, bulk
 * update and delete actions query that table directly through Dapper on connections from the
 * injected factory. Each of them trims and upper-cases the transaction type before matching it.
 * Allocating, previewing and checking document numbers is handed to the document sequence service,
 * and supplier invoice duplicate checks go to the supplier invoice validator. Successful writes
 * are recorded through the audit service, whose failures are swallowed so they never change the
 * response, and every action turns an unexpected exception into a 500 response carrying the
 * exception message.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System.Data;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class InvoiceNumberController : ControllerBase
    {
        /// <summary>
        /// Each dependency comes in through the constructor and is only read afterwards. Each
        /// action creates its own connection and disposes it when the action returns.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;
        private readonly IDocumentSequenceService _documentSequenceService;
        private readonly ISupplierInvoiceValidator _supplierInvoiceValidator;

        public InvoiceNumberController(DbConnectionFactory dbConnectionFactory, IAuditService auditService, IDocumentSequenceService documentSequenceService, ISupplierInvoiceValidator supplierInvoiceValidator)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
            _documentSequenceService = documentSequenceService;
            _supplierInvoiceValidator = supplierInvoiceValidator;
        }

        private Task EnsureCategoryColumnAsync(IDbConnection connection)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// GET /api/invoicenumber
        /// Retrieves all invoice number formats sorted by TranType ascending.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetAll()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                await EnsureCategoryColumnAsync(connection);

                // COALESCE turns NULL columns into an empty string or 0, so the DTO's string
                // properties are never null and a missing counter reads as 0. ToList materialises
                // the rows so the loop below can change them in place.
                var formats = (await connection.QueryAsync<InvoiceNumberDto>(@"
                    SELECT 
                        TRANTYPE AS TranType,
                        COALESCE(PREFIX, '') AS Prefix,
                        COALESCE(SUFFIX, 0) AS Suffix,
                        COALESCE(DESCRIPTION, '') AS Description,
                        COALESCE(CATEGORY, '') AS Category
                    FROM invoicenumber
                    ORDER BY TRANTYPE ASC;")).ToList();

                // Apply default categories for rows that have none yet, so
                // every transaction type maps onto a category for grouping.
                foreach (var f in formats)
                {
                    // The defaults exist only in this response and are never written back to the
                    // table, so the same defaults are worked out again on every call until a
                    // category is stored.
                    if (string.IsNullOrWhiteSpace(f.Category))
                    {
                        f.Category = GetDefaultCategory(f.TranType);
                    }
                }

                return Ok(formats);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to retrieve invoice number formats", error = ex.Message });
            }
        }

        /// <summary>
        /// Maps a transaction type to its default category (module / use case).
        /// </summary>
        private static string GetDefaultCategory(string tranType)
        {
            // Input is normalised before matching, so " diesel " becomes "DIESEL" and maps to
            // "Fuel". A null or blank type becomes the empty string and falls through to "Depot &
            // Toll".
            string t = (tranType ?? string.Empty).Trim().ToUpper();

            if (t == "LOADCON") return "Transport";

            if (t == "DIESEL" || t == "ODIESEL") return "Fuel";

            // Codes must match exactly after normalisation, so a code such as "DRX" is not treated
            // as "DR" and ends up in "Depot & Toll".
            if (t == "DCN" || t == "DDN" || t == "DR" || t == "DZ" || t == "DB")
                return "Debtors";

            if (t == "CIN" || t == "CCN" || t == "CDN" || t == "CR" || t == "PDN" || t == "GRN")
                return "Creditors";

            if (t == "CUSTMAIN") return "Maintenance";

            // Anything else defaults to Depot & Toll.
            return "Depot & Toll";
        }

        /// <summary>
        /// GET /api/invoicenumber/{tranType}
        /// Retrieves a specific transaction type configuration.
        /// </summary>
        [HttpGet("{tranType}")]
        public async Task<IActionResult> GetByTranType(string tranType)
        {
            try
            {
                // A route segment made only of spaces is rejected here rather than being looked up
                // as an empty code.
                if (string.IsNullOrWhiteSpace(tranType))
                {
                    return BadRequest(new { message = "Transaction type is required" });
                }

                using var connection = _dbConnectionFactory.CreateConnection();

                // The lookup key is normalised, so "grn" and "GRN" return the same row. LIMIT 1
                // means that if several rows share a code, only the first one the database returns
                // is used.
                var format = await connection.QueryFirstOrDefaultAsync<InvoiceNumberDto>(@"
                    SELECT 
                        TRANTYPE AS TranType,
                        COALESCE(PREFIX, '') AS Prefix,
                        COALESCE(SUFFIX, 0) AS Suffix,
                        COALESCE(DESCRIPTION, '') AS Description
                    FROM invoicenumber
                    WHERE TRANTYPE = @TranType
                    LIMIT 1;", new { TranType = tranType.Trim().ToUpper() });

                // The not-found message echoes the tranType exactly as it arrived in the route,
                // not the normalised code.
                if (format == null)
                {
                    return NotFound(new { message = $"Invoice number format '{tranType}' not found" });
                }

                return Ok(format);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to retrieve invoice number format", error = ex.Message });
            }
        }

        /// <summary>
        /// PUT /api/invoicenumber/{tranType}
        /// Updates an existing invoice number prefix/suffix mapping, including category.
        /// </summary>
        [HttpPut("{tranType}")]
        public async Task<IActionResult> Update(string tranType, [FromBody] UpdateInvoiceNumberRequest request)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tranType))
                {
                    return BadRequest(new { message = "Transaction type is required" });
                }

                using var connection = _dbConnectionFactory.CreateConnection();

                // The row is read before updating for two reasons: a missing code gives a 404
                // instead of a silent no-op update, and the whole stored row is kept as the
                // pre-change values for the audit entry.
                var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT * FROM invoicenumber WHERE TRANTYPE = @TranType LIMIT 1;", 
                    new { TranType = tranType.Trim().ToUpper() });

                if (existing == null)
                {
                    return NotFound(new { message = $"Invoice number format '{tranType}' not found" });
                }

                // In the UPDATE that follows, a value that trims to empty is not null, so COALESCE
                // stores it. For example, Prefix " INV " stores "INV", Prefix "   " clears the
                // prefix to "", and Prefix null keeps the stored prefix. Likewise Suffix 0 resets
                // the counter, while Suffix null leaves it alone.
                await EnsureCategoryColumnAsync(connection);

                // Prefix, Suffix, Description and Category keep their stored values when the
                // request leaves them null.
                await connection.ExecuteAsync(@"
                    UPDATE invoicenumber 
                    SET PREFIX = COALESCE(@Prefix, PREFIX),
                        SUFFIX = COALESCE(@Suffix, SUFFIX),
                        DESCRIPTION = COALESCE(@Description, DESCRIPTION),
                        CATEGORY = COALESCE(@Category, CATEGORY)
                    WHERE TRANTYPE = @TranType;",
                    new 
                    { 
                        TranType = tranType.Trim().ToUpper(),
                        Prefix = request.Prefix?.Trim(),
                        Suffix = request.Suffix,
                        Description = request.Description?.Trim(),
                        Category = request.Category?.Trim()
                    });

                // The audit entry pairs the full stored row with the raw request. Fields left null
                // in the request therefore show as null in the post-change values, even though
                // their stored values were kept.
                try
                {
                    await _auditService.LogAsync(
                        entityName: "InvoiceNumber",
                        entityId: tranType.Trim().ToUpper(),
                        action: "UPDATE",
                        httpContext: HttpContext,
                        preChangeValues: existing,
                        postChangeValues: request,
                        details: $"Updated invoice numbering format for '{tranType}' (Prefix: {request.Prefix}, Next Suffix: {request.Suffix}, Category: {request.Category})");
                }
                catch
                {
                    // audit logging should never break the main flow
                }

                return Ok(new { message = $"Invoice number format '{tranType}' updated successfully" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to update invoice number format", error = ex.Message });
            }
        }

        /// <summary>
        /// PUT /api/invoicenumber/bulk
        /// Updates multiple invoice number prefix/suffix mappings in a single transaction.
        /// </summary>
        [HttpPut("bulk")]
        public async Task<IActionResult> BulkUpdate([FromBody] List<InvoiceNumberDto> items)
        {
            try
            {
                // An empty array is rejected just like a missing body, so no transaction is opened
                // for nothing.
                if (items == null || items.Count == 0)
                {
                    return BadRequest(new { message = "No invoice numbering formats provided" });
                }

                using var connection = _dbConnectionFactory.CreateConnection();

                // BeginTransaction needs an open connection, so the connection is opened here if
                // the factory returned it closed.
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                await EnsureCategoryColumnAsync(connection);

                // The transaction is passed to every ExecuteAsync below, so all item updates
                // become visible together at Commit or not at all.
                using var transaction = connection.BeginTransaction();
                try
                {
                    foreach (var item in items)
                    {
                        // Items without a transaction type are skipped without an error, and the
                        // remaining items are still applied.
                        if (string.IsNullOrWhiteSpace(item.TranType)) continue;

                        // Unlike the single update, each item is a full row: a missing Prefix
                        // clears it and a missing Suffix resets the counter to 0. An unknown
                        // TranType matches no row and raises no error.
                        await connection.ExecuteAsync(@"
                            UPDATE invoicenumber 
                            SET PREFIX = @Prefix,
                                SUFFIX = @Suffix,
                                DESCRIPTION = COALESCE(@Description, DESCRIPTION),
                                CATEGORY = COALESCE(@Category, CATEGORY)
                            WHERE TRANTYPE = @TranType;",
                            new 
                            { 
                                TranType = item.TranType.Trim().ToUpper(),
                                Prefix = (item.Prefix ?? string.Empty).Trim(),
                                Suffix = item.Suffix ?? 0,
                                Description = item.Description?.Trim(),
                                Category = item.Category?.Trim()
                            }, transaction);
                    }

                    // Commit runs only after every item has executed, and the audit call comes
                    // afterwards, so an audit failure cannot undo the committed changes.
                    transaction.Commit();

                    try
                    {
                        // Unlike the single update, the bulk audit entry records no before or
                        // after values, only the number of items received.
                        await _auditService.LogAsync(
                            entityName: "InvoiceNumber",
                            entityId: "BULK",
                            action: "BULK_UPDATE",
                            httpContext: HttpContext,
                            preChangeValues: null,
                            postChangeValues: null,
                            details: $"Bulk updated {items.Count} invoice numbering formats");
                    }
                    catch
                    {
                    }

                    return Ok(new { message = $"Successfully updated {items.Count} invoice numbering formats" });
                }
                catch
                {
                    // Any exception from an item update or from Commit rolls back every change in
                    // the batch. It is then rethrown so the outer catch answers with a 500 and the
                    // exception message.
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to bulk update invoice number formats", error = ex.Message });
            }
        }

        /// <summary>
        /// POST /api/invoicenumber
        /// Creates a new invoice number transaction type mapping.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Create([FromBody] CreateInvoiceNumberRequest request)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(request.TranType))
                {
                    return BadRequest(new { message = "Transaction type is required" });
                }

                // The normalised code is used for the existence check, the insert, the audit
                // entity id and the response messages, so " grn " is stored and reported as "GRN".
                var tranType = request.TranType.Trim().ToUpper();

                using var connection = _dbConnectionFactory.CreateConnection();

                await EnsureCategoryColumnAsync(connection);

                // COUNT(*) on the normalised code decides whether the insert goes ahead. Any
                // existing row with that code gives a 409 Conflict, and nothing is written.
                var exists = await connection.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*) FROM invoicenumber WHERE TRANTYPE = @TranType;",
                    new { TranType = tranType });

                if (exists > 0)
                {
                    return Conflict(new { message = $"Transaction type '{tranType}' already exists" });
                }

                // Create upper-cases the description, whereas Update and BulkUpdate only trim it.
                // A missing prefix is stored as "" and a missing suffix as 0. A null or blank
                // category falls back to "Transport". For example, TranType " grn ", Description
                // "goods received" and Category " " insert the row 'GRN', '', 0, 'GOODS RECEIVED',
                // 'Transport'.
                await connection.ExecuteAsync(@"
                    INSERT INTO invoicenumber (TRANTYPE, PREFIX, SUFFIX, DESCRIPTION, CATEGORY)
                    VALUES (@TranType, @Prefix, @Suffix, @Description, @Category);",
                    new
                    {
                        TranType = tranType,
                        Prefix = (request.Prefix ?? string.Empty).Trim(),
                        Suffix = request.Suffix ?? 0,
                        Description = (request.Description ?? string.Empty).Trim().ToUpper(),
                        Category = string.IsNullOrWhiteSpace(request.Category) ? "Transport" : request.Category.Trim()
                    });

                try
                {
                    // No row existed before the insert, so the pre-change values are null and the
                    // raw request is logged as the post-change values.
                    await _auditService.LogAsync(
                        entityName: "InvoiceNumber",
                        entityId: tranType,
                        action: "CREATE",
                        httpContext: HttpContext,
                        preChangeValues: null,
                        postChangeValues: request,
                        details: $"Created invoice numbering format '{tranType}'");
                }
                catch { }

                return Ok(new { message = $"Invoice numbering format '{tranType}' created successfully" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to create invoice numbering format", error = ex.Message });
            }
        }

        /// <summary>
        /// DELETE /api/invoicenumber/{tranType}
        /// Deletes an existing transaction type mapping.
        /// </summary>
        [HttpDelete("{tranType}")]
        public async Task<IActionResult> Delete(string tranType)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tranType))
                {
                    return BadRequest(new { message = "Transaction type is required" });
                }

                var code = tranType.Trim().ToUpper();

                using var connection = _dbConnectionFactory.CreateConnection();

                // The affected-row count from DELETE replaces a separate existence query. Zero
                // rows means the code was unknown, which the next check turns into a 404.
                var rows = await connection.ExecuteAsync(@"
                    DELETE FROM invoicenumber WHERE TRANTYPE = @TranType;",
                    new { TranType = code });

                if (rows == 0)
                {
                    return NotFound(new { message = $"Invoice numbering format '{code}' not found" });
                }

                try
                {
                    // The row is already gone at this point, so the audit entry carries only the
                    // code and a message, with no before or after values.
                    await _auditService.LogAsync(
                        entityName: "InvoiceNumber",
                        entityId: code,
                        action: "DELETE",
                        httpContext: HttpContext,
                        preChangeValues: null,
                        postChangeValues: null,
                        details: $"Deleted invoice numbering format '{code}'");
                }
                catch { }

                return Ok(new { message = $"Invoice numbering format '{code}' deleted successfully" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to delete invoice numbering format", error = ex.Message });
            }
        }

        /// <summary>
        /// POST /api/invoicenumber/next/{tranType}
        /// Automatically retrieves the next document number for the specified transaction type,
        /// increments the counter in the database, and returns the formatted number.
        /// </summary>
        [HttpPost("next/{tranType}")]
        public async Task<IActionResult> GetNextNumber(
            string tranType, 
            [FromQuery] string defaultPrefix = "", 
            [FromQuery] int defaultMinSuffix = 1, 
            [FromQuery] int paddingLength = 6,
            [FromQuery] string? category = null)
        {
            try
            {
                // Only the transaction type is checked here. The prefix, minimum suffix, padding
                // and category query values are passed on as given.
                if (string.IsNullOrWhiteSpace(tranType))
                {
                    return BadRequest(new { message = "Transaction type is required" });
                }

                // An empty defaultPrefix query value can bind as null under MVC model binding, so
                // it is coalesced to an empty string before the call. The response reports the
                // normalised transaction type next to whatever number the service returns.
                var nextNumber = await _documentSequenceService.GetNextDocumentNumberAsync(
                    tranType.Trim().ToUpper(),
                    defaultPrefix ?? "",
                    defaultMinSuffix,
                    paddingLength,
                    category);

                return Ok(new
                {
                    isSuccess = true,
                    tranType = tranType.Trim().ToUpper(),
                    documentNumber = nextNumber,
                    message = $"Allocated unique document number {nextNumber}"
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to allocate next document number", error = ex.Message });
            }
        }

        /// <summary>
        /// GET /api/invoicenumber/preview/{tranType}
        /// Retrieves what the next sequential number will be WITHOUT forwarding the counter.
        /// </summary>
        [HttpGet("preview/{tranType}")]
        public async Task<IActionResult> PreviewNextNumber(
            string tranType, 
            [FromQuery] string defaultPrefix = "", 
            [FromQuery] int defaultMinSuffix = 1, 
            [FromQuery] int paddingLength = 6)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tranType))
                {
                    return BadRequest(new { message = "Transaction type is required" });
                }

                // The transaction type is normalised the same way as in GetNextNumber, but this
                // call takes no category argument.
                var nextNumber = await _documentSequenceService.PreviewNextDocumentNumberAsync(
                    tranType.Trim().ToUpper(),
                    defaultPrefix ?? "",
                    defaultMinSuffix,
                    paddingLength);

                return Ok(new
                {
                    isSuccess = true,
                    tranType = tranType.Trim().ToUpper(),
                    documentNumber = nextNumber
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to preview next document number", error = ex.Message });
            }
        }

        /// <summary>
        /// GET /api/invoicenumber/validate/{docNumber}
        /// Checks if a specific document number is available or already used in the system.
        /// </summary>
        [HttpGet("validate/{docNumber}")]
        public async Task<IActionResult> ValidateDocNumber(string docNumber, [FromQuery] string? tranType = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(docNumber))
                {
                    return BadRequest(new { message = "Document number is required" });
                }

                // Only docNumber is trimmed. tranType is forwarded exactly as received, or as null
                // when the query omits it, and the last two arguments are always null from this
                // endpoint.
                var inUse = await _documentSequenceService.IsDocumentNumberInUseAsync(
                    docNumber.Trim(),
                    tranType,
                    null,
                    null);

                // isAvailable is always the negation of isInUse, so a client can read either flag.
                return Ok(new
                {
                    isSuccess = true,
                    docNumber = docNumber.Trim(),
                    isInUse = inUse,
                    isAvailable = !inUse,
                    message = inUse 
                        ? $"Document number '{docNumber.Trim()}' is already in use in the system." 
                        : $"Document number '{docNumber.Trim()}' is available and unique."
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to validate document number", error = ex.Message });
            }
        }

        [HttpGet("check-duplicate-supplier-invoice")]
        public async Task<IActionResult> CheckDuplicateSupplierInvoice(
            [FromQuery] string? supplierCode,
            [FromQuery] string? invoiceNo,
            [FromQuery] int? excludeLoadconNo = null,
            [FromQuery] int? excludeJobCardNo = null,
            [FromQuery] int? excludeOrderNo = null,
            [FromQuery] int? excludeDieselOrderNo = null,
            [FromQuery] int? excludeWashbayOrderNo = null,
            [FromQuery] int? excludeDraftId = null)
        {
            try
            {
                // Both values must be non-blank. Whitespace-only input is rejected before the
                // validator is called.
                if (string.IsNullOrWhiteSpace(supplierCode) || string.IsNullOrWhiteSpace(invoiceNo))
                {
                    return BadRequest(new { message = "Supplier code and Invoice Number are required" });
                }

                // Supplier code and invoice number are trimmed, the exclusion ids are forwarded
                // unchanged, and the sixth and seventh arguments are always null from this
                // endpoint.
                var result = await _supplierInvoiceValidator.CheckDuplicateSupplierInvoiceAsync(
                    supplierCode.Trim(),
                    invoiceNo.Trim(),
                    excludeLoadconNo,
                    excludeJobCardNo,
                    excludeOrderNo,
                    null,
                    null,
                    excludeDieselOrderNo,
                    excludeWashbayOrderNo,
                    excludeDraftId);

                // A null result from the validator is treated the same as a non-duplicate result
                // and falls through to the unique response.
                if (result != null && result.IsDuplicate)
                {
                    // The same validator text is returned under both message and errorMessage, so
                    // a client reading either field gets the explanation.
                    return Ok(new
                    {
                        isDuplicate = true,
                        supplierCode = result.SupplierCode,
                        supplierName = result.SupplierName,
                        invoiceNo = result.InvoiceNo,
                        sourceTable = result.SourceTable,
                        existingDate = result.ExistingDate,
                        existingAmount = result.ExistingAmount,
                        existingReference = result.ExistingReference,
                        message = result.ErrorMessage,
                        errorMessage = result.ErrorMessage
                    });
                }

                // The unique response echoes the trimmed request values, not values from the
                // validator, because a null result carries none.
                return Ok(new
                {
                    isDuplicate = false,
                    supplierCode = supplierCode.Trim(),
                    invoiceNo = invoiceNo.Trim(),
                    message = $"Invoice number '{invoiceNo.Trim()}' is unique for supplier '{supplierCode.Trim()}'."
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to check supplier invoice uniqueness", error = ex.Message });
            }
        }

        /// <summary>
        /// This shape serves as the response body for GetAll and GetByTranType and as the item type
        /// for BulkUpdate. Suffix is nullable so a bulk item can omit it, in which case BulkUpdate
        /// writes 0.
        /// </summary>
        public class InvoiceNumberDto
        {
            public string TranType { get; set; } = string.Empty;
            public string Prefix { get; set; } = string.Empty;
            public int? Suffix { get; set; } = 0;
            public string Description { get; set; } = string.Empty;
            public string Category { get; set; } = string.Empty;
        }

        /// <summary>
        /// All fields are optional. Null fields keep their stored values.
        /// </summary>
        public class UpdateInvoiceNumberRequest
        {
            public string? Prefix { get; set; }
            /// <summary>
            /// Null and zero differ here: null keeps the stored counter, while 0 resets it to 0.
            /// </summary>
            public int? Suffix { get; set; }
            public string? Description { get; set; }
            public string? Category { get; set; }
        }

        /// <summary>
        /// These initial values apply only when the JSON omits a property. If a client sends an
        /// explicit null or a blank string, Create's own fallbacks supply the prefix, suffix,
        /// description and category instead.
        /// </summary>
        public class CreateInvoiceNumberRequest
        {
            public string TranType { get; set; } = string.Empty;
            public string Prefix { get; set; } = string.Empty;
            public int? Suffix { get; set; } = 0;
            public string Description { get; set; } = string.Empty;
            public string Category { get; set; } = "Transport";
        }
    }
}
