/*
 * Exposes HTTP endpoints to list, read, create, update and suspend or reactivate warehouse
 * locations stored in the main_locations table. Each action opens its own connection from the
 * factory, runs Dapper SQL on it and disposes it when the action ends. Create and update trim,
 * length-check and uppercase the description, and reduce the suspended flag to Y or N before
 * writing. Each write is followed by an audit entry carrying before and after values. Delete
 * always refuses, and any exception becomes a 500 response that includes the exception message.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class LocationsController : ControllerBase
    {
        /// <summary>
        /// Supplies a fresh connection for each action; no connection is kept between requests.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Called only after the database write has finished; an exception thrown by it lands in
        /// the same catch, so the client gets a 500 even though the row was already changed.
        /// </summary>
        private readonly IAuditService _auditService;

        public LocationsController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
        }

        // 1. List all warehouse locations
        [HttpGet]
        public async Task<IActionResult> GetLocations()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // COALESCE turns NULL columns into empty string and N so that nulls never reach
                // the DTO; the sort uses the raw DESCRIPTION column rather than the coalesced
                // value.
                var locations = await connection.QueryAsync<LocationDto>(@"
                    SELECT 
                        CODE AS Code,
                        COALESCE(DESCRIPTION, '') AS Description,
                        COALESCE(SUSPENDED, 'N') AS Suspended
                    FROM main_locations
                    ORDER BY DESCRIPTION ASC;");

                return Ok(locations);
            }
            catch (Exception ex)
            {
                // The exception message goes back to the caller in details.
                return StatusCode(500, new { error = "Failed to retrieve warehouse locations", details = ex.Message });
            }
        }

        // 2. Get single warehouse location
        [HttpGet("{code:int}")]
        public async Task<IActionResult> GetLocationByCode(int code)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // The int route constraint means a non-numeric code never reaches this action;
                // QueryFirstOrDefaultAsync yields null when no row matches, which produces the 404
                // below.
                var entity = await connection.QueryFirstOrDefaultAsync<LocationDto>(@"
                    SELECT 
                        CODE AS Code,
                        COALESCE(DESCRIPTION, '') AS Description,
                        COALESCE(SUSPENDED, 'N') AS Suspended
                    FROM main_locations
                    WHERE CODE = @Code;", new { Code = code });

                if (entity == null)
                {
                    return NotFound(new { error = $"Warehouse location with code {code} not found." });
                }

                return Ok(entity);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve warehouse location", details = ex.Message });
            }
        }

        // 3. Create warehouse location
        [HttpPost]
        public async Task<IActionResult> CreateLocation([FromBody] SaveLocationRequest request)
        {
            // Null, empty and whitespace-only descriptions are all rejected here, before any
            // database work.
            if (string.IsNullOrWhiteSpace(request.Description))
            {
                return BadRequest(new { error = "Location Name (Description) is required." });
            }

            // Length is measured after trimming, so a 32-character input with one leading and one
            // trailing space counts as 30 and is accepted.
            if (request.Description.Trim().Length > 30)
            {
                return BadRequest(new { error = "Location Name (Description) cannot exceed 30 characters." });
            }

            // Normalize description to Upper Case
            var cleanDescription = request.Description.Trim().ToUpper();

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Normalize suspended flag
                var suspended = string.Equals(request.Suspended?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) || 
                                string.Equals(request.Suspended?.Trim(), "true", StringComparison.OrdinalIgnoreCase) 
                                ? "Y" : "N";

                // Integer auto-increment ID
                var sql = @"
                    INSERT INTO main_locations (DESCRIPTION, SUSPENDED)
                    VALUES (@Description, @Suspended);
                    SELECT LAST_INSERT_ID();";

                // Suspended is Y only when the trimmed input equals Y or true, ignoring case;
                // null, yes or 1 all become N. The INSERT and SELECT LAST_INSERT_ID() run as one
                // command on the same connection, and ExecuteScalarAsync returns the first column
                // of the SELECT, which is the generated CODE.
                var newCode = await connection.ExecuteScalarAsync<int>(sql, new
                {
                    Description = cleanDescription,
                    Suspended = suspended
                });

                // Pre-change values are null because the row did not exist before this call.
                await _auditService.LogAsync(
                    "WarehouseLocation",
                    newCode.ToString(),
                    "CREATE",
                    HttpContext,
                    null,
                    new { Code = newCode, Description = cleanDescription, Suspended = suspended },
                    $"Created Warehouse Location #{newCode} '{cleanDescription}' (Suspended: {suspended})."
                );

                // The response echoes the normalized values, so a request with " bay 1 " and
                // "true" returns "BAY 1" and "Y".
                return Ok(new
                {
                    code = newCode,
                    description = cleanDescription,
                    suspended,
                    message = "Warehouse location created successfully."
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to create warehouse location", details = ex.Message });
            }
        }

        // 4. Update warehouse location
        [HttpPut("{code:int}")]
        public async Task<IActionResult> UpdateLocation(int code, [FromBody] SaveLocationRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.Description))
            {
                return BadRequest(new { error = "Location Name (Description) is required." });
            }

            if (request.Description.Trim().Length > 30)
            {
                return BadRequest(new { error = "Location Name (Description) cannot exceed 30 characters." });
            }

            // Same normalization as in create, so stored descriptions stay uppercase and trimmed.
            var cleanDescription = request.Description.Trim().ToUpper();

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Reads the raw row without COALESCE; it serves as the existence check and as the
                // pre-change snapshot for the audit.
                var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT CODE AS Code, DESCRIPTION AS Description, SUSPENDED AS Suspended FROM main_locations WHERE CODE = @Code;",
                    new { Code = code });
                if (existing == null)
                {
                    return NotFound(new { error = $"Warehouse location with code {code} not found." });
                }

                // The flag is taken from the request, not kept from the stored row, so an update
                // that omits Suspended sets the location back to N.
                var suspended = string.Equals(request.Suspended?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) || 
                                string.Equals(request.Suspended?.Trim(), "true", StringComparison.OrdinalIgnoreCase) 
                                ? "Y" : "N";

                var sql = @"
                    UPDATE main_locations
                    SET DESCRIPTION = @Description,
                        SUSPENDED = @Suspended
                    WHERE CODE = @Code;";

                // The affected-row count is not checked; the existence check above is what
                // produces the 404.
                await connection.ExecuteAsync(sql, new
                {
                    Code = code,
                    Description = cleanDescription,
                    Suspended = suspended
                });

                // Named arguments map the snapshot and new values to the audit service's pre- and
                // post-change parameters.
                await _auditService.LogAsync(
                    entityName: "WarehouseLocation",
                    entityId: code.ToString(),
                    action: "UPDATE",
                    httpContext: HttpContext,
                    preChangeValues: existing,
                    postChangeValues: new { Code = code, Description = cleanDescription, Suspended = suspended },
                    details: $"Updated Warehouse Location #{code} '{cleanDescription}' (Suspended: {suspended})."
                );

                return Ok(new
                {
                    code,
                    description = cleanDescription,
                    suspended,
                    message = "Warehouse location updated successfully."
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to update warehouse location", details = ex.Message });
            }
        }

        // 5. Suspend/Activate Toggle
        [HttpPatch("{code:int}/toggle-suspend")]
        public async Task<IActionResult> ToggleSuspend(int code)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // The pre-read supplies the previous flag and the description used in the audit
                // message.
                var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT CODE AS Code, DESCRIPTION AS Description, SUSPENDED AS Suspended FROM main_locations WHERE CODE = @Code;",
                    new { Code = code });
                if (existing == null)
                {
                    return NotFound(new { error = $"Warehouse location with code {code} not found." });
                }

                // Only a value of exactly Y becomes N; N, NULL or any other value becomes Y. The
                // trailing SELECT returns the flag after the update in the same command.
                var sql = @"
                    UPDATE main_locations
                    SET SUSPENDED = CASE WHEN SUSPENDED = 'Y' THEN 'N' ELSE 'Y' END
                    WHERE CODE = @Code;
                    SELECT SUSPENDED FROM main_locations WHERE CODE = @Code;";

                // ExecuteScalarAsync returns the value from the SELECT, the only statement here
                // that yields a row.
                var newStatus = await connection.ExecuteScalarAsync<string>(sql, new { Code = code });

                // The CASE always writes Y or N, so null here means the row was gone by the time
                // of the second read.
                if (newStatus == null)
                {
                    return NotFound(new { error = $"Warehouse location with code {code} not found." });
                }

                // existing is dynamic, so Suspended is cast to string to give the anonymous audit
                // object a concrete property type.
                await _auditService.LogAsync(
                    "WarehouseLocation",
                    code.ToString(),
                    "UPDATE",
                    HttpContext,
                    new { Suspended = (string)existing.Suspended },
                    new { Suspended = newStatus },
                    $"Toggled status of Warehouse Location #{code} '{existing.Description}' to {(newStatus == "Y" ? "SUSPENDED" : "ACTIVE")}."
                );

                // Both the returned flag and the message come from the value read back, not from
                // the pre-read row.
                return Ok(new { code, suspended = newStatus, message = newStatus == "Y" ? "Warehouse location suspended." : "Warehouse location activated." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to toggle warehouse location status", details = ex.Message });
            }
        }

        // 6. Delete (not allowed)
        [HttpDelete("{code:int}")]
        public IActionResult DeleteLocation(int code)
        {
            // Returns 400 without touching the database, whatever the code.
            return BadRequest(new
            {
                error = "Warehouse locations cannot be deleted because they are referenced in stock balances and history. Please suspend the location instead."
            });
        }

        /// <summary>
        /// Property names match the SQL aliases, which lets Dapper map the columns; the defaults
        /// apply when a property is not set.
        /// </summary>
        public class LocationDto
        {
            public int Code { get; set; }
            public string Description { get; set; } = string.Empty;
            public string Suspended { get; set; } = "N";
        }

        /// <summary>
        /// Both fields are nullable, so absent JSON properties arrive as null and are handled by
        /// the validation and flag normalization above.
        /// </summary>
        public class SaveLocationRequest
        {
            public string? Description { get; set; }
            public string? Suspended { get; set; }
        }
    }
}
