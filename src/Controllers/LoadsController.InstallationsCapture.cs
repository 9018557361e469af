/*
 * Exposes HTTP endpoints over MySQL load records through Dapper. One endpoint stores raw load
 * messages for an active installation, one sets a load's manual status and description, one pages
 * through a filtered, sorted projection of loads, and one lists distinct installation values. Each
 * action opens its own connection from the injected factory and disposes it when the action
 * returns. Capture and the status update write to the injected audit service after their work, and
 * capture also audits its validation and not-found failures. The table query and its count share
 * one WHERE fragment, so the total matches the filters applied to the page.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Actions share no state beyond the two injected services, and every connection is created and
/// disposed inside a single action.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class LoadsController(ISqlConnectionFactory connectionFactory, IAuditService auditService) : ControllerBase
{
    // ---------------------------------------------------------------------------
    // POST /api/loads/capture
    // Node-RED calls this endpoint to persist a parsed ATTRAC load event.
    // The payload is stored raw; the view interprets it at query time.
    // ---------------------------------------------------------------------------
    [AllowAnonymous] // Node-RED uses its own auth concern
    [HttpPost("capture")]
    public async Task<IActionResult> Capture([FromBody] CaptureLoadRequest? request)
    {
        // Missing, empty and whitespace-only values all normalize to null, so a body that omits
        // either property, or no body at all, fails validation below. Otherwise the value is
        // stored trimmed.
        var installationId = NormalizeRequiredString(request?.InstallationId);
        var rawMessage     = NormalizeRequiredString(request?.RawMessage);

        // Both checks run before returning, so the client receives every missing field in one
        // response, and the same list is serialized into the audit entry.
        var validationErrors = new List<string>();
        if (installationId is null) validationErrors.Add("InstallationId is required.");
        if (rawMessage is null)     validationErrors.Add("RawMessage is required.");
        if (validationErrors.Count > 0)
        {
            await auditService.LogFailureAsync(
                "LoadCapture", "Create", "Validation failed.",
                HttpContext, "input", JsonSerializer.Serialize(validationErrors));
            return BadRequest(new { validationErrors });
        }

        using var connection = connectionFactory.CreateConnection();

        const string InstallationExistsSql = """
            SELECT COUNT(1)
            FROM `Installations`
            WHERE `Id` = @InstallationId
              AND `IsActive` = 1;
            """;
        const string InsertSql = """
            INSERT INTO `Loads`(`InstallationId`, `RawMessage`)
            VALUES (@InstallationId, @RawMessage);
            SELECT LAST_INSERT_ID();
            """;

        // Only rows flagged active are counted, so an inactive installation gets the same 404 as
        // an unknown one and no load is written for it.
        var installationExists = await connection.ExecuteScalarAsync<int>(
            InstallationExistsSql,
            new { InstallationId = installationId });

        if (installationExists <= 0)
        {
            await auditService.LogFailureAsync(
                "LoadCapture", "Create", "Installation not found.",
                HttpContext, "input", JsonSerializer.Serialize(new { installationId }));
            return NotFound(new { error = "Installation not found." });
        }

        // The insert and LAST_INSERT_ID run as one batch on this connection, so the scalar
        // returned is the id generated by this insert, and it is sent back in the 201 body.
        var loadId = await connection.ExecuteScalarAsync<int>(
            InsertSql,
            new { InstallationId = installationId, RawMessage = rawMessage });

        await auditService.LogSuccessAsync(
            "LoadCapture", "Create", $"Load event captured for installation '{installationId}'.",
            HttpContext, installationId);

        return StatusCode(StatusCodes.Status201Created, new { loadId });
    }

    // ---------------------------------------------------------------------------
    // PATCH /api/loads/{id}/status
    // Updates the manual status on a load and optionally its description.
    // ---------------------------------------------------------------------------
    [Authorize(Policy = AuthorizationPolicies.FacilityUser)]
    [HttpPatch("{id:int}/status")]
    public async Task<IActionResult> UpdateStatus(int id, [FromBody] StatusUpdateRequest? request)
    {
        // COALESCE keeps the stored status when no ManualStatusId is sent, and HasDescription
        // separately decides whether the description is touched, so each field can be updated on
        // its own.
        const string UpdateSql = """
            UPDATE `Loads`
               SET `ManualStatusId` = COALESCE(@ManualStatusId, `ManualStatusId`),
                   `StatusDescription` = IF(@HasDescription, @StatusDescription, `StatusDescription`)
             WHERE `Id` = @Id;
            """;
        const string StatusExistsSql = """
            SELECT COUNT(1)
            FROM `LoadStatuses`
            WHERE `Id` = @Id;
            """;
        const string LoadExistsSql = """
            SELECT COUNT(1) FROM `Loads` WHERE `Id` = @Id;
            """;

        using var sqlConnection = connectionFactory.CreateConnection();

        // Verify load exists
        var loadExists = await sqlConnection.ExecuteScalarAsync<int>(LoadExistsSql, new { Id = id });
        // Load existence is checked before the status id, so an unknown load returns 404 even when
        // the status id is also invalid. Neither failure path writes an audit entry.
        if (loadExists <= 0)
        {
            return NotFound(new { error = "Load not found." });
        }

        // Validate manual status if provided
        if (request?.ManualStatusId is not null)
        {
            var statusId = request.ManualStatusId.Value;
            var statusExists = await sqlConnection.ExecuteScalarAsync<int>(
                StatusExistsSql,
                new { Id = statusId });

            if (statusExists <= 0)
            {
                return BadRequest(new { validationErrors = new[] { "ManualStatusId was not found." } });
            }
        }

        // A description of "  note " is stored as "note", a whitespace-only one normalizes to null
        // and clears the column, and an omitted one leaves it untouched. A null or empty body
        // changes nothing but still reaches the audit call and returns 204.
        await sqlConnection.ExecuteAsync(UpdateSql, new
        {
            Id                = id,
            ManualStatusId    = request?.ManualStatusId,
            HasDescription    = request?.StatusDescription is not null,
            StatusDescription = request?.StatusDescription is null
                ? null
                : NormalizeOptionalString(request.StatusDescription)
        });

        await auditService.LogSuccessAsync(
            "LoadStatus", "Update", $"Load id '{id}' updated with ManualStatusId='{request?.ManualStatusId}'.",
            HttpContext, id.ToString());

        return NoContent();
    }

    // ---------------------------------------------------------------------------
    // GET /api/loads/table
    // Returns parsed load rows pulled from the Loads MySQL table.
    // Supports server-side filtering, sorting, and pagination.
    // ---------------------------------------------------------------------------
    [Authorize(Policy = AuthorizationPolicies.FacilityUser)]
    [HttpGet("table")]
    public async Task<IActionResult> GetLoadTable(
        string? installation = null,
        string? synsReference = null,
        string? startDate = null,
        string? endDate = null,
        string? sortBy = "Last Update",
        string? sortDirection = "desc",
        int page = 1,
        int pageSize = 25)
    {
        // Clamp pagination inputs to safe ranges
        int safePage = Math.Max(1, page);
        // Page 0 becomes 1 and a pageSize of 500 becomes 200. The offset below is computed as a
        // long, so page 3 at size 25 skips 50 rows, and very large page numbers cannot overflow
        // int.
        int safePageSize = Math.Clamp(pageSize, 1, 200);

        // Each bracketed column keeps the text before the first '[' and then the part after the
        // last ']' in that text, trimmed; for example "H12 [Main]" yields "H12". The fixed literal
        // and zero columns come back unchanged for every row. The final condition limits all
        // results, including the count, to rows that pass one of its four tests.
        const string selectSql = """
            SELECT
                l.`Id`,
                l.`CreatedAt`                                                               AS `LoadCreatedAt`,
                i.`Name`                                                                    AS `InstallationName`,
                `Installations`,
                `TotalDischarge`                                                            AS `Control Info`,
                IFNULL(`TotalMass`, 0)                                                      AS `Amount Net`,
                IFNULL(CASE WHEN `Installations` = 'RC211' THEN `TM22`
                            WHEN `Installations` = 'RC280' THEN `TM12`
                            WHEN `Installations` = 'SMB210' THEN `T20`
                            ELSE NULL END, 0)                                               AS `Temperature`,
                `Str1`                                                                      AS `Name of Containing Vessel`,
                Trim(Substring_Index(Substring_Index(`Str6`, '[', 1), ']', -1))             AS `Hauler Code`,
                Trim(Substring_Index(Substring_Index(`Str10`, '[', 1), ']', -1))            AS `Destination Code`,
                Trim(Substring_Index(Substring_Index(`Str7`, '[', 1), ']', -1))             AS `Wagon Ref`,
                Trim(Substring_Index(Substring_Index(`Str8`, '[', 1), ']', -1))             AS `Wagon Length`,
                Trim(Substring_Index(Substring_Index(`Str9`, '[', 1), ']', -1))             AS `Wagon Number of Axles`,
                '68'                                                                        AS `Gamma/Neutron Source`,
                Trim(Substring_Index(Substring_Index(`Str4`, '[', 1), ']', -1))             AS `Driver Code`,
                Trim(Substring_Index(Substring_Index(`Str5`, '[', 1), ']', -1))             AS `Driver Name`,
                Trim(Substring_Index(Substring_Index(`Str13`, '[', 1), ']', -1))            AS `Delivery Note`,
                Trim(Substring_Index(Substring_Index(`Str11`, '[', 1), ']', -1))            AS `Destination Name`,
                `Shift`                                                                     AS `Shift No`,
                0                                                                           AS `Tail Dose Rate`,
                0                                                                           AS `Ring SDR`,
                0                                                                           AS `SDR 1`,
                0                                                                           AS `SDR 2`,
                0                                                                           AS `SDR 3`,
                0                                                                           AS `SDR 4`,
                `ManualStatusId`,
                `StatusDescription`
            FROM `Loads` l
            LEFT JOIN `Installations` i ON i.`Id` = l.`InstallationId`
            WHERE 1 = 1
              AND (`TM37` != 0 OR `ControlInfo` = ' ' OR `ControlInfo` = 'DATA ERROR' OR `Weightment` = 'Valid')
            """;

        // Build filter parameters (same WHERE clause used for both list and count)
        var filterParams = new DynamicParameters();
        // Clauses are appended only for non-blank inputs, so a blank filter adds nothing. The same
        // fragment is reused by both the list query and the count query.
        string filterWhere = "";

        if (!string.IsNullOrWhiteSpace(installation))
        {
            filterWhere += " AND `Installations` = @Installation";
            filterParams.Add("Installation", installation);
        }

        if (!string.IsNullOrWhiteSpace(synsReference))
        {
            // The reference is matched as a substring, wrapped in % wildcards, against the
            // delivery-note field, which is extracted the same way as the select list's Delivery
            // Note column.
            filterWhere += " AND TRIM(Substring_Index(Substring_Index(`Str13`, '[', 1), ']', -1)) LIKE @SynsReference";
            filterParams.Add("SynsReference", $"%{synsReference}%");
        }

        if (!string.IsNullOrWhiteSpace(startDate))
        {
            // Start and end dates are passed through as the strings received and compared by
            // MySQL, and both bounds are inclusive.
            filterWhere += " AND `CreatedAt` >= @StartDate";
            filterParams.Add("StartDate", startDate);
        }

        if (!string.IsNullOrWhiteSpace(endDate))
        {
            filterWhere += " AND `CreatedAt` <= @EndDate";
            filterParams.Add("EndDate", endDate);
        }

        // Sort column allowlist — maps the display name to a safe SQL column reference
        var sortColumnMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Last Update"]      = "l.`CreatedAt`",
            ["Installations"]    = "`Installations`",
            ["Control Info"]     = "`TotalDischarge`",
            ["Amount Net"]       = "`TotalMass`",
            ["Temperature"]      = "`Temperature`",
            ["Hauler Code"]      = "`Hauler Code`",
            ["Wagon Ref"]        = "`Wagon Ref`",
        };
        // Only keys in the map reach the SQL text, so an unknown or null sortBy falls back to
        // creation time. Any direction other than a case-insensitive "desc", null included, sorts
        // ascending.
        var resolvedSortExpr = sortColumnMap.TryGetValue(sortBy ?? "", out var col) ? col : "l.`CreatedAt`";
        var sortDir = string.Equals(sortDirection, "desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";

        // The column and direction come only from the allowlist and the fixed DESC/ASC pair, while
        // limit and offset stay bound parameters.
        string orderPagingSql = $"\n ORDER BY {resolvedSortExpr} {sortDir} LIMIT @PageLimit OFFSET @PageOffset;";

        // Derive a total count query from the table query without the ORDER BY and paging clause
        var countSql = $"SELECT COUNT(1) FROM ({selectSql}{filterWhere}) _count";

        using var sqlConnection = connectionFactory.CreateConnection();
        // The list query binds its values from this anonymous object rather than from
        // filterParams. Any new filter must therefore be added in both places with the same
        // parameter name and value shape, or the page and the total will disagree.
        var rows = (await sqlConnection.QueryAsync(selectSql + filterWhere + orderPagingSql, new
        {
            Installation = installation,
            SynsReference = synsReference is null ? null : $"%{synsReference}%",
            StartDate = startDate,
            EndDate = endDate,
            PageLimit = safePageSize,
            PageOffset = (long)(safePage - 1) * safePageSize
        })).ToList();

        // totalCount covers every row that passes the filters across all pages, so a client can
        // derive the page count; for example, 120 rows at size 25 gives 5 pages.
        var totalCount = await sqlConnection.ExecuteScalarAsync<int>(countSql, filterParams);

        return Ok(new { rows, totalCount });
    }

    /// <summary>
    /// Returns the distinct non-empty values of the load table's Installations column, sorted. This
    /// is the same column the table endpoint's installation filter compares against, so
    /// installations with no loads do not appear.
    /// </summary>
    [Authorize(Policy = AuthorizationPolicies.FacilityUser)]
    [HttpGet("installations/options")]
    public async Task<IActionResult> GetInstallationOptions()
    {
        const string Sql = """
            SELECT DISTINCT `Installations`
            FROM `Loads`
            WHERE `Installations` IS NOT NULL
              AND `Installations` <> ''
            ORDER BY `Installations`;
            """;

        using var sqlConnection = connectionFactory.CreateConnection();
        var installations = (await sqlConnection.QueryAsync<string>(Sql)).ToList();
        return Ok(installations);
    }

    // ---------------------------------------------------------------------------
    // Private helpers
    // ---------------------------------------------------------------------------
    private static string? NormalizeRequiredString(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Identical to NormalizeRequiredString; the caller decides what a null result means, and here
    /// it clears the stored description.
    /// </summary>
    private static string? NormalizeOptionalString(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// Missing JSON properties default to empty strings, which Capture normalizes to null and reports
/// as required.
/// </summary>
public sealed class CaptureLoadRequest
{
    public string InstallationId { get; init; } = string.Empty;
    public string RawMessage { get; init; } = string.Empty;
}

public sealed class StatusUpdateRequest
{
    /// <summary>
    /// Null leaves the stored status unchanged, while a value must match an existing status id or
    /// the request is rejected with 400.
    /// </summary>
    public int? ManualStatusId { get; init; }
    /// <summary>
    /// Null leaves the description unchanged, while any non-null value, even whitespace, replaces
    /// it after trimming.
    /// </summary>
    public string? StatusDescription { get; init; }
}
