/*
 * Stores a signed document uploaded for one counselling session, both as a blob row in
 * scancsdrivers and through the driver document storage service. The session row supplies the
 * employee number and session type, and the session type picks the scan type used for both the
 * label and the lookup. At most one row is kept per scan type, employee and session: a re-upload
 * overwrites it, otherwise a new row is inserted. The resulting AUTONO links the database row, the
 * storage upload and the audit entry.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Microsoft.AspNetCore.Http;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class EmployeeCounsellingController : ControllerBase
    {
        /// <summary>
        /// The int route constraint means a non-numeric session number never reaches this action.
        /// </summary>
        [HttpPost("{counselNo:int}/upload-document")]
        public async Task<IActionResult> UploadCounsellingDocument(int counselNo, [FromForm] IFormFile file)
        {
            // An absent or zero-byte file is rejected before any database work.
            if (file == null || file.Length == 0)
                return BadRequest(new { message = "No document file was uploaded." });

            // One connection serves every query below and is disposed when the method returns.
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // 1. Load the session details to identify DRIVERNO and SESSIONTYPE
            var counselRec = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT COUNSELNO, DRIVERNO, SESSIONTYPE, SHORTDESC FROM driverscounelling WHERE COUNSELNO = @CounselNo",
                new { CounselNo = counselNo });
            
            // An unknown session returns 404 and nothing is stored or uploaded.
            if (counselRec == null) 
                return NotFound(new { message = $"Session #{counselNo} was not found." });

            string driverNo = counselRec.DRIVERNO;
            // A null SESSIONTYPE counts as 0. Type 2 maps to scan type 12, type 3 to 13, and
            // anything else, including null, to 9.
            int targetScanType = ((int)(counselRec.SESSIONTYPE ?? 0) == 2) ? 12 : (((int)(counselRec.SESSIONTYPE ?? 0) == 3) ? 13 : 9);
            string scanLabel = GetScanTypeLabel(targetScanType);

            var ext = System.IO.Path.GetExtension(file.FileName);
            // A file name with no extension, such as "slip", is stored with ".pdf".
            if (string.IsNullOrWhiteSpace(ext)) ext = ".pdf";
            if (!ext.StartsWith(".")) ext = $".{ext}";

            byte[] fileBytes;
            // The whole file is buffered in memory, and these same bytes are written to the row,
            // sent to storage and counted for the audit size.
            using (var ms = new System.IO.MemoryStream())
            {
                await file.CopyToAsync(ms);
                fileBytes = ms.ToArray();
            }

            // 2. Resolve the base scan folder
            var companyInfo = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT basescanfolder FROM companyinfo LIMIT 1");
            var baseScanFolder = (string)companyInfo?.basescanfolder;

            // 3. Same-session / no-duplicate guard: check if the signed slip for this session already exists
            var existingScan = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT AUTONO, FILEDISPLAYNAME FROM scancsdrivers WHERE SCANTYPE = @ScanType AND EMPCODE = @DriverNo AND LINKNO = @CounselNo LIMIT 1",
                new { ScanType = targetScanType, DriverNo = driverNo, CounselNo = counselNo });

            // Spaces in the label become underscores. For label "A B", session 57, employee "D12"
            // and ".pdf", the name is "A_B_57_D12.pdf".
            string displayDocName = $"{scanLabel.Replace(" ", "_")}_{counselNo}_{driverNo}{ext}";
            int autoNo;

            // A re-upload keeps the existing AUTONO and replaces the name, bytes and scan date, so
            // no duplicate row is created.
            if (existingScan != null)
            {
                autoNo = existingScan.AUTONO;
                string updateQuery = @"
                    UPDATE scancsdrivers 
                    SET FILEDISPLAYNAME = @FileName,
                        FILENAME = @FileBytes,
                        SCANDATE = NOW()
                    WHERE AUTONO = @AutoNo";
                await connection.ExecuteAsync(updateQuery, new { FileName = displayDocName, FileBytes = fileBytes, AutoNo = autoNo });
            }
            else
            {
                string insertQuery = @"
                    INSERT INTO scancsdrivers (
                        SCANTYPE, EMPCODE, LINKNO, SCANDATE, FILEDISPLAYNAME, FILENAME
                    ) VALUES (
                        @ScanType, @EmpCode, @LinkNo, NOW(), @FileName, @FileBytes
                    );
                    SELECT LAST_INSERT_ID();";
                // LAST_INSERT_ID is read in the same batch on the same connection, so it returns
                // the key of the row just inserted.
                autoNo = await connection.ExecuteScalarAsync<int>(insertQuery, new 
                { 
                    ScanType = targetScanType, 
                    EmpCode = driverNo, 
                    LinkNo = counselNo, 
                    FileName = displayDocName, 
                    FileBytes = fileBytes 
                });
            }

            // 4. Also upload to External FTP Storage for file sync
            await _driverDocStorage.UploadDriverDocumentAsync(autoNo, driverNo, displayDocName, fileBytes);

            // The audit entry runs only after the database write and the storage upload finish. If
            // the upload throws, the row is already saved but no audit is logged.
            await _auditService.LogAsync(
                "scancsdrivers", autoNo.ToString(), "UPLOAD", HttpContext,
                postChangeValues: new { ScanType = targetScanType, LinkNo = counselNo, FileName = displayDocName, FileSize = fileBytes.Length },
                details: $"Uploaded signed {scanLabel} slip for Session #{counselNo} (Employee {driverNo}) to FTP & scancsdrivers");

            // The returned autoNo identifies the stored row for later requests.
            return Ok(new
            {
                autoNo = autoNo,
                scanType = targetScanType,
                scanLabel = scanLabel,
                fileName = displayDocName,
                fileSize = fileBytes.Length,
                message = $"Signed {scanLabel} document uploaded successfully to FTP server and database."
            });
        }
    }
}
