/*
 * Serves two paged list queries: supplier returns grouped per credit note, and stock rows with
 * resolved selling prices. Each method clamps the paging input and builds a WHERE clause from the
 * optional filters, passing every value as a Dapper parameter. It then runs a count over the same
 * filters and a LIMIT/OFFSET page query on one connection, and wraps both in a
 * PagedProcurementResult. The pricing list also reads the active costing method first and finishes
 * each row's prices in C# after the query.
 */
using Talnomex.Dashboard.Backend.Services.Interfaces;
using Dapper;

namespace Talnomex.Dashboard.Backend.Services;

public partial class ProcurementService : IProcurementService
{
    /// <summary>
    /// Lists the returns that PostSupplierReturnAsync posted: its CC stock transactions grouped by
    /// credit note, with the VAT-inclusive total from the matching audittrans row.
    /// </summary>
    public async Task<PagedProcurementResult<SupplierReturnSummaryDto>> GetReturnsAsync(
        string? search,
        int? siteCode,
        DateTime? fromDate,
        DateTime? toDate,
        int page,
        int pageSize)
    {
        // Out-of-range paging falls back rather than failing: page 0 becomes 1, and a pageSize of
        // 0 or 150 becomes 20. Page 3 at 20 per page gives offset 40.
        if (page < 1) page = 1;
        if (pageSize < 1 || pageSize > 100) pageSize = 20;
        var offset = (page - 1) * pageSize;

        using var connection = _dbConnectionFactory.CreateConnection();

        // These two filters always apply, so only CC transactions whose reason starts with the
        // return prefix are listed.
        var whereClauses = new List<string> { "t.TRANTYPE = 'CC'", "t.reason LIKE 'Return to Supplier:%'" };
        var parameters = new DynamicParameters();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed search term is wrapped in % on both sides and matched against credit
            // note, account code, supplier name and stock code.
            whereClauses.Add("(t.TRANNO LIKE @Search OR t.ACCOUNTCODE LIKE @Search OR s.CRNAME LIKE @Search OR t.STOCKCODE LIKE @Search)");
            parameters.Add("Search", $"%{search.Trim()}%");
        }

        // A siteCode of zero or below is treated as no site filter.
        if (siteCode.HasValue && siteCode.Value > 0)
        {
            whereClauses.Add("t.SITECODE = @SiteCode");
            parameters.Add("SiteCode", siteCode.Value);
        }

        // Only the date part of each bound is passed, so any time of day in fromDate or toDate is
        // dropped.
        if (fromDate.HasValue)
        {
            whereClauses.Add("t.TRANDATE >= @FromDate");
            parameters.Add("FromDate", fromDate.Value.Date);
        }

        if (toDate.HasValue)
        {
            whereClauses.Add("t.TRANDATE <= @ToDate");
            parameters.Add("ToDate", toDate.Value.Date);
        }

        var whereClause = "WHERE " + string.Join(" AND ", whereClauses);

        // Counts distinct credit notes rather than rows, so the total matches the
        // one-row-per-TRANNO grouping of the page query. It keeps the supplier join so a
        // supplier-name search filters the count too.
        var countSql = $@"
            SELECT COUNT(DISTINCT t.TRANNO)
            FROM stocktrans t
            LEFT JOIN subgeneralinfo s ON t.ACCOUNTCODE = s.CRNUMBER
            {whereClause};";

        var total = await connection.ExecuteScalarAsync<int>(countSql, parameters);

        // Each credit note's lines collapse into one row, with MAX picking a single value for the
        // per-note columns. Supplier and site names fall back to the account code or 'Site #n'
        // when blank or unmatched. The excl. total rounds each line before summing, so 3 × 1.333
        // gives 4.00. The incl. total is taken from one CC audittrans row with the same TRANNO, or
        // 0 if there is none. TRANNO DESC breaks ties between notes on the same date.
        var querySql = $@"
            SELECT 
                t.TRANNO AS CreditNoteNo,
                MAX(t.ACCOUNTCODE) AS SupplierCode,
                COALESCE(NULLIF(TRIM(MAX(s.CRNAME)), ''), MAX(t.ACCOUNTCODE)) AS SupplierName,
                MAX(t.TRANDATE) AS ReturnDate,
                MAX(t.SITECODE) AS SiteCode,
                COALESCE(NULLIF(TRIM(MAX(st.DESCRIPTION)), ''), CONCAT('Site #', MAX(t.SITECODE))) AS SiteName,
                MAX(t.reason) AS Reason,
                COUNT(*) AS LineCount,
                COALESCE(SUM(t.CREDITQTY), 0) AS TotalQty,
                COALESCE(SUM(ROUND(t.CREDITQTY * t.UNITPRICE, 2)), 0) AS TotalCreditExcl,
                COALESCE((SELECT a.DEBITAMOUNT FROM audittrans a WHERE a.TRANNO = t.TRANNO AND a.TRANTYPE = 'CC' LIMIT 1), 0) AS TotalCreditIncl
            FROM stocktrans t
            LEFT JOIN subgeneralinfo s ON t.ACCOUNTCODE = s.CRNUMBER
            LEFT JOIN sites st ON t.SITECODE = st.CODE
            {whereClause}
            GROUP BY t.TRANNO
            ORDER BY ReturnDate DESC, t.TRANNO DESC
            LIMIT @Limit OFFSET @Offset;";

