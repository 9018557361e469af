/*
 * Handles the fuel-slip documents attached to diesel orders: a diagnostic dump, a listing per
 * order, a file download, a manual dashboard upload and a delete. A slip's bytes may sit in two
 * wwwroot folders (one under the app base directory, one under the current directory) and in the
 * diesel_slips.file_data column. The download tries disk first, then that column, then a Telegram
 * re-download, and writes what it finds back to the places it was missing from. Upload and delete
 * both change diesel_slips first and then bring the matching dieseltrans row's slip path, count
 * and flags in line with it. Each action opens its own connection from _dbConnectionFactory and
 * disposes it before returning.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Talnomex.Dashboard.Backend.Models;
using Dapper;
using System.Data.Common;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class DieselController : ControllerBase
    {
        /// <summary>
        /// Returns the ten newest rows from diesel_slips, telegram_user_states and dieseltrans as
        /// untyped Dapper rows, so every selected column goes into the JSON as it is read.
        /// </summary>
        [HttpGet("diagnostics/all-slips")]
        public async Task<IActionResult> GetAllSlips()
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            // SELECT * also brings back any file_data bytes stored on these slip rows.
            var slips = await conn.QueryAsync("SELECT * FROM diesel_slips ORDER BY id DESC LIMIT 10;");
            var states = await conn.QueryAsync("SELECT * FROM telegram_user_states ORDER BY created_at DESC LIMIT 10;");
            var trans = await conn.QueryAsync("SELECT ODERNO, HORSEREGNO, ORDERLITER, telegram_slip_uploaded, telegram_slip_path, telegram_slip_count FROM dieseltrans ORDER BY ODERNO DESC LIMIT 10;");
            return Ok(new
            {
                slips,
                states,
                trans
            });
        }

        [HttpGet("{orderNo}/documents")]
        public async Task<IActionResult> GetDieselDocuments(int orderNo)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // Newest uploads come first, and id DESC breaks ties between slips that share the same
            // uploaded_at. file_data is left out so the list stays small.
            var mainOrderQuery = @"
                SELECT id, order_no, file_name, file_path, file_size, content_type,
                       telegram_file_id, telegram_chat_id, driver_name, uploaded_at,
                       extracted_litres, extracted_odo, extracted_docket, extracted_depot
                FROM diesel_slips 
                WHERE order_no = @OrderNo 
                ORDER BY uploaded_at DESC, id DESC;";
            var docs = await connection.QueryAsync<DieselSlip>(mainOrderQuery, new { OrderNo = orderNo });

            // Gives null when no dieseltrans row has this order number; the documents are still
            // returned. LITRES prefers invoiced litres and falls back to ordered litres once the
            // order is confirmed or has a slip. For example, INVOICELITERS 0, CRCONFIRM 'Y' and
            // ORDERLITER 200 give 200, and with neither flag set it is NULL. DEPOTNAME falls back
            // to the code when the depot join finds nothing.
            var dieselOrder = await connection.QueryFirstOrDefaultAsync<object>(@"
                SELECT dt.ODERNO, dt.HORSEREGNO, dt.FLEETNO, dt.ORDERDATE, dt.ORDERLITER, dt.ORDERAMOUNT,
                       dt.INVOICELITERS, dt.ODOREADING, dt.KWSORDER, dt.DEPOTCODE,
                       COALESCE(dt.telegram_slip_uploaded, 'N') AS telegram_slip_uploaded,
                       COALESCE(dt.CRCONFIRM, 'N') AS CRCONFIRM,
                       CASE 
                           WHEN COALESCE(dt.INVOICELITERS, 0) > 0 THEN dt.INVOICELITERS
                           WHEN COALESCE(dt.CRCONFIRM, 'N') = 'Y' OR COALESCE(dt.telegram_slip_uploaded, 'N') = 'Y' THEN dt.ORDERLITER
                           ELSE NULL
                       END AS LITRES,
                       dt.telegram_slip_path, dt.telegram_slip_count,
                       COALESCE(d.DEPOTNAME, dt.DEPOTCODE) AS DEPOTNAME
                FROM dieseltrans dt
                LEFT JOIN diesel_depots d ON dt.DEPOTCODE = d.DEPOTCODE
                WHERE dt.ODERNO = @OrderNo LIMIT 1;", new { OrderNo = orderNo });

            return Ok(new
            {
                orderNo = orderNo,
                dieselOrder = dieselOrder,
                documents = docs
            });
        }

        [Authorize]
        [HttpGet("{orderNo}/documents/{docId}/file")]
        [HttpHead("{orderNo}/documents/{docId}/file")]
        public async Task<IActionResult> GetDieselDocumentFile(int orderNo, int docId)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // Matching on both id and order_no means a slip id asked for under another order's
            // number is not found.
            var doc = await connection.QueryFirstOrDefaultAsync<DieselSlip>(
                "SELECT * FROM diesel_slips WHERE id = @DocId AND order_no = @OrderNo LIMIT 1;", 
                new { DocId = docId, OrderNo = orderNo });

            if (doc == null)
            {
                return NotFound(new { message = "Document not found" });
            }

            // Rows without file_path use a path built from the ids, e.g. order 42 and doc 7 give
            // uploads/diesel_slips/slip_42_7.jpg. Leading slashes are trimmed because Path.Combine
            // returns a rooted second argument as it is and would drop the wwwroot base.
            var relativePath = (doc.file_path ?? $"uploads/diesel_slips/slip_{orderNo}_{docId}.jpg").TrimStart('/', '\\');
            // The trailing separator makes the StartsWith check below need a whole directory name,
            // so a sibling folder such as wwwroot2 does not pass as a prefix match.
            var baseDir1 = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "wwwroot")) + Path.DirectorySeparatorChar;
            var baseDir2 = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot")) + Path.DirectorySeparatorChar;
            var fullPath1 = Path.GetFullPath(Path.Combine(baseDir1, relativePath));
            var fullPath2 = Path.GetFullPath(Path.Combine(baseDir2, relativePath));

            // Both resolved paths must stay inside their own wwwroot after any ".." segments are
            // resolved; if either one leaves it, the request ends with 400 before anything is
            // read.
            if (!fullPath1.StartsWith(baseDir1, StringComparison.OrdinalIgnoreCase) || !fullPath2.StartsWith(baseDir2, StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest(new { message = "Invalid document file path." });
            }

            byte[] bytes = null;
            // The app base directory copy is tried before the current directory copy; the blob and
            // Telegram fallbacks run only when neither file exists.
            if (System.IO.File.Exists(fullPath1))
            {
                bytes = await System.IO.File.ReadAllBytesAsync(fullPath1);
            }
            else if (System.IO.File.Exists(fullPath2))
            {
                bytes = await System.IO.File.ReadAllBytesAsync(fullPath2);
            }
            else
            {
                // 1. Try byte recovery from DB BLOB column file_data
                if (doc.file_data != null && doc.file_data.Length > 0)
                {
                    // The stored blob is served even if writing it back to disk fails, because
                    // every write error is ignored.
                    bytes = doc.file_data;
                    // Physically recreate on disk for faster subsequent loads
                    foreach (var p in new[] { fullPath1, fullPath2 }.Distinct())
                    {
                        try
                        {
                            var dir = Path.GetDirectoryName(p);
                            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                            await System.IO.File.WriteAllBytesAsync(p, bytes);
                        }
                        catch { }
                    }
                }
                // 2. Cloud Reconstruction: Re-download directly from Telegram servers using its cloud file_id!
                else if (_telegramBotService != null && !string.IsNullOrWhiteSpace(doc.telegram_file_id) && !string.Equals(doc.telegram_file_id, "MANUAL_DASHBOARD", StringComparison.OrdinalIgnoreCase))
                {
                    // Slips created by the dashboard upload carry the MANUAL_DASHBOARD marker and
                    // no real Telegram file id, which is why they are kept out of this branch.
                    bytes = await _telegramBotService.DownloadFileByIdAsync(doc.telegram_file_id, _dbConnectionFactory.DatabaseName);
                    // A null or empty download leaves bytes unusable, nothing is cached, and the
                    // request ends in the 404 below.
                    if (bytes != null && bytes.Length > 0)
                    {
                        // Write recovered file to disk
                        foreach (var p in new[] { fullPath1, fullPath2 }.Distinct())
                        {
                            try
                            {
                                var dir = Path.GetDirectoryName(p);
                                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                                await System.IO.File.WriteAllBytesAsync(p, bytes);
                            }
                            catch { }
                        }

                        // Save to database blob cache for ultra-fast future requests
                        try
                        {
                            // The column is added if missing before it is written. Failures in
                            // either statement are ignored, so the bytes are still served.
                            await connection.ExecuteAsync(@"ALTER TABLE diesel_slips ADD COLUMN IF NOT EXISTS file_data LONGBLOB NULL;");
                            await connection.ExecuteAsync(@"UPDATE diesel_slips SET file_data = @FileData WHERE id = @DocId;", new { FileData = bytes, DocId = docId });
                        }
                        catch { }
                    }
                }
            }

            // Reached empty only when disk, blob and Telegram all gave nothing.
            if (bytes == null || bytes.Length == 0)
            {
                return NotFound(new { message = "Document file not found on disk" });
            }

            // A missing stored content type becomes application/octet-stream; Path.GetFileName
            // strips any directory parts from the stored name used as the download name.
            var contentType = !string.IsNullOrWhiteSpace(doc.content_type) ? doc.content_type : "application/octet-stream";
            // Range processing lets clients fetch parts of the file, and the HEAD route shares
            // this method.
            return File(bytes, contentType, Path.GetFileName(doc.file_name ?? "document"), enableRangeProcessing: true);
        }

        /// <summary>
        /// POST: api/Diesel/{orderNo}/upload-document
        /// Manual upload of fuel slip/document from the dashboard.
        /// Saves the file, AI extraction, and persistent file_data blob.
        /// </summary>
        [HttpPost("{orderNo}/upload-document")]
        [Consumes("multipart/form-data")]
        public async Task<IActionResult> UploadDieselDocument(int orderNo, [FromForm] IFormFile file, [FromForm] string? driverName = null)
        {
            // Rejects both a missing form part and a zero-byte file.
            if (file == null || file.Length == 0)
            {
                return BadRequest(new { message = "No file provided" });
            }

            var originalName = Path.GetFileName(file.FileName);
            // The extension is lowercased so ".JPG" becomes ".jpg" and the content-type mapping
            // below matches; a name with no extension is treated as ".jpg".
            var ext = Path.GetExtension(originalName).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(ext))
            {
                ext = ".jpg";
            }

            // Generate unique filename
            var uniqueName = $"slip_{orderNo}_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 6)}{ext}";
            
            // Read file content
            byte[] fileBytes;
            // The whole upload is held in memory because the same bytes go to both disk paths, the
            // AI extraction and the file_data column.
            using (var ms = new System.IO.MemoryStream())
            {
                await file.CopyToAsync(ms);
                fileBytes = ms.ToArray();
            }

            // Save file to disk (to wwwroot and base directory)
            var fullPaths = new[] {
                Path.Combine(AppContext.BaseDirectory, "wwwroot", "uploads", "diesel_slips", uniqueName),
                Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads", "diesel_slips", uniqueName)
            };

            // Disk writes are best effort; a failed write does not stop the insert, which still
            // stores the bytes in file_data.
            foreach (var path in fullPaths.Distinct())
            {
                try
                {
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    await System.IO.File.WriteAllBytesAsync(path, fileBytes);
                }
                catch { }
            }

            // Stored with a leading slash; the download endpoint trims it before joining it to
            // wwwroot.
            var relativeWebPath = $"/uploads/diesel_slips/{uniqueName}";

            // Dynamic AI Extraction using Gemini (PDFs/Images/Text slips)
            decimal? extLitres = null;
            int? extOdo = null;
            string? extDocket = null;
            string? extDepot = null;

            // All four extracted values stay null when the service is absent, returns null,
            // reports failure or throws.
            if (_geminiService != null)
            {
                try
                {
                    var aiExt = await _geminiService.ExtractDieselSlipDataAsync(fileBytes, originalName);
                    if (aiExt != null)
                    {
                        // Billing is logged whenever the AI model was used, even for scans that
                        // did not succeed; extracted values are taken only on success.
                        if (aiExt.UsedGeminiAi)
                        {
                            // Log billing scan
                            await _geminiService.LogScanBillingAsync(
                                _dbConnectionFactory.DatabaseName,
                                "DieselSlip",
                                originalName,
                                orderNo,
                                aiExt.TokenCount,
                                "DIESEL_SLIP_DASHBOARD",
                                aiExt.Success,
                                pageCount: aiExt.PageCount,
                                promptTokens: aiExt.PromptTokens,
                                outputAndThinkingTokens: aiExt.OutputAndThinkingTokens,
                                modelName: aiExt.ModelUsed,
                                usedGeminiAi: aiExt.UsedGeminiAi
                            );
                        }

                        if (aiExt.Success)
                        {
                            extLitres = aiExt.Litres;
                            extOdo = aiExt.Odometer;
                            extDocket = aiExt.DocketNo;
                            extDepot = aiExt.DepotName;
                        }
                    }
                }
                catch
                {
                    // Ignore parse errors, just proceed without AI extraction
                }
            }

            // Disposed in the finally block, so the connection is released on every return and
            // exception path.
            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // The browser-supplied type wins; otherwise .png, .pdf and .webp map to their
                // types and any other extension becomes image/jpeg.
                var contentType = !string.IsNullOrWhiteSpace(file.ContentType) 
                    ? file.ContentType 
                    : (ext == ".png" ? "image/png" : ext == ".pdf" ? "application/pdf" : ext == ".webp" ? "image/webp" : "image/jpeg");

                // Ensure we have blob column
                try
                {
                    // Makes sure the file_data column named by the INSERT below exists; an error
                    // here is ignored.
                    await connection.ExecuteAsync(@"ALTER TABLE diesel_slips ADD COLUMN IF NOT EXISTS file_data LONGBLOB NULL;");
                }
                catch { }

                // 1. Insert into diesel_slips table
                var insertSql = @"
                INSERT INTO diesel_slips (
                    order_no, file_name, file_path, file_size, content_type,
                    telegram_file_id, telegram_chat_id, driver_name, uploaded_at,
                    extracted_litres, extracted_odo, extracted_docket, extracted_depot, file_data
                ) VALUES (
                    @OrderNo, @FileName, @FilePath, @FileSize, @ContentType,
                    'MANUAL_DASHBOARD', 0, @DriverName, NOW(),
                    @ExtractedLitres, @ExtractedOdo, @ExtractedDocket, @ExtractedDepot, @FileData
                );
                SELECT LAST_INSERT_ID();";

                // The batch runs the INSERT and then LAST_INSERT_ID(), and ExecuteScalarAsync
                // returns that id. telegram_file_id 'MANUAL_DASHBOARD' and chat id 0 mark the row
                // as a dashboard upload.
                var slipId = await connection.ExecuteScalarAsync<int>(insertSql, new
                {
                    OrderNo = orderNo,
                    FileName = originalName,
                    FilePath = relativeWebPath,
                    FileSize = file.Length,
                    ContentType = contentType,
                    DriverName = string.IsNullOrWhiteSpace(driverName) ? "Dashboard Manual Upload" : driverName,
                    ExtractedLitres = extLitres,
                    ExtractedOdo = extOdo,
                    ExtractedDocket = extDocket,
                    ExtractedDepot = extDepot,
                    FileData = fileBytes
                });

                // 2. Update dieseltrans table status: treat manual dashboard upload as official confirmation
                var updateSql = @"
                UPDATE dieseltrans 
                SET telegram_slip_path = @SlipPath,
                    telegram_slip_uploaded = 'Y',
                    CRCONFIRM = 'Y',
                    telegram_fuel_confirmed = 'Y',
                    INVOICELITERS = CASE WHEN @ExtractedLitres > 0 THEN @ExtractedLitres ELSE (CASE WHEN INVOICELITERS > 0 THEN INVOICELITERS ELSE ORDERLITER END) END,
                    INVOICEAMOUNT = CASE WHEN @ExtractedLitres > 0 THEN ROUND(@ExtractedLitres * DEPOTPRICE, 2) ELSE (CASE WHEN INVOICEAMOUNT > 0 THEN INVOICEAMOUNT ELSE ORDERAMOUNT END) END,
                    telegram_slip_count = COALESCE(telegram_slip_count, 0) + 1,
                    ODOREADING = CASE WHEN @Odo > 0 THEN @Odo ELSE ODOREADING END,
                    KWSORDER = CASE WHEN @Docket IS NOT NULL AND @Docket != '' THEN @Docket ELSE KWSORDER END
                WHERE ODERNO = @OrderNo;";

                // A null extraction is sent as 0 so the CASE branches keep the existing values.
                // With 100 extracted litres and DEPOTPRICE 20.5, INVOICELITERS becomes 100 and
                // INVOICEAMOUNT 2050.00; with none, positive invoice figures stay and otherwise
                // the ordered ones are copied. The slip count goes up by one, a zero odometer
                // keeps ODOREADING, and an empty docket keeps KWSORDER. If no dieseltrans row
                // matches, nothing is updated but the slip row remains.
                await connection.ExecuteAsync(updateSql, new
                {
                    SlipPath = relativeWebPath,
                    OrderNo = orderNo,
                    ExtractedLitres = extLitres ?? 0m,
                    Odo = extOdo ?? 0,
                    Docket = extDocket
                });

                return Ok(new
                {
                    success = true,
                    id = slipId,
                    filePath = relativeWebPath,
                    fileName = originalName,
                    extractedLitres = extLitres,
                    extractedOdo = extOdo,
                    extractedDocket = extDocket,
                    extractedDepot = extDepot
                });
            }
            finally
            {
                connection?.Dispose();
            }
        }

        /// <summary>
        /// DELETE: api/Diesel/{orderNo}/documents/{docId}
        /// </summary>
        [HttpDelete("{orderNo}/documents/{docId}")]
        public async Task<IActionResult> DeleteDieselDocument(int orderNo, int docId)
        {
            // Disposed in the finally block on every path, including the early 404.
            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // The order number must match too, so a slip cannot be deleted through another
                // order's route.
                var doc = await connection.QueryFirstOrDefaultAsync<DieselSlip>(
                    "SELECT * FROM diesel_slips WHERE id = @DocId AND order_no = @OrderNo LIMIT 1;", 
                    new { DocId = docId, OrderNo = orderNo });

                if (doc == null)
                {
                    return NotFound(new { message = "Document not found" });
                }

                // Only the database row is removed; the method does not touch the files in
                // wwwroot.
                await connection.ExecuteAsync("DELETE FROM diesel_slips WHERE id = @DocId;", new { DocId = docId });

                // The count and latest slip are read after the delete so they describe what is
                // left.
                var remaining = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM diesel_slips WHERE order_no = @OrderNo;", new { OrderNo = orderNo });
                var latestSlip = await connection.QueryFirstOrDefaultAsync<DieselSlip>(
                    "SELECT * FROM diesel_slips WHERE order_no = @OrderNo ORDER BY uploaded_at DESC LIMIT 1;", 
                    new { OrderNo = orderNo });

                // Recomputes instead of decrementing. For example, 3 slips minus one gives count 2
                // and flag 'Y'. Deleting the last slip gives 0, 'N', and a null slip path because
                // latestSlip is null.
                await connection.ExecuteAsync(@"
                UPDATE dieseltrans 
                SET telegram_slip_count = @Remaining,
                    telegram_slip_uploaded = CASE WHEN @Remaining > 0 THEN 'Y' ELSE 'N' END,
                    telegram_slip_path = @LatestPath
                WHERE ODERNO = @OrderNo;", 
                new { Remaining = remaining, LatestPath = latestSlip?.file_path, OrderNo = orderNo });

                return Ok(new { success = true, remainingDocuments = remaining });
            }
            finally
            {
                connection?.Dispose();
            }
        }

        /// <summary>
        /// A single static client shared by every request to this controller rather than one per
        /// call.
        /// </summary>
        private static readonly HttpClient _fallbackHttp = new HttpClient();

        /// <summary>
        /// Plain settable property bag with no logic; any string field may be left null.
        /// </summary>
        public class DieselOrderTfnPushResult
        {
            public bool Success { get; set; }
            public string OrderNumber { get; set; }
            public string VirtualCardNumber { get; set; }
            public string ErrorMessage { get; set; }
        }
    }
}
