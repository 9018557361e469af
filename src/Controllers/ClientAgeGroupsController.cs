/*
 * Serves an HTTP API that lists, reads, creates, updates and deletes client age analysis groups
 * kept in client_age_analysis_groups, with client membership read from client_age_analysis_links
 * and joined to clients for display names. Each action opens its own connection from the injected
 * factory, runs Dapper queries, and turns any exception that reaches its outer catch into a 500
 * response carrying the exception message. Create, update and delete also mirror the group's id
 * and name into the clientgroup table inside a try block that swallows errors, then write an audit
 * entry through the audit service with the current HTTP context. The linked-clients query is run
 * both inside the single-group read and on its own endpoint.
 */
namespace Talnomex.Dashboard.Backend.Controllers;

using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Dapper;
using MySqlConnector;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Talnomex.Dashboard.Backend.Services;

/// <summary>
/// The [controller] token resolves to the class name without its Controller suffix, so every action
/// is routed under api/ClientAgeGroups.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class ClientAgeGroupsController : ControllerBase
{
    /// <summary>
    /// Each action creates and disposes its own connection from this factory, so no connection is
    /// shared between requests.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;
    /// <summary>
    /// Called only after a write has succeeded, so rejected or failed requests leave no audit
    /// entry.
    /// </summary>
    private readonly IAuditService _auditService;

    public ClientAgeGroupsController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _auditService = auditService;
    }

    /// <summary>
    /// Header precedence is X-User-Code, then X-User-Email, then the literal "SYSTEM", and a header
    /// holding only whitespace counts as missing. For example, an empty X-User-Code with
    /// X-User-Email "ops" yields "ops". The result is stored as created_by when a group is created.
    /// </summary>
    private string GetCurrentUserCode()
    {
        if (Request.Headers.TryGetValue("X-User-Code", out var code) && !string.IsNullOrWhiteSpace(code))
        {
            return code.ToString();
        }
        if (Request.Headers.TryGetValue("X-User-Email", out var email) && !string.IsNullOrWhiteSpace(email))
        {
            return email.ToString();
        }
        return "SYSTEM";
    }

    /// <summary>
    /// Adds X-User-Name in front of the chain above, so lookup order is name, code, email, then
    /// "SYSTEM".
    /// </summary>
    private string GetCurrentUserName()
    {
        if (Request.Headers.TryGetValue("X-User-Name", out var name) && !string.IsNullOrWhiteSpace(name))
        {
            return name.ToString();
        }
        return GetCurrentUserCode();
    }

    // DTOs for API
    public class ClientAgeGroupItemDto
    {
        /// <summary>
        /// Filled by Dapper from the SQL column aliases, so renaming a property requires renaming
        /// its alias in every query that maps to this type.
        /// </summary>
        public int Id { get; set; }
        public string GroupCode { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        /// <summary>
        /// The read queries wrap description and created_by in COALESCE, so these come back as
        /// empty strings rather than null.
        /// </summary>
        public string Description { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
        /// <summary>
        /// COUNT(DISTINCT deb_code) over a LEFT JOIN, so a group with no links reports 0 and a
        /// client linked twice to one group counts once.
        /// </summary>
        public int LinkedClientsCount { get; set; }
    }

    public class CreateClientAgeGroupRequest
    {
        /// <summary>
        /// Trimmed and upper-cased before the uniqueness check and insert, so " ab1 " is stored and
        /// checked as "AB1".
        /// </summary>
        public string GroupCode { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>
        /// Defaults to true when the JSON body omits it, so new groups are active unless the caller
        /// says otherwise.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    public class UpdateClientAgeGroupRequest
    {
        /// <summary>
        /// This request has no code field, so a group's code cannot change after creation.
        /// </summary>
        public string GroupName { get; set; } = string.Empty;
        /// <summary>
        /// A null description is saved as an empty string.
        /// </summary>
        public string? Description { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class LinkedClientSummaryDto
    {
        /// <summary>
        /// Taken from the links table as stored, without trimming, even though the join to clients
        /// compares trimmed codes.
        /// </summary>
        public string DebCode { get; set; } = string.Empty;
        /// <summary>
        /// Falls back to the deb code when no clients row matches.
        /// </summary>
        public string DebName { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
        public DateTime? LinkedAt { get; set; }
    }

    // GET all Client Age Analysis Groups
    [HttpGet]
    public async Task<IActionResult> GetAgeGroups(
        [FromQuery] string? search,
        [FromQuery] bool? activeOnly)
    {
        try
        {
            // The using declaration disposes the connection when the method returns, on success or
            // failure.
            using var connection = _dbConnectionFactory.CreateConnection();

            // The LEFT JOIN keeps groups with no links, and COUNT(DISTINCT) ignores the NULL link
            // codes those rows produce.
            var sql = @"
                    SELECT 
                        g.id AS Id,
                        g.group_code AS GroupCode,
                        g.group_name AS GroupName,
                        COALESCE(g.description, '') AS Description,
                        (g.is_active = 1) AS IsActive,
                        g.created_at AS CreatedAt,
                        COALESCE(g.created_by, '') AS CreatedBy,
                        COUNT(DISTINCT l.deb_code) AS LinkedClientsCount
                    FROM client_age_analysis_groups g
                    LEFT JOIN client_age_analysis_links l ON l.group_id = g.id
                ";

            // Filters are joined with AND, and their values go through named parameters rather
            // than into the SQL text.
            var filters = new List<string>();
            var parameters = new DynamicParameters();

            if (!string.IsNullOrWhiteSpace(search))
            {
                // One @Search parameter is bound to all three columns, so a match in any of code,
                // name or description includes the group; a NULL description never matches.
                filters.Add("(g.group_code LIKE @Search OR g.group_name LIKE @Search OR g.description LIKE @Search)");
                // The search is trimmed and wrapped in wildcards, so "  net " becomes "%net%"; any
                // % or _ typed by the caller keeps its LIKE meaning.
                parameters.Add("Search", $"%{search.Trim()}%");
            }

            // Both null and false leave inactive groups in the result; only true filters them out.
            if (activeOnly.HasValue && activeOnly.Value)
            {
                filters.Add("g.is_active = 1");
            }

            // The WHERE clause has to be appended before the GROUP BY text that follows, so rows
            // are filtered before aggregation.
            if (filters.Any())
            {
                sql += " WHERE " + string.Join(" AND ", filters);
            }

            // Every non-aggregated selected column is listed in GROUP BY, and the list is ordered
            // by name for display.
            sql += @"
                    GROUP BY g.id, g.group_code, g.group_name, g.description, g.is_active, g.created_at, g.created_by
                    ORDER BY g.group_name ASC;";

            var groups = await connection.QueryAsync<ClientAgeGroupItemDto>(sql, parameters);
            // Materialised once so the summary figures below are computed in memory over the same
            // filtered rows.
            var groupsList = groups.ToList();

            // totalLinkedClients adds up the per-group counts, so a client linked to groups A and
            // B adds 2, not 1.
            return Ok(new
            {
                data = groupsList,
                totalCount = groupsList.Count,
                activeCount = groupsList.Count(x => x.IsActive),
                totalLinkedClients = groupsList.Sum(x => x.LinkedClientsCount)
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to fetch client age analysis groups: " + ex.Message });
        }
    }

    // GET single Client Age Analysis Group by ID
    [HttpGet("{id}")]
    public async Task<IActionResult> GetAgeGroup(int id)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Same projection as the list query restricted to one id, so the single-group view and
            // the list rows report the same values.
            var sql = @"
                    SELECT 
                        g.id AS Id,
                        g.group_code AS GroupCode,
                        g.group_name AS GroupName,
                        COALESCE(g.description, '') AS Description,
                        (g.is_active = 1) AS IsActive,
                        g.created_at AS CreatedAt,
                        COALESCE(g.created_by, '') AS CreatedBy,
                        COUNT(DISTINCT l.deb_code) AS LinkedClientsCount
                    FROM client_age_analysis_groups g
                    LEFT JOIN client_age_analysis_links l ON l.group_id = g.id
                    WHERE g.id = @Id
                    GROUP BY g.id, g.group_code, g.group_name, g.description, g.is_active, g.created_at, g.created_by LIMIT 1;";

            // The WHERE runs before GROUP BY, so an unknown id produces no row and this returns
            // null rather than a row with a zero count.
            var group = await connection.QueryFirstOrDefaultAsync<ClientAgeGroupItemDto>(sql, new { Id = id });

            if (group == null)
            {
                return NotFound(new { error = $"Client Age Analysis Group with ID {id} was not found." });
            }

            // Get linked clients
            string linkedSql = @"
                    SELECT 
                        l.deb_code AS DebCode,
                        COALESCE(c.DEB_NAME, l.deb_code) AS DebName,
                        (l.is_default = 1) AS IsDefault,
                        l.linked_at AS LinkedAt
                    FROM client_age_analysis_links l
                    LEFT JOIN clients c ON TRIM(c.DEB_CODE) = TRIM(l.deb_code)
                    WHERE l.group_id = @Id
                    ORDER BY c.DEB_NAME ASC;";

            // The join compares trimmed codes on both sides so padded codes still match, and MySQL
            // sorts NULL names first in ascending order, so links without a matching client come
            // first.
            var linkedClients = await connection.QueryAsync<LinkedClientSummaryDto>(linkedSql, new { Id = id });

            // The group and its links are returned together, so callers need only one request for
            // a detail view.
            return Ok(new
            {
                group = group,
                linkedClients = linkedClients.ToList()
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to fetch client age group details: " + ex.Message });
        }
    }

    // POST to create a new Client Age Analysis Group
    [HttpPost]
    public async Task<IActionResult> CreateAgeGroup([FromBody] CreateClientAgeGroupRequest request)
    {
        // Validation runs before any connection is opened, and whitespace-only values are rejected
        // with 400.
        if (string.IsNullOrWhiteSpace(request.GroupCode))
        {
            return BadRequest(new { error = "Group Code is required." });
        }
        if (string.IsNullOrWhiteSpace(request.GroupName))
        {
            return BadRequest(new { error = "Group Name is required." });
        }

        string cleanCode = request.GroupCode.Trim().ToUpper();
        string cleanName = request.GroupName.Trim();

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Verify uniqueness of GroupCode
            var existingCount = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(1) FROM client_age_analysis_groups WHERE group_code = @Code;",
                new { Code = cleanCode });

            // An existing code returns 409 and nothing is inserted; the count query compares the
            // already-cleaned code.
            if (existingCount > 0)
            {
                return Conflict(new { error = $"A Client Age Analysis Group with code '{cleanCode}' already exists." });
            }

            var currentUserCode = GetCurrentUserCode();

            // Both statements run in one command on the same connection, so LAST_INSERT_ID returns
            // the id generated by this insert, and ExecuteScalar reads it from the SELECT.
            var sql = @"
                    INSERT INTO client_age_analysis_groups (group_code, group_name, description, is_active, created_by)
                    VALUES (@GroupCode, @GroupName, @Description, @IsActive, @CreatedBy);
                    SELECT LAST_INSERT_ID();";

            // IsActive is sent as 1 or 0 to match the is_active = 1 tests used by the read
            // queries.
            var newId = await connection.ExecuteScalarAsync<int>(sql, new
            {
                GroupCode = cleanCode,
                GroupName = cleanName,
                Description = request.Description?.Trim() ?? string.Empty,
                IsActive = request.IsActive ? 1 : 0,
                CreatedBy = currentUserCode
            });

            // Also insert into `clientgroup` (base CLIENTGROUP -> DESCRIPTION) to preserve legacy compatibility
            try
            {
                // Uses the new group id as AUTONO and only the first 30 characters of the name, so
                // a 42-character name is cut to 30 while shorter names pass unchanged. INSERT
                // IGNORE leaves any existing row with that AUTONO untouched.
                await connection.ExecuteAsync(@"INSERT IGNORE INTO clientgroup (AUTONO, DESCRIPTION) VALUES (@Id, @Description);", new { Id = newId, Description = cleanName.Length > 30 ? cleanName.Substring(0, 30) : cleanName });
            }
            catch
            {
                // non-fatal if clientgroup doesn't exist or insertion fails
            }

            // Only the details string carries the change, since both pre- and post-change values
            // are passed as null.
            await _auditService.LogAsync(
                entityName: "ClientAgeGroup",
                entityId: newId.ToString(),
                action: "CREATE",
                httpContext: HttpContext,
                preChangeValues: null,
                postChangeValues: null,
                details: $"Created Client Age Analysis Group '{cleanCode}' ({cleanName}).");

            // Returns 201 with a Location pointing at GetAgeGroup for the new id, and echoes the
            // cleaned values rather than re-reading the row.
            return CreatedAtAction(nameof(GetAgeGroup), new { id = newId }, new
            {
                id = newId,
                groupCode = cleanCode,
                groupName = cleanName,
                description = request.Description?.Trim() ?? string.Empty,
                isActive = request.IsActive,
                message = "Client Age Analysis Group created successfully."
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to create client age analysis group: " + ex.Message });
        }
    }

    // PUT to update an existing Client Age Analysis Group
    [HttpPut("{id}")]
    public async Task<IActionResult> UpdateAgeGroup(int id, [FromBody] UpdateClientAgeGroupRequest request)
    {
        // Only the name is required here; the description and active flag can be empty or left at
        // their defaults.
        if (string.IsNullOrWhiteSpace(request.GroupName))
        {
            return BadRequest(new { error = "Group Name is required." });
        }

        string cleanName = request.GroupName.Trim();

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Check if record exists
            var existing = await connection.QueryFirstOrDefaultAsync<ClientAgeGroupItemDto>(
                "SELECT id, group_code AS GroupCode, group_name AS GroupName, description, is_active FROM client_age_analysis_groups WHERE id = @Id;",
                new { Id = id });

            // The lookup gives a 404 for unknown ids and also supplies the unchanged group code
            // quoted in the audit text.
            if (existing == null)
            {
                return NotFound(new { error = $"Client Age Analysis Group with ID {id} was not found." });
            }

            // group_code is deliberately absent from SET, keeping codes fixed after creation.
            string sql = @"
                    UPDATE client_age_analysis_groups
                    SET group_name = @GroupName,
                        description = @Description,
                        is_active = @IsActive
                    WHERE id = @Id;";

            await connection.ExecuteAsync(sql, new
            {
                Id = id,
                GroupName = cleanName,
                Description = request.Description?.Trim() ?? string.Empty,
                IsActive = request.IsActive ? 1 : 0
            });

            // Also update the base `clientgroup` DESCRIPTION to keep the original schema in sync
            try
            {
                // Applies the same 30-character cut as on create; when no clientgroup row has this
                // AUTONO the statement changes nothing and no error follows.
                await connection.ExecuteAsync(@"UPDATE clientgroup SET DESCRIPTION = @Description WHERE AUTONO = @Id;", new { Id = id, Description = cleanName.Length > 30 ? cleanName.Substring(0, 30) : cleanName });
            }
            catch
            {
                // non-fatal if clientgroup doesn't exist or update fails
            }

            // The audit text combines the stored code with the new name and active flag.
            await _auditService.LogAsync(
                entityName: "ClientAgeGroup",
                entityId: id.ToString(),
                action: "UPDATE",
                httpContext: HttpContext,
                preChangeValues: null,
                postChangeValues: null,
                details: $"Updated Client Age Analysis Group '{existing.GroupCode}' name to '{cleanName}', active: {request.IsActive}.");

            return Ok(new { message = "Client Age Analysis Group updated successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to update client age analysis group: " + ex.Message });
        }
    }

    // DELETE a Client Age Analysis Group
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteAgeGroup(int id)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Look up group code for the audit trail / error message before deletion.
            var existing = await connection.QueryFirstOrDefaultAsync<ClientAgeGroupItemDto>(
                "SELECT id, group_code AS GroupCode, group_name AS GroupName FROM client_age_analysis_groups WHERE id = @Id;",
                new { Id = id });

            // Read before anything is deleted, so the code and name are still available for the
            // messages and audit entry below.
            if (existing == null)
            {
                return NotFound(new { error = $"Client Age Analysis Group with ID {id} was not found." });
            }

            // Block deletion while any client is linked to this group.
            var linkedCount = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(1) FROM client_age_analysis_links WHERE group_id = @Id;",
                new { Id = id });

            // Any link at all blocks deletion with a 400 that reports the count, so callers must
            // remove every link first.
            if (linkedCount > 0)
            {
                return BadRequest(new { error = $"Cannot delete Client Age Analysis Group '{existing.GroupCode}' because it is linked to {linkedCount} client(s). Please unlink all clients before deleting." });
            }

            // Delete from linkers first as defensive cleanup.
            await connection.ExecuteAsync(
                "DELETE FROM clientlinkgroup WHERE GROUPNO = @Id;",
                new { Id = id });

            // Delete from the new custom table.
            await connection.ExecuteAsync(
                "DELETE FROM client_age_analysis_groups WHERE id = @Id;",
                new { Id = id });

            // Also remove the corresponding `clientgroup` base record to keep legacy tables in sync
            try
            {
                // Runs after the clientlinkgroup and group rows are removed; those two deletes are
                // outside this inner try, so their failures reach the outer catch, while a failure
                // here is swallowed and the group stays deleted.
                await connection.ExecuteAsync(@"DELETE FROM clientgroup WHERE AUTONO = @Id;", new { Id = id });
            }
            catch
            {
                // non-fatal if base table doesn't exist or delete fails
            }

            // Uses the code and name captured before deletion, since the row no longer exists at
            // this point.
            await _auditService.LogAsync(
                entityName: "ClientAgeGroup",
                entityId: id.ToString(),
                action: "DELETE",
                httpContext: HttpContext,
                preChangeValues: null,
                postChangeValues: null,
                details: $"Deleted Client Age Analysis Group '{existing.GroupCode}' ({existing.GroupName}).");

            return Ok(new { message = $"Client Age Analysis Group '{existing.GroupCode}' deleted successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to delete client age analysis group: " + ex.Message });
        }
    }

    // GET linked clients for a specific Client Age Analysis group
    [HttpGet("{id}/clients")]
    public async Task<IActionResult> GetLinkedClients(int id)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Same query as in GetAgeGroup, but the group is not checked for existence, so an
            // unknown id returns 200 with an empty list.
            string sql = @"
                    SELECT 
                        l.deb_code AS DebCode,
                        COALESCE(c.DEB_NAME, l.deb_code) AS DebName,
                        (l.is_default = 1) AS IsDefault,
                        l.linked_at AS LinkedAt
                    FROM client_age_analysis_links l
                    LEFT JOIN clients c ON TRIM(c.DEB_CODE) = TRIM(l.deb_code)
                    WHERE l.group_id = @Id
                    ORDER BY c.DEB_NAME ASC;";

            var links = await connection.QueryAsync<LinkedClientSummaryDto>(sql, new { Id = id });

            // Returns a bare array rather than the wrapped object GetAgeGroup sends, so callers of
            // the two endpoints parse different shapes.
            return Ok(links.ToList());
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to retrieve linked clients: " + ex.Message });
        }
    }
}
