/*
 * Serves warehouse records over HTTP: it lists them, fetches one by code, lists sites for a
 * picker, creates, updates and toggles suspension, and refuses every delete. Each action opens its
 * own connection from the factory, runs SQL through Dapper and disposes the connection when the
 * action ends. Any exception becomes a 500 response that carries the exception message. Create,
 * update and toggle call the audit service only after their SQL has run. If that audit call
 * throws, the catch still returns 500, and this code does not undo the write.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
public class WarehousesController : ControllerBase
{
    /// <summary>
    /// Used only to create a fresh connection inside each action. No connection is kept between
    /// requests.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IAuditService _auditService;

    public WarehousesController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _auditService = auditService;
    }

    /// <summary>
    /// Suspended holds "Y" or "N". The read queries coalesce a null column to "N". SiteCode is
    /// nullable because the column can be null, and SiteName comes from the joined site row.
    /// </summary>
    public class WarehouseDto
    {
        public int Code { get; set; }
        public string Description { get; set; } = string.Empty;
        public string Suspended { get; set; } = "N";
        public int? SiteCode { get; set; }
        public string? SiteName { get; set; }
    }

    public class SiteOptionDto
    {
        public int SiteCode { get; set; }
        public string SiteName { get; set; } = string.Empty;
    }

    /// <summary>
    /// All fields are nullable, so a body that leaves a field out still binds and reaches the
    /// validation that returns this controller's own messages.
    /// </summary>
    public class SaveWarehouseRequest
    {
        public string? Description { get; set; }
        public string? Suspended { get; set; }
        public int? SiteCode { get; set; }
    }

    // ------------------------------------------
    // GET /api/warehouses
    // ------------------------------------------
    [HttpGet]
    public async Task<IActionResult> GetWarehouses()
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // LEFT JOIN keeps warehouses with no matching site row. SiteName then falls back to
            // "Site #" plus the code, so SITECODE 7 with no site gives "Site #7". When SITECODE
            // itself is null, MySQL's CONCAT yields null, so SiteName is null. Sorting uses the
            // raw DESCRIPTION column, not the coalesced value.
            var warehouses = await connection.QueryAsync<WarehouseDto>(@"
                    SELECT 
                        w.CODE AS Code,
                        COALESCE(w.DESCRIPTION, '') AS Description,
                        COALESCE(w.SUSPENDED, 'N') AS Suspended,
                        w.SITECODE AS SiteCode,
                        COALESCE(s.DESCRIPTION, CONCAT('Site #', w.SITECODE)) AS SiteName
                    FROM main_warehouse w
                    LEFT JOIN sites s ON w.SITECODE = s.CODE
                    ORDER BY w.DESCRIPTION ASC;");

            return Ok(warehouses);
        }
        catch (Exception ex)
        {
            // The client receives the database exception text in the error field.
            return StatusCode(500, new { message = "Failed to retrieve warehouses", error = ex.Message });
        }
    }

    // ------------------------------------------
    // GET /api/warehouses/sites (for operating site selection)
    // ------------------------------------------
    [HttpGet("sites")]
    public async Task<IActionResult> GetSites()
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // Sites without a description get the same "Site #" plus code label used for
            // warehouses.
            var sites = await connection.QueryAsync<SiteOptionDto>(@"
                    SELECT 
                        CODE AS SiteCode,
                        COALESCE(DESCRIPTION, CONCAT('Site #', CODE)) AS SiteName
                    FROM sites
                    ORDER BY DESCRIPTION ASC;");

            return Ok(sites);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to retrieve sites", error = ex.Message });
        }
    }

    /// <summary>
    /// The int constraint keeps a non-numeric segment such as "sites" from matching here, so that
    /// path reaches GetSites instead.
    /// </summary>
    [HttpGet("{code:int}")]
    public async Task<IActionResult> GetWarehouseByCode(int code)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // Same projection as the list query, filtered by code. No row gives null, which leads
            // to the 404 below.
            var warehouse = await connection.QueryFirstOrDefaultAsync<WarehouseDto>(@"
                    SELECT 
                        w.CODE AS Code,
                        COALESCE(w.DESCRIPTION, '') AS Description,
                        COALESCE(w.SUSPENDED, 'N') AS Suspended,
                        w.SITECODE AS SiteCode,
                        COALESCE(s.DESCRIPTION, CONCAT('Site #', w.SITECODE)) AS SiteName
                    FROM main_warehouse w
                    LEFT JOIN sites s ON w.SITECODE = s.CODE
                    WHERE w.CODE = @Code;", new { Code = code });

            if (warehouse == null)
            {
                return NotFound(new { message = $"Warehouse with code {code} not found." });
            }

            return Ok(warehouse);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to retrieve warehouse", error = ex.Message });
        }
    }

    [HttpPost]
    public async Task<IActionResult> CreateWarehouse([FromBody] SaveWarehouseRequest request)
    {
        // Validation runs before any connection is opened. A whitespace-only description fails.
        // SiteCode only has to be positive; this code does not check it against the sites table.
        if (string.IsNullOrWhiteSpace(request.Description))
        {
            return BadRequest(new { message = "Warehouse Name (Description) is required." });
        }
        if (request.SiteCode == null || request.SiteCode <= 0)
        {
            return BadRequest(new { message = "Operating Site is required." });
        }

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // The flag becomes "Y" only for "Y" or "true", trimmed and in any case. So " TRUE "
            // gives "Y", while "yes", "1" and null all give "N".
            string suspended = string.Equals(request.Suspended?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(request.Suspended?.Trim(), "true", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";

            // The insert does not supply CODE, so the database generates it. The insert and
            // LAST_INSERT_ID run as one command on the same connection, which returns the id from
            // this insert.
            var newCode = await connection.ExecuteScalarAsync<int>(@"
                    INSERT INTO main_warehouse (DESCRIPTION, SUSPENDED, SITECODE)
                    VALUES (@Description, @Suspended, @SiteCode);
                    SELECT LAST_INSERT_ID();",
                new { Description = request.Description.Trim(), Suspended = suspended, SiteCode = request.SiteCode.Value });

            // Log CREATE audit trail
            await _auditService.LogAsync(
                "Warehouse",
                newCode.ToString(),
                "CREATE",
                HttpContext,
                null,
                new { Code = newCode, Description = request.Description.Trim(), Suspended = suspended, SiteCode = request.SiteCode.Value },
                $"Created Warehouse #{newCode} '{request.Description.Trim()}' (Site: {request.SiteCode.Value}, Suspended: {suspended}).");

            // The response echoes the trimmed stored values and the generated code so the client
            // does not need to reload.
            return Ok(new { Code = newCode, Description = request.Description.Trim(), Suspended = suspended, SiteCode = request.SiteCode, message = "Warehouse created successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to create warehouse", error = ex.Message });
        }
    }

    [HttpPut("{code:int}")]
    public async Task<IActionResult> UpdateWarehouse(int code, [FromBody] SaveWarehouseRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Description))
        {
            return BadRequest(new { message = "Warehouse Name (Description) is required." });
        }
        if (request.SiteCode == null || request.SiteCode <= 0)
        {
            return BadRequest(new { message = "Operating Site is required." });
        }

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // The row is read before the update for two reasons: an unknown code returns 404, and
            // the old values become the audit's pre-change snapshot. The row is dynamic, so its
            // properties follow the SQL aliases.
            var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT CODE AS Code, DESCRIPTION AS Description, SUSPENDED AS Suspended, SITECODE AS SiteCode FROM main_warehouse WHERE CODE = @Code;",
                new { Code = code });

            if (existing == null)
            {
                return NotFound(new { message = $"Warehouse with code {code} not found." });
            }

            // Same normalisation as create. A request that leaves out Suspended sets the warehouse
            // to "N", which makes it active.
            string suspended = string.Equals(request.Suspended?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(request.Suspended?.Trim(), "true", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";

            // All three columns are overwritten from the request. Nothing keeps the stored values
            // of fields the client sent as blank or left out.
            await connection.ExecuteAsync(@"
                    UPDATE main_warehouse
                    SET DESCRIPTION = @Description,
                        SUSPENDED = @Suspended,
                        SITECODE = @SiteCode
                    WHERE CODE = @Code;",
                new { Code = code, Description = request.Description.Trim(), Suspended = suspended, SiteCode = request.SiteCode.Value });

            // Log UPDATE audit trail
            await _auditService.LogAsync(
                entityName: "Warehouse",
                entityId: code.ToString(),
                action: "UPDATE",
                httpContext: HttpContext,
                preChangeValues: existing,
                postChangeValues: new { Code = code, Description = request.Description.Trim(), Suspended = suspended, SiteCode = request.SiteCode.Value },
                details: $"Updated Warehouse #{code} '{request.Description.Trim()}' (Site: {request.SiteCode.Value}, Suspended: {suspended}).");

            return Ok(new { Code = code, Description = request.Description.Trim(), Suspended = suspended, SiteCode = request.SiteCode, message = "Warehouse updated successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to update warehouse", error = ex.Message });
        }
    }

    [HttpPatch("{code:int}/toggle-suspend")]
    public async Task<IActionResult> ToggleSuspend(int code)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // The old status and description are read first for the audit entry and its message.
            // An unknown code stops here with 404.
            var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT CODE AS Code, DESCRIPTION AS Description, SUSPENDED AS Suspended FROM main_warehouse WHERE CODE = @Code;",
                new { Code = code });

            if (existing == null)
            {
                return NotFound(new { message = $"Warehouse with code {code} not found." });
            }

            // The flip happens in SQL: 'Y' becomes 'N', and any other value, including NULL,
            // becomes 'Y'. The trailing SELECT supplies the scalar, so the new status is returned
            // in the same round trip.
            var newStatus = await connection.ExecuteScalarAsync<string>(@"
                    UPDATE main_warehouse
                    SET SUSPENDED = CASE WHEN SUSPENDED = 'Y' THEN 'N' ELSE 'Y' END
                    WHERE CODE = @Code;
                    SELECT SUSPENDED FROM main_warehouse WHERE CODE = @Code;",
                new { Code = code });

            // After the flip SUSPENDED is never null, so null here means the row was gone by the
            // time the second statement ran.
            if (newStatus == null)
            {
                return NotFound(new { message = $"Warehouse with code {code} not found." });
            }

            // Log UPDATE audit trail
            await _auditService.LogAsync(
                "Warehouse",
                code.ToString(),
                "UPDATE",
                HttpContext,
                new { Suspended = (string)existing.Suspended },
                new { Suspended = newStatus },
                $"Toggled status of Warehouse #{code} '{existing.Description}' to {(newStatus == "Y" ? "SUSPENDED" : "ACTIVE")}.");

            // The message follows the value read back, not the old value inverted.
            return Ok(new { Code = code, Suspended = newStatus, message = newStatus == "Y" ? "Warehouse suspended." : "Warehouse activated." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to toggle warehouse status", error = ex.Message });
        }
    }

    [HttpDelete("{code:int}")]
    public IActionResult DeleteWarehouse(int code)
    {
        // Every delete request gets 400, whatever the code and whether or not the warehouse
        // exists. Suspension is the only way to retire a warehouse through this controller.
        return BadRequest(new { message = "Warehouses cannot be deleted. Please suspend the warehouse instead." });
    }
}
