/*
 * Works out a diesel sell price from a depot's price list and the price settings stored for a
 * subCode. The depot query picks one confirmed price row valid on the order date. The subCode's
 * general settings are read next, and a per-depot row for the same subCode replaces them. The
 * resulting price type then selects one of four list prices, with fallbacks. All queries use the
 * caller's connection and transaction; a failed price lookup yields zero, while a failed settings
 * lookup keeps the defaults.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselInvoicingService : IDieselInvoicingService
    {
        /// <summary>
        /// Zero means no price was resolved: callers get it for a non-positive depot code, when no
        /// price row matches, or on any error in the price lookup.
        /// </summary>
        private async Task<decimal> ResolveDieselSellPriceAsync(IDbConnection conn, IDbTransaction tran, int depotCode, string subCode, DateTime orderDate, int fuelType = 0)
        {
            if (depotCode <= 0) return 0m;

            try
            {
                // Rows for the exact fuel type sort first, then rows whose fuel type is zero or
                // null. Among these, the latest FROMDATE wins, and AUTONO breaks ties. A fuelType
                // of zero or less accepts a row of any fuel type.
                var priceRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT COALESCE(COSTPRICE, 0) AS CostPrice,
                           COALESCE(STDPRICE, 0) AS StdPrice,
                           COALESCE(DEDSUBPRICE, 0) AS DedSubPrice,
                           COALESCE(SPECIALPRICE, 0) AS SpecialPrice
                    FROM depot_price_list
                    WHERE DEPOTCODE = @DepotCode
                      AND (@FuelType <= 0 OR fueltype = @FuelType OR fueltype = 0 OR fueltype IS NULL)
                      AND (FROMDATE IS NULL OR DATE(FROMDATE) <= @TranDate)
                      AND (TODATE IS NULL OR DATE(TODATE) >= @TranDate OR DATE(TODATE) = '9999-12-31')
                      AND (PRICECONFIRMED = 'Y' OR PRICECONFIRMED IS NULL)
                    ORDER BY CASE WHEN fueltype = @FuelType THEN 0 ELSE 1 END ASC, FROMDATE DESC, AUTONO DESC
                    LIMIT 1;",
                    new { DepotCode = depotCode, TranDate = orderDate.Date, FuelType = fuelType },
                    transaction: tran);

                if (priceRow == null) return 0m;

                decimal costPrice = Convert.ToDecimal(priceRow.CostPrice ?? 0m);
                decimal stdPrice = Convert.ToDecimal(priceRow.StdPrice ?? 0m);
                decimal dedSubPrice = Convert.ToDecimal(priceRow.DedSubPrice ?? 0m);
                decimal specialPrice = Convert.ToDecimal(priceRow.SpecialPrice ?? 0m);

                // Type 1 is the default when subCode is blank or no settings row is found.
                int priceType = 1;
                decimal customPrice = 0m;

                if (!string.IsNullOrWhiteSpace(subCode))
                {
                    try
                    {
                        var subInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT COALESCE(DIESELPRICETYPE, 1) AS PriceType,
                                   COALESCE(DIESELCUSTOMPRICE, 0) AS CustomPrice
                            FROM subgeneralinfo
                            WHERE TRIM(CRNUMBER) = @SubCode
                            LIMIT 1;",
                            new { SubCode = subCode.Trim() },
                            transaction: tran);

                        if (subInfo != null)
                        {
                            priceType = Convert.ToInt32(subInfo.PriceType ?? 1);
                            customPrice = Convert.ToDecimal(subInfo.CustomPrice ?? 0m);
                        }
                    }
                    catch { }

                    // Runs after the general settings so that a depot-specific row overrides them.
                    // If this query fails, the general values stay.
                    try
                    {
                        var overrideInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT COALESCE(pricetype, 1) AS PriceType,
                                   COALESCE(customprice, 0) AS CustomPrice
                            FROM subsdepotprice
                            WHERE TRIM(crnumber) = @SubCode AND depotcode = @DepotCode
                            LIMIT 1;",
                            new { SubCode = subCode.Trim(), DepotCode = depotCode },
                            transaction: tran);

                        if (overrideInfo != null)
                        {
                            priceType = Convert.ToInt32(overrideInfo.PriceType ?? priceType);
                            customPrice = Convert.ToDecimal(overrideInfo.CustomPrice ?? customPrice);
                        }
                    }
                    catch { }
                }

                // Each type falls back when its chosen price is not positive. For example, type 4
                // with cost 50 and custom 2 gives 52, and with cost 0 gives just 2. Type 2 with
                // deduction price 0 and standard 48 gives 48. Unknown types behave like type 1.
                return priceType switch
                {
                    0 => costPrice > 0 ? costPrice : stdPrice,
                    1 => stdPrice > 0 ? stdPrice : costPrice,
                    2 => dedSubPrice > 0 ? dedSubPrice : stdPrice,
                    3 => specialPrice > 0 ? specialPrice : stdPrice,
                    4 => costPrice > 0 ? costPrice + customPrice : customPrice,
                    5 => customPrice > 0 ? customPrice : stdPrice,
                    _ => stdPrice > 0 ? stdPrice : costPrice
                };
            }
            catch
            {
                return 0m;
            }
        }
    }
}
