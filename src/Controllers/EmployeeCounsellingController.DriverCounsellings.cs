/*
 * Returns one driver's counselling records as JSON, newest first, each with the driver's display
 * name and at most one linked scanned document. A single SQL query joins the counselling rows to
 * the drivers table and to the latest scan of types 9, 12 or 13 for each employee and link number.
 * The loop then maps each dynamic row into an EmployeeCounsellingDto. It decodes the blob text
 * columns with ReadBlobString and builds labels with GetSessionTypeLabel and GetScanTypeLabel.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class EmployeeCounsellingController : ControllerBase
    {
        [HttpGet("driver/{driverNo}")]
        public async Task<IActionResult> GetDriverCounsellings(string driverNo)
        {
            // A null, empty or whitespace driver number gets a 400 response before any database
            // connection is opened.
            if (string.IsNullOrWhiteSpace(driverNo))
            {
                return BadRequest(new { message = "Driver number is required." });
            }

            // The using declaration keeps the connection open until the method returns, which is
            // after every row has been mapped.
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // COALESCE gives defaults to null columns: 1 for SessionType, 'N' for the flags and ''
            // for the text fields. EmployeeName uses FULLNAMES when it is not blank after
            // trimming. Otherwise it joins the trimmed first names and surname, so ' Ann ' and
            // 'Lee' become 'Ann Lee'. The derived table keeps only the row with the highest AUTONO
            // for each EMPCODE and LINKNO pair. Because of that, the LEFT JOIN adds at most one
            // scan per counselling record and never repeats a record.
            const string sql = @"
                SELECT 
                    dw.COUNSELNO AS CounselNo,
                    dw.DRIVERNO AS DriverNo,
                    COALESCE(dw.SESSIONTYPE, 1) AS SessionType,
                    dw.COUNSELDATE AS CounselDate,
                    COALESCE(dw.FOLLOWUP, 'N') AS FollowUp,
                    dw.FOLLOWUPDATE AS FollowUpDate,
                    COALESCE(dw.COMPLETED, 'N') AS Completed,
                    dw.COMPLETEDATE AS CompleteDate,
                    COALESCE(dw.COMPLETEDBY, '') AS CompletedBy,
                    COALESCE(dw.MANAGER, '') AS Manager,
                    COALESCE(dw.WITNESS, '') AS Witness,
                    dw.PROBLEM AS RawProblem,
                    dw.DETAILS AS RawDetails,
                    dw.RESPONSE AS RawResponse,
                    dw.CORRECTIVEACTION AS RawCorrectiveAction,
                    COALESCE(dw.SHORTDESC, '') AS ShortDesc,
                    COALESCE(dw.LOADNO, '') AS LoadNo,
                    COALESCE(dw.REGNO, '') AS RegNo,
                    dw.CREATEDAT AS CreatedAt,
                    COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) AS EmployeeName,
                    sd.AUTONO AS ScannedDocAutoNo,
                    sd.SCANTYPE AS ScannedDocScanType,
                    sd.FILEDISPLAYNAME AS ScannedDocFileName,
                    sd.SCANDATE AS ScannedDocDate,
                    (CASE WHEN sd.AUTONO IS NOT NULL THEN 1 ELSE 0 END) AS HasScannedDoc
                FROM driverscounelling dw
                LEFT JOIN drivers d ON d.DRIVERNO = dw.DRIVERNO
                LEFT JOIN (
                    SELECT AUTONO, EMPCODE, LINKNO, SCANTYPE, FILEDISPLAYNAME, SCANDATE
                    FROM scancsdrivers s
                    WHERE SCANTYPE IN (9, 12, 13)
                      AND AUTONO = (SELECT MAX(s2.AUTONO) FROM scancsdrivers s2 WHERE s2.EMPCODE = s.EMPCODE AND s2.LINKNO = s.LINKNO AND s2.SCANTYPE IN (9, 12, 13))
                ) sd ON sd.EMPCODE = dw.DRIVERNO AND sd.LINKNO = dw.COUNSELNO
                WHERE dw.DRIVERNO = @DriverNo
                ORDER BY dw.COUNSELDATE DESC, dw.COUNSELNO DESC;";

            // The driver number is trimmed before binding, so " D12 " matches the stored value
            // D12.
            var rowsRaw = await connection.QueryAsync<dynamic>(sql, new { DriverNo = driverNo.Trim() });
            var rows = new List<EmployeeCounsellingDto>();
            
            foreach (var r in rowsRaw)
            {
                // The SQL default means a null session type arrives here as 1, so the int cast
                // never receives a null.
                int stype = (int)r.SessionType;
                var dto = new EmployeeCounsellingDto
                {
                    CounselNo = (int)r.CounselNo,
                    DriverNo = (string)r.DriverNo,
                    SessionType = stype,
                    SessionTypeLabel = GetSessionTypeLabel(stype),
                    CounselDate = (DateTime?)r.CounselDate,
                    FollowUp = (string)r.FollowUp,
                    FollowUpDate = (DateTime?)r.FollowUpDate,
                    Completed = (string)r.Completed,
                    CompleteDate = (DateTime?)r.CompleteDate,
                    CompletedBy = (string)r.CompletedBy,
                    Manager = (string)r.Manager,
                    Witness = (string)r.Witness,
                    Problem = ReadBlobString(r.RawProblem),
                    Details = ReadBlobString(r.RawDetails),
                    Response = ReadBlobString(r.RawResponse),
                    CorrectiveAction = ReadBlobString(r.RawCorrectiveAction),
                    ShortDesc = (string)r.ShortDesc,
                    LoadNo = (string)r.LoadNo,
                    RegNo = (string)r.RegNo,
                    CreatedAt = (DateTime?)r.CreatedAt,
                    EmployeeName = (string?)r.EmployeeName ?? (string)r.DriverNo,
                    HasDocument = (int)r.HasScannedDoc == 1
                };

                // The scan columns are null when the join found no document, so they are read only
                // when HasScannedDoc was 1.
                if (dto.HasDocument)
                {
                    int scanType = (int)r.ScannedDocScanType;
                    dto.Document = new ScannedSlipSummaryDto
                    {
                        AutoNo = (int)r.ScannedDocAutoNo,
                        ScanType = scanType,
                        ScanTypeLabel = GetScanTypeLabel(scanType),
                        FileName = (string)r.ScannedDocFileName ?? $"Doc_{r.ScannedDocAutoNo}",
                        DocDate = (DateTime?)r.ScannedDocDate
                    };
                }

                rows.Add(dto);
            }

            // A driver with no records gets a 200 response with an empty array, not a 404.
            return Ok(rows);
        }
    }
}
