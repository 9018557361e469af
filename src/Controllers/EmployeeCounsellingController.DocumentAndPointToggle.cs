/*
 * Downloads or removes the file attached to a counselling session, and flips a session checklist
 * point between done and not done. The download and delete endpoints both find the newest
 * scancsdrivers row with scan type 9, 12 or 13 linked to the session number. They pass that row's
 * AUTONO, EMPCODE and display name to the driver document storage service. Delete then removes the
 * row and writes an audit entry, in that order. The toggle endpoint reads a point's ISCOMPLETED
 * flag, writes the opposite value and records or clears who completed it and when.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Data;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class EmployeeCounsellingController : ControllerBase
{
    // GET api/EmployeeCounselling/{counselNo}/document
    [HttpGet("{counselNo:int}/document")]
    public async Task<IActionResult> GetCounsellingDocument(int counselNo)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        
        // Locate the attached file record in MySQL metadata
        var record = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT AUTONO, EMPCODE, SCANTYPE, LINKNO, SCANDATE, FILEDISPLAYNAME, FILENAME
                FROM scancsdrivers
                WHERE SCANTYPE IN (9, 12, 13) AND LINKNO = @CounselNo
                ORDER BY AUTONO DESC LIMIT 1", new { CounselNo = counselNo });

        // With several attachments on one session, ORDER BY AUTONO DESC LIMIT 1 returns only the
        // newest; for example, with rows 40 and 52 linked, row 52 is served.
        if (record == null)
        {
            return NotFound(new { message = $"No document attached to Session #{counselNo}." });
        }

        int autoNo = (int)record.AUTONO;
        string empCode = (string)record.EMPCODE;
        // Casting a null column gives a null string, so the fallback applies; AUTONO 52 with no
        // display name becomes Doc_52.pdf.
        string displayName = (string)record.FILEDISPLAYNAME ?? $"Doc_{autoNo}.pdf";
        string ext = Path.GetExtension(displayName).ToLowerInvariant();
        // Only the content type uses this extension; a name without one is served as PDF, but the
        // download name stays as stored.
        if (string.IsNullOrWhiteSpace(ext)) ext = ".pdf";

        // Extract legacy database BLOB/blob string payload under FILENAME
        byte[]? legacyDbBytes = null;
        var dbTxtVal = record.FILENAME;
        // FILENAME can come back as raw bytes or as text depending on the column; text is UTF-8
        // encoded, and a null or blank value leaves legacyDbBytes null for the storage call.
        if (dbTxtVal is byte[] bArr) legacyDbBytes = bArr;
        else if (dbTxtVal is string sVal && !string.IsNullOrWhiteSpace(sVal)) legacyDbBytes = System.Text.Encoding.UTF8.GetBytes(sVal);

        // Retrieve the document content through the storage service
        byte[]? fileBytes = await _driverDocStorage.DownloadDriverDocumentAsync(
            autoNo, empCode, displayName, legacyDbBytes);

        // An empty array is treated the same as no content.
        if (fileBytes == null || fileBytes.Length == 0)
        {
            return NotFound(new { message = $"Document content for Session #{counselNo} could not be retrieved from FTP, disk, or database." });
        }

        // Any extension not listed, such as ".docx", is sent as application/octet-stream.
        string contentType = ext switch
        {
            ".pdf" => "application/pdf",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".tif" or ".tiff" => "image/tiff",
            _ => "application/octet-stream"
        };
        // Passing the display name sets it as the attachment file name in the response.
        return File(fileBytes, contentType, displayName);
    }

    // DELETE api/EmployeeCounselling/{counselNo}/document
    [HttpDelete("{counselNo:int}/document")]
    public async Task<IActionResult> DeleteCounsellingDocument(int counselNo)
    {
        // The permission check runs before any database or storage work, so a refused caller
        // changes nothing.
        bool hasPerm = await UserPermissionHelper.CanDeleteDocumentsAsync(Request, _dbConnectionFactory);
        if (!hasPerm)
        {
            return StatusCode(403, new { message = "You do not have permission to delete counselling documents. Please contact an administrator." });
        }

        using var connection = _dbConnectionFactory.CreateConnection();
        
        // This is the same newest-row lookup as the download, so each call removes one attachment
        // and leaves any older ones in place.
        var record = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT AUTONO, EMPCODE, SCANTYPE, LINKNO, FILEDISPLAYNAME
                FROM scancsdrivers
                WHERE SCANTYPE IN (9, 12, 13) AND LINKNO = @CounselNo
                ORDER BY AUTONO DESC LIMIT 1", new { CounselNo = counselNo });

        if (record == null)
        {
            return NotFound(new { message = $"No document attached to Session #{counselNo}." });
        }

        int autoNo = (int)record.AUTONO;
        string empCode = (string)record.EMPCODE;
        // Unlike the download, there is no fallback name here, so a null display name goes to
        // storage unchanged.
        string displayName = (string)record.FILEDISPLAYNAME;

        // Remove the stored file
        await _driverDocStorage.DeleteDriverDocumentAsync(autoNo, empCode, displayName);

        // Delete the database record
        await connection.ExecuteAsync("DELETE FROM scancsdrivers WHERE AUTONO = @AutoNo", new { AutoNo = autoNo });

        // Log the deletion action
        await _auditService.LogAsync(
            entityName: "scancsdrivers",
            entityId: autoNo.ToString(),
            action: "DELETE",
            httpContext: HttpContext,
            details: $"Removed signed document from Counselling/Briefing Session #{counselNo} (FTP /drivers/{autoNo}.pdf deleted)"
        );

        // Reached only after the storage delete, the row delete and the audit log all finish; an
        // exception in one step skips the steps after it.
        return Ok(new { message = $"Attached document for Session #{counselNo} removed successfully from FTP and database." });
    }

    // PUT api/EmployeeCounselling/{counselNo}/points/{pointId}/toggle
    [HttpPut("{counselNo:int}/points/{pointId:int}/toggle")]
    public async Task<IActionResult> TogglePointCompletion(int counselNo, int pointId)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // Check current point state
        var currentPoint = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT POINTID, ISCOMPLETED FROM drivercounselpoints WHERE POINTID = @PointId AND COUNSELNO = @CounselNo",
            new { PointId = pointId, CounselNo = counselNo });

        if (currentPoint == null)
        {
            return NotFound(new { message = "Point not found." });
        }

        // A null flag counts as "N", so the first toggle marks the point complete.
        string currentStatus = (string)(currentPoint.ISCOMPLETED ?? "N");
        // The comparison ignores case, so a stored "y" also counts as complete and becomes "N".
        string nextStatus = currentStatus.Equals("Y", StringComparison.OrdinalIgnoreCase) ? "N" : "Y";
        var user = User?.Identity?.Name ?? "Admin";

        // The UPDATE filters only on POINTID; the SELECT above already checked that the point
        // belongs to this session. Clearing sets COMPLETEDDATE to NULL but COMPLETEDBY to an empty
        // string.
        await connection.ExecuteAsync(@"
            UPDATE drivercounselpoints 
            SET ISCOMPLETED = @IsCompleted,
                COMPLETEDDATE = @CompletedDate,
                COMPLETEDBY = @CompletedBy
            WHERE POINTID = @PointId;", 
            new
            {
                PointId = pointId,
                IsCompleted = nextStatus,
                CompletedDate = nextStatus == "Y" ? DateTime.Now : (DateTime?)null,
                CompletedBy = nextStatus == "Y" ? user : string.Empty
            });

        // The new state is returned as a boolean rather than the stored "Y" or "N".
        return Ok(new { PointId = pointId, IsCompleted = nextStatus == "Y" });
    }
}
