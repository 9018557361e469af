/*
 * Updates one counselling session and, when the request carries a point list, replaces that
 * session's discussion points. The stored row is loaded first, both to return 404 when it is
 * absent and to supply fallbacks for session type, counsel date and the audit entry. Request
 * fields that come in two alternative spellings are merged, Y/N flags are normalised, and the
 * merged values go into a single UPDATE. Point rows are then deleted and reinserted in a
 * transaction, after which the change is audited and a message built from the session-type label
 * is returned.
 */
using System;
using System.Data;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class EmployeeCounsellingController : ControllerBase
    {
        /// <summary>
        /// Besides the 404 for an unknown counselNo, nothing here rejects bad input: out-of-range
        /// or blank values fall back to stored values or defaults.
        /// </summary>
        [HttpPut("sessions/{counselNo}")]
        public async Task<IActionResult> UpdateSession(int counselNo, [FromBody] UpdateCounsellingRequest request)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The row is read as a dynamic object, so the SESSIONTYPE, COUNSELDATE and DRIVERNO
            // columns used later are resolved at run time by name.
            var existing = await connection.QueryFirstOrDefaultAsync(
                @"SELECT * FROM driverscounelling WHERE COUNSELNO = @CounselNo", new { CounselNo = counselNo });

            if (existing == null)
                return NotFound(new { message = $"Session #{counselNo} was not found." });

            // An unauthenticated caller, or one with no name, is recorded as "Admin".
            var updatedBy = User?.Identity?.Name ?? "Admin";
            // A single timestamp is used for UPDATEDAT, default completion dates and every point's
            // CREATEDAT, so all rows from one call match.
            var updatedAt = DateTime.Now;

            // Only types 1 to 3 are accepted; a request value of 0 or 7 keeps the stored type,
            // while 2 replaces it.
            int sessionType = request.SessionType >= 1 && request.SessionType <= 3
                ? request.SessionType
                : (int)existing.SESSIONTYPE;

            // FollowUp takes priority unless blank or exactly "N"; e.g. FollowUp "N" with
            // FollowupRequired "y" gives "y", which becomes "Y" below.
            var followUpFlag = !string.IsNullOrWhiteSpace(request.FollowUp) && request.FollowUp != "N"
                ? request.FollowUp
                : (!string.IsNullOrWhiteSpace(request.FollowupRequired) ? request.FollowupRequired : "N");
            // Any flag other than a case-insensitive "Y" becomes "N", so "yes" is stored as "N".
            var followUp = string.Equals(followUpFlag, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
            var completed = string.Equals(request.Completed, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
            // The fallback field is not checked for whitespace, so a blank Response with an
            // EmployeeResponse of "  " stores the spaces.
            var response = !string.IsNullOrWhiteSpace(request.Response)
                ? request.Response
                : (request.EmployeeResponse ?? string.Empty);
            var correctiveAction = !string.IsNullOrWhiteSpace(request.CorrectiveAction)
                ? request.CorrectiveAction
                : (request.ActionAgreed ?? string.Empty);
            var shortDesc = !string.IsNullOrWhiteSpace(request.ShortDesc)
                ? request.ShortDesc
                : (request.Problem ?? string.Empty);

            // A completion date and CompletedBy are only kept when completed is "Y", defaulting to
            // now and the current user; otherwise they are cleared. FOLLOWUPDATE is written as
            // sent even when FOLLOWUP is "N". POINTSJSON is empty for a null or empty point list.
            await connection.ExecuteAsync(@"
                UPDATE driverscounelling SET
                    SESSIONTYPE = @SessionType,
                    COUNSELDATE = @CounselDate,
                    FOLLOWUP = @FollowUp,
                    FOLLOWUPDATE = @FollowUpDate,
                    COMPLETED = @Completed,
                    COMPLETEDATE = @CompleteDate,
                    COMPLETEDBY = @CompletedBy,
                    MANAGER = @Manager,
                    WITNESS = @Witness,
                    PROBLEM = @Problem,
                    DETAILS = @Details,
                    RESPONSE = @Response,
                    CORRECTIVEACTION = @CorrectiveAction,
                    SHORTDESC = @ShortDesc,
                    LOADNO = @LoadNo,
                    REGNO = @RegNo,
                    POINTSJSON = @PointsJson,
                    UPDATEDAT = @UpdatedAt,
                    UPDATEDBY = @UpdatedBy
                WHERE COUNSELNO = @CounselNo;",
                new
                {
                    CounselNo = counselNo,
                    SessionType = sessionType,
                    CounselDate = request.CounselDate ?? (DateTime?)existing.COUNSELDATE,
                    FollowUp = followUp,
                    FollowUpDate = request.FollowUpDate,
                    Completed = completed,
                    CompleteDate = completed == "Y" ? (request.CompleteDate ?? updatedAt) : (DateTime?)null,
                    CompletedBy = completed == "Y" ? Truncate(request.CompletedBy ?? updatedBy, 50) : string.Empty,
                    Manager = Truncate((request.Manager ?? string.Empty).Trim(), 100),
                    Witness = Truncate((request.Witness ?? string.Empty).Trim(), 50),
                    Problem = request.Problem ?? string.Empty,
                    Details = request.Details ?? string.Empty,
                    Response = response,
                    CorrectiveAction = correctiveAction,
                    ShortDesc = Truncate(shortDesc.Trim(), 100),
                    LoadNo = Truncate((request.LoadNo ?? string.Empty).Trim(), 25),
                    RegNo = Truncate((request.RegNo ?? string.Empty).Trim(), 20),
                    PointsJson = request.Points != null && request.Points.Count > 0
                        ? JsonSerializer.Serialize(request.Points)
                        : string.Empty,
                    UpdatedAt = updatedAt,
                    UpdatedBy = Truncate(updatedBy, 50)
                });

            // A null Points list leaves the stored point rows untouched, while an empty list
            // deletes all of them and inserts none.
            if (request.Points != null)
            {
                // The old points are removed before the new ones are inserted, inside one
                // transaction, so a failed insert rolls back to the points stored before.
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                // Only the point rows belong to this transaction; the session row was already
                // written by the UPDATE above.
                using var transaction = connection.BeginTransaction();
                await connection.ExecuteAsync(
                    "DELETE FROM drivercounselpoints WHERE COUNSELNO = @CounselNo",
                    new { CounselNo = counselNo }, transaction);

                // Points are renumbered from 1 in request order, so three points become POINTNO 1,
                // 2 and 3 on every save.
                var pointNo = 1;
                foreach (var point in request.Points)
                {
                    // Point flags use the same rule as the session flags: only a case-insensitive
                    // "Y" counts.
                    var pointCompleted = string.Equals(point.IsCompleted, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
                    var pointFollowUp = string.Equals(point.FollowUpRequired, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";

                    await connection.ExecuteAsync(@"
                        INSERT INTO drivercounselpoints (
                            COUNSELNO, POINTNO, CATEGORY, DISCUSSIONPOINT, EMPLOYEERESPONSE, 
                            ACTIONREQUIRED, FOLLOWUPREQUIRED, FOLLOWUPDATE, ISCOMPLETED, 
                            COMPLETEDDATE, COMPLETEDBY, CREATEDAT
                        ) VALUES (
                            @CounselNo, @PointNo, @Category, @DiscussionPoint, @EmployeeResponse,
                            @ActionRequired, @FollowUpRequired, @FollowUpDate, @IsCompleted,
                            @CompletedDate, @CompletedBy, @CreatedAt
                        );",
                        new
                        {
                            CounselNo = counselNo,
                            PointNo = pointNo++,
                            Category = string.IsNullOrWhiteSpace(point.Category) ? "General" : point.Category.Trim(),
                            DiscussionPoint = (point.DiscussionPoint ?? string.Empty).Trim(),
                            EmployeeResponse = (point.EmployeeResponse ?? string.Empty).Trim(),
                            ActionRequired = (point.ActionRequired ?? string.Empty).Trim(),
                            FollowUpRequired = pointFollowUp,
                            FollowUpDate = point.FollowUpDate,
                            IsCompleted = pointCompleted,
                            CompletedDate = pointCompleted == "Y" ? (point.CompletedDate ?? updatedAt) : (DateTime?)null,
                            CompletedBy = pointCompleted == "Y" ? (point.CompletedBy ?? updatedBy) : string.Empty,
                            CreatedAt = updatedAt
                        }, transaction);
                }
                // Without this commit, disposing the transaction would discard both the delete and
                // the inserts.
                transaction.Commit();
            }

            // The audit receives the stored row as it was before the update together with the raw
            // request, not the merged and normalised values.
            await _auditService.LogAsync(
                "driverscounelling",
                counselNo.ToString(),
                "UPDATE",
                HttpContext,
                existing,
                request,
                $"Updated {GetSessionTypeLabel(sessionType)} #{counselNo} for Employee {existing.DRIVERNO}");

            // The label comes from the resolved sessionType, so a rejected type in the request
            // still yields the stored type's label.
            return Ok(new { message = $"{GetSessionTypeLabel(sessionType)} #{counselNo} updated successfully." });
        }
    }
}
