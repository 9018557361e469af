/*
 * Serves and deletes scanned load documents keyed by the AUTONO of their scancsloads row. Both
 * actions first read that row, then pass its load number and display name to the load-document
 * storage service. Reading returns the stored bytes inline. Deleting checks the caller's
 * permission, removes the stored content, then the row, and writes an audit entry.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadsController : ControllerBase
    {
        /// <summary>
        /// All four routes reach this one action, so the file and pdf suffixes under either prefix
        /// return identical content.
        /// </summary>
        [HttpGet("documents/{autoNo:int}/file")]
        [HttpGet("documents/{autoNo:int}/pdf")]
        [HttpGet("scanned-documents/{autoNo:int}/file")]
        [HttpGet("scanned-documents/{autoNo:int}/pdf")]
        public async Task<IActionResult> GetLoadDocumentFile(int autoNo)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            var row = await connection.QueryFirstOrDefaultAsync(@"
                SELECT AUTONO, SCANTYPE, LOADCONNO, SCANDATE, FILEDISPLAYNAME, archived
                FROM scancsloads
                WHERE AUTONO = @AutoNo",
                new { AutoNo = autoNo });

            if (row == null)
                return NotFound(new { message = $"Document #{autoNo} was not found." });

            int loadConNo = Convert.ToInt32(row.LOADCONNO);
            // A null display name falls back to the number, e.g. 57 becomes "57.pdf"; a name with
            // no dot at all, such as "BOL123", gets ".pdf" appended, while "scan.jpg" is left
            // unchanged.
            string displayName = (string?)row.FILEDISPLAYNAME ?? $"{autoNo}.pdf";
            if (!displayName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !displayName.Contains("."))
            {
                displayName += ".pdf";
            }

            // A null archived value is passed to storage as "N".
            string archivedFlag = (string?)row.archived ?? "N";

            byte[]? fileBytes = await _loadDocStorage.DownloadLoadDocumentAsync(autoNo, loadConNo, displayName, archivedFlag);

            // Null and zero-length downloads are both treated as missing content.
            if (fileBytes == null || fileBytes.Length == 0)
                return NotFound(new { message = $"Document #{autoNo} content could not be located in /loads on the FTP server or local scan folder." });

            // Only jpg, jpeg and png names get an image type; every other extension is served as
            // PDF.
            var contentType = "application/pdf";
            if (displayName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || displayName.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                contentType = "image/jpeg";
            else if (displayName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                contentType = "image/png";

            // Inline disposition lets a browser display the file instead of downloading it.
            Response.Headers["Content-Disposition"] = $"inline; filename=\"{displayName}\"";
            return File(fileBytes, contentType);
        }

        [HttpDelete("documents/{autoNo:int}")]
        [HttpDelete("scanned-documents/{autoNo:int}")]
        public async Task<IActionResult> DeleteLoadDocument(int autoNo)
        {
            // The permission check runs before any query, so a caller without the right gets 403
            // even for a number with no row.
            var canDelete = await UserPermissionHelper.CanDeleteDocumentsAsync(Request, _dbConnectionFactory);
            if (!canDelete)
                return StatusCode(403, new { message = "You do not have permission to delete load documents. Please contact an administrator." });

            using var connection = _dbConnectionFactory.CreateConnection();

            var row = await connection.QueryFirstOrDefaultAsync(@"
                SELECT AUTONO, LOADCONNO, FILEDISPLAYNAME
                FROM scancsloads
                WHERE AUTONO = @AutoNo",
                new { AutoNo = autoNo });

            if (row == null)
                return NotFound(new { message = $"Document #{autoNo} not found." });

            int loadConNo = Convert.ToInt32(row!.LOADCONNO);
            string? displayName = (string?)row!.FILEDISPLAYNAME;

            // Stored content is removed before the row; if this call throws, the row is left in
            // place.
            await _loadDocStorage.DeleteLoadDocumentAsync(autoNo, loadConNo, displayName);

            await connection.ExecuteAsync("DELETE FROM scancsloads WHERE AUTONO = @AutoNo", new { AutoNo = autoNo });

            // The audit entry is written only after both deletions have completed.
            await _auditService.LogAsync(
                "scancsloads",
                autoNo.ToString(),
                "DELETE",
                HttpContext,
                details: $"Deleted document #{autoNo} from /loads and scancsloads for Load #{loadConNo}"
            );

            return Ok(new { message = $"Document #{autoNo} deleted successfully." });
        }
    }
}
