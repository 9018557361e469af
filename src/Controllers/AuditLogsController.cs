/*
 * Serves read-only audit log queries over HTTP: a paged and filtered listing, the distinct entity
 * names, and a CSV export capped at 5000 rows. Each endpoint first awaits the shared permission
 * check and returns 403 when it fails, then opens its own connection from the injected factory.
 * The listing and the export each build their own WHERE clause from optional query filters. They
 * join fixed SQL fragments with AND and pass every user value as a Dapper parameter, so a filter
 * change has to be made in both places.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class AuditLogsController : ControllerBase
    {
        /// <summary>
        /// Each action creates its own connection from this factory and disposes it through a using
        /// declaration, so no connection is held between requests.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public AuditLogsController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Passes the current Request and the factory to UserPermissionHelper; every action awaits
        /// this before it touches the database.
        /// </summary>
        private Task<bool> IsAuthorizedForAuditLogsAsync()
        {
            return UserPermissionHelper.CanViewAuditLogsAsync(Request, _dbConnectionFactory);
        }

        [HttpGet]
        public async Task<IActionResult> GetAuditLogs(
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 20,
            [FromQuery] string? entityName = null,
            [FromQuery] string? action = null,
            [FromQuery] string? searchQuery = null,
            [FromQuery] string? filterUser = null,
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null)
        {
            var isAuthorized = await IsAuthorizedForAuditLogsAsync();
            if (!isAuthorized)
            {
                return StatusCode(403, new { message = "Access denied. You do not have permission (access_audit_logs) to view or query audit data." });
            }

            if (page < 1) page = 1;
            // A size out of range resets to the default of 20 instead of being clamped, so
            // pageSize=0 and pageSize=600 both give 20, while 500 is accepted.
            if (pageSize < 1 || pageSize > 500) pageSize = 20;

            // The number of rows to skip: page 3 with pageSize 20 gives offset 40, which returns
            // rows 41 to 60 of the sorted result.
            var offset = (page - 1) * pageSize;

            using var connection = _dbConnectionFactory.CreateConnection();

            var whereClauses = new List<string>();
            var parameters = new DynamicParameters();

            if (!string.IsNullOrWhiteSpace(entityName))
            {
                whereClauses.Add("entity_name = @EntityName");
                parameters.Add("EntityName", entityName.Trim());
            }

            if (!string.IsNullOrWhiteSpace(action))
            {
                whereClauses.Add("action = @Action");
                // The input is upper-cased, so action=update matches only rows whose action column
                // holds UPDATE in that case.
                parameters.Add("Action", action.Trim().ToUpper());
            }

            if (!string.IsNullOrWhiteSpace(filterUser))
            {
                // Matches either an exact user code or any user name containing the text; the
                // trimmed value is bound twice, once bare and once wrapped in percent signs.
                whereClauses.Add("(changed_by_user_code = @FilterUser OR changed_by_user_name LIKE @FilterUserLike)");
                parameters.Add("FilterUser", filterUser.Trim());
                parameters.Add("FilterUserLike", "%" + filterUser.Trim() + "%");
            }

            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                // One parameter serves all four LIKE tests, so a term matches if it appears in the
                // entity id, the details or either change snapshot.
                whereClauses.Add("(entity_id LIKE @Search OR details LIKE @Search OR pre_change_values LIKE @Search OR post_change_values LIKE @Search)");
                parameters.Add("Search", "%" + searchQuery.Trim() + "%");
            }

            if (startDate.HasValue)
            {
                whereClauses.Add("created_at >= @StartDate");
                // The time of day is dropped, so the range starts at midnight of the given start
                // date.
                parameters.Add("StartDate", startDate.Value.Date);
            }

            if (endDate.HasValue)
            {
                whereClauses.Add("created_at <= @EndDate");
                // Moves the bound to the last tick of the given day, so an end date at any time of
                // day includes everything up to 23:59:59.9999999 of that day.
                parameters.Add("EndDate", endDate.Value.Date.AddDays(1).AddTicks(-1));
            }

            // With no filters the clause is empty and both queries cover the whole table.
            var whereClause = whereClauses.Count > 0 ? "WHERE " + string.Join(" AND ", whereClauses) : "";

            // 1. Get Total Count
            var countSql = $@"SELECT COUNT(*) FROM audit_logs {whereClause}";
            // This runs before Limit and Offset are added, so the count covers every matching row,
            // not just one page; the same parameter object is then reused for the page query.
            var totalRecords = await connection.ExecuteScalarAsync<int>(countSql, parameters);

            // 2. Get Paged Results
            var querySql = $@"
                SELECT 
                    id AS Id,
                    entity_name AS EntityName,
                    entity_id AS EntityId,
                    action AS Action,
                    changed_by_user_code AS ChangedByUserCode,
                    changed_by_user_name AS ChangedByUserName,
                    pre_change_values AS PreChangeValues,
                    post_change_values AS PostChangeValues,
                    details AS Details,
                    ip_address AS IpAddress,
                    created_at AS CreatedAt
                FROM audit_logs 
                {whereClause} 
                ORDER BY created_at DESC, id DESC
                LIMIT @Limit OFFSET @Offset";

            parameters.Add("Limit", pageSize);
            parameters.Add("Offset", offset);

            // The column aliases map the snake_case columns onto AuditLog properties by name;
            // ordering by id after created_at keeps rows with equal timestamps in a stable order
            // across pages.
            var logs = await connection.QueryAsync<AuditLog>(querySql, parameters);

            // totalPages rounds up: 45 records at 20 per page gives 2.25, so 3 pages; zero matches
            // give 0 pages, while page still reports the requested number.
            return Ok(new
            {
                totalRecords,
                page,
                pageSize,
                totalPages = (int)Math.Ceiling((double)totalRecords / pageSize),
                data = logs
            });
        }

        [HttpGet("entities")]
        public async Task<IActionResult> GetDistinctEntities()
        {
            var isAuthorized = await IsAuthorizedForAuditLogsAsync();
            if (!isAuthorized)
            {
                return StatusCode(403, new { message = "Access denied. You do not have permission to view audit data." });
            }

            using var connection = _dbConnectionFactory.CreateConnection();

            // Supplies the filter options: null and empty entity names are excluded, and the rest
            // come back sorted and without duplicates.
            var sql = "SELECT DISTINCT entity_name FROM audit_logs WHERE entity_name IS NOT NULL AND entity_name != '' ORDER BY entity_name ASC";
            var distinctEntities = await connection.QueryAsync<string>(sql);
            return Ok(distinctEntities);
        }

        /// <summary>
        /// Takes the same filters as the listing but no paging; here the search matches only
        /// entity_id and details, and the change snapshots are not selected.
        /// </summary>
        [HttpGet("export")]
        public async Task<IActionResult> ExportAuditLogs(
            [FromQuery] string? entityName = null,
            [FromQuery] string? action = null,
            [FromQuery] string? searchQuery = null,
            [FromQuery] string? filterUser = null,
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null)
        {
            var isAuthorized = await IsAuthorizedForAuditLogsAsync();
            if (!isAuthorized)
            {
                return StatusCode(403, new { message = "Access denied. You do not have permission to export audit data." });
            }

            using var connection = _dbConnectionFactory.CreateConnection();

            var whereClauses = new List<string>();
            var parameters = new DynamicParameters();

            if (!string.IsNullOrWhiteSpace(entityName))
            {
                whereClauses.Add("entity_name = @EntityName");
                parameters.Add("EntityName", entityName.Trim());
            }

            if (!string.IsNullOrWhiteSpace(action))
            {
                whereClauses.Add("action = @Action");
                parameters.Add("Action", action.Trim().ToUpper());
            }

            if (!string.IsNullOrWhiteSpace(filterUser))
            {
                whereClauses.Add("(changed_by_user_code = @FilterUser OR changed_by_user_name LIKE @FilterUserLike)");
                parameters.Add("FilterUser", filterUser.Trim());
                parameters.Add("FilterUserLike", "%" + filterUser.Trim() + "%");
            }

            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                whereClauses.Add("(entity_id LIKE @Search OR details LIKE @Search)");
                parameters.Add("Search", "%" + searchQuery.Trim() + "%");
            }

            if (startDate.HasValue)
            {
                whereClauses.Add("created_at >= @StartDate");
                parameters.Add("StartDate", startDate.Value.Date);
            }

            if (endDate.HasValue)
            {
                whereClauses.Add("created_at <= @EndDate");
                parameters.Add("EndDate", endDate.Value.Date.AddDays(1).AddTicks(-1));
            }

            var whereClause = whereClauses.Count > 0 ? "WHERE " + string.Join(" AND ", whereClauses) : "";

            var querySql = $@"
                SELECT 
                    id AS Id,
                    entity_name AS EntityName,
                    entity_id AS EntityId,
                    action AS Action,
                    changed_by_user_code AS ChangedByUserCode,
                    changed_by_user_name AS ChangedByUserName,
                    details AS Details,
                    ip_address AS IpAddress,
                    created_at AS CreatedAt
                FROM audit_logs 
                {whereClause} 
                ORDER BY created_at DESC
                LIMIT 5000";

            // The query returns at most the 5000 newest rows, ordered by created_at alone; the
            // result is made into a list before the CSV is built.
            var logs = await connection.QueryAsync<AuditLog>(querySql, parameters);
            var logList = logs.ToList();

            // Build CSV
            var sb = new StringBuilder();
            sb.AppendLine("ID,Date & Time (UTC),Entity,Entity ID,Action,User Code,User Name,IP Address,Details");

            foreach (var row in logList)
            {
                // Every field is wrapped in double quotes; doubling the quotes inside details and
                // user name keeps those values within one CSV field even when they hold commas or
                // quotes.
                var escapedDetails = (row.Details ?? "").Replace("\"", "\"\"");
                var escapedUserName = (row.ChangedByUserName ?? "").Replace("\"", "\"\"");
                sb.AppendLine($"\"{row.Id}\",\"{row.CreatedAt:yyyy-MM-dd HH:mm:ss}\",\"{row.EntityName}\",\"{row.EntityId}\",\"{row.Action}\",\"{row.ChangedByUserCode}\",\"{escapedUserName}\",\"{row.IpAddress}\",\"{escapedDetails}\"");
            }

            // GetBytes writes UTF-8 without a byte order mark; the file name carries the server's
            // UTC time of the export, to the second.
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            var fileName = $"Audit_Logs_Export_{DateTime.UtcNow:yyyyMMdd_HHmmss}.csv";
            return File(bytes, "text/csv", fileName);
        }
    }
}
