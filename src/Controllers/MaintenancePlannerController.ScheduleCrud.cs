/*
 * Creates, reads, updates and deletes rows in maintenance_schedules through Dapper on a connection
 * taken from _dbConnectionFactory. CreateSchedule and UpdateSchedule normalise the request the
 * same way: they derive the schedule day from the actual or estimated start, fill missing trailer
 * registrations from trailerainfo, and apply defaults for vehicle type, service name and status.
 * GetScheduleItem returns one schedule together with the job cards that point to it through
 * maintenancescheduleid and are not cancelled. DeleteSchedule refuses to delete while such job
 * cards exist. Each successful write is followed by an audit entry through _auditService, and the
 * response is returned only after that call completes.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Threading.Tasks;
using System.Linq;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenancePlannerController : ControllerBase
{
    /// <summary>
    /// Inserts one schedule and returns its new autono. FleetNo is the only field that must be
    /// present, and every other field falls back to a default or to NULL.
    /// </summary>
    [HttpPost("schedule")]
    public async Task<IActionResult> CreateSchedule([FromBody] CreateMaintenanceScheduleRequest request)
    {
        // A missing body or a blank FleetNo is rejected before any database connection is opened.
        if (request == null || string.IsNullOrWhiteSpace(request.FleetNo))
            return BadRequest("Invalid schedule payload");

        // Resolve planning dates
        var startAt = request.StartAt;
        var endAt = request.EndAt;
        var estStartAt = request.EstStartAt;
        var estEndAt = request.EstEndAt;
        
        // The schedule day is the first value present among the actual start, the estimated start
        // and ScheduleDate. A ScheduleDate left at DateTime.MinValue falls back to the server's
        // current time. For example, with StartAt null and EstStartAt at 14:30 on some day, .Date
        // yields midnight of that day.
        var effectiveDate = startAt ?? estStartAt ?? (request.ScheduleDate == DateTime.MinValue ? DateTime.Now : request.ScheduleDate);
        var schedDate = effectiveDate.Date;

        // This one connection serves the trailer lookups and the insert, and it is disposed when
        // the method returns, after the audit call.
        using var connection = _dbConnectionFactory.CreateConnection();

        // Blank trailer values become null so they are stored as NULL; values that are present are
        // trimmed.
        var trAFleet = string.IsNullOrWhiteSpace(request.TrailerAFleetNo) ? null : request.TrailerAFleetNo.Trim();
        var trAReg = string.IsNullOrWhiteSpace(request.TrailerARegNo) ? null : request.TrailerARegNo.Trim();
        var trBFleet = string.IsNullOrWhiteSpace(request.TrailerBFleetNo) ? null : request.TrailerBFleetNo.Trim();
        var trBReg = string.IsNullOrWhiteSpace(request.TrailerBRegNo) ? null : request.TrailerBRegNo.Trim();

        // The registration is looked up only when a trailer fleet number is given without a
        // registration. A registration supplied in the request is kept as sent.
        if (!string.IsNullOrEmpty(trAFleet) && string.IsNullOrEmpty(trAReg))
        {
            var regA = await connection.ExecuteScalarAsync<string>("SELECT REGISTRATIONNO FROM trailerainfo WHERE FLEETNO = @FleetNo LIMIT 1", new { FleetNo = trAFleet });
            // An unknown fleet number leaves the registration as an empty string rather than NULL.
            trAReg = regA ?? "";
        }

        if (!string.IsNullOrEmpty(trBFleet) && string.IsNullOrEmpty(trBReg))
        {
            // Trailer B is looked up in the same trailerainfo table as trailer A.
            var regB = await connection.ExecuteScalarAsync<string>("SELECT REGISTRATIONNO FROM trailerainfo WHERE FLEETNO = @FleetNo LIMIT 1", new { FleetNo = trBFleet });
            trBReg = regB ?? "";
        }

        // Both statements run as one command. The INSERT returns no rows, so the scalar read by
        // ExecuteScalarAsync is the id from SELECT LAST_INSERT_ID() on this same connection.
        // createddate and updateddate come from the database clock.
        var sql = @"
                INSERT INTO maintenance_schedules 
                (fleetno, regno, vehicletype, scheduledate, servicetypeid, servicetypename, status, notes, estimatedkilos, supplierid, suppliername, startat, endat, est_startat, est_endat, trailera_fleetno, trailera_regno, trailerb_fleetno, trailerb_regno, createdby, createddate, updateddate)
                VALUES 
                (@FleetNo, @RegNo, @VehicleType, @ScheduleDate, @ServiceTypeId, @ServiceTypeName, @Status, @Notes, @EstimatedKilos, @SupplierId, @SupplierName, @StartAt, @EndAt, @EstStartAt, @EstEndAt, @TrailerAFleetNo, @TrailerARegNo, @TrailerBFleetNo, @TrailerBRegNo, @CreatedBy, NOW(), NOW());
                SELECT LAST_INSERT_ID();";

        var resolvedCreatedBy = request.CreatedBy ?? "";
        // A blank CreatedBy, or ADMIN or SYSTEM in any letter case, is treated as a placeholder.
        // The X-User-Name header replaces it first, then X-User-Code, and each header value is
        // trimmed.
        if (string.IsNullOrWhiteSpace(resolvedCreatedBy) || resolvedCreatedBy.Equals("ADMIN", StringComparison.OrdinalIgnoreCase) || resolvedCreatedBy.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase)) {
            if (Request.Headers.TryGetValue("X-User-Name", out var hName) && !string.IsNullOrWhiteSpace(hName)) {
                resolvedCreatedBy = hName.ToString().Trim();
            } else if (Request.Headers.TryGetValue("X-User-Code", out var hCode) && !string.IsNullOrWhiteSpace(hCode)) {
                resolvedCreatedBy = hCode.ToString().Trim();
            } else if (string.IsNullOrWhiteSpace(resolvedCreatedBy)) {
                resolvedCreatedBy = "SYSTEM";
            }
        }

        // VehicleType and Status are uppercased but not trimmed, so "planned" is stored as
        // "PLANNED". The defaults are TRUCK, A-Service and PLANNED.
        var id = await connection.ExecuteScalarAsync<int>(sql, new 
        { 
            FleetNo = request.FleetNo.Trim(),
            RegNo = (request.RegNo ?? "").Trim(),
            VehicleType = string.IsNullOrWhiteSpace(request.VehicleType) ? "TRUCK" : request.VehicleType.ToUpper(),
            ScheduleDate = schedDate,
            ServiceTypeId = request.ServiceTypeId,
            ServiceTypeName = string.IsNullOrWhiteSpace(request.ServiceTypeName) ? "A-Service" : request.ServiceTypeName.Trim(),
            Status = string.IsNullOrWhiteSpace(request.Status) ? "PLANNED" : request.Status.ToUpper(),
            Notes = request.Notes ?? "",
            EstimatedKilos = request.EstimatedKilos,
            SupplierId = string.IsNullOrWhiteSpace(request.SupplierId) ? null : request.SupplierId.Trim(),
            SupplierName = string.IsNullOrWhiteSpace(request.SupplierName) ? null : request.SupplierName.Trim(),
            StartAt = startAt,
            EndAt = endAt,
            EstStartAt = estStartAt,
            EstEndAt = estEndAt,
            TrailerAFleetNo = trAFleet,
            TrailerARegNo = trAReg,
            TrailerBFleetNo = trBFleet,
            TrailerBRegNo = trBReg,
            CreatedBy = resolvedCreatedBy
        });

        // Log the creation
        await _auditService.LogAsync(
            entityName: "MaintenanceSchedule",
            entityId: id.ToString(),
            action: "CREATE",
            httpContext: HttpContext,
            postChangeValues: request,
            details: $"Scheduled maintenance '{request.ServiceTypeName}' for vehicle '{request.FleetNo}'"
        );

        // The audit entry above stores the request as received, so defaults applied to the insert,
        // such as A-Service, do not appear in its values or its details text.
        return Ok(new 
        { 
            success = true, 
            id = id,
            message = "Maintenance scheduled successfully"
        });
    }

    /// <summary>
    /// Each column alias matches a MaintenanceScheduleDto property name, which is how Dapper maps
    /// the snake-case columns. A second query then fills LinkedJobCards.
    /// </summary>
    [HttpGet("schedule/item/{id}")]
    public async Task<IActionResult> GetScheduleItem(int id)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        
        var sqlItem = @"
                SELECT 
                    autono as Id,
                    fleetno as FleetNo,
                    regno as RegNo,
                    vehicletype as VehicleType,
                    scheduledate as ScheduleDate,
                    servicetypeid as ServiceTypeId,
                    servicetypename as ServiceTypeName,
                    status as Status,
                    notes as Notes,
                    estimatedkilos as EstimatedKilos,
                    supplierid as SupplierId,
                    suppliername as SupplierName,
                    startat as StartAt,
                    endat as EndAt,
                    est_startat as EstStartAt,
                    est_endat as EstEndAt,
                    trailera_fleetno as TrailerAFleetNo,
                    trailera_regno as TrailerARegNo,
                    trailerb_fleetno as TrailerBFleetNo,
                    trailerb_regno as TrailerBRegNo,
                    createdby as CreatedBy,
                    createddate as CreatedDate,
                    updateddate as UpdatedDate
                FROM maintenance_schedules
                WHERE autono = @Id";
        
        // No row with this autono gives null, and the method answers 404 without running the job
        // card query.
        var item = await connection.QueryFirstOrDefaultAsync<MaintenanceScheduleDto>(sqlItem, new { Id = id });
        
        if (item == null)
        {
            return NotFound("Maintenance schedule item not found");
        }

        // The LEFT JOIN keeps job cards whose type has no match in jobcardtypes, and those get a
        // null JobTypeName. COALESCE treats a NULL JOBCARDCANCEL as 'N', so only cards marked 'Y'
        // are excluded. Results are ordered by JOBCARDNO ascending.
        var sqlJobCards = @"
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
                WHERE j.maintenancescheduleid = @Id AND COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'
                ORDER BY j.JOBCARDNO ASC";
        
        var jobCards = await connection.QueryAsync<LinkedJobCardDto>(sqlJobCards, new { Id = id });
        // The sequence is materialised into a list, and a schedule with no linked cards gets an
        // empty list.
        item.LinkedJobCards = jobCards.ToList();

        return Ok(item);
    }

    /// <summary>
    /// Replaces every column of the row from the request, so a field left out of the body is
    /// overwritten with the same default or NULL that create would use rather than kept.
    /// createddate is not touched, and updateddate is set to NOW().
    /// </summary>
    [HttpPut("schedule/{id}")]
    public async Task<IActionResult> UpdateSchedule(int id, [FromBody] CreateMaintenanceScheduleRequest request)
    {
        // Only a null body is rejected at this point.
        if (request == null)
            return BadRequest("Invalid schedule payload");

        // Resolve planning dates
        var startAt = request.StartAt;
        var endAt = request.EndAt;
        var estStartAt = request.EstStartAt;
        var estEndAt = request.EstEndAt;

        // The schedule day is derived exactly as in CreateSchedule: actual start, then estimated
        // start, then ScheduleDate or the current time, reduced to midnight.
        var effectiveDate = startAt ?? estStartAt ?? (request.ScheduleDate == DateTime.MinValue ? DateTime.Now : request.ScheduleDate);
        var schedDate = effectiveDate.Date;

        using var connection = _dbConnectionFactory.CreateConnection();

        var trAFleet = string.IsNullOrWhiteSpace(request.TrailerAFleetNo) ? null : request.TrailerAFleetNo.Trim();
        var trAReg = string.IsNullOrWhiteSpace(request.TrailerARegNo) ? null : request.TrailerARegNo.Trim();
        var trBFleet = string.IsNullOrWhiteSpace(request.TrailerBFleetNo) ? null : request.TrailerBFleetNo.Trim();
        var trBReg = string.IsNullOrWhiteSpace(request.TrailerBRegNo) ? null : request.TrailerBRegNo.Trim();

        // The same trailer rule as on create applies: the trailerainfo lookup runs only for a
        // fleet number that has no registration.
        if (!string.IsNullOrEmpty(trAFleet) && string.IsNullOrEmpty(trAReg))
        {
            var regA = await connection.ExecuteScalarAsync<string>("SELECT REGISTRATIONNO FROM trailerainfo WHERE FLEETNO = @FleetNo LIMIT 1", new { FleetNo = trAFleet });
            trAReg = regA ?? "";
        }

        if (!string.IsNullOrEmpty(trBFleet) && string.IsNullOrEmpty(trBReg))
        {
            var regB = await connection.ExecuteScalarAsync<string>("SELECT REGISTRATIONNO FROM trailerainfo WHERE FLEETNO = @FleetNo LIMIT 1", new { FleetNo = trBFleet });
            trBReg = regB ?? "";
        }

        var sqlUpdate = @"
                UPDATE maintenance_schedules 
                SET fleetno = @FleetNo,
                    regno = @RegNo,
                    vehicletype = @VehicleType,
                    scheduledate = @ScheduleDate,
                    servicetypeid = @ServiceTypeId,
                    servicetypename = @ServiceTypeName,
                    status = @Status,
                    notes = @Notes,
                    estimatedkilos = @EstimatedKilos,
                    supplierid = @SupplierId,
                    suppliername = @SupplierName,
                    startat = @StartAt,
                    endat = @EndAt,
                    est_startat = @EstStartAt,
                    est_endat = @EstEndAt,
                    trailera_fleetno = @TrailerAFleetNo,
                    trailera_regno = @TrailerARegNo,
                    trailerb_fleetno = @TrailerBFleetNo,
                    trailerb_regno = @TrailerBRegNo,
                    createdby = @CreatedBy,
                    updateddate = NOW()
                WHERE autono = @Id";

        // CreatedBy is taken from the body, with "admin" as the fallback and no header lookup, and
        // it overwrites the creator stored when the row was inserted.
        await connection.ExecuteAsync(sqlUpdate, new 
        { 
            Id = id,
            FleetNo = request.FleetNo.Trim(),
            RegNo = (request.RegNo ?? "").Trim(),
            VehicleType = string.IsNullOrWhiteSpace(request.VehicleType) ? "TRUCK" : request.VehicleType.ToUpper(),
            ScheduleDate = schedDate,
            ServiceTypeId = request.ServiceTypeId,
            ServiceTypeName = string.IsNullOrWhiteSpace(request.ServiceTypeName) ? "A-Service" : request.ServiceTypeName.Trim(),
            Status = string.IsNullOrWhiteSpace(request.Status) ? "PLANNED" : request.Status.ToUpper(),
            Notes = request.Notes ?? "",
            EstimatedKilos = request.EstimatedKilos,
            SupplierId = string.IsNullOrWhiteSpace(request.SupplierId) ? null : request.SupplierId.Trim(),
            SupplierName = string.IsNullOrWhiteSpace(request.SupplierName) ? null : request.SupplierName.Trim(),
            StartAt = startAt,
            EndAt = endAt,
            EstStartAt = estStartAt,
            EstEndAt = estEndAt,
            TrailerAFleetNo = trAFleet,
            TrailerARegNo = trAReg,
            TrailerBFleetNo = trBFleet,
            TrailerBRegNo = trBReg,
            CreatedBy = string.IsNullOrWhiteSpace(request.CreatedBy) ? "admin" : request.CreatedBy
        });

        // Log the update
        await _auditService.LogAsync(
            entityName: "MaintenanceSchedule",
            entityId: id.ToString(),
            action: "UPDATE",
            httpContext: HttpContext,
            postChangeValues: request,
            details: $"Updated maintenance '{request.ServiceTypeName}' for vehicle '{request.FleetNo}'"
        );

        // The response carries no id, because the caller already supplied it in the route.
        return Ok(new 
        { 
            success = true, 
            message = "Maintenance scheduled item updated successfully"
        });
    }

    /// <summary>
    /// Permanently deletes a schedule, guarded by a count of its active linked job cards. Cards
    /// marked JOBCARDCANCEL 'Y' do not count and so do not block the delete.
    /// </summary>
    [HttpDelete("schedule/{id}")]
    public async Task<IActionResult> DeleteSchedule(int id)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        
        // Check if there are any linked job cards
        var linkedJobCards = await connection.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM jobcards WHERE maintenancescheduleid = @Id AND COALESCE(JOBCARDCANCEL, 'N') != 'Y'",
            new { Id = id }
        );

        // Any count above zero returns 400 before anything is deleted, and no audit entry is
        // written in that case.
        if (linkedJobCards > 0) {
            return BadRequest("Cannot delete maintenance schedule because it has linked active Job Cards. Please cancel the Job Cards first or unlink them.");
        }

        // Only the maintenance_schedules row is removed here, and the job cards table is not
        // modified by this statement.
        var sql = "DELETE FROM maintenance_schedules WHERE autono = @Id";
        await connection.ExecuteAsync(sql, new { Id = id });

        // Log the deletion
        await _auditService.LogAsync(
            entityName: "MaintenanceSchedule",
            entityId: id.ToString(),
            action: "DELETE",
            httpContext: HttpContext,
            details: $"Deleted maintenance schedule item with ID {id}"
        );

        // Success is reported after the audit call, and the audit entry carries only the id
        // because there is no request body.
        return Ok(new 
        { 
            success = true, 
            message = "Maintenance schedule item deleted permanently"
        });
    }
}
