/*
 * Reconciles one item's per-site, per-warehouse rows in the stock table against a list of
 * requested links, all inside one transaction. The item must first exist in stockmain. Each link
 * then inserts a missing row, updates levels on an existing row, or deletes an unlinked row whose
 * stock and job-card quantities are both zero. Any failure rolls back every change made in the
 * call.
 */
using System.Security.Claims;
using Dapper;
using Talnomex.Dashboard.Backend.DTOs;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Inventory management service implementation.
/// </summary>
public partial class InventoryService : IInventoryService
{

    /// <summary>
    /// Updates multi-site location registry links for a specific stock item.
    /// Supports multiple warehouses under the same SiteCode.
    /// </summary>
    public async Task<bool> UpdateStockSiteLinksAsync(string stockCode, List<StockSiteLinkDto> links, HttpContext? httpContext = null)
    {
        // Null, empty or whitespace-only codes are rejected before any connection is opened; later
        // queries use the trimmed code, so " A1 " matches A1.
        if (string.IsNullOrWhiteSpace(stockCode)) throw new ArgumentException("Stock code is required.");

        using var connection = _dbConnectionFactory.CreateConnection();
        // The factory may return an already open connection, and BeginTransaction needs an open
        // one.
        if (connection.State != System.Data.ConnectionState.Open) 
        {
            connection.Open();
        }

        using var transaction = connection.BeginTransaction();
        try
        {
            var mainSql = "SELECT * FROM stockmain WHERE STOCKCODE = @StockCode";
            var mainStock = await connection.QueryFirstOrDefaultAsync<dynamic>(mainSql, new { StockCode = stockCode.Trim() }, transaction);
            if (mainStock == null) throw new KeyNotFoundException($"Stock item '{stockCode}' not found.");

            // Rows are keyed by stock code, site code and warehouse, so two warehouses under one
            // site are separate rows. A key repeated in the list is inserted once, then updated by
            // the later entry, because the check runs inside the same transaction. An empty list
            // changes nothing but still commits and is audited.
            foreach (var link in links)
            {
                var checkSql = "SELECT * FROM stock WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse";
                var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(checkSql, new { StockCode = stockCode.Trim(), link.SiteCode, link.Warehouse }, transaction);

                if (link.IsLinked)
                {
                    if (existing == null)
                    {
                        // Only the location, StockQty and the two levels come from the link; the
                        // other quantities start at zero.
                        var insertSql = @"
                                INSERT INTO stock (
                                    STOCKCODE, SITECODE, WAREHOUSE, LOCATION,
                                    STOCKQTY, MINLEVEL, MAXLEVEL, BACKORDER,
                                    JOBCARDQTY, REQUESTQTY, STOCKOQTY, WARANTY
                                ) VALUES (
                                    @StockCode, @SiteCode, @Warehouse, @Location,
                                    @StockQty, @MinLevel, @MaxLevel, 0,
                                    0, 0, 0, 0
                                );";
                        await connection.ExecuteAsync(insertSql, new { StockCode = stockCode.Trim(), link.SiteCode, link.Warehouse, link.Location, link.StockQty, link.MinLevel, link.MaxLevel }, transaction);
                    }
                    else
                    {
                        // COALESCE keeps the stored location when Location is null. StockQty is
                        // not set here, so an existing link's quantity cannot be changed through
                        // this method.
                        var updateSql = @"
                                UPDATE stock SET
                                    LOCATION = COALESCE(@Location, LOCATION),
                                    MINLEVEL = @MinLevel,
                                    MAXLEVEL = @MaxLevel
                                WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse;";
                        await connection.ExecuteAsync(updateSql, new { StockCode = stockCode.Trim(), link.SiteCode, link.Warehouse, link.Location, link.MinLevel, link.MaxLevel }, transaction);
                    }
                }
                else
                {
                    // Unlinking a key that has no row does nothing.
                    if (existing != null)
                    {
                        decimal stockQty = Convert.ToDecimal(existing.STOCKQTY);
                        decimal jobcardQty = Convert.ToDecimal(existing.JOBCARDQTY);
                        // For example, STOCKQTY 0 with JOBCARDQTY 3 throws, which also undoes the
                        // links already processed in this call.
                        if (stockQty > 0 || jobcardQty > 0)
                        {
                            throw new InvalidOperationException($"Cannot unlink Site {link.SiteCode} from item '{stockCode}': Active stock quantity ({stockQty}) or pending job cards ({jobcardQty}) exist.");
                        }

                        var deleteSql = "DELETE FROM stock WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse;";
                        await connection.ExecuteAsync(deleteSql, new { StockCode = stockCode.Trim(), link.SiteCode, link.Warehouse }, transaction);
                    }
                }
            }

            transaction.Commit();

            // The audit entry runs after commit and records the whole requested list as the new
            // value; the count includes unlink entries.
            await _auditService.LogAsync("stock", stockCode.Trim(), "UPDATE_SITE_LINKS", httpContext, null, links,
                $"Updated site links for '{stockCode.Trim()}' across {links.Count} sites", null, null);
            return true;
        }
        catch
        {
            // Rollback is followed by a bare throw, so the caller receives the original exception.
            transaction.Rollback();
            throw;
        }
    }
}
