/*
 * Serves a GET lookup of depot codes and names, sorted by name, with each value returned as a
 * string and an empty list whenever the query throws.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : ControllerBase
    {
        [HttpGet("lookups/depotflow-depots")]
        public async Task<IActionResult> GetDepotFlowDepots()
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            const string sql = @"
                SELECT DepotID AS DepotCode, DepotName AS DepotName
                FROM depotflow_depots
                ORDER BY DepotName ASC";

            try
            {
                var result = await connection.QueryAsync<dynamic>(sql);
                // Null columns become empty strings and non-string IDs become text, so each item
                // always carries two string fields.
                return Ok(result.Select(i => new
                {
                    DepotCode = i.DepotCode?.ToString() ?? "",
                    DepotName = i.DepotName?.ToString() ?? ""
                }));
            }
            catch
            {
                // Every exception still answers 200 with an empty array, so callers cannot tell a
                // failure from having no depots.
                return Ok(new List<object>());
            }
        }
    }
}
