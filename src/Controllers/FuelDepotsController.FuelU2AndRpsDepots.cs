/*
 * Serves dropdown lookups of Fuel U2 depots, Fuel U2 products and RPS depots, read from their
 * database tables, plus an endpoint that starts a Fuel U2 sync. Each lookup opens its own
 * connection from _dbConnectionFactory, runs a fixed query sorted by name, and flattens each row
 * into string fields. The sync action only forwards to _fuelU2Service and reshapes what it
 * returns.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelDepotsController : ControllerBase
{
    [HttpGet("lookups/fuelu2-depots")]
    public async Task<IActionResult> GetFuelu2Depots()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        const string depotSql = @"
                SELECT id AS DepotCode, name AS DepotName
                FROM fuelu2_depots
                ORDER BY name ASC";
        try
        {
            var rows = await connection.QueryAsync<dynamic>(depotSql);
                // Every column becomes a string, and a null becomes an empty string, so a row with
                // a null name serializes as DepotName "" rather than null.
                var arr = rows.Select(i => new { DepotCode = (i.DepotCode?.ToString() ?? ""), DepotName = (i.DepotName?.ToString() ?? "") });
                return Ok(arr);
        }
        catch
        {
            // Any failure in the query or mapping is hidden from the caller: the response is 200
            // with an empty array, the same as for an empty table.
            return Ok(new List<dynamic>());
        }
    }

    [HttpGet("lookups/fuelu2-products")]
    public async Task<IActionResult> GetFuelu2Products()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        const string productSql = @"
                SELECT id AS ProductCode, name AS ProductName, number AS ProductNumber
                FROM fuelu2_products
                ORDER BY name ASC";
        try
        {
            var rows = await connection.QueryAsync<dynamic>(productSql);
                // ProductNumber is stringified too, so if the column is numeric, 42 comes back as
                // "42".
                var arr = rows.Select(i => new { ProductCode = (i.ProductCode?.ToString() ?? ""), ProductName = (i.ProductName?.ToString() ?? ""), ProductNumber = (i.ProductNumber?.ToString() ?? "") });
                return Ok(arr);
        }
        catch
        {
            return Ok(new List<dynamic>());
        }
    }

    [HttpPost("sync/fuelu2-depots")]
    public async Task<IActionResult> SyncFuelu2Depots([FromQuery] string? supplierCode = null)
    {
        // A missing service yields 500 with the same status/msg shape that clients read from a
        // normal sync response.
        if (_fuelU2Service == null)
        {
            return StatusCode(500, new { status = false, msg = "Fuel U 2 service is not available." });
        }

        // supplierCode is passed through unchanged, and is null when the query string omits it.
        var res = await _fuelU2Service.SyncAllAsync(supplierCode);
        // Whatever res.Status holds, the HTTP code is 200, so callers must check the status field.
        return Ok(new
        {
            status = res.Status,
            depotsCount = res.DepotsCount,
            productsCount = res.ProductsCount,
            customerName = res.CustomerName,
            msg = res.Msg,
            depots = res.Depots.Select(d => new { id = d.Id, name = d.Name }),
            products = res.Products.Select(p => new { id = p.Id, name = p.Name, number = p.Number })
        });
    }

    [HttpGet("lookups/rps-depots")]
    public async Task<IActionResult> GetRpsDepots()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        // The depotid and depotname columns are aliased to the same DepotCode/DepotName keys as
        // the Fuel U2 depot lookup, so both lists have one shape.
        const string sql = @"
                SELECT depotid AS DepotCode, depotname AS DepotName
                FROM RPSDepots
                ORDER BY depotname ASC";
        try
        {
            var rows = await connection.QueryAsync<dynamic>(sql);
                var arr = rows.Select(i => new { DepotCode = (i.DepotCode?.ToString() ?? ""), DepotName = (i.DepotName?.ToString() ?? "") });
                return Ok(arr);
        }
        catch
        {
            return Ok(new List<dynamic>());
        }
    }
}
