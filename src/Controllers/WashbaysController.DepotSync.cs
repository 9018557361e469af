/*
 * Pulls the depot list from a TFN API and stores washbay depots and their washbay products in the
 * local database. SyncDepots first works out the API address, credentials and customer number.
 * Values in the request body win, and rows in the API server tables fill the gaps. It then gets a
 * bearer token from the token endpoint and uses it to fetch depots. IsTfnWashbayProduct classifies
 * each depot's products, and the depot and product rows are upserted inside one transaction. A
 * cleanup delete then runs outside that transaction, and the method returns a summary of the saved
 * depots.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class WashbaysController : ControllerBase
{
    [HttpPost("sync-depots")]
    public async Task<IActionResult> SyncDepots([FromBody] SyncTfnDepotsRequest? requestParams)
    {
        try
        {
            // The connection is disposed when the method returns. The same connection serves the
            // lookups, the transaction and the cleanup delete.
            using var conn = _dbConnectionFactory.CreateConnection();
            
            dynamic? api = null;
            bool primaryLookupFailed = false;
            try
            {
                // The row with apino 1 wins when present, because of the ascending sort with LIMIT
                // 1. Otherwise the lowest-numbered row whose URL contains TFN is used. If no row
                // matches, api stays null and every stored value below becomes an empty string.
                api = await conn.QueryFirstOrDefaultAsync(
                    @"SELECT apino, apiurl, apiuser, apipassword, apikey, apiaccount 
                          FROM apiservers 
                          WHERE apino = 1 OR UPPER(apiurl) LIKE '%TFN%'
                          ORDER BY apino ASC LIMIT 1"
                );
            }
            catch { primaryLookupFailed = true; }

            // The second query runs only if the first one threw. It reads the apiserver table and
            // aliases apitype as apino. Errors here are swallowed too, so a failure in both
            // lookups leaves api null instead of aborting the sync.
            if (primaryLookupFailed)
            {
                try
                {
                    api = await conn.QueryFirstOrDefaultAsync(
                        @"SELECT apitype AS apino, apiurl, apiuser, apipassword, apikey, apiaccount 
                              FROM apiserver 
                              WHERE apitype = 1 OR UPPER(apiurl) LIKE '%TFN%'
                              ORDER BY apitype ASC LIMIT 1"
                    );
                }
                catch { }
            }

            // Whitespace and trailing slashes are removed so the endpoint paths appended later do
            // not produce a double slash. For example, a stored value of "abc/ " becomes "abc".
            string storedBaseUrl = (api?.apiurl?.ToString()?.Trim() ?? "").TrimEnd('/');

            string baseUrl = !string.IsNullOrWhiteSpace(requestParams?.BaseUrl)
                ? requestParams.BaseUrl.TrimEnd('/')
                : storedBaseUrl;

            // Stored credentials are reused only when the effective address matches the stored
            // one, ignoring case. A caller-supplied address that differs gets no stored username
            // or password and must pass the URL check below.
            bool useStoredCredentials = string.Equals(baseUrl, storedBaseUrl, StringComparison.OrdinalIgnoreCase);
            // Any other address than the stored one must be an http(s) URL on a host outside this machine and its network.
            if (!useStoredCredentials &&
                (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri) ||
                 (baseUri.Scheme != Uri.UriSchemeHttps && baseUri.Scheme != Uri.UriSchemeHttp) ||
                 Services.TfnService.IsDisallowedInternalHost(baseUri.Host)))
            {
                // The address is rejected if it is not absolute, if its scheme is not http or
                // https, or if TfnService.IsDisallowedInternalHost returns true for its host.
                return BadRequest(new { success = false, message = "Disallowed or invalid TFN API URL." });
            }

            // A non-blank request value always wins. Otherwise the stored value is used only for
            // the stored address, and an empty string is used for any other address.
            string username = !string.IsNullOrWhiteSpace(requestParams?.Username) 
                ? requestParams.Username.Trim() 
                : (useStoredCredentials ? (api?.apiuser?.ToString()?.Trim() ?? "") : "");
            
            string password = !string.IsNullOrWhiteSpace(requestParams?.Password) 
                ? requestParams.Password.Trim() 
                : (useStoredCredentials ? (api?.apipassword?.ToString()?.Trim() ?? "") : "");
                
            // Unlike the credentials, the customer number falls back to the stored apiaccount even
            // when a different base URL was supplied.
            string customerNumber = !string.IsNullOrWhiteSpace(requestParams?.CustomerNumber)
                ? requestParams.CustomerNumber.Trim()
                : (api?.apiaccount?.ToString()?.Trim() ?? "");
                
            if (string.IsNullOrWhiteSpace(customerNumber))
            {
                try
                {
                    // Only child rows of API server 1 with a non-blank account are considered. The
                    // ORDER BY sorts on a boolean in descending order, so a row whose
                    // subcontractorno trims to 999999 is picked ahead of the others.
                    var firstChild = await conn.QueryFirstOrDefaultAsync(
                        @"SELECT apiaccountno 
                              FROM apiserverschild 
                              WHERE apiserverno = 1 AND apiaccountno IS NOT NULL AND TRIM(apiaccountno) != '' 
                              ORDER BY (TRIM(subcontractorno) = '999999') DESC 
                              LIMIT 1"
                    );
                    if (firstChild != null && !string.IsNullOrWhiteSpace(firstChild.apiaccountno?.ToString()))
                    {
                        customerNumber = firstChild.apiaccountno.ToString().Trim();
                    }
                }
                catch { }
            }

            // If no customer number was found anywhere, the token request sends the fixed client
            // id "customerAPI" instead.
            string clientId = !string.IsNullOrWhiteSpace(customerNumber) ? customerNumber : "customerAPI";

            using var httpClient = new HttpClient();
            // A request that exceeds 60 seconds throws. The outer catch turns that into a 500
            // response.
            httpClient.Timeout = TimeSpan.FromSeconds(60);

            var tokenRequest = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("grant_type", "password"),
                new KeyValuePair<string, string>("client_ID", clientId),
                new KeyValuePair<string, string>("username", username),
                new KeyValuePair<string, string>("password", password)
            });

            // This uses the OAuth password grant, sent as form fields. A non-success status
            // returns the raw response body to the caller.
            var tokenResponse = await httpClient.PostAsync($"{baseUrl}/api/token", tokenRequest);
            var tokenResponseContent = await tokenResponse.Content.ReadAsStringAsync();

            if (!tokenResponse.IsSuccessStatusCode)
            {
                return BadRequest(new { success = false, message = $"TFN OAuth login failed ({tokenResponse.StatusCode}): {tokenResponseContent}" });
            }

            // A body that is not valid JSON makes Parse throw, which ends in the 500 handler.
            using var tokenDoc = JsonDocument.Parse(tokenResponseContent);
            if (!tokenDoc.RootElement.TryGetProperty("access_token", out var accessTokenElement) || string.IsNullOrWhiteSpace(accessTokenElement.GetString()))
            {
                return BadRequest(new { success = false, message = "No access_token returned by TFN OAuth server." });
            }

            var accessToken = accessTokenElement.GetString()!;

            // The customer number is URL-escaped. An empty number still sends the parameter with
            // no value.
            string url = $"{baseUrl}/api/Depots?customerNumber={Uri.EscapeDataString(customerNumber)}&api-version=3";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var response = await httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            // If the filtered request fails, the depot list is retried once without a customer
            // number. If the retry also fails, the error message reports the status and body of
            // the first, filtered request.
            if (!response.IsSuccessStatusCode)
            {
                string urlFallback = $"{baseUrl}/api/Depots?api-version=3";
                using var requestFallback = new HttpRequestMessage(HttpMethod.Get, urlFallback);
                requestFallback.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                
                var responseFallback = await httpClient.SendAsync(requestFallback);
                if (responseFallback.IsSuccessStatusCode)
                {
                    content = await responseFallback.Content.ReadAsStringAsync();
                }
                else
                {
                    return BadRequest(new { success = false, message = $"Failed to fetch TFN depots ({response.StatusCode}): {content}" });
                }
            }
            string rawJson = content;
            using var doc = JsonDocument.Parse(rawJson);
            var root = doc.RootElement;

            var savedDepots = new List<object>();
            var savedProducts = new List<object>();

            int totalFetched = 0;
            int washbaysSaved = 0;
            int totalProductsFetched = 0;

            // A root that is not an array saves nothing and opens no transaction. The method still
            // reports success with zero counts.
            if (root.ValueKind == JsonValueKind.Array)
            {
                totalFetched = root.GetArrayLength();

                // The connection is opened explicitly because BeginTransaction needs an open
                // connection. Dapper's own open-and-close handling would not keep it open for the
                // transaction.
                if (conn.State != System.Data.ConnectionState.Open) conn.Open();
                using var transaction = conn.BeginTransaction();

                foreach (var depot in root.EnumerateArray())
                {
                    // A missing Number becomes 0. A Number that is present but not an integer
                    // makes GetInt32 throw. The exception then disposes the uncommitted
                    // transaction, rolling back every depot written so far.
                    int depotNumber = depot.TryGetProperty("Number", out var numEl) ? numEl.GetInt32() : 0;
                    string depotTitle = depot.TryGetProperty("Title", out var titleEl) ? (titleEl.GetString() ?? "") : "";
                    string depotId = depot.TryGetProperty("DepotID", out var idEl) ? (idEl.GetString() ?? "") : "";
                    // Latitude, longitude and category are read only when they are JSON numbers.
                    // Strings, nulls or missing fields all become null.
                    double? gpsLat = depot.TryGetProperty("GPSLatitude", out var latEl) && latEl.ValueKind == JsonValueKind.Number ? latEl.GetDouble() : null;
                    double? gpsLng = depot.TryGetProperty("GPSLongitude", out var lngEl) && lngEl.ValueKind == JsonValueKind.Number ? lngEl.GetDouble() : null;
                    int? category = depot.TryGetProperty("MarketingCategory", out var catEl) && catEl.ValueKind == JsonValueKind.Number ? catEl.GetInt32() : null;
                    
                    // A null category matches no numeric case and is stored as "Other", as are any
                    // values outside 0 to 2.
                    string catName = category switch
                    {
                        0 => "Refuel2Save",
                        1 => "Standard",
                        2 => "CrossBorder",
                        _ => "Other"
                    };

                    // Parse Products array
                    var productsInDepot = new List<(string code, string title, bool isWash)>();
                    if (depot.TryGetProperty("Products", out var productsEl) && productsEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var prod in productsEl.EnumerateArray())
                        {
                            string pCode = prod.TryGetProperty("ProductCode", out var pCodeEl) ? (pCodeEl.GetString() ?? "") : "";
                            string pTitle = prod.TryGetProperty("ProductTitle", out var pTitleEl) ? (pTitleEl.GetString() ?? "") : "";
                            
                            // Determine if it's wash-bay related
                            bool isWash = IsTfnWashbayProduct(pCode, pTitle);
                            productsInDepot.Add((pCode, pTitle, isWash));
                        }
                    }

                    var allProductsDetails = productsInDepot;
                    // A depot counts as a washbay depot when at least one of its products was
                    // classified as wash-related. Depots without a Products array have zero
                    // products.
                    var washbayProducts = allProductsDetails.Where(p => p.isWash).ToList();
                    bool isWashbayDepot = washbayProducts.Count > 0;

                    // With IncludeAllDepots set, non-washbay depots are saved as well. They are
                    // then included in washbaysSaved and in the returned depot list, with a
                    // washbay product count of zero.
                    if (!isWashbayDepot && !(requestParams?.IncludeAllDepots ?? false))
                    {
                        // Skip saving non-washbay depots
                        continue;
                    }

                    washbaysSaved++;

                    // Save Depot row
                    await conn.ExecuteAsync(@"
                        INSERT INTO `tfn_washbays` 
                            (`depot_number`, `depot_id`, `depot_title`, `gps_latitude`, `gps_longitude`, `marketing_category`, `marketing_category_name`, `customer_number`, `total_products_count`, `washbay_products_count`)
                        VALUES 
                            (@depotNumber, @depotId, @depotTitle, @lat, @lng, @cat, @catName, @customerNumber, @totalProds, @washProds)
                        ON DUPLICATE KEY UPDATE
                            `depot_id` = VALUES(`depot_id`),
                            `depot_title` = VALUES(`depot_title`),
                            `gps_latitude` = VALUES(`gps_latitude`),
                            `gps_longitude` = VALUES(`gps_longitude`),
                            `marketing_category` = VALUES(`marketing_category`),
                            `marketing_category_name` = VALUES(`marketing_category_name`),
                            `customer_number` = VALUES(`customer_number`),
                            `total_products_count` = VALUES(`total_products_count`),
                            `washbay_products_count` = VALUES(`washbay_products_count`);",
                        new
                        {
                            depotNumber,
                            depotId,
                            depotTitle,
                            lat = gpsLat,
                            lng = gpsLng,
                            cat = category,
                            catName,
                            customerNumber,
                            totalProds = allProductsDetails.Count,
                            washProds = washbayProducts.Count
                        }, transaction);

                    // Only the washbay products are listed for each returned depot, not the full
                    // product set.
                    savedDepots.Add(new
                    {
                        depotNumber,
                        depotId,
                        depotTitle,
                        gpsLat,
                        gpsLng,
                        category,
                        catName,
                        allProductsCount = allProductsDetails.Count,
                        washProductsCount = washbayProducts.Count,
                        products = washbayProducts.Select(p => new { code = p.code, title = p.title })
                    });

                    // Save Products row
                    foreach (var prod in washbayProducts)
                    {
                        // A product with both a blank code and a blank title is neither stored nor
                        // counted in totalProductsFetched.
                        if (string.IsNullOrWhiteSpace(prod.code) && string.IsNullOrWhiteSpace(prod.title))
                            continue;

                        totalProductsFetched++;
                        // Every stored product is flagged "Y". The flag still goes through the
                        // upsert so that an existing row with a different flag is overwritten.
                        await conn.ExecuteAsync(@"
                        INSERT INTO `tfn_washbay_products`
                            (`depot_number`, `depot_title`, `product_code`, `product_title`, `is_washbay_related`)
                        VALUES
                            (@depotNumber, @depotTitle, @productCode, @productTitle, @isWashbay)
                        ON DUPLICATE KEY UPDATE
                            `depot_title` = VALUES(`depot_title`),
                            `product_title` = VALUES(`product_title`),
                            `is_washbay_related` = VALUES(`is_washbay_related`);",
                            new
                            {
                                depotNumber,
                                depotTitle,
                                productCode = prod.code,
                                productTitle = prod.title,
                                isWashbay = "Y"
                            }, transaction);

                        savedProducts.Add(new
                        {
                            depotNumber,
                            depotTitle,
                            productCode = prod.code,
                            productTitle = prod.title,
                            isWashbay = true
                        });
                    }
                }

                // The commit happens only after every depot and product has been written, so the
                // sync saves all rows or none.
                transaction.Commit();
            }

            // CLEANUP: Purge any legacy non-washbay products (like diesel, petrol, etc.) from the local table
            try
            {
                // This delete runs outside the transaction and even when no depots were processed.
                // Any error it raises is ignored, so the success response does not depend on it.
                await conn.ExecuteAsync(@"DELETE FROM `tfn_washbay_products` 
                          WHERE `is_washbay_related` = 'N' 
                             OR `product_code` IN ('D0', 'D3', 'DR50', 'D50', 'D500', 'D', 'P95', 'P93', 'ULS', 'LRP') 
                             OR UPPER(`product_title`) LIKE '%DIESEL%' 
                             OR UPPER(`product_title`) LIKE '%PETROL%';");
            }
            catch { }

            // The counts come from the transaction loop. The echoed baseUrl and customerNumber let
            // the caller see which values were resolved.
            return Ok(new
            {
                success = true,
                message = $"Successfully synced {washbaysSaved} washbays.",
                info = new { totalFetched, washbaysSaved, totalProductsFetched, customerNumber, baseUrl },
                depots = savedDepots
            });
        }
        catch (Exception ex)
        {
            // Only the exception message is returned. Nothing is logged here.
            return StatusCode(500, new { success = false, message = $"Error syncing TFN washbay depots: {ex.Message}" });
        }
    }
}
