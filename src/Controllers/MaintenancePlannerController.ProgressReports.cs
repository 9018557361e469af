/*
 * Serves two maintenance-planner reports, each built the same way: a filtered SQL query over
 * maintenance_schedules run through Dapper, then a second query that fetches the non-cancelled job
 * cards for the returned schedule ids. The job cards are grouped by schedule id and attached to
 * each row. Each row is then projected into a report DTO with computed fields. The in-progress
 * report measures elapsed time, delay or time left, and percent progress against the estimated
 * window. The incomplete-jobcards report labels completed schedules that have no job cards or
 * still have open ones. Both queries in a method share one connection, which is created per call
 * and disposed when the method returns.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenancePlannerController : ControllerBase
{
    /// <summary>
    /// Returns schedules that are under way, optionally filtered by effective start date, fleet or
    /// registration text, vehicle type and supplier, ordered by effective start, earliest first.
    /// </summary>
    [HttpGet("reports/in-progress")]
    public async Task<IActionResult> GetInProgressReport(
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null,
        [FromQuery] string? fleetNo = null,
        [FromQuery] string? vehicleType = null,
        [FromQuery] string? supplierId = null)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // A null status counts as PLANNED. A row qualifies if its status is one of the in-progress
        // spellings, or if it has an actual start and is not in a terminal status. So a
        // null-status row with startat set is included, and one without startat is not.
        var query = @"
                SELECT 
                    ms.autono as Id,
                    ms.fleetno as FleetNo,
                    ms.regno as RegNo,
                    ms.vehicletype as VehicleType,
                    ms.scheduledate as ScheduleDate,
                    ms.servicetypeid as ServiceTypeId,
                    ms.servicetypename as ServiceTypeName,
                    ms.status as Status,
                    ms.notes as Notes,
                    ms.estimatedkilos as EstimatedKilos,
                    ms.supplierid as SupplierId,
                    ms.suppliername as SupplierName,
                    ms.startat as StartAt,
                    ms.endat as EndAt,
                    ms.est_startat as EstStartAt,
                    ms.est_endat as EstEndAt,
                    ms.trailera_fleetno as TrailerAFleetNo,
                    ms.trailera_regno as TrailerARegNo,
                    ms.trailerb_fleetno as TrailerBFleetNo,
                    ms.trailerb_regno as TrailerBRegNo,
                    ms.createdby as CreatedBy,
                    ms.createddate as CreatedDate,
                    ms.updateddate as UpdatedDate
                FROM maintenance_schedules ms
                WHERE (
                    UPPER(COALESCE(ms.status, 'PLANNED')) IN ('IN_PROGRESS', 'IN PROGRESS', 'ACTIVE')
                    OR (
                        ms.startat IS NOT NULL 
                        AND UPPER(COALESCE(ms.status, 'PLANNED')) NOT IN ('COMPLETED', 'CANCELLED', 'SKIPPED')
                    )
                )";

        // Each optional filter adds a WHERE clause and its named parameter together, so user text
        // reaches SQL only as parameter values.
        var parameters = new DynamicParameters();

        if (fromDate.HasValue)
        {
            // The effective start is the actual start, else the estimated start, else the schedule
            // date. The same fallback drives the ORDER BY and the elapsed-time start below, so
            // filtering, sorting and display agree.
            query += " AND COALESCE(ms.startat, ms.est_startat, ms.scheduledate) >= @FromDate";
            // Dropping the time makes fromDate include its whole day from midnight.
            parameters.Add("FromDate", fromDate.Value.Date);
        }

        if (toDate.HasValue)
        {
            query += " AND COALESCE(ms.startat, ms.est_startat, ms.scheduledate) <= @ToDate";
            // Moves the bound to the last second of the chosen day, so a toDate given as 14:00
            // still admits rows at 23:59:59 that day.
            parameters.Add("ToDate", toDate.Value.Date.AddDays(1).AddSeconds(-1));
        }

        if (!string.IsNullOrWhiteSpace(fleetNo))
        {
            query += " AND (ms.fleetno LIKE @FleetPattern OR ms.regno LIKE @FleetPattern)";
            // Wrapping the trimmed text in % gives a substring match against either the fleet
            // number or the registration.
            parameters.Add("FleetPattern", $"%{fleetNo.Trim()}%");
        }

        // A blank value or ALL in any letter case disables the filter. Otherwise both sides are
        // uppercased, giving a case-insensitive exact match.
        if (!string.IsNullOrWhiteSpace(vehicleType) && !vehicleType.Equals("ALL", StringComparison.OrdinalIgnoreCase))
        {
            query += " AND UPPER(ms.vehicletype) = @VehicleType";
            parameters.Add("VehicleType", vehicleType.Trim().ToUpper());
        }

        if (!string.IsNullOrWhiteSpace(supplierId) && !supplierId.Equals("ALL", StringComparison.OrdinalIgnoreCase))
        {
            query += " AND ms.supplierid = @SupplierId";
            parameters.Add("SupplierId", supplierId.Trim());
        }

        query += " ORDER BY COALESCE(ms.startat, ms.est_startat, ms.scheduledate) ASC";

        // Dapper maps each column to the DTO property named by its alias.
        var rawItems = await connection.QueryAsync<MaintenanceScheduleDto>(query, parameters);
        var items = rawItems.ToList();

        // Fetch the jobcards linked to these services
        if (items.Count > 0)
        {
            var scheduleIds = items.Select(x => x.Id).ToList();
            // Cancelled job cards are left out, and a null cancel flag counts as not cancelled.
            // The LEFT JOIN keeps cards whose type has no match, leaving JobTypeName null.
            const string linkedJobcardsQuery = @"
                    SELECT 
                        j.JOBCARDNO as JobCardNo,
                        j.maintenancescheduleid as MaintenanceScheduleId,
                        j.JOBCARDDATE as JobCardDate,
                        j.COMPLETED as Completed,
                        j.JOBCARDTYPE as JobCardType,
                        jt.description as JobTypeName,
                        j.TOTALCOSTINCL as TotalCostIncl,
                        j.FLEETNO as FleetNo,
                        j.TRUCKREGNO as TruckRegNo
                    FROM jobcards j
                    LEFT JOIN jobcardtypes jt ON j.JOBCARDTYPE = jt.autono
                    WHERE j.maintenancescheduleid IN @ScheduleIds AND COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'
                    ORDER BY j.JOBCARDNO ASC";

            // Dapper expands IN @ScheduleIds into one parameter per id in the list.
            var linkedJobCardsRaw = await connection.QueryAsync<LinkedJobCardDto>(linkedJobcardsQuery, new { ScheduleIds = scheduleIds });
            var linkedJobCards = linkedJobCardsRaw.ToList();

            // Group by schedule ID
            var groupedJobCards = linkedJobCards
                .GroupBy(j => j.MaintenanceScheduleId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // GroupBy keeps the JOBCARDNO order within each group. Schedules with no cards keep
            // whatever LinkedJobCards value they were constructed with.
            foreach (var item in items)
            {
                if (groupedJobCards.TryGetValue(item.Id, out var links))
                {
                    item.LinkedJobCards = links;
                }
            }
        }

        // One snapshot of local time is taken so that every row is measured against the same
        // instant.
        var now = DateTime.Now;

        var result = items.Select(item =>
        {
            // ScheduleDate is the final fallback, so start always has a value. A start in the
            // future gives zero elapsed time rather than a negative span.
            var start = item.StartAt ?? item.EstStartAt ?? item.ScheduleDate;
            var elapsedTimeSpan = now > start ? now - start : TimeSpan.Zero;
            var elapsedHours = Math.Round(elapsedTimeSpan.TotalHours, 1);

            string elapsedText;
            // Spans of a day or more show days and hours, and shorter ones show hours and minutes.
            // For example, 27 hours 30 minutes gives "1d 3h", and 5 hours 20 minutes gives "5h
            // 20m".
            if (elapsedTimeSpan.TotalDays >= 1)
            {
                elapsedText = $"{(int)elapsedTimeSpan.TotalDays}d {elapsedTimeSpan.Hours}h";
            }
            else
            {
                elapsedText = $"{elapsedTimeSpan.Hours}h {elapsedTimeSpan.Minutes}m";
            }

            bool isOverdue = false;
            double delayHours = 0;
            string delayText = "On Schedule";

            // A row is overdue only once now passes the estimated end. Two and a half hours past
            // it gives DelayHours 2.5 and "Delayed by 2h 30m". With no estimated end the row stays
            // "On Schedule" with zero delay.
            if (item.EstEndAt.HasValue && now > item.EstEndAt.Value)
            {
                isOverdue = true;
                var delaySpan = now - item.EstEndAt.Value;
                delayHours = Math.Round(delaySpan.TotalHours, 1);
                delayText = delaySpan.TotalDays >= 1 
                    ? $"Delayed by {(int)delaySpan.TotalDays}d {delaySpan.Hours}h" 
                    : $"Delayed by {delaySpan.Hours}h {delaySpan.Minutes}m";
            }
            else if (item.EstEndAt.HasValue)
            {
                // Before the estimated end, the text shows the time left in the same day-or-hour
                // format.
                var remainingSpan = item.EstEndAt.Value - now;
                delayText = remainingSpan.TotalDays >= 1
                    ? $"{(int)remainingSpan.TotalDays}d {remainingSpan.Hours}h left"
                    : $"{remainingSpan.Hours}h {remainingSpan.Minutes}m left";
            }

            double? progressPercent = null;
            // Progress needs both estimates and an end after the start. With a 10-hour window and
            // 4 hours elapsed it is 40. Before the estimated start it clamps to 0, and after the
            // estimated end to 100.
            if (item.EstStartAt.HasValue && item.EstEndAt.HasValue && item.EstEndAt.Value > item.EstStartAt.Value)
            {
                var estMinutes = (item.EstEndAt.Value - item.EstStartAt.Value).TotalMinutes;
                var elapsedMinutes = (now - item.EstStartAt.Value).TotalMinutes;
                if (estMinutes > 0)
                {
                    progressPercent = Math.Min(100, Math.Max(0, Math.Round((elapsedMinutes / estMinutes) * 100, 0)));
                }
            }

            // The incurred cost is the sum over the attached non-cancelled job cards, and the sum
            // of an empty list is zero.
            var totalIncurredCost = item.LinkedJobCards.Sum(j => j.TotalCostIncl);

            // A blank status is reported as IN_PROGRESS, including null-status rows that qualified
            // only through their actual start.
            return new PlannedMaintenanceInProgressReportDto
            {
                Id = item.Id,
                FleetNo = item.FleetNo,
                RegNo = item.RegNo,
                VehicleType = item.VehicleType,
                ScheduleDate = item.ScheduleDate,
                ServiceTypeId = item.ServiceTypeId,
                ServiceTypeName = item.ServiceTypeName,
                Status = string.IsNullOrWhiteSpace(item.Status) ? "IN_PROGRESS" : item.Status,
                Notes = item.Notes,
                EstimatedKilos = item.EstimatedKilos,
                SupplierId = item.SupplierId,
                SupplierName = item.SupplierName,
                StartAt = item.StartAt,
                EndAt = item.EndAt,
                EstStartAt = item.EstStartAt,
                EstEndAt = item.EstEndAt,
                TrailerAFleetNo = item.TrailerAFleetNo,
                TrailerARegNo = item.TrailerARegNo,
                TrailerBFleetNo = item.TrailerBFleetNo,
                TrailerBRegNo = item.TrailerBRegNo,
                CreatedBy = item.CreatedBy,
                CreatedDate = item.CreatedDate,
                UpdatedDate = item.UpdatedDate,
                LinkedJobCards = item.LinkedJobCards,
                ElapsedHours = elapsedHours,
                ElapsedText = elapsedText,
                IsOverdue = isOverdue,
                DelayHours = delayHours,
                DelayText = delayText,
                ProgressPercent = progressPercent,
                TotalIncurredCost = totalIncurredCost
            };
        }).ToList();

        // The list is fully materialised before it is returned, so the response holds every row
        // computed against the single now snapshot.
        return Ok(result);
    }

    /// <summary>
    /// Lists completed schedules whose job-card paperwork is unfinished, optionally filtered by
    /// effective completion date, fleet, vehicle type, supplier and issue type.
    /// </summary>
    [HttpGet("reports/jobcards-incomplete")]
    public async Task<IActionResult> GetJobcardsIncompleteReport(
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null,
        [FromQuery] string? fleetNo = null,
        [FromQuery] string? vehicleType = null,
        [FromQuery] string? supplierId = null,
        [FromQuery] string? issueFilter = null)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // Only rows with status COMPLETED qualify, since a null status becomes an empty string
        // that never matches. They must also have either no non-cancelled job card, or at least
        // one non-cancelled card whose COMPLETED flag is not Y, with null counting as open.
        var query = @"
                SELECT 
                    ms.autono as Id,
                    ms.fleetno as FleetNo,
                    ms.regno as RegNo,
                    ms.vehicletype as VehicleType,
                    ms.scheduledate as ScheduleDate,
                    ms.servicetypeid as ServiceTypeId,
                    ms.servicetypename as ServiceTypeName,
                    ms.status as Status,
                    ms.notes as Notes,
                    ms.estimatedkilos as EstimatedKilos,
                    ms.supplierid as SupplierId,
                    ms.suppliername as SupplierName,
                    ms.startat as StartAt,
                    ms.endat as EndAt,
                    ms.est_startat as EstStartAt,
                    ms.est_endat as EstEndAt,
                    ms.trailera_fleetno as TrailerAFleetNo,
                    ms.trailera_regno as TrailerARegNo,
                    ms.trailerb_fleetno as TrailerBFleetNo,
                    ms.trailerb_regno as TrailerBRegNo,
                    ms.createdby as CreatedBy,
                    ms.createddate as CreatedDate,
                    ms.updateddate as UpdatedDate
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

        var parameters = new DynamicParameters();

        if (fromDate.HasValue)
        {
            // Here the date filter uses the effective completion date: actual end, else actual
            // start, else schedule date.
            query += " AND COALESCE(ms.endat, ms.startat, ms.scheduledate) >= @FromDate";
            parameters.Add("FromDate", fromDate.Value.Date);
        }

        if (toDate.HasValue)
        {
            query += " AND COALESCE(ms.endat, ms.startat, ms.scheduledate) <= @ToDate";
            parameters.Add("ToDate", toDate.Value.Date.AddDays(1).AddSeconds(-1));
        }

        if (!string.IsNullOrWhiteSpace(fleetNo))
        {
            query += " AND (ms.fleetno LIKE @FleetPattern OR ms.regno LIKE @FleetPattern)";
            parameters.Add("FleetPattern", $"%{fleetNo.Trim()}%");
        }

        if (!string.IsNullOrWhiteSpace(vehicleType) && !vehicleType.Equals("ALL", StringComparison.OrdinalIgnoreCase))
        {
            query += " AND UPPER(ms.vehicletype) = @VehicleType";
            parameters.Add("VehicleType", vehicleType.Trim().ToUpper());
        }

        if (!string.IsNullOrWhiteSpace(supplierId) && !supplierId.Equals("ALL", StringComparison.OrdinalIgnoreCase))
        {
            query += " AND ms.supplierid = @SupplierId";
            parameters.Add("SupplierId", supplierId.Trim());
        }

        // The newest completions come first.
        query += " ORDER BY COALESCE(ms.endat, ms.startat, ms.scheduledate) DESC";

        var rawItems = await connection.QueryAsync<MaintenanceScheduleDto>(query, parameters);
        var items = rawItems.ToList();

        // This attaches job cards in the same way as the in-progress report. Only non-cancelled
        // cards are loaded, so the open-card check below sees the same set as the SQL filter.
        if (items.Count > 0)
        {
            var scheduleIds = items.Select(x => x.Id).ToList();
            const string linkedJobcardsQuery = @"
                    SELECT 
                        j.JOBCARDNO as JobCardNo,
                        j.maintenancescheduleid as MaintenanceScheduleId,
                        j.JOBCARDDATE as JobCardDate,
                        j.COMPLETED as Completed,
                        j.JOBCARDTYPE as JobCardType,
                        jt.description as JobTypeName,
                        j.TOTALCOSTINCL as TotalCostIncl,
                        j.FLEETNO as FleetNo,
                        j.TRUCKREGNO as TruckRegNo
                    FROM jobcards j
                    LEFT JOIN jobcardtypes jt ON j.JOBCARDTYPE = jt.autono
                    WHERE j.maintenancescheduleid IN @ScheduleIds AND COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'
                    ORDER BY j.JOBCARDNO ASC";

            var linkedJobCardsRaw = await connection.QueryAsync<LinkedJobCardDto>(linkedJobcardsQuery, new { ScheduleIds = scheduleIds });
            var linkedJobCards = linkedJobCardsRaw.ToList();

            var groupedJobCards = linkedJobCards
                .GroupBy(j => j.MaintenanceScheduleId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var item in items)
            {
                if (groupedJobCards.TryGetValue(item.Id, out var links))
                {
                    item.LinkedJobCards = links;
                }
            }
        }

        var result = items
            .Select(item =>
            {
                // A card counts as open unless its Completed flag, uppercased, is Y. A null flag
                // counts as open.
                bool hasLinkedJobCards = item.LinkedJobCards.Count > 0;
                var openItems = item.LinkedJobCards.Where(j => (j.Completed ?? "N").ToUpper() != "Y").ToList();
                bool hasOpenJobCards = openItems.Count > 0;

                string issueType;
                string issueDescription;

                // With no cards, the issue is NO_JOBCARDS.
                if (!hasLinkedJobCards)
                {
                    issueType = "NO_JOBCARDS";
                    issueDescription = "Completed service has no Job Card created";
                }
                else
                {
                    issueType = "INCOMPLETE_JOBCARDS";
                    // Open card numbers are joined into one sentence. Cards 101 and 105 give "Job
                    // Card #101, #105 is still open / incomplete".
                    issueDescription = $"Job Card #{string.Join(", #", openItems.Select(j => j.JobCardNo))} is still open / incomplete";
                }

                var completedDate = item.EndAt ?? item.StartAt ?? item.ScheduleDate;
                // Days are counted between calendar dates. Completion at 23:00 yesterday gives 1,
                // and a completion date in the future clamps to 0.
                var daysSinceCompletion = Math.Max(0, (DateTime.Today - completedDate.Date).Days);
                var totalCostIncl = item.LinkedJobCards.Sum(j => j.TotalCostIncl);

                // CanCreateJobCard is true only when the schedule has no linked non-cancelled job
                // cards.
                return new PlannedMaintenanceJobcardsIncompleteReportDto
                {
                    Id = item.Id,
                    FleetNo = item.FleetNo,
                    RegNo = item.RegNo,
                    VehicleType = item.VehicleType,
                    ScheduleDate = item.ScheduleDate,
                    ServiceTypeId = item.ServiceTypeId,
                    ServiceTypeName = item.ServiceTypeName,
                    Status = item.Status,
                    Notes = item.Notes,
                    EstimatedKilos = item.EstimatedKilos,
                    SupplierId = item.SupplierId,
                    SupplierName = item.SupplierName,
                    StartAt = item.StartAt,
                    EndAt = item.EndAt,
                    EstStartAt = item.EstStartAt,
                    EstEndAt = item.EstEndAt,
                    TrailerAFleetNo = item.TrailerAFleetNo,
                    TrailerARegNo = item.TrailerARegNo,
                    TrailerBFleetNo = item.TrailerBFleetNo,
                    TrailerBRegNo = item.TrailerBRegNo,
                    CreatedBy = item.CreatedBy,
                    CreatedDate = item.CreatedDate,
                    UpdatedDate = item.UpdatedDate,
                    LinkedJobCards = item.LinkedJobCards,
                    IssueType = issueType,
                    IssueDescription = issueDescription,
                    CompletedDate = completedDate,
                    DaysSinceCompletion = daysSinceCompletion,
                    TotalCostIncl = totalCostIncl,
                    CanCreateJobCard = !hasLinkedJobCards
                };
            });

        // The issue filter runs in memory after the projection. It compares case-insensitively
        // against NO_JOBCARDS or INCOMPLETE_JOBCARDS, and any other value leaves an empty list.
        // Blank or ALL keeps every row.
        if (!string.IsNullOrWhiteSpace(issueFilter) && !issueFilter.Equals("ALL", StringComparison.OrdinalIgnoreCase))
        {
            result = result.Where(r => r.IssueType.Equals(issueFilter.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // The projection is deferred until now, so ToList both runs the mapping and applies any
        // issue filter.
        return Ok(result.ToList());
    }
}
