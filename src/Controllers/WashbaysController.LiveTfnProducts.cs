/*
 * Fetches one depot's products from a remote TFN API, keeps the products judged washbay-related,
 * and records them in the local `tfn_washbay_products` table along with counters on
 * `tfn_washbays`. The same connection is used to look up credentials and to do every write. The
 * file also serves a supplier list endpoint that returns masked credential indicators instead of
 * real values.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using MySqlConnector;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        /// <summary>
        /// Never throws. Returns an empty list when there is no auth context, both HTTP requests
        /// fail, the JSON is not an array, or the depot is absent. After an exception it returns
        /// whatever was collected before the exception.
        /// </summary>
        private async Task<List<(string ProductCode, string ProductTitle, bool IsWashbayRelated)>> FetchLiveTfnDepotProductsAsync(IDbConnection connection, int depotNumber)
        {
            var result = new List<(string ProductCode, string ProductTitle, bool IsWashbayRelated)>();
            try
            {
                // A null auth context means no HTTP call is made at all.
                var auth = await GetTfnAuthContextAsync(connection);
                if (auth == null) return result;

                using var httpClient = new System.Net.Http.HttpClient();
                // The 30-second timeout covers both requests. A timeout throws, the catch below
                // absorbs it, and the method returns an empty list.
                httpClient.Timeout = TimeSpan.FromSeconds(30);

                // Query depots filtered by the customer number
                string url = $"{auth.Value.BaseUrl}/api/Depots?customerNumber={Uri.EscapeDataString(auth.Value.CustomerNumber)}&api-version=3";
                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.Value.AccessToken);
                var response = await httpClient.SendAsync(request);

                string json = string.Empty;
                if (response.IsSuccessStatusCode)
                {
                    json = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    // Fallback to all depots if customer number parameter is unsupported
                    string fallbackUrl = $"{auth.Value.BaseUrl}/api/Depots?api-version=3";
                    // The fallback runs on any non-success status, not only on an unsupported
                    // parameter. It sends the same bearer token without the customer filter.
                    using var fallbackReq = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, fallbackUrl);
                    fallbackReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.Value.AccessToken);
                    var fallbackResp = await httpClient.SendAsync(fallbackReq);
                    if (fallbackResp.IsSuccessStatusCode)
                    {
                        json = await fallbackResp.Content.ReadAsStringAsync();
                    }
                }

                if (string.IsNullOrWhiteSpace(json)) return result;

                // Malformed JSON throws here and is swallowed by the catch.
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) return result;

                foreach (var element in doc.RootElement.EnumerateArray())
                {
                    // A missing `Number` becomes 0, so a `depotNumber` of 0 would match depots
                    // that lack the property.
                    int number = element.TryGetProperty("Number", out var elNumber) ? elNumber.GetInt32() : 0;
                    if (number != depotNumber) continue;

                    string depotTitle = element.TryGetProperty("Title", out var elTitle) ? elTitle.GetString() ?? "" : "";

                    // If the matching depot has no `Products` array, the search stops without
                    // touching the counters.
                    if (!element.TryGetProperty("Products", out var elProducts) || elProducts.ValueKind != System.Text.Json.JsonValueKind.Array) break;

                    foreach (var p in elProducts.EnumerateArray())
                    {
                        string code = p.TryGetProperty("ProductCode", out var elCode) ? elCode.GetString() ?? "" : "";
                        string title = p.TryGetProperty("ProductTitle", out var elProdTitle) ? elProdTitle.GetString() ?? "" : "";
                        // Only products that `IsTfnWashbayProduct` accepts are returned or stored.
                        bool isRelated = IsTfnWashbayProduct(code, title);

                        if (isRelated)
                        {
                            // Each match is upserted right away, one statement per product. The
                            // `ON DUPLICATE KEY` clause depends on a unique key in the table.
                            // Existing rows get their titles refreshed and the flag set to `'Y'`.
                            // Rows for products no longer listed are left as they are.
                            result.Add((code, title, true));

                            // Upsert internal mapping table `tfn_washbay_products`
                            await connection.ExecuteAsync(@"
                                INSERT INTO `tfn_washbay_products`
                                    (`depot_number`, `depot_title`, `product_code`, `product_title`, `is_washbay_related`)
                                VALUES
                                    (@depotNumber, @depotTitle, @productCode, @productTitle, 'Y')
                                ON DUPLICATE KEY UPDATE
                                    `depot_title` = VALUES(`depot_title`),
                                    `product_title` = VALUES(`product_title`),
                                    `is_washbay_related` = 'Y';",
                                new { depotNumber, depotTitle, productCode = code, productTitle = title });
                        }
                    }

                    // Update diagnostics counters on tfn_washbays
                    await connection.ExecuteAsync(@"
                            UPDATE `tfn_washbays`
                            SET `total_products_count` = @totalProds,
                                `washbay_products_count` = @washProds
                            WHERE `depot_number` = @depotNumber;",
                        new { depotNumber = depotNumber, totalProds = elProducts.GetArrayLength(), washProds = result.Count });
                    // The loop stops at the first depot whose number matches, so later duplicates
                    // are ignored. Just before this, the counters are written: 12 products with 3
                    // related ones store 12 and 3.
                    break;
                }
            }
            catch { }

            // If an exception occurred partway through, upserts already executed remain in the
            // database. The list still holds the entries added before the failure.
            return result;
        }

        [HttpGet("processing/suppliers")]
        public async Task<IActionResult> GetProcessingSuppliers()
        {
            try
            {
                // The connection is disposed when the block exits, including when the query
                // throws.
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // Selects suppliers with `subtypes` 2, `supplierapiaccess` `'Y'`, and a
                    // `suspended` value that is null or `'N'`. `Username` and `Password` become
                    // `'********'` when either joined source holds a non-empty value, and empty
                    // otherwise. Because the joins match on several OR conditions, a supplier can
                    // appear once per matching active partner or credential row.
                    var suppliers = await connection.QueryAsync<dynamic>(@"
                    SELECT 
                        s.*,
                        s.CRNUMBER AS SupplierCode,
                        s.CRNAME AS SupplierName,
                        COALESCE(s.supplierapiaccess, 'N') AS SupplierApiAccess,
                        0 AS ApiType,
                        COALESCE(NULLIF(ip.api_url, ''), '') AS Url,
                        CASE WHEN COALESCE(NULLIF(ip.api_key, ''), NULLIF(eac.api_key, ''), '') <> '' THEN '********' ELSE '' END AS Username,
                        CASE WHEN COALESCE(NULLIF(ip.api_secret, ''), NULLIF(eac.api_secret_raw, ''), '') <> '' THEN '********' ELSE '' END AS Password
                    FROM subgeneralinfo s
                    LEFT JOIN intercompany_partners ip 
                        ON (TRIM(ip.washbay_supplier_code) = TRIM(s.CRNUMBER) OR TRIM(ip.supplier_code) = TRIM(s.CRNUMBER) OR TRIM(ip.client_code) = TRIM(s.CRNUMBER) OR TRIM(ip.partner_name) = TRIM(s.CRNUMBER) OR TRIM(ip.partner_name) = TRIM(s.CRNAME)) AND ip.is_active = 'Y'
                    LEFT JOIN external_api_credentials eac 
                        ON (TRIM(eac.sub_code) = TRIM(s.CRNUMBER) OR TRIM(eac.client_name) = TRIM(s.CRNAME)) AND eac.is_active = 'Y'
                    -- Maintenance Suppliers (substype = 2): Washbay Creditors & Other Creditors
                    WHERE s.subtypes = 2
                      AND COALESCE(s.suspended, 'N') = 'N'
                      AND s.supplierapiaccess = 'Y'
                    ORDER BY s.CRNAME ASC;");

                    // Rows are dynamic, so every `subgeneralinfo` column plus the aliases is
                    // serialized.
                    return Ok(suppliers);
                }
            }
            catch (Exception ex)
            {
                // The exception message is passed to the client in `details`.
                return StatusCode(500, new { error = "Failed to retrieve processing suppliers", details = ex.Message });
            }
        }

    }
}
