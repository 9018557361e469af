/*
 * Builds the diesel depot price list for the partner behind an authenticated "diesel" token. The
 * token's supplier code or partner company is resolved to a sub row, which sets a default price
 * type and custom price. Per-depot overrides for that sub replace those defaults depot by depot.
 * Depots come from st_depots first and diesel_depots second, and each is keyed by depot code in
 * one dictionary. Dated rows from depot_price_list then add more fuel products. Every price is
 * turned into a single sub price, and the depots are returned sorted by name together with the
 * full fuel product list.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        // GET 1: Download List of Fuel Depots & Specific Sub Arrangements with Market Fallback
        [HttpGet("depots")]
        public async Task<IActionResult> GetDepots([FromQuery] string subCode = null)
        {
            (bool Authenticated, string Error, dynamic? TokenRecord) authResult = await AuthenticateTokenAsync("diesel");
            // A failed token check ends the request with 401 before any database work is done.
            if (!authResult.Authenticated)
                return Unauthorized(new { success = false, error = authResult.Error });

            // The one connection serves every query below and is disposed when the method returns.
            using var conn = _dbConnectionFactory.CreateConnection();

            // 1. Resolve effective Sub Code from the token (supplier code, then partner company)
            dynamic tokenInfo = authResult.Item3;
            // Whitespace-only token fields count as absent, and kept values are trimmed so they
            // match the TRIM() comparisons in SQL.
            string tokenSupplierCode = (tokenInfo != null && !string.IsNullOrWhiteSpace(Convert.ToString(tokenInfo.supplier_code)))
                ? Convert.ToString(tokenInfo.supplier_code).Trim()
                : "";
            string tokenPartnerCompany = (tokenInfo != null && !string.IsNullOrWhiteSpace(Convert.ToString(tokenInfo.partner_company)))
                ? Convert.ToString(tokenInfo.partner_company).Trim()
                : "";

            // The supplier code takes priority, and the partner company is used only when no
            // supplier code is present.
            string effectiveSubCode = !string.IsNullOrWhiteSpace(tokenSupplierCode)
                ? tokenSupplierCode
                : tokenPartnerCompany;

            string remoteSubName = "";
            // These defaults stay in force when the sub row is missing or has null price columns.
            // The default type is Market with no custom price.
            int subPriceType = 1; // Default Market
            decimal subCustomPrice = 0;
            bool isSubLinked = false;

            // A blank code or the literal "999999" skips the sub lookup and is handled like an
            // unknown sub, so every price below comes out as 0.
            if (!string.IsNullOrWhiteSpace(effectiveSubCode) && effectiveSubCode != "999999")
            {
                try
                {
                    // The token value may match either the trimmed sub number or the trimmed sub
                    // name. LIMIT 1 keeps a single row when both match different rows.
                    var subRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT CRNUMBER, CRNAME, DIESELPRICETYPE, dieselcustomprice 
                        FROM subgeneralinfo 
                        WHERE TRIM(CRNUMBER) = @SubCode OR TRIM(CRNAME) = @SubCode
                        LIMIT 1",
                        new { SubCode = effectiveSubCode });

                    if (subRow != null)
                    {
                        // Only a found row sets the linked flag, and every sub price below stays 0
                        // without it.
                        isSubLinked = true;
                        // The code is replaced by the row's CRNUMBER, so a match made by name
                        // still queries subsdepotprice by number.
                        effectiveSubCode = (string)(subRow.CRNUMBER ?? effectiveSubCode).ToString().Trim();
                        remoteSubName = (string)(subRow.CRNAME ?? "").ToString().Trim();
                        
                        // Null columns keep the Market default of type 1 and a custom price of 0.
                        if (subRow.DIESELPRICETYPE != null)
                        {
                            subPriceType = Convert.ToInt32(subRow.DIESELPRICETYPE);
                        }
                        if (subRow.dieselcustomprice != null)
                        {
                            subCustomPrice = Convert.ToDecimal(subRow.dieselcustomprice);
                        }
                    }
                    else
                    {
                        // Sub Code not found on local server -> Enforce Market Default Fallback
                        effectiveSubCode = ""; 
                    }
                }
                catch { return StatusCode(500, new { success = false, error = "Failed to load sub arrangement." }); }
            }
            else
            {
                // Clearing the code here also skips the depot override query below.
                effectiveSubCode = "";
            }

            // 2. Fetch Depot-Specific Sub Overrides from subsdepotprice if effectiveSubCode is valid
            var depotArrangements = new Dictionary<int, (int PriceType, decimal CustomPrice)>();
            // Overrides are only looked up for a sub that was found, because effectiveSubCode was
            // cleared in every other case.
            if (!string.IsNullOrWhiteSpace(effectiveSubCode))
            {
                try
                {
                    // COALESCE turns a null type into Market (1) and a null custom price into 0,
                    // so Convert never sees DBNull here.
                    var subDepotPrices = await conn.QueryAsync<dynamic>(@"
                        SELECT depotcode, COALESCE(pricetype, 1) AS pricetype, COALESCE(customprice, 0) AS customprice
                        FROM subsdepotprice
                        WHERE TRIM(crnumber) = @SubCode",
                        new { SubCode = effectiveSubCode });

                    foreach (var r in subDepotPrices)
                    {
                        int dcode = Convert.ToInt32(r.depotcode);
                        // Depot codes of 0 or below are ignored. With several rows for one depot,
                        // the first returned wins, and the query has no ORDER BY to fix which one
                        // that is.
                        if (dcode > 0 && !depotArrangements.ContainsKey(dcode))
                        {
                            depotArrangements[dcode] = (
                                Convert.ToInt32(r.pricetype), 
                                Convert.ToDecimal(r.customprice)
                            );
                        }
                    }
                }
                catch { return StatusCode(500, new { success = false, error = "Failed to load depot arrangements." }); }
            }

            // 3. Prepare depot and fuel product collections
            var depotsDict = new Dictionary<int, object>();
            var fuelProducts = new List<object>();

            // 4. Query all Fuel Products from fueltypes
            try
            {
                // A failure here is swallowed and leaves the product list empty, while the
                // response still reports success.
                var fRows = await conn.QueryAsync<dynamic>("SELECT fueltype AS id, fueltypename AS name FROM fueltypes ORDER BY fueltype ASC;");
                fuelProducts = fRows.ToList();
            }
            catch { }

            // 4. Load Fuel Depots (st_depots) and Compute Sub Prices
            try
            {
                // Depots with a null or empty name are excluded, and missing price columns become
                // 0.
                var fuelDepots = (await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        DepotCode AS depotCode, 
                        DepotName AS depotName, 
                        COALESCE(DepotTel, '') AS depotTel, 
                        COALESCE(DepotEmail, '') AS depotEmail,
                        COALESCE(StdPrice, 0) AS stdPrice, 
                        COALESCE(CostPrice, 0) AS costPrice
                    FROM st_depots
                    WHERE DepotName IS NOT NULL AND DepotName != ''
                    ORDER BY DepotName ASC;")).ToList();

                foreach (var r in fuelDepots)
                {
                    int code = Convert.ToInt32(r.depotCode);
                    // Codes of 0 or below and repeated codes are skipped, so the first row per
                    // code is kept.
                    if (code > 0 && !depotsDict.ContainsKey(code))
                    {
                        var products = new List<object>();
                        
                        decimal stdPrice = Convert.ToDecimal(r.stdPrice);
                        decimal costPrice = Convert.ToDecimal(r.costPrice);

                        // Each depot starts from the sub-level arrangement and can be changed only
                        // by its own override entry.
                        int arrangementType = subPriceType;
                        decimal arrangementCustomPrice = subCustomPrice;
                        if (depotArrangements.TryGetValue(code, out var override_))
                        {
                            // Any non-negative override type replaces the sub type. A custom price
                            // replaces the sub value only when it is above 0, so an override of 0
                            // keeps the sub's custom price.
                            if (override_.PriceType >= 0) arrangementType = override_.PriceType;
                            if (override_.CustomPrice > 0) arrangementCustomPrice = override_.CustomPrice;
                        }

                        decimal subPrice = 0;
                        // This branch handles types 0, 4 and 1 only, so a sub on type 2 or 3 gets
                        // 0 here for these st_depots prices.
                        if (!isSubLinked)
                        {
                            subPrice = 0; // No fallback
                        }
                        else if (arrangementType == 0) // Cost
                        {
                            subPrice = costPrice > 0 ? costPrice : 0;
                        }
                        else if (arrangementType == 4) // Cost + Custom
                        {
                            // Example: cost 10.50 with a custom price of 0.25 gives 10.75. When
                            // cost is 0, the result is 0 rather than the custom price alone.
                            subPrice = costPrice > 0 ? costPrice + arrangementCustomPrice : 0;
                        }
                        else if (arrangementType == 1) // Market
                        {
                            subPrice = stdPrice > 0 ? stdPrice : 0;
                        }
                        // Rounds to 4 decimals with Math.Round's default to-even rule. For
                        // example, 12.345678 becomes 12.3457.
                        subPrice = Math.Round(subPrice, 4);

                        // All three price fields carry the same computed sub price, so the client
                        // never receives the raw market, cost or special values. This entry uses
                        // fuel type 1, so the duplicate check in step 5 skips any depot_price_list
                        // row for fuel type 1 at this depot.
                        products.Add(new { fuelTypeId = 1, productName = "Diesel 50PPM", stdPrice = subPrice, dedSubPrice = subPrice, specialPrice = subPrice });

                        // The products list stored here is the same instance that step 5 casts
                        // back and appends to.
                        depotsDict[code] = new
                        {
                            depotCode = code,
                            depotName = r.depotName?.ToString() ?? "",
                            depotTel = r.depotTel?.ToString() ?? "",
                            depotEmail = r.depotEmail?.ToString() ?? "",
                            products = products
                        };
                    }
                }
            }
            catch { return StatusCode(500, new { success = false, error = "Failed to load fuel depots." }); }

            // 4.5 Load Active Petrol Depots (diesel_depots)
            try
            {
                // Only depots that are not suspended are loaded, and they start with no products.
                // Those products can only come from depot_price_list in step 5.
                var petrolDepots = (await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        DEPOTCODE AS depotCode, 
                        DEPOTNAME AS depotName, 
                        COALESCE(DEPOTTEL, '') AS depotTel, 
                        COALESCE(DEPOTEMAIL, '') AS depotEmail
                    FROM diesel_depots
                    WHERE DEPOTNAME IS NOT NULL AND DEPOTNAME != ''
                      AND (suspended IS NULL OR suspended != 'Y')
                    ORDER BY DEPOTNAME ASC;")).ToList();

                foreach (var r in petrolDepots)
                {
                    int code = Convert.ToInt32(r.depotCode);
                    // A code already loaded from st_depots keeps that entry, because st_depots is
                    // read before this table.
                    if (code > 0 && !depotsDict.ContainsKey(code))
                    {
                        depotsDict[code] = new
                        {
                            depotCode = code,
                            depotName = r.depotName?.ToString() ?? "",
                            depotTel = r.depotTel?.ToString() ?? "",
                            depotEmail = r.depotEmail?.ToString() ?? "",
                            products = new List<object>()
                        };
                    }
                }
            }
            catch { return StatusCode(500, new { success = false, error = "Failed to load petrol depots." }); }

            // 5. Load Market / Sub Prices from depot_price_list (supports ALL fuel products)
            try
            {
                // A row counts when it is confirmed or unconfirmed-null and today falls inside its
                // from and to dates, where a null bound is open. The order puts the newest start
                // date first, with ties broken by the highest AUTONO, so the first row seen per
                // depot and fuel is the one kept.
                var priceRows = await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        p.DEPOTCODE AS depotCode,
                        p.fueltype AS fuelTypeId,
                        COALESCE(f.fueltypename, CONCAT('Fuel Product #', p.fueltype)) AS productName,
                        COALESCE(p.STDPRICE, 0) AS stdPrice,
                        COALESCE(p.COSTPRICE, 0) AS costPrice,
                        COALESCE(p.DEDSUBPRICE, 0) AS dedSubPrice,
                        COALESCE(p.SPECIALPRICE, 0) AS specialPrice
                    FROM depot_price_list p
                    LEFT JOIN fueltypes f ON f.fueltype = p.fueltype
                    WHERE (p.PRICECONFIRMED = 'Y' OR p.PRICECONFIRMED IS NULL)
                      AND (p.FROMDATE IS NULL OR DATE(p.FROMDATE) <= CURRENT_DATE())
                      AND (p.TODATE IS NULL OR DATE(p.TODATE) >= CURRENT_DATE() OR p.TODATE = '9999-12-31')
                    ORDER BY p.FROMDATE DESC, p.AUTONO DESC;");

                foreach (var r in priceRows)
                {
                    int depotCode = Convert.ToInt32(r.depotCode);
                    // Price rows for depots that were not loaded above are dropped.
                    if (depotsDict.TryGetValue(depotCode, out var depotObj))
                    {
                        // Reading products through dynamic works because the anonymous type is
                        // declared in this assembly. The cast returns the stored list, so adding
                        // to it updates the depot entry in place.
                        var productsList = (List<object>)((dynamic)depotObj).products;
                        int fuelTypeId = Convert.ToInt32(r.fuelTypeId);

                        // Avoid duplicates (keep only the latest / active price confirmed row)
                        if (!productsList.Any(x => Convert.ToInt32(((dynamic)x).fuelTypeId) == fuelTypeId))
                        {
                            decimal stdPrice = Convert.ToDecimal(r.stdPrice ?? decimal.Zero);
                            decimal costPrice = Convert.ToDecimal(r.costPrice ?? decimal.Zero);
                            decimal dedSubPrice = Convert.ToDecimal(r.dedSubPrice ?? decimal.Zero);
                            decimal specialPrice = Convert.ToDecimal(r.specialPrice ?? decimal.Zero);

                            // Compute sub price for this depot & fuel using depot-specific overrides
                            int arrangementType = subPriceType;
                            decimal arrangementCustomPrice = subCustomPrice;
                            if (depotArrangements.TryGetValue(depotCode, out var override_))
                            {
                                // Uses the same override rules as the st_depots loop. Here types 2
                                // and 3 are also priced, from DEDSUBPRICE and SPECIALPRICE.
                                if (override_.PriceType >= 0) arrangementType = override_.PriceType;
                                if (override_.CustomPrice > 0) arrangementCustomPrice = override_.CustomPrice;
                            }

                            // An unlinked sub, or a type outside 0 to 4, leaves the price at 0. A
                            // chosen source price of 0 also gives 0.
                            decimal subPrice = 0;
                            if (!isSubLinked)
                            {
                                subPrice = 0; // No fallback
                            }
                            else if (arrangementType == 0) // COST
                            {
                                subPrice = costPrice > 0 ? costPrice : 0;
                            }
                            else if (arrangementType == 4) // COST + Custom
                            {
                                // Cost plus custom is added only when cost is above 0. For
                                // example, cost 0 with a custom price of 0.25 gives 0, not 0.25.
                                subPrice = costPrice > 0 ? costPrice + arrangementCustomPrice : 0;
                            }
                            else if (arrangementType == 2) // DEDSUB
                            {
                                subPrice = dedSubPrice > 0 ? dedSubPrice : 0;
                            }
                            else if (arrangementType == 3) // SPECIAL
                            {
                                subPrice = specialPrice > 0 ? specialPrice : 0;
                            }
                            else if (arrangementType == 1) // MARKET
                            {
                                subPrice = stdPrice > 0 ? stdPrice : 0;
                            }
                            subPrice = Math.Round(subPrice, 4);

                            // The product name falls back to "Fuel Product #" plus the fuel id
                            // when the fueltypes join finds no name.
                            productsList.Add(new { 
                                fuelTypeId = fuelTypeId, 
                                productName = Convert.ToString(r.productName), 
                                stdPrice = subPrice, 
                                dedSubPrice = subPrice, 
                                specialPrice = subPrice 
                            });
                        }
                    }
                }
            }
            catch { return StatusCode(500, new { success = false, error = "Failed to load depot prices." }); }

            // The dictionary keeps depots grouped by source in insertion order, so the names are
            // sorted once more across both sources.
            var result = depotsDict.Values.OrderBy(d => (string)((dynamic)d).depotName).ToList();

            // The sub code is echoed only when linked. Type and custom price are the sub-level
            // values, not any per-depot override.
            return Ok(new
            {
                success = true,
                count = result.Count,
                subCode = isSubLinked ? effectiveSubCode : "",
                subName = remoteSubName,
                isSubLinked = isSubLinked,
                subPriceType = subPriceType,
                subCustomPrice = subCustomPrice,
                depots = result,
                products = fuelProducts
            });
        }
    }
}
