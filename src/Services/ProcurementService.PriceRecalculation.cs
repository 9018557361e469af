/*
 * Recomputes three selling prices for each joined stock master and stock row from a base cost
 * picked by the active costing method, and stores each result as a new confirmed price row dated
 * today. The costing method is read once, then the joined rows are loaded, optionally limited to
 * the given codes, and one price row is inserted per joined record on the same connection. After
 * the loop, one audit entry is written and the count of inserted rows is returned as the result
 * data.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class ProcurementService : IProcurementService
    {
        public async Task<ProcurementActionResult<int>> RecalculatePricesAsync(List<string>? stockCodes, Microsoft.AspNetCore.Http.HttpContext? httpContext = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var activeMethod = await GetActiveCostingMethodAsync(connection);
            
            // A null or empty code list adds no filter, so every stock row joined to its master is
            // recalculated.
            var filter = stockCodes != null && stockCodes.Count > 0 ? "WHERE sm.STOCKCODE IN @StockCodes" : "";
            
            var query = $@"
                SELECT 
                    sm.STOCKCODE, sm.STOCKSTDPERC, sm.STOCKDEDPERC, sm.STOCKSPEPERC,
                    s.SITECODE, s.WAREHOUSE, s.COSTPRICE, s.AVGCOST, s.CURRENT_FIFO_COST
                FROM stockmain sm
                JOIN stock s ON sm.STOCKCODE = s.STOCKCODE
                {filter};";
                
            // Dapper expands the list parameter into the IN clause; when no filter is added, the
            // parameter is simply unused.
            var rows = await connection.QueryAsync(query, new { StockCodes = stockCodes });
            
            int updatedCount = 0;
            foreach (var r in rows)
            {
                string code = r.STOCKCODE.ToString();
                int siteCode = Convert.ToInt32(r.SITECODE);
                int warehouse = Convert.ToInt32(r.WAREHOUSE);
                
                // A null cost column reads as zero, so it can never be chosen as the base cost
                // below.
                decimal costPrice = Convert.ToDecimal(r.COSTPRICE ?? 0m);
                decimal avgCost = Convert.ToDecimal(r.AVGCOST ?? 0m);
                decimal fifoCost = Convert.ToDecimal(r.CURRENT_FIFO_COST ?? 0m);
                
                // The cost price stays the base unless the active method is AVG or FIFO and that
                // cost is positive; for example, with AVG, an average cost of 0 and a cost price
                // of 8, the base is 8.
                decimal baseCost = costPrice;
                if (activeMethod == "AVG" && avgCost > 0)
                {
                    baseCost = avgCost;
                }
                else if (activeMethod == "FIFO" && fifoCost > 0)
                {
                    baseCost = fifoCost;
                }
                
                decimal stdPerc = Convert.ToDecimal(r.STOCKSTDPERC ?? 0m);
                decimal dedPerc = Convert.ToDecimal(r.STOCKDEDPERC ?? 0m);
                decimal spePerc = Convert.ToDecimal(r.STOCKSPEPERC ?? 0m);
                
                // The percentage is a markup on the base cost: 10.00 at 25 gives 12.50. Decimal
                // Math.Round rounds midpoints to even, so 1.23 at 50 gives 1.845, which becomes
                // 1.84.
                decimal stdPrice = Math.Round(baseCost * (1M + stdPerc / 100.00M), 2);
                decimal dedPrice = Math.Round(baseCost * (1M + dedPerc / 100.00M), 2);
                decimal spePrice = Math.Round(baseCost * (1M + spePerc / 100.00M), 2);
                
                try
                {
                    var insertQuery = @"
                        INSERT INTO stockprices (
                            STOCKCODE, PRICEDATE, COSTPRICE, STDPRICE, DEDPRICE, SPEPRICE,
                            CONFIRMED, SITECODE, WAREHOUSE
                        ) VALUES (
                            @StockCode, CURDATE(), @Cost, @StdPrice, @DedPrice, @SpePrice,
                            'Y', @SiteCode, @Warehouse
                        );";
                        
                    await connection.ExecuteAsync(insertQuery, new
                    {
                        StockCode = code,
                        Cost = baseCost,
                        StdPrice = stdPrice,
                        DedPrice = dedPrice,
                        SpePrice = spePrice,
                        SiteCode = siteCode,
                        Warehouse = warehouse
                    });
                    // This is reached only after the insert completes, so the count covers written
                    // rows only.
                    updatedCount++;
                }
                catch { }
            }
            
            await _auditService.LogAsync("StockPricing", "BULK_RECALC", "UPDATE", httpContext, null, new { UpdatedCount = updatedCount, Method = activeMethod, StockCodes = stockCodes }, $"Recalculated prices for {updatedCount} stock/site record(s) using {activeMethod} costing.");

            return new ProcurementActionResult<int>()
            {
                Success = true,
                Message = $"Successfully recalculated prices for {updatedCount} stock/site record(s) using {activeMethod} costing.",
                Data = updatedCount
            };
        }
    }
}
