/*
 * Attaches a signed document to a driver warning and serves it back. Upload looks up the warning's
 * driver number and builds a display name from the warning number, driver number and extension. It
 * then writes the bytes to a scancsdrivers row with scan type 10 and the warning number as its
 * link, hands the same row number and bytes to the storage service, and writes an audit entry.
 * Download finds the newest type-10 row for the warning and passes its stored bytes to the storage
 * service. It returns whatever content comes back, with a content type chosen from the display
 * name.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class EmployeeWarningsController : ControllerBase
{
    /// <summary>
    /// The int route constraint means a non-numeric warning number never reaches this action.
    /// </summary>
    [HttpPost("{warningNo:int}/upload-document")]
    public async Task<IActionResult> UploadWarningDocument(int warningNo, [FromForm] IFormFile file)
    {
        // Null and zero-length uploads are rejected before any database work is done.
        if (file == null || file.Length == 0)
        {
            return BadRequest(new { message = "No file was uploaded or file is empty." });
        }

        using var connection = _dbConnectionFactory.CreateConnection();

        // Step 1: Fetch the Warning's DRIVERNO
        var warningRecord = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT WARNINGNO, DRIVERNO, SHORTDESC FROM driverswarnings WHERE WARNINGNO = @WarningNo",
            new { WarningNo = warningNo }
        );

        if (warningRecord == null)
        {
            return NotFound(new { message = $"Warning #{warningNo} was not found." });
        }

        // The driver number links the scan row to the employee and becomes part of the stored file
        // name.
        string driverNo = (string)warningRecord.DRIVERNO;

        // The extension comes from the client's file name, for example "scan.PDF" gives ".PDF". A
        // name with no extension is stored as ".pdf".
        string ext = Path.GetExtension(file.FileName);
        if (string.IsNullOrWhiteSpace(ext))
        {
            ext = ".pdf";
        }
        if (!ext.StartsWith("."))
        {
            ext = "." + ext;
        }

        // Step 2: Read file bytes
        byte[] fileBytes;
        // The whole upload is buffered in memory so the same byte array can go to both the
        // database row and the storage service.
        using (var ms = new MemoryStream())
        {
            await file.CopyToAsync(ms);
            fileBytes = ms.ToArray();
        }

        var companyInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT basescanfolder FROM companyinfo LIMIT 1"
        );
        string? baseScanFolder = (string?)companyInfo?.basescanfolder;

        // Step 3: Check if a document already exists for this Warning
        var existingScanDoc = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT AUTONO, FILEDISPLAYNAME FROM scancsdrivers WHERE SCANTYPE = 10 AND EMPCODE = @DriverNo AND LINKNO = @WarningNo LIMIT 1",
            new { DriverNo = driverNo, WarningNo = warningNo }
        );

        int autoNo;
        // The uploaded name itself is discarded. For example, warning 42, driver "D7" and ".pdf"
        // give "Warning_42_D7.pdf".
        string displayDocName = $"Warning_{warningNo}_{driverNo}{ext}";

        // There is at most one scan row per warning and driver pair. A re-upload overwrites the
        // content and scan date but keeps the existing AUTONO, so storage is keyed by the same
        // number.
        if (existingScanDoc != null)
        {
            // Update existing record
            autoNo = (int)existingScanDoc.AUTONO;
            string query = @"
                    UPDATE scancsdrivers 
                    SET FILEDISPLAYNAME = @FileName,
                        FILENAME = @FileBytes,
                        SCANDATE = NOW()
                    WHERE AUTONO = @AutoNo";

            await connection.ExecuteAsync(query, new
            {
                FileName = displayDocName,
                FileBytes = fileBytes,
                AutoNo = autoNo
            });
        }
        else
        {
            // Insert new record
            string query = @"
                    INSERT INTO scancsdrivers (
                        SCANTYPE, EMPCODE, LINKNO, SCANDATE, FILEDISPLAYNAME, FILENAME
                    ) VALUES (
                        10, @EmpCode, @LinkNo, NOW(), @FileName, @FileBytes
                    );
                    SELECT LAST_INSERT_ID();";

            // The insert and LAST_INSERT_ID run as one command on the same connection, so the
            // scalar returned is the new row's AUTONO.
            autoNo = await connection.ExecuteScalarAsync<int>(query, new
            {
                EmpCode = driverNo,
                LinkNo = warningNo,
                FileName = displayDocName,
                FileBytes = fileBytes
            });
        }

        // Step 4: Save driver document through the storage service
        await _driverDocStorage.UploadDriverDocumentAsync(autoNo, driverNo, displayDocName, fileBytes);

        // Audit logging
        await _auditService.LogAsync(
            "scancsdrivers",
            autoNo.ToString(),
            "UPLOAD",
            HttpContext,
            null,
            new { WarningNo = warningNo, DocId = autoNo, FileName = displayDocName },
            $"Uploaded signed document for Warning #{warningNo} to FTP & scancsdrivers (Doc #{autoNo}: {displayDocName})"
        );

        // The returned autoNo and fileName are the values the download action later reads back
        // from scancsdrivers.
        return Ok(new
        {
            autoNo = autoNo,
            warningNo = warningNo,
            fileName = displayDocName,
            message = "Signed warning document uploaded successfully to FTP server and database."
        });
    }

    [HttpGet("{warningNo:int}/document")]
    public async Task<IActionResult> GetWarningDocument(int warningNo)
    {
        // Only the warning number is matched here, not the driver. If several type-10 rows exist,
        // the highest AUTONO wins.
        using var connection = _dbConnectionFactory.CreateConnection();

        // Getting the associated scancsdrivers record to fetch AUTONO, DriverNo, and display name
        var scanDoc = await connection.QueryFirstOrDefaultAsync<dynamic>(
            @"
                SELECT AUTONO, EMPCODE, FILEDISPLAYNAME, FILENAME
                FROM scancsdrivers
                WHERE SCANTYPE = 10 AND LINKNO = @WarningNo
                ORDER BY AUTONO DESC LIMIT 1",
            new { WarningNo = warningNo }
        );

        if (scanDoc == null)
        {
            return NotFound(new { message = $"No signed document attached to Warning #{warningNo}." });
        }

        int autoNo = (int)scanDoc.AUTONO;
        string driverNo = (string)scanDoc.EMPCODE;
        // A missing display name falls back to "Warning_{n}.pdf", which also makes the served
        // content type PDF.
        string displayName = (string)scanDoc.FILEDISPLAYNAME ?? $"Warning_{warningNo}.pdf";
        // The as-cast yields null when the column is empty or not binary, and that null is what
        // the storage service receives.
        byte[]? dbBytes = scanDoc.FILENAME as byte[];

        // Retrieve document content through the storage service
        byte[]? fileBytes = await _driverDocStorage.DownloadDriverDocumentAsync(autoNo, driverNo, displayName, dbBytes);

        // An empty array from storage is treated the same as no document.
        if (fileBytes == null || fileBytes.Length == 0)
        {
            return NotFound(new { message = "Document content is empty or unreadable from FTP, disk, and database." });
        }

        // Determine content type
        string contentType = displayName.ToLower().EndsWith(".pdf") ? "application/pdf" :
                             displayName.ToLower().EndsWith(".png") ? "image/png" :
                             displayName.ToLower().EndsWith(".jpg") || displayName.ToLower().EndsWith(".jpeg") ? "image/jpeg" :
                             "application/octet-stream";

        // The content type comes from the display name's lowercased ending. For example,
        // "Warning_42_D7.JPEG" gives image/jpeg, and unknown endings fall back to
        // application/octet-stream. The display name is also sent as the download file name.
        return File(fileBytes, contentType, displayName);
    }
}
