/*
 * Resolves a depot's cost and standard price for an order date by trying four queries in a fixed
 * order of preference and returning at the first one that yields a row, recording in Source which
 * query answered. The three price-list queries widen step by step: confirmed rows covering the
 * date, then any row covering the date, then the latest row for the depot whatever its dates. The
 * last query falls back to the price on the depot's most recent uncancelled bulk order. Every
 * query runs on the connection and transaction the caller supplies.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
namespace Talnomex.Dashboard.Backend.Services
{
    public partial class BulkFuelService : IBulkFuelService
    {
        /// <summary>
        /// Returns a non-null DTO on every path; when nothing matches, CostPrice, StdPrice,
        /// PriceConfirmed and Source keep whatever defaults the DTO type gives them.
        /// </summary>
        private async Task<DepotCostPriceLookupDto> GetDepotCostPriceInternalAsync(IDbConnection conn, IDbTransaction tran, int depotCode, DateTime orderDate)
        {
            // DepotCode and OrderDate are filled before any query, so they are present even when
            // the lookup finds nothing or throws.
            var result = new DepotCostPriceLookupDto
            {
                DepotCode = depotCode,
                OrderDate = orderDate.ToString("yyyy-MM-dd")
            };

            try
            {
                // Step 1: Try depot_price_list with EXACT date match (for confirmed prices)
                var sql1 = @"
                    SELECT COSTPRICE, STDPRICE, PRICECONFIRMED, FROMDATE, TODATE
                    FROM depot_price_list
                    WHERE DEPOTCODE = @DepotCode
                      AND FROMDATE <= @OrderDate
                      AND (TODATE >= @OrderDate OR TODATE = '9999-12-31' OR TODATE IS NULL)
                      AND PRICECONFIRMED = 'Y'
                    ORDER BY FROMDATE DESC, AUTONO DESC
                    LIMIT 1;";

                // Passing orderDate.Date drops the time of day: an order at 14:30 compares as
                // midnight, so a row whose TODATE is that same day still matches.
                var row1 = await conn.QueryFirstOrDefaultAsync(sql1, new
                {
                    DepotCode = depotCode,
                    OrderDate = orderDate.Date
                }, tran);

                if (row1 != null)
                {
                    // A null COSTPRICE becomes 0, and a null STDPRICE falls back to the cost just
                    // set, so with COSTPRICE 12.5 and STDPRICE null both read 12.5; CostPrice must
                    // therefore be assigned first.
                    result.CostPrice = Convert.ToDecimal(row1.COSTPRICE ?? 0);
                    result.StdPrice = Convert.ToDecimal(row1.STDPRICE ?? result.CostPrice);
                    // Set to true without reading the column because the query only returns rows
                    // with PRICECONFIRMED = 'Y'.
                    result.PriceConfirmed = true;
                    // Null date columns stay null in the DTO rather than being formatted.
                    result.FromDate = row1.FROMDATE != null ? Convert.ToDateTime(row1.FROMDATE).ToString("yyyy-MM-dd") : null;
                    result.ToDate = row1.TODATE != null ? Convert.ToDateTime(row1.TODATE).ToString("yyyy-MM-dd") : null;
                    result.Source = "CONFIRMED_DATE_MATCH";
                    return result;
                }

                // Step 2: Try depot_price_list with date match (any confirmation status)
                var sql2 = @"
                    SELECT COSTPRICE, STDPRICE, PRICECONFIRMED, FROMDATE, TODATE
                    FROM depot_price_list
                    WHERE DEPOTCODE = @DepotCode
                      AND FROMDATE <= @OrderDate
                      AND (TODATE >= @OrderDate OR TODATE = '9999-12-31' OR TODATE IS NULL)
                    ORDER BY FROMDATE DESC, AUTONO DESC
                    LIMIT 1;";

                var row2 = await conn.QueryFirstOrDefaultAsync(sql2, new
                {
                    DepotCode = depotCode,
                    OrderDate = orderDate.Date
                }, tran);

                if (row2 != null)
                {
                    result.CostPrice = Convert.ToDecimal(row2.COSTPRICE ?? 0);
                    result.StdPrice = Convert.ToDecimal(row2.STDPRICE ?? result.CostPrice);
                    // The comparison ignores case, so 'y' also counts as confirmed; a null or any
                    // other value gives false.
                    result.PriceConfirmed = string.Equals(Convert.ToString(row2.PRICECONFIRMED ?? ""), "Y", StringComparison.OrdinalIgnoreCase);
                    result.FromDate = row2.FROMDATE != null ? Convert.ToDateTime(row2.FROMDATE).ToString("yyyy-MM-dd") : null;
                    result.ToDate = row2.TODATE != null ? Convert.ToDateTime(row2.TODATE).ToString("yyyy-MM-dd") : null;
                    result.Source = "DATE_MATCH";
                    return result;
                }

                // Step 3: Get LATEST depot_price_list price regardless of date (no date filter)
                // Sorted by latest FROMDATE and AUTONO descending
                // Prefer rows with PRICECONFIRMED = 'Y', but accept any if no confirmed row exists
                var sql3 = @"
                    SELECT COSTPRICE, STDPRICE, PRICECONFIRMED, FROMDATE, TODATE
                    FROM depot_price_list
                    WHERE DEPOTCODE = @DepotCode
                    ORDER BY CASE WHEN PRICECONFIRMED = 'Y' THEN 0 ELSE 1 END, FROMDATE DESC, AUTONO DESC
                    LIMIT 1;";

                // No date is bound here, so the row returned may lie wholly before or after the
                // order date; FromDate and ToDate tell the caller which range was used.
                var row3 = await conn.QueryFirstOrDefaultAsync(sql3, new
                {
                    DepotCode = depotCode
                }, tran);

                if (row3 != null)
                {
                    result.CostPrice = Convert.ToDecimal(row3.COSTPRICE ?? 0);
                    result.StdPrice = Convert.ToDecimal(row3.STDPRICE ?? result.CostPrice);
                    result.PriceConfirmed = string.Equals(Convert.ToString(row3.PRICECONFIRMED ?? ""), "Y", StringComparison.OrdinalIgnoreCase);
                    result.FromDate = row3.FROMDATE != null ? Convert.ToDateTime(row3.FROMDATE).ToString("yyyy-MM-dd") : null;
                    result.ToDate = row3.TODATE != null ? Convert.ToDateTime(row3.TODATE).ToString("yyyy-MM-dd") : null;
                    result.Source = "LATEST_DEPOT_PRICE";
                    return result;
                }

                // Step 4: Fallback to dieselbulkorders latest order for this depot
                var sql4 = @"
                    SELECT ORDERPRICE
                    FROM dieselbulkorders
                    WHERE DIESELDEPOT = @DepotCode
                      AND COALESCE(CANCELED, 'N') != 'Y'
                      AND ORDERPRICE > 0
                    ORDER BY BULKORDERNO DESC
                    LIMIT 1;";

                // ExecuteScalarAsync yields null when no order qualifies.
                var result4 = await conn.ExecuteScalarAsync<decimal?>(sql4, new { DepotCode = depotCode }, tran);
                if (result4.HasValue && result4.Value > 0)
                {
                    // Both prices take the order price, while PriceConfirmed, FromDate and ToDate
                    // are left unset for this source.
                    result.CostPrice = result4.Value;
                    result.StdPrice = result4.Value;
                    result.Source = "LAST_BULK_ORDER";
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the caller still receives the DTO as
                // it stood when the error occurred.
                _logger.LogWarning(ex, "Error looking up depot cost price for depot {DepotCode}: {Message}", depotCode, ex.Message);
            }

            return result;
        }
    }
}
