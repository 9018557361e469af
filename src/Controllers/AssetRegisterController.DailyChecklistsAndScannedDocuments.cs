/*
 * Serves the HTTP endpoints for vehicle daily checklist records and scanned vehicle documents,
 * using Dapper over the dailychecklist, scancsvehicles, driverinfo and workemail tables. One
 * private helper produces checklist numbers for the next-number endpoint, the lookup endpoint, the
 * save endpoint when no number exists or is supplied, and document uploads of scan type 3. Save,
 * delete and the upload sync all find a checklist row by its trimmed, upper-cased registration
 * number together with the calendar date of CLDATE. Document content is kept in the FILENAME
 * column: upload writes the raw file bytes, while download accepts raw bytes, base64 text or text
 * with a "base64," prefix. Each endpoint creates its own connection from _dbConnectionFactory and
 * disposes it before it returns.
 */
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Utilities;
using Talnomex.Dashboard.Backend.Models.Asset;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class AssetRegisterController : ControllerBase
    {
        /// <summary>
        /// Takes the largest CLNUMBER that is all digits and below 10,000,000, and adds one. For
        /// example, given "41", "105" and "X7", the regex drops "X7", the maximum is 105, and the
        /// result is "106". The caller's connection is reused here and is not disposed.
        /// </summary>
        private async Task<string> GetNextDailyChecklistNumberInternalAsync(IDbConnection connection)
        {
            try
            {
                // MAX(CAST(CLNUMBER AS UNSIGNED)) from dailychecklist
                var maxNum = await connection.ExecuteScalarAsync<long?>(@"
                    SELECT MAX(CAST(CLNUMBER AS UNSIGNED)) 
                    FROM dailychecklist 
                    WHERE CLNUMBER REGEXP '^[0-9]+$' 
                      AND CAST(CLNUMBER AS UNSIGNED) < 10000000");
                
                // maxNum is null when no row passes the filter, and a maximum of 0 is handled the
                // same way, so both cases fall through to the row count.
                if (maxNum.HasValue && maxNum.Value > 0)
                {
                    return (maxNum.Value + 1).ToString();
                }
                
                // Fallback to count if no numeric checklist numbers exist
                var rowCount = await connection.ExecuteScalarAsync<long?>("SELECT COUNT(*) FROM dailychecklist");
                // The count includes every row, numeric or not. For example, three rows with only
                // non-numeric numbers give "4", and an empty table gives "1".
                if (rowCount.HasValue && rowCount.Value > 0)
                {
                    return (rowCount.Value + 1).ToString();
                }
                return "1";
            }
            catch (Exception ex)
            {
                // A failure in either query is logged and turned into "1", so callers never
                // receive an exception from this helper.
                Console.WriteLine($"[AssetRegister] Error calculating next daily checklist number: {ex.Message}");
                return "1";
            }
        }

        /// <summary>
        /// Generate next sequential Daily Checklist Number (exact legacy logic).
        /// </summary>
        [HttpGet("daily-checklist/next-number")]
        public async Task<IActionResult> GetNextDailyChecklistNumber()
        {
            // The using declaration disposes the connection when the action completes.
            using var connection = _dbConnectionFactory.CreateConnection();
            var next = await GetNextDailyChecklistNumberInternalAsync(connection);
            return Ok(new { number = next });
        }

        /// <summary>
        /// Save or update a Daily Checklist entry (exact legacy logic):
        /// 1. Check if record exists for RegNo + ClDate.
        /// 2. If exists, preserve CLNUMBER; otherwise use provided ClNumber or generate sequential next.
        /// 3. UPDATE existing or INSERT new.
        /// </summary>
        [HttpPost("daily-checklist/save")]
        public async Task<IActionResult> SaveDailyChecklist([FromBody] DailyChecklistSaveDto dto)
        {
            if (string.IsNullOrWhiteSpace(dto.RegNo))
            {
                return BadRequest(new { error = "Registration number is required." });
            }
            // A body that omits or fails to set the date leaves DateTime's default value, which is
            // rejected here.
            if (dto.ClDate == default)
            {
                return BadRequest(new { error = "Checklist Date is required." });
            }

            // The normalised value is stored on insert. The lookups also apply UPPER(TRIM()) to
            // the stored column, so older rows with different case or spacing still match.
            var cleanReg = dto.RegNo.Trim().ToUpper();
            // The X-User-Code header is recorded as USERCODE. When the header is missing, "ADMIN"
            // is used.
            var userCode = Request.Headers["X-User-Code"].FirstOrDefault() ?? "ADMIN";

            // The connection is disposed in the finally block rather than by a using declaration.
            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // 1. Check-First logic for existing record
                var existingClNumber = await connection.ExecuteScalarAsync<string>(
                    "SELECT CLNUMBER FROM dailychecklist WHERE UPPER(TRIM(REGNO)) = UPPER(TRIM(@RegNo)) AND DATE(CLDATE) = DATE(@ClDate) LIMIT 1",
                    new { RegNo = cleanReg, ClDate = dto.ClDate.Date });

                // Only the date part of ClDate is compared, and LIMIT 1 takes any single matching
                // row. An existing number wins over the client's ClNumber, which wins over a
                // generated number.
                string clNumber;
                // A matching row whose CLNUMBER is blank or whitespace is treated as having no
                // number, so it is given the supplied or next sequential number.
                if (!string.IsNullOrWhiteSpace(existingClNumber))
                {
                    // Preserve existing CLNUMBER (legacy logic)
                    clNumber = existingClNumber.Trim();
                }
                else
                {
                    // Use provided number or auto-generate sequential next
                    clNumber = !string.IsNullOrWhiteSpace(dto.ClNumber) 
                        ? dto.ClNumber.Trim() 
                        : await GetNextDailyChecklistNumberInternalAsync(connection);
                }

                // Only "Y" in any case, with optional surrounding spaces, gives "Y". Null, "yes"
                // or anything else gives "N".
                var isScanned = string.Equals(dto.ClScanned?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";

                // The branch depends on null, not on blankness. A matching row with an empty
                // CLNUMBER is still updated, using the number chosen above. The UPDATE rewrites
                // every row for that registration and date, and refreshes CAPTUREDATE to the
                // current time.
                if (existingClNumber != null)
                {
                    // UPDATE
                    await connection.ExecuteAsync(@"
                        UPDATE dailychecklist SET
                            CLNUMBER = @ClNumber,
                            EmployeeCode = @EmployeeCode,
                            CLSCANED = @ClScanned,
                            USERCODE = @UserCode,
                            CAPTUREDATE = CURRENT_TIMESTAMP(),
                            NOTES = @Notes
                        WHERE UPPER(TRIM(REGNO)) = UPPER(TRIM(@RegNo)) AND DATE(CLDATE) = DATE(@ClDate)",
                        new
                        {
                            ClNumber = clNumber,
                            EmployeeCode = dto.EmployeeCode?.Trim() ?? string.Empty,
                            ClScanned = isScanned,
                            UserCode = userCode,
                            Notes = dto.Notes?.Trim() ?? string.Empty,
                            RegNo = cleanReg,
                            ClDate = dto.ClDate.Date
                        });
                }
                else
                {
                    // INSERT
                    await connection.ExecuteAsync(@"
                        INSERT INTO dailychecklist (
                            REGNO, CLDATE, CAPTUREDATE, USERCODE, CLNUMBER, EmployeeCode, CLSCANED, NOTES
                        ) VALUES (
                            @RegNo, @ClDate, CURRENT_TIMESTAMP(), @UserCode, @ClNumber, @EmployeeCode, @ClScanned, @Notes
                        )",
                        new
                        {
                            RegNo = cleanReg,
                            ClDate = dto.ClDate.Date,
                            UserCode = userCode,
                            ClNumber = clNumber,
                            EmployeeCode = dto.EmployeeCode?.Trim() ?? string.Empty,
                            ClScanned = isScanned,
                            Notes = dto.Notes?.Trim() ?? string.Empty
                        });
                }

                // The response echoes dto.EmployeeCode untrimmed and formats the date from the
                // request, not from the database.
                return Ok(new
                {
                    success = true,
                    regNo = cleanReg,
                    clDate = dto.ClDate.ToString("yyyy-MM-dd"),
                    clNumber = clNumber,
                    employeeCode = dto.EmployeeCode,
                    clScanned = isScanned,
                    message = "Daily checklist record saved successfully."
                });
            }
            finally
            {
                // This runs on both the success and the exception paths.
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Deletes every checklist row for the registration on the calendar day of clDate. It
        /// reports success with rowsAffected 0 when nothing matched. Unlike save, clDate is not
        /// checked against its default value.
        /// </summary>
        [HttpDelete("daily-checklist")]
        public async Task<IActionResult> DeleteDailyChecklist([FromQuery] string regNo, [FromQuery] DateTime clDate)
        {
            if (string.IsNullOrWhiteSpace(regNo))
            {
                return BadRequest(new { error = "Registration number is required." });
            }
            var cleanReg = regNo.Trim().ToUpper();
            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                var rows = await connection.ExecuteAsync(@"DELETE FROM dailychecklist WHERE UPPER(TRIM(REGNO)) = UPPER(TRIM(@RegNo)) AND DATE(CLDATE) = DATE(@ClDate)", new { RegNo = cleanReg, ClDate = clDate.Date });
                return Ok(new { success = true, rowsAffected = rows, message = "Daily checklist entry removed." });
            }
            finally
            {
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Fetch dynamic driver/employee dropdown list + encoded number.
        /// </summary>
        [HttpGet("daily-checklist/lookups")]
        public async Task<IActionResult> GetDailyChecklistLookups([FromQuery] string? regNo = null)
        {
            // The regNo query value is not read in this body. The driver list comes from
            // non-suspended driverinfo rows, where a NULL SUSPENDED value counts as active. If
            // that query throws, workemail staff are used instead.
            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // Build employee/driver list from driverinfo (Code + Name)
                var drivers = new List<object>();
                try
                {
                    // An example of the Name fallback: a DRIVERNAME of spaces with CODE "D12"
                    // yields Name "D12". When both are blank, the Name is "Driver".
                    var sql = @"
                        SELECT 
                            TRIM(CODE) as Code, 
                            COALESCE(NULLIF(TRIM(DRIVERNAME), ''), TRIM(CODE), 'Driver') as Name, 
                            COALESCE(CELLNO, '') as CellNo,
                            COALESCE(PASSPORTNO, '') as IdOrPassport
                        FROM driverinfo 
                        WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                        ORDER BY DRIVERNAME ASC, CODE ASC";
                    var result = await connection.QueryAsync<dynamic>(sql);
                    drivers = result.ToList();
                }
                catch
                {
                    // Fallback to workemail staff if driverinfo isn't available directly
                    try
                    {
                        // CellNo and IdOrPassport are blank constants so that fallback rows have
                        // the same shape as driverinfo rows.
                        var sqlFallback = @"
                            SELECT 
                                TRIM(SLNCODE) as Code, 
                                COALESCE(NULLIF(TRIM(SLNNAME), ''), TRIM(SLNCODE), 'User') as Name, 
                                '' as CellNo,
                                '' as IdOrPassport
                            FROM workemail
                            ORDER BY SLNNAME ASC, SLNCODE ASC";
                        var result = await connection.QueryAsync<dynamic>(sqlFallback);
                        drivers = result.ToList();
                    }
                    catch (Exception ex)
                    {
                        // If both queries fail, drivers stays empty and the endpoint still returns
                        // 200 together with the encoded number.
                        Console.WriteLine($"[AssetRegister] Driver lookup error: {ex.Message}");
                    }
                }

                // Calculate encoded number on server
                var encodedNum = await GetNextDailyChecklistNumberInternalAsync(connection);

                // encodedNumber is the same value the next-number endpoint would return, computed
                // on this connection. Nothing is reserved.
                return Ok(new
                {
                    drivers = drivers,
                    encodedNumber = encodedNum
                });
            }
            finally
            {
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Fetch scanned documents for a vehicle filtered by scan type.
        /// </summary>
        [HttpGet("scanned-documents/{regNo}")]
        public async Task<IActionResult> GetScannedDocuments(string regNo, [FromQuery] int? scanType = null)
        {
            // Lists document metadata without the content, newest scan first, with ties broken by
            // higher AUTONO.
            if (string.IsNullOrWhiteSpace(regNo))
            {
                return BadRequest(new { error = "Registration number is required." });
            }

            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // A NULL SCANTYPE is reported as 1, a NULL LINKNO as 0, and a missing name as
                // Document_<AUTONO>.pdf. FileSize is the stored length of FILENAME, so for base64
                // text it counts the encoded characters rather than the decoded bytes.
                var sql = @"
                SELECT 
                    AUTONO as AutoNo,
                    COALESCE(SCANTYPE, 1) as ScanType,
                    TRIM(REGNO) as RegNo,
                    COALESCE(LINKNO, 0) as LinkNo,
                    SCANDATE as ScanDate,
                    COALESCE(FILEDISPLAYNAME, CONCAT('Document_', AUTONO, '.pdf')) as FileDisplayName,
                    LENGTH(FILENAME) as FileSize
                FROM scancsvehicles
                WHERE UPPER(TRIM(REGNO)) = UPPER(TRIM(@RegNo))
                  AND (@ScanType IS NULL OR SCANTYPE = @ScanType)
                ORDER BY SCANDATE DESC, AUTONO DESC";

                // A scanType that is absent, zero or negative becomes null, which disables the
                // filter through "@ScanType IS NULL". Rows with a NULL SCANTYPE appear only in
                // unfiltered results, even though they are reported as type 1.
                var docs = await connection.QueryAsync<VehicleScannedDocDto>(sql, new { RegNo = regNo.Trim(), ScanType = (scanType.HasValue && scanType.Value > 0) ? scanType : null });
                return Ok(docs);
            }
            finally
            {
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Returns the raw file (PDF/image) bytes for inline preview or download.
        /// </summary>
        [HttpGet("scanned-documents/file/{autoNo}")]
        public async Task<IActionResult> GetScannedDocumentFile(int autoNo)
        {
            // AUTONO values are treated as positive, so zero or a negative value is rejected
            // before any query runs.
            if (autoNo <= 0)
            {
                return BadRequest(new { error = "Valid AutoNo is required." });
            }

            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                var sql = "SELECT FILENAME, FILEDISPLAYNAME FROM scancsvehicles WHERE AUTONO = @AutoNo";
                // The dynamic row exposes FILENAME as byte[] for binary columns or as string for
                // text columns, and the two branches below handle each form.
                var result = await connection.QueryFirstOrDefaultAsync<dynamic>(sql, new { AutoNo = autoNo });
                
                // A missing row and a NULL FILENAME both give 404.
                if (result == null || result.FILENAME == null)
                {
                    return NotFound(new { error = "Scanned document not found or file is empty." });
                }

                byte[] bytes;
                // For binary content, the first bytes decide whether it is served as is or
                // decoded. The header check requires more than four bytes.
                var rawData = result.FILENAME as byte[];
                if (rawData != null)
                {
                    // Check if it is actual raw PDF binary
                    bool isRawPdf = rawData.Length > 4 && rawData[0] == 0x25 && rawData[1] == 0x50 && rawData[2] == 0x44 && rawData[3] == 0x46;
                    
                    // Content without the header is read as UTF-8 text. Text that starts with the
                    // JVBERi prefix or contains "base64," is treated as base64.
                    if (!isRawPdf)
                    {
                        // Try decoding as base64 string
                        var textContent = System.Text.Encoding.UTF8.GetString(rawData).Trim();
                        // For example, "data:application/pdf;base64,AAAA" keeps only the text
                        // after "base64," (seven characters) before decoding.
                        if (textContent.StartsWith("JVBERi") || textContent.Contains("base64,"))
                        {
                            if (textContent.Contains("base64,"))
                            {
                                textContent = textContent.Substring(textContent.IndexOf("base64,") + 7);
                            }
                            try
                            {
                                // If decoding fails, the stored bytes are sent unchanged instead
                                // of returning an error.
                                bytes = Convert.FromBase64String(textContent);
                            }
                            catch
                            {
                                // Not valid base64, serve raw bytes directly
                                bytes = rawData;
                            }
                        }
                        else
                        {
                            // Not base64, serve raw bytes directly (backwards compatibility)
                            bytes = rawData;
                        }
                    }
                    else
                    {
                        // Raw PDF bytes
                        bytes = rawData;
                    }
                }
                else
                {
                    // If stored as a TEXT string base64 column
                    var cleanB64 = result.FILENAME as string;
                    
                    // The text-column path strips the same prefix, but Convert.FromBase64String is
                    // not wrapped here, so malformed text raises FormatException out of the
                    // action.
                    if (cleanB64 != null)
                    {
                        cleanB64 = cleanB64.Trim();
                        if (cleanB64.Contains("base64,"))
                        {
                            cleanB64 = cleanB64.Substring(cleanB64.IndexOf("base64,") + 7);
                        }
                        bytes = Convert.FromBase64String(cleanB64);
                    }
                    else
                    {
                        // A FILENAME value that is neither byte[] nor string gives 400.
                        return BadRequest(new { error = "Unsupported file data format." });
                    }
                }

                // The content type is taken only from the display name's extension, and anything
                // else defaults to PDF. For example, "scan.JPEG" gives image/jpeg, while
                // "scan.gif" gives application/pdf. The display name is also passed as the
                // download file name.
                string displayName = result.FILEDISPLAYNAME ?? $"Vehicle_Doc_{autoNo}.pdf";
                string contentType = "application/pdf";
                if (displayName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = "image/png";
                }
                else if (displayName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || displayName.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = "image/jpeg";
                }

                // Return as FileResult
                return File(bytes, contentType, displayName);
            }
            finally
            {
                // This runs on both the success and the exception paths.
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Uploads a scanned document/receipt file and inserts into database scancsvehicles.
        /// Enforces 50MB maximum request size limit to prevent network and memory issues.
        /// </summary>
        [HttpPost("scanned-documents/upload")]
        [RequestSizeLimit(50_000_000)] // 50MB limit
        public async Task<IActionResult> UploadScannedDocument(
            [FromForm] Microsoft.AspNetCore.Http.IFormFile file,
            [FromForm] string regNo,
            [FromForm] int scanType = 1,
            [FromForm] int linkNo = 0,
            [FromForm] string? fileDisplayName = null,
            [FromForm] DateTime? scanDate = null,
            [FromForm] string? clNumber = null)
        {
            // An empty file is rejected even though it fits within the size limit.
            if (file == null || file.Length == 0)
            {
                return BadRequest(new { error = "No file uploaded." });
            }

            if (string.IsNullOrWhiteSpace(regNo))
            {
                return BadRequest(new { error = "Vehicle registration number is required." });
            }

            // Read file into byte array
            byte[] fileBytes;
            // The whole upload, up to the 50MB request limit, is buffered in memory before the
            // database is touched.
            using (var memoryStream = new MemoryStream())
            {
                await file.CopyToAsync(memoryStream);
                fileBytes = memoryStream.ToArray();
            }

            // Sanitise display file name: ensure length < 255 chars
            string displayName = !string.IsNullOrWhiteSpace(fileDisplayName) ? fileDisplayName.Trim() : file.FileName;
            // Names longer than 250 characters keep at most 240 characters of the base name plus
            // the extension. For example, a 300-character name ending in ".pdf" becomes 240 + 4 =
            // 244 characters.
            if (displayName.Length > 250)
            {
                var ext = Path.GetExtension(displayName);
                var baseName = Path.GetFileNameWithoutExtension(displayName);
                if (baseName.Length > 240) baseName = baseName.Substring(0, 240);
                displayName = baseName + ext;
            }

            // Only the date is kept. When scanDate is omitted, the server's current date is used.
            var effectiveScanDate = (scanDate ?? DateTime.Today).Date;

            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // The INSERT and LAST_INSERT_ID() run as one batch on the same connection, so the
                // scalar result is the new row's AUTONO.
                var sql = @"
                INSERT INTO scancsvehicles (
                    SCANTYPE, REGNO, LINKNO, FILENAME, SCANDATE, FILEDISPLAYNAME
                ) VALUES (
                    @ScanType, @RegNo, @LinkNo, @FileName, @ScanDate, @DisplayName
                );
                SELECT LAST_INSERT_ID();";

                // A scanType of zero or below is stored as 1, although the response echoes the
                // value as sent. The registration number is stored upper-cased.
                var autoNo = await connection.ExecuteScalarAsync<int>(sql, new
                {
                    ScanType = scanType <= 0 ? 1 : scanType,
                    RegNo = regNo.Trim().ToUpper(),
                    LinkNo = linkNo,
                    FileName = fileBytes,
                    ScanDate = effectiveScanDate,
                    DisplayName = displayName
                });

                // ─── SYNC TO DAILY CHECKLIST IF SCANTYPE IS 3 ───
                if (scanType == 3)
                {
                    // This runs only when the raw scanType is 3. It marks the checklist for the
                    // registration and scan date as scanned, with today's SCANEDDATE.
                    try
                    {
                        var userCode = Request.Headers["X-User-Code"].FirstOrDefault() ?? "ADMIN";
                        // chkNum is used only when a new row is inserted. If the insert hits a
                        // unique key, the ON DUPLICATE KEY clause replaces CLNUMBER only with a
                        // client-supplied clNumber and otherwise keeps the existing one.
                        var chkNum = !string.IsNullOrWhiteSpace(clNumber)
                            ? clNumber.Trim()
                            : await GetNextDailyChecklistNumberInternalAsync(connection);
                        var checkSql = @"
                        INSERT INTO dailychecklist (
                            REGNO, CLDATE, CAPTUREDATE, USERCODE, CLNUMBER, EmployeeCode, CLSCANED, SCANEDDATE, NOTES
                        ) VALUES (
                            @RegNo, @ClDate, CURRENT_TIMESTAMP(), @UserCode, @ClNumber, '', 'Y', CURRENT_DATE(), ''
                        )
                        ON DUPLICATE KEY UPDATE
                            CLSCANED = 'Y',
                            SCANEDDATE = CURRENT_DATE(),
                            CLNUMBER = COALESCE(NULLIF(@ProvidedClNumber, ''), CLNUMBER);";

                        await connection.ExecuteAsync(checkSql, new
                        {
                            RegNo = regNo.Trim().ToUpper(),
                            ClDate = effectiveScanDate,
                            UserCode = userCode,
                            ClNumber = chkNum,
                            ProvidedClNumber = clNumber?.Trim() ?? string.Empty
                        });
                    }
                    catch (Exception ex)
                    {
                        // The document row is already inserted at this point, so a failed
                        // checklist sync is only logged and the upload still returns success.
                        Console.WriteLine($"[AssetRegister] dailychecklist insert note: {ex.Message}");
                    }
                }

                // fileSize is the number of bytes read from the upload. autoNo identifies the row
                // for the file download endpoint.
                return Ok(new
                {
                    success = true,
                    autoNo = autoNo,
                    regNo = regNo.Trim().ToUpper(),
                    scanType = scanType,
                    fileDisplayName = displayName,
                    fileSize = fileBytes.Length
                });
            }
            finally
            {
                // This runs on both the success and the exception paths.
                connection?.Dispose();
            }
        }
    }
}
