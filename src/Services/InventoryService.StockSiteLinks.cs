/*
 * Builds a per-site view of one stock item: it confirms the trimmed stock code exists in
 * stockmain, loads the site list, then fetches that item's stock rows and merges the two. Each
 * stock row becomes a linked entry under its site. A site with no rows gets one unlinked
 * placeholder with warehouse 1 and zero quantities. Rows whose SITECODE matches no listed site are
 * left out.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using QRCoder;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

public partial class InventoryService : IInventoryService
{
    public async Task<ItemSiteLinksResult> GetStockSiteLinksAsync(string stockCode)
    {
        // Blank or whitespace-only codes are rejected before any connection is opened.
        if (string.IsNullOrWhiteSpace(stockCode))
            throw new ArgumentException("Stock code is required.");

        using var connection = _dbConnectionFactory.CreateConnection();

        // First verify the item exists
        const string itemSql = "SELECT STOCKCODE, STOCKDESC FROM stockmain WHERE STOCKCODE = @StockCode";

        // Both queries use the trimmed code, so surrounding spaces in the input still match. A
        // missing item raises KeyNotFoundException rather than returning an empty result.
        var item = await connection.QueryFirstOrDefaultAsync(itemSql, new { StockCode = stockCode.Trim() });
        if (item == null)
            throw new KeyNotFoundException($"Stock item '{stockCode}' not found.");

        var allSites = await GetAvailableSitesAsync();

        // Get stock quantities and levels at all sites where this item exists
        const string stockAtSitesSql = @"
                SELECT 
                    s.SITECODE,
                    s.WAREHOUSE,
                    s.LOCATION,
                    s.STOCKQTY,
                    s.MINLEVEL,
                    s.MAXLEVEL,
                    (s.STOCKQTY - (s.JOBCARDQTY + s.REQUESTQTY)) AS AVAILABLE_QTY
                FROM stock s
                WHERE s.STOCKCODE = @StockCode;";

        // AVAILABLE_QTY is computed in SQL; for example, STOCKQTY 10 with JOBCARDQTY 3 and
        // REQUESTQTY 2 gives 5.
        var stockAtSites = await connection.QueryAsync(stockAtSitesSql, new { StockCode = stockCode.Trim() });
        var linkedSites = stockAtSites.ToList();
        // If the row's STOCKCODE is null, the trimmed input is used as the code, and a null
        // description becomes an empty string.
        var result = new ItemSiteLinksResult
        {
            StockCode = (string)(item.STOCKCODE?.ToString() ?? stockCode.Trim()),
            StockDesc = (string)(item.STOCKDESC?.ToString() ?? ""),
            Sites = []
        };

        // Every site from GetAvailableSitesAsync gets an entry, linked or not, plus one entry per
        // further warehouse at that site, so the order follows the site list rather than the stock rows.
        foreach (var site in allSites)
        {
            // Find stock data for this site
            var stockRowsInSite = linkedSites.Where(r => Convert.ToInt32(r.SITECODE) == site.SiteCode).ToList();
            if (stockRowsInSite.Count == 0)
                stockRowsInSite.Add(null);

            foreach (var stockInSite in stockRowsInSite)
            {
                bool isLinked = stockInSite != null;

                // When the row is null, each numeric field falls back to zero, Location to null
                // and Warehouse to 1.
                result.Sites.Add(new StockSiteLinkDto
                {
                    SiteCode = site.SiteCode,
                    SiteName = site.SiteName,
                    Warehouse = stockInSite != null ? Convert.ToInt32(stockInSite.WAREHOUSE) : 1,
                    Location = stockInSite?.LOCATION != null ? Convert.ToInt32(stockInSite.LOCATION) : null,
                    StockQty = stockInSite != null ? 
                        Convert.ToDecimal(stockInSite.STOCKQTY) : 0m,
                    AvailableQty = stockInSite != null ? 
                        Convert.ToDecimal(stockInSite.AVAILABLE_QTY) : 0m,
                    MinLevel = stockInSite != null ? 
                        Convert.ToDecimal(stockInSite.MINLEVEL) : 0m,
                    MaxLevel = stockInSite != null ? 
                        Convert.ToDecimal(stockInSite.MAXLEVEL) : 0m,
                    IsLinked = isLinked
                });
            }
        }

        return result;
    }
}
