/*
 * Serves the maintenance planner's HTTP endpoints for job cards linked to a maintenance schedule
 * and for listing, saving and deleting maintenance service types. Each action opens its own
 * connection from _dbConnectionFactory, runs parameterized SQL through Dapper and returns the rows
 * or a small status object. The only state the actions share is that factory. Saving and deleting
 * catch exceptions and return 500, while the two GET actions let exceptions propagate.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenancePlannerController : ControllerBase
{
    /// <summary>
    /// A schedule with no matching job cards yields 200 with an empty list, not 404.
    /// </summary>
    [HttpGet("schedule/{id}/jobcards")]
    public async Task<IActionResult> GetScheduleJobCards(int id)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        // A job card whose cancel flag is NULL counts as not cancelled, so only cancelled ones
        // are left out. The LEFT JOIN keeps cards with no matching type,
        // with a null JobTypeName.
        var sql = @"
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

        // Dapper maps columns to LinkedJobCardDto by the SQL aliases, so renaming an alias without
        // renaming the property leaves that property at its default.
        var results = await connection.QueryAsync<LinkedJobCardDto>(sql, new { Id = id });
        return Ok(results);
    }

    [HttpGet("service-types")]
    public async Task<IActionResult> GetServiceTypes()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        // The aliases match the ServiceTypeDto property names, and the rows come back sorted
        // alphabetically by name.
        var sql = "SELECT autono as Id, name as Name, intervaldays as IntervalDays, intervalkilos as IntervalKilos, color as Color, description as Description FROM maintenance_service_types ORDER BY name ASC";
        var results = await connection.QueryAsync<ServiceTypeDto>(sql);
        return Ok(results);
    }

    [HttpPost("service-types")]
    public async Task<IActionResult> SaveServiceType([FromBody] ServiceTypeRequest request)
    {
        // A null body or a blank name is rejected before any connection is opened.
        if (request == null || string.IsNullOrWhiteSpace(request.Name))
        {
            return BadRequest("Service type name is required");
        }

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var trimmedName = request.Name.Trim();
            // A missing color falls back to "indigo", and a null description becomes an empty
            // string, so this path never writes null into either column.
            var color = string.IsNullOrWhiteSpace(request.Color) ? "indigo" : request.Color.Trim();
            var description = request.Description ?? "";

            // An Id above zero selects the edit path. Zero or a negative Id selects the add path.
            if (request.Id > 0)
            {
                // Update existing service type
                var existsSql = "SELECT autono FROM maintenance_service_types WHERE LOWER(name) = LOWER(@Name) AND autono != @Id LIMIT 1";
                // Both sides are lowercased, so "Oil Change" and "oil change" collide. Excluding
                // the row's own Id lets a type keep its name or change only its letter case. When
                // no row matches, the scalar read yields 0.
                var duplicate = await connection.ExecuteScalarAsync<int>(existsSql, new { Name = trimmedName, Id = request.Id });
                if (duplicate > 0)
                {
                    return BadRequest($"A service type named '{trimmedName}' already exists.");
                }

                var updateSql = @"
                        UPDATE maintenance_service_types
                        SET name = @Name,
                            intervaldays = @IntervalDays,
                            intervalkilos = @IntervalKilos,
                            color = @Color,
                            description = @Description
                        WHERE autono = @Id";
                
                // The affected-row count is not checked. If no row has this Id, nothing changes
                // and success is still returned.
                await connection.ExecuteAsync(updateSql, new {
                    Id = request.Id,
                    Name = trimmedName,
                    IntervalDays = request.IntervalDays,
                    IntervalKilos = request.IntervalKilos,
                    Color = color,
                    Description = description
                });
            }
            else
            {
                // Insert new service type
                var existsSql = "SELECT autono FROM maintenance_service_types WHERE LOWER(name) = LOWER(@Name) LIMIT 1";
                var duplicateId = await connection.ExecuteScalarAsync<int>(existsSql, new { Name = trimmedName });
                // Suppose "Brakes" already exists with autono 7 and an add request arrives for
                // "brakes". Row 7 then gets the new intervals, color and description, but its
                // stored name stays "Brakes", because name is not in this SET list.
                if (duplicateId > 0)
                {
                    // It already exists, act as an update since the user clicked "Add" (preventing multiple entries with same name but different IDs)
                    var updateSql = @"
                            UPDATE maintenance_service_types
                            SET intervaldays = @IntervalDays,
                                intervalkilos = @IntervalKilos,
                                color = @Color,
                                description = @Description
                            WHERE autono = @Id";
                    
                    await connection.ExecuteAsync(updateSql, new {
                        Id = duplicateId,
                        IntervalDays = request.IntervalDays,
                        IntervalKilos = request.IntervalKilos,
                        Color = color,
                        Description = description
                    });
                }
                else
                {
                    // The database fills in createddate with NOW(). The key column is not supplied
                    // here.
                    var insertSql = @"
                            INSERT INTO maintenance_service_types (name, intervaldays, intervalkilos, color, description, createddate)
                            VALUES (@Name, @IntervalDays, @IntervalKilos, @Color, @Description, NOW());";
                    
                    await connection.ExecuteAsync(insertSql, new {
                        Name = trimmedName,
                        IntervalDays = request.IntervalDays,
                        IntervalKilos = request.IntervalKilos,
                        Color = color,
                        Description = description
                    });
                }
            }

            // All three save branches return this same body, and the new row's id is not included.
            return Ok(new { success = true, message = "Service type saved successfully" });
        }
        catch (Exception ex)
        {
            // Any failure, including a failure while creating the connection, becomes a 500 with
            // the exception's message appended.
            return StatusCode(500, new { error = "Failed to save service type: " + ex.Message });
        }
    }

    [HttpDelete("service-types/{id}")]
    public async Task<IActionResult> DeleteServiceType(int id)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = "DELETE FROM maintenance_service_types WHERE autono = @Id";
            // ExecuteAsync returns the number of deleted rows, so 0 means no service type had that
            // id.
            var result = await connection.ExecuteAsync(sql, new { Id = id });

            if (result == 0)
            {
                return NotFound("Service type not found");
            }

            return Ok(new { success = true, message = "Service type deleted successfully" });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to delete service type: " + ex.Message });
        }
    }
}
