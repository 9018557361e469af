/*
 * Serves a GET endpoint that lists each depot not flagged as suspended, optionally limited to one
 * region. Each depot comes with its region name and its price row with the highest AUTONO. The SQL
 * is built from a fixed suspension filter plus an optional parameterised region filter. Dapper
 * runs it as dynamic rows, which are then reshaped into anonymous objects with defaults for
 * missing values.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Data;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers 
{
    public partial class FuelDepotsController : ControllerBase
    {
        [HttpGet("global-prices")]
        public async Task<IActionResult> GetGlobalPrices([FromQuery] int? regionId = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // A depot passes when suspended is NULL, empty, or any value other than 'Y', '1' or
            // 'true'. For example, 'N' passes and 'Y' is excluded.
            var whereClauses = new List<string> { "(d.suspended IS NULL OR d.suspended = '' OR (d.suspended != 'Y' AND d.suspended != '1' AND d.suspended != 'true'))" };
            var parameters = new DynamicParameters();
            
            // A null, zero or negative regionId adds no region filter, so depots from every region
            // are returned.
            if (regionId.HasValue && regionId.Value > 0)
            {
                whereClauses.Add("d.region = @RegionId");
                parameters.Add("RegionId", regionId.Value);
            }
            
            // The list always holds the suspension filter, so the WHERE keyword is never followed
            // by nothing.
            string whereSql = "WHERE " + string.Join(" AND ", whereClauses);

            // The nested join keeps, for each DEPOTCODE, only the price row with the largest
            // AUTONO. Depots without any price row still appear through the LEFT JOIN, getting
            // zero prices and fuel type 1. A missing STDPRICE falls back to COSTPRICE.
            var sql = @"
                SELECT 
                    d.DEPOTCODE AS DepotCode,
                    d.DEPOTNAME AS DepotName,
                    d.region AS FuelZoneId,
                    COALESCE(d.suspended, 'N') AS Suspended,
                    COALESCE(r.region, '') AS FuelZoneName,
                    COALESCE(p.fueltype, 1) AS FuelTypeId,
                    COALESCE(p.COSTPRICE, 0) AS CurrentCost,
                    COALESCE(p.STDPRICE, p.COSTPRICE, 0) AS CurrentStd,
                    COALESCE(p.DEDSUBPRICE, 0) AS CurrentDedi,
                    COALESCE(p.SPECIALPRICE, 0) AS CurrentSpec,
                    p.FROMDATE AS CurrentPriceDate
                FROM diesel_depots d
                LEFT JOIN dieselregion r ON d.region = r.autono
                LEFT JOIN (
                    SELECT p1.*
                    FROM depot_price_list p1
                    INNER JOIN (
                        SELECT DEPOTCODE, MAX(AUTONO) AS MaxAutoNo
                        FROM depot_price_list
                        GROUP BY DEPOTCODE
                    ) p2 ON p1.AUTONO = p2.MaxAutoNo
                ) p ON d.DEPOTCODE = p.DEPOTCODE
                " + whereSql + @"
                ORDER BY d.DEPOTNAME ASC";

            var results = await connection.QueryAsync(sql, parameters);
            
            // Suspended is rebuilt as a bool from the same three markers, so the WHERE filter
            // makes it false for every returned row. CurrentPriceDate becomes yyyy-MM-dd, or an
            // empty string when no price row matched.
            var mapped = results.Select(r => new
            {
                DepotCode = Convert.ToInt32(r.DepotCode),
                DepotName = r.DepotName?.ToString() ?? "",
                FuelZoneId = r.FuelZoneId != null ? Convert.ToInt32(r.FuelZoneId) : 0,
                Suspended = r.Suspended?.ToString() == "Y" || r.Suspended?.ToString() == "1" || r.Suspended?.ToString() == "true",
                FuelZoneName = r.FuelZoneName?.ToString() ?? "",
                FuelTypeId = r.FuelTypeId != null ? Convert.ToInt32(r.FuelTypeId) : 1,
                CurrentCost = Convert.ToDecimal(r.CurrentCost),
                CurrentStd = Convert.ToDecimal(r.CurrentStd),
                CurrentDedi = Convert.ToDecimal(r.CurrentDedi),
                CurrentSpec = Convert.ToDecimal(r.CurrentSpec),
                CurrentPriceDate = r.CurrentPriceDate != null ? Convert.ToDateTime(r.CurrentPriceDate).ToString("yyyy-MM-dd") : ""
            });

            return Ok(mapped);
        }
    }
}
