/*
 * Serves the price history of one fuel depot over HTTP: a single GET action reads every price row
 * for the depot with one parameterized SQL query, then maps each dynamic row to a DepotPriceDto,
 * turning dates into yyyy-MM-dd strings and nulls into defaults.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : ControllerBase
    {
        /// <summary>
        /// A depot with no price rows still gets a 200 response with an empty list.
        /// </summary>
        [HttpGet("{depotId}/prices")]
        public async Task<IActionResult> GetDepotPrices(int depotId)
        {
            // The connection is disposed when the method returns.
            using var connection = _dbConnectionFactory.CreateConnection();

            // The LEFT JOIN keeps prices whose fuel type has no match in fueltypes, labelled
            // "Unknown". Price falls back from STDPRICE to COSTPRICE to 0. The ordering puts the
            // newest start date first, and within one date and fuel type, the highest AUTONO
            // first.
            var sql = @"
                SELECT 
                    p.AUTONO AS AutoNo,
                    p.DEPOTCODE AS DepotCode,
                    p.fueltype AS FuelTypeId,
                    COALESCE(f.fueltypename, 'Unknown') AS FuelTypeName,
                    p.FROMDATE AS StartDate,
                    p.TODATE AS EndDate,
                    COALESCE(p.STDPRICE, p.COSTPRICE, 0) AS Price,
                    COALESCE(p.COSTPRICE, 0) AS CostPrice,
                    COALESCE(p.SPECIALPRICE, 0) AS SpecialPrice,
                    COALESCE(p.DEDSUBPRICE, 0) AS DedSubPrice,
                    p.PRICECONFIRMED AS Confirmed,
                    p.PRICECONFIRMDATE AS ConfirmedDate,
                    p.PRICECONFIRMBY AS ConfirmedBy,
                    p.PRICELOADDATE AS LoadDate,
                    p.PRICELOADBY AS LoadBy
                FROM depot_price_list p
                LEFT JOIN fueltypes f ON p.fueltype = f.fueltype
                WHERE p.DEPOTCODE = @DepotId
                ORDER BY p.FROMDATE DESC, p.fueltype ASC, p.AUTONO DESC";

            var result = await connection.QueryAsync<dynamic>(sql, new { DepotId = depotId });

            // A null EndDate becomes "9999-12-31" so an open-ended price still has an end date.
            // Confirmed is true only for "Y" in any case; null or any other value gives false.
            var mapped = result.Select(p => new DepotPriceDto
            {
                AutoNo = Convert.ToInt32(p.AutoNo),
                DepotCode = Convert.ToInt32(p.DepotCode),
                FuelTypeId = p.FuelTypeId == null ? 0 : Convert.ToInt32(p.FuelTypeId),
                FuelTypeName = p.FuelTypeName?.ToString() ?? "",
                StartDate = p.StartDate == null ? "" : Convert.ToDateTime(p.StartDate).ToString("yyyy-MM-dd"),
                EndDate = p.EndDate == null ? "9999-12-31" : Convert.ToDateTime(p.EndDate).ToString("yyyy-MM-dd"),
                Price = Convert.ToDecimal(p.Price),
                CostPrice = Convert.ToDecimal(p.CostPrice),
                SpecialPrice = Convert.ToDecimal(p.SpecialPrice),
                DedSubPrice = Convert.ToDecimal(p.DedSubPrice),
                Confirmed = p.Confirmed?.ToString()?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true,
                ConfirmedDate = p.ConfirmedDate == null ? null : Convert.ToDateTime(p.ConfirmedDate).ToString("yyyy-MM-dd"),
                ConfirmedBy = p.ConfirmedBy?.ToString() ?? "",
                LoadDate = p.LoadDate == null ? null : Convert.ToDateTime(p.LoadDate).ToString("yyyy-MM-dd"),
                LoadBy = p.LoadBy?.ToString() ?? ""
            });

            return Ok(mapped);
        }
    }
}
