/*
 * Serves HTTP endpoints for a subcontractor account's per-depot price arrangements, plus a lookup
 * of diesel suppliers. The read, upsert and delete actions all trim and upper-case the route code.
 * On success, the two write actions record an audit entry and then return the refreshed
 * arrangement list by calling the read action. Each action opens its own connection from the
 * shared factory and turns any exception into a 500 response carrying the exception message.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class SuppliersController : ControllerBase
{
    [HttpGet("{code}/depot-arrangements")]
    public async Task<IActionResult> GetDepotArrangements(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return BadRequest(new { message = "Account Code is required" });

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The cleaned code is compared with TRIM(s.crnumber), so padding stored in the column
            // does not stop a match.
            var cleanCode = code.Trim().ToUpper();

            // The subquery picks the newest non-null cost price for the depot, ordered by FROMDATE
            // with AUTONO as the tie-breaker, and yields 0 when there is none. The LEFT JOIN keeps
            // an arrangement whose depot row is missing and gives it an empty name. A missing
            // custom price defaults to 0 and a missing price type to 1.
            var sql = @"
                    SELECT 
                        s.crnumber AS CrNumber,
                        s.depotcode AS DepotCode,
                        COALESCE(d.DEPOTNAME, '') AS DepotName,
                        COALESCE((
                            SELECT p.COSTPRICE
                            FROM depot_price_list p
                            WHERE p.DEPOTCODE = s.depotcode AND p.COSTPRICE IS NOT NULL
                            ORDER BY p.FROMDATE DESC, p.AUTONO DESC
                            LIMIT 1
                        ), 0) AS CostPrice,
                        COALESCE(s.customprice, 0) AS CustomPrice,
                        COALESCE(s.pricetype, 1) AS PriceType
                    FROM subsdepotprice s
                    LEFT JOIN diesel_depots d ON s.depotcode = d.DEPOTCODE
                    WHERE TRIM(s.crnumber) = @Code
                    ORDER BY d.DEPOTNAME ASC;";

            // Untyped Dapper rows are mapped by hand below, so the column aliases must match the
            // property names used in the casts.
            var rows = await connection.QueryAsync(sql, new { Code = cleanCode });

            var result = rows.Select(s => new SubcontractorDepotArrangementDto
            {
                CrNumber = (string)s.CrNumber,
                DepotCode = (int)s.DepotCode,
                DepotName = (string)s.DepotName,
                CostPrice = (decimal)s.CostPrice,
                CustomPrice = (decimal)s.CustomPrice,
                PriceType = (int)s.PriceType
            }).ToList();

            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error retrieving depot arrangements: " + ex.Message });
        }
    }

    [HttpPost("{code}/depot-arrangements")]
    public async Task<IActionResult> AddDepotArrangement(string code, [FromBody] SaveDepotArrangementRequest request)
    {
        if (string.IsNullOrWhiteSpace(code)) return BadRequest(new { message = "Account Code is required" });
        // This rejects zero or negative depot codes before any database work.
        if (request.DepotCode <= 0) return BadRequest(new { message = "Please select a valid depot." });

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var cleanCode = code.Trim().ToUpper();

            var depot = await connection.QueryFirstOrDefaultAsync(
                "SELECT DEPOTCODE, DEPOTNAME FROM diesel_depots WHERE DEPOTCODE = @DepotCode",
                new { DepotCode = request.DepotCode });

            // An unknown depot returns 400 and nothing is written. The fetched DEPOTNAME is reused
            // in the audit text.
            if (depot == null)
            {
                return BadRequest(new { message = $"Depot #{request.DepotCode} not found." });
            }

            // When the insert collides with an existing unique key, only pricetype and customprice
            // are overwritten, so posting the same depot again edits the arrangement rather than
            // adding another.
            var sql = @"
                    INSERT INTO subsdepotprice (crnumber, depotcode, pricetype, customprice)
                    VALUES (@CrNumber, @DepotCode, @PriceType, @CustomPrice)
                    ON DUPLICATE KEY UPDATE
                        pricetype = VALUES(pricetype),
                        customprice = VALUES(customprice);";

            // A negative price type falls back to 1, so -2 becomes 1, while 0 is kept as given.
            await connection.ExecuteAsync(sql, new
            {
                CrNumber = cleanCode,
                DepotCode = request.DepotCode,
                PriceType = request.PriceType >= 0 ? request.PriceType : 1,
                CustomPrice = request.CustomPrice
            });

            // The audit entity key joins the code and the depot, for example ABC with depot 12
            // gives ABC_12. The custom price is written with three decimals.
            await _auditService.LogAsync("SubcontractorDepotArrangement", $"{cleanCode}_{request.DepotCode}", "UPSERT", HttpContext,
                null, null, 
                $"Configured depot special arrangement for depot #{request.DepotCode} ({depot.DEPOTNAME}) on subcontractor {cleanCode}: Surcharge/Extra R{request.CustomPrice:N3}.");

            // The raw route code is passed on, and GetDepotArrangements trims and upper-cases it
            // again.
            return await GetDepotArrangements(code);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error saving depot special arrangement: " + ex.Message });
        }
    }

    [HttpDelete("{code}/depot-arrangements")]
    public async Task<IActionResult> DeleteDepotArrangement(string code, [FromQuery] int depotCode)
    {
        if (string.IsNullOrWhiteSpace(code)) return BadRequest(new { message = "Account Code is required" });

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var cleanCode = code.Trim().ToUpper();

            // Only the row for the given depot on this account is removed. If no row matches,
            // nothing is deleted, yet the audit entry is still written and the list is still
            // returned.
            var sql = @"
                    DELETE FROM subsdepotprice 
                    WHERE TRIM(crnumber) = @Code AND depotcode = @DepotCode;";

            await connection.ExecuteAsync(sql, new { Code = cleanCode, DepotCode = depotCode });

            await _auditService.LogAsync("SubcontractorDepotArrangement", $"{cleanCode}_{depotCode}", "DELETE", HttpContext,
                null, null, $"Deleted depot special arrangement for depot #{depotCode} on subcontractor {cleanCode}.");

            return await GetDepotArrangements(code);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error deleting depot special arrangement: " + ex.Message });
        }
    }

    [HttpGet("diesel-suppliers-lookup")]
    public async Task<IActionResult> GetDieselSuppliersLookup([FromQuery] string? excludeForSubcontractor = null)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Only records with SUBTYPES equal to 1 are listed. When no matching subtype
            // description exists, the name defaults to DIESEL SUPPLIER.
            var sql = @"
                    SELECT 
                        s.CRNUMBER AS CrNumber,
                        s.CRNAME AS CrName,
                        s.SUBTYPES AS SubType,
                        COALESCE(st.DESCRIPTION, 'DIESEL SUPPLIER') AS SubTypeName
                    FROM subgeneralinfo s
                    LEFT JOIN subtypes st ON s.SUBTYPES = st.NUMBER
                    WHERE s.SUBTYPES = 1";

            // When an account is given, suppliers already linked to it in subsowndiesel are left
            // out. That code is trimmed but, unlike the route codes, not upper-cased.
            if (!string.IsNullOrWhiteSpace(excludeForSubcontractor))
            {
                sql += " AND s.CRNUMBER NOT IN (SELECT sod.supplier FROM subsowndiesel sod WHERE sod.crnumber = @ExcludeCode)";
            }

            // ORDER BY is added after the optional filter so that it stays the last clause.
            sql += " ORDER BY s.CRNAME ASC;";

            // ExcludeCode is always sent. It is null and unused when no exclusion clause was
            // added.
            var dieselSuppliers = await connection.QueryAsync<DieselSupplierLookupDto>(
                sql,
                new { ExcludeCode = excludeForSubcontractor?.Trim() });

            return Ok(dieselSuppliers);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error loading diesel suppliers lookup: " + ex.Message });
        }
    }
}
