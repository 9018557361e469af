/*
 * Creates driver counselling records and refuses every delete request. Creating normalizes the
 * request's overlapping field pairs into single values and checks that the driver number exists.
 * It then inserts the header row and each discussion point inside one transaction, using the new
 * header key to link the point rows. After the commit it writes an audit entry and returns 201.
 * Deleting does no database work and returns 403 for any record number.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Database;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class EmployeeCounsellingController : ControllerBase
{
    [HttpPost]
    public async Task<IActionResult> CreateCounselling([FromBody] CreateCounsellingRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.DriverNo))
        {
            return BadRequest(new { error = "Driver number is required." });
        }

        // With no authenticated name, "Admin" is used as the creator and as the default completer
        // for the record and its points.
        var currentUserName = User?.Identity?.Name ?? "Admin";
        var now = DateTime.Now;

        // Any value outside 1 to 3 becomes 1, so a session type of 5 is stored and labelled as
        // type 1.
        int sType = request.SessionType is >= 1 and <= 3 ? request.SessionType : 1;
        var counselDate = request.CounselDate ?? now.Date;
        // FollowUp wins unless it is blank or exactly "N", which falls through to FollowupRequired
        // and then to "N". For example, FollowUp "N" with FollowupRequired "y" gives "y", and the
        // next line turns that into "Y".
        var followUp = !string.IsNullOrWhiteSpace(request.FollowUp) && request.FollowUp != "N"
            ? request.FollowUp
            : !string.IsNullOrWhiteSpace(request.FollowupRequired) ? request.FollowupRequired : "N";
        // Only a case-insensitive "Y" survives, so the column receives only "Y" or "N".
        followUp = string.Equals(followUp, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";

        var completed = string.Equals(request.Completed, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";

        // Fallback parsing for response/action/desc
        var responseText = !string.IsNullOrWhiteSpace(request.Response) ? request.Response : (request.EmployeeResponse ?? string.Empty);
        // Each pair prefers its first field when it has non-blank text, otherwise the alternate,
        // otherwise an empty string.
        var correctiveActionText = !string.IsNullOrWhiteSpace(request.CorrectiveAction) ? request.CorrectiveAction : (request.ActionAgreed ?? string.Empty);
        var shortDescText = !string.IsNullOrWhiteSpace(request.ShortDesc) ? request.ShortDesc : (request.Problem ?? string.Empty);

        using var connection = _dbConnectionFactory.CreateConnection();

        // Check if driver exists
        var driverExists = await connection.QueryFirstOrDefaultAsync<dynamic?>(
            "SELECT DRIVERNO, FULLNAMES, DRIVERNAMES, DRIVERSURENAME FROM drivers WHERE DRIVERNO = @DriverNo",
            new { DriverNo = request.DriverNo.Trim() });

        // The lookup and the insert use the trimmed driver number, but this message echoes the
        // number exactly as sent.
        if (driverExists == null)
        {
            return BadRequest(new { error = $"Employee / Driver '{request.DriverNo}' does not exist in the system." });
        }

        // Serialize structured discussion points
        var pointsJson = request.Points != null && request.Points.Count > 0
            ? JsonSerializer.Serialize(request.Points)
            : string.Empty;

        // Execute SQL insert
        const string sql = @"
                INSERT INTO driverscounelling (
                    DRIVERNO, SESSIONTYPE, COUNSELDATE, FOLLOWUP, FOLLOWUPDATE, 
                    COMPLETED, COMPLETEDATE, COMPLETEDBY, MANAGER, WITNESS, 
                    PROBLEM, DETAILS, RESPONSE, CORRECTIVEACTION, SHORTDESC, 
                    LOADNO, REGNO, POINTSJSON, CREATEDAT, CREATEDBY
                ) VALUES (
                    @DriverNo, @SessionType, @CounselDate, @FollowUp, @FollowUpDate,
                    @Completed, @CompleteDate, @CompletedBy, @Manager, @Witness,
                    @Problem, @Details, @Response, @CorrectiveAction, @ShortDesc,
                    @LoadNo, @RegNo, @PointsJson, @CreatedAt, @CreatedBy
                );
                SELECT LAST_INSERT_ID();";

        // BeginTransaction needs an open connection, so it is opened here rather than left to
        // Dapper's per-call opening.
        if (connection.State != ConnectionState.Open)
        {
            connection.Open();
        }
        // If an exception occurs before Commit, disposing this transaction discards the header and
        // any points already inserted.
        using var transaction = connection.BeginTransaction();

        // The scalar result is the value returned by SELECT LAST_INSERT_ID(), the new header's
        // key, which links the points, the audit entry and the response. A completed record with
        // no CompleteDate gets the current time, and an incomplete one stores a null date and an
        // empty CompletedBy.
        var counselNo = await connection.ExecuteScalarAsync<int>(sql, new
        {
            DriverNo = request.DriverNo.Trim(),
            SessionType = sType,
            CounselDate = counselDate,
            FollowUp = followUp,
            FollowUpDate = request.FollowUpDate,
            Completed = completed,
            CompleteDate = completed == "Y" ? (request.CompleteDate ?? now) : (DateTime?)null,
            CompletedBy = completed == "Y" ? Truncate(request.CompletedBy ?? currentUserName, 50) : string.Empty,
            Manager = Truncate((request.Manager ?? string.Empty).Trim(), 100),
            Witness = Truncate((request.Witness ?? string.Empty).Trim(), 50),
            Problem = request.Problem ?? string.Empty,
            Details = request.Details ?? string.Empty,
            Response = responseText,
            CorrectiveAction = correctiveActionText,
            ShortDesc = Truncate(shortDescText.Trim(), 100),
            LoadNo = Truncate((request.LoadNo ?? string.Empty).Trim(), 25),
            RegNo = Truncate((request.RegNo ?? string.Empty).Trim(), 20),
            PointsJson = pointsJson,
            CreatedAt = now,
            CreatedBy = Truncate(currentUserName, 50)
        }, transaction);

        // Insert structured points into drivercounselpoints table
        if (request.Points != null && request.Points.Count > 0)
        {
            // Point numbers start at 1 and follow the order of the request list.
            var pNum = 1;
            foreach (var point in request.Points)
            {
                // Point flags are normalized the same way as the header's, so anything but "Y"
                // becomes "N".
                var isPointCompleted = string.Equals(point.IsCompleted, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
                var isFollowUpReq = string.Equals(point.FollowUpRequired, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";

                const string pointSql = @"
                        INSERT INTO drivercounselpoints (
                            COUNSELNO, POINTNO, CATEGORY, DISCUSSIONPOINT, EMPLOYEERESPONSE, 
                            ACTIONREQUIRED, FOLLOWUPREQUIRED, FOLLOWUPDATE, ISCOMPLETED, 
                            COMPLETEDDATE, COMPLETEDBY, CREATEDAT
                        ) VALUES (
                            @CounselNo, @PointNo, @Category, @DiscussionPoint, @EmployeeResponse,
                            @ActionRequired, @FollowUpRequired, @FollowUpDate, @IsCompleted,
                            @CompletedDate, @CompletedBy, @CreatedAt
                        );";

                // Each point is a separate statement in the header's transaction, so a failure
                // partway rolls back the header and the earlier points.
                await connection.ExecuteAsync(pointSql, new
                {
                    CounselNo = counselNo,
                    PointNo = pNum++,
                    Category = string.IsNullOrWhiteSpace(point.Category) ? "General" : point.Category.Trim(),
                    DiscussionPoint = (point.DiscussionPoint ?? string.Empty).Trim(),
                    EmployeeResponse = (point.EmployeeResponse ?? string.Empty).Trim(),
                    ActionRequired = (point.ActionRequired ?? string.Empty).Trim(),
                    FollowUpRequired = isFollowUpReq,
                    FollowUpDate = point.FollowUpDate,
                    IsCompleted = isPointCompleted,
                    CompletedDate = isPointCompleted == "Y" ? (point.CompletedDate ?? now) : (DateTime?)null,
                    CompletedBy = isPointCompleted == "Y" ? (point.CompletedBy ?? currentUserName) : string.Empty,
                    CreatedAt = now
                }, transaction);
            }
        }

        // The audit call runs after the commit, so an audit failure does not undo the saved
        // record.
        transaction.Commit();

        // The audit entry has no old value, and the request is the new value. Its summary quotes
        // the raw ShortDesc, not the fallback text that was stored.
        await _auditService.LogAsync(
            "driverscounelling",
            counselNo.ToString(),
            "CREATE",
            HttpContext,
            null,
            request,
            $"Recorded {GetSessionTypeLabel(sType)} #{counselNo} for Employee {request.DriverNo}: '{request.ShortDesc}'");

        // The Location header is built from GetCounsellingById with counselNo as the route value.
        return CreatedAtAction(nameof(GetCounsellingById), new { counselNo }, new { CounselNo = counselNo, Message = $"{GetSessionTypeLabel(sType)} #{counselNo} created successfully." });
    }

    /// <summary>
    /// The int constraint means a non-numeric id does not match this route.
    /// </summary>
    [HttpDelete("{counselNo:int}")]
    public Task<IActionResult> DeleteCounselling(int counselNo)
    {
        // The result does not depend on counselNo, and no query runs, so even a nonexistent record
        // gets 403.
        return Task.FromResult<IActionResult>(StatusCode(StatusCodes.Status403Forbidden,
            new { error = "Employee counselling, pre-trip briefing, and post-trip debriefing records are permanent operational safety logs and cannot be deleted from the system." }));
    }
}
