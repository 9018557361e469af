/*
 * Provides HTTP endpoints that store, serve and remove documents attached to an assessor, and that
 * add, edit and remove team members and annexures tied to a record id. An upload is read fully
 * into memory and written as a byte blob into the FILENAME column of aiassessorfiles. The download
 * and preview endpoints read that same column back by AUTONO. Each action opens its own connection
 * from _dbConnectionFactory and runs parameterised Dapper SQL. Any exception becomes a 500
 * response that carries the exception message, and inserts return the new AUTONO by running SELECT
 * LAST_INSERT_ID() in the same command.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// Takes a multipart form and inserts one aiassessorfiles row, then echoes the stored
        /// metadata and byte count to the caller.
        /// </summary>
        [HttpPost("assessors/{assessorId:int}/files")]
        public async Task<IActionResult> UploadAssessorFile(int assessorId, [FromForm] IFormFile file, [FromForm] string displayName, [FromForm] int? fileType = 2)
        {
            try
            {
                // A missing part and a zero-byte part are both rejected here, before any database
                // work.
                if (file == null || file.Length == 0)
                    return BadRequest(new { message = "No file uploaded." });

                // The whole file is buffered in memory, because the insert binds it as a single
                // byte array rather than streaming it.
                byte[] fileBytes;
                using (var ms = new MemoryStream())
                {
                    await file.CopyToAsync(ms);
                    fileBytes = ms.ToArray();
                }

                // The fallback name only feeds the display-name default below and is not stored
                // itself.
                var originalFileName = file.FileName ?? "document.pdf";
                
                // A blank or whitespace displayName falls back to the upload name minus its last
                // extension, so "report.v2.pdf" becomes "report.v2".
                var finalDisplayName = !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim() : Path.GetFileNameWithoutExtension(originalFileName);
                // Names are cut to their first 30 characters, so a 45-character name keeps
                // characters 0 to 29 and the rest is dropped.
                if (finalDisplayName.Length > 30) finalDisplayName = finalDisplayName.Substring(0, 30);

                // An explicit null in the form and an omitted field both end up as 2.
                var fType = fileType ?? 2;

                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // Both statements run in one command on one connection, so LAST_INSERT_ID
                    // returns the AUTONO this insert generated.
                    var insertSql = @"
                    INSERT INTO aiassessorfiles (
                        AIASSESSORNO, FILETYPE, FILENAME, FILEDISPLAYNAME, SCANDATE
                    ) VALUES (
                        @AssessorId, @FileType, @FileName, @FileDisplayName, CURRENT_DATE
                    );
                    SELECT LAST_INSERT_ID();";

                    // The file content is bound to the FILENAME column, which is the column the
                    // download and preview endpoints later read the bytes from.
                    var newFileId = await connection.ExecuteScalarAsync<int>(insertSql, new {
                        AssessorId = assessorId,
                        FileType = fType,
                        FileName = fileBytes,
                        FileDisplayName = finalDisplayName
                    });

                    // FILEDATE is computed here from the server's UTC clock, while SCANDATE in the
                    // row comes from the database's CURRENT_DATE.
                    return Ok(new { 
                        FILENO = newFileId,
                        FILEASSESSORNO = assessorId,
                        FILETYPE = fType,
                        FILEDISPLAYNAME = finalDisplayName,
                        FILEDATE = DateTime.UtcNow.Date,
                        FILESIZE = fileBytes.Length,
                        message = "Assessor document uploaded successfully."
                    });
                }
            }
            catch (Exception ex)
            {
                // The raw exception message is returned to the client in the details field.
                return StatusCode(500, new { error = "Failed to upload assessor file", details = ex.Message });
            }
        }

        /// <summary>
        /// Always serves the blob as an attachment of type application/pdf, whatever bytes it
        /// actually holds.
        /// </summary>
        [HttpGet("assessors/files/{fileId:int}/download")]
        public async Task<IActionResult> DownloadAssessorFile(int fileId)
        {
            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    var sql = @"
                    SELECT AUTONO, AIASSESSORNO, FILETYPE, FILENAME, FILEDISPLAYNAME, SCANDATE
                    FROM aiassessorfiles
                    WHERE AUTONO = @FileId";

                    // With no target type, Dapper returns a dynamic row, so the columns are read
                    // by name and cast below.
                    var file = await connection.QueryFirstOrDefaultAsync(sql, new { FileId = fileId });

                    // A row whose blob is NULL is treated the same as a missing row.
                    if (file == null || file.FILENAME == null)
                        return NotFound(new { message = "Assessor file not found." });

                    byte[] fileBytes = (byte[])file.FILENAME;
                    // A NULL display name becomes AssessorDoc_{fileId}, for example AssessorDoc_17
                    // for file 17.
                    string fileName = (string)file.FILEDISPLAYNAME ?? $"AssessorDoc_{fileId}";
                    // The check ignores case, so "Audit" becomes "Audit.pdf" while "scan.PDF" is
                    // left as it is.
                    if (!fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        fileName += ".pdf";

                    // Passing a download name makes the response a file attachment.
                    return File(fileBytes, "application/pdf", fileName);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to download assessor file", details = ex.Message });
            }
        }

        /// <summary>
        /// Returns the same blob as the download endpoint, but with a content type picked from the
        /// leading bytes and no file name.
        /// </summary>
        [HttpGet("assessors/files/{fileId:int}/preview")]
        public async Task<IActionResult> PreviewAssessorFile(int fileId)
        {
            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    var sql = @"
                    SELECT AUTONO, AIASSESSORNO, FILETYPE, FILENAME, FILEDISPLAYNAME, SCANDATE
                    FROM aiassessorfiles
                    WHERE AUTONO = @FileId";

                    var file = await connection.QueryFirstOrDefaultAsync(sql, new { FileId = fileId });

                    if (file == null || file.FILENAME == null)
                        return NotFound(new { message = "Assessor file not found." });

                    byte[] fileBytes = (byte[])file.FILENAME;

                    string contentType = "application/pdf";
                    // A blob that starts with the PNG signature is served as image/png, and one
                    // that starts with the JPEG start-of-image marker is served as image/jpeg.
                    // Anything else, including a blob shorter than the signature it is compared
                    // with, stays application/pdf.
                    if (fileBytes.Length >= 4 && fileBytes[0] == 0x89 && fileBytes[1] == 0x50 && fileBytes[2] == 0x4E && fileBytes[3] == 0x47)
                        contentType = "image/png";
                    else if (fileBytes.Length >= 3 && fileBytes[0] == 0xFF && fileBytes[1] == 0xD8 && fileBytes[2] == 0xFF)
                        contentType = "image/jpeg";

                    // With no file name, no attachment disposition is set, so a browser can render
                    // the content inline.
                    return File(fileBytes, contentType);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to preview assessor file", details = ex.Message });
            }
        }

        /// <summary>
        /// Removes the file row by AUTONO, and the blob goes with it because it lives in that row.
        /// </summary>
        [HttpDelete("assessors/files/{fileId:int}")]
        public async Task<IActionResult> DeleteAssessorFile(int fileId)
        {
            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    var sql = @"DELETE FROM aiassessorfiles WHERE AUTONO = @FileId";
                    // The affected-row count is not checked, so the response is the same whether
                    // or not a row matched.
                    await connection.ExecuteAsync(sql, new { FileId = fileId });
                    return Ok(new { message = "Assessor file deleted successfully." });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to delete assessor file", details = ex.Message });
            }
        }

        /// <summary>
        /// Links a new aiteam row to record id and returns its generated AUTONO.
        /// </summary>
        [HttpPost("{id:int}/team")]
        public async Task<IActionResult> AddTeamMember(int id, [FromBody] AiTeamDto dto)
        {
            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    var sql = @"
                    INSERT INTO aiteam (AINO, NAME, TITLE)
                    VALUES (@AiNo, @Name, @Title);
                    SELECT LAST_INSERT_ID();";

                    // A null Name or Title is stored as an empty string rather than NULL.
                    var newId = await connection.ExecuteScalarAsync<int>(sql, new
                    {
                        AiNo = id,
                        Name = dto.Name ?? string.Empty,
                        Title = dto.Title ?? string.Empty
                    });

                    return Ok(new { AUTONO = newId, message = "Team member added." });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to add team member", details = ex.Message });
            }
        }

        /// <summary>
        /// Changes only the name and title of one team row.
        /// </summary>
        [HttpPut("{id:int}/team/{teamId:int}")]
        public async Task<IActionResult> UpdateTeamMember(int id, int teamId, [FromBody] AiTeamDto dto)
        {
            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // Matching on both AUTONO and AINO means a teamId that belongs to a different
                    // record updates nothing.
                    var sql = @"
                    UPDATE aiteam SET
                        NAME = @Name,
                        TITLE = @Title
                    WHERE AUTONO = @TeamId AND AINO = @AiNo";

                    await connection.ExecuteAsync(sql, new
                    {
                        TeamId = teamId,
                        AiNo = id,
                        Name = dto.Name ?? string.Empty,
                        Title = dto.Title ?? string.Empty
                    });

                    return Ok(new { message = "Team member updated successfully." });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to update team member", details = ex.Message });
            }
        }

        /// <summary>
        /// Removes one team row, but only when it belongs to the given record.
        /// </summary>
        [HttpDelete("{id:int}/team/{teamId:int}")]
        public async Task<IActionResult> DeleteTeamMember(int id, int teamId)
        {
            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // As with the update, requiring AINO stops a teamId from another record being
                    // deleted through this route.
                    var sql = @"DELETE FROM aiteam WHERE AUTONO = @TeamId AND AINO = @AiNo";
                    await connection.ExecuteAsync(sql, new { TeamId = teamId, AiNo = id });
                    return Ok(new { message = "Team member deleted." });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to delete team member", details = ex.Message });
            }
        }

        /// <summary>
        /// Inserts one annexure for the record and returns its new AUTONO.
        /// </summary>
        [HttpPost("{id:int}/annexures")]
        public async Task<IActionResult> AddAnnexure(int id, [FromBody] AiAnnexureDto dto)
        {
            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    var sql = @"
                    INSERT INTO aiannexures (AINO, TITLESHORT, TITLENAME, SORTORDER, TYPESELECT)
                    VALUES (@AiNo, @TitleShort, @TitleName, @SortOrder, @TypeSelect);
                    SELECT LAST_INSERT_ID();";

                    // Omitted numeric fields default to SortOrder 1 and TypeSelect 0, and null
                    // titles are stored as empty strings.
                    var newId = await connection.ExecuteScalarAsync<int>(sql, new
                    {
                        AiNo = id,
                        TitleShort = dto.TitleShort ?? string.Empty,
                        TitleName = dto.TitleName ?? string.Empty,
                        SortOrder = dto.SortOrder ?? 1,
                        TypeSelect = dto.TypeSelect ?? 0
                    });

                    return Ok(new { AUTONO = newId, message = "Annexure added." });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to add annexure", details = ex.Message });
            }
        }
    }
}
