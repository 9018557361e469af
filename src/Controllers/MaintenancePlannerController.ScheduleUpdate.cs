/*
 * Handles the PUT that rewrites one maintenance schedule row by its numeric id. It checks the
 * body, works out the schedule date, and loads the current row so it can return 404 and keep the
 * pre-change values for the audit. It then trims the trailer fields, fills in missing registration
 * numbers from fleet numbers, runs one UPDATE, and writes an audit entry comparing the stored row
 * with the request.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenancePlannerController : ControllerBase
    {
        /// <summary>
        /// The int route constraint means non-numeric ids never reach this action.
        /// </summary>
        [HttpPut("{id:int}")]
        public async Task<IActionResult> UpdateMaintenanceSchedule(int id, [FromBody] UpdateMaintenanceScheduleRequest request)
        {
            if (request == null)
                return BadRequest("Invalid update payload");

            DateTime? startAt = request.StartAt;
            DateTime? endAt = request.EndAt;
            // StartAt wins when present. For example, a StartAt of 14:30 on some day gives that
            // day at midnight. Without StartAt, a non-default ScheduleDate is used, and otherwise
            // null is sent so the COALESCE in the UPDATE keeps the stored date.
            var scheduledate = startAt.HasValue
                ? startAt.Value.Date
                : ((request.ScheduleDate != default) ? request.ScheduleDate.Date : (DateTime?)null);

            using var db = _dbConnectionFactory.CreateConnection();

            // The row is read before any change so its values can go to the audit log as the
            // pre-change state.
            var existing = await db.QueryFirstOrDefaultAsync("SELECT * FROM maintenance_schedules WHERE autono = @Id", new { Id = id });
            if (existing == null)
                return NotFound("Maintenance schedule item not found");

            // Blank or whitespace-only trailer values become null, which clears the column rather
            // than storing spaces.
            string? trailerAFleet = string.IsNullOrWhiteSpace(request.TrailerAFleetNo) ? null : request.TrailerAFleetNo.Trim();
            string? trailerARegNo  = string.IsNullOrWhiteSpace(request.TrailerARegNo)  ? null : request.TrailerARegNo.Trim();
            string? trailerBFleet  = string.IsNullOrWhiteSpace(request.TrailerBFleetNo) ? null : request.TrailerBFleetNo.Trim();
            string? trailerBRegNo  = string.IsNullOrWhiteSpace(request.TrailerBRegNo)  ? null : request.TrailerBRegNo.Trim();

            // A lookup runs only when a fleet number is given without a registration number. An
            // explicit registration number is never overwritten.
            if (!string.IsNullOrEmpty(trailerAFleet) && string.IsNullOrEmpty(trailerARegNo))
            {
                var trailerAReg = await db.ExecuteScalarAsync<string>(
                    "SELECT REGISTRATIONNO FROM trailerainfo WHERE FLEETNO = @FleetNo LIMIT 1", new { FleetNo = trailerAFleet });
                // When no row matches, an empty string is stored instead of null.
                trailerARegNo = trailerAReg ?? "";
            }
            if (!string.IsNullOrEmpty(trailerBFleet) && string.IsNullOrEmpty(trailerBRegNo))
            {
                // Trailer B is resolved with the same table and query as trailer A.
                var trailerBReg = await db.ExecuteScalarAsync<string>(
                    "SELECT REGISTRATIONNO FROM trailerainfo WHERE FLEETNO = @FleetNo LIMIT 1", new { FleetNo = trailerBFleet });
                trailerBRegNo = trailerBReg ?? "";
            }

            // Apart from scheduledate, every listed column is overwritten, so a field the client
            // omits is stored as null or as its default below.
            var updateSql = @"
                UPDATE maintenance_schedules
                SET scheduledate = COALESCE(@ScheduleDate, scheduledate),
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
                    updateddate = NOW()
                WHERE autono = @Id";

            var updateParams = new
            {
                Id = id,
                ScheduleDate = scheduledate,
                ServiceTypeId = request.ServiceTypeId,
                ServiceTypeName = (request.ServiceTypeName ?? "A-Service").Trim(),
                Status = (request.Status ?? "PLANNED").ToUpper(),
                Notes = request.Notes ?? "",
                EstimatedKilos = request.EstimatedKilos,
                SupplierId = string.IsNullOrWhiteSpace(request.SupplierId) ? null : request.SupplierId.Trim(),
                SupplierName = string.IsNullOrWhiteSpace(request.SupplierName) ? null : request.SupplierName.Trim(),
                StartAt = startAt,
                EndAt = endAt,
                EstStartAt = request.EstStartAt,
                EstEndAt = request.EstEndAt,
                TrailerAFleetNo = trailerAFleet,
                TrailerARegNo = trailerARegNo,
                TrailerBFleetNo = trailerBFleet,
                TrailerBRegNo = trailerBRegNo
            };

            var affected = await db.ExecuteAsync(updateSql, updateParams);
            // This covers a row that was removed between the initial read and this update.
            if (affected == 0)
                return NotFound("Maintenance schedule item not found");

            // The audit receives the raw request, not the trimmed and looked-up values actually
            // written.
            await _auditService.LogAsync(entityName: "MaintenanceSchedule", entityId: id.ToString(), action: "UPDATE", httpContext: HttpContext, preChangeValues: existing, postChangeValues: request, details: $"Updated maintenance schedule #{id}");

            return Ok(new { success = true, message = "Maintenance schedule updated successfully" });
        }
    }
}
