/*
 * Serves an HTTP API over the main_categories table: reads join glaccounts to add each category's
 * GL description, and writes clean up their input and then record an audit entry. Each action
 * opens its own connection from the factory and runs SQL through Dapper. Any exception becomes a
 * 500 response carrying the exception message. Create and update clean the request the same way.
 * Update and toggle read the row first, so they can return 404 when it is missing and can pass the
 * old values to the audit service. Delete is always refused.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
public class CategoriesController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IAuditService _auditService;

    public CategoriesController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _auditService = auditService;
    }

    /// <summary>
    /// Dapper fills these properties by matching the column aliases in the SELECT. GlCode is null
    /// when no GL code is set, and GlDescription is null when the LEFT JOIN finds no matching
    /// glaccounts row.
    /// </summary>
    public class CategoryDto
    {
        public int Code { get; set; }
        public string Description { get; set; } = string.Empty;
        public string Suspended { get; set; } = "N";
        public string? GlCode { get; set; }
        public string? GlDescription { get; set; }
    }

    public class GlAccountDto
    {
        public string GlCode { get; set; } = string.Empty;
        public string GlDescription { get; set; } = string.Empty;
        public string Suspended { get; set; } = "N";
    }

    /// <summary>
    /// Every field may be null. Only Description is required; Suspended and GlCode are turned into
    /// stored values by the action that receives them.
    /// </summary>
    public class SaveCategoryRequest
    {
        public string? Description { get; set; }
        public string? Suspended { get; set; }
        public string? GlCode { get; set; }
    }

    [HttpGet]
    public async Task<IActionResult> GetCategories()
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // The LEFT JOIN keeps categories that have no GL code, or whose code has no glaccounts
            // row. Sorting is on the stored DESCRIPTION column, not on the coalesced alias.
            var sql = @"
                    SELECT 
                        c.CODE AS Code,
                        COALESCE(c.DESCRIPTION, '') AS Description,
                        COALESCE(c.SUSPENDED, 'N') AS Suspended,
                        c.glaccounts AS GlCode,
                        g.GLDESCRIPTION AS GlDescription
                    FROM main_categories c
                    LEFT JOIN glaccounts g ON c.glaccounts = g.GLCODE
                    ORDER BY c.DESCRIPTION ASC;";

            // When the table has no rows, this gives an empty sequence and the response is 200
            // with an empty array.
            var categories = await connection.QueryAsync<CategoryDto>(sql);
            return Ok(categories);
        }
        catch (Exception ex)
        {
            // Connection failures and SQL errors both end up here.
            return StatusCode(500, new { message = "Failed to retrieve categories", error = ex.Message });
        }
    }

    [HttpGet("glaccounts")]
    public async Task<IActionResult> GetGlAccounts()
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            var sql = @"
                    SELECT 
                        GLCODE AS GlCode,
                        COALESCE(GLDESCRIPTION, '') AS GlDescription,
                        COALESCE(SUSPENDED, 'N') AS Suspended
                    FROM glaccounts
                    ORDER BY GLDESCRIPTION ASC;";

            var accounts = await connection.QueryAsync<GlAccountDto>(sql);
            return Ok(accounts);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to retrieve GL accounts", error = ex.Message });
        }
    }

    /// <summary>
    /// The int constraint means a path segment that is not an integer never reaches this action.
    /// </summary>
    [HttpGet("{code:int}")]
    public async Task<IActionResult> GetCategoryByCode(int code)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            var sql = @"
                    SELECT 
                        c.CODE AS Code,
                        COALESCE(c.DESCRIPTION, '') AS Description,
                        COALESCE(c.SUSPENDED, 'N') AS Suspended,
                        c.glaccounts AS GlCode,
                        g.GLDESCRIPTION AS GlDescription
                    FROM main_categories c
                    LEFT JOIN glaccounts g ON c.glaccounts = g.GLCODE
                    WHERE c.CODE = @Code;";

            // QueryFirstOrDefaultAsync returns null when no row matches, and the action turns that
            // into a 404.
            var category = await connection.QueryFirstOrDefaultAsync<CategoryDto>(sql, new { Code = code });
            if (category == null)
            {
                return NotFound(new { message = $"Category with code {code} not found." });
            }

            return Ok(category);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to retrieve category", error = ex.Message });
        }
    }

    [HttpPost]
    public async Task<IActionResult> CreateCategory([FromBody] SaveCategoryRequest request)
    {
        // This check runs before any database work, and a description of only whitespace counts as
        // missing.
        if (string.IsNullOrWhiteSpace(request.Description))
        {
            return BadRequest(new { message = "Category Name (Description) is required." });
        }

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // The value is trimmed and compared without regard to case. " TRUE " and "y" both
            // become "Y"; "yes", an empty string or null become "N". With null, both comparisons
            // give null, which is not equal to true.
            string suspended = (request.Suspended?.Trim().Equals("Y", StringComparison.OrdinalIgnoreCase) == true || 
                               request.Suspended?.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) == true) ? "Y" : "N";
            // A blank or whitespace GL code is stored as null, so later reads show no GL
            // description. Any other value is stored trimmed.
            string? glCode = string.IsNullOrWhiteSpace(request.GlCode) ? null : request.GlCode.Trim();

            // The INSERT returns no result set, so ExecuteScalarAsync reads the single value from
            // SELECT LAST_INSERT_ID(): the CODE just generated on this connection.
            var sql = @"
                    INSERT INTO main_categories (DESCRIPTION, SUSPENDED, glaccounts)
                    VALUES (@Description, @Suspended, @GlCode);
                    SELECT LAST_INSERT_ID();";

            var newCode = await connection.ExecuteScalarAsync<int>(sql, new
            {
                Description = request.Description.Trim(),
                Suspended = suspended,
                GlCode = glCode
            });

            // The audit entry is written only after the insert succeeds. If logging throws, the
            // row stays inserted, but the client receives a 500 response.
            await _auditService.LogAsync(
                entityName: "MaintenanceCategory",
                entityId: newCode.ToString(),
                action: "CREATE",
                httpContext: HttpContext,
                postChangeValues: new { Code = newCode, Description = request.Description.Trim(), Suspended = suspended, GlCode = glCode },
                details: $"Created Maintenance Category #{newCode} '{request.Description.Trim()}' (GL: {glCode ?? "None"}, Suspended: {suspended})."
            );

            // Returns 201 with a Location header built from GetCategoryByCode and the new code,
            // plus the saved values in the body.
            return CreatedAtAction(nameof(GetCategoryByCode), new { code = newCode }, new
            {
                code = newCode,
                description = request.Description.Trim(),
                suspended = suspended,
                glCode = glCode,
                message = "Category created successfully."
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to create category", error = ex.Message });
        }
    }

    [HttpPut("{code:int}")]
    public async Task<IActionResult> UpdateCategory(int code, [FromBody] SaveCategoryRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Description))
        {
            return BadRequest(new { message = "Category Name (Description) is required." });
        }

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // This dynamic row serves as the existence check and as the pre-change snapshot for
            // the audit. Its columns are not coalesced, so nulls reach the audit as they are.
            var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT CODE AS Code, DESCRIPTION AS Description, SUSPENDED AS Suspended, glaccounts AS GlCode FROM main_categories WHERE CODE = @Code;",
                new { Code = code });
            if (existing == null)
            {
                return NotFound(new { message = $"Category with code {code} not found." });
            }

            string suspended = (request.Suspended?.Trim().Equals("Y", StringComparison.OrdinalIgnoreCase) == true || 
                               request.Suspended?.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) == true) ? "Y" : "N";
            string? glCode = string.IsNullOrWhiteSpace(request.GlCode) ? null : request.GlCode.Trim();

            // Every field is replaced. A request that leaves out GlCode clears the GL link, and
            // one that leaves out Suspended sets the category to "N".
            var sql = @"
                    UPDATE main_categories
                    SET DESCRIPTION = @Description,
                        SUSPENDED = @Suspended,
                        glaccounts = @GlCode
                    WHERE CODE = @Code;";

            // The affected-row count is not checked, because the row's existence was confirmed
            // above.
            await connection.ExecuteAsync(sql, new
            {
                Code = code,
                Description = request.Description.Trim(),
                Suspended = suspended,
                GlCode = glCode
            });

            await _auditService.LogAsync(
                entityName: "MaintenanceCategory",
                entityId: code.ToString(),
                action: "UPDATE",
                httpContext: HttpContext,
                preChangeValues: existing,
                postChangeValues: new { Code = code, Description = request.Description.Trim(), Suspended = suspended, GlCode = glCode },
                details: $"Updated Maintenance Category #{code} '{request.Description.Trim()}' (GL: {glCode ?? "None"}, Suspended: {suspended})."
            );

            return Ok(new
            {
                code = code,
                description = request.Description.Trim(),
                suspended = suspended,
                glCode = glCode,
                message = "Category updated successfully."
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to update category", error = ex.Message });
        }
    }

    [HttpPatch("{code:int}/toggle-suspend")]
    public async Task<IActionResult> ToggleSuspend(int code)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // This read is used for the 404 check and to supply the old status and description to
            // the audit entry.
            var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT CODE AS Code, DESCRIPTION AS Description, SUSPENDED AS Suspended FROM main_categories WHERE CODE = @Code;",
                new { Code = code });
            if (existing == null)
            {
                return NotFound(new { message = $"Category with code {code} not found." });
            }

            // The flip is worked out in SQL from the stored value. 'Y' becomes 'N', and anything
            // else, including NULL or 'N', becomes 'Y', because NULL = 'Y' is not true. The
            // trailing SELECT gives the new value as the scalar result.
            var sql = @"
                    UPDATE main_categories
                    SET SUSPENDED = CASE WHEN SUSPENDED = 'Y' THEN 'N' ELSE 'Y' END
                    WHERE CODE = @Code;
                    SELECT SUSPENDED FROM main_categories WHERE CODE = @Code;";

            var newStatus = await connection.ExecuteScalarAsync<string>(sql, new { Code = code });

            // The cast gives the audit's pre-change value a concrete string type, since the source
            // is dynamic.
            await _auditService.LogAsync(
                entityName: "MaintenanceCategory",
                entityId: code.ToString(),
                action: "UPDATE",
                httpContext: HttpContext,
                preChangeValues: new { Suspended = (string)existing.Suspended },
                postChangeValues: new { Suspended = newStatus },
                details: $"Toggled status of Maintenance Category #{code} '{existing.Description}' to {(newStatus == "Y" ? "SUSPENDED" : "ACTIVE")}."
            );

            // The message is derived from the value read back after the update, not from the value
            // read before it.
            return Ok(new
            {
                code,
                suspended = newStatus,
                message = newStatus == "Y" ? "Category suspended." : "Category activated."
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to toggle category status", error = ex.Message });
        }
    }

    /// <summary>
    /// Always returns 400, even for a code that does not exist. Suspension through toggle-suspend
    /// or update is the only way to retire a category.
    /// </summary>
    [HttpDelete("{code:int}")]
    public IActionResult DeleteCategory(int code)
    {
        return BadRequest(new { message = "Categories cannot be deleted. Please suspend the category instead." });
    }
}
