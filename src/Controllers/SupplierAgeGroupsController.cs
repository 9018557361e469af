/*
 * Serves HTTP endpoints to list, read, create, update and delete supplier age analysis groups
 * stored in MySQL, using Dapper with parameterized SQL. Each action opens its own connection from
 * the factory, disposes it when the action ends, and returns an anonymous JSON object. Any
 * exception is caught and turned into a 500 response that carries the exception message. The read
 * endpoints join the links table to count the distinct suppliers attached to a group. Create,
 * update and delete each call the audit service after the database change, and create stores the
 * caller identity taken from request headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// With ApiController, binding failures such as a non-numeric id or an unreadable body return
    /// 400 before an action runs, and the route resolves to api/SupplierAgeGroups.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class SupplierAgeGroupsController : ControllerBase
    {
        /// <summary>
        /// Source of a new database connection for each action, released by the using declaration
        /// in that action.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Receives one entry per successful create, update or delete, written after the SQL has
        /// run.
        /// </summary>
        private readonly IAuditService _auditService;

        public SupplierAgeGroupsController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
        }

        /// <summary>
        /// Resolves the caller in the order X-User-Code, then X-User-Email, then the literal
        /// "SYSTEM"; a header that is present but blank or whitespace counts as absent.
        /// </summary>
        private string GetCurrentUserCode()
        {
            if (Request.Headers.TryGetValue("X-User-Code", out var codeHeader) && !string.IsNullOrWhiteSpace(codeHeader))
                return codeHeader.ToString();
            if (Request.Headers.TryGetValue("X-User-Email", out var emailHeader) && !string.IsNullOrWhiteSpace(emailHeader))
                return emailHeader.ToString();
            return "SYSTEM";
        }

        /// <summary>
        /// Prefers X-User-Name and otherwise falls back to the same chain as GetCurrentUserCode, so
        /// it never returns an empty string.
        /// </summary>
        private string GetCurrentUserName()
        {
            if (Request.Headers.TryGetValue("X-User-Name", out var nameHeader) && !string.IsNullOrWhiteSpace(nameHeader))
                return nameHeader.ToString();
            return GetCurrentUserCode();
        }

        // DTOs
        public class SupplierAgeGroupItemDto
        {
            /// <summary>
            /// Dapper fills these properties by matching the column aliases in the SELECT
            /// statements below, so renaming one needs the alias renamed too.
            /// </summary>
            public int Id { get; set; }
            public string GroupCode { get; set; } = string.Empty;
            public string GroupName { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            /// <summary>
            /// Comes from the SQL expression (g.is_active = 1), so any stored value other than 1
            /// reads as false.
            /// </summary>
            public bool IsActive { get; set; }
            public DateTime CreatedAt { get; set; }
            public string CreatedBy { get; set; } = string.Empty;
            /// <summary>
            /// Zero for a group with no links, because the LEFT JOIN yields NULL crnumber values,
            /// which COUNT ignores.
            /// </summary>
            public int LinkedSuppliersCount { get; set; }
        }

        /// <summary>
        /// A body that omits IsActive creates an active group, because of the true default.
        /// </summary>
        public class CreateSupplierAgeGroupRequest
        {
            public string GroupCode { get; set; } = string.Empty;
            public string GroupName { get; set; } = string.Empty;
            public string? Description { get; set; }
            public bool IsActive { get; set; } = true;
        }

        /// <summary>
        /// Carries no GroupCode, so a group's code cannot be changed after creation.
        /// </summary>
        public class UpdateSupplierAgeGroupRequest
        {
            public string GroupName { get; set; } = string.Empty;
            public string? Description { get; set; }
            public bool IsActive { get; set; } = true;
        }

        [HttpGet]
        public async Task<IActionResult> GetAgeGroups([FromQuery] string? search, [FromQuery] bool? activeOnly)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // The LEFT JOIN keeps groups that have no links, and COUNT(DISTINCT) counts a
                // supplier linked twice to the same group only once.
                var sql = @"
                    SELECT 
                        g.id AS Id,
                        g.group_code AS GroupCode,
                        g.group_name AS GroupName,
                        COALESCE(g.description, '') AS Description,
                        (g.is_active = 1) AS IsActive,
                        g.created_at AS CreatedAt,
                        COALESCE(g.created_by, '') AS CreatedBy,
                        COUNT(DISTINCT l.crnumber) AS LinkedSuppliersCount
                    FROM supplier_age_analysis_groups g
                    LEFT JOIN supplier_age_analysis_links l ON l.group_id = g.id
                ";
                var whereClauses = new List<string>();
                var parameters = new DynamicParameters();

                // The trimmed term is wrapped in %, so " abc " becomes "%abc%"; that one parameter
                // is matched against code, name and description with OR.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    whereClauses.Add("(g.group_code LIKE @Search OR g.group_name LIKE @Search OR g.description LIKE @Search)");
                    parameters.Add("Search", "%" + search.Trim() + "%");
                }

                // A false or missing activeOnly applies no filter and returns inactive groups as
                // well.
                if (activeOnly.HasValue && activeOnly.Value)
                {
                    whereClauses.Add("g.is_active = 1");
                }

                // WHERE has to be appended before GROUP BY and ORDER BY; the filters are joined
                // with AND, so a search plus activeOnly must satisfy both.
                if (whereClauses.Any())
                {
                    sql += " WHERE " + string.Join(" AND ", whereClauses);
                }

                sql += @"
                    GROUP BY g.id, g.group_code, g.group_name, g.description, g.is_active, g.created_at, g.created_by
                    ORDER BY g.group_name ASC;";

                var groupsDto = await connection.QueryAsync<SupplierAgeGroupItemDto>(sql, parameters);
                var list = groupsDto.ToList();
                
                // The totals are computed from the filtered list, so they follow the search.
                // totalLinkedSuppliers adds up the per-group counts, so a supplier linked to two
                // groups adds 2.
                return Ok(new
                {
                    items = list,
                    totalCount = list.Count,
                    activeCount = list.Count(x => x.IsActive),
                    totalLinkedSuppliers = list.Sum(x => x.LinkedSuppliersCount)
                });
            }
            catch (Exception ex)
            {
                // The exception text is passed to the caller inside the message.
                return StatusCode(500, new { message = "Failed to fetch age analysis groups: " + ex.Message });
            }
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetAgeGroup(int id)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                var sql = @"
                    SELECT 
                        g.id AS Id,
                        g.group_code AS GroupCode,
                        g.group_name AS GroupName,
                        COALESCE(g.description, '') AS Description,
                        (g.is_active = 1) AS IsActive,
                        g.created_at AS CreatedAt,
                        COALESCE(g.created_by, '') AS CreatedBy,
                        COUNT(DISTINCT l.crnumber) AS LinkedSuppliersCount
                    FROM supplier_age_analysis_groups g
                    LEFT JOIN supplier_age_analysis_links l ON l.group_id = g.id
                    WHERE g.id = @Id
                    GROUP BY g.id, g.group_code, g.group_name, g.description, g.is_active, g.created_at, g.created_by LIMIT 1;";

                // Returns null when no row has this id, which leads to the 404 below.
                var group = await connection.QueryFirstOrDefaultAsync<SupplierAgeGroupItemDto>(sql, new { Id = id });

                if (group == null)
                {
                    return NotFound(new { message = $"Age Analysis Group with ID {id} was not found." });
                }

                // fetch linked suppliers
                var linksSql = @"
                    SELECT 
                        l.crnumber AS CrNumber,
                        COALESCE(s.CRNAME, l.crnumber) AS CrName,
                        (l.is_default = 1) AS IsDefault,
                        l.linked_at AS LinkedAt
                    FROM supplier_age_analysis_links l
                    LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(l.crnumber)
                    WHERE l.group_id = @Id
                    ORDER BY s.CRNAME ASC;";

                // Supplier names come from subgeneralinfo, matched on trimmed CR numbers. When no
                // name matches, CrName falls back to the raw crnumber, and because MySQL sorts
                // NULL first in ascending order, those rows appear first. The rows are dynamic,
                // keyed by the aliases.
                var linked = await connection.QueryAsync(linksSql, new { Id = id });

                // The response wraps the group DTO and its supplier rows, so clients read group.*
                // and linkedSuppliers[*].
                return Ok(new
                {
                    group,
                    linkedSuppliers = linked.ToList()
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Error retrieving age group: " + ex.Message });
            }
        }

        [HttpPost]
        public async Task<IActionResult> CreateAgeGroup([FromBody] CreateSupplierAgeGroupRequest request)
        {
            // The code is validated before the name, so a request missing both reports only the
            // code.
            if (request == null || string.IsNullOrWhiteSpace(request.GroupCode))
                return BadRequest(new { message = "Group Code is required." });
            if (string.IsNullOrWhiteSpace(request.GroupName))
                return BadRequest(new { message = "Group Name is required." });

            // The code is stored trimmed and upper-cased, for example " ab1 " becomes "AB1". The
            // duplicate check compares it against UPPER(TRIM(group_code)), so an older row stored
            // as "ab1 " also blocks it.
            var code = request.GroupCode.Trim().ToUpper();
            var name = request.GroupName.Trim();
            // A missing description stays null and is stored as NULL; the read endpoints turn it
            // into an empty string through COALESCE.
            var desc = request.Description?.Trim();

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Check duplicate code
                var existingCount = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM supplier_age_analysis_groups WHERE UPPER(TRIM(group_code)) = @Code",
                    new { Code = code });

                // A duplicate code is reported as 400, not 409, before anything is inserted.
                if (existingCount > 0)
                {
                    return BadRequest(new { message = $"An Age Analysis Group with code '{code}' already exists." });
                }

                // This value is stored in created_by; it comes from the request headers, or
                // "SYSTEM" when none are sent.
                var callerCode = GetCurrentUserCode();

                var insertSql = @"
                    INSERT INTO supplier_age_analysis_groups (group_code, group_name, description, is_active, created_at, created_by)
                    VALUES (@GroupCode, @GroupName, @Description, @IsActive, NOW(), @CreatedBy);
                    SELECT LAST_INSERT_ID();";

                // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same
                // connection. LAST_INSERT_ID is scoped to the connection, and the scalar returned
                // is the new row's id. The bool is sent as 1 or 0.
                var newId = await connection.ExecuteScalarAsync<int>(insertSql, new
                {
                    GroupCode = code,
                    GroupName = name,
                    Description = desc,
                    IsActive = request.IsActive ? 1 : 0,
                    CreatedBy = callerCode
                });

                // Record audit log
                await _auditService.LogAsync(
                    "supplier_age_analysis_groups",
                    newId.ToString(),
                    "CREATE",
                    HttpContext,
                    details: $"Created supplier age analysis group '{code}' - '{name}' (ID: {newId})"
                );

                // The response echoes the normalized code and name, which can differ from the
                // request text after trimming and upper-casing.
                return Ok(new
                {
                    id = newId,
                    groupCode = code,
                    groupName = name,
                    message = $"Age Analysis Group '{name}' created successfully."
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to create age analysis group: " + ex.Message });
            }
        }

        /// <summary>
        /// Replaces name, description and active flag together, so omitting Description clears it
        /// to NULL and omitting IsActive sets the group active.
        /// </summary>
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateAgeGroup(int id, [FromBody] UpdateSupplierAgeGroupRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.GroupName))
                return BadRequest(new { message = "Group Name is required." });

            var name = request.GroupName.Trim();
            var desc = request.Description?.Trim();

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // The current row is read as a dynamic object. It gives the 404 check, the audit's
                // pre-change values, and the group_code shown in the audit details.
                var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT id, group_code, group_name, description, is_active FROM supplier_age_analysis_groups WHERE id = @Id",
                    new { Id = id });

                if (existing == null)
                {
                    return NotFound(new { message = $"Age Analysis Group with ID {id} was not found." });
                }

                var callerCode = GetCurrentUserCode();

                var updateSql = @"
                    UPDATE supplier_age_analysis_groups 
                    SET group_name = @GroupName,
                        description = @Description,
                        is_active = @IsActive
                    WHERE id = @Id;";

                // The values are written exactly as normalized above, with IsActive converted to 1
                // or 0 to match the insert.
                await connection.ExecuteAsync(updateSql, new
                {
                    GroupName = name,
                    Description = desc,
                    IsActive = request.IsActive ? 1 : 0,
                    Id = id
                });

                // The post-change object uses request-style names, while the pre-change object
                // keeps the column names from the SELECT.
                await _auditService.LogAsync(
                    "supplier_age_analysis_groups",
                    id.ToString(),
                    "UPDATE",
                    HttpContext,
                    preChangeValues: existing,
                    postChangeValues: new { GroupName = name, Description = desc, IsActive = request.IsActive ? 1 : 0 },
                    details: $"Updated age analysis group #{id} ('{(string)existing.group_code}')"
                );

                // The response holds only the id and trimmed name, not the full updated row.
                return Ok(new
                {
                    id = id,
                    groupName = name,
                    message = $"Age Analysis Group #{id} updated successfully."
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to update age analysis group: " + ex.Message });
            }
        }

        /// <summary>
        /// Returns 404 for an unknown id; otherwise it removes the group together with every link
        /// row that references it.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteAgeGroup(int id)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT id, group_code, group_name FROM supplier_age_analysis_groups WHERE id = @Id",
                    new { Id = id });

                if (existing == null)
                {
                    return NotFound(new { message = $"Age Analysis Group with ID {id} was not found." });
                }

                // The link rows, then the sublinkgroup rows, then the group row are deleted as
                // separate commands on one connection. If a later command throws, the earlier
                // deletes stay in place and a 500 is returned.
                var callerCode = GetCurrentUserCode();

                // First cascade delete all links
                await connection.ExecuteAsync("DELETE FROM supplier_age_analysis_links WHERE group_id = @Id", new { Id = id });
                
                // Also delete any old representation in sublinkgroup if exists
                await connection.ExecuteAsync("DELETE FROM sublinkgroup WHERE groupno = @Id", new { Id = id });

                // Perform actual delete
                await connection.ExecuteAsync("DELETE FROM supplier_age_analysis_groups WHERE id = @Id", new { Id = id });

                // Record audit
                await _auditService.LogAsync(
                    "supplier_age_analysis_groups",
                    id.ToString(),
                    "DELETE",
                    HttpContext,
                    details: $"Deleted age analysis group '{(string)existing.group_code}' - '{(string)existing.group_name}' (ID: {id})"
                );

                // The name comes from the row read before deletion, because the row no longer
                // exists at this point.
                return Ok(new { message = "Age Analysis Group '" + (string)existing.group_name + "' deleted successfully." });
            }
            catch (Exception ex)
            {
                // This is reached after a failure in any of the three deletes or in the audit
                // call, and it returns the exception text as the other actions do.
                return StatusCode(500, new { message = "Failed to delete age analysis group: " + ex.Message });
            }
        }
    }
}
