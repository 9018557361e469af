/*
 * Returns open, named contracts as contractNo/contractName rows sorted by name, after token
 * authentication with "loads", excluding contracts whose client has a non-zero DEB_TYPE or a name
 * containing DIESEL or MAINTENANCE.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Security;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyApiController : ControllerBase
{
    // ==========================================================
    // GET /api/intercompany/v1/contracts
    // ==========================================================
    [HttpGet("contracts")]
    public async Task<IActionResult> GetContracts()
    {
        var (isAuthenticated, errorMessage, _) = await AuthenticateTokenAsync("loads");
        if (!isAuthenticated) return Unauthorized(new { success = false, message = errorMessage });

        using var conn = _dbConnectionFactory.CreateConnection();
        
        // Codes are trimmed on both sides so padded values still match; the LEFT JOINs keep
        // contracts without client rows, and COALESCE then treats them as type 0 with an empty
        // name, so they pass the filters.
        var sql = @"
                SELECT 
                    c.CONTRACTNO AS contractNo,
                    c.CONTRACTNAME AS contractName
                FROM contracts c
                LEFT JOIN clients cl ON TRIM(cl.DEB_CODE) = TRIM(c.DEBCODE)
                LEFT JOIN clients_info ci ON TRIM(ci.DEB_CODE) = TRIM(c.DEBCODE)
                WHERE c.COMPLETED = 'N' 
                  AND c.CONTRACTNAME IS NOT NULL AND c.CONTRACTNAME != ''
                  AND COALESCE(ci.DEB_TYPE, 0) = 0
                  AND COALESCE(cl.DEB_NAME, '') NOT LIKE '%DIESEL%'
                  AND COALESCE(cl.DEB_NAME, '') NOT LIKE '%MAINTENANCE%'
                ORDER BY c.CONTRACTNAME ASC;";

        var result = await conn.QueryAsync(sql);
        // Materialized once so count and contracts describe the same rows.
        var list = result.ToList();

        return Ok(new { success = true, count = list.Count, contracts = list });
    }
}
