/*
 * Reads and writes inventory data with Dapper: paged lists of site inventory and of master stock
 * items, per-location stock balances, a lookup of one master item, and an upsert of one stock
 * balance. The query methods build a WHERE clause from optional filters. Each filter adds a fixed
 * SQL fragment plus a named value in a shared DynamicParameters object, so filter values travel as
 * parameters and are not joined into the SQL text. The paged methods run a COUNT with the same
 * clause and parameters first, then add Limit and Offset for the data query. Each method opens its
 * own connection from the factory and disposes it when the method ends.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

public partial class InventoryService : IInventoryService
{

    public async Task<PagedInventoryResult<object>> GetSiteInventoryPagedAsync(SiteInventoryFilterRequest filter)
    {
        // The page settings are corrected on the caller's filter object itself, so the caller sees
        // the corrected values afterwards. Page 0 becomes 1. A PageSize of 0 or 500 falls back to
        // 20, not to the 200 limit.
        if (filter.Page < 1)
        {
            filter.Page = 1;
        }

        if (filter.PageSize < 1 || filter.PageSize > 200)
        {
            filter.PageSize = 20;
        }

        // Offset counts the rows skipped before this page; for example, page 3 with size 20 skips
        // 40 rows.
        var offset = (filter.Page - 1) * filter.PageSize;
        using var connection = _dbConnectionFactory.CreateConnection();

        var whereConditions = new List<string>();
        var parameters = new DynamicParameters();

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // Search also covers the joined site and warehouse descriptions, which is why the
            // count query below needs the same joins as the data query.
            whereConditions.Add("(v.STOCKCODE LIKE @Search OR v.STOCKDESC LIKE @Search OR v.GLCODE LIKE @Search OR st.DESCRIPTION LIKE @Search OR mw.DESCRIPTION LIKE @Search)");
            // The trimmed text is wrapped in % for a substring match. Any % or _ the user types
            // still works as a LIKE wildcard.
            parameters.Add("Search", $"%{filter.Search.Trim()}%");
        }

        if (filter.SiteCode.HasValue)
        {
            whereConditions.Add("v.SITECODE = @SiteCode");
            parameters.Add("SiteCode", filter.SiteCode.Value);
        }

        if (filter.Warehouse.HasValue)
        {
            whereConditions.Add("v.WAREHOUSE = @Warehouse");
            parameters.Add("Warehouse", filter.Warehouse.Value);
        }

        if (filter.Category.HasValue)
        {
            whereConditions.Add("v.CATEGORY = @Category");
            parameters.Add("Category", filter.Category.Value);
        }

        if (filter.SerializedOnly)
        {
            // This condition has no user value, so it is a literal with no parameter.
            whereConditions.Add("v.SERIALIZED = 'Y'");
        }

        if (filter.AvailableOnly)
        {
            // Available means stock minus job-card and request quantities. For example, 10 - (3 +
            // 2) = 5 keeps the row, while 10 - (6 + 4) = 0 excludes it.
            whereConditions.Add("(v.STOCKQTY - (v.JOBCARDQTY + v.REQUESTQTY)) > 0");
        }

        // With no filters the clause is empty and every row of the view is counted and paged.
        var whereClause = whereConditions.Count > 0 ? "WHERE " + string.Join(" AND ", whereConditions) : "";

        var sqlCount = $@"
                SELECT COUNT(*) 
                FROM vw_site_inventory v 
                LEFT JOIN sites st ON v.SITECODE = st.CODE 
                LEFT JOIN main_warehouse mw ON v.WAREHOUSE = mw.CODE AND v.SITECODE = mw.SITECODE 
                {whereClause}";

        // The count runs before Limit and Offset are added, so Total is the number of matching
        // rows across all pages.
        var totalRecords = await connection.ExecuteScalarAsync<int>(sqlCount, parameters);

        // A missing or blank site or warehouse description falls back to a label such as "Site #5"
        // or "WH #2". Sorting on all three key columns keeps page boundaries stable between
        // requests.
        var sqlData = $@"
                SELECT 
                    v.STOCKCODE AS StockCode,
                    v.STOCKDESC AS StockDesc,
                    v.CATEGORY AS Category,
                    v.SYSTEMTYPE AS SystemType,
                    v.STOCKSTDPERC AS StockStdPerc,
                    v.STOCKDEDPERC AS StockDedPerc,
                    v.STOCKSPEPERC AS StockSpePerc,
                    v.GLCODE AS GlCode,
                    v.SERVICEITEM AS ServiceItem,
                    v.SUSPENDED AS Suspended,
                    v.SERIALIZED AS Serialized,
                    v.SITECODE AS SiteCode,
                    v.WAREHOUSE AS Warehouse,
                    v.LOCATION AS Location,
                    v.STOCKQTY AS StockQty,
                    v.MINLEVEL AS MinLevel,
                    v.MAXLEVEL AS MaxLevel,
                    v.BACKORDER AS BackOrder,
                    v.BACKORDERDATE AS BackOrderDate,
                    v.JOBCARDQTY AS JobCardQty,
                    v.REQUESTQTY AS RequestQty,
                    v.STOCKOQTY AS StockOQty,
                    v.WARANTY AS Warranty,
                    v.SERIALNO AS SerialNo,
                    v.STOCKCODE1 AS StockCode1,
                    v.AVAILABLE_QTY AS AvailableQty,
                    COALESCE(NULLIF(TRIM(st.DESCRIPTION), ''), CONCAT('Site #', v.SITECODE)) AS SiteName,
                    COALESCE(NULLIF(TRIM(mw.DESCRIPTION), ''), CONCAT('WH #', v.WAREHOUSE)) AS WarehouseName
                FROM vw_site_inventory v
                LEFT JOIN sites st ON v.SITECODE = st.CODE
                LEFT JOIN main_warehouse mw ON v.WAREHOUSE = mw.CODE AND v.SITECODE = mw.SITECODE
                {whereClause}
                ORDER BY v.STOCKCODE ASC, v.SITECODE ASC, v.WAREHOUSE ASC
                LIMIT @Limit OFFSET @Offset";

        parameters.Add("Limit", filter.PageSize);
        parameters.Add("Offset", offset);

        var rows = await connection.QueryAsync<object>(sqlData, parameters);

        // TotalPages rounds up, so 41 records at size 20 gives 3 pages. Zero records gives 0
        // pages, while Page still reports at least 1.
        return new PagedInventoryResult<object>
        {
            Total = totalRecords,
            Page = filter.Page,
            PageSize = filter.PageSize,
            TotalPages = (int)Math.Ceiling((double)totalRecords / filter.PageSize),
            Data = rows
        };
    }

    /// <summary>
    /// Returns every matching balance row with no paging, so passing all three arguments as null
    /// returns the whole stock table. The stock code is an exact, trimmed match, unlike the LIKE
    /// search used in the paged lists.
    /// </summary>
    public async Task<IEnumerable<object>> GetStockBalancesAsync(string? stockCode, int? siteCode, int? warehouse)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        var whereConditions = new List<string>();
        var parameters = new DynamicParameters();

        if (!string.IsNullOrWhiteSpace(stockCode))
        {
            whereConditions.Add("s.STOCKCODE = @StockCode");
            parameters.Add("StockCode", stockCode.Trim());
        }

        if (siteCode.HasValue)
        {
            whereConditions.Add("s.SITECODE = @SiteCode");
            parameters.Add("SiteCode", siteCode.Value);
        }

        if (warehouse.HasValue)
        {
            whereConditions.Add("s.WAREHOUSE = @Warehouse");
            parameters.Add("Warehouse", warehouse.Value);
        }

        var whereClause = whereConditions.Count > 0 ? "WHERE " + string.Join(" AND ", whereConditions) : "";

        // AvailableQty is computed inline with the same formula the site-inventory filter uses.
        var sql = $@"
                SELECT 
                    s.STOCKCODE AS StockCode,
                    s.SITECODE AS SiteCode,
                    COALESCE(NULLIF(TRIM(st.DESCRIPTION), ''), CONCAT('Site #', s.SITECODE)) AS SiteName,
                    s.WAREHOUSE AS Warehouse,
                    COALESCE(NULLIF(TRIM(mw.DESCRIPTION), ''), CONCAT('WH #', s.WAREHOUSE)) AS WarehouseName,
                    s.LOCATION AS Location,
                    s.STOCKQTY AS StockQty,
                    s.MINLEVEL AS MinLevel,
                    s.MAXLEVEL AS MaxLevel,
                    s.BACKORDER AS BackOrder,
                    s.BACKORDERDATE AS BackOrderDate,
                    s.JOBCARDQTY AS JobCardQty,
                    s.REQUESTQTY AS RequestQty,
                    s.STOCKOQTY AS StockOQty,
                    s.WARANTY AS Warranty,
                    s.SERIALNO AS SerialNo,
                    s.STOCKCODE1 AS StockCode1,
                    (s.STOCKQTY - (s.JOBCARDQTY + s.REQUESTQTY)) AS AvailableQty
                FROM stock s
                LEFT JOIN sites st ON s.SITECODE = st.CODE
                LEFT JOIN main_warehouse mw ON s.WAREHOUSE = mw.CODE AND s.SITECODE = mw.SITECODE
                {whereClause}
                ORDER BY s.STOCKCODE, s.SITECODE, s.WAREHOUSE";

        return await connection.QueryAsync<object>(sql, parameters);
    }

    /// <summary>
    /// Upserts one stock balance for a stock code, site and warehouse, then writes an audit entry.
    /// Problems are reported by exceptions, and no row is written when one is thrown before the
    /// insert.
    /// </summary>
    public async Task<bool> SaveStockBalanceAsync(SaveStockBalanceRequest request, Microsoft.AspNetCore.Http.HttpContext? httpContext = null)
    {
        // Site and warehouse must be positive and the stock code must not be blank; anything else
        // is rejected before a connection is opened.
        if (string.IsNullOrWhiteSpace(request.StockCode) || request.SiteCode <= 0 || request.Warehouse <= 0)
        {
            throw new ArgumentException("Stock Code, Site Code (> 0), and Warehouse (> 0) are required.");
        }

        using var connection = _dbConnectionFactory.CreateConnection();

        // The balance may only refer to an item that exists in stockmain; the code is trimmed so
        // padded input still matches.
        var masterRow = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM stockmain WHERE STOCKCODE = @StockCode",
            new { StockCode = request.StockCode.Trim() });

        if (masterRow == null)
        {
            throw new KeyNotFoundException($"Master stock item '{request.StockCode}' does not exist in stockmain.");
        }

        // SERIALIZED is compared case-insensitively. A null value counts as not serialized, which
        // skips the serial check entirely.
        bool isSerialized = (masterRow.SERIALIZED?.ToString() ?? "").Equals("Y", StringComparison.OrdinalIgnoreCase);
        if (isSerialized)
        {
            // Sums the item's stock in the site's other warehouses. The target warehouse is left
            // out because its quantity is about to be replaced by request.StockQty.
            var totalSiteQty = await connection.ExecuteScalarAsync<decimal>(@"
                    SELECT COALESCE(SUM(STOCKQTY), 0) FROM stock 
                    WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE != @Warehouse",
                new
                {
                    StockCode = request.StockCode.Trim(),
                    request.SiteCode,
                    request.Warehouse
                });

            // For example, other warehouses holding 3 units plus a requested 2 gives a projected
            // site total of 5.
            var projectedTotalSiteQty = totalSiteQty + request.StockQty;

            // Counts AVAILABLE serial records for the item across the whole site, not per
            // warehouse, to match the site-wide total above.
            var serialCount = await connection.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*) FROM stock_serials 
                    WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND STATUS = 'AVAILABLE'",
                new
                {
                    StockCode = request.StockCode.Trim(),
                    request.SiteCode
                });

            // The totals must match exactly: a projected 5 against 4 available serials throws, and
            // nothing is written.
            if (projectedTotalSiteQty != serialCount)
            {
                throw new InvalidOperationException($"Site Serial Validation failed: For serialized item '{request.StockCode}' at Site {request.SiteCode}, " +
                    $"projected total site STOCKQTY ({projectedTotalSiteQty}) must strictly match the count of active serial numbers ({serialCount}).");
            }
        }

        // Inserts a new row, or on a duplicate key overwrites every listed non-key column with the
        // request's values. BACKORDERDATE, SERIALNO and STOCKCODE1 are not set on insert and keep
        // their stored values on update.
        var sql = @"
                INSERT INTO stock (
                    STOCKCODE, SITECODE, WAREHOUSE, LOCATION,
                    STOCKQTY, MINLEVEL, MAXLEVEL, BACKORDER,
                    JOBCARDQTY, REQUESTQTY, STOCKOQTY, WARANTY
                ) VALUES (
                    @StockCode, @SiteCode, @Warehouse, @Location,
                    @StockQty, @MinLevel, @MaxLevel, @BackOrder,
                    @JobCardQty, @RequestQty, @StockOQty, @Warranty
                )
                ON DUPLICATE KEY UPDATE
                    LOCATION = VALUES(LOCATION),
                    STOCKQTY = VALUES(STOCKQTY),
                    MINLEVEL = VALUES(MINLEVEL),
                    MAXLEVEL = VALUES(MAXLEVEL),
                    BACKORDER = VALUES(BACKORDER),
                    JOBCARDQTY = VALUES(JOBCARDQTY),
                    REQUESTQTY = VALUES(REQUESTQTY),
                    STOCKOQTY = VALUES(STOCKOQTY),
                    WARANTY = VALUES(WARANTY);";

        var parameters = new
        {
            StockCode = request.StockCode.Trim(),
            request.SiteCode,
            request.Warehouse,
            request.Location,
            request.StockQty,
            request.MinLevel,
            request.MaxLevel,
            request.BackOrder,
            request.JobCardQty,
            request.RequestQty,
            request.StockOQty,
            request.Warranty
        };

        // The audit call runs only after this write completes. If logging throws, the balance has
        // already been saved.
        await connection.ExecuteAsync(sql, parameters);

        // The entity id joins code, site and warehouse, for example "ABC_5_2". The previous row is
        // not read, so only the new values are logged.
        await _auditService.LogAsync(
            entityName: "stock",
            entityId: $"{request.StockCode.Trim()}_{request.SiteCode}_{request.Warehouse}",
            action: "UPSERT",
            httpContext: httpContext,
            preChangeValues: null,
            postChangeValues: request,
            details: $"Updated site stock balance for '{request.StockCode.Trim()}' at Site: {request.SiteCode}, WH: {request.Warehouse} Qty: {request.StockQty}");

        // Every path that does not throw returns true.
        return true;
    }

    /// <summary>
    /// Pages the master stock list. It uses the same page corrections as the site listing, but
    /// applies them to local parameters instead of a filter object.
    /// </summary>
    public async Task<PagedInventoryResult<object>> GetStockMainPagedAsync(string? search, int? category, int? systemType, bool? suspended, bool? serialized, int page, int pageSize)
    {
        if (page < 1)
        {
            page = 1;
        }

        if (pageSize < 1 || pageSize > 200)
        {
            pageSize = 20;
        }

        var offset = (page - 1) * pageSize;
        using var connection = _dbConnectionFactory.CreateConnection();

        var whereConditions = new List<string>();
        var parameters = new DynamicParameters();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Search covers only stockmain columns, so unlike the site listing the count query
            // needs no joins.
            whereConditions.Add("(m.STOCKCODE LIKE @Search OR m.STOCKDESC LIKE @Search OR m.GLCODE LIKE @Search)");
            parameters.Add("Search", $"%{search.Trim()}%");
        }

        if (category.HasValue)
        {
            whereConditions.Add("m.CATEGORY = @Category");
            parameters.Add("Category", category.Value);
        }

        if (systemType.HasValue)
        {
            whereConditions.Add("m.SYSTEMTYPE = @SystemType");
            parameters.Add("SystemType", systemType.Value);
        }

        if (suspended.HasValue)
        {
            whereConditions.Add("m.SUSPENDED = @Suspended");
            // The nullable flags map to the stored 'Y'/'N' values; null leaves that column
            // unfiltered.
            parameters.Add("Suspended", suspended.Value ? "Y" : "N");
        }

        if (serialized.HasValue)
        {
            whereConditions.Add("m.SERIALIZED = @Serialized");
            parameters.Add("Serialized", serialized.Value ? "Y" : "N");
        }

        var whereClause = whereConditions.Count > 0 ? "WHERE " + string.Join(" AND ", whereConditions) : "";

        var sqlCount = $"SELECT COUNT(*) FROM stockmain m {whereClause}";
        var totalRecords = await connection.ExecuteScalarAsync<int>(sqlCount, parameters);

        // LEFT JOINs keep items whose category or system type has no lookup row; their names come
        // back null rather than the item being dropped.
        var sqlData = $@"
                SELECT 
                    m.STOCKCODE AS StockCode,
                    m.STOCKDESC AS StockDesc,
                    m.CATEGORY AS Category,
                    c.DESCRIPTION AS CategoryName,
                    m.SYSTEMTYPE AS SystemType,
                    st.DESCRIPTION AS SystemTypeName,
                    m.STOCKSTDPERC AS StockStdPerc,
                    m.STOCKDEDPERC AS StockDedPerc,
                    m.STOCKSPEPERC AS StockSpePerc,
                    m.GLCODE AS GlCode,
                    m.SERVICEITEM AS ServiceItem,
                    m.SUSPENDED AS Suspended,
                    m.SERIALIZED AS Serialized
                FROM stockmain m
                LEFT JOIN main_categories c ON m.CATEGORY = c.CODE
                LEFT JOIN systemtypes st ON m.SYSTEMTYPE = st.SYSTEMNO
                {whereClause}
                ORDER BY m.STOCKCODE ASC
                LIMIT @Limit OFFSET @Offset";

        parameters.Add("Limit", pageSize);
        parameters.Add("Offset", offset);

        var rows = await connection.QueryAsync<dynamic>(sqlData, parameters);

        return new PagedInventoryResult<object>
        {
            Total = totalRecords,
            Page = page,
            PageSize = pageSize,
            TotalPages = (int)Math.Ceiling((double)totalRecords / pageSize),
            Data = rows
        };
    }

    /// <summary>
    /// A blank code returns null without opening a connection. A code with no matching row also
    /// yields null, so callers cannot tell the two cases apart.
    /// </summary>
    public async Task<object?> GetStockMainByCodeAsync(string stockCode)
    {
        if (string.IsNullOrWhiteSpace(stockCode))
        {
            return null;
        }

        using var connection = _dbConnectionFactory.CreateConnection();

        var sql = @"
                SELECT 
                    m.STOCKCODE AS StockCode,
                    m.STOCKDESC AS StockDesc,
                    m.CATEGORY AS Category,
                    c.DESCRIPTION AS CategoryName,
                    m.SYSTEMTYPE AS SystemType,
                    st.DESCRIPTION AS SystemTypeName,
                    m.STOCKSTDPERC AS StockStdPerc,
                    m.STOCKDEDPERC AS StockDedPerc,
                    m.STOCKSPEPERC AS StockSpePerc,
                    m.GLCODE AS GlCode,
                    m.SERVICEITEM AS ServiceItem,
                    m.SUSPENDED AS Suspended,
                    m.SERIALIZED AS Serialized
                FROM stockmain m
                LEFT JOIN main_categories c ON m.CATEGORY = c.CODE
                LEFT JOIN systemtypes st ON m.SYSTEMTYPE = st.SYSTEMNO
                WHERE m.STOCKCODE = @StockCode";

        return await connection.QueryFirstOrDefaultAsync<object>(sql, new { StockCode = stockCode.Trim() });
    }
}
