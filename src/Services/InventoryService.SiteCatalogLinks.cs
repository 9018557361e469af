/*
 * Returns one page of the stock master catalogue for a site, flagging whether each item has a
 * warehouse 1 stock record at that site. Inputs are normalised first, and the site name is looked
 * up from the available sites. One set of filter conditions and parameters is then shared by a
 * count query and a paged item query, so the totals and the page always use the same filters. The
 * count query gives the total, linked and unlinked counts. The item query lists linked items
 * first, then sorts by stock code, and its rows are mapped to DTOs and wrapped with paging totals.
 */
using System.Collections.Concurrent;
using System.Data;
using Dapper;
using MySqlConnector;
using Microsoft.Extensions.Caching.Memory;
using Polly;
using Talnomex.Dashboard.Backend.Models;
using System;
using static MySqlConnector.MySqlBulkLoader;
using System.Runtime;
using System.Buffers;
using System.Data.Common;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Extensions;
using Talnomex.Dashboard.Backend.Security;
using System.Collections.Immutable;
using Talnomex.Dashboard.Backend.Cache;
using Talnomex.Dashboard.Backend.Provider;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;
using FluentValidation;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class InventoryService : IInventoryService
    {

public async Task<SiteCatalogLinksResult> GetSiteCatalogLinksAsync(
                int siteCode, string? search, int? category, bool? linkedOnly, int page, int pageSize)
            {
                // A site code of zero or below falls back to site 1.
                if (siteCode <= 0) siteCode = 1;
                if (page < 1) page = 1;
                // An out-of-range page size is reset to 50, not clamped, so a request for 500 gets
                // 50 rows, not 200.
                if (pageSize < 1 || pageSize > 200) pageSize = 50;

                // Page 3 with a page size of 50 gives offset 100, skipping the first two pages.
                int offset = (page - 1) * pageSize;
                using var connection = _dbConnectionFactory.CreateConnection();

                // 1. Look up site name dynamically using GetAvailableSitesAsync
                var sites = await GetAvailableSitesAsync();
                var site = sites.FirstOrDefault(s => s.SiteCode == siteCode);
                // An unknown site code still produces a result, named from the code, such as "Site
                // #7".
                string siteName = site?.SiteName ?? $"Site #{siteCode}";

                // 2. Build SQL filter text
                var conditions = new List<string>();
                // These parameters serve both queries, so every filter added below applies to the
                // counts and the page alike.
                var parameters = new DynamicParameters();
                parameters.Add("SiteCode", siteCode);

                if (!string.IsNullOrWhiteSpace(search))
                {
                    conditions.Add("(sm.STOCKCODE LIKE @Search OR sm.STOCKDESC LIKE @Search OR sm.GLCODE LIKE @Search)");
                    // The trimmed term is wrapped in wildcards, so it matches anywhere in the
                    // stock code, description or GL code.
                    parameters.Add("Search", $"%{search.Trim()}%");
                }

                // A category of zero or below means no category filter.
                if (category.HasValue && category.Value > 0)
                {
                    conditions.Add("sm.CATEGORY = @Category");
                    parameters.Add("Category", category.Value);
                }

                // The site and warehouse tests sit in the join's ON clause, so every master item
                // survives the join and unlinked ones just have null stock columns. That lets
                // these conditions split linked from unlinked items, while a null flag keeps both.
                if (linkedOnly.HasValue)
                {
                    if (linkedOnly.Value == true)
                        conditions.Add("s.STOCKCODE IS NOT NULL");
                    else
                        conditions.Add("s.STOCKCODE IS NULL");
                }

                string whereSql = conditions.Count > 0
                    ? "WHERE " + string.Join(" AND ", conditions)
                    : "";

                // 3. Get counts
                string countSql = $@"
                SELECT 
                    COUNT(*) AS TotalCount,
                    COUNT(s.STOCKCODE) AS LinkedCount,
                    SUM(CASE WHEN s.STOCKCODE IS NULL THEN 1 ELSE 0 END) AS UnlinkedCount
                FROM stockmain sm
                LEFT JOIN stock s ON sm.STOCKCODE = s.STOCKCODE AND s.SITECODE = @SiteCode AND s.WAREHOUSE = 1
                {whereSql};";

                // COUNT(s.STOCKCODE) skips nulls, so it counts only linked items, and the CASE sum
                // counts the unlinked ones.
                var countRow = await connection.QueryFirstOrDefaultAsync<dynamic>(countSql, parameters);

                int total = countRow != null ? Convert.ToInt32(countRow.TotalCount) : 0;
                int linkedCount = countRow != null ? Convert.ToInt32(countRow.LinkedCount) : 0;
                int unlinkedCount = countRow != null ? Convert.ToInt32(countRow.UnlinkedCount) : 0;

                // 4. Get paginated items
                string sql = $@"
                SELECT 
                    sm.STOCKCODE,
                    sm.STOCKDESC,
                    sm.CATEGORY,
                    sm.GLCODE,
                    sm.SERIALIZED,
                    (CASE WHEN s.STOCKCODE IS NOT NULL THEN 1 ELSE 0 END) AS IS_LINKED,
                    COALESCE(s.WAREHOUSE, 1) AS WAREHOUSE,
                    s.LOCATION,
                    COALESCE(s.STOCKQTY, 0.00) AS STOCKQTY,
                    COALESCE(s.JOBCARDQTY, 0.00) AS JOBCARDQTY,
                    COALESCE(s.STOCKQTY - (s.JOBCARDQTY + s.REQUESTQTY), 0.00) AS AVAILABLE_QTY,
                    COALESCE(s.MINLEVEL, 0.00) AS MINLEVEL,
                    COALESCE(s.MAXLEVEL, 0.00) AS MAXLEVEL
                FROM stockmain sm
                LEFT JOIN stock s ON sm.STOCKCODE = s.STOCKCODE AND s.SITECODE = @SiteCode AND s.WAREHOUSE = 1
                {whereSql}
                ORDER BY (CASE WHEN s.STOCKCODE IS NOT NULL THEN 0 ELSE 1 END), sm.STOCKCODE ASC
                LIMIT @PageSize OFFSET @Offset;";

                parameters.Add("Offset", offset);
                parameters.Add("PageSize", pageSize);

                // For unlinked items, the COALESCE calls in the query turn the missing stock
                // values into warehouse 1 and zero quantities, while location stays null.
                var rows = await connection.QueryAsync<dynamic>(sql, parameters);
                var items = rows.Select(r => new SiteCatalogItemDto
                {
                    StockCode = r.STOCKCODE?.ToString() ?? "",
                    StockDesc = r.STOCKDESC?.ToString() ?? "",
                    Category = r.CATEGORY != null ? Convert.ToInt32(r.CATEGORY) : null,
                    GlCode = r.GLCODE?.ToString(),
                    Serialized = r.SERIALIZED?.ToString() == "Y",
                    IsLinked = Convert.ToInt32(r.IS_LINKED) == 1,
                    Warehouse = Convert.ToInt32(r.WAREHOUSE),
                    Location = r.LOCATION != null ? Convert.ToInt32(r.LOCATION) : null,
                    StockQty = Convert.ToDecimal(r.STOCKQTY),
                    AvailableQty = Convert.ToDecimal(r.AVAILABLE_QTY),
                    JobCardQty = Convert.ToDecimal(r.JOBCARDQTY),
                    MinLevel = Convert.ToDecimal(r.MINLEVEL),
                    MaxLevel = Convert.ToDecimal(r.MAXLEVEL)
                }).ToList();

                // TotalPages rounds up, so 101 items at 50 per page give 3 pages, and 0 items give
                // 0 pages.
                return new SiteCatalogLinksResult
                {
                    SiteCode = siteCode,
                    SiteName = siteName,
                    TotalItems = total,
                    LinkedCount = linkedCount,
                    UnlinkedCount = unlinkedCount,
                    Page = page,
                    PageSize = pageSize,
                    TotalPages = (int)Math.Ceiling((double)total / pageSize),
                    Items = items
                };
            }

    }
}
