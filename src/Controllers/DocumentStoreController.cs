/*
 * Exposes document storage over HTTP under api/documents, with each action passing its request
 * data to the injected document store service and turning the service's result into a status code.
 * Downloads are looked up by file number and listing by entity type and key. Uploads come from a
 * multipart form file or from the raw request body. Deletion first asks a permission helper, using
 * the database connection factory, whether the caller may delete.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/documents")]
    public class DocumentStoreController : ControllerBase
    {
        private readonly IFtpDocumentStoreService _documentStoreService;
        /// <summary>
        /// Used only for the permission check in DeleteDocument.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public DocumentStoreController(IFtpDocumentStoreService documentStoreService, DbConnectionFactory dbConnectionFactory)
        {
            _documentStoreService = documentStoreService;
            _dbConnectionFactory = dbConnectionFactory;
        }

        [HttpGet("{fileNo}")]
        public async Task<IActionResult> DownloadDocument(string fileNo, [FromQuery] int entityType = 1)
        {
            var result = await _documentStoreService.DownloadDocumentAsync(fileNo, entityType);
            // Both conditions are needed: a successful result that carries no bytes still falls
            // through to 404 with the service's message.
            if (result.Success && result.FileBytes != null)
            {
                return File(result.FileBytes, result.ContentType!, result.FileName);
            }

            return NotFound(new { message = result.Message });
        }

        [HttpGet("list")]
        public async Task<IActionResult> GetEntityDocuments([FromQuery] int entityType, [FromQuery] string entityKey)
        {
            // Null, empty or whitespace-only keys such as "  " get a 400 before the service is
            // called.
            if (string.IsNullOrWhiteSpace(entityKey))
            {
                return BadRequest(new { message = "entityKey is required" });
            }

            var result = await _documentStoreService.GetEntityDocumentsAsync(entityType, entityKey);
            return Ok(result);
        }

        [HttpPost("upload")]
        public async Task<IActionResult> UploadDocument([FromForm] IFormFile? file, [FromForm] string entityKey = "", [FromForm] int entityType = 1, [FromForm] string displayName = "")
        {
            string fileName = "";
            byte[] fileBytes;

            // A missing or zero-length form file falls back to reading the raw request body, so
            // fileName stays "" and is passed on as empty.
            if (file != null && file.Length > 0)
            {
                fileName = file.FileName;
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                fileBytes = ms.ToArray();
            }
            else
            {
                using var ms = new MemoryStream();
                await Request.Body.CopyToAsync(ms);
                fileBytes = ms.ToArray();
            }

            // Checked after either branch, so an empty form file with an empty body yields 400.
            if (fileBytes.Length == 0)
            {
                return BadRequest(new { message = "No file bytes uploaded." });
            }

            var result = await _documentStoreService.UploadDocumentAsync(entityKey, entityType, fileName, fileBytes, displayName);
            if (result.Success)
            {
                return Ok(result);
            }

            // On failure the whole service result is returned with 400, not just a message.
            return BadRequest(result);
        }

        [HttpDelete("{autoNo}")]
        public async Task<IActionResult> DeleteDocument(int autoNo, [FromQuery] int entityType = 1)
        {
            // The check runs before the service call, so a refused caller gets 403 and no deletion
            // is attempted.
            var canDelete = await UserPermissionHelper.CanDeleteDocumentsAsync(Request, _dbConnectionFactory);
            if (!canDelete)
            {
                return StatusCode(403, new { message = "You do not have permission to delete documents. Please contact an administrator." });
            }

            var deleted = await _documentStoreService.DeleteDocumentAsync(entityType, autoNo);
            if (deleted)
            {
                return Ok(new { message = "Document deleted successfully" });
            }

            // A false result from the service is reported as a missing record.
            return NotFound(new { message = "Document record not found" });
        }
    }
}
