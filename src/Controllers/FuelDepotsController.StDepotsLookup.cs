/*
 * Serves a depot lookup list: it creates the st_depots table if absent, then returns the depots
 * for a supplier code, or every depot when no code is given or none match. Rows are grouped by
 * depot code and name, so a depot stored under several suppliers appears once, with the greatest
 * supplier code. Each field is returned as a string, with nulls becoming empty strings.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : ControllerBase
    {
        [HttpGet("lookups/st-depots")]
        public async Task<IActionResult> GetStDepots([FromQuery] string? supplierCode = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            try
            {
                // The table is ensured on every request so the SELECTs below work on a fresh
                // database, and the composite key lets one depot number exist under several
                // suppliers.
                await connection.ExecuteAsync(@"
                    CREATE TABLE IF NOT EXISTS st_depots (
                        autono INT NOT NULL,
                        depotname VARCHAR(50) NOT NULL,
                        suppliercode VARCHAR(25) NOT NULL,
                        PRIMARY KEY (autono, suppliercode)
                    );");

                IEnumerable<dynamic> rows = new List<dynamic>();

                // A blank or whitespace-only code skips the filter and leaves rows empty, so the
                // fallback query runs.
                if (!string.IsNullOrWhiteSpace(supplierCode))
                {
                    // Filter by specified supplier code
                    var query = @"
                        SELECT autono AS DepotCode, depotname AS DepotName, MAX(suppliercode) AS SupplierCode
                        FROM st_depots
                        WHERE TRIM(suppliercode) = TRIM(@SupplierCode)
                        GROUP BY autono, depotname
                        ORDER BY depotname ASC";
                    // Trimming on both sides lets " ABC " match a stored "ABC".
                    rows = await connection.QueryAsync<dynamic>(query, new { SupplierCode = supplierCode.Trim() });
                }

                // If no rows found for the specific supplier code, return all available depots
                if (rows.Count() == 0)
                {
                    // An unmatched supplier code returns the full list rather than an empty one.
                    var fallbackQuery = @"
                        SELECT autono AS DepotCode, depotname AS DepotName, MAX(suppliercode) AS SupplierCode
                        FROM st_depots
                        GROUP BY autono, depotname
                        ORDER BY depotname ASC";
                    rows = await connection.QueryAsync<dynamic>(fallbackQuery);
                }

                var mapped = rows.Select(i => new { 
                    DepotCode = i.DepotCode?.ToString() ?? "", 
                    DepotName = i.DepotName?.ToString() ?? "",
                    SupplierCode = i.SupplierCode?.ToString() ?? ""
                });

                return Ok(mapped);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving st-depots: {ex.Message}");
                // Errors are logged and answered with 200 and an empty list, so callers cannot
                // tell a failure from having no depots.
                return Ok(new List<object>());
            }
        }
    }
}
