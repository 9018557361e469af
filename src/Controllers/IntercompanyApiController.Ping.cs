using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Util;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Headless Trip-Sync API Connector Module
/// Exposes structured external RESTful interface paths to power inter-company data exchange.
/// Uses formatted "api/intercompany/v1" path mappings.
/// </summary>
public partial class IntercompanyApiController : ControllerBase
{
    [HttpGet("ping")]
    public async Task<IActionResult> Ping()
    {
        var (isAuthorized, errorMessage, partnerInfo) = await AuthenticateTokenAsync("");
        if (!isAuthorized)
        {
            return Unauthorized(new { success = false, message = errorMessage });
        }

        // The connection is created only after authorization succeeds, so rejected callers never
        // open one.
        var conn = _dbConnectionFactory.CreateConnection();
        try
        {
            // Try to gather company information if there is a local companyinfo table
            string companyName = "TalnoMex Logistics Partner";
            try
            {
                // COALESCE turns a null name into an empty string, so the whitespace check below
                // keeps the default name instead of casting null.
                var coDataRow = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT COALESCE(COMPANYNAME, '') AS coname FROM companyinfo LIMIT 1;");
                if (coDataRow != null && !string.IsNullOrWhiteSpace((string)coDataRow.coname))
                {
                    companyName = (string)coDataRow.coname;
                }
            }
            catch { /* Skip missing tables */ }

            // Count active dynamic contracts where COMPLETED = 'N'
            int activeContracts = 0;
            // Each count sits in its own try, so any failure, such as a missing table, leaves only
            // that count at zero while the others still run.
            try
            {
                // COUNT(*) always returns one row, so an empty table reports 0 rather than
                // failing.
                activeContracts = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM contracts WHERE COMPLETED = 'N';");
            }
            catch { /* Skip missing tables */ }

            // Count registered fuel depots in st_depots
            int fuelDepots = 0;
            try
            {
                fuelDepots = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM st_depots;");
            }
            catch { /* Skip missing tables */ }

            // Count registered washbays in washbay_depots
            int washbays = 0;
            try
            {
                washbays = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM washbay_depots;");
            }
            catch { /* Skip missing tables */ }

            // The partner name falls back to an empty string when partnerInfo or partner_company
            // is null.
            return Ok(new
            {
                success = true,
                message = "Secure handshake verified. Token is valid and active.",
                companyName = companyName,
                partnerCompany = Convert.ToString(partnerInfo?.partner_company ?? ""),
                activeContracts = activeContracts,
                fuelDepots = fuelDepots,
                washbays = washbays,
                server_utc_time = DateTime.UtcNow
            });
        }
        finally
        {
            // Runs on every path, including the return inside the try, so the connection is always
            // released.
            conn?.Dispose();
        }
    }
}
