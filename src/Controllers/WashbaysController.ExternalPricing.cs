/*
 * Prices washbay products for a depot through an external pricing API, and separately reads a
 * vehicle's base rate from the database. The first method builds the list of product codes to
 * price: the one requested, or the depot's stored washbay products, or a live product lookup, or a
 * single "W" fallback. It then calls the pricing endpoint once per code with a bearer token,
 * collecting a breakdown row per product and the first positive base price seen. The second method
 * looks up nett price and add-on values for a registration number and returns "NONE" when no
 * usable price exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class WashbaysController : ControllerBase
{
    /// <summary>
    /// Returns null when no auth context is available or something outside the per-product loop
    /// throws. Otherwise Price is the first positive base price in fetch order (0 if none), and
    /// Breakdown holds at least one row per product priced, because an individual failure only
    /// yields a zero-priced row.
    /// </summary>
    private async Task<(double Price, List<(string ProductCode, string ProductTitle, double Price, string CurrencySymbol)> Breakdown)?> FetchAPINGPriceAndBreakdownAsync(
        IDbConnection connection,
        int depotNumber,
        string productCode)
    {
        try
        {
            // The auth context supplies the BaseUrl, CustomerNumber and AccessToken that every
            // pricing request below uses.
            var auth = await GetTfnAuthContextAsync(connection);
            if (auth == null)
            {
                return null;
            }

            // Sorting "W" first means it is requested first, so its positive base price, if any,
            // becomes the returned Price. DISTINCT works on the code and title pair, so a code
            // stored with two titles appears twice.
            var availableProducts = (await connection.QueryAsync<dynamic>(
                @"
                    SELECT DISTINCT `product_code` AS ProductCode, `product_title` AS ProductTitle
                    FROM `tfn_washbay_products`
                    WHERE `depot_number` = @depotNumber
                      AND `is_washbay_related` = 'Y'
                      AND `product_code` NOT IN ('D0', 'D3', 'DR50', 'D50', 'D500', 'D', 'P95', 'P93', 'ULS', 'LRP')
                    ORDER BY (`product_code` = 'W') DESC, `product_code` ASC;",
                new { depotNumber })).ToList();

            // The live lookup runs only when the table has no rows and the depot number is
            // positive. Its results are wrapped as dynamic objects so the code below reads both
            // sources the same way.
            if (availableProducts.Count == 0 && depotNumber > 0)
            {
                var liveProducts = await FetchLiveTfnDepotProductsAsync(connection, depotNumber);
                availableProducts = liveProducts
                    .Select(lp => (dynamic)new { ProductCode = lp.ProductCode, ProductTitle = lp.ProductTitle })
                    .ToList();
            }

            var productsToFetch = new List<(string ProductCode, string ProductTitle)>();

            // A specific code other than "ALL" (any case) prices just that code. Its title comes
            // from an exact, case-sensitive match on the untrimmed code, falling back to the code
            // itself.
            if (!string.IsNullOrWhiteSpace(productCode) &&
                !string.Equals(productCode, "ALL", StringComparison.OrdinalIgnoreCase))
            {
                var matchedProduct = availableProducts.FirstOrDefault(p => p.ProductCode == productCode);
                string productTitle = matchedProduct != null ? Convert.ToString(matchedProduct.ProductTitle ?? productCode) : productCode;
                productsToFetch.Add((productCode.Trim(), productTitle));
            }
            else
            {
                if (availableProducts.Count > 0)
                {
                    foreach (var product in availableProducts)
                    {
                        // A null title falls back to the code, and codes that are blank after
                        // trimming are skipped.
                        string code = Convert.ToString(product.ProductCode ?? "").Trim();
                        string title = Convert.ToString(product.ProductTitle ?? code).Trim();
                        if (!string.IsNullOrWhiteSpace(code))
                        {
                            productsToFetch.Add((code, title));
                        }
                    }
                }
                else
                {
                    // When neither source yields a product, a single "W" product is priced.
                    productsToFetch.Add(("W", "Truck Wash"));
                }
            }

            // One client with a 30-second timeout serves every product request and is disposed
            // when the method returns.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30);

            var breakdown = new List<(string ProductCode, string ProductTitle, double Price, string CurrencySymbol)>();
            // Stays 0 until a positive base price appears; once set, later products cannot replace
            // it.
            double firstPositivePrice = 0;

            foreach (var product in productsToFetch)
            {
                var pCode = product.ProductCode;
                var pTitle = product.ProductTitle;
                // Records whether this product got a breakdown row, so the fallback below adds a
                // zero-priced row only when nothing else was added.
                var addedForProduct = false;

                try
                {
                    var url = $"{auth.Value.BaseUrl}/api/Pricing?customerNumber={Uri.EscapeDataString(auth.Value.CustomerNumber)}&productCode={Uri.EscapeDataString(pCode)}&api-version=3";

                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.Value.AccessToken);

                    var response = await httpClient.SendAsync(request);
                    // Non-success responses add no rows here and fall through to the zero-priced
                    // row.
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        using var document = JsonDocument.Parse(json);
                        if (document.RootElement.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in document.RootElement.EnumerateArray())
                            {
                                var supplierNumberValue = item.TryGetProperty("SupplierNumber", out var supplierNumberProp)
                                    ? supplierNumberProp.GetString() ?? ""
                                    : "";
                                // A missing or non-numeric supplier number becomes 0, so it can
                                // match only when depotNumber is 0.
                                int.TryParse(supplierNumberValue, out var itemSupplierNumber);

                                // Only the first array item for this depot is used; the break
                                // below stops the scan.
                                if (itemSupplierNumber == depotNumber)
                                {
                                    var basePrice = item.TryGetProperty("Price", out var priceProp) &&
                                                    priceProp.ValueKind == JsonValueKind.Number
                                        ? priceProp.GetDouble()
                                        : 0;
                                    // Example: if "W" returns a base price of 0 and the next
                                    // product returns 45.5, Price becomes 45.5.
                                    if (firstPositivePrice <= 0 && basePrice > 0)
                                    {
                                        firstPositivePrice = basePrice;
                                    }

                                    if (item.TryGetProperty("SpecificPricing", out var specificPricingArray) && specificPricingArray.ValueKind == JsonValueKind.Array)
                                    {
                                        foreach (var pricingItem in specificPricingArray.EnumerateArray())
                                        {
                                            var description = pricingItem.TryGetProperty("Description", out var descProp)
                                                ? descProp.GetString() ?? ""
                                                : "";
                                            description = description.Trim();

                                            // A missing or non-numeric price still yields a row
                                            // priced 0, provided the description is not blank.
                                            var specificPrice = pricingItem.TryGetProperty("Price", out var sPriceProp) &&
                                                                sPriceProp.ValueKind == JsonValueKind.Number
                                                ? pricingItem.GetProperty("Price").GetDouble()
                                                : 0;

                                            // Currency defaults to "R" when the property is absent
                                            // or null.
                                            var currency = pricingItem.TryGetProperty("CurrencySymbol", out var currProp)
                                                ? currProp.GetString() ?? "R"
                                                : "R";

                                            if (!string.IsNullOrWhiteSpace(description))
                                            {
                                                // Example: title "Trailer Wash" with description
                                                // "Interlink" gives "Trailer Wash - Interlink".
                                                // Descriptions for "W", and descriptions already
                                                // containing the title, are kept as they are.
                                                var normalizedDescription = !pCode.Equals("W", StringComparison.OrdinalIgnoreCase) &&
                                                                            !string.IsNullOrWhiteSpace(pTitle) &&
                                                                            !description.Contains(pTitle, StringComparison.OrdinalIgnoreCase)
                                                    ? $"{pTitle} - {description}"
                                                    : description;

                                                breakdown.Add((pCode, normalizedDescription, specificPrice, currency));
                                                addedForProduct = true;
                                            }
                                        }
                                    }

                                    // The base price becomes a single row only when no described
                                    // specific-pricing row was added and the price is positive.
                                    if (!addedForProduct && basePrice > 0)
                                    {
                                        breakdown.Add((pCode, string.IsNullOrWhiteSpace(pTitle) ? pCode : pTitle, basePrice, "R"));
                                        addedForProduct = true;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Continue fetching other products.
                }

                // This covers products with no matching supplier item, no usable price, a failed
                // response or a thrown error. Each gets a row priced 0 in "R", titled with the
                // product title or else the code.
                if (!addedForProduct)
                {
                    breakdown.Add((pCode, string.IsNullOrWhiteSpace(pTitle) ? pCode : pTitle, 0, "R"));
                }
            }

            return (firstPositivePrice, breakdown);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Price stays as trimmed text. A missing row or a blank or zero nett price returns ("NONE", 0,
    /// 0, 0).
    /// </summary>
    private async Task<(string Price, int AddValueExcl, int AddValueIncl, int IsPromo)> FetchBaseRateAsync(
        IDbConnection connection,
        string regNo)
    {
        // The WHERE conditions on p filter out unmatched LEFT JOIN rows, so a row comes back only
        // when the vehicle links to an active, non-secondary record. LIMIT 1 keeps the first such
        // row.
        const string sql = @"
            SELECT
                p.nett_price AS NettPrice,
                p.add_value_excl AS AddValueExcl,
                p.add_value_incl AS AddValueIncl,
                p.is_promo AS IsPromo
            FROM tblVehicle v
            LEFT JOIN tblPorsche p ON p.id = v.porsche_id
            WHERE v.reg_no = @regNo
              AND p.active = 1
              AND p.is_secondary = 0
            LIMIT 1;";

        var liveResult = await connection.QueryFirstOrDefaultAsync<dynamic>(
            sql,
            new { regNo });

        if (liveResult == null)
        {
            return ("NONE", 0, 0, 0);
        }

        string netPrice = liveResult.NettPrice != null
            ? Convert.ToString(liveResult.NettPrice)?.Trim()
            : null;

        // Only the exact texts "0", "0.0" and "0.00" count as zero here.
        if (string.IsNullOrWhiteSpace(netPrice) || netPrice == "0" || netPrice == "0.0" || netPrice == "0.00")
        {
            return ("NONE", 0, 0, 0);
        }

        var addValueExcl = 0;
        if (liveResult.AddValueExcl != null)
        {
            string addValueExclText = Convert.ToString(liveResult.AddValueExcl)?.Trim();
            // Text that is not a whole number, such as "12.50", fails to parse and leaves the
            // value at 0.
            int.TryParse(addValueExclText, out addValueExcl);
        }

        var addValueIncl = 0;
        if (liveResult.AddValueIncl != null)
        {
            string addValueInclText = Convert.ToString(liveResult.AddValueIncl)?.Trim();
            int.TryParse(addValueInclText, out addValueIncl);
        }

        // IsPromo is converted directly rather than parsed, and a null value becomes 0.
        int isPromo = liveResult.IsPromo != null ? Convert.ToInt32(liveResult.IsPromo) : 0;

        return (
            netPrice,
            addValueExcl,
            addValueIncl,
            isPromo
        );
    }
}