        // Paging values are added only after the count has run, since only the page query uses
        // them.
        parameters.Add("Limit", pageSize);
        parameters.Add("Offset", offset);

        var data = await connection.QueryAsync<SupplierReturnSummaryDto>(querySql, parameters);

        // TotalPages rounds up: 41 rows at 20 per page give 3, and 0 rows give 0.
        return new PagedProcurementResult<SupplierReturnSummaryDto>
        {
            Total = total,
            Page = page,
            PageSize = pageSize,
            TotalPages = (int)Math.Ceiling((double)total / pageSize),
            Data = data
        };
    }

    /// <summary>
    /// One page of stock rows (item per site and warehouse, or the site asked for) with the prices
    /// resolved by the same rules as GetResolvedItemPriceAsync.
    /// </summary>
    public async Task<PagedProcurementResult<StockPricingItemDto>> GetStockPricingPagedAsync(
        string? search,
        int? category,
        int? siteCode,
        int page,
        int pageSize)
    {
        if (page < 1) page = 1;
        if (pageSize < 1 || pageSize > 100) pageSize = 20;
        var offset = (page - 1) * pageSize;

        using var connection = _dbConnectionFactory.CreateConnection();
        // Read once per call; it decides which stored cost each row is priced from.
        var activeMethod = await GetActiveCostingMethodAsync(connection, null);

        var whereClauses = new List<string>();
        var parameters = new DynamicParameters();
        // With a site, the site condition sits in the join, so items without stock at that site
        // still appear with zero quantity and the requested site code. Without one, each stock row
        // of an item becomes its own row, and items with no stock appear once with site 0.
        bool bySite = siteCode.HasValue && siteCode.Value > 0;
        var stockJoin = bySite
            ? "LEFT JOIN stock s ON sm.STOCKCODE = s.STOCKCODE AND s.SITECODE = @SiteCode"
            : "LEFT JOIN stock s ON sm.STOCKCODE = s.STOCKCODE";
        var siteExpr = bySite ? "@SiteCode" : "COALESCE(s.SITECODE, 0)";
        if (bySite) parameters.Add("SiteCode", siteCode!.Value);

        if (!string.IsNullOrWhiteSpace(search))
        {
            whereClauses.Add("(sm.STOCKCODE LIKE @Search OR sm.STOCKDESC LIKE @Search)");
            parameters.Add("Search", $"%{search.Trim()}%");
        }

        if (category.HasValue)
        {
            whereClauses.Add("sm.CATEGORY = @Category");
            parameters.Add("Category", category.Value);
        }

        // Unlike the returns list there is no fixed filter, so the WHERE clause may be empty.
        var whereClause = whereClauses.Count > 0 ? "WHERE " + string.Join(" AND ", whereClauses) : "";

        // Counts rows from the same stockmain-to-stock join as the page query, so the total
        // follows the per-site expansion of items.
        var countSql = $@"
            SELECT COUNT(*)
            FROM stockmain sm
            {stockJoin}
            {whereClause};";

        var total = await connection.ExecuteScalarAsync<int>(countSql, parameters);

        // sp_site and sp_global each take the confirmed stockprices row with the highest AUTONO.
        // sp_site does this per item and site, and sp_global per item among rows with site 0 or
        // null. LastPurchaseDate is the latest PD transaction for the item at the row's site.
        var querySql = $@"
            SELECT 
                sm.STOCKCODE AS StockCode,
                sm.STOCKDESC AS StockDesc,
                sm.CATEGORY AS Category,
                sm.SYSTEMTYPE AS SystemType,
                {siteExpr} AS SiteCode,
                COALESCE(NULLIF(TRIM(st.DESCRIPTION), ''), CONCAT('Site #', {siteExpr})) AS SiteName,
                COALESCE(s.STOCKQTY, 0) AS StockQty,
                COALESCE(s.COSTPRICE, 0) AS CostPrice,
                COALESCE(s.AVGCOST, 0) AS AvgCost,
                COALESCE(s.CURRENT_FIFO_COST, 0) AS CurrentFifoCost,
                (SELECT MAX(t.TRANDATE) FROM stocktrans t WHERE t.TRANTYPE = 'PD' AND t.STOCKCODE = sm.STOCKCODE AND t.SITECODE = {siteExpr}) AS LastPurchaseDate,
                COALESCE(sm.STOCKSTDPERC, 0) AS StockStdPerc,
                COALESCE(sm.STOCKDEDPERC, 0) AS StockDedPerc,
                COALESCE(sm.STOCKSPEPERC, 0) AS StockSpePerc,
                sp_site.STDPRICE AS SiteStdPrice,
                sp_site.DEDPRICE AS SiteDedPrice,
                sp_site.SPEPRICE AS SiteSpePrice,
                COALESCE(sp_global.STDPRICE, 0) AS GlobalStdPrice,
                COALESCE(sp_global.DEDPRICE, 0) AS GlobalDedPrice,
                COALESCE(sp_global.SPEPRICE, 0) AS GlobalSpePrice
            FROM stockmain sm
            {stockJoin}
            LEFT JOIN sites st ON st.CODE = {siteExpr}
            LEFT JOIN (
                SELECT sp1.STOCKCODE, sp1.SITECODE, sp1.STDPRICE, sp1.DEDPRICE, sp1.SPEPRICE
                FROM stockprices sp1
                JOIN (
                    SELECT STOCKCODE, SITECODE, MAX(AUTONO) AS MaxAuto
                    FROM stockprices
                    WHERE CONFIRMED = 'Y'
                    GROUP BY STOCKCODE, SITECODE
                ) s_max ON sp1.AUTONO = s_max.MaxAuto
            ) sp_site ON sm.STOCKCODE = sp_site.STOCKCODE AND sp_site.SITECODE = {siteExpr}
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
            {whereClause}
            ORDER BY sm.STOCKCODE ASC, s.SITECODE ASC, s.WAREHOUSE ASC
            LIMIT @Limit OFFSET @Offset;";

        parameters.Add("Limit", pageSize);
        parameters.Add("Offset", offset);

        // Materialised into a list so the loop below can set fields on the rows that are returned.
        var data = (await connection.QueryAsync<StockPricingItemDto>(querySql, parameters)).ToList();

        foreach (var item in data)
        {
            // CostPrice is the default; AVG or FIFO cost replaces it only when positive, so an AVG
            // item with AvgCost 0 still prices from CostPrice.
            decimal effectiveCost = item.CostPrice;
            if (activeMethod == "AVG" && item.AvgCost > 0)
            {
                effectiveCost = item.AvgCost;
            }
            else if (activeMethod == "FIFO" && item.CurrentFifoCost > 0)
            {
                effectiveCost = item.CurrentFifoCost;
            }
            item.ActiveCostingMethod = activeMethod;
            item.EffectiveCostPrice = effectiveCost;

            // A missing or non-positive global price is derived from the effective cost and the
            // item's matching percentage. For example, cost 10.00 with StockStdPerc 25 gives
            // 12.50.
            if (item.GlobalStdPrice <= 0) item.GlobalStdPrice = Math.Round(effectiveCost * (1 + (item.StockStdPerc / 100)), 2);
            if (item.GlobalDedPrice <= 0) item.GlobalDedPrice = Math.Round(effectiveCost * (1 + (item.StockDedPerc / 100)), 2);
            if (item.GlobalSpePrice <= 0) item.GlobalSpePrice = Math.Round(effectiveCost * (1 + (item.StockSpePerc / 100)), 2);

            // Non-positive site prices are treated as absent.
            if (item.SiteStdPrice <= 0) item.SiteStdPrice = null;
            if (item.SiteDedPrice <= 0) item.SiteDedPrice = null;
            if (item.SiteSpePrice <= 0) item.SiteSpePrice = null;

            // Only SiteStdPrice decides the override. Without it, SiteDedPrice and SiteSpePrice
            // are ignored. With it, a missing SiteDedPrice or SiteSpePrice still falls back to the
            // global value.
            item.HasSiteOverride = item.SiteStdPrice.HasValue;
            item.StdPrice = item.HasSiteOverride ? item.SiteStdPrice!.Value : item.GlobalStdPrice;
            item.DedPrice = item.HasSiteOverride && item.SiteDedPrice.HasValue ? item.SiteDedPrice.Value : item.GlobalDedPrice;
            item.SpePrice = item.HasSiteOverride && item.SiteSpePrice.HasValue ? item.SiteSpePrice.Value : item.GlobalSpePrice;
            item.PriceSource = item.HasSiteOverride ? "SITE" : "GLOBAL";
        }

        return new PagedProcurementResult<StockPricingItemDto>
        {
            Total = total,
            Page = page,
            PageSize = pageSize,
            TotalPages = (int)Math.Ceiling((double)total / pageSize),
            Data = data
        };
    }
}
