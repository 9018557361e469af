/*
 * Serves two read-only lookup lists as JSON, depots and products, by querying a table each through
 * the controller's connection factory with Dapper. Every column comes back as a string, with null
 * turned into an empty string, and any query error yields an empty list.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelDepotsController : ControllerBase
{
    /// <summary>Lookup table of Tungsten depots from tungstendepots table.</summary>
    [HttpGet("lookups/tungsten-depots")]
    public async Task<IActionResult> GetTungstenDepots()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        const string sql = @"
                SELECT depotid AS DepotCode, depotname AS DepotName
                FROM tungstendepots
                ORDER BY depotname ASC";
        try
        {
            var rows = await connection.QueryAsync(sql);
            // Rows are dynamic, so ToString makes numeric ids text: a depotid of 7 becomes "7",
            // and a null name becomes "".
            return Ok(rows.Select(i => new { DepotCode = i.DepotCode?.ToString() ?? "", DepotName = i.DepotName?.ToString() ?? "" }));
        }
        catch
        {
            // Any exception still returns 200 with an empty array, so callers see a failure as an
            // empty table.
            return Ok(new List<object>());
        }
    }

    /// <summary>Lookup table of BBSoft products from bbsoft_products table.</summary>
    [HttpGet("lookups/bbsoft-products")]
    public async Task<IActionResult> GetBbSoftProducts()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        const string sql = @"
                SELECT productid AS ProductCode, product_description AS ProductName, product_code AS CodeStr
                FROM bbsoft_products
                ORDER BY product_description ASC";
        try
        {
            var rows = await connection.QueryAsync(sql);
            // Same null-to-empty string mapping, over three columns, keeping the name-sorted
            // order.
            return Ok(rows.Select(i => new
            {
                ProductCode = i.ProductCode?.ToString() ?? "",
                ProductName = i.ProductName?.ToString() ?? "",
                CodeStr = i.CodeStr?.ToString() ?? ""
            }));
        }
        catch
        {
            return Ok(new List<object>());
        }
    }
}
