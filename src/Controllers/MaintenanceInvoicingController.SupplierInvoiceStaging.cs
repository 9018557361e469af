/*
 * Accepts an uploaded supplier invoice document, checks it, and writes it to a staging directory
 * under a random token, returning that token and a cleaned display name. Empty files, files over
 * 15 MB and files whose extension isn't in the allowed set are rejected before the content is
 * read. Old staged files are cleaned up before each new write.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenanceInvoicingController : ControllerBase
{
    [HttpPost("stage-supplier-invoice-file")]
    public async Task<IActionResult> StageSupplierInvoiceFile([FromForm] IFormFile? file)
    {
        if (file == null || file.Length == 0)
            return BadRequest(new { message = "Please select a document file to attach." });

        // 15 * 1024 * 1024 is 15,728,640 bytes.
        const long maxBytes = 15 * 1024 * 1024;
        if (file.Length > maxBytes)
            return BadRequest(new { message = "Document file exceeds the maximum allowed size of 15 MB." });

        var ext = Path.GetExtension(file.FileName ?? string.Empty);
        // A name with no extension, such as "scan", gives an empty ext and is rejected here.
        if (string.IsNullOrWhiteSpace(ext) || !AllowedSupplierDocExtensions.Contains(ext))
            return BadRequest(new { message = "Unsupported file format. Accepted formats: PDF, JPG, JPEG, PNG, WEBP." });

        byte[] content;
        using (var ms = new MemoryStream())
        {
            await file.CopyToAsync(ms);
            content = ms.ToArray();
        }

        var nameNoExt = Path.GetFileNameWithoutExtension(file.FileName ?? "supplier_invoice");
        // This keeps only letters, digits, underscore, hyphen and space, takes at most 80 of them,
        // then trims. For example, "Inv#42 (copy)" becomes "Inv42 copy".
        var safeNoExt = new string(nameNoExt.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == ' ').Take(80).ToArray()).Trim();
        if (string.IsNullOrWhiteSpace(safeNoExt))
            safeNoExt = "supplier_invoice";
        var safeFileName = safeNoExt + ext.ToLowerInvariant();

        var stagingDir = GetSupplierScanStagingDirectory();
        CleanupOldStagedSupplierScans(stagingDir);
        var stagedToken = $"{Guid.NewGuid():N}";
        // The "N" format gives 32 hex digits without hyphens, so the disk name comes from the
        // token and never from the client's file name.
        var tempPath = Path.Combine(stagingDir, stagedToken + ext.ToLowerInvariant());
        await System.IO.File.WriteAllBytesAsync(tempPath, content);
        return Ok(new
        {
            success = true,
            tempFileKey = stagedToken,
            fileName = safeFileName
        });
    }
}
