/*
 * Serves a GET request for one counselling session, identified by its number, as a single nested
 * DTO. A header query reads the session row, left-joins driver details and any matching scanned
 * slip, and returns 404 when no session row exists. Otherwise the dynamic row is cast field by
 * field into the DTO, with GetSessionTypeLabel, GetScanTypeLabel and ReadBlobString supplying
 * labels and blob text. A second query on the same connection then loads the session's discussion
 * points in point order and derives total and pending counts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class EmployeeCounsellingController : ControllerBase
    {
        // =====================================================
        // GET: api/EmployeeCounselling/{counselNo}
        // Retrieves the master-detail aggregate object for a single counselling assessment session
        // =====================================================
        [HttpGet("{counselNo:int}")]
        public async Task<IActionResult> GetCounsellingById(int counselNo)
        {
            // The connection from _dbConnectionFactory is disposed when the method returns, so
            // both queries below must run on it before the final return.
            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. Fetch Master Record joining Drivers and Scanned slips
            var headerSql = @"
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
                    COALESCE(dw.CREATEDBY, '') AS CreatedBy,
                    dw.UPDATEDAT AS UpdatedAt,
                    COALESCE(dw.UPDATEDBY, '') AS UpdatedBy,
                    COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) AS EmployeeName,
                    d.DRIVERSURENAME AS DriverSurname,
                    d.DRIVERNAMES AS DriverNames,
                    d.DRIVERID AS IdNo,
                    d.DRIVERCELL AS CellNumber,
                    COALESCE(d.CRNAME, '') AS CompanyName,
                    sd.AUTONO AS ScannedDocAutoNo,
                    sd.SCANTYPE AS ScannedDocScanType,
                    sd.FILEDISPLAYNAME AS ScannedDocFileName,
                    sd.SCANDATE AS ScannedDocDate,
                    (CASE WHEN sd.AUTONO IS NOT NULL THEN 1 ELSE 0 END) AS HasScannedDoc
                FROM driverscounelling dw
                LEFT JOIN drivers d ON d.DRIVERNO = dw.DRIVERNO
                LEFT JOIN (
                    SELECT AUTONO, EMPCODE, LINKNO, SCANTYPE, FILEDISPLAYNAME, SCANDATE
                    FROM scancsdrivers
                    WHERE SCANTYPE IN (9, 12, 13)
                ) sd ON sd.EMPCODE = dw.DRIVERNO AND sd.LINKNO = dw.COUNSELNO
                WHERE dw.COUNSELNO = @CounselNo;";

            // The scan join matches on employee code and link number and keeps only scan types 9,
            // 12 and 13. If several scans match, the join yields several rows, and only the first
            // returned row is read here.
            var header = await connection.QueryFirstOrDefaultAsync(headerSql, new { CounselNo = counselNo });

            // A null result means no driverscounelling row has this number, since both joins are
            // LEFT joins and cannot remove the session row.
            if (header == null)
                return NotFound(new { message = $"Session #{counselNo} was not found." });

            // Convert TINYINT SessionType cleanly
            int sessionType = (int)header.SessionType;

            // Columns wrapped in COALESCE arrive as empty strings or defaults, while the others
            // can still be null. Null dynamic values cast to string stay null. EmployeeName
            // prefers the trimmed FULLNAMES value, then the names joined with the surname, and
            // uses DriverNo only when the column itself comes back null.
            var dto = new EmployeeCounsellingDto
            {
                CounselNo = (int)header.CounselNo,
                DriverNo = (string)header.DriverNo,
                SessionType = sessionType,
                SessionTypeLabel = GetSessionTypeLabel(sessionType),
                CounselDate = header.CounselDate,
                FollowUp = (string)header.FollowUp,
                FollowUpDate = header.FollowUpDate,
                Completed = (string)header.Completed,
                CompleteDate = header.CompleteDate,
                CompletedBy = (string)header.CompletedBy,
                Manager = (string)header.Manager,
                Witness = (string)header.Witness,
                Problem = ReadBlobString(header.RawProblem),
                Details = ReadBlobString(header.RawDetails),
                Response = ReadBlobString(header.RawResponse),
                CorrectiveAction = ReadBlobString(header.RawCorrectiveAction),
                ShortDesc = (string)header.ShortDesc,
                LoadNo = (string)header.LoadNo,
                RegNo = (string)header.RegNo,
                CreatedAt = header.CreatedAt,
                CreatedBy = (string)header.CreatedBy,
                UpdatedAt = header.UpdatedAt,
                UpdatedBy = (string)header.UpdatedBy,
                EmployeeName = (string)header.EmployeeName ?? (string)header.DriverNo,
                DriverSurname = (string)header.DriverSurname,
                DriverNames = (string)header.DriverNames,
                IdNo = (string)header.IdNo,
                CellNumber = (string)header.CellNumber,
                CompanyName = (string)header.CompanyName,
                HasDocument = (int)header.HasScannedDoc == 1
            };

            // Map embedded scanned evidence
            if (dto.HasDocument)
            {
                // This cast sits inside the HasDocument check because the scan columns are null
                // when no slip joined, and casting a null dynamic value to int throws.
                int scanType = (int)header.ScannedDocScanType;
                // When no display name is stored, FileName is built from the auto number, so
                // AutoNo 57 gives "Doc_57".
                dto.Document = new ScannedSlipSummaryDto
                {
                    AutoNo = (int)header.ScannedDocAutoNo,
                    ScanType = scanType,
                    ScanTypeLabel = GetScanTypeLabel(scanType),
                    FileName = (string)header.ScannedDocFileName ?? $"Doc_{header.ScannedDocAutoNo}",
                    DocDate = header.ScannedDocDate
                };
            }

            // 2. Fetch Associated Follow-Up Points / Discussion Rows (DRIVERCOUNSELPOINTS)
            var pointsSql = @"
                SELECT 
                    POINTID AS PointId,
                    COUNSELNO AS CounselNo,
                    POINTNO AS PointNo,
                    CATEGORY AS Category,
                    DISCUSSIONPOINT AS DiscussionPoint,
                    EMPLOYEERESPONSE AS EmployeeResponse,
                    ACTIONREQUIRED AS ActionRequired,
                    FOLLOWUPREQUIRED AS FollowUpRequired,
                    FOLLOWUPDATE AS FollowUpDate,
                    ISCOMPLETED AS IsCompleted,
                    COMPLETEDDATE AS CompletedDate,
                    COMPLETEDBY AS CompletedBy
                FROM drivercounselpoints
                WHERE COUNSELNO = @CounselNo
                ORDER BY POINTNO ASC, POINTID ASC;";

            // Dapper maps each column to the DiscussionPointDto property named by its alias.
            // Ordering by POINTID after POINTNO keeps the order stable when point numbers repeat.
            var pointsRows = await connection.QueryAsync<DiscussionPointDto>(pointsSql, new { CounselNo = counselNo });
            // The list is built once here, so the two counts below do not enumerate the query
            // result again.
            var pointsList = pointsRows.ToList();

            // With no point rows, Points is an empty list rather than null, and both counts are 0.
            dto.Points = pointsList;
            dto.PointsCount = pointsList.Count;
            // Any value other than "Y" in any letter case counts as pending, including null, "N"
            // and "". For example, the values "Y", "y", "N" and null give PointsCount 4 and
            // PendingPointsCount 2.
            dto.PendingPointsCount = pointsList.Count(p => !string.Equals(p.IsCompleted, "Y", StringComparison.OrdinalIgnoreCase));

            // The DTO is returned with status 200, even when the session has no discussion points.
            return Ok(dto);
        }
    }
}
