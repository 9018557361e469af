/*
 * Saves inventory master records and per-site stock links with Dapper over connections from the
 * shared factory, and reads the system type list. SaveMasterItemAsync chooses between an UPDATE
 * and an INSERT on stockmain by whether a stock code argument was passed, and writes an audit
 * entry when it succeeds. BulkUpdateSiteLinksAsync works through a request's items inside one
 * transaction. For each item it checks the code against stockmain, then inserts, updates or
 * deletes the matching stock row for the site and warehouse, collects skipped items as warnings,
 * and audits once after the commit. GetSystemTypesAsync is a plain read that fills defaults for
 * null columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Talnomex.Dashboard.Backend.Database;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class InventoryService : IInventoryService
    {

        /// <summary>
        /// Creates or updates one stockmain row and returns whether it was saved. An update returns
        /// false when no row matched, while an insert returns true unless the database call throws.
        /// </summary>
        public async Task<bool> SaveMasterItemAsync(string stockCode, SaveStockMainRequest request, HttpContext? httpContext = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The mode depends only on the stockCode argument, not on request.StockCode: null or
            // "" means insert, and any other text means update of that code.
            bool isUpdate = !string.IsNullOrEmpty(stockCode);

            if (isUpdate)
            {
                var sql = @"
                    UPDATE stockmain SET
                        DESCRIPTION = @Description,
                        STOCKUNIT = @StockUnit,
                        STOCKGROUP = @StockGroup,
                        ORDQTY = @OrdQty,
                        REORDERLEVEL = @ReorderLevel,
                        AVERAGECOST = @AverageCost,
                        AVERAGESELLINGPRICE = @AverageSellingPrice,
                        RETAILPRICE = @RetailPrice,
                        CORPPRICEA = @CorpPriceA,
                        CORPPRICEB = @CorpPriceB,
                        CORPPRICEC = @CorpPriceC,
                        CORPPRICED = @CorpPriceD,
                        GPROFIT = @GProfit,
                        SYSTEMNO = @SystemNo,
                        SUBSYSTEM = @SubSystem,
                        BARCODE = @Barcode,
                        SPARECODE = @SpareCode,
                        SITECODE = @SiteCode,
                        LOCATION = @Location,
                        STOCKTAKING = @StockTaking,
                        TAXRATE = @TaxRate,
                        VAT = @VAT
                    WHERE STOCKCODE = @StockCode";

                // Dapper binds each anonymous property to the @ parameter of the same name.
                // request.StockCode is not bound here and STOCKCODE is not in the SET list, so an
                // update can never change the key.
                var rowsAffected = await connection.ExecuteAsync(sql, new
                {
                    StockCode = stockCode,
                    request.Description,
                    request.StockUnit,
                    request.StockGroup,
                    request.OrdQty,
                    request.ReorderLevel,
                    request.AverageCost,
                    request.AverageSellingPrice,
                    request.RetailPrice,
                    request.CorpPriceA,
                    request.CorpPriceB,
                    request.CorpPriceC,
                    request.CorpPriceD,
                    request.GProfit,
                    request.SystemNo,
                    request.SubSystem,
                    request.Barcode,
                    request.SpareCode,
                    request.SiteCode,
                    request.Location,
                    request.StockTaking,
                    request.TaxRate,
                    request.VAT
                });

                // Zero rows means no stockmain row had that code. Then no audit entry is written
                // and the caller gets false.
                if (rowsAffected > 0)
                {
                    await _auditService.LogAsync("stockmain", stockCode, "UPDATE_MASTER_ITEM", httpContext, null, request);
                    return true;
                }
                return false;
            }
            else
            {
                // PLACED, ADJUSTMENT and PROFIT are set by this code, not taken from the request.
                var sql = @"
                    INSERT INTO stockmain (
                        STOCKCODE, DESCRIPTION, STOCKUNIT, STOCKGROUP, ORDQTY, REORDERLEVEL,
                        AVERAGECOST, AVERAGESELLINGPRICE, RETAILPRICE, CORPPRICEA, CORPPRICEB,
                        CORPPRICEC, CORPPRICED, GPROFIT, SYSTEMNO, SUBSYSTEM, BARCODE, SPARECODE,
                        PLACED, SITECODE, LOCATION, ADJUSTMENT, STOCKTAKING, TAXRATE, VAT, PROFIT
                    ) VALUES (
                        @StockCode, @Description, @StockUnit, @StockGroup, @OrdQty, @ReorderLevel,
                        @AverageCost, @AverageSellingPrice, @RetailPrice, @CorpPriceA, @CorpPriceB,
                        @CorpPriceC, @CorpPriceD, @GProfit, @SystemNo, @SubSystem, @Barcode, @SpareCode,
                        @Placed, @SiteCode, @Location, @Adjustment, @StockTaking, @TaxRate, @VAT, @Profit
                    );";

                // The key is request.StockCode when it has non-whitespace text, otherwise the
                // stockCode argument. Placed is today's local date with the time part cut off, and
                // Adjustment and Profit start at zero.
                await connection.ExecuteAsync(sql, new
                {
                    StockCode = string.IsNullOrWhiteSpace(request.StockCode) ? stockCode : request.StockCode,
                    request.Description,
                    request.StockUnit,
                    request.StockGroup,
                    request.OrdQty,
                    request.ReorderLevel,
                    request.AverageCost,
                    request.AverageSellingPrice,
                    request.RetailPrice,
                    request.CorpPriceA,
                    request.CorpPriceB,
                    request.CorpPriceC,
                    request.CorpPriceD,
                    request.GProfit,
                    request.SystemNo,
                    request.SubSystem,
                    request.Barcode,
                    request.SpareCode,
                    Placed = DateTime.Now.Date,
                    request.SiteCode,
                    request.Location,
                    Adjustment = 0.00M,
                    request.StockTaking,
                    request.TaxRate,
                    request.VAT,
                    Profit = 0.00M
                });

                // The audit key repeats the same fallback expression, so the log entry names the
                // code that was actually inserted.
                await _auditService.LogAsync("stockmain", string.IsNullOrWhiteSpace(request.StockCode) ? stockCode : request.StockCode, "CREATE_MASTER_ITEM", httpContext, null, request);
                return true;
            }
        }

        /// <summary>
        /// Links or unlinks stock items at one site in a single transaction. Per-item problems
        /// become warnings, while a database error turns into a failed result rather than an
        /// exception.
        /// </summary>
        public async Task<BulkSiteLinkResult> BulkUpdateSiteLinksAsync(int siteCode, BulkSiteLinkRequest request, HttpContext? httpContext = null)
        {
            // A zero or negative site code is the one input error that throws, and it does so
            // before any connection is opened.
            if (siteCode <= 0)
            {
                throw new ArgumentException("Valid SiteCode is required.");
            }

            // A null request or an empty list returns success with zero counts, without touching
            // the database or writing an audit entry.
            if (request?.Items == null || request.Items.Count == 0)
            {
                return new BulkSiteLinkResult
                {
                    Success = true,
                    Message = "No items provided for linking update.",
                    LinkedCount = 0,
                    UnlinkedCount = 0
                };
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            // BeginTransaction needs an open connection, and the factory's connection may come
            // back closed.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // Every item's reads and writes share this transaction, so one failing statement rolls
            // back the whole batch's link changes.
            using var transaction = connection.BeginTransaction();
            var warnings = new List<string>();
            try
            {
                int linkedCount = 0;
                int unlinkedCount = 0;

                foreach (var item in request.Items)
                {
                    // Null or blank codes are skipped silently, with no warning. The trimmed code
                    // is used for all lookups below.
                    string stockCode = item.StockCode?.Trim() ?? "";
                    if (string.IsNullOrEmpty(stockCode)) continue;

                    // A zero or negative warehouse falls back to 1. For example, Warehouse -3 is
                    // treated as warehouse 1.
                    int warehouse = item.Warehouse > 0 ? item.Warehouse : 1;

                    // Verify that master item exists
                    var masterExists = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM stockmain WHERE STOCKCODE = @StockCode", new { StockCode = stockCode }, transaction) != 0;
                    // An item missing from the master catalog adds a warning and counts as neither
                    // linked nor unlinked.
                    if (!masterExists)
                    {
                        warnings.Add($"Stock item '{stockCode}' does not exist in master catalog. Skipped.");
                        continue;
                    }

                    // The stock link is identified by code, site and warehouse together. The row
                    // is read as dynamic so its columns can be read by name in the unlink branch.
                    var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT * FROM stock WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse",
                        new { StockCode = stockCode, SiteCode = siteCode, Warehouse = warehouse },
                        transaction);

                    // Linked items are upserted: the row is inserted when absent and updated when
                    // present.
                    if (item.IsLinked)
                    {
                        // A new link starts with all quantities at zero, and only location and
                        // min/max levels come from the item.
                        if (existing == null)
                        {
                            // Insert new link
                            var insertSql = @"
                                INSERT INTO stock (
                                    STOCKCODE, SITECODE, WAREHOUSE, LOCATION,
                                    STOCKQTY, MINLEVEL, MAXLEVEL, BACKORDER,
                                    JOBCARDQTY, REQUESTQTY, STOCKOQTY, WARANTY
                                ) VALUES (
                                    @StockCode, @SiteCode, @Warehouse, @Location,
                                    0.00, @MinLevel, @MaxLevel, 0.00,
                                    0.00, 0.00, 0.00, 0
                                );";

                            await connection.ExecuteAsync(insertSql, new
                            {
                                StockCode = stockCode,
                                SiteCode = siteCode,
                                Warehouse = warehouse,
                                item.Location,
                                item.MinLevel,
                                item.MaxLevel
                            }, transaction);
                        }
                        else
                        {
                            // Update existing thresholds/location
                            var updateSql = @"
                                UPDATE stock SET
                                    LOCATION = COALESCE(@Location, LOCATION),
                                    MINLEVEL = @MinLevel,
                                    MAXLEVEL = @MaxLevel
                                WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse;";

                            // COALESCE keeps the stored location when item.Location is null, while
                            // MINLEVEL and MAXLEVEL always take the item's values.
                            await connection.ExecuteAsync(updateSql, new
                            {
                                StockCode = stockCode,
                                SiteCode = siteCode,
                                Warehouse = warehouse,
                                item.Location,
                                item.MinLevel,
                                item.MaxLevel
                            }, transaction);
                        }

                        // Counts inserted and updated links alike.
                        linkedCount++;
                    }
                    else
                    {
                        // Check if item has stock or job card usage
                        if (existing != null)
                        {
                            // The dynamic column values are converted to decimal so the guard
                            // below can compare them with zero.
                            decimal stockQty = Convert.ToDecimal(existing.STOCKQTY);
                            decimal jobCardQty = Convert.ToDecimal(existing.JOBCARDQTY);

                            // An item with stock or job card quantity keeps its link. For example,
                            // STOCKQTY 5 and JOBCARDQTY 0 gives a warning and no delete. Only
                            // positive quantities block the unlink.
                            if (stockQty > 0 || jobCardQty > 0)
                            {
                                warnings.Add($"Cannot unlink item '{stockCode}': Site #{siteCode} has active physical stock ({stockQty}) or pending job cards ({jobCardQty}).");
                                continue;
                            }

                            // The delete only runs when a matching row exists. Unlinking an item
                            // that has no row does nothing and is not counted.
                            var deleteSql = "DELETE FROM stock WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse;";
                            await connection.ExecuteAsync(deleteSql, new { StockCode = stockCode, SiteCode = siteCode, Warehouse = warehouse }, transaction);
                            unlinkedCount++;
                        }
                    }
                }

                // The commit comes before the audit call, so the audit records changes that are
                // already persisted.
                transaction.Commit();

                // One audit entry covers the whole batch. For site 12 its key is "SITE_12_BULK",
                // and its detail text carries both counts and the warning count.
                await _auditService.LogAsync("stock", $"SITE_{siteCode}_BULK", "BULK_SITE_LINK", httpContext, null, request,
                    $"Updated site links for Site {siteCode}: {linkedCount} linked, {unlinkedCount} unlinked, {warnings.Count} warnings");

                // Success is true even when every item ended in a warning, so callers need to
                // check Warnings as well.
                return new BulkSiteLinkResult
                {
                    Success = true,
                    Message = $"Successfully updated site links for Site #{siteCode}: {linkedCount} linked, {unlinkedCount} unlinked.",
                    LinkedCount = linkedCount,
                    UnlinkedCount = unlinkedCount,
                    Warnings = warnings
                };
            }
            catch (Exception ex)
            {
                // Any exception undoes every write in the batch. The result carries the exception
                // message and the warnings gathered before the failure, and its counts are left at
                // their defaults.
                transaction.Rollback();
                return new BulkSiteLinkResult { Success = false, Message = $"Failed to update site links for Site #{siteCode}: {ex.Message}", Warnings = warnings };
            }
        }

        /// <summary>
        /// Lists system types ordered by number, with the SQL aliases matching the DTO property
        /// names Dapper maps onto. A null description becomes "System #" plus the number, so system
        /// 4 reads "System #4", and null ProfitLoss or UseOnJobCards flags become 'N'.
        /// </summary>
        public async Task<IEnumerable<SystemTypeDto>> GetSystemTypesAsync()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = @"
                SELECT 
                    SYSTEMNO AS SystemNo,
                    COALESCE(DESCRIPTION, CONCAT('System #', SYSTEMNO)) AS Description,
                    SYSTEMSECTION AS SystemSection,
                    COALESCE(PROFITLOSS, 'N') AS ProfitLoss,
                    COALESCE(USEONJOBCARDS, 'N') AS UseOnJobCards
                FROM systemtypes
                ORDER BY SYSTEMNO ASC;";
            return await connection.QueryAsync<SystemTypeDto>(sql);
        }
    }
}
