/*
 * Streams the invoice document staged for one maintenance invoice hold. The hold row supplies a
 * token and an optional display name. The token locates a file in the supplier scan staging
 * directory, and the file's extension picks the content type. A missing hold, a blank token or an
 * absent file gives a 404 with a message.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models.DTOs;
using Talnomex.Dashboard.Backend.Models.Entities;
using Talnomex.Dashboard.Backend.Models.Requests;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenanceInvoicingController : ControllerBase
{
    [HttpGet("holds/{id:int}/document")]
    public async Task<IActionResult> GetHoldDocument(int id)
    {
        using var conn = _dbConnectionFactory.CreateConnection();

        var hold = await conn.QueryFirstOrDefaultAsync<dynamic>(
            @"SELECT staged_doc_token, staged_doc_name FROM maintenance_invoice_holds WHERE id = @Id LIMIT 1",
            new { Id = id });

        // A hold that doesn't exist and a hold with no usable token both get the same 404.
        if (hold is null || string.IsNullOrWhiteSpace((string?)hold.staged_doc_token))
            return NotFound(new ApiResponse<string>("No staged invoice document attached to this hold."));

        string stagedToken = ((string)hold.staged_doc_token).Trim();

        var staging = GetSupplierScanStagingDirectory();
        // Any extension matches the token, and the first file listed wins. A missing directory
        // gives null, which leads to the 404 below.
        string? filePath = Directory.Exists(staging)
            ? Directory.GetFiles(staging, stagedToken + ".*").FirstOrDefault()
            : null;

        if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
            return NotFound(new ApiResponse<string>("Staged invoice file is no longer available on disk."));

        // Lowercasing lets ".PDF" map to application/pdf.
        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        string mime = ext switch
        {
            ".pdf"  => "application/pdf",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png"  => "image/png",
            ".webp" => "image/webp",
            _       => "application/octet-stream"
        };

        // When no stored name exists, the on-disk name such as "token.pdf" is sent.
        string downloadName = (string)hold.staged_doc_name ?? Path.GetFileName(filePath);
        Response.Headers["Content-Disposition"] = $"inline; filename=\"{downloadName}\"";
        return PhysicalFile(filePath, mime);
    }
}
