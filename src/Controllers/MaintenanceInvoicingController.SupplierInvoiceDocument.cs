/*
 * Serves the file attached to a supplier invoice, looked up in the scancssuppliers table by
 * document number (AUTONO) or by invoice number with an optional supplier filter. Metadata from
 * the chosen row sets the download name and content type. The bytes come from the row's FILENAME
 * column, or from a file under a scan folder named after the document number when that column is
 * empty. Missing input gives 400, a missing table, row or content gives 404, and any exception
 * gives 500 with its message.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Email;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        // ------------------------------------------------------------------
        // GET /api/MaintenanceInvoicing/supplier-invoice-document/{tranNo}
        // Streams the document attached to a supplier invoice
        // ------------------------------------------------------------------
        [HttpGet("supplier-invoice-document/{tranNo}")]
        public async Task<IActionResult> GetSupplierInvoiceDocument(string tranNo, [FromQuery] string? supplierCode = null, [FromQuery] int? autoNo = null)
        {
            // A blank tranNo is accepted only with a positive autoNo, so tranNo "" with autoNo 0
            // or null returns 400.
            if (string.IsNullOrWhiteSpace(tranNo))
            {
                if (!autoNo.HasValue || autoNo.Value <= 0)
                {
                    return BadRequest(new { error = "Transaction / Invoice number or Document ID is required." });
                }
            }

            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                
                // A missing table is reported as a 404 instead of letting the queries below fail.
                var tableExists = await TableExistsCachedAsync(conn, "scancssuppliers");
                if (!tableExists)
                {
                    return NotFound(new { error = $"No attached invoice document found for Invoice #{tranNo}." });
                }

                dynamic? metadata = null;
                // A positive autoNo takes precedence and is tried first.
                if (autoNo.HasValue && autoNo.Value > 0)
                {
                    metadata = await conn.QueryFirstOrDefaultAsync<dynamic>(
                        @"
                        SELECT AUTONO, SUPPCODE, TRANNO, FILENAME, FILEDISPLAYNAME, CONTENTTYPE
                        FROM scancssuppliers
                        WHERE AUTONO = @AutoNo
                        LIMIT 1;",
                        new { AutoNo = autoNo.Value });
                }

                // Runs only when autoNo found nothing. A null or blank supplierCode drops the
                // supplier filter, and if several rows match, the highest AUTONO wins.
                if (metadata == null && !string.IsNullOrWhiteSpace(tranNo))
                {
                    metadata = await conn.QueryFirstOrDefaultAsync<dynamic>(
                        @"
                        SELECT AUTONO, SUPPCODE, TRANNO, FILENAME, FILEDISPLAYNAME, CONTENTTYPE
                        FROM scancssuppliers
                        WHERE TRANNO = @TranNo
                          AND (@SuppCode IS NULL OR @SuppCode = '' OR SUPPCODE = @SuppCode)
                        ORDER BY AUTONO DESC
                        LIMIT 1;",
                        new { TranNo = tranNo.Trim(), SuppCode = supplierCode?.Trim() });
                }

                if (metadata == null)
                {
                    return NotFound(new { error = $"No attached invoice document found for Invoice #{tranNo}." });
                }

                // The document number names the on-disk fallback file and appears in the 404
                // message below.
                int docAutoNo = Convert.ToInt32(metadata.AUTONO);

                // Without a stored display name, invoice "INV7" becomes "INV7.pdf".
                string displayName = metadata.FILEDISPLAYNAME != null && !string.IsNullOrWhiteSpace(Convert.ToString(metadata.FILEDISPLAYNAME))
                    ? Convert.ToString(metadata.FILEDISPLAYNAME)
                    : tranNo.Trim() + ".pdf";
                string ext = Path.GetExtension(displayName);
                // A name with no extension, such as "scan", is treated as ".pdf" for the path and
                // content type.
                if (string.IsNullOrWhiteSpace(ext)) ext = ".pdf";

                string contentType = metadata.CONTENTTYPE != null && !string.IsNullOrWhiteSpace(Convert.ToString(metadata.CONTENTTYPE))
                    ? Convert.ToString(metadata.CONTENTTYPE)
                    : GetMimeTypeFromExtension(ext);

                // The FILENAME column holds the file's bytes. A non-binary value yields null and
                // falls through to disk.
                byte[]? bytes = metadata.FILENAME as byte[];
                
                if (bytes == null || bytes.Length == 0)
                {
                    // Fallback to physical file storage in case binary blob was offloaded or not yet migrated
                    var settingsRow = await conn.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT ftpserver, ftpport, ftpuser, ftppassword, basescanfolder FROM companyinfo LIMIT 1;");
                    string? configuredScanFolder = settingsRow?.basescanfolder != null
                        ? Convert.ToString(settingsRow.basescanfolder)
                        : null;
                    // A configured basescanfolder wins. Otherwise "uploads" under the
                    // application's base directory is used.
                    string uploadsRoot = !string.IsNullOrWhiteSpace(configuredScanFolder)
                        ? configuredScanFolder.Trim()
                        : Path.Combine(AppContext.BaseDirectory, "uploads");

                    // For document 42 with display name "Scan.JPG", this reads
                    // <root>/suppliers/42.jpg.
                    string filePath = Path.Combine(uploadsRoot, "suppliers", $"{docAutoNo}{ext.ToLowerInvariant()}");
                    if (System.IO.File.Exists(filePath))
                    {
                        bytes = await System.IO.File.ReadAllBytesAsync(filePath);
                    }
                }

                // Reached when neither the column nor the disk supplied content.
                if (bytes == null || bytes.Length == 0)
                {
                    return NotFound(new { error = $"Document record #{docAutoNo} exists, but binary file content could not be retrieved." });
                }

                // "inline" lets a browser show the file. GetFileName drops any folder part of the
                // stored display name.
                Response.Headers["Content-Disposition"] = $"inline; filename=\"{Path.GetFileName(displayName)}\"";
                return File(bytes, contentType);
            }
            catch (Exception ex)
            {
                // The exception's message is returned to the caller in "details".
                return StatusCode(500, new { error = "Failed to retrieve supplier invoice document.", details = ex.Message });
            }
        }
    }
}
