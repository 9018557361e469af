/*
 * Pages through stock items with their quantities summed across all sites. The optional filters
 * build one shared WHERE clause and parameter set. A count query over the grouped rows gives the
 * total, then the same grouping with LIMIT/OFFSET fetches one page. Available quantity is stock
 * minus the job card and request quantities, and the optional HAVING filter is applied in both
 * queries, so the total matches the paged data.
 */
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

public partial class InventoryService : IInventoryService
{

    public async Task<PagedInventoryResult<GlobalStockSummaryItem>> SearchGlobalAvailabilityAsync(
        string? search,
        int? category,
        bool serializedOnly,
        bool availableOnly,
        int page,
        int pageSize)
    {
        // Out-of-range input is corrected rather than rejected: a page below 1 becomes 1, and a
        // page size outside 1–200 falls back to 20, not to the nearest bound, so 500 yields 20.
        if (page < 1) page = 1;
        if (pageSize < 1 || pageSize > 200) pageSize = 20;

        // Zero-based row offset: page 3 with size 20 skips 40 rows.
        var offset = (page - 1) * pageSize;

        using var connection = _dbConnectionFactory.CreateConnection();

        // Menyiapkan klausa pencarian dinamis
        var whereClauses = new List<string>();
        var parameters = new DynamicParameters();

        // Filter pencarian stok
        if (!string.IsNullOrWhiteSpace(search))
        {
            whereClauses.Add("(m.STOCKCODE LIKE @Search OR m.STOCKDESC LIKE @Search OR m.GLCODE LIKE @Search)");
            // The trimmed term is wrapped in wildcards, so it matches anywhere within the code,
            // description or GL code.
            parameters.Add("Search", $"%{search.Trim()}%");
        }

        // Filter kategori stok
        if (category.HasValue)
        {
            whereClauses.Add("m.CATEGORY = @Category");
            parameters.Add("Category", category.Value);
        }

        // Filter khusus barang yang bersifat serial (serialized = 'Y')
        if (serializedOnly)
        {
            whereClauses.Add("m.SERIALIZED = 'Y'");
        }

        // With no filters the clause is empty and every item is grouped.
        var whereClause = whereClauses.Count > 0 
            ? "WHERE " + string.Join(" AND ", whereClauses) 
            : "";

        // Klausa filter aggregat (khusus jika ingin memfilter stok yang tersedia di atas 0)
        var havingClause = availableOnly 
            ? "HAVING TotalAvailableQty > 0" 
            : "";

        // 1. Menghitung Total Record untuk Paginasi secara dinamis
        var countSql = $@"
                SELECT COUNT(*) FROM (
                    SELECT m.STOCKCODE,
                           COALESCE(SUM(s.STOCKQTY), 0) - (COALESCE(SUM(s.JOBCARDQTY), 0) + COALESCE(SUM(s.REQUESTQTY), 0)) AS TotalAvailableQty
                    FROM stockmain m
                    LEFT JOIN stock s ON m.STOCKCODE = s.STOCKCODE
                    {whereClause}
                    GROUP BY m.STOCKCODE
                    {havingClause}
                ) t";

        // Counts grouped items, not stock rows. The LEFT JOIN keeps items with no stock rows,
        // which get 0 available and still count unless availableOnly drops them.
        var totalRecords = await connection.ExecuteScalarAsync<int>(countSql, parameters);

        // 2. Eksekusi Query Utama Agregat
        var sql = $@"
                SELECT 
                    m.STOCKCODE AS StockCode,
                    m.STOCKDESC AS StockDesc,
                    m.CATEGORY AS Category,
                    (CASE WHEN m.SERIALIZED = 'Y' THEN 1 ELSE 0 END) AS Serialized,
                    (CASE WHEN m.SUSPENDED = 'Y' THEN 1 ELSE 0 END) AS Suspended,
                    COALESCE(SUM(s.STOCKQTY), 0) AS TotalStockQty,
                    COALESCE(SUM(s.JOBCARDQTY), 0) AS TotalJobCardQty,
                    COALESCE(SUM(s.REQUESTQTY), 0) AS TotalRequestQty,
                    (COALESCE(SUM(s.STOCKQTY), 0) - (COALESCE(SUM(s.JOBCARDQTY), 0) + COALESCE(SUM(s.REQUESTQTY), 0))) AS TotalAvailableQty,
                    COUNT(DISTINCT s.SITECODE) AS ActiveSitesCount
                FROM stockmain m
                LEFT JOIN stock s ON m.STOCKCODE = s.STOCKCODE
                {whereClause}
                GROUP BY m.STOCKCODE, m.STOCKDESC, m.CATEGORY, m.SERIALIZED, m.SUSPENDED
                {havingClause}
                ORDER BY m.STOCKCODE ASC
                LIMIT @Limit OFFSET @Offset;";

        // These are added after the count query has run, so only the page query uses them.
        parameters.Add("Limit", pageSize);
        parameters.Add("Offset", offset);

        // An item with no stock rows gets an ActiveSitesCount of 0, because COUNT(DISTINCT) skips
        // the NULL site codes.
        var data = await connection.QueryAsync<GlobalStockSummaryItem>(sql, parameters);

        // Partial pages round up: 45 records at size 20 give 3 pages, and zero records give 0.
        return new PagedInventoryResult<GlobalStockSummaryItem>
        {
            Total = totalRecords,
            Page = page,
            PageSize = pageSize,
            TotalPages = (int)Math.Ceiling((double)totalRecords / pageSize),
            Data = data
        };
    }
}
