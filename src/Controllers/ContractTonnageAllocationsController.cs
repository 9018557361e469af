/*
 * Serves contract tonnage allocations over HTTP, each joined to its contract, client and commodity
 * names and enriched with actual load figures. GetAll turns optional query filters into a
 * parameterized WHERE clause and reads the matching allocations in one query. It then runs one
 * aggregate query per allocation against loadcons for that allocation's contract and date window.
 * The counts and tons are copied onto the same row objects before they are returned. One
 * connection from DbConnectionFactory serves both steps for the whole request.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/contract-allocations")]
public partial class ContractTonnageAllocationsController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IAuditService _auditService;

    public ContractTonnageAllocationsController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _auditService = auditService;
    }

    /// <summary>
    /// Get all contract tonnage allocations with planned vs actual summary
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAll(
        [FromQuery] string? debCode = null,
        [FromQuery] int? contractNo = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] string? status = null,
        [FromQuery] string? search = null)
    {
        // The connection is disposed when GetAll returns and is reused for the list query and for
        // every per-allocation summary query.
        using var connection = _dbConnectionFactory.CreateConnection();

        var whereClauses = new List<string>();
        var parameters = new DynamicParameters();

        // Each filter adds a clause and a matching named parameter, so user text only reaches SQL
        // as parameter values; blank strings are treated as no filter.
        if (!string.IsNullOrWhiteSpace(debCode))
        {
            whereClauses.Add("a.deb_code = @DebCode");
            parameters.Add("DebCode", debCode.Trim());
        }
        // Zero or negative contract numbers are ignored rather than matched.
        if (contractNo.HasValue && contractNo.Value > 0)
        {
            whereClauses.Add("a.contract_no = @ContractNo");
            parameters.Add("ContractNo", contractNo.Value);
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            whereClauses.Add("a.status = @Status");
            parameters.Add("Status", status.Trim());
        }
        // The two date filters together select allocations whose period overlaps the requested
        // range, not ones lying inside it. For example, an allocation running from the 1st to the
        // 31st matches a request from the 15th to the 20th, because it ends on or after the start
        // and starts on or before the end.
        if (startDate.HasValue)
        {
            whereClauses.Add("a.end_date >= @StartDate");
            parameters.Add("StartDate", startDate.Value.Date);
        }
        if (endDate.HasValue)
        {
            whereClauses.Add("a.start_date <= @EndDate");
            parameters.Add("EndDate", endDate.Value.Date);
        }
        // The term is trimmed and wrapped in wildcards, so it matches anywhere in the contract
        // name, client name or debtor code.
        if (!string.IsNullOrWhiteSpace(search))
        {
            whereClauses.Add("(c.CONTRACTNAME LIKE @Search OR cl.DEB_NAME LIKE @Search OR a.deb_code LIKE @Search)");
            parameters.Add("Search", $"%{search.Trim()}%");
        }

        // With no filters the WHERE clause is empty and every allocation is returned.
        var whereSql = whereClauses.Count > 0 ? "WHERE " + string.Join(" AND ", whereClauses) : "";

        // LEFT JOINs keep allocations whose contract, client or commodity row is missing, and
        // COALESCE supplies the debtor code, a "Contract #" label or an empty commodity in their
        // place.
        var sql = $@"
                SELECT 
                    a.allocation_id AS AllocationId,
                    a.deb_code AS DebCode,
                    COALESCE(cl.DEB_NAME, a.deb_code) AS DebName,
                    a.contract_no AS ContractNo,
                    COALESCE(c.CONTRACTNAME, CONCAT('Contract #', a.contract_no)) AS ContractName,
                    COALESCE(cm.NAME, '') AS Commodity,
                    a.start_date AS StartDate,
                    a.end_date AS EndDate,
                    a.target_tonnage AS TargetTonnage,
                    a.own_fleet_tons AS OwnFleetTons,
                    a.subs_fleet_tons AS SubsFleetTons,
                    a.subs_target_loads AS SubsTargetLoads,
                    a.avg_tons_per_load AS AvgTonsPerLoad,
                    a.total_planned_loads AS TotalPlannedLoads,
                    a.status AS Status,
                    a.notes AS Notes,
                    a.created_by AS CreatedBy,
                    a.created_at AS CreatedAt
                FROM contract_tonnage_allocations a
                LEFT JOIN contracts c ON a.contract_no = c.CONTRACTNO
                LEFT JOIN clients cl ON a.deb_code = cl.DEB_CODE
                LEFT JOIN commodities cm ON c.COMMODITIESNO = cm.NO
                {whereSql}
                ORDER BY a.start_date DESC, a.allocation_id DESC";

        // Rows come newest start date first, with allocation_id breaking ties.
        var rows = (await connection.QueryAsync<AllocationSummaryDto>(sql, parameters)).ToList();

        // Append "Planned vs Actual" summary logic:
        foreach (var alloc in rows)
        {
            // A load counts if either its loaded or offloaded date falls in the period, so a load
            // can add to offloaded totals while its loaded date lies outside, and the reverse. A
            // missing SUBCODE, an empty one, 'NONE' or '999999' all mean own fleet; any other value means
            // subcontractor, so the own and subs figures split each total between them.
            var summarySql = @"
                    SELECT 
                        COUNT(*) AS TotalLoads,
                        SUM(CASE WHEN lc.LOADED = 'Y' THEN 1 ELSE 0 END) AS LoadedLoads,
                        SUM(CASE WHEN lc.OFFLOADED = 'Y' THEN 1 ELSE 0 END) AS OffloadedLoads,
                        COALESCE(SUM(CASE WHEN lc.LOADED = 'Y' THEN lc.CINVTONS ELSE 0 END), 0) AS LoadedTons,
                        COALESCE(SUM(CASE WHEN lc.OFFLOADED = 'Y' THEN lc.CINVTONS ELSE 0 END), 0) AS OffloadedTons,
                        SUM(CASE WHEN (lc.SUBCODE IS NULL OR lc.SUBCODE = '' OR lc.SUBCODE = 'NONE' OR lc.SUBCODE = '999999') AND lc.LOADED = 'Y' THEN 1 ELSE 0 END) AS OwnLoadedLoads,
                        SUM(CASE WHEN (lc.SUBCODE IS NOT NULL AND lc.SUBCODE != '' AND lc.SUBCODE != 'NONE' AND lc.SUBCODE != '999999') AND lc.LOADED = 'Y' THEN 1 ELSE 0 END) AS SubsLoadedLoads,
                        COALESCE(SUM(CASE WHEN (lc.SUBCODE IS NULL OR lc.SUBCODE = '' OR lc.SUBCODE = 'NONE' OR lc.SUBCODE = '999999') AND lc.OFFLOADED = 'Y' THEN lc.CINVTONS ELSE 0 END), 0) AS OwnOffloadedTons,
                        COALESCE(SUM(CASE WHEN (lc.SUBCODE IS NOT NULL AND lc.SUBCODE != '' AND lc.SUBCODE != 'NONE' AND lc.SUBCODE != '999999') AND lc.OFFLOADED = 'Y' THEN lc.CINVTONS ELSE 0 END), 0) AS SubsOffloadedTons
                    FROM loadcons lc
                    WHERE lc.CONTRACTNO = @ContractNo
                      AND lc.CANCEL != 'Y'
                      AND (
                            (lc.LOADEDDATE >= @StartDate AND lc.LOADEDDATE <= @EndDate)
                            OR (lc.OFFLOADEDDATE >= @StartDate AND lc.OFFLOADEDDATE <= @EndDate)
                          );";

            // The end bound is moved to the last second of the end day, so loads at any time on
            // that day count. For example, an end date of the 31st becomes 23:59:59 on the 31st.
            var summary = await connection.QueryFirstOrDefaultAsync<dynamic>(summarySql, new
            {
                ContractNo = alloc.ContractNo,
                StartDate = alloc.StartDate.Date,
                EndDate = alloc.EndDate.Date.AddDays(1).AddSeconds(-1)
            });

            // When no loads match, SUM yields NULL. Load counts have no COALESCE in the SQL, so
            // the ?? 0 fallbacks turn them into zeros here.
            if (summary != null)
            {
                alloc.LoadedLoads = (int)(summary.LoadedLoads ?? 0);
                alloc.OffloadedLoads = (int)(summary.OffloadedLoads ?? 0);
                alloc.LoadedTons = (decimal)(summary.LoadedTons ?? 0m);
                alloc.OffloadedTons = (decimal)(summary.OffloadedTons ?? 0m);
                alloc.OwnLoadedLoads = (int)(summary.OwnLoadedLoads ?? 0);
                alloc.SubsLoadedLoads = (int)(summary.SubsLoadedLoads ?? 0);
                alloc.OwnOffloadedTons = (decimal)(summary.OwnOffloadedTons ?? 0m);
                alloc.SubsOffloadedTons = (decimal)(summary.SubsOffloadedTons ?? 0m);
            }
        }

        // The response is the list itself, which may be empty, and allocations without a summary
        // keep their default actual figures.
        return Ok(rows);
    }
}
