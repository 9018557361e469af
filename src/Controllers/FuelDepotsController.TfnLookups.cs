/*
 * Serves lookup lists of suppliers, depots and products, and a manual depot sync, each on its own
 * connection from _dbConnectionFactory. Every lookup turns exceptions into a 200 response: an
 * empty list, or the built-in product list for products. The depot lookup and the sync endpoint
 * share PerformTfnSyncAsync, which the depot lookup runs by itself when tfn_depots holds no rows.
 */
using System.Text.Json;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelDepotsController : ControllerBase
{
    /// <summary>
    /// Returns all unique fuel suppliers available for the selected apiType.
    /// </summary>
    /// <param name="apiType">The API type.</param>
    [HttpGet("lookups/tfn-suppliers")]
    public async Task<IActionResult> GetTfnSuppliers([FromQuery] int apiType = 1)
    {
        // The using declaration disposes the connection when the method returns, including when it
        // returns from the catch block.
        using var connection = _dbConnectionFactory.CreateConnection();

        try
        {
            var rows = await QuerySuppliersByApiTypeAsync(connection, apiType);
            // Each row is read as dynamic, and a null code or name becomes "", so clients always
            // receive two string fields per supplier.
            return Ok(rows.Select((dynamic i) => new { SupplierCode = i.SupplierCode?.ToString() ?? "", SupplierName = i.SupplierName?.ToString() ?? "" }));
        }
        catch
        {
            // Any failure returns 200 with an empty array, so callers cannot tell an error from an
            // empty result.
            return Ok(new List<object>());
        }
    }

    /// <summary>
    /// Returns all fuel depots from the <c>tfn_depots</c> mapping table.
    /// Automatically syncs the depots if the table is empty.
    /// </summary>
    [HttpGet("lookups/tfn-depots")]
    public async Task<IActionResult> GetTfnDepots()
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // COALESCE turns a NULL region into '', and rows are ordered by depot name, not by number.
        const string sql =
            @"SELECT number AS DepotCode, name AS DepotName, COALESCE(region, '') AS Region
              FROM tfn_depots
              ORDER BY name ASC";

        try
        {
            var rows = (await connection.QueryAsync<dynamic>(sql)).ToList();
            
            // An empty table triggers a sync for all suppliers (null code), then one re-query; if
            // the sync saves nothing, an empty list is returned without retrying.
            if (rows.Count == 0)
            {
                await PerformTfnSyncAsync(connection, null);
                rows = (await connection.QueryAsync<dynamic>(sql)).ToList();
            }
            
            // DepotCode is converted to int, so a value that cannot convert throws and falls into
            // the catch, returning an empty list.
            return Ok(rows.Select(i => new { DepotCode = Convert.ToInt32(i.DepotCode), DepotName = i.DepotName?.ToString() ?? "", Region = i.Region?.ToString() ?? "" }));
        }
        catch
        {
            return Ok(new List<object>());
        }
    }

    /// <summary>
    /// Returns all fuel product types from the <c>tfn_products</c> mapping table, falling back to standard hardcoded products.
    /// </summary>
    [HttpGet("lookups/tfn-products")]
    public async Task<IActionResult> GetTfnProducts()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        try
        {
            // DISTINCT applies to the code and name pair, so one code stored with two names
            // appears twice.
            const string sql = @"
                    SELECT DISTINCT code AS ProductCode, name AS ProductName
                    FROM tfn_products
                    ORDER BY name ASC";
            var rows = await connection.QueryAsync<dynamic>(sql);
            var items = rows.ToList();
            // An empty table gives the same fallback list as a failed query below.
            if (items.Count == 0) return Ok(GetDefaultTfnProducts());
            return Ok(items.Select(i => new { 
                ProductCode = i.ProductCode?.ToString() ?? "", 
                ProductName = i.ProductName?.ToString() ?? "" 
            }).ToList());
        }
        catch
        {
            return Ok(GetDefaultTfnProducts());
        }
    }

    /// <summary>
    /// Fallback of 18 products in the same ProductCode/ProductName shape as the database
    /// projection, listed in a fixed order rather than sorted by name.
    /// </summary>
    private static object[] GetDefaultTfnProducts()
    {
        return new object[]
        {
            new { ProductCode = "CAN", ProductName = "Canteen" },
            new { ProductCode = "D0", ProductName = "Diesel (50ppm)" },
            new { ProductCode = "D1", ProductName = "Diesel (500ppm)" },
            new { ProductCode = "D3", ProductName = "Diesel (10ppm)" },
            new { ProductCode = "EW", ProductName = "eWallet Allocation" },
            new { ProductCode = "F", ProductName = "Oil" },
            new { ProductCode = "F2", ProductName = "AdBlue" },
            new { ProductCode = "IPB", ProductName = "IP (Bulk)" },
            new { ProductCode = "L1", ProductName = "Laundry" },
            new { ProductCode = "OS", ProductName = "Overnight stay" },
            new { ProductCode = "PAR", ProductName = "Parts" },
            new { ProductCode = "SHO", ProductName = "Shower" },
            new { ProductCode = "SHP", ProductName = "Shop" },
            new { ProductCode = "ULP93", ProductName = "Petrol (ULP93)" },
            new { ProductCode = "ULP95", ProductName = "Petrol (ULP95)" },
            new { ProductCode = "W", ProductName = "Truck wash" },
            new { ProductCode = "WB", ProductName = "Weigh bridge" },
            new { ProductCode = "WKS", ProductName = "Workshop" }
        };
    }

    /// <summary>
    /// Triggers a manual sync of the TFN depots, optionally limited to one supplier.
    /// </summary>
    [HttpPost("sync/tfn-depots")]
    public async Task<IActionResult> SyncTfnDepots([FromQuery] string supplierCode = null)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        try
        {
            // A null supplierCode is passed through unchanged, and the sync result object is
            // returned as is.
            var result = await PerformTfnSyncAsync(connection, supplierCode);
            return Ok(result);
        }
        catch (Exception ex)
        {
            // Failures still return 200, with success false, zero counts and the exception message
            // in the text.
            return Ok(new { success = false, brandsSaved = 0, depotsSaved = 0, message = $"TFN Update Failed: {ex.Message}" });
        }
    }
}
