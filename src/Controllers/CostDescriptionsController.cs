/*
 * Serves REST endpoints over the jobcostdesc table for listing, fetching by id, creating, updating
 * and toggling the suspended flag, while delete is always refused. Every action except delete
 * opens its own connection from the factory, runs Dapper SQL and turns any exception into a 500
 * response carrying the exception message. Create and update trim the name and upper-case it,
 * reject names over 45 characters, and check for a case-insensitive duplicate before writing.
 * Flags are stored as "Y" or "N" strings, and each successful write is then passed to the audit
 * service with its new values, plus prior values for update and toggle.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
public class CostDescriptionsController : ControllerBase
{
    /// <summary>
    /// Supplies a new connection for each request; every action wraps it in using, so it is
    /// disposed when the action returns.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;
    /// <summary>
    /// Called only after the database write has finished, so if logging throws, the change stays
    /// saved but the catch block still returns 500.
    /// </summary>
    private readonly IAuditService _auditService;

    public CostDescriptionsController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _auditService = auditService;
    }

    /// <summary>
    /// Returns every row, suspended ones included, ordered by name; the COALESCE calls turn NULL
    /// columns into '' and 'N', matching the DTO defaults.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetCostDescriptions()
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var costDescriptions = await connection.QueryAsync<CostDescriptionDto>(@"
                    SELECT 
                        autono AS AutoNo,
                        COALESCE(name, '') AS Name,
                        COALESCE(SUSPENDED, 'N') AS Suspended,
                        COALESCE(use_in_fuel_wash_report, 'N') AS UseInFuelWashReport
                    FROM jobcostdesc
                    ORDER BY name ASC;");

            return Ok(costDescriptions);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to retrieve cost descriptions", details = ex.Message });
        }
    }

    /// <summary>
    /// The int route constraint means a non-numeric id never reaches this action.
    /// </summary>
    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetCostDescriptionById(int id)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var costDescription = await connection.QueryFirstOrDefaultAsync<CostDescriptionDto>(@"
                    SELECT 
                        autono AS AutoNo,
                        COALESCE(name, '') AS Name,
                        COALESCE(SUSPENDED, 'N') AS Suspended,
                        COALESCE(use_in_fuel_wash_report, 'N') AS UseInFuelWashReport
                    FROM jobcostdesc
                    WHERE autono = @Id;", new { Id = id });

            // QueryFirstOrDefaultAsync yields null when no row has this autono, which becomes a
            // 404.
            if (costDescription == null)
            {
                return NotFound(new { error = $"Cost description with ID #{id} not found." });
            }

            return Ok(costDescription);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to retrieve cost description", details = ex.Message });
        }
    }

    [HttpPost]
    public async Task<IActionResult> CreateCostDescription([FromBody] SaveCostDescriptionRequest request)
    {
        // Validation runs before the try block, so these 400 responses need no database access.
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return BadRequest(new { error = "Cost Description Name is required." });
        }

        // The length limit is checked after trimming, so surrounding spaces do not count; for
        // example "  fuel wash " becomes "FUEL WASH" with length 9.
        var cleanName = request.Name.Trim().ToUpper();
        if (cleanName.Length > 45)
        {
            return BadRequest(new { error = "Cost Description Name cannot exceed 45 characters." });
        }

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Check for duplicates
            var duplicateCount = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM jobcostdesc WHERE UPPER(TRIM(name)) = @Name;",
                new { Name = cleanName });

            // The SQL side applies UPPER(TRIM(name)), so stored names that differ only in case or
            // outer spaces also count as duplicates.
            if (duplicateCount > 0)
            {
                return BadRequest(new { error = $"A cost description named '{cleanName}' already exists." });
            }

            // Only "Y" or "true", in any case and after trimming, give "Y"; null, empty, "yes" or
            // "1" all give "N".
            var suspended = string.Equals(request.Suspended?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(request.Suspended?.Trim(), "true", StringComparison.OrdinalIgnoreCase)
                            ? "Y" : "N";
            var useInFuelWashReport = string.Equals(request.UseInFuelWashReport?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ||
                                      string.Equals(request.UseInFuelWashReport?.Trim(), "true", StringComparison.OrdinalIgnoreCase)
                                      ? "Y" : "N";

            var newId = await connection.ExecuteScalarAsync<int>(@"
                    INSERT INTO jobcostdesc (name, SUSPENDED, use_in_fuel_wash_report)
                    VALUES (@Name, @Suspended, @UseInFuelWashReport);
                    SELECT LAST_INSERT_ID();",
                new
                {
                    Name = cleanName,
                    Suspended = suspended,
                    UseInFuelWashReport = useInFuelWashReport
                });

            // A create has no prior state, so only postChangeValues are sent to the audit log.
            await _auditService.LogAsync(
                entityName: "CostDescription",
                entityId: newId.ToString(),
                action: "CREATE",
                httpContext: HttpContext,
                postChangeValues: new { AutoNo = newId, Name = cleanName, Suspended = suspended, UseInFuelWashReport = useInFuelWashReport },
                details: $"Created Maintenance Job Card Cost Description #{newId} '{cleanName}' (Suspended: {suspended}, UseInFuelWashReport: {useInFuelWashReport}).");

            // The response echoes the normalised values that were written, not a fresh read of the
            // row.
            return Ok(new { AutoNo = newId, Name = cleanName, Suspended = suspended, UseInFuelWashReport = useInFuelWashReport, message = "Cost description created successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to create cost description", details = ex.Message });
        }
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateCostDescription(int id, [FromBody] SaveCostDescriptionRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return BadRequest(new { error = "Cost Description Name is required." });
        }

        var cleanName = request.Name.Trim().ToUpper();
        if (cleanName.Length > 45)
        {
            return BadRequest(new { error = "Cost Description Name cannot exceed 45 characters." });
        }

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // The row is read once and used twice: as the 404 check and as the pre-change snapshot
            // for the audit log. Suspended is not coalesced here, so a NULL column reaches the
            // audit as null.
            dynamic? existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT autono AS AutoNo, name AS Name, SUSPENDED AS Suspended, COALESCE(use_in_fuel_wash_report, 'N') AS UseInFuelWashReport FROM jobcostdesc WHERE autono = @Id;",
                new { Id = id });
            if (existing is null)
            {
                return NotFound(new { error = $"Cost description with ID #{id} not found." });
            }

            // Excluding the row's own autono lets a record keep or re-case its name; for example,
            // updating row 7 from "OIL" to "oil" gives "OIL", and row 7 is ignored, so the count
            // is 0.
            var duplicateCount = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM jobcostdesc WHERE UPPER(TRIM(name)) = @Name AND autono <> @Id;",
                new { Name = cleanName, Id = id });

            if (duplicateCount > 0)
            {
                return BadRequest(new { error = $"Another cost description named '{cleanName}' already exists." });
            }

            // Unlike the fuel-wash flag, Suspended is not kept from the stored row: a request that
            // omits it sets the record to "N", reactivating it.
            var suspended = string.Equals(request.Suspended?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(request.Suspended?.Trim(), "true", StringComparison.OrdinalIgnoreCase)
                            ? "Y" : "N";
            
            string useInFuelWashReport;
            // Only a missing field keeps the stored value; an empty string or any text other than
            // "Y" or "true" still becomes "N".
            if (request.UseInFuelWashReport is null)
            {
                useInFuelWashReport = existing.UseInFuelWashReport?.ToString() ?? "N";
            }
            else
            {
                useInFuelWashReport = string.Equals(request.UseInFuelWashReport.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ||
                                      string.Equals(request.UseInFuelWashReport.Trim(), "true", StringComparison.OrdinalIgnoreCase)
                                      ? "Y" : "N";
            }

            // Every column is overwritten from the normalised request values; the row was
            // confirmed to exist above.
            await connection.ExecuteAsync(@"
                    UPDATE jobcostdesc
                    SET name = @Name,
                        SUSPENDED = @Suspended,
                        use_in_fuel_wash_report = @UseInFuelWashReport
                    WHERE autono = @Id;",
                new
                {
                    Id = id,
                    Name = cleanName,
                    Suspended = suspended,
                    UseInFuelWashReport = useInFuelWashReport
                });

            // Both the snapshot read before the change and the new values go to the audit log, so
            // the record shows what changed.
            await _auditService.LogAsync(
                entityName: "CostDescription",
                entityId: id.ToString(),
                action: "UPDATE",
                httpContext: HttpContext,
                preChangeValues: existing,
                postChangeValues: new { AutoNo = id, Name = cleanName, Suspended = suspended, UseInFuelWashReport = useInFuelWashReport },
                details: $"Updated Maintenance Job Card Cost Description #{id} to '{cleanName}' (Suspended: {suspended}, UseInFuelWashReport: {useInFuelWashReport}).");

            return Ok(new { AutoNo = id, Name = cleanName, Suspended = suspended, UseInFuelWashReport = useInFuelWashReport, message = "Cost description updated successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to update cost description", details = ex.Message });
        }
    }

    /// <summary>
    /// Flips the flag inside the database instead of taking a value from the client, so repeated
    /// calls alternate between suspended and active.
    /// </summary>
    [HttpPatch("{id:int}/toggle-suspend")]
    public async Task<IActionResult> ToggleSuspend(int id)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            dynamic? existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT autono AS AutoNo, name AS Name, SUSPENDED AS Suspended FROM jobcostdesc WHERE autono = @Id;",
                new { Id = id });
            if (existing is null)
            {
                return NotFound(new { error = $"Cost description with ID #{id} not found." });
            }

            // The UPDATE treats NULL as "N", so a NULL flag becomes "Y"; the SELECT in the same
            // batch returns the flag after the change, and that becomes the scalar result.
            var newStatus = await connection.ExecuteScalarAsync<string>(@"
                    UPDATE jobcostdesc
                    SET SUSPENDED = CASE WHEN COALESCE(SUSPENDED, 'N') = 'Y' THEN 'N' ELSE 'Y' END
                    WHERE autono = @Id;
                    SELECT COALESCE(SUSPENDED, 'N') FROM jobcostdesc WHERE autono = @Id;",
                new { Id = id });

            // The old value comes from the earlier read and the new one from the batch above, so
            // the audit entry records both sides of the flip.
            await _auditService.LogAsync(
                entityName: "CostDescription",
                entityId: id.ToString(),
                action: "UPDATE",
                httpContext: HttpContext,
                preChangeValues: new { Suspended = (string)existing.Suspended },
                postChangeValues: new { Suspended = newStatus },
                details: $"Toggled status of Maintenance Job Card Cost Description #{id} '{existing.Name}' to {(newStatus == "Y" ? "SUSPENDED" : "ACTIVE")}.");

            // Any value other than "Y" is reported as activated.
            return Ok(new { AutoNo = id, Suspended = newStatus, message = newStatus == "Y" ? "Cost description suspended." : "Cost description activated." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to toggle cost description status", details = ex.Message });
        }
    }

    /// <summary>
    /// Always returns 400 without touching the database; the message points clients to suspending
    /// instead.
    /// </summary>
    [HttpDelete("{id:int}")]
    public IActionResult DeleteCostDescription(int id)
    {
        return BadRequest(new { error = "Cost descriptions cannot be deleted because they are referenced in historical job cards and purchase orders. Please suspend the item instead." });
    }

    /// <summary>
    /// Property names match the SQL column aliases, which is how Dapper fills each instance.
    /// </summary>
    public class CostDescriptionDto
    {
        public int AutoNo { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Suspended { get; set; } = "N";
        public string UseInFuelWashReport { get; set; } = "N";
    }

    /// <summary>
    /// All fields are nullable, so omitted JSON properties bind as null; update relies on this to
    /// tell a missing UseInFuelWashReport apart from a supplied one.
    /// </summary>
    public class SaveCostDescriptionRequest
    {
        public string? Name { get; set; }
        public string? Suspended { get; set; }
        public string? UseInFuelWashReport { get; set; }
    }
}
