/*
 * Exposes HTTP endpoints for a queue of uploaded load documents that are reviewed before their
 * data reaches the load consignment table. Upload saves the file under the system temp folder and
 * inserts a queue row with status PENDING_SCAN, remembering the file's path. Listing returns only
 * PENDING_VERIFICATION rows, enriched with load, subcontractor, client and commodity details, and
 * preview streams the stored file back. Approve merges reviewer overrides with the extracted
 * values, writes them into loadcons, archives the file and marks the row APPROVED, while reject
 * marks it REJECTED. Both decisions first pass the same permission check and record the caller
 * from request headers.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/document-ingestion")]
    public class DocumentIngestionController : ControllerBase
    {
        /// <summary>
        /// Each action opens its own connection from this factory, and the upload action also reads
        /// its DatabaseName to look up the AI feature setting.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly ILoadDocumentStorageService _loadDocumentStorageService;
        private readonly IGeminiDocumentExtractionService _geminiService;
        private readonly ILogger<DocumentIngestionController> _logger;

        public DocumentIngestionController(
            DbConnectionFactory dbConnectionFactory, 
            ILoadDocumentStorageService loadDocumentStorageService,
            IGeminiDocumentExtractionService geminiService,
            ILogger<DocumentIngestionController> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _loadDocumentStorageService = loadDocumentStorageService;
            _geminiService = geminiService;
            _logger = logger;
        }

        /// <summary>
        /// Identifies the reviewer stored in verified_by. X-User-Code wins over X-User-Email, a
        /// header that is blank or only whitespace counts as absent, and with neither present the
        /// literal "ADMIN" is returned.
        /// </summary>
        private string GetCallerUserCode()
        {
            if (Request.Headers.TryGetValue("X-User-Code", out var code) && !string.IsNullOrWhiteSpace(code))
                return code.ToString().Trim();
            if (Request.Headers.TryGetValue("X-User-Email", out var email) && !string.IsNullOrWhiteSpace(email))
                return email.ToString().Trim();
            return "ADMIN";
        }

        /// <summary>
        /// The loadconno filter is appended only for a positive value, so a missing, zero or
        /// negative loadconNo lists every pending row. The parameter object always carries
        /// LoadconNo and is simply unused when the filter is left out.
        /// </summary>
        [HttpGet("pending")]
        public async Task<IActionResult> GetPendingVerifications([FromQuery] int? loadconNo = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // LEFT JOINs keep queue rows whose load, subcontractor, client or commodity has no
            // match, with those columns returned as null. The subcontractor is matched on the
            // queue's subcode, or the load's SUBCODE when that is NULL, with both sides trimmed.
            // Rows come newest first by id.
            var sql = @"
                SELECT 
                    q.id,
                    q.source,
                    q.subcode,
                    q.loadconno,
                    q.document_type,
                    q.original_filename,
                    q.status,
                    q.loadingst,
                    q.loadinget,
                    q.offloadingst,
                    q.offloadinget,
                    q.load_gross_mass,
                    q.load_tare_mass,
                    q.load_net_mass,
                    q.off_gross_mass,
                    q.off_tare_mass,
                    q.off_net_mass,
                    q.calculated_invoice_mass,
                    q.sub_invoice_no,
                    q.sub_invoice_date,
                    q.sub_invoice_rate,
                    q.sub_invoice_tons,
                    q.sub_invoice_subtotal,
                    q.sub_invoice_vat,
                    q.sub_invoice_total,
                    q.confidence_score,
                    q.created_at,
                    l.ALLOCATEDDATE AS AllocatedDate,
                    l.LOADEDDATE AS LoadedDate,
                    l.OFFLOADEDDATE AS OffloadedDate,
                    l.REGNO AS RegNo,
                    l.DRIVER AS Driver,
                    l.INVLOADING AS InvLoading,
                    l.INVOFFLOADING AS InvOffloading,
                    l.CINVTONS AS CurrentCinvTons,
                    l.CINVRATE AS ClientRate,
                    l.SINVRATE AS SystemSubRate,
                    l.SINVTONS AS SystemSubTons,
                    l.SINVSUBT AS SystemSubTotal,
                    l.CORDERNO AS OrderNo,
                    c.CRNAME AS SubcontractorName,
                    d.DEB_NAME AS ClientName,
                    comm.NAME AS CommodityName
                FROM document_ingestion_queue q
                LEFT JOIN loadcons l ON l.LOADCONNO = q.loadconno
                LEFT JOIN subgeneralinfo c ON TRIM(c.CRNUMBER) = TRIM(COALESCE(q.subcode, l.SUBCODE))
                LEFT JOIN clients d ON TRIM(d.DEB_CODE) = TRIM(l.DEBCODE)
                LEFT JOIN commodities comm ON comm.NO = l.COMMODITIESNO
                WHERE q.status = 'PENDING_VERIFICATION' " + (loadconNo.HasValue && loadconNo.Value > 0 ? " AND q.loadconno = @LoadconNo " : "") + @"
                ORDER BY q.id DESC;";

            // Rows are dynamic, so the JSON property names are the raw queue column names plus the
            // aliases above.
            var rows = await connection.QueryAsync<dynamic>(sql, new { LoadconNo = loadconNo });
            return Ok(rows);
        }

        /// <summary>
        /// Both "no queue row" and "row exists but file is gone" return 404, with different
        /// messages. A null raw_file_path becomes an empty string, which File.Exists reports as
        /// false.
        /// </summary>
        [HttpGet("file/{id}")]
        public async Task<IActionResult> GetFilePreview(long id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var record = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT raw_file_path, original_filename FROM document_ingestion_queue WHERE id = @Id LIMIT 1;", 
                new { Id = id });

            if (record == null) return NotFound(new { message = "Queue document not found." });

            string filePath = (string)record.raw_file_path ?? string.Empty;
            string fileName = (string)record.original_filename ?? "document.pdf";

            if (!System.IO.File.Exists(filePath))
                return NotFound(new { message = "Physical document file is missing from cache." });

            var fileBytes = await System.IO.File.ReadAllBytesAsync(filePath);
            // The content type comes from the original filename's extension, not the stored path.
            // A null name falls back to "document.pdf" and so is served as application/pdf, and
            // unknown extensions become application/octet-stream.
            var extension = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
            var contentType = extension switch
            {
                ".pdf" => "application/pdf",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                _ => "application/octet-stream"
            };

            // Passing fileName makes ASP.NET Core send it as the download name.
            return File(fileBytes, contentType, fileName);
        }

        /// <summary>
        /// The permission check runs before any database read. Afterwards the load update, the file
        /// archive and the queue status change run as separate statements in that order, and only
        /// the archive step has its failures caught.
        /// </summary>
        [HttpPost("approve/{id}")]
        public async Task<IActionResult> ApproveIngestion(long id, [FromBody] ApproveIngestionRequest overrides)
        {
            bool canVerify = await UserPermissionHelper.CanVerifySubcontractorLoadsAsync(Request, _dbConnectionFactory);
            if (!canVerify)
                return StatusCode(403, new { message = "Access denied: You do not have permission to verify subcontractor loads & invoices." });

            var callerCode = GetCallerUserCode();

            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. Fetch raw ingestion record
            var queueRecord = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM document_ingestion_queue WHERE id = @Id LIMIT 1;", new { Id = id });

            if (queueRecord == null) return NotFound(new { message = "Document record not found." });

            int loadconNo = (int)queueRecord.loadconno;
            string rawPath = (string)queueRecord.raw_file_path ?? string.Empty;
            string fileName = (string)queueRecord.original_filename ?? "doc.pdf";

            // Merge extracted fields with user-confirmed human-corrected values
            var finalLoadingSt = overrides?.Loadingst ?? (DateTime?)queueRecord.loadingst;
            var finalLoadingEt = overrides?.Loadinget ?? (DateTime?)queueRecord.loadinget;
            var finalOffloadingSt = overrides?.Offloadingst ?? (DateTime?)queueRecord.offloadingst;
            var finalOffloadingEt = overrides?.Offloadinget ?? (DateTime?)queueRecord.offloadinget;

            // Each field takes the reviewer's override when it is non-null and otherwise the
            // extracted queue value. A null overrides body therefore approves the extracted values
            // unchanged.
            var finalLoadGross = overrides?.LoadGrossMass ?? (decimal?)queueRecord.load_gross_mass;
            var finalLoadTare = overrides?.LoadTareMass ?? (decimal?)queueRecord.load_tare_mass;
            var finalLoadNet = overrides?.LoadNetMass ?? (decimal?)queueRecord.load_net_mass;
            var finalOffGross = overrides?.OffGrossMass ?? (decimal?)queueRecord.off_gross_mass;
            var finalOffTare = overrides?.OffTareMass ?? (decimal?)queueRecord.off_tare_mass;
            var finalOffNet = overrides?.OffNetMass ?? (decimal?)queueRecord.off_net_mass;

            var calcMass = overrides?.CinvTons ?? (decimal?)queueRecord.calculated_invoice_mass;
            // Invoice tons fall back in four steps: override CinvTons, then
            // calculated_invoice_mass, then offloading net, then loading net. For example, with
            // the first two null, off net 34.2 and load net 34.5, the result is 34.2.
            var finalCinvTons = calcMass ?? finalOffNet ?? finalLoadNet;

            var finalSubInvoiceNo = overrides?.SubInvoiceNo ?? (string)queueRecord.sub_invoice_no;
            var finalSubInvoiceDate = overrides?.SubInvoiceDate ?? (DateTime?)queueRecord.sub_invoice_date;
            var finalSubRate = overrides?.SubInvoiceRate ?? (decimal?)queueRecord.sub_invoice_rate;
            // Subcontractor tons fall back to the invoice tons derived above when neither the
            // override nor the extraction supplies them.
            var finalSubTons = overrides?.SubInvoiceTons ?? (decimal?)queueRecord.sub_invoice_tons ?? finalCinvTons;
            var finalSubSubt = overrides?.SubInvoiceSubtotal ?? (decimal?)queueRecord.sub_invoice_subtotal;
            var finalSubVat = overrides?.SubInvoiceVat ?? (decimal?)queueRecord.sub_invoice_vat;
            var finalSubTotal = overrides?.SubInvoiceTotal ?? (decimal?)queueRecord.sub_invoice_total;

            // Auto-compute totals if still zero or missing
            if (finalSubRate.HasValue && finalSubTons.HasValue)
            {
                // Recalculation happens only when rate and tons are both known and the subtotal is
                // null or zero. It then replaces VAT and total as well. Example: rate 120.50 and
                // tons 34.2 give subtotal 4121.10, VAT 618.165, which Math.Round's default to-even
                // rule makes 618.16, and total 4739.26. A non-zero subtotal leaves VAT and total
                // exactly as merged, even if null.
                if (!finalSubSubt.HasValue || finalSubSubt == 0m)
                {
                    finalSubSubt = Math.Round(finalSubRate.Value * finalSubTons.Value, 2);
                    finalSubVat = Math.Round(finalSubSubt.Value * 0.15m, 2);
                    finalSubTotal = finalSubSubt.Value + finalSubVat.Value;
                }
            }

            // 2. Update the load consignment
            var updateLoadSql = @"
                UPDATE loadcons SET
                    LOADINGST = COALESCE(@Loadingst, LOADINGST),
                    LOADINGET = COALESCE(@Loadinget, LOADINGET),
                    OFFLOADINGST = COALESCE(@Offloadingst, OFFLOADINGST),
                    OFFLOADINGET = COALESCE(@Offloadinget, OFFLOADINGET),
                    LOADGROSS = COALESCE(@LoadGross, LOADGROSS),
                    LOADTARE = COALESCE(@LoadTare, LOADTARE),
                    LOADMASS = COALESCE(@LoadNet, LOADMASS),
                    OFFGROSS = COALESCE(@OffGross, OFFGROSS),
                    OFFTARE = COALESCE(@OffTare, OFFTARE),
                    OFFMASS = COALESCE(@OffNet, OFFMASS),
                    CINVTONS = COALESCE(@CinvTons, CINVTONS),
                    SINVRATE = COALESCE(@SubRate, SINVRATE),
                    SINVTONS = COALESCE(@SubTons, SINVTONS),
                    SINVSUBT = COALESCE(@SubSubt, SINVSUBT),
                    SINVVAT = COALESCE(@SubVat, SINVVAT),
                    SINVTOTAL = COALESCE(@SubTotal, SINVTOTAL),
                    SINVOICENO = COALESCE(@SubInvNo, SINVOICENO),
                    SINVOICEDDATE = COALESCE(@SubInvDate, SINVOICEDDATE),
                    LOADED = CASE WHEN @Loadingst IS NOT NULL THEN 'Y' ELSE LOADED END,
                    LOADEDDATE = COALESCE(LOADEDDATE, DATE(@Loadingst), CURDATE()),
                    OFFLOADED = 'Y',
                    OFFLOADEDDATE = COALESCE(OFFLOADEDDATE, DATE(@Offloadingst), CURDATE()),
                    RECEIVED = 'Y',
                    RECEIVEDDATE = COALESCE(RECEIVEDDATE, CURDATE()),
                    FILESCANNED = 'Y',
                    MLREADY = 'Y'
                WHERE LOADCONNO = @LoadconNo;";

            // Because of COALESCE, a null value keeps the existing column rather than clearing it.
            // LOADED turns 'Y' only when a loading start is known, while OFFLOADED, RECEIVED,
            // FILESCANNED and MLREADY are always set to 'Y'. Each date keeps any existing value,
            // else uses the date part of the start time, else today. The affected row count is not
            // checked, so approval continues even if no load matches.
            await connection.ExecuteAsync(updateLoadSql, new {
                Loadingst = finalLoadingSt, Loadinget = finalLoadingEt,
                Offloadingst = finalOffloadingSt, Offloadinget = finalOffloadingEt,
                LoadGross = finalLoadGross, LoadTare = finalLoadTare, LoadNet = finalLoadNet,
                OffGross = finalOffGross, OffTare = finalOffTare, OffNet = finalOffNet,
                CinvTons = finalCinvTons,
                SubRate = finalSubRate, SubTons = finalSubTons, SubSubt = finalSubSubt, SubVat = finalSubVat, SubTotal = finalSubTotal,
                SubInvNo = finalSubInvoiceNo, SubInvDate = finalSubInvoiceDate,
                LoadconNo = loadconNo
            });

            // 3. Archive original file into the load document storage
            try
            {
                // A missing raw file is skipped without a log entry. The same load number is
                // passed for both leading arguments of the upload call.
                if (System.IO.File.Exists(rawPath))
                {
                    var bytes = await System.IO.File.ReadAllBytesAsync(rawPath);
                    await _loadDocumentStorageService.UploadLoadDocumentAsync(
                        loadconNo,
                        loadconNo,
                        fileName,
                        bytes
                    );
                }
            }
            catch (Exception ex)
            {
                // Read or upload errors are only logged, so the queue row is still marked APPROVED
                // and the response still reports success.
                _logger.LogWarning(ex, "Could not archive approved document for Load #{LoadConNo}", loadconNo);
            }

            // 4. Finalize queue status
            var updateQueueSql = @"
                UPDATE document_ingestion_queue SET
                    status = 'APPROVED',
                    verified_by = @UserCode,
                    verified_at = NOW()
                WHERE id = @Id;";

            // No status condition is applied here; row existence was already confirmed by the
            // initial fetch.
            await connection.ExecuteAsync(updateQueueSql, new { Id = id, UserCode = callerCode });

            return Ok(new { success = true, message = $"Load #{loadconNo} verified and approved successfully. ERP consignment updated." });
        }

        /// <summary>
        /// This action does not read the row first; the update's affected row count decides between
        /// 404 and success. The WHERE clause tests only id, so a row in any status, including
        /// APPROVED, can be rejected.
        /// </summary>
        [HttpPost("reject/{id}")]
        public async Task<IActionResult> RejectIngestion(long id, [FromBody] RejectIngestionRequest request)
        {
            bool canVerify = await UserPermissionHelper.CanVerifySubcontractorLoadsAsync(Request, _dbConnectionFactory);
            if (!canVerify)
                return StatusCode(403, new { message = "Access denied: You do not have permission to verify subcontractor loads & invoices." });

            var callerCode = GetCallerUserCode();
            // A null body or a blank reason stores the default text, and any other reason is
            // trimmed.
            string reason = string.IsNullOrWhiteSpace(request?.Reason) ? "Document discrepancy or missing details. Please review and re-upload." : request.Reason.Trim();

            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = @"
                UPDATE document_ingestion_queue SET
                    status = 'REJECTED',
                    rejection_reason = @Reason,
                    verified_by = @UserCode,
                    verified_at = NOW()
                WHERE id = @Id;";

            int rows = await connection.ExecuteAsync(sql, new { Id = id, Reason = reason, UserCode = callerCode });
            if (rows == 0) return NotFound(new { message = "Document record not found." });

            return Ok(new { success = true, message = "Document rejected. Subcontractor has been notified in their portal to re-upload." });
        }

        /// <summary>
        /// The checks run in a fixed order: a non-empty file, then a positive loadconNo, then the
        /// per-database AI feature switch. The 400 responses therefore come before the 403. The
        /// file is written to disk before the queue row is inserted.
        /// </summary>
        [HttpPost("upload-load")]
        public async Task<IActionResult> UploadLoadForScan(
            [FromForm] IFormFile file, 
            [FromForm] int loadconNo, 
            [FromForm] string documentType)
        {
            if (file == null || file.Length == 0)
                return BadRequest(new { message = "File is required." });

            if (loadconNo <= 0)
                return BadRequest(new { message = "Valid loadconNo is required." });

            bool isEnabled = await _geminiService.IsAiFeatureEnabledAsync(_dbConnectionFactory.DatabaseName, AiIngestionFeature.LoadsFromScanOrUpload);
            if (!isEnabled)
                return StatusCode(403, new { message = "AI Document Ingestion for 'Loads from Scanning or Uploading' is disabled in Company Settings." });

            // Path.GetFileName keeps only the final name segment, dropping any directory parts
            // sent by the client.
            string fileName = Path.GetFileName(file.FileName);
            string tempDir = Path.Combine(Path.GetTempPath(), "talnomex_scans");
            // The scan folder is created on first use and reused by later uploads.
            if (!Directory.Exists(tempDir))
                Directory.CreateDirectory(tempDir);

            // The GUID prefix keeps two uploads with the same name from overwriting each other,
            // while the original name stays visible in the stored path.
            string rawPath = Path.Combine(tempDir, $"{Guid.NewGuid()}_{fileName}");

            using (var stream = new FileStream(rawPath, FileMode.Create))
            {
                await file.CopyToAsync(stream);
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            // COALESCE turns a NULL SUBCODE into an empty string, and the trailing fallback also
            // gives an empty string when no load row matches. The subcode column therefore
            // receives an empty string rather than NULL in both cases.
            var subCodeStr = await connection.ExecuteScalarAsync<string?>("SELECT COALESCE(SUBCODE, '') FROM loadcons WHERE LOADCONNO = @LoadconNo LIMIT 1;", new { LoadconNo = loadconNo }) ?? string.Empty;

            // The INSERT and LAST_INSERT_ID run as one batch on this connection, so the scalar
            // read below returns the new row's id.
            var sql = @"
                INSERT INTO document_ingestion_queue 
                    (source, subcode, loadconno, document_type, original_filename, raw_file_path, status)
                VALUES 
                    ('TRANSPORT_INVOICING', @SubCode, @LoadconNo, @DocType, @FileName, @RawPath, 'PENDING_SCAN');
                SELECT LAST_INSERT_ID();";

            // A blank documentType is stored as "WEIGHBRIDGE", and the new id is returned so the
            // client can refer to this queue row.
            var insertedId = await connection.ExecuteScalarAsync<long>(sql, new {
                SubCode = subCodeStr, LoadconNo = loadconNo, DocType = string.IsNullOrWhiteSpace(documentType) ? "WEIGHBRIDGE" : documentType,
                FileName = fileName, RawPath = rawPath
            });

            return Ok(new { 
                success = true, 
                id = insertedId, 
                message = "Document submitted for AI scanning. Extraction in progress..." 
            });
        }
    }
}
