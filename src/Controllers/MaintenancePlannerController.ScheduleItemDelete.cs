/*
 * Deletes one maintenance schedule row by its autono key, first reading the whole row so the audit
 * entry can record its values. A missing row returns 404 both before and after the delete, and
 * only a delete that removed a row is audited and answered with a success object.
 */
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
    public partial class MaintenancePlannerController : ControllerBase
    {
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteMaintenanceScheduleItem(int id)
        {
            using (var connection = _dbConnectionFactory.CreateConnection())
            {
                // Read before deleting, since afterwards the row's values no longer exist to pass
                // as preChangeValues.
                var before     = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM maintenance_schedules WHERE autono = @Id", new { Id = id });
                if (before == null)
                    return NotFound("Maintenance schedule item not found");

                const string sql = "DELETE FROM maintenance_schedules WHERE autono = @Id";
                var affectedRows = await connection.ExecuteAsync(sql, new { Id = id });
                
                // Another request may delete the row between the select and here, so zero rows
                // still returns 404 and skips auditing.
                if (affectedRows == 0)
                    return NotFound("Maintenance schedule item not found");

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
    }
}
