/*
 * Builds a read-only cost preview for assembling a finished stock item from a list of components,
 * using one database connection for every lookup. It first resolves the finished item's
 * description and selling price. For each component it then reads the description, site
 * availability and unit cost, and adds a rounded line cost to a running total. That total gives
 * the per-unit cost and, when a selling price was found, the gross profit, all returned in one
 * CostPreviewResult.
 */
using System.Data.Common;
using Dapper;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

public partial class StockAssemblyService : IStockAssemblyService
{
    public async Task<CostPreviewResult> PreviewAssemblyCostAsync(CostPreviewRequest request)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        
        // A quantity of zero or less becomes 1, so the later division by QtyToProduce cannot
        // divide by zero. AllStockAvailable starts true and only a short component clears it.
        var result = new CostPreviewResult
        {
            SiteCode = request.SiteCode,
            Warehouse = request.Warehouse,
            FinishedStockCode = request.FinishedStockCode.Trim(),
            QtyToProduce = request.QtyToProduce <= 0 ? 1.0000m : request.QtyToProduce,
            AllStockAvailable = true
        };

        // 1. Get Main Finished Stock Description
        const string finishedStockDescSql = @"SELECT STOCKDESC FROM stockmain WHERE STOCKCODE = @Code LIMIT 1;";
        var finishedDesc = await connection.ExecuteScalarAsync<string>(finishedStockDescSql, new { Code = result.FinishedStockCode });
        // If no stockmain row exists, the trimmed code doubles as the description.
        result.FinishedStockDesc = finishedDesc ?? result.FinishedStockCode;

        // 2. Resolve Finished Stock Selling Price (Dual-layer: Site -> Global)
        const string sitePriceSql = @"
                SELECT STDPRICE FROM stockprices 
                WHERE STOCKCODE = @Code AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse AND STDPRICE > 0 LIMIT 1;";
        // The query filters on STDPRICE > 0, so a zero site price counts as missing and falls
        // through to the global lookup.
        var sitePrice = await connection.ExecuteScalarAsync<decimal?>(sitePriceSql, new { Code = result.FinishedStockCode, SiteCode = request.SiteCode, Warehouse = request.Warehouse });

        if (sitePrice.HasValue && sitePrice.Value > 0)
        {
            result.ResolvedSellingPrice = sitePrice.Value;
            result.SellingPriceScope = "Site Override";
        }
        else
        {
            // The global price is the SITECODE 0 row, with no warehouse filter. If neither price
            // is positive, ResolvedSellingPrice is not assigned here and the profit step at the
            // end is skipped.
            const string globalPriceSql = @"SELECT STDPRICE FROM stockprices WHERE STOCKCODE = @Code AND SITECODE = 0 LIMIT 1;";
            var globalPrice = await connection.ExecuteScalarAsync<decimal?>(globalPriceSql, new { Code = result.FinishedStockCode });

            if (globalPrice.HasValue && globalPrice.Value > 0)
            {
                result.ResolvedSellingPrice = globalPrice.Value;
                result.SellingPriceScope = "Global Stock Price";
            }
        }

        decimal totalRollupCost = 0.00m;

