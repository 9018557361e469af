using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Dapper;
using System.Net.Mail;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.StaticFiles;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/maintenance-planner")]
    public partial class MaintenancePlannerController : ControllerBase
    {
        /// <summary>
        /// Removes one schedule row by its autono key and records the removed row in the audit log;
        /// replies 404 when no row has that key.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteMaintenanceScheduleItem(int id)
        {
            using (var connection = _dbConnectionFactory.CreateConnection())
            {
                // The row is read before the delete so the audit entry can hold the values that
                // existed before removal.
                var before     = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM maintenance_schedules WHERE autono = @Id", new { Id = id });
                if (before == null)
                    return NotFound("Maintenance schedule item not found");

                const string sql = "DELETE FROM maintenance_schedules WHERE autono = @Id";
                var affectedRows = await connection.ExecuteAsync(sql, new { Id = id });
                
                // A row seen by the read can still be gone by the time the delete runs, so zero
                // affected rows is also treated as not found and nothing is audited.
                if (affectedRows == 0)
                    return NotFound("Maintenance schedule item not found");

                // Audit happens only after a delete that removed a row.
                await _auditService.LogAsync(
                    entityName: "MaintenanceSchedule",
                    entityId: id.ToString(),
                    action: "DELETE",
                    httpContext: HttpContext,
                    preChangeValues: before,
                    details: $"Deleted maintenance schedule #{id}");

                return Ok(new { success = true, message = "Maintenance schedule deleted successfully" });
            }
        }

        /// <summary>
        /// Overwrites all six editable columns with the request values, so fields the caller leaves
        /// out are written as their default values rather than kept.
        /// </summary>
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateMaintenanceScheduleItem(int id, [FromBody] UpdateMaintenanceScheduleRequest request)
        {
            using (var connection = _dbConnectionFactory.CreateConnection())
            {
                // The earlier state is kept for the audit entry, and a missing row gives 404
                // before any write.
                var before = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM maintenance_schedules WHERE autono = @Id", new { Id = id });
                if (before == null)
                    return NotFound("Maintenance schedule item not found");

                var query = @"
                    UPDATE maintenance_schedules 
                    SET 
                        cmp_bran = @CmpBran, 
                        loc_code = @LocCode, 
                        sch_date = @SchDate, 
                        disp_date = @DispDate,
                        planner = @Planner,
                        is_active = @IsActive
                    WHERE autono = @Id";

                var parameters = new
                {
                    Id       = id,
                    CmpBran  = request.CmpBran,
                    LocCode  = request.LocCode,
                    SchDate  = request.SchDate,
                    DispDate = request.DispDate,
                    Planner  = request.Planner,
                    IsActive = request.IsActive
                };

                // The affected row count is not checked here, so a row removed after the read is
                // still audited and reported as updated.
                await connection.ExecuteAsync(query, parameters);

                await _auditService.LogAsync("MaintenanceSchedule", id.ToString(), "UPDATE",
                    HttpContext, before,
                    new { request.CmpBran, request.LocCode, request.SchDate, request.DispDate, request.Planner, request.IsActive },
                    $"Updated maintenance schedule #{id}");

                return Ok(new { success = true, message = "Maintenance schedule updated successfully" });
            }
        }
    }
}
