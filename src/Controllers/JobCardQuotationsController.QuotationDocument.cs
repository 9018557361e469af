/*
 * Looks up a quotation's stored document metadata by id, finds the file under the content root's
 * App_Data/JobCardQuotations folder, and returns it with an inline Content-Disposition.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class JobCardQuotationsController : ControllerBase
    {
        /// <summary>
        /// Serves the uploaded document for the given quotation.
        /// </summary>
        [HttpGet("{id:int}/document")]
        public async Task<IActionResult> GetDocument(int id)
        {
            using IDbConnection conn = _dbConnectionFactory.CreateConnection();

            // Null when no row matches the id; columns come back as dynamic, so each is cast to
            // string before use.
            var row = await conn.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT document_path, document_name, document_mime FROM jobcard_quotations WHERE id = @Id LIMIT 1",
                new { Id = id });

            // A missing row and a blank stored path give the same 404, before any disk access.
            if (row == null || string.IsNullOrWhiteSpace((string)row.document_path))
                return NotFound(new { message = "No document attached to this quotation." });

            var webRoot = _env.ContentRootPath;
            var fullPath = System.IO.Path.Combine(webRoot, "App_Data", "JobCardQuotations", (string)row.document_path);

            if (!System.IO.File.Exists(fullPath))
                return NotFound(new { message = "Quotation document file not found on disk." });

            // A null MIME type or name falls back to a generic binary type and the on-disk file
            // name.
            var mime = (string)row.document_mime ?? "application/octet-stream";
            var downloadName = (string)row.document_name ?? System.IO.Path.GetFileName(fullPath);

            // SetHttpFileName writes both filename and filename* forms, so non-ASCII names survive
            // in the header.
            var disposition = new ContentDispositionHeaderValue("inline");
            disposition.SetHttpFileName(downloadName);
            Response.Headers["Content-Disposition"] = disposition.ToString();

            return PhysicalFile(fullPath, mime);
        }
    }
}
