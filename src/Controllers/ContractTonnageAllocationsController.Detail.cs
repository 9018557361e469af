/*
 * Returns one contract tonnage allocation by id, with its planned figures and the loads actually
 * carried against it. A first query reads the allocation row plus display names from the
 * contracts, clients and commodities tables, and answers 404 when no row exists. A second query
 * then totals the load records for that allocation's contract and date window, and those totals
 * are copied onto the same DTO before it is returned.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using MySqlConnector;
using System;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ContractTonnageAllocationsController : ControllerBase
    {
        // GET /api/contract-allocations/{id}
        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // LEFT JOINs keep the allocation even when lookup rows are missing, and COALESCE
            // supplies fallbacks: contract 42 with no contracts row is shown as "Contract #42".
            // The commodity is reached through the contract, so a missing contract also leaves
            // Commodity empty.
            var sqlHeader = @"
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
                WHERE a.allocation_id = @Id
                LIMIT 1";

            var alloc = await connection.QueryFirstOrDefaultAsync<AllocationSummaryDto>(sqlHeader, new { Id = id });
            // Stops here so the load query, which needs ContractNo and the dates, never runs for
            // an unknown id.
            if (alloc == null) return NotFound(new { message = $"Allocation #{id} not found." });

            // Load loads actual details for this contract and date range
            var sqlLoads = @"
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

            // Moving EndDate to the last second of its day includes loads stamped at any time on
            // the end date: midnight of the end day becomes 23:59:59 on that day. A load qualifies
            // if either its loaded or offloaded date falls in the window, while the per-column
            // sums test only the LOADED or OFFLOADED flag. Rows with SUBCODE null, empty, 'NONE'
            // or '999999' count as own fleet; every other value counts as subcontracted.
            var loadData = await connection.QueryFirstOrDefaultAsync<dynamic>(sqlLoads, new 
            { 
                ContractNo = alloc.ContractNo, 
                StartDate = alloc.StartDate.Date, 
                EndDate = alloc.EndDate.Date.AddDays(1).AddSeconds(-1) 
            });

            if (loadData != null)
            {
                // With no matching loads, SUM returns NULL, so each total falls back to zero
                // before the cast.
                alloc.LoadedLoads = (int)(loadData.LoadedLoads ?? 0);
                alloc.OffloadedLoads = (int)(loadData.OffloadedLoads ?? 0);
                alloc.LoadedTons = (decimal)(loadData.LoadedTons ?? 0m);
                alloc.OffloadedTons = (decimal)(loadData.OffloadedTons ?? 0m);
                alloc.OwnLoadedLoads = (int)(loadData.OwnLoadedLoads ?? 0);
                alloc.SubsLoadedLoads = (int)(loadData.SubsLoadedLoads ?? 0);
                alloc.OwnOffloadedTons = (decimal)(loadData.OwnOffloadedTons ?? 0m);
                alloc.SubsOffloadedTons = (decimal)(loadData.SubsOffloadedTons ?? 0m);
            }

            return Ok(alloc);
        }
    }
}
