/*
 * Handles the manual upload flow for pre-trip inspection sheets, in two steps that must run in
 * order. UploadSheet keeps the file on disk and as bytes in a PENDING row of
 * pretrip_uploaded_documents, tries to identify the vehicle from the file name, and returns the
 * active template's questions prefilled with pass answers for the client to review. ConfirmUpload
 * takes the reviewed answers for that document id, writes the inspection header, its answers and
 * the document's link in one transaction, and then passes inspections with problems to the
 * maintenance service. GetDocuments lists recent uploads and GetDocumentFile serves a stored file
 * back. Every action picks its database from the optional companyDb query value, falling back to
 * the factory's default name.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// All actions sit under api/pretrip/upload, and the document id in the later routes is the one
    /// UploadSheet returns.
    /// </summary>
    [ApiController]
    [Route("api/pretrip/upload")]
    public class PreTripUploadController : ControllerBase
    {
        /// <summary>
        /// Supplies both the default database name and connections to a named database, so each
        /// action can work on the database that companyDb selects.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IGeminiDocumentExtractionService _geminiService;
        /// <summary>
        /// Called only by ConfirmUpload, after its transaction commits, and only when at least one
        /// answer is flagged as a problem.
        /// </summary>
        private readonly IPreTripMaintenanceService _maintenanceService;
        private readonly Microsoft.Extensions.Logging.ILogger<PreTripUploadController> _logger;

        public PreTripUploadController(
            DbConnectionFactory dbConnectionFactory,
            IGeminiDocumentExtractionService geminiService,
            IPreTripMaintenanceService maintenanceService,
            Microsoft.Extensions.Logging.ILogger<PreTripUploadController> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _geminiService = geminiService;
            _maintenanceService = maintenanceService;
            _logger = logger;
        }

        /// <summary>
        /// 1. Upload PDF/Image
        /// Parses upload details and returns pre-trip template checkboxes.
        /// </summary>
        [HttpPost]
        [RequestSizeLimit(35_000_000)]
        public async Task<IActionResult> UploadSheet([FromForm] IFormFile file, [FromQuery] string companyDb = null)
        {
            // Rejects both a missing form field and a zero-byte file before any connection is used
            // or anything is written to disk.
            if (file == null || file.Length == 0)
            {
                return BadRequest(new { message = "No pre-trip document file was uploaded." });
            }

            // A blank or whitespace companyDb means the factory's default database; any other
            // value is passed on unchanged as the database name.
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            // The connection is disposed when the method returns; Dapper opens and closes it
            // around each query as needed.
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
            
            // 1. Read file bytes
            byte[] fileBytes = null;
            // The whole upload is buffered in memory because the same bytes are written twice,
            // once to disk and once into the database row.
            using (var ms = new MemoryStream())
            {
                await file.CopyToAsync(ms);
                fileBytes = ms.ToArray();
            }

            // The lowercased extension is used only in the storage name, e.g. "Scan.PDF" gives
            // ".pdf"; a name without an extension gives an empty string.
            var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
            // Strips any directory part the client sent, e.g. "scans/KX123AB.pdf" becomes
            // "KX123AB.pdf", which is what is stored, matched against and returned.
            var fileName = Path.GetFileName(file.FileName);
            // The client-declared type is stored as is; GetDocumentFile later uses it to decide
            // between inline display and download.
            var contentType = file.ContentType;

            // 2. Save physical copy to local upload directory
            var uploadDir = Path.Combine(AppContext.BaseDirectory, "uploads", "pretrip");
            if (!Directory.Exists(uploadDir)) Directory.CreateDirectory(uploadDir);
            // The disk name is a UTC timestamp, an underscore, 32 hex digits from the GUID and the
            // extension, so the client's file name never reaches the path and two uploads in the
            // same second still get different names.
            var storageName = $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}{extension}";
            var physicalPath = Path.Combine(uploadDir, storageName);
            await System.IO.File.WriteAllBytesAsync(physicalPath, fileBytes);

            // OCR text stays empty in this method and is stored as such in the document row.
            string ocrRawText = string.Empty;
            string detectedRegNo = null;
            string detectedFleetNo = null;
            string detectedTrailer1 = null;
            string detectedTrailer2 = null;
            string detectedDriverName = null;
            string detectedDriverNo = null;
            int? detectedOdo = null;
            // The inspection date defaults to the server's local date, returned as yyyy-MM-dd.
            DateTime detectedDate = DateTime.Today;

            var warnings = new System.Collections.Generic.List<string>();

            // 3. Detect the vehicle from the file name
            try
            {
                // Parse common fields from the file name using Regex
                // Regex to capture typical registration plates: 
                var regMatch = System.Text.RegularExpressions.Regex.Match(fileName, @"\b([A-Z]{2}\s?\d{2,4}\s?[A-Z]{2,3}|\d{3,4}\s?[A-Z]{2,3})\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // The pattern accepts two letters, 2 to 4 digits and 2 to 3 letters (e.g. "KX 123
                // ABC"), or 3 to 4 digits then 2 to 3 letters, case-insensitively; because
                // underscore is a word character, "scan_KX123ABC.pdf" has no word boundary before
                // K and does not match.
                if (regMatch.Success)
                {
                    // Spaces are removed and letters uppercased, so "kx 123 abc" becomes
                    // "KX123ABC" before it is compared with the upper-cased, trimmed registration
                    // column below.
                    detectedRegNo = regMatch.Value.Replace(" ", "").ToUpperInvariant();
                }

                // If no match, check truckinfo for any partial match inside the filename
                if (string.IsNullOrWhiteSpace(detectedRegNo))
                {
                    // Looks for a truck whose fleet or registration number appears as a substring
                    // of the file name; the non-empty checks keep blank columns out, since INSTR
                    // with an empty search string matches any name. With no ORDER BY, the row
                    // picked when several trucks match is up to the database.
                    var allTrucks = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT FLEETNO, REGISTRATIONO as REGNO FROM truckinfo 
                        WHERE (FLEETNO IS NOT NULL AND FLEETNO != '' AND INSTR(@FileName, FLEETNO) > 0) 
                           OR (REGISTRATIONO IS NOT NULL AND REGISTRATIONO != '' AND INSTR(@FileName, REGISTRATIONO) > 0)
                        LIMIT 1;", new { FileName = fileName });
                    if (allTrucks != null)
                    {
                        // Casts the dynamic column values to string, and a NULL column becomes "".
                        detectedFleetNo = (string)(allTrucks.FLEETNO ?? "");
                        detectedRegNo = (string)(allTrucks.REGNO ?? "");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in the regex step or the substring lookup is only logged, and the
                // upload continues with whatever vehicle values were found before the failure.
                _logger.LogWarning(ex, "OCR Parsing error during pre-trip upload: {Message}", ex.Message);
            }

            // If we have registration, do fleet match from truckinfo
            if (!string.IsNullOrWhiteSpace(detectedRegNo) && string.IsNullOrWhiteSpace(detectedFleetNo))
            {
                // Runs only when the regex found a registration but no fleet number is known yet;
                // the column side is trimmed and upper-cased, so the regex value must equal the
                // stored registration exactly apart from case and outer spaces. This query is
                // outside the try, so a database error here fails the request.
                var truckData = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT FLEETNO, REGISTRATIONO as REGNO FROM truckinfo WHERE UPPER(TRIM(REGISTRATIONO)) = @Reg LIMIT 1;", new { Reg = detectedRegNo });
                if (truckData != null)
                {
                    // Only the fleet number is taken from this row; the registration keeps the
                    // value the regex produced.
                    detectedFleetNo = (string)(truckData.FLEETNO ?? "");
                }
            }

            // 4. Insert into uploaded documents log
            var userName = "USER";
            // The uploader name comes from the X-User-Name header, trimmed, and stays "USER" when
            // the header is missing or blank.
            if (Request.Headers.TryGetValue("X-User-Name", out var hUsers) && !string.IsNullOrWhiteSpace(hUsers))
            {
                userName = hUsers.ToString().Trim();
            }

            // Creates the PENDING document row with both the disk path and the raw bytes;
            // LAST_INSERT_ID in the same command returns the new id generated on this connection.
            var docId = await conn.QuerySingleAsync<int>(@"
                INSERT INTO pretrip_uploaded_documents 
                (fleetno, regno, file_name, file_path, file_bytes, file_type, file_size_bytes, ocr_raw_text, uploaded_by, uploaded_at, status)
                VALUES 
                (@FleetNo, @RegNo, @FileName, @FilePath, @FileBytes, @FileType, @FileSize, @OcrText, @UploadedBy, NOW(), 'PENDING');
                SELECT LAST_INSERT_ID();",
                new
                {
                    FleetNo = detectedFleetNo,
                    RegNo = detectedRegNo,
                    FileName = fileName,
                    FilePath = physicalPath,
                    FileBytes = fileBytes,
                    FileType = contentType,
                    FileSize = fileBytes.Length,
                    OcrText = ocrRawText,
                    UploadedBy = userName
                });

            // 5. Get active template questions
            var activeTemplate = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT id, template_name FROM pretrip_templates WHERE is_active = 'Y' ORDER BY id ASC LIMIT 1;");
            // With no active template the id falls back to 1; with several active templates the
            // lowest id wins.
            int templateId = activeTemplate != null ? Convert.ToInt32(activeTemplate.id) : 1;

            // Fetch template questions/checklist to map
            var templateQuestions = await conn.QueryAsync<dynamic>(@"
                SELECT id, category, question_text, pass_answer, problem_trigger_answer, is_critical_defect
                FROM pretrip_template_questions
                WHERE template_id = @TplId
                ORDER BY sequence_order ASC, id ASC;", new { TplId = templateId });

            var questionsList = templateQuestions.ToList();
            // Each question is prefilled as passed: its pass answer or "YES", category "General"
            // when missing, and no problem flag. The client edits these and sends them back to
            // ConfirmUpload.
            var filledAnswers = questionsList.Select(q => new UploadQuestionAnswerItem
            {
                QuestionId = Convert.ToInt32(q.id),
                Category = (string)q.category ?? "General",
                QuestionText = (string)(q.question_text ?? ""),
                Answer = (string)q.pass_answer ?? "YES",
                IsProblem = false,
                DriverComment = null
            }).ToList();

            // physicalPathUrl is the GetDocumentFile route for the new id, not the disk path; the
            // trailer, driver and odometer values are returned as they were initialised above.
            return Ok(new
            {
                success = true,
                documentId = docId,
                fileName = fileName,
                physicalPathUrl = $"/api/pretrip/upload/documents/{docId}/file",
                detected = new
                {
                    fleetNo = detectedFleetNo,
                    regNo = detectedRegNo
                },
                trailers = new
                {
                    trailer1 = detectedTrailer1,
                    trailer2 = detectedTrailer2
                },
                driver = new
                {
                    driverName = detectedDriverName,
                    driverNo = detectedDriverNo
                },
                odometerReading = detectedOdo,
                inspectionDate = detectedDate.ToString("yyyy-MM-dd"),
                templateId = templateId,
                questions = filledAnswers
            });
        }

        /// <summary>
        /// 2. Confirm & Save Parsed Sheet
        /// </summary>
        [HttpPost("{id}/confirm")]
        public async Task<IActionResult> ConfirmUpload(int id, [FromBody] ConfirmPreTripUploadRequest request, [FromQuery] string companyDb = null)
        {
            // A registration is required because the inspection is linked to a vehicle; this is
            // checked before any database work.
            if (request == null || string.IsNullOrWhiteSpace(request.RegNo))
            {
                return BadRequest(new { message = "Vehicle Registration is required to link the pre-trip sheet." });
            }

            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            // 1. Check if document exists
            var doc = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT id, file_name, file_path FROM pretrip_uploaded_documents WHERE id = @Id;", new { Id = id });
            // An unknown id returns 404 before any write takes place.
            if (doc == null)
            {
                return NotFound(new { message = $"Uploaded document #{id} not found." });
            }

            // 2. Resolve fleet / driver from mysql master if not supplied
            string regNo = request.RegNo.Trim().ToUpperInvariant();
            // A supplied fleet number is only trimmed, while the registration above is also
            // uppercased.
            string fleetNo = request.FleetNo?.Trim() ?? "";
            
            if (string.IsNullOrWhiteSpace(fleetNo))
            {
                var truck = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT FLEETNO FROM truckinfo WHERE UPPER(TRIM(REGISTRATIONO)) = @Reg LIMIT 1;", new { Reg = regNo });
                // With no truck row, or a NULL fleet number, the registration doubles as the fleet
                // number, e.g. both become "KX123ABC".
                fleetNo = truck?.FLEETNO ?? regNo;
            }

            // Driver lookup from drivers table using DRIVERNO
            string resolvedDriverId = request.DriverId;
            string resolvedDriverName = request.DriverName;
            string resolvedDriverLic = request.DriverLicenseNo;
            
            // The drivers table is consulted only when an id is given without a name; a name sent
            // by the client always wins.
            if (!string.IsNullOrWhiteSpace(resolvedDriverId) && string.IsNullOrWhiteSpace(resolvedDriverName))
            {
                // The name is FULLNAMES unless it is NULL or empty, otherwise first names and
                // surname joined by a space with NULLs treated as empty, e.g. "A" and NULL give "A
                // ".
                var driverRec = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT DRIVERNO, 
                           COALESCE(NULLIF(FULLNAMES, ''), CONCAT(COALESCE(DRIVERNAMES, ''), ' ', COALESCE(DRIVERSURENAME, ''))) as FullNames, 
                           DRIVERLICENSE
                    FROM drivers 
                    WHERE UPPER(TRIM(DRIVERNO)) = UPPER(TRIM(@DNo)) 
                    LIMIT 1;", new { DNo = resolvedDriverId });
                if (driverRec != null)
                {
                    // A found record replaces the name, and the licence prefers the database
                    // value, then the request's value, then "".
                    resolvedDriverName = driverRec.FullNames ?? "";
                    resolvedDriverLic = driverRec.DRIVERLICENSE ?? resolvedDriverLic ?? "";
                }
            }

            // 3. Resolve Template Question totals
            int templateId = request.TemplateId ?? 1;
            // A missing TemplateId becomes 1, while zero or a negative value looks up an active
            // template, falling back to 1 when none exists.
            if (templateId <= 0)
            {
                templateId = await conn.QueryFirstOrDefaultAsync<int?>("SELECT id FROM pretrip_templates WHERE is_active = 'Y' LIMIT 1;") ?? 1;
            }

            // Validate answers
            var answers = request.Answers ?? new System.Collections.Generic.List<UploadQuestionAnswerItem>();
            // The problem count is the number of answers flagged IsProblem, whatever their answer
            // text says.
            int problemCount = answers.Count(a => a.IsProblem);
            bool hasProblems = problemCount > 0;

            // 4. Create Inspection Header
            if (conn.State != ConnectionState.Open) conn.Open();
            // The connection is opened explicitly just before this because a transaction needs an
            // open connection that stays open across all the calls below.
            using var tx = conn.BeginTransaction();
            // FOR UPDATE locks the document row until commit or rollback, so two confirmations of
            // the same id run one after the other and the second one sees inspection_id already
            // set.
            var locked = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT inspection_id FROM pretrip_uploaded_documents WHERE id = @Id FOR UPDATE;", new { Id = id }, transaction: tx);
            if (locked == null || locked.inspection_id != null)
            {
                // Returning here disposes the uncommitted transaction, which rolls it back and
                // releases the lock; a null row means the document disappeared after the earlier
                // check.
                return Conflict(new { message = $"Uploaded document #{id} has already been confirmed." });
            }
            // The header is stored as a completed MANUAL_UPLOAD inspection, keeping only the date
            // part of the inspection date and has_problems as 1 or 0, and it points back to the
            // document id and its disk path.
            var inspId = await conn.QuerySingleAsync<int>(@"
                INSERT INTO pretrip_inspections 
                (template_id, source_channel, inspection_date, fleetno, regno, trailer_reg_1, trailer_reg_2,
                 driver_id, driver_name, driver_license_no, odometer_reading, has_problems, problem_count,
                 status, completed_at, uploaded_document_id, uploaded_document_path, notes, created_at)
                VALUES 
                (@TplId, 'MANUAL_UPLOAD', @Date, @FleetNo, @RegNo, @Trailer1, @Trailer2,
                 @DriverId, @DriverName, @DriverLic, @Odo, @HasProblems, @ProblemCount,
                 'COMPLETED', NOW(), @DocId, @DocPath, @Notes, NOW());
                SELECT LAST_INSERT_ID();",
                new
                {
                    TplId = templateId,
                    Date = request.InspectionDate.Date,
                    FleetNo = fleetNo,
                    RegNo = regNo,
                    Trailer1 = request.TrailerReg1,
                    Trailer2 = request.TrailerReg2,
                    DriverId = resolvedDriverId,
                    DriverName = resolvedDriverName,
                    DriverLic = resolvedDriverLic,
                    Odo = request.OdometerReading,
                    HasProblems = hasProblems ? 1 : 0,
                    ProblemCount = problemCount,
                    DocId = id,
                    DocPath = (string)(doc.file_path ?? ""),
                    Notes = request.GeneralNotes
                }, transaction: tx);

            // Insert Answers
            foreach (var ans in answers)
            {
                // One row is written per submitted answer, with a blank category stored as
                // "General" and a null answer as "YES".
                await conn.ExecuteAsync(@"
                    INSERT INTO pretrip_inspection_answers 
                    (inspection_id, question_id, category, question_text, answer, is_problem, driver_comment, answered_at)
                    VALUES 
                    (@InspectionId, @QuestionId, @Category, @QuestionText, @Answer, @IsProblem, @DriverComment, NOW());",
                    new
                    {
                        InspectionId = inspId,
                        QuestionId = ans.QuestionId,
                        Category = string.IsNullOrWhiteSpace(ans.Category) ? "General" : ans.Category,
                        QuestionText = ans.QuestionText,
                        Answer = ans.Answer ?? "YES",
                        IsProblem = ans.IsProblem ? 1 : 0,
                        DriverComment = ans.DriverComment
                    }, transaction: tx);
            }

            // 5. Update Uploaded Documents table as linked
            await conn.ExecuteAsync(@"
                UPDATE pretrip_uploaded_documents 
                SET inspection_id = @InspectionId, 
                    fleetno = @FleetNo, 
                    regno = @RegNo, 
                    status = 'APPROVED'
                WHERE id = @Id;",
                new { InspectionId = inspId, FleetNo = fleetNo, RegNo = regNo, Id = id }, transaction: tx);
            // Header, answers and document link become visible together; any exception before this
            // point disposes the transaction and none of them is kept.
            tx.Commit();

            // 6. Auto schedule maintenance if defects detected
            int? schedId = null;
            if (hasProblems)
            {
                // This runs after the commit and outside the transaction, so if it throws, the
                // inspection stays saved while the request fails.
                schedId = await _maintenanceService.ProcessPreTripDefectsAsync(db, inspId);
            }

            return Ok(new
            {
                success = true,
                inspectionId = inspId,
                documentId = id,
                hasProblems = hasProblems,
                problemCount = problemCount,
                maintenanceScheduleId = schedId,
                message = hasProblems 
                    ? $"Pre-Trip logged with {problemCount} defects. Maintenance planning schedule #{schedId} updated/created."
                    : "Pre-Trip sheet verified and logged successfully. Vehicle passed inspection."
            });
        }

        /// <summary>
        /// Lists at most the 100 newest uploads by id; the LEFT JOIN keeps unconfirmed documents,
        /// whose inspection and schedule ids come back null, and the file bytes are not selected.
        /// </summary>
        [HttpGet("documents")]
        public async Task<IActionResult> GetDocuments([FromQuery] string status = null, [FromQuery] string companyDb = null)
        {
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
            
            // Only the fixed WHERE text is added to the SQL; the status value itself always
            // travels as a parameter and must match exactly.
            var filter = !string.IsNullOrWhiteSpace(status) ? "WHERE d.status = @Status" : "";
            var sql = @"
                SELECT 
                    d.id as Id,
                    d.inspection_id as InspectionId,
                    d.fleetno as FleetNo,
                    d.regno as RegNo,
                    d.file_name as FileName,
                    d.file_path as FilePath,
                    d.file_type as FileType,
                    d.file_size_bytes as FileSizeBytes,
                    d.uploaded_by as UploadedBy,
                    d.uploaded_at as UploadedAt,
                    d.status as Status,
                    i.maintenance_schedule_id as MaintenanceScheduleId
                FROM pretrip_uploaded_documents d
                LEFT JOIN pretrip_inspections i ON d.inspection_id = i.id
                " + filter + @"
                ORDER BY d.id DESC
                LIMIT 100;";

            var docs = await conn.QueryAsync<PreTripUploadDocDto>(sql, new { Status = status });
            return Ok(docs);
        }

        [HttpGet("documents/{id}/file")]
        public async Task<IActionResult> GetDocumentFile(int id, [FromQuery] string companyDb = null)
        {
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            // The disk path and the stored bytes are both read so that either one can supply the
            // content.
            var doc = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT file_name, file_path, file_bytes, file_type FROM pretrip_uploaded_documents WHERE id = @Id;", new { Id = id });
            if (doc == null)
            {
                return NotFound("Uploaded document not found.");
            }

            // The as cast gives null when the column is NULL, which sends the code to the disk
            // path below.
            byte[] fileBytes = doc.file_bytes as byte[];
            string filePath = (string)doc.file_path ?? "";
            // A missing type or name falls back to a PDF type and a generic .pdf name.
            string contentType = (string)doc.file_type ?? "application/pdf";
            string fileName = (string)doc.file_name ?? "pretrip_document.pdf";

            // Parameters are dropped before the check, e.g. "image/png; x=y" is compared as
            // "image/png".
            var mediaType = contentType.Split(';')[0].Trim();
            // Only PDFs and non-SVG images are shown inline; any other type, e.g. "text/html", is
            // sent as an octet-stream download.
            bool showInline = mediaType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase)
                || (mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                    && !mediaType.StartsWith("image/svg", StringComparison.OrdinalIgnoreCase));
            if (!showInline)
            {
                contentType = "application/octet-stream";
            }

            // SetHttpFileName writes the name in the header's filename fields, including an
            // encoded form when the name is not plain ASCII.
            var disposition = new Microsoft.Net.Http.Headers.ContentDispositionHeaderValue(showInline ? "inline" : "attachment");
            disposition.SetHttpFileName(fileName);
            Response.Headers.Append("Content-Disposition", disposition.ToString());
            // nosniff tells browsers to keep to the declared content type instead of guessing it
            // from the bytes.
            Response.Headers.Append("X-Content-Type-Options", "nosniff");

            // Stored database bytes take precedence; the disk copy is used only when the blob is
            // empty or missing.
            if (fileBytes != null && fileBytes.Length > 0)
            {
                return File(fileBytes, contentType);
            }
            else if (!string.IsNullOrWhiteSpace(filePath) && System.IO.File.Exists(filePath))
            {
                var diskBytes = await System.IO.File.ReadAllBytesAsync(filePath);
                return File(diskBytes, contentType);
            }

            // Reached when neither the blob nor an existing file on disk can supply the content.
            return NotFound("Document content file is missing.");
        }
    }
}
