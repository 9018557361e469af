/*
 * Serves two subcontractor-portal endpoints: one lists a subcontractor's load consignments
 * together with the most recent document-ingestion record for each load, and the other accepts one
 * uploaded document for a load and queues it. Both open a connection from _dbConnectionFactory and
 * pass it to IsAuthorizedForSubCodeAsync before touching consignment data, returning Forbid when
 * that check fails. The upload path writes the file into a temp folder and then inserts a
 * document_ingestion_queue row holding that path. The row's initial status depends on whether the
 * AI feature for subcontractor loads is enabled.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SubcontractorPortalController : ControllerBase
    {
        /// <summary>
        /// Matching ignores case, so ".PDF" passes; entries carry the leading dot because they are
        /// compared with Path.GetExtension output.
        /// </summary>
        private static readonly HashSet<string> AllowedUploadExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".pdf", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".webp"
        };

        [HttpGet("loads-for-submission")]
        public async Task<IActionResult> GetLoadsForSubmission([FromQuery] string subCode, [FromQuery] string? statusFilter = null)
        {
            // Rejected before a connection is opened, so blank codes never reach the authorization
            // check.
            if (string.IsNullOrWhiteSpace(subCode))
            {
                return BadRequest(new { message = "Subcontractor code is required." });
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            var isAuthorized = await IsAuthorizedForSubCodeAsync(connection, subCode);
            if (!isAuthorized)
            {
                return Forbid();
            }

            // The inner derived table takes MAX(id) per loadconno, so only the newest queue row
            // for each load is joined. Loads with no queue row report IngestionStatus
            // AWAITING_UPLOAD through COALESCE. Client codes are trimmed on both sides so padded
            // codes still match. Rows sort by the first non-null of allocated, loaded and
            // offloaded date, newest first, with ties broken by load number, and at most 300 are
            // returned.
            var sql = @"
                SELECT 
                    l.LOADCONNO AS LoadconNo,
                    l.ALLOCATEDDATE AS AllocatedDate,
                    l.LOADEDDATE AS LoadedDate,
                    l.OFFLOADEDDATE AS OffloadedDate,
                    l.REGNO AS RegNo,
                    l.DRIVER AS Driver,
                    l.INVLOADING AS InvLoading,
                    l.INVOFFLOADING AS InvOffloading,
                    l.LOADMASS AS LoadMass,
                    l.OFFMASS AS OffMass,
                    l.CINVTONS AS Tonnage,
                    l.SINVRATE AS AgreedRate,
                    l.SINVTONS AS SubTons,
                    l.SINVSUBT AS SubTotal,
                    l.SINVOICENO AS SubInvoiceNo,
                    l.SINVOICED AS SInvoiced,
                    l.CORDERNO AS OrderNo,
                    d.DEB_NAME AS ClientName,
                    comm.NAME AS CommodityName,
                    COALESCE(q.status, 'AWAITING_UPLOAD') AS IngestionStatus,
                    q.rejection_reason AS RejectionReason,
                    q.original_filename AS UploadedFileName,
                    q.loadingst AS ExtractedLoadingst,
                    q.loadinget AS ExtractedLoadinget,
                    q.offloadingst AS ExtractedOffloadingst,
                    q.offloadinget AS ExtractedOffloadinget,
                    q.calculated_invoice_mass AS ExtractedMass,
                    q.sub_invoice_no AS ExtractedInvoiceNo,
                    q.sub_invoice_total AS ExtractedInvoiceTotal,
                    q.created_at AS SubmissionDate
                FROM loadcons l
                LEFT JOIN clients d ON TRIM(d.DEB_CODE) = TRIM(l.DEBCODE)
                LEFT JOIN commodities comm ON comm.NO = l.COMMODITIESNO
                LEFT JOIN (
                    SELECT q1.*
                    FROM document_ingestion_queue q1
                    INNER JOIN (
                        SELECT loadconno, MAX(id) AS max_id 
                        FROM document_ingestion_queue 
                        GROUP BY loadconno
                    ) q2 ON q1.id = q2.max_id
                ) q ON q.loadconno = l.LOADCONNO
                WHERE l.SUBCODE = @SubCode
                ORDER BY COALESCE(l.ALLOCATEDDATE, l.LOADEDDATE, l.OFFLOADEDDATE) DESC, l.LOADCONNO DESC
                LIMIT 300;";

            // Rows come back as dynamic objects whose property names are the SQL aliases, and they
            // are serialized to the client as they are.
            var loads = await connection.QueryAsync(sql, new { SubCode = subCode.Trim() });
            return Ok(loads);
        }

        [HttpPost("submit-documents")]
        public async Task<IActionResult> SubmitDocuments(
            [FromForm] IFormFile file,
            [FromForm] int loadconNo,
            [FromForm] string subCode,
            [FromForm] string documentType,
            [FromForm] string? subInvoiceNo,
            [FromForm] string? subInvoiceDate,
            [FromForm] decimal? subInvoiceRate,
            [FromForm] decimal? subInvoiceTons,
            [FromForm] decimal? subInvoiceSubtotal,
            [FromForm] decimal? subInvoiceVat,
            [FromForm] decimal? subInvoiceTotal)
        {
            // Cheap request checks run before any database or disk work, and each one returns its
            // own BadRequest message.
            if (file == null || file.Length == 0)
            {
                return BadRequest(new { message = "Document file is required." });
            }

            // The size is compared with MaxUploadBytes, and the message text states the limit as
            // 15 MB.
            if (file.Length > MaxUploadBytes)
            {
                return BadRequest(new { message = "Document file exceeds maximum allowed size of 15 MB." });
            }

            // Zero and negative numbers are rejected here, before the ownership lookup.
            if (loadconNo <= 0)
            {
                return BadRequest(new { message = "Valid loadconNo is required." });
            }

            if (string.IsNullOrWhiteSpace(subCode))
            {
                return BadRequest(new { message = "Subcontractor code is required." });
            }

            // Only the last extension counts, so "scan.tar.pdf" yields ".pdf"; a name with no
            // extension yields an empty string and is rejected.
            var ext = Path.GetExtension(file.FileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(ext) || !AllowedUploadExtensions.Contains(ext))
            {
                return BadRequest(new { message = "Invalid file type. Allowed formats: PDF, JPG, PNG, TIFF, WEBP." });
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            var isAuthorized = await IsAuthorizedForSubCodeAsync(connection, subCode);
            if (!isAuthorized)
            {
                return Forbid();
            }

            // Verify that the load consignment exists and belongs to the verified subcontractor
            var ownershipSql = @"SELECT LOADCONNO, SUBCODE FROM loadcons WHERE LOADCONNO = @LoadconNo AND SUBCODE = @SubCode LIMIT 1;";
            // The query filters on both load number and subcode, so a load owned by another
            // subcontractor gives null here, just as a load that does not exist does.
            var consignment = await connection.QueryFirstOrDefaultAsync(ownershipSql, new
            {
                LoadconNo = loadconNo,
                SubCode = subCode.Trim()
            });

            if (consignment == null)
            {
                return BadRequest(new { message = "Load consignment does not match your subcontractor account." });
            }

            // Prepare file storage
            var originalFileName = Path.GetFileNameWithoutExtension(file.FileName ?? "document");
            // Only letters, digits, underscore and hyphen are kept, up to 60 characters; for
            // example "Pod #12 (final)" becomes "Pod12final".
            var cleanName = new string(originalFileName
                .Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-')
                .Take(60)
                .ToArray());
            
            // A name made entirely of stripped characters, such as "###", would otherwise leave
            // nothing before the extension.
            if (string.IsNullOrWhiteSpace(cleanName))
            {
                cleanName = "document";
            }

            // The extension is lowercased, so "Scan.PDF" is stored as "Scan.pdf".
            var fileName = cleanName + ext.ToLowerInvariant();
            
            var tempDir = Path.Combine(Path.GetTempPath(), "talnomex_scans");
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }

            // The "N" format gives 32 hex digits with no hyphens, and this prefix keeps two
            // uploads with the same cleaned name from overwriting each other.
            var tempFileName = $"{Guid.NewGuid():N}_{fileName}";
            var rawPath = Path.Combine(tempDir, tempFileName);

            // The stream is disposed at the end of the block, so the file is fully written before
            // its path is inserted into the queue.
            using (var stream = new FileStream(rawPath, FileMode.Create))
            {
                await file.CopyToAsync(stream);
            }

            // Convert parse values
            DateTime? parsedInvDate = null;
            // TryParse returns false for null or unparseable text, which leaves the date null. It
            // uses the current culture, and only the date part is kept.
            if (DateTime.TryParse(subInvoiceDate, out var dt))
            {
                parsedInvDate = dt.Date;
            }

            // Check dynamic config toggle for Loads From Subcontractor
            bool aiSubEnabled = await _geminiService.IsAiFeatureEnabledAsync(_dbConnectionFactory.DatabaseName, Services.AiIngestionFeature.LoadsFromSubContractor);
            // The status string decides which queue state the new row starts in: PENDING_SCAN when
            // AI is enabled, PENDING_VERIFICATION otherwise.
            string initialStatus = aiSubEnabled ? "PENDING_SCAN" : "PENDING_VERIFICATION";

            // Save to ingestion queue
            var insertSql = @"
                INSERT INTO document_ingestion_queue 
                    (source, subcode, loadconno, document_type, original_filename, raw_file_path, status,
                     sub_invoice_no, sub_invoice_date, sub_invoice_rate, sub_invoice_tons,
                     sub_invoice_subtotal, sub_invoice_vat, sub_invoice_total)
                VALUES 
                    ('SUB_PORTAL', @SubCode, @LoadconNo, @DocType, @FileName, @RawPath, @Status,
                     @SubInvNo, @SubInvDate, @SubInvRate, @SubInvTons, @SubInvSubt, @SubInvVat, @SubInvTotal);
                SELECT LAST_INSERT_ID();";

            // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same connection, so
            // the returned id is that of this row. The source is always SUB_PORTAL, and a blank
            // documentType is stored as POD.
            var ingestionId = await connection.ExecuteScalarAsync<long>(insertSql, new
            {
                SubCode = subCode.Trim(),
                LoadconNo = loadconNo,
                DocType = string.IsNullOrWhiteSpace(documentType) ? "POD" : documentType,
                FileName = fileName,
                RawPath = rawPath,
                Status = initialStatus,
                SubInvNo = subInvoiceNo,
                SubInvDate = parsedInvDate,
                SubInvRate = subInvoiceRate,
                SubInvTons = subInvoiceTons,
                SubInvSubt = subInvoiceSubtotal,
                SubInvVat = subInvoiceVat,
                SubInvTotal = subInvoiceTotal
            });

            // The client receives aiEnabled and a matching message, so it can tell automated
            // extraction apart from manual verification.
            return Ok(new
            {
                success = true,
                ingestionId = ingestionId,
                aiEnabled = aiSubEnabled,
                message = aiSubEnabled 
                    ? "Document submitted successfully. AI extraction and verification in progress." 
                    : "Document submitted successfully and queued for manual verification."
            });
        }
    }
}
