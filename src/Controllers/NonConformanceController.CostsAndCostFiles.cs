/*
 * Serves HTTP endpoints for the cost records of a non-conformance item and for the files stored
 * against those costs, running Dapper SQL on a fresh connection from _dbConnectionFactory in each
 * request. Update and delete match a cost by both its own key and the parent id, so a cost is only
 * changed through the item it belongs to. File bytes are kept in the FILENAME column of
 * aicostfiles; upload inserts them and, for file types 1 and 2, sets the cost's ORDERSCANNED or
 * INVOICEDSCANNED flag to 'Y'. Listing returns file metadata with the size worked out in SQL, and
 * download sends the stored bytes back as a PDF. Every endpoint turns an exception into a 500
 * response carrying the exception message.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// Overwrites every listed column, so a field left null in the body is reset to an empty
        /// string, 0 or "N" rather than kept as it was. Matching on both AUTOINC and AINO means a
        /// costId under another item changes no row, and since the affected-row count is not
        /// checked that still returns 200.
        /// </summary>
        [HttpPut("{id:int}/costs/{costId:int}")]
        public async Task<IActionResult> UpdateCost(int id, int costId, [FromBody] AiCostDto dto)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                const string sql = @"
                    UPDATE aicosts SET
                        COSTTYPE = @CostType,
                        DESCRIPTION = @Description,
                        AMOUNTEXCL = @AmountExcl,
                        AMOUNTVAT = @AmountVat,
                        AMOUNTINCL = @AmountIncl,
                        QUOTENO = @QuoteNo,
                        ORDERNO = @OrderNo,
                        ORDERCONFIRM = @OrderConfirm,
                        INVOICENO = @InvoiceNo,
                        ORDERSCANNED = @OrderScanned,
                        INVOICEDSCANNED = @InvoicedScanned,
                        REGNO = @RegNo,
                        EMPNO = @EmpNo,
                        SUBCODE = @SubCode,
                        TRAILERREG = @TrailerReg
                    WHERE AUTOINC = @CostId AND AINO = @AiNo";

                // Null amounts become 0m and null flags become "N"; for example, a body with only
                // CostType and AmountExcl 100 stores AmountVat 0, AmountIncl 0 and OrderConfirm
                // "N". CostType is passed through unchanged, null included.
                await connection.ExecuteAsync(sql, new
                {
                    CostId = costId,
                    AiNo = id,
                    dto.CostType,
                    Description = dto.Description ?? string.Empty,
                    AmountExcl = dto.AmountExcl ?? 0m,
                    AmountVat = dto.AmountVat ?? 0m,
                    AmountIncl = dto.AmountIncl ?? 0m,
                    QuoteNo = dto.QuoteNo ?? string.Empty,
                    OrderNo = dto.OrderNo ?? string.Empty,
                    OrderConfirm = dto.OrderConfirm ?? "N",
                    InvoiceNo = dto.InvoiceNo ?? string.Empty,
                    OrderScanned = dto.OrderScanned ?? "N",
                    InvoicedScanned = dto.InvoicedScanned ?? "N",
                    RegNo = dto.RegNo ?? string.Empty,
                    EmpNo = dto.EmpNo ?? string.Empty,
                    SubCode = dto.SubCode ?? string.Empty,
                    TrailerReg = dto.TrailerReg ?? string.Empty
                });

                return Ok(new { message = "Cost record updated successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to update cost", details = ex.Message });
            }
        }

        [HttpDelete("{id:int}/costs/{costId:int}")]
        public async Task<IActionResult> DeleteCost(int id, int costId)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // File rows go first, so no aicostfiles rows are left pointing at a deleted cost.
                // The file delete only removes rows when the cost belongs to id. The two
                // statements do not share a transaction.
                await connection.ExecuteAsync("DELETE FROM aicostfiles WHERE AICOSTNO = @CostId AND EXISTS (SELECT 1 FROM aicosts WHERE AUTOINC = @CostId AND AINO = @AiNo)", new { CostId = costId, AiNo = id });
                // As with the file delete, no row count is read, so a cost that does not exist
                // under id still gets the 200 reply.
                await connection.ExecuteAsync("DELETE FROM aicosts WHERE AUTOINC = @CostId AND AINO = @AiNo", new { CostId = costId, AiNo = id });

                return Ok(new { message = "Cost record deleted." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to delete cost", details = ex.Message });
            }
        }

        /// <summary>
        /// Lists files by cost alone, with no check on the parent item, newest first by AUTONO. The
        /// stored bytes are not selected; OCTET_LENGTH gives their byte count as FileSize, keeping
        /// the listing small. An unknown costId returns 200 with an empty list.
        /// </summary>
        [HttpGet("costs/{costId:int}/files")]
        public async Task<IActionResult> GetCostFiles(int costId)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                const string sql = @"
                    SELECT 
                        AUTONO AS AutoNo,
                        AICOSTNO AS AiCostNo,
                        FILETYPE AS FileType,
                        FILEDISPLAYNAME AS FileDisplayName,
                        SCANDATE AS ScanDate,
                        OCTET_LENGTH(FILENAME) AS FileSize
                    FROM aicostfiles
                    WHERE AICOSTNO = @CostId
                    ORDER BY AUTONO DESC";
                var files = await connection.QueryAsync<AiCostFileDto>(sql, new { CostId = costId });
                return Ok(files);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve cost files", details = ex.Message });
            }
        }

        [HttpPost("costs/{costId:int}/files")]
        public async Task<IActionResult> UploadCostFile(int costId, [FromForm] IFormFile? file, [FromForm] int fileType = 0, [FromForm] string? displayName = null)
        {
            try
            {
                string originalFileName = "";
                byte[] fileBytes;

                // A multipart file with content is used first; a missing or zero-length file falls
                // back to reading the raw request body, in which case there is no original file
                // name.
                if (file != null && file.Length > 0)
                {
                    originalFileName = file.FileName;
                    using var ms = new System.IO.MemoryStream();
                    await file.CopyToAsync(ms);
                    fileBytes = ms.ToArray();
                }
                else
                {
                    using var ms = new System.IO.MemoryStream();
                    await Request.Body.CopyToAsync(ms);
                    fileBytes = ms.ToArray();
                }

                // Empty input from either path ends here with 400, before anything is written.
                if (fileBytes == null || fileBytes.Length == 0)
                {
                    return BadRequest(new { message = "No file data uploaded." });
                }

                // With no display name given, one is built from the file name; for example
                // "scan.pdf.pdf" loses its extension to give "scan.pdf", and the regex then strips
                // the remaining ".pdf" to give "scan". Either way the result is cut to 30
                // characters, and a raw-body upload with no name stores an empty display name.
                string finalDisplayName = displayName ?? string.Empty;
                if (string.IsNullOrWhiteSpace(finalDisplayName))
                {
                    string baseName = System.IO.Path.GetFileNameWithoutExtension(originalFileName);
                    // GetFileNameWithoutExtension returns an empty string for a name such as
                    // ".hidden", so the full name is used instead.
                    if (string.IsNullOrWhiteSpace(baseName))
                    {
                        baseName = originalFileName;
                    }
                    baseName = Regex.Replace(baseName, @"\.pdf$", "", RegexOptions.IgnoreCase);
                    finalDisplayName = baseName.Length > 30 ? baseName.Substring(0, 30) : baseName;
                }
                else if (finalDisplayName.Length > 30)
                {
                    finalDisplayName = finalDisplayName.Substring(0, 30);
                }

                using var connection = _dbConnectionFactory.CreateConnection();
                // LAST_INSERT_ID is tracked per MySQL connection, so it has to run on the same
                // connection as the INSERT to return the new AUTONO. ScanDate is today's UTC date
                // with the time part at midnight.
                const string sql = @"
                    INSERT INTO aicostfiles (AICOSTNO, FILETYPE, FILENAME, FILEDISPLAYNAME, SCANDATE)
                    VALUES (@CostNo, @FileType, @FileBytes, @DisplayName, @ScanDate);
                    SELECT LAST_INSERT_ID();";

                int newId = await connection.ExecuteScalarAsync<int>(sql, new
                {
                    CostNo = costId,
                    FileType = fileType,
                    FileBytes = fileBytes,
                    DisplayName = finalDisplayName,
                    ScanDate = DateTime.UtcNow.Date
                });

                // The flag update does not check that the cost exists, and file types other than 1
                // and 2 are stored without touching either flag.
                if (fileType == 1) // Order
                {
                    await connection.ExecuteAsync("UPDATE aicosts SET ORDERSCANNED = 'Y' WHERE AUTOINC = @CostNo", new { CostNo = costId });
                }
                else if (fileType == 2) // Invoice
                {
                    await connection.ExecuteAsync("UPDATE aicosts SET INVOICEDSCANNED = 'Y' WHERE AUTOINC = @CostNo", new { CostNo = costId });
                }

                // The reply uses the same field names as the GetCostFiles listing, with fileSize
                // taken from the uploaded byte count.
                return Ok(new
                {
                    autoNo = newId,
                    aiCostNo = costId,
                    fileType = fileType,
                    fileDisplayName = finalDisplayName,
                    scanDate = DateTime.UtcNow.Date,
                    fileSize = fileBytes.Length,
                    message = "Cost file uploaded successfully."
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to upload cost file", details = ex.Message });
            }
        }

        /// <summary>
        /// Reads the whole row, stored bytes included, by file id alone. The reply is always sent
        /// as application/pdf whatever FILETYPE holds, and ".pdf" is added to a name that lacks it,
        /// so "Invoice 42" downloads as "Invoice 42.pdf".
        /// </summary>
        [HttpGet("costs/files/{fileId:int}/download")]
        public async Task<IActionResult> DownloadCostFile(int fileId)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                const string sql = @"
                    SELECT AUTONO, AICOSTNO, FILETYPE, FILENAME, FILEDISPLAYNAME, SCANDATE
                    FROM aicostfiles
                    WHERE AUTONO = @FileId";
                
                dynamic fileMeta = await connection.QueryFirstOrDefaultAsync<dynamic>(sql, new { FileId = fileId });

                // A row whose FILENAME column is null has no bytes to send, so it gets the same
                // 404 as a missing row.
                if (fileMeta == null || fileMeta.FILENAME == null)
                {
                    return NotFound(new { message = "Cost file not found." });
                }

                byte[] fileBytes = (byte[])fileMeta.FILENAME;
                // A null display name falls back to an id-based name, so file 17 downloads as
                // "CostDocument_17.pdf".
                string fileName = (string)fileMeta.FILEDISPLAYNAME ?? $"CostDocument_{fileId}";
                
                if (!fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    fileName += ".pdf";
                }

                return File(fileBytes, "application/pdf", fileName);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to download cost file", details = ex.Message });
            }
        }
    }
}
