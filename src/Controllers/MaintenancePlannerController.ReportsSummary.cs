/*
 * Builds the dashboard summary of maintenance schedules. Three aggregate SQL queries over
 * maintenance_schedules each return one row of counts, and two of them also check jobcards. They
 * run one after another on a single connection. Their columns are copied into a
 * PlannedMaintenanceReportsSummaryDto, and zero fills in for any missing value.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using System;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenancePlannerController : ControllerBase
{
    /// <summary>
    /// The endpoint takes no parameters, so the queries put no date or site filter on the schedules
    /// they count.
    /// </summary>
    [HttpGet("reports/summary")]
    public async Task<IActionResult> GetReportsSummary()
    {
        // The connection is disposed when the method returns, so all three queries are awaited
        // before that, one at a time.
        using var connection = _dbConnectionFactory.CreateConnection();
        
        // 1. In-Progress Logic: count in-progress maintenance schedules and those whose estimated end date has passed
        var inProgressSql = @"
                SELECT 
                    COUNT(*) as TotalCount,
                    SUM(CASE WHEN ms.est_endat IS NOT NULL AND NOW() > ms.est_endat THEN 1 ELSE 0 END) as OverdueCount
                FROM maintenance_schedules ms
                WHERE (
                    UPPER(COALESCE(ms.status, 'PLANNED')) IN ('IN_PROGRESS', 'IN PROGRESS', 'ACTIVE')
                    OR (
                        ms.startat IS NOT NULL 
                        AND UPPER(COALESCE(ms.status, 'PLANNED')) NOT IN ('COMPLETED', 'CANCELLED', 'SKIPPED')
                    )
                )";

        // 2. Jobcards Incomplete Logic: COMPLETED maintenance schedules with no jobcards or with open jobcards
        var jobcardsIncompleteSql = @"
                SELECT 
                    COUNT(*) as TotalIncomplete,
                    SUM(CASE WHEN NOT EXISTS (SELECT 1 FROM jobcards j WHERE j.maintenancescheduleid = ms.autono AND COALESCE(j.JOBCARDCANCEL, 'N') != 'Y') THEN 1 ELSE 0 END) as NoJobcardsCount,
                    SUM(CASE WHEN EXISTS (SELECT 1 FROM jobcards j WHERE j.maintenancescheduleid = ms.autono AND COALESCE(j.JOBCARDCANCEL, 'N') != 'Y' AND COALESCE(j.COMPLETED, 'N') != 'Y') THEN 1 ELSE 0 END) as OpenJobcardsCount
                FROM maintenance_schedules ms
                WHERE UPPER(COALESCE(ms.status, '')) = 'COMPLETED'
                  AND (
                    NOT EXISTS (
                        SELECT 1 FROM jobcards j 
                        WHERE j.maintenancescheduleid = ms.autono AND COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'
                    )
                    OR EXISTS (
                        SELECT 1 FROM jobcards j 
                        WHERE j.maintenancescheduleid = ms.autono 
                          AND COALESCE(j.JOBCARDCANCEL, 'N') != 'Y' 
                          AND COALESCE(j.COMPLETED, 'N') != 'Y'
                    )
                  )";

        // 3. Skipped and Cancelled Logic: Skipped, Cancelled, or PLANNED (startat IS NULL) overdue past current date
        var skippedSql = @"
                SELECT 
                    COUNT(*) as TotalCount,
                    SUM(CASE WHEN UPPER(COALESCE(ms.status, '')) = 'SKIPPED' THEN 1 ELSE 0 END) as SkippedCount,
                    SUM(CASE WHEN UPPER(COALESCE(ms.status, '')) = 'CANCELLED' THEN 1 ELSE 0 END) as CancelledCount,
                    SUM(CASE WHEN UPPER(COALESCE(ms.status, 'PLANNED')) = 'PLANNED' AND ms.startat IS NULL AND COALESCE(ms.est_endat, ms.est_startat, ms.scheduledate) < CURRENT_DATE() THEN 1 ELSE 0 END) as MissedDueDateCount
                FROM maintenance_schedules ms
                WHERE (
                    UPPER(COALESCE(ms.status, '')) IN ('SKIPPED', 'CANCELLED')
                    OR (
                        UPPER(COALESCE(ms.status, 'PLANNED')) = 'PLANNED'
                        AND ms.startat IS NULL
                        AND COALESCE(ms.est_endat, ms.est_startat, ms.scheduledate) < CURRENT_DATE()
                    )
                )";

        // A null status is read as PLANNED, so a row with a null status and a startat counts as in
        // progress. A PLANNED row without a startat, whose first non-null of est_endat,
        // est_startat and scheduledate is before today, counts in MissedDueDateCount instead. SUM
        // returns NULL when no row matches, and the ?? 0 below turns that into 0.
        var inProgressStats = await connection.QueryFirstOrDefaultAsync(inProgressSql);
        // Jobcards with JOBCARDCANCEL = 'Y' are ignored. A completed schedule either has no live
        // jobcards or has live ones, so NoJobcardsCount and OpenJobcardsCount never overlap and
        // add up to TotalIncomplete. For example, 3 schedules without jobcards plus 2 with an open
        // one gives 5.
        var jobcardsStats = await connection.QueryFirstOrDefaultAsync(jobcardsIncompleteSql);
        // The three SUM columns split the matched rows by status, so together they equal
        // TotalCount, which is not copied into the summary.
        var cancelledStats = await connection.QueryFirstOrDefaultAsync(skippedSql);

        // Each column comes back as a dynamic value whose numeric type depends on the database
        // driver, so Convert.ToInt32 brings it to int. The ?. and ?? 0 cover a missing row or a
        // NULL sum. TotalIncurredCostOnOpenJobcards is set to zero without any query.
        var summary = new PlannedMaintenanceReportsSummaryDto
        {
            InProgressCount = Convert.ToInt32(inProgressStats?.TotalCount ?? 0),
            InProgressOverdueCount = Convert.ToInt32(inProgressStats?.OverdueCount ?? 0),
            JobcardsIncompleteCount = Convert.ToInt32(jobcardsStats?.TotalIncomplete ?? 0),
            NoJobcardsCount = Convert.ToInt32(jobcardsStats?.NoJobcardsCount ?? 0),
            OpenJobcardsCount = Convert.ToInt32(jobcardsStats?.OpenJobcardsCount ?? 0),
            SkippedCount = Convert.ToInt32(cancelledStats?.SkippedCount ?? 0),
            CancelledCount = Convert.ToInt32(cancelledStats?.CancelledCount ?? 0),
            MissedDueDateCount = Convert.ToInt32(cancelledStats?.MissedDueDateCount ?? 0),
            TotalIncurredCostOnOpenJobcards = 0m
        };

        return Ok(summary);
    }
}