        // 3. Evaluate Sub-Components & Rollup Cost Cascade
        foreach (var comp in request.Components)
        {
            // Blank component codes are skipped entirely: they add no line, no cost and no
            // availability check.
            if (string.IsNullOrWhiteSpace(comp.ComponentStockCode)) continue;

            var compCode = comp.ComponentStockCode.Trim();

            // A. Get Sub-component description
            const string compDescSql = @"SELECT STOCKDESC FROM stockmain WHERE STOCKCODE = @Code LIMIT 1;";
            var compDescRaw = await connection.ExecuteScalarAsync<string>(compDescSql, new { Code = compCode });
            var compDesc = compDescRaw ?? compCode;

            // B. Get Site stock availability (STOCKQTY, JOBCARDQTY, REQUESTQTY)
            const string siteStockSql = @"
                    SELECT 
                        COALESCE(STOCKQTY, 0) AS PhysicalStock,
                        COALESCE(JOBCARDQTY, 0) AS JobCardQty,
                        COALESCE(REQUESTQTY, 0) AS RequestQty,
                        COALESCE(COSTPRICE, 0) AS CostPrice,
                        COALESCE(AVGCOST, 0) AS AvgCost
                    FROM stock 
                    WHERE STOCKCODE = @Code AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse
                    LIMIT 1;";

            var siteStockRow = await connection.QueryFirstOrDefaultAsync<dynamic>(siteStockSql, 
                new { Code = compCode, SiteCode = request.SiteCode, Warehouse = request.Warehouse });

            decimal physical = siteStockRow != null ? Convert.ToDecimal(siteStockRow.PhysicalStock) : 0m;
            decimal jobCardQty = siteStockRow != null ? Convert.ToDecimal(siteStockRow.JobCardQty) : 0m;
            decimal requestQty = siteStockRow != null ? Convert.ToDecimal(siteStockRow.RequestQty) : 0m;
            // Stock committed to job cards and requests is subtracted, so the result can be
            // negative. For example, physical 10, job card 3 and request 2 leave 5. A missing site
            // row gives 0 for all three quantities.
            decimal available = physical - (jobCardQty + requestQty);

            decimal unitCost = 0.0m;
            string costSource = "Site";

            // Resolve unit cost hierarchy
            decimal siteCostPrice = siteStockRow != null && siteStockRow.CostPrice != null ? Convert.ToDecimal(siteStockRow.CostPrice) : 0.0m;
            decimal siteAvgCost = siteStockRow != null && siteStockRow.AvgCost != null ? Convert.ToDecimal(siteStockRow.AvgCost) : 0.0m;

            // Cost is chosen in order: a positive site cost price, then a positive site average
            // cost, then the global fallback.
            if (siteStockRow != null && siteCostPrice > 0)
            {
                unitCost = siteCostPrice;
                costSource = "Site Cost";
            }
            else if (siteStockRow != null && siteAvgCost > 0)
            {
                unitCost = siteAvgCost;
                costSource = "Site Moving Avg";
            }
            else
            {
                const string globalFallbackSql = @"
                        SELECT COALESCE(
                            (SELECT COSTPRICE FROM stockprices WHERE STOCKCODE = @Code AND SITECODE = 0 AND COSTPRICE > 0 LIMIT 1),
                            (SELECT COSTPRICE FROM stockmain WHERE STOCKCODE = @Code LIMIT 1),
                            0
                        );";
                // COALESCE takes a positive global stockprices cost, else the stockmain COSTPRICE
                // if not null, else 0. The unit cost can therefore end up zero while still
                // reporting "Global Fallback".
                var globalCost = await connection.ExecuteScalarAsync<decimal>(globalFallbackSql, new { Code = compCode });
                unitCost = globalCost;
                costSource = "Global Fallback";
            }

            // Each line is rounded to cents before it is summed. For example, 3 × 1.235 = 3.705
            // rounds to 3.70 under Math.Round's default round-half-to-even.
            decimal lineTotalCost = Math.Round(comp.QtyNeeded * unitCost, 2);
            totalRollupCost += lineTotalCost;

            // QtyNeeded is compared with availability as given, without scaling by QtyToProduce.
            bool hasSufficient = available >= comp.QtyNeeded;
            if (!hasSufficient) result.AllStockAvailable = false;

            // A blank Uom defaults to "EA"; otherwise it is trimmed and upper-cased.
            result.Components.Add(new CostPreviewItemResult
            {
                ComponentStockCode = compCode,
                ComponentStockDesc = compDesc,
                QtyNeeded = comp.QtyNeeded,
                Uom = string.IsNullOrWhiteSpace(comp.Uom) ? "EA" : comp.Uom.Trim().ToUpperInvariant(),
                PhysicalStock = physical,
                AvailableStock = available,
                HasSufficientStock = hasSufficient,
                UnitCost = unitCost,
                CostSource = costSource,
                LineTotalCost = lineTotalCost
            });
        }

        // Final Aggregations
        result.TotalRawCost = Math.Round(totalRollupCost, 2);
        // The summed line costs are divided by the quantity and rounded to 4 places. For example,
        // 25.00 over 3 gives 8.3333.
        result.UnitCost = result.QtyToProduce > 0 ? Math.Round(totalRollupCost / result.QtyToProduce, 4) : 0m;

        if (result.ResolvedSellingPrice.HasValue && result.ResolvedSellingPrice.Value > 0)
        {
            // Profit is per unit, and the percentage is taken against the selling price. For
            // example, price 12 and cost 8.3333 give 3.6667 and 30.56%.
            decimal profitPerUnit = result.ResolvedSellingPrice.Value - result.UnitCost;
            result.EstimatedGrossProfit = profitPerUnit;
            result.EstimatedGrossProfitPerc = result.ResolvedSellingPrice.Value > 0 ? Math.Round((profitPerUnit / result.ResolvedSellingPrice.Value) * 100m, 2) : 0m;
        }

        return result;
    }
}
