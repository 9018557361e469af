/*
 * Changes an item's pricing and can withdraw a site's explicit prices. UpdatePricingAsync either
 * hands off to RevertSitePriceToGlobalAsync or runs up to three writes in order: the percentage
 * columns on stockmain, the cost on stock for one site, and a new confirmed stockprices row. It
 * resolves the item's price before and after those writes through GetResolvedItemPriceAsync and
 * passes both states to the audit log. Reversion marks every stockprices row of the item at that
 * site as unconfirmed rather than deleting it, and logs the newest confirmed row as the prior
 * state.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class ProcurementService : IProcurementService
    {
        /// <summary>
        /// Updates stock pricing levels (std/ded/spe %, cost price, and explicit stock prices).
        /// Supports Site-Specific level / price setting and easy Global Default reversion!
        /// </summary>
        public async Task<ProcurementActionResult<bool>> UpdatePricingAsync(string stockCode, UpdateStockPricingRequest request, HttpContext? httpContext = null)
        {
            // A blank or whitespace stock code fails before any connection is made; later
            // statements use the trimmed code, while the messages keep it as given.
            if (string.IsNullOrWhiteSpace(stockCode)) return new ProcurementActionResult<bool> { Success = false, Message = "Stock code is required." };

            // One connection serves every read and write of this call and is disposed when the
            // method returns.
            using var connection = _dbConnectionFactory.CreateConnection();
            // This value is stored in USERCODE on inserted rows; it is "SYSTEM" when there is no
            // context or no signed-in name.
            var user = httpContext?.User?.Identity?.Name ?? "SYSTEM";

            // Step 0: Revert explicit site override (unconfirm site-specific pricing records) to use Global Pricing
            if (request.RevertToGlobal && request.SiteCode > 0)
            {
                // Reversion needs a positive site, so a request with RevertToGlobal and SiteCode 0
                // falls through to a normal update; the reversion opens its own connection.
                return await RevertSitePriceToGlobalAsync(stockCode, request.SiteCode, httpContext);
            }

            // Get existing pricing state before update
            var existingPrice = await GetResolvedItemPriceAsync(stockCode, request.SiteCode > 0 ? request.SiteCode : 1, request.Warehouse);

            // 1. Update stockmain base percentage settings if provided
            if (request.StockStdPerc.HasValue || request.StockDedPerc.HasValue || request.StockSpePerc.HasValue)
            {
                // COALESCE keeps a column when its parameter is null, so StdPerc 12.5 with the
                // other two null changes only STOCKSTDPERC; no site filter applies, so the
                // percentages change for the item at every site.
                const string sql = @"
                    UPDATE stockmain SET
                        STOCKSTDPERC = COALESCE(@StdPerc, STOCKSTDPERC),
                        STOCKDEDPERC = COALESCE(@DedPerc, STOCKDEDPERC),
                        STOCKSPEPERC = COALESCE(@SpePerc, STOCKSPEPERC)
                    WHERE STOCKCODE = @StockCode;";

                await connection.ExecuteAsync(sql, new
                {
                    StdPerc = request.StockStdPerc,
                    DedPerc = request.StockDedPerc,
                    SpePerc = request.StockSpePerc,
                    StockCode = stockCode.Trim()
                });
            }

            // 2. Update stock cost price if provided (Site Specific cost override)
            if (request.CostPrice.HasValue && request.SiteCode > 0)
            {
                // Cost is written here only for a positive site; if no stock row exists for that
                // item and site, nothing changes and no error is raised.
                const string sqlCost = @"
                    UPDATE stock SET
                        COSTPRICE = @CostPrice
                    WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode;";

                // The affected-row count returned by ExecuteAsync is ignored.
                await connection.ExecuteAsync(sqlCost, new
                {
                    CostPrice = request.CostPrice.Value,
                    StockCode = stockCode.Trim(),
                    SiteCode = request.SiteCode
                });
            }

            // 3. Insert explicit confirmed pricing level values into stockprices if provided
            if (request.StdPrice.HasValue || request.DedPrice.HasValue || request.SpePrice.HasValue || request.CostPrice.HasValue)
            {
                // Each call adds a new confirmed row rather than updating one, so earlier
                // confirmed rows for the same item, site and warehouse stay in the table. A selling
                // price that was not supplied keeps the newest confirmed one of the same site (0 when
                // there is none).
                var stored = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT STDPRICE, DEDPRICE, SPEPRICE FROM stockprices WHERE STOCKCODE = @StockCode AND COALESCE(SITECODE, 0) = @SiteCode AND CONFIRMED = 'Y' ORDER BY AUTONO DESC LIMIT 1;",
                    new { StockCode = stockCode.Trim(), SiteCode = request.SiteCode });
                // PRICEDATE holds only the day, so rows inserted the same day share it; the
                // newest-first reads in this file order by AUTONO instead.
                const string insertSql = @"
                    INSERT INTO stockprices (
                        STOCKCODE, PRICEDATE, COSTPRICE, STDPRICE, DEDPRICE, SPEPRICE,
                        CONFIRMED, SITECODE, WAREHOUSE, USERCODE
                    ) VALUES (
                        @StockCode, CURDATE(), @Cost, @StdPrice, @DedPrice, @SpePrice,
                        'Y', @SiteCode, @Warehouse, @User
                    );";

                // Example: StdPrice 150 supplied, others null, newest stored row 140/130/120 gives
                // 150, 130, 120; Cost is 0 whenever CostPrice is missing, since it has no
                // fallback.
                await connection.ExecuteAsync(insertSql, new
                {
                    StockCode = stockCode.Trim(),
                    Cost = request.CostPrice ?? 0m,
                    StdPrice = request.StdPrice ?? (decimal?)stored?.STDPRICE ?? 0m,
                    DedPrice = request.DedPrice ?? (decimal?)stored?.DEDPRICE ?? 0m,
                    SpePrice = request.SpePrice ?? (decimal?)stored?.SPEPRICE ?? 0m,
                    SiteCode = request.SiteCode,
                    Warehouse = request.Warehouse,
                    User = user
                });
            }

            var scopeDesc = request.SiteCode == 0 ? "Global (All Sites Default)" : $"Site #{request.SiteCode}";
            // The after-state is read with the same site and warehouse as the before-state, so
            // site 0 is again resolved as site 1 and the audit compares like with like.
            var afterPrice = await GetResolvedItemPriceAsync(stockCode, request.SiteCode > 0 ? request.SiteCode : 1, request.Warehouse);

            // The entity key reads like "ABC123:Site4" or "ABC123:GLOBAL"; a null StdPrice or
            // CostPrice formats as nothing after the R in the details text.
            await _auditService.LogAsync(
                "StockPricing",
                $"{stockCode.Trim()}:{(request.SiteCode > 0 ? $"Site{request.SiteCode}" : "GLOBAL")}",
                "UPDATE",
                httpContext,
                preChangeValues: existingPrice,
                postChangeValues: afterPrice,
                details: $"Updated stock pricing for item '{stockCode}' ({scopeDesc}). StdPrice: R{request.StdPrice:N2}, CostPrice: R{request.CostPrice:N2}."
            );

            // Success is reported whenever no exception occurs, even if the updates matched no
            // rows.
            return new ProcurementActionResult<bool>
            {
                Success = true,
                Message = $"Stock pricing for item '{stockCode}' ({scopeDesc}) updated successfully.",
                Data = true
            };
        }

        /// <summary>
        /// Also callable directly, so it checks its own inputs rather than relying on
        /// UpdatePricingAsync.
        /// </summary>
        public async Task<ProcurementActionResult<bool>> RevertSitePriceToGlobalAsync(string stockCode, int siteCode, HttpContext? httpContext = null)
        {
            // Zero or negative sites are rejected, so rows stored under site 0 cannot be
            // unconfirmed through this method.
            if (string.IsNullOrWhiteSpace(stockCode) || siteCode <= 0)
                return new ProcurementActionResult<bool> { Success = false, Message = "Valid stock code and site code are required." };

            using var connection = _dbConnectionFactory.CreateConnection();

            // Retrieve previous site-specific price before reversion
            var preChangePrice = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM stockprices WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND CONFIRMED = 'Y' ORDER BY AUTONO DESC LIMIT 1;",
                new { StockCode = stockCode.Trim(), SiteCode = siteCode });

            // Revert by unconfirming the site-specific records so the item falls back to global pricing
            const string sql = @"
                UPDATE stockprices 
                SET CONFIRMED = 'N' 
                WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode;";

            // Every row of the item at the site is affected, across all warehouses and whether or
            // not already confirmed; the rows stay in the table.
            await connection.ExecuteAsync(sql, new
            {
                StockCode = stockCode.Trim(),
                SiteCode = siteCode
            });

            // The prior state is the whole newest confirmed row, or null when the site had none.
            await _auditService.LogAsync(
                "StockPricing",
                $"{stockCode.Trim()}:Site{siteCode}",
                "UPDATE",
                httpContext,
                preChangeValues: preChangePrice,
                postChangeValues: new { StockCode = stockCode.Trim(), SiteCode = siteCode, RevertedToGlobal = true },
                details: $"Reverted site price override to global for stock '{stockCode}' on Site #{siteCode}."
            );

            // Success is returned even when no rows matched the site.
            return new ProcurementActionResult<bool>
            {
                Success = true,
                Message = $"Site price override removed for item '{stockCode}' on Site #{siteCode}. Item will now automatically use the Global Stock Pricing.",
                Data = true
            };
        }
    }
}
