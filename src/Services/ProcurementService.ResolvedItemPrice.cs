/*
 * Resolves the selling prices of one stock item at one site. One query loads the item's master
 * row, its cost figures at that site, and the newest confirmed site-level and global price rows.
 * The code then picks an effective cost according to the active costing method. Each of the three
 * price tiers comes from a stored site price, a stored global price, or the cost plus that tier's
 * markup percentage. The result also records which source won and the global standard price, for
 * comparison.
 */
using Dapper;
using Microsoft.AspNetCore.Http.Features;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Services.Interfaces;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class ProcurementService : IProcurementService
    {
        public async Task<ResolvedStockPriceDto> GetResolvedItemPriceAsync(string stockCode, int siteCode, int? warehouse = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The returned method is only compared with "AVG" and "FIFO" below; any other value
            // keeps CostPrice as the effective cost.
            var activeMethod = await GetActiveCostingMethodAsync(connection, null);

            // Stock and sites are left-joined, so an item with no row at this site still returns,
            // with zero costs and the name "Site #n". Each price subquery keeps the confirmed row
            // with the highest AUTONO: per item for this site in sp_site, and per item for site 0
            // or NULL in sp_global.
            string sql = @"
                SELECT 
                    sm.STOCKCODE AS StockCode,
                    sm.STOCKDESC AS StockDesc,
                    COALESCE(s.SITECODE, @SiteCode) AS SiteCode,
                    COALESCE(NULLIF(TRIM(st.DESCRIPTION), ''), CONCAT('Site #', @SiteCode)) AS SiteName,
                    COALESCE(s.COSTPRICE, 0) AS CostPrice,
                    COALESCE(s.AVGCOST, 0) AS AvgCost,
                    COALESCE(s.CURRENT_FIFO_COST, 0) AS CurrentFifoCost,
                    COALESCE(sm.STOCKSTDPERC, 0) AS StockStdPerc,
                    COALESCE(sm.STOCKDEDPERC, 0) AS StockDedPerc,
                    COALESCE(sm.STOCKSPEPERC, 0) AS StockSpePerc,
                    sp_site.STDPRICE AS SiteStdPrice,
                    sp_site.DEDPRICE AS SiteDedPrice,
                    sp_site.SPEPRICE AS SiteSpePrice,
                    sp_global.STDPRICE AS GlobalStoredStdPrice,
                    sp_global.DEDPRICE AS GlobalStoredDedPrice,
                    sp_global.SPEPRICE AS GlobalStoredSpePrice
                FROM stockmain sm
                LEFT JOIN stock s ON sm.STOCKCODE = s.STOCKCODE AND s.SITECODE = @SiteCode
                LEFT JOIN sites st ON s.SITECODE = st.CODE
                LEFT JOIN (
                    SELECT sp1.STOCKCODE, sp1.SITECODE, sp1.STDPRICE, sp1.DEDPRICE, sp1.SPEPRICE
                    FROM stockprices sp1
                    JOIN (
                        SELECT STOCKCODE, SITECODE, MAX(AUTONO) AS MaxAuto
                        FROM stockprices
                        WHERE CONFIRMED = 'Y' AND SITECODE = @SiteCode
                        GROUP BY STOCKCODE, SITECODE
                    ) s_max ON sp1.AUTONO = s_max.MaxAuto
                ) sp_site ON sm.STOCKCODE = sp_site.STOCKCODE
                LEFT JOIN (
                    SELECT sp2.STOCKCODE, sp2.STDPRICE, sp2.DEDPRICE, sp2.SPEPRICE
                    FROM stockprices sp2
                    JOIN (
                        SELECT STOCKCODE, MAX(AUTONO) AS MaxAuto
                        FROM stockprices
                        WHERE CONFIRMED = 'Y' AND (SITECODE = 0 OR SITECODE IS NULL)
                        GROUP BY STOCKCODE
                    ) g_max ON sp2.AUTONO = g_max.MaxAuto
                ) sp_global ON sm.STOCKCODE = sp_global.STOCKCODE
                WHERE sm.STOCKCODE = @StockCode
                LIMIT 1;";

            // Dapper's untyped rows are cast to a dictionary so columns can be read by alias. No
            // matching stockmain row gives null, and the code is trimmed before matching.
            var record = (IDictionary<string, object>?)await connection.QueryFirstOrDefaultAsync<object>(sql, new { StockCode = stockCode.Trim(), SiteCode = siteCode });
            if (record == null)
            {
                // This fallback echoes the caller's untrimmed code and leaves every price at its
                // default.
                return new ResolvedStockPriceDto { StockCode = stockCode, SiteCode = siteCode };
            }

            decimal costPrice = Convert.ToDecimal(record["CostPrice"] ?? 0m);
            decimal avgCost = Convert.ToDecimal(record["AvgCost"] ?? 0m);
            decimal fifoCost = Convert.ToDecimal(record["CurrentFifoCost"] ?? 0m);

            // Match legacy LGMS rule: default to CostPrice unless a valid alternative is set
            decimal effectiveCost = costPrice;
            // A chosen method falls back to CostPrice when its own cost is zero or negative; for
            // example, AVG with AvgCost 0 and CostPrice 8.40 gives 8.40.
            if (activeMethod == "AVG" && avgCost > 0)
            {
                effectiveCost = avgCost;
            }
            else if (activeMethod == "FIFO" && fifoCost > 0)
            {
                effectiveCost = fifoCost;
            }

            decimal stockStdPerc = Convert.ToDecimal(record["StockStdPerc"] ?? 0m);
            decimal stockDedPerc = Convert.ToDecimal(record["StockDedPerc"] ?? 0m);
            decimal stockSpePerc = Convert.ToDecimal(record["StockSpePerc"] ?? 0m);

            decimal? globalStoredStd = record["GlobalStoredStdPrice"] != null ? Convert.ToDecimal(record["GlobalStoredStdPrice"]) : null;
            // A stored global price is used only if it is above zero; otherwise the tier is
            // computed from the markup. For example, cost 10.00 with StockStdPerc 25 gives 10.00 ×
            // 1.25 = 12.50, rounded to 2 places.
            decimal globalFallbackStd = globalStoredStd.HasValue && globalStoredStd.Value > 0 ? globalStoredStd.Value : Math.Round(effectiveCost * (1 + (stockStdPerc / 100)), 2);
            decimal? globalStoredDed = record["GlobalStoredDedPrice"] != null ? Convert.ToDecimal(record["GlobalStoredDedPrice"]) : null;
            decimal globalFallbackDed = globalStoredDed.HasValue && globalStoredDed.Value > 0 ? globalStoredDed.Value : Math.Round(effectiveCost * (1 + (stockDedPerc / 100)), 2);
            decimal? globalStoredSpe = record["GlobalStoredSpePrice"] != null ? Convert.ToDecimal(record["GlobalStoredSpePrice"]) : null;
            decimal globalFallbackSpe = globalStoredSpe.HasValue && globalStoredSpe.Value > 0 ? globalStoredSpe.Value : Math.Round(effectiveCost * (1 + (stockSpePerc / 100)), 2);

            // Zero or negative site prices are treated as absent, the same as NULL.
            decimal? siteStoredStd = record["SiteStdPrice"] != null && Convert.ToDecimal(record["SiteStdPrice"]) > 0 ? Convert.ToDecimal(record["SiteStdPrice"]) : null;
            decimal? siteStoredDed = record["SiteDedPrice"] != null && Convert.ToDecimal(record["SiteDedPrice"]) > 0 ? Convert.ToDecimal(record["SiteDedPrice"]) : null;
            decimal? siteStoredSpe = record["SiteSpePrice"] != null && Convert.ToDecimal(record["SiteSpePrice"]) > 0 ? Convert.ToDecimal(record["SiteSpePrice"]) : null;

            // Only the standard price decides the override. With a site standard price, a missing
            // site Ded or Spe price still falls back to its global value. Without one, all three
            // tiers use global values, even if site Ded or Spe prices exist.
            bool hasSiteOverride = siteStoredStd.HasValue && siteStoredStd.Value > 0;

            // StockCode is read back from the database row rather than taken from the caller's
            // input.
            var result = new ResolvedStockPriceDto
            {
                StockCode = record["StockCode"].ToString(),
                StockDesc = record["StockDesc"]?.ToString() ?? "",
                SiteCode = siteCode,
                SiteName = record["SiteName"]?.ToString() ?? $"Site #{siteCode}",
                EffectiveCostPrice = effectiveCost,
                StdPrice = hasSiteOverride ? siteStoredStd!.Value : globalFallbackStd,
                DedPrice = hasSiteOverride && siteStoredDed.HasValue ? siteStoredDed.Value : globalFallbackDed,
                SpePrice = hasSiteOverride && siteStoredSpe.HasValue ? siteStoredSpe.Value : globalFallbackSpe,
                PriceSource = hasSiteOverride ? "SITE" : "GLOBAL",
                HasSiteOverride = hasSiteOverride,
                GlobalStdPrice = globalFallbackStd,
                SiteStdPrice = siteStoredStd
            };

            return result;
        }
    }
}
