using Microsoft.AspNetCore.Mvc;
using System.Data;
using System.Net.Http;
using System.Text.Json;
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : ControllerBase
    {
        /// <summary>
        /// Returns every depot as code, name and location ordered by name, and answers 500 when the
        /// query or mapping throws, so callers can tell failure from no depots.
        /// </summary>
        [HttpGet("lookups/tffl-depots")]
        public async Task<IActionResult> GetTfflDepots()
        {
            using IDbConnection connection = _dbConnectionFactory.CreateConnection();
            
            try
            {
                // COALESCE turns a null location into an empty string in SQL.
                string sql = @"
                SELECT tffl_depot_id AS DepotCode, tffl_depot_name AS DepotName, COALESCE(tffl_depot_location, '') AS Location
                FROM tffl_depots
                ORDER BY tffl_depot_name ASC";

                var rows = await connection.QueryAsync<dynamic>(sql);
                
                // Dapper dynamic rows may hold DBNull or null; each field becomes a string, empty
                // when missing.
                var depots = rows.Select(i => new
                {
                    DepotCode = i.DepotCode?.ToString() ?? "",
                    DepotName = i.DepotName?.ToString() ?? "",
                    Location = i.Location?.ToString() ?? ""
                });

                return Ok(depots);
            }
            catch
            {
                // Report the failure rather than an empty list
                return StatusCode(500, "Failed to load depots.");
            }
        }
    }
}
