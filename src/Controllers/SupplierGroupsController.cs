/*
 * Serves create, read, update and delete endpoints for supplier account groups kept in the
 * subgroup table, and counts how many subgeneralinfo rows point at each group through GROUPNO.
 * Each action opens its own connection from the injected factory, runs Dapper SQL, and returns an
 * anonymous JSON object. Create, update and delete call the audit service only after their SQL has
 * run. Any exception in the database section becomes a 500 response carrying the exception
 * message. Descriptions are trimmed, cut to 100 characters, and checked for case-insensitive
 * duplicates before they are written.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// By ASP.NET Core route convention, [controller] resolves to the class name without its
    /// Controller suffix, so the routes start at api/SupplierGroups.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class SupplierGroupsController : ControllerBase
    {
        /// <summary>
        /// Each action creates its own connection here and disposes it when the action returns, so
        /// no connection is shared between requests.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Receives one entry per successful create, update or delete, with the table name, the row
        /// id as a string and an action label.
        /// </summary>
        private readonly IAuditService _auditService;

        public SupplierGroupsController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
        }

        /// <summary>
        /// Picks the first non-blank header in this order: X-User-Code, then X-User-Email, then the
        /// literal "SYSTEM". A header with only whitespace counts as absent. A header sent several
        /// times comes back as its values joined by commas.
        /// </summary>
        private string GetCurrentUserCode()
        {
            if (Request.Headers.TryGetValue("X-User-Code", out var codes) && !string.IsNullOrWhiteSpace(codes))
            {
                return codes.ToString();
            }
            if (Request.Headers.TryGetValue("X-User-Email", out var emails) && !string.IsNullOrWhiteSpace(emails))
            {
                return emails.ToString();
            }
            return "SYSTEM";
        }

        /// <summary>
        /// Prefers X-User-Name and otherwise falls back to the code lookup, so the result ends at
        /// "SYSTEM" when no identity header is present.
        /// </summary>
        private string GetCurrentUserName()
        {
            if (Request.Headers.TryGetValue("X-User-Name", out var names) && !string.IsNullOrWhiteSpace(names))
            {
                return names.ToString();
            }
            return GetCurrentUserCode();
        }

        [HttpGet]
        public async Task<IActionResult> GetGroups([FromQuery] string? search)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // The LEFT JOIN keeps groups that have no suppliers. Counting s.CRNUMBER instead
                // of rows gives such a group 0, because its one joined row has a null CRNUMBER.
                var sql = @"
                    SELECT 
                        g.AUTONO AS Id,
                        COALESCE(g.DESCRIPTION, '') AS Description,
                        COUNT(s.CRNUMBER) AS AssignedSuppliersCount
                    FROM subgroup g
                    LEFT JOIN subgeneralinfo s ON s.GROUPNO = g.AUTONO
                ";

                var parameters = new DynamicParameters();

                // The WHERE clause has to be appended before the GROUP BY below, which is why the
                // SQL is built in this order.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    sql += " WHERE g.DESCRIPTION LIKE @Search ";
                    // An input of "  steel " becomes "%steel%", a contains match. Any % or _ the
                    // user types also works as a wildcard.
                    parameters.Add("Search", $"%{search.Trim()}%");
                }

                sql += @"
                    GROUP BY g.AUTONO, g.DESCRIPTION
                    ORDER BY g.DESCRIPTION ASC;";

                var results = await connection.QueryAsync<SupplierGroupItemDto>(sql, parameters);
                var resultList = results.ToList();

                // Get count of suppliers with no account group assigned
                var unassignedCountSql = @"
                    SELECT COUNT(*) FROM subgeneralinfo 
                    WHERE GROUPNO IS NULL OR GROUPNO = 0 OR GROUPNO NOT IN (SELECT AUTONO FROM subgroup)";
                // Counts suppliers whose GROUPNO is null, zero, or points to no existing group.
                // This query ignores the search filter and always covers every supplier.
                var unassignedCount = await connection.ExecuteScalarAsync<int>(unassignedCountSql);

                // totalGroups and totalSuppliersAssigned come only from the returned rows, so a
                // search narrows both totals but leaves unassignedSuppliersCount unchanged.
                return Ok(new
                {
                    items = resultList,
                    totalGroups = resultList.Count,
                    totalSuppliersAssigned = resultList.Sum(x => x.AssignedSuppliersCount),
                    unassignedSuppliersCount = unassignedCount
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to fetch account groups: " + ex.Message });
            }
        }

        /// <summary>
        /// Runs the same aggregate as the list query for a single id. The WHERE filters before
        /// grouping, so an unknown id yields no row, dto is null, and the action returns 404.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetGroup(int id)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                var sql = @"
                    SELECT 
                        g.AUTONO AS Id,
                        COALESCE(g.DESCRIPTION, '') AS Description,
                        COUNT(s.CRNUMBER) AS AssignedSuppliersCount
                    FROM subgroup g
                    LEFT JOIN subgeneralinfo s ON s.GROUPNO = g.AUTONO
                    WHERE g.AUTONO = @Id
                    GROUP BY g.AUTONO, g.DESCRIPTION LIMIT 1;";

                var dto = await connection.QueryFirstOrDefaultAsync<SupplierGroupItemDto>(sql, new { Id = id });

                if (dto == null)
                {
                    return NotFound(new { message = $"Account Group with ID {id} was not found." });
                }

                return Ok(dto);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Error retrieving group: " + ex.Message });
            }
        }

        [HttpPost]
        public async Task<IActionResult> CreateGroup([FromBody] CreateSupplierGroupRequest request)
        {
            // The null-conditional also catches a missing request body, which returns 400 instead
            // of throwing.
            if (string.IsNullOrWhiteSpace(request?.Description))
            {
                return BadRequest(new { message = "Group description is required." });
            }

            var desc = request.Description.Trim();
            // Trimming happens before the length check. A 130-character description keeps only its
            // first 100 characters, and that cut value is what gets checked, stored and returned.
            if (desc.Length > 100)
            {
                desc = desc.Substring(0, 100);
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // 1. Check for duplicate description
                var checkSql = "SELECT COUNT(*) FROM subgroup WHERE LOWER(TRIM(DESCRIPTION)) = LOWER(@Desc)";
                // Stored descriptions are trimmed and lower-cased in SQL, and the incoming value
                // is already trimmed. As a result "Steel " in the table blocks a new "steel". The
                // check and the insert run as separate statements.
                int dupCount = await connection.ExecuteScalarAsync<int>(checkSql, new { Desc = desc });
                if (dupCount > 0)
                {
                    return BadRequest(new { message = $"An Account Group with description '{desc}' already exists." });
                }

                // 2. Insert
                var insertSql = @"
                    INSERT INTO subgroup (DESCRIPTION)
                    VALUES (@Description);
                    SELECT LAST_INSERT_ID();";

                // The SELECT LAST_INSERT_ID() batched after the INSERT returns the id generated on
                // this same connection, and ExecuteScalar reads it as the new id.
                int newId = await connection.ExecuteScalarAsync<int>(insertSql, new { Description = desc });

                // A create passes no before or after snapshot. Only the summary text records the
                // new description.
                await _auditService.LogAsync("subgroup", newId.ToString(), "CREATE", HttpContext,
                    null, null, $"Created supplier account group '{desc}' (ID: {newId})");

                return Ok(new
                {
                    id = newId,
                    description = desc,
                    message = $"Account Group '{desc}' created successfully."
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to create account group: " + ex.Message });
            }
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateGroup(int id, [FromBody] UpdateSupplierGroupRequest request)
        {
            if (string.IsNullOrWhiteSpace(request?.Description))
            {
                return BadRequest(new { message = "Group description is required." });
            }

            var desc = request.Description.Trim();
            if (desc.Length > 100)
            {
                desc = desc.Substring(0, 100);
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Loading the row first means an unknown id returns 404 rather than running an
                // UPDATE that matches nothing. It also provides the old description for the audit
                // entry.
                var existing = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT AUTONO AS Id, DESCRIPTION AS Description FROM subgroup WHERE AUTONO = @Id", new { Id = id });
                if (existing == null)
                {
                    return NotFound(new { message = $"Account Group with ID {id} was not found." });
                }

                // Check for duplicate description for other records
                var checkSql = "SELECT COUNT(*) FROM subgroup WHERE LOWER(TRIM(DESCRIPTION)) = LOWER(@Desc) AND AUTONO != @Id";
                // Leaving out the group's own row lets a group be saved with its current name or a
                // change of case only, such as "steel" to "Steel".
                int dupCount = await connection.ExecuteScalarAsync<int>(checkSql, new { Desc = desc, Id = id });
                if (dupCount > 0)
                {
                    return BadRequest(new { message = $"Another Account Group with description '{desc}' already exists." });
                }

                // A null stored description becomes an empty string, so the audit snapshot and
                // message always hold a string.
                string oldDesc = (string)existing.Description ?? string.Empty;

                var updateSql = "UPDATE subgroup SET DESCRIPTION = @Description WHERE AUTONO = @Id";
                await connection.ExecuteAsync(updateSql, new { Description = desc, Id = id });

                // Unlike create and delete, this entry records both the old and new descriptions
                // as before and after objects.
                await _auditService.LogAsync("subgroup", id.ToString(), "UPDATE", HttpContext,
                    new { Description = oldDesc }, new { Description = desc },
                    $"Renamed supplier account group #{id} from '{oldDesc}' to '{desc}'");

                return Ok(new
                {
                    id = id,
                    description = desc,
                    message = $"Account Group #{id} updated successfully."
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to update account group: " + ex.Message });
            }
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteGroup(int id)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                var existing = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT AUTONO AS Id, DESCRIPTION AS Description FROM subgroup WHERE AUTONO = @Id", new { Id = id });
                if (existing == null)
                {
                    return NotFound(new { message = $"Account Group with ID {id} was not found." });
                }
                // This description is read before deleting, so the success message and the audit
                // text can still name the group afterwards.
                string desc = (string)existing.Description ?? string.Empty;

                // Only suppliers whose GROUPNO equals this id block the delete. The count is
                // quoted back in the 400 message so the caller knows how many accounts to
                // reassign.
                int assignedCount = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM subgeneralinfo WHERE GROUPNO = @Id", new { Id = id });
                if (assignedCount > 0)
                {
                    return BadRequest(new { message = $"Cannot delete Account Group '{desc}' because {assignedCount} supplier/sub-contractor account(s) are currently assigned to it. Please reassign those accounts before deleting." });
                }

                var deleteSql = "DELETE FROM subgroup WHERE AUTONO = @Id";
                // The delete runs only when the assignment count above was zero. The count and the
                // delete are separate statements.
                await connection.ExecuteAsync(deleteSql, new { Id = id });

                await _auditService.LogAsync("subgroup", id.ToString(), "DELETE", HttpContext,
                    null, null, $"Deleted supplier account group '{desc}' (ID: {id})");

                return Ok(new { message = $"Account Group '{desc}' deleted successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to delete account group: " + ex.Message });
            }
        }

        /// <summary>
        /// Its property names match the SQL aliases Id, Description and AssignedSuppliersCount, and
        /// Dapper maps columns to properties by those names.
        /// </summary>
        public class SupplierGroupItemDto
        {
            public int Id { get; set; }
            public string Description { get; set; } = string.Empty;
            public int AssignedSuppliersCount { get; set; }
        }

        /// <summary>
        /// Defaults to empty. CreateGroup rejects empty or whitespace-only values with 400.
        /// </summary>
        public class CreateSupplierGroupRequest
        {
            public string Description { get; set; } = string.Empty;
        }

        /// <summary>
        /// Follows the same rules as the create request: UpdateGroup rejects blank values, then
        /// trims and truncates the rest.
        /// </summary>
        public class UpdateSupplierGroupRequest
        {
            public string Description { get; set; } = string.Empty;
        }
    }
}
