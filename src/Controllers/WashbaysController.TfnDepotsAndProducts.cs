/*
 * Serves customer lookups and a washbay view of TFN depots and their products over HTTP. The sync
 * endpoint pulls every depot XML document from TfnService, keeps only depots with at least one
 * product that IsTfnWashbayProduct accepts, and upserts them into tfn_washbays and
 * tfn_washbay_products. The read endpoints then query those two tables and join products to depots
 * in memory. The pricing and live product endpoints pass the request's connection to the live
 * fetch helpers. The products endpoint can call the live fetch first, or as a fallback when its
 * query comes back empty, and then re-run the same query.
 */
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class WashbaysController : ControllerBase
{
    [HttpGet("customers")]
    public async Task<IActionResult> GetCustomers()
    {
        // Any exception, including one from opening the connection, becomes a 500 with the
        // exception message in details.
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Rows with a null or whitespace-only crname are dropped. COALESCE turns missing
            // subtypes, VAT number and phone into 0 or an empty string, so clients never get nulls
            // in those fields. Sorting by crnumber after crname keeps the order stable among
            // customers that share a name.
            var customers = await connection.QueryAsync<dynamic>(@"
                    SELECT 
                        crnumber AS CrNumber, 
                        crname AS CrName, 
                        COALESCE(subtypes, 0) AS SubTypes,
                        COALESCE(CRE_VAT_NO, '') AS VatNumber,
                        COALESCE(CRE_TEL_NO1, '') AS Tel
                    FROM subgeneralinfo
                    WHERE crname IS NOT NULL AND TRIM(crname) != ''
                    ORDER BY crname ASC, crnumber ASC;");

            return Ok(customers);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to retrieve customers", details = ex.Message });
        }
    }

    [HttpPost("tfn/sync-depots")]
    public async Task<IActionResult> SyncTfnWashbayDepots([FromBody] SyncTfnDepotsRequest? requestParams)
    {
        try
        {
            // The remote fetch runs before any database connection is opened, so an empty or
            // failed fetch never touches the database.
            var tfnDepotsRaw = await TfnService.FetchAllCustomerDepotsAsync();

            if (tfnDepotsRaw.Count == 0)
            {
                // An empty result still counts as success, with both counters at zero.
                return Ok(new { success = true, message = "No depot data was returned from TFN.", totalFetched = 0, addedOrUpdated = 0 });
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            // Counts only depots that were written, so it can be lower than the totalFetched value
            // in the response.
            int processedCount = 0;

            foreach (var rawDepot in tfnDepotsRaw)
            {
                double? parseDouble(string tag)
                {
                    // The "//" path searches from the document root, not from rawDepot; each
                    // depot comes in a document of its own.
                    if (double.TryParse(rawDepot.SelectSingleNode($"//{tag}")?.InnerText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double val))
                        return val;
                    return null;
                }

                // A missing DepotNumber becomes 0. Non-numeric text makes int.Parse throw, which
                // ends the whole sync with a 500. Depots already upserted by then stay saved,
                // because each statement runs on its own with no enclosing transaction.
                int depotNumber = int.Parse(rawDepot.SelectSingleNode("//DepotNumber")?.InnerText ?? "0");
                string depotId = rawDepot.SelectSingleNode("//DepotId")?.InnerText ?? "";
                string depotTitle = rawDepot.SelectSingleNode("//DepotTitle")?.InnerText ?? "";
                double? gpsLat = parseDouble("GPSLatitude");
                double? gpsLong = parseDouble("GPSLongitude");
                string marketingCategory = rawDepot.SelectSingleNode("//MarketingCategory")?.InnerText ?? "";
                string marketingCategoryName = rawDepot.SelectSingleNode("//MarketingCategoryName")?.InnerText ?? "";
                int customerNumber = int.Parse(rawDepot.SelectSingleNode("//CustomerNumber")?.InnerText ?? "0");

                // Like the other "//" lookups, this selects ProductPrice nodes from the whole
                // document, which holds this depot only.
                var productNodes = rawDepot.SelectNodes("//ProductPrice");
                // Counts every ProductPrice node, washbay or not, and is stored as
                // total_products_count.
                int totalProductsCount = productNodes?.Count ?? 0;
                int washbayProductsCount = 0;

                // This first pass only counts. Product rows are written in a second pass after the
                // depot row, so a depot with no washbay products leaves nothing in either table.
                if (productNodes != null)
                {
                    foreach (System.Xml.XmlNode productNode in productNodes)
                    {
                        var productCode = productNode.SelectSingleNode(".//ProductCode")?.InnerText ?? "";
                        var productTitle = productNode.SelectSingleNode(".//ProductTitle")?.InnerText ?? "";

                        bool isWashbay = IsTfnWashbayProduct(productCode, productTitle);
                        if (isWashbay) washbayProductsCount++;
                    }
                }

                // Skipped depots are not removed from tfn_washbays if an earlier sync saved them;
                // their stored row keeps its old counts.
                if (washbayProductsCount == 0)
                {
                    continue;
                }

                // The upsert depends on a unique key in tfn_washbays. When a row with that key
                // exists, every other column is overwritten with this fetch's values. Otherwise a
                // new row is inserted.
                string updateDepotSql = @"
                        INSERT INTO `tfn_washbays` (
                            `depot_number`, `depot_id`, `depot_title`, `gps_latitude`, `gps_longitude`,
                            `marketing_category`, `marketing_category_name`, `customer_number`,
                            `total_products_count`, `washbay_products_count`
                        ) VALUES (
                            @depotNumber, @depotId, @depotTitle, @gpsLat, @gpsLong,
                            @marketingCategory, @marketingCategoryName, @customerNumber,
                            @totalProductsCount, @washbayProductsCount
                        )
                        ON DUPLICATE KEY UPDATE
                            depot_id = VALUES(depot_id),
                            depot_title = VALUES(depot_title),
                            gps_latitude = VALUES(gps_latitude),
                            gps_longitude = VALUES(gps_longitude),
                            marketing_category = VALUES(marketing_category),
                            marketing_category_name = VALUES(marketing_category_name),
                            customer_number = VALUES(customer_number),
                            total_products_count = VALUES(total_products_count),
                            washbay_products_count = VALUES(washbay_products_count);";

                await connection.ExecuteAsync(updateDepotSql, new
                {
                    depotNumber,
                    depotId,
                    depotTitle,
                    gpsLat,
                    gpsLong,
                    marketingCategory,
                    marketingCategoryName,
                    customerNumber,
                    totalProductsCount,
                    washbayProductsCount
                });

                // Walks the same node list again and applies the same filter, so exactly
                // washbayProductsCount product rows are upserted per depot.
                if (productNodes != null)
                {
                    foreach (System.Xml.XmlNode productNode in productNodes)
                    {
                        var pCode = productNode.SelectSingleNode(".//ProductCode")?.InnerText ?? "";
                        var pTitle = productNode.SelectSingleNode(".//ProductTitle")?.InnerText ?? "";

                        if (!IsTfnWashbayProduct(pCode, pTitle)) continue;

                        // On a key clash only depot_title and the flag are refreshed. An existing
                        // row keeps its stored product_title even if TFN now reports a different
                        // one. Products that disappear from TFN are never deleted here.
                        string updateProductSql = @"
                                INSERT INTO `tfn_washbay_products` (
                                    `depot_number`, `depot_title`, `product_code`, `product_title`, `is_washbay_related`
                                ) VALUES (
                                    @depotNumber, @depotTitle, @pCode, @pTitle, 'Y'
                                )
                                ON DUPLICATE KEY UPDATE
                                    depot_title = VALUES(depot_title),
                                    is_washbay_related = 'Y';";

                        await connection.ExecuteAsync(updateProductSql, new
                        {
                            depotNumber,
                            depotTitle,
                            pCode,
                            pTitle
                        });
                    }
                }

                // Incremented only after the depot row and all of its product rows are written.
                processedCount++;
            }

            return Ok(new
            {
                success = true,
                message = $"Successfully synced TFN data. Saved {processedCount} washbay-enabled depot(s).",
                totalFetched = tfnDepotsRaw.Count,
                addedOrUpdated = processedCount
            });
        }
        catch (Exception ex)
        {
            // Unlike the other endpoints, the message is folded into the error string rather than
            // a separate details field.
            return StatusCode(500, new { error = "Failed to sync TFN Washbay depots: " + ex.Message });
        }
    }

    [HttpGet("tfn/pricing/{depotNumber:int}")]
    public async Task<IActionResult> GetTfnDepotPricing(int depotNumber, [FromQuery] string? productCode = null)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // A null result means TFN has no price for this depot, optionally narrowed to
            // productCode. That case is reported as success with zero prices, not as an error.
            var livePricing = await FetchLiveTfnPricingDataAsync(connection, depotNumber, productCode);

            if (livePricing == null)
            {
                return Ok(new
                {
                    success = true,
                    depotNumber,
                    message = $"No specific price configured on TFN for depot #{depotNumber}.",
                    catalogPrice = 0d,
                    finalPrice = 0d,
                    hasDynamicPricing = false,
                    specialPrices = new List<object>()
                });
            }

            // Reshapes the special prices into camelCase fields. Their order and content come
            // straight from the helper.
            var specList = livePricing.Value.SpecialPrices.Select(sp => new
            {
                startDate = sp.StartDate,
                endDate = sp.EndDate,
                price = sp.Price,
                status = sp.Status
            }).ToList();

            // productAbbreviation is the depot number zero-padded to four digits, for example 7
            // becomes "0007" and 12345 stays "12345". finalPrice is the same BasePrice as
            // catalogPrice; the special prices are only listed, and hasDynamicPricing is true when
            // there is at least one.
            return Ok(new
            {
                success = true,
                depotNumber,
                productAbbreviation = depotNumber.ToString("D4"),
                catalogPrice = livePricing.Value.BasePrice,
                finalPrice = livePricing.Value.BasePrice,
                hasDynamicPricing = specList.Count > 0,
                specialPrices = specList
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { success = false, error = "Error requesting TFN pricing: " + ex.Message });
        }
    }

    [HttpPost("tfn/sync-depot-products/{depotNumber:int}")]
    public async Task<IActionResult> SyncLiveTfnDepotProducts(int depotNumber)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The count and the product list in the response come only from the helper's returned
            // list, not from a table query.
            var washProducts = await FetchLiveTfnDepotProductsAsync(connection, depotNumber);
            return Ok(new
            {
                success = true,
                depotNumber,
                count = washProducts.Count,
                message = $"Successfully refreshed {washProducts.Count} wash product(s) live from TFN for depot #{depotNumber}.",
                products = washProducts.Select(p => new
                {
                    productCode = p.ProductCode,
                    productTitle = p.ProductTitle,
                    isWashbayRelated = p.IsWashbayRelated
                })
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to sync live TFN depot products: " + ex.Message });
        }
    }

    [HttpGet("tfn/depots")]
    public async Task<IActionResult> GetTfnWashbayDepots()
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Depots come back sorted by title. Each depot's product list is attached in memory
            // further down, not through a SQL join.
            var depots = (await connection.QueryAsync<dynamic>(@"
                    SELECT 
                        `depot_number` AS DepotNumber,
                        `depot_id` AS DepotId,
                        `depot_title` AS DepotTitle,
                        `gps_latitude` AS GpsLatitude,
                        `gps_longitude` AS GpsLongitude,
                        `marketing_category` AS MarketingCategory,
                        `marketing_category_name` AS MarketingCategoryName,
                        `customer_number` AS CustomerNumber,
                        `total_products_count` AS TotalProductsCount,
                        `washbay_products_count` AS WashbayProductsCount,
                        `created_at` AS CreatedAt,
                        `updated_at` AS UpdatedAt
                    FROM `tfn_washbays`
                    ORDER BY `depot_title` ASC;")).ToList();

            // This filter uses a shorter code list than IsTfnWashbayProduct and drops every title
            // containing DIESEL or PETROL. That includes titles the sync kept because they also
            // contain WAS, so such products are stored but never returned here.
            var products = (await connection.QueryAsync<dynamic>(@"
                    SELECT 
                        `id` AS Id,
                        `depot_number` AS DepotNumber,
                        `depot_title` AS DepotTitle,
                        `product_code` AS ProductCode,
                        `product_title` AS ProductTitle,
                        `is_washbay_related` AS IsWashbayRelated
                    FROM `tfn_washbay_products`
                    WHERE `is_washbay_related` = 'Y' 
                      AND `product_code` NOT IN ('D0', 'D3', 'DR50', 'D50', 'D500', 'D', 'P95', 'P93', 'ULS', 'LRP')
                      AND UPPER(`product_title`) NOT LIKE '%DIESEL%'
                      AND UPPER(`product_title`) NOT LIKE '%PETROL%'
                    ORDER BY `depot_number` ASC, `product_title` ASC;")).ToList();

            // Matching casts both dynamic depot numbers to int. It scans the full product list
            // once per depot, so the work grows with depots times products. Depots without matches
            // get an empty washProducts list.
            var result = depots.Select(d => new
            {
                d.DepotNumber,
                d.DepotId,
                d.DepotTitle,
                d.GpsLatitude,
                d.GpsLongitude,
                d.MarketingCategory,
                d.MarketingCategoryName,
                d.CustomerNumber,
                d.TotalProductsCount,
                d.WashbayProductsCount,
                d.CreatedAt,
                d.UpdatedAt,
                washProducts = products.Where(p => (int)p.DepotNumber == (int)d.DepotNumber).ToList()
            });

            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to retrieve TFN washbay depots", details = ex.Message });
        }
    }

    [HttpGet("tfn/products")]
    public async Task<IActionResult> GetTfnWashbayProducts([FromQuery] int? depotNumber = null, [FromQuery] bool live = false)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // With live=true and a positive depot number, the live fetch runs before the query.
            // Any error from it turns the whole request into a 500.
            if (live && depotNumber.HasValue && depotNumber.Value > 0)
            {
                await FetchLiveTfnDepotProductsAsync(connection, depotNumber.Value);
            }

            // A null depotNumber passes NULL, so the OR clause matches all depots. Zero or a
            // negative number is not null, so it filters to that exact depot_number and normally
            // matches nothing.
            string sql = @"
                    SELECT 
                        `id` AS Id,
                        `depot_number` AS DepotNumber,
                        `depot_title` AS DepotTitle,
                        `product_code` AS ProductCode,
                        `product_title` AS ProductTitle,
                        `is_washbay_related` AS IsWashbayRelated
                    FROM `tfn_washbay_products`
                    WHERE `is_washbay_related` = 'Y' 
                      AND `product_code` NOT IN ('D0', 'D3', 'DR50', 'D50', 'D500', 'D', 'P95', 'P93', 'ULS', 'LRP')
                      AND UPPER(`product_title`) NOT LIKE '%DIESEL%'
                      AND UPPER(`product_title`) NOT LIKE '%PETROL%'
                      AND (@depotNumber IS NULL OR `depot_number` = @depotNumber)
                    ORDER BY `depot_title` ASC, `product_title` ASC;";

            var products = await connection.QueryAsync<dynamic>(
                sql: sql,
                param: new { depotNumber }
            );

            var productsList = products.ToList();

            // The fallback runs only when the first query was empty, the depot number is positive
            // and live was false. This stops the live fetch from running twice in one request. The
            // table is re-queried only if the helper returned at least one product; otherwise the
            // empty list is returned.
            if (productsList.Count == 0 && depotNumber.HasValue && depotNumber.Value > 0 && !live)
            {
                var liveProducts = await FetchLiveTfnDepotProductsAsync(connection, depotNumber.Value);
                if (liveProducts.Count > 0)
                {
                    var refreshed = await connection.QueryAsync<dynamic>(
                        sql: sql,
                        param: new { depotNumber }
                    );
                    productsList = refreshed.ToList();
                }
            }

            return Ok(productsList);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to retrieve TFN washbay products", details = ex.Message });
        }
    }

    /// <summary>
    /// Decides whether a TFN product counts as washbay-related. The sync uses it both to count
    /// products and to choose which product rows to write.
    /// </summary>
    private static bool IsTfnWashbayProduct(string? code, string? title)
    {
        // A product with neither a code nor a title is rejected. A blank code with a title such as
        // "VALET" passes the code check and goes on to the title check.
        if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(title)) return false;

        // Trimming and upper-casing makes the code match exact and case-insensitive, so " p95 " is
        // treated as "P95".
        var upperCode = (code ?? "").Trim().ToUpperInvariant();
        var upperTitle = (title ?? "").Trim().ToUpperInvariant();

        string[] excludedCodes = { "D0", "D3", "DR50", "D50", "D500", "D", "P95", "P93", "ULS", "LRP", "GAS", "PARAFFIN", "IP", "HVO", "LNG", "CNG" };
        // An excluded code rejects the product whatever its title says. Code "P95" with title "CAR
        // WASH" returns false.
        if (excludedCodes.Contains(upperCode)) return false;

        string[] excludedTitleTerms = { "DIESEL", "PETROL", "PARAFFIN", "UNLEADED", "LEAD REPLACEMENT" };
        // A title containing a fuel term is rejected unless it also contains WAS, and WASH
        // contains WAS. So "DIESEL" returns false, "DIESEL TRUCK WASH" returns true, and "UNLEADED
        // 95" returns false. Matching is by substring, so a fuel term inside a longer word also
        // counts.
        if (excludedTitleTerms.Any(term => upperTitle.Contains(term) && !upperTitle.Contains("WASH") && !upperTitle.Contains("WAS")))
        {
            return false;
        }

        // Anything not excluded above is accepted. A product is washbay-related by default unless
        // it is named as fuel.
        return true;
    }
}
