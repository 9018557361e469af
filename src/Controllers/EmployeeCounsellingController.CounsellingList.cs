/*
 * Returns one page of driver counselling sessions, filtered and sorted from the query string,
 * together with totals for the whole filtered set. GetCounsellings builds a single WHERE clause
 * and parameter set, then uses them for a summary count query and for the page query. A third
 * query fetches checklist point counts for the session numbers on that page. The rows are then
 * mapped into DTOs using ReadBlobString, GetSessionTypeLabel and GetScanTypeLabel, which come from
 * elsewhere in the partial class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class EmployeeCounsellingController : ControllerBase
    {
        /// <summary>
        /// Every filter is optional and the filters are combined with AND. The date range includes
        /// both end days, and the response's TotalCount covers all matching sessions, not just the
        /// returned page.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetCounsellings(
            [FromQuery] string? search,
            [FromQuery] string? driverNo,
            [FromQuery] int? sessionType,
            [FromQuery] string? completed,
            [FromQuery] string? followup,
            [FromQuery] DateTime? startDate,
            [FromQuery] DateTime? endDate,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 25,
            [FromQuery] string sortBy = "COUNSELDATE",
            [FromQuery] string sortDirection = "DESC")
        {
            // Out-of-range paging is corrected instead of rejected: pageSize 0 becomes 25 and 500
            // becomes 100. A page past the last one returns empty Items but still returns the full
            // summary.
            if (page < 1) page = 1;
            if (pageSize < 1) pageSize = 25;
            if (pageSize > 100) pageSize = 100; // Max limit

            // This one connection serves all three queries and is disposed when the method
            // returns.
            using var connection = _dbConnectionFactory.CreateConnection();

            var whereClauses = new List<string>();
            var parameters = new DynamicParameters();

            if (!string.IsNullOrWhiteSpace(driverNo))
            {
                // The driver number must match exactly after trimming; there is no partial match
                // here, unlike the free-text search.
                whereClauses.Add("dw.DRIVERNO = @DriverNo");
                parameters.Add("DriverNo", driverNo.Trim());
            }

            if (sessionType.HasValue && sessionType.Value > 0)
            {
                // A null SESSIONTYPE is treated as 1, the same as in the summary and page queries.
                // A sessionType of 0 or less means no filter.
                whereClauses.Add("COALESCE(dw.SESSIONTYPE, 1) = @SessionType");
                parameters.Add("SessionType", sessionType.Value);
            }

            // The value "ALL", in any case, skips this filter. Otherwise only "Y" selects
            // completed sessions and any other text, such as "yes", selects "N". A null COMPLETED
            // column counts as "N".
            if (!string.IsNullOrWhiteSpace(completed) && completed.ToUpper() != "ALL")
            {
                whereClauses.Add("UPPER(COALESCE(dw.COMPLETED, 'N')) = @Completed");
                parameters.Add("Completed", completed.ToUpper().Trim() == "Y" ? "Y" : "N");
            }

            if (!string.IsNullOrWhiteSpace(followup) && followup.ToUpper() != "ALL")
            {
                // Follows the same rules as the completed filter: "ALL" skips it, "Y" matches
                // flagged sessions, and anything else matches "N" or null.
                whereClauses.Add("UPPER(COALESCE(dw.FOLLOWUP, 'N')) = @Followup");
                parameters.Add("Followup", followup.ToUpper().Trim() == "Y" ? "Y" : "N");
            }
            if (startDate.HasValue)
            {
                whereClauses.Add("dw.COUNSELDATE >= @StartDate");
                // The time part is dropped, so 2024-03-05 14:00 becomes midnight and every session
                // on that day is included.
                parameters.Add("StartDate", startDate.Value.Date);
            }
            if (endDate.HasValue)
            {
                // Compared against midnight after the end date, so a session at any time on the
                // end date is kept; 2024-03-05 14:00 passes "< 2024-03-06 00:00".
                whereClauses.Add("dw.COUNSELDATE < @EndDate");
                parameters.Add("EndDate", endDate.Value.Date.AddDays(1));
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                whereClauses.Add(@"(
                    dw.DRIVERNO LIKE @Search 
                    OR dw.SHORTDESC LIKE @Search 
                    OR dw.MANAGER LIKE @Search 
                    OR dw.WITNESS LIKE @Search 
                    OR dw.LOADNO LIKE @Search 
                    OR dw.REGNO LIKE @Search 
                    OR d.FULLNAMES LIKE @Search 
                    OR d.DRIVERSURENAME LIKE @Search 
                    OR d.DRIVERNAMES LIKE @Search
                )");
                // The trimmed text is wrapped in % so that it matches anywhere inside any listed
                // column. Because drivers is LEFT JOINed, a session with no driver row can still
                // match on its own columns.
                parameters.Add("Search", "%" + search.Trim() + "%");
            }

            // With no filters this is empty and every session is counted and listed. The summary
            // and the page share it, so their totals agree.
            string whereSql = whereClauses.Count > 0 ? "WHERE " + string.Join(" AND ", whereClauses) : "";

            // 1. Fetch Summaries
            string summarySql = $@"
                SELECT 
                    COUNT(*) AS TotalCount,
                    COUNT(CASE WHEN COALESCE(dw.SESSIONTYPE, 1) = 1 THEN 1 END) AS CounsellingCount,
                    COUNT(CASE WHEN COALESCE(dw.SESSIONTYPE, 1) = 2 THEN 1 END) AS PreTripCount,
                    COUNT(CASE WHEN COALESCE(dw.SESSIONTYPE, 1) = 3 THEN 1 END) AS PostTripCount,
                    COUNT(CASE WHEN UPPER(COALESCE(dw.FOLLOWUP, 'N')) = 'Y' AND UPPER(COALESCE(dw.COMPLETED, 'N')) != 'Y' THEN 1 END) AS PendingFollowUpCount,
                    COUNT(CASE WHEN UPPER(COALESCE(dw.COMPLETED, 'N')) = 'Y' THEN 1 END) AS CompletedCount
                FROM driverscounelling dw
                LEFT JOIN drivers d ON d.DRIVERNO = dw.DRIVERNO
                {whereSql};";

            // PendingFollowUpCount counts sessions flagged for follow-up that are not yet
            // completed. If the query yields no row, a default DTO is used instead.
            var summary = await connection.QueryFirstOrDefaultAsync<CounsellingSummaryDto>(summarySql, parameters) 
                          ?? new CounsellingSummaryDto();

            // 2. Determine Sort Clause
            string sortColumn;
            // The column name is inserted into the SQL text, so only these fixed names can reach
            // it. A null or unknown sortBy falls back to COUNSELDATE.
            switch (sortBy?.ToUpperInvariant())
            {
                case "COUNSELNO": sortColumn = "dw.COUNSELNO"; break;
                case "DRIVERNO": sortColumn = "dw.DRIVERNO"; break;
                case "SESSIONTYPE": sortColumn = "dw.SESSIONTYPE"; break;
                case "SHORTDESC": sortColumn = "dw.SHORTDESC"; break;
                case "COMPLETED": sortColumn = "dw.COMPLETED"; break;
                case "FOLLOWUP": sortColumn = "dw.FOLLOWUP"; break;
                default: sortColumn = "dw.COUNSELDATE"; break;
            }

            // Only "ASC", in any case, sorts ascending; every other value sorts descending.
            string sortDir = string.Equals(sortDirection, "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

            // 3. Fetch Paginated Counselling Records
            int offset = (page - 1) * pageSize;
            // The offset is (page − 1) × pageSize, so page 3 of 25 skips 50 rows. These parameters
            // are added after the summary query has run, since that query has no paging.
            parameters.Add("Offset", offset);
            parameters.Add("Limit", pageSize);

            // The second sort key, COUNSELNO DESC, breaks ties such as equal dates so that page
            // boundaries stay fixed. EmployeeName uses FULLNAMES when it is non-blank; otherwise
            // it joins the given names and the surname.
            string dataSql = $@"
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
                    AND sd.AUTONO = (
                        SELECT MAX(s2.AUTONO)
                        FROM scancsdrivers s2
                        WHERE s2.EMPCODE = dw.DRIVERNO AND s2.LINKNO = dw.COUNSELNO
                          AND s2.SCANTYPE IN (9, 12, 13)
                    )
                {whereSql}
                ORDER BY {sortColumn} {sortDir}, dw.COUNSELNO DESC
                LIMIT @Limit OFFSET @Offset;";

            // A session with more than one scanned document of types 9, 12 or 13 joins only the
            // one with the highest AUTONO, so each session appears once.
            var rows = await connection.QueryAsync(dataSql, parameters);

            // 4. Fetch points counts for these records
            var counselNos = rows.Select(r => (int)r.CounselNo).ToList();
            // Maps a session number to its total checklist points and the number of those points
            // not yet completed.
            var pointsCounts = new Dictionary<int, (int Total, int Pending)>();
            // When the page is empty the points query is skipped. Otherwise Dapper expands the
            // list into the IN clause.
            if (counselNos.Count > 0)
            {
                // A point counts as pending unless ISCOMPLETED is "Y", so a null value counts as
                // pending.
                var pointsSql = @"
                    SELECT 
                        COUNSELNO AS CounselNo,
                        COUNT(*) AS TotalPoints,
                        COUNT(CASE WHEN UPPER(COALESCE(ISCOMPLETED, 'N')) != 'Y' THEN 1 END) AS PendingPoints
                    FROM drivercounselpoints
                    WHERE COUNSELNO IN @CounselNos
                    GROUP BY COUNSELNO;";
                // Sessions with no points produce no row here, so they have no entry in
                // pointsCounts.
                var pointsResults = await connection.QueryAsync(pointsSql, new { CounselNos = counselNos });
                foreach (var pr in pointsResults)
                {
                    pointsCounts[(int)pr.CounselNo] = ((int)pr.TotalPoints, (int)pr.PendingPoints);
                }
            }

            var items = new List<EmployeeCounsellingDto>();
            foreach (var row in rows)
            {
                int cNo = (int)row.CounselNo;
                int sType = (int)row.SessionType;
                // A session missing from pointsCounts gets zero total and zero pending points.
                var ptsTuple = pointsCounts.TryGetValue(cNo, out var pt) ? pt : (Total: 0, Pending: 0);

                // Text columns were already defaulted to empty strings in SQL, while the four blob
                // columns go through ReadBlobString. EmployeeName falls back to DriverNo only when
                // the query returns null.
                var dto = new EmployeeCounsellingDto
                {
                    CounselNo = cNo,
                    DriverNo = (string)row.DriverNo,
                    SessionType = sType,
                    SessionTypeLabel = GetSessionTypeLabel(sType),
                    CounselDate = (DateTime?)row.CounselDate,
                    FollowUp = (string)row.FollowUp,
                    FollowUpDate = (DateTime?)row.FollowUpDate,
                    Completed = (string)row.Completed,
                    CompleteDate = (DateTime?)row.CompleteDate,
                    CompletedBy = (string)row.CompletedBy,
                    Manager = (string)row.Manager,
                    Witness = (string)row.Witness,
                    Problem = ReadBlobString(row.RawProblem),
                    Details = ReadBlobString(row.RawDetails),
                    Response = ReadBlobString(row.RawResponse),
                    CorrectiveAction = ReadBlobString(row.RawCorrectiveAction),
                    ShortDesc = (string)row.ShortDesc,
                    LoadNo = (string)row.LoadNo,
                    RegNo = (string)row.RegNo,
                    CreatedAt = (DateTime?)row.CreatedAt,
                    CreatedBy = (string)row.CreatedBy,
                    UpdatedAt = (DateTime?)row.UpdatedAt,
                    UpdatedBy = (string)row.UpdatedBy,
                    EmployeeName = (string)row.EmployeeName ?? (string)row.DriverNo,
                    DriverSurname = (string)row.DriverSurname,
                    DriverNames = (string)row.DriverNames,
                    IdNo = (string)row.IdNo,
                    CellNumber = (string)row.CellNumber,
                    CompanyName = (string)row.CompanyName,
                    PointsCount = ptsTuple.Total,
                    PendingPointsCount = ptsTuple.Pending,
                    HasDocument = (int)row.HasScannedDoc == 1
                };

                // Document stays unset unless the join found a scan of type 9, 12 or 13 linked to
                // this session.
                if (dto.HasDocument)
                {
                    int scanType = (int)row.ScannedDocScanType;
                    // When FILEDISPLAYNAME is null, the name is built from the scan number, so
                    // AutoNo 42 gives "Doc_42".
                    dto.Document = new ScannedSlipSummaryDto
                    {
                        AutoNo = (int)row.ScannedDocAutoNo,
                        ScanType = scanType,
                        ScanTypeLabel = GetScanTypeLabel(scanType),
                        FileName = (string)row.ScannedDocFileName ?? $"Doc_{row.ScannedDocAutoNo}",
                        DocDate = (DateTime?)row.ScannedDocDate
                    };
                }

                items.Add(dto);
            }

            // TotalCount repeats the summary's filtered total so the client can work out page
            // counts; for example, 60 matches at 25 per page is 3 pages.
            return Ok(new EmployeeCounsellingResponse
            {
                Items = items,
                Summary = summary,
                TotalCount = summary.TotalCount,
                Page = page,
                PageSize = pageSize
            });
        }
    }
}
