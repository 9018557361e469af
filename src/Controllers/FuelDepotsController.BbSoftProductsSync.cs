/*
 * Fetches the BB Soft product catalog over HTTP, copies it into a local bbsoft_products table, and
 * returns the whole table to the caller. The API key comes from a chain of sources, and each step
 * runs only while the key is still blank: the query string, the depot's own row, another depot
 * with the same supplier code, the apiserverschild and supplierapiaccessinfo rows for that
 * supplier, and finally any depot with a key. The base URL always comes from the apiservers row
 * with apino 9. One connection serves every query, and every response the method builds is HTTP
 * 200 with a success flag and a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelDepotsController : ControllerBase
{
    /// <summary>
    /// All three query parameters are optional and only steer how the key is found; the base URL
    /// never depends on them.
    /// </summary>
    [HttpPost("sync/bbsoft-products")]
    public async Task<IActionResult> SyncBbSoftProducts([FromQuery] string? supplierCode = null, [FromQuery] string? apiKey = null, [FromQuery] int? depotCode = null)
    {
        // This one connection is reused by every key lookup, the table creation, the upserts and
        // the final catalog query, and it is disposed when the method returns.
        using var connection = _dbConnectionFactory.CreateConnection();
        string baseUrl = string.Empty;
        // A key passed in the query string wins when it is non-blank and not the literal asterisk
        // string. Otherwise resolvedKey starts empty so the database fallbacks below run. Every
        // candidate key from any source is passed through DecryptPremiValueIfNeeded before use.
        string resolvedKey = (!string.IsNullOrWhiteSpace(apiKey) && apiKey.Trim() != "********") ? DecryptPremiValueIfNeeded(apiKey) : string.Empty;

        // Fallback 1: Look up key directly from the depot record in the database
        if (string.IsNullOrWhiteSpace(resolvedKey))
        {
            // An exception from either depot query is swallowed and leaves resolvedKey blank, so
            // the later fallbacks still get their turn.
            try
            {
                // 1a: Try our exact depot code
                if (depotCode.HasValue && depotCode.Value > 0)
                {
                    // This lookup runs only when depotCode is positive; a null, zero or negative
                    // code skips straight to the supplier search.
                    var dbKey = await connection.QueryFirstOrDefaultAsync<string>(
                        @"
                            SELECT bbsoftAPIKey FROM diesel_depots WHERE DEPOTCODE = @DepotCode LIMIT 1;",
                        new { DepotCode = depotCode.Value }
                    );
                    if (!string.IsNullOrWhiteSpace(dbKey) && dbKey.Trim() != "********")
                    {
                        resolvedKey = DecryptPremiValueIfNeeded(dbKey);
                    }
                }

                // 1b: Search for a depot with the same supplier code that has a key, linked depots first
                if (string.IsNullOrWhiteSpace(resolvedKey) && !string.IsNullOrWhiteSpace(supplierCode))
                {
                    // Supplier codes are compared after trimming on both sides, and rows whose key
                    // is null or blank are ignored. The ORDER BY puts depots with bbsoftlink = 'Y'
                    // first, with null counting as 'N', and then the lowest DEPOTCODE.
                    var linkedDepotKey = await connection.QueryFirstOrDefaultAsync<string>(
                        @"
                            SELECT bbsoftAPIKey FROM diesel_depots
                            WHERE TRIM(bbsoftsupplier) = @SubCode AND COALESCE(TRIM(bbsoftAPIKey), '') <> ''
                            ORDER BY (CASE WHEN COALESCE(bbsoftlink, 'N') = 'Y' THEN 0 ELSE 1 END), DEPOTCODE ASC
                            LIMIT 1;",
                        new { SubCode = supplierCode.Trim() }
                    );
                    // A key stored as the asterisk string is treated as absent, the same way as in
                    // the query-string check.
                    if (!string.IsNullOrWhiteSpace(linkedDepotKey) && linkedDepotKey.Trim() != "********")
                    {
                        resolvedKey = DecryptPremiValueIfNeeded(linkedDepotKey);
                    }
                }

            }
            catch
            {
                // Ignore query exceptions
            }
        }

        // Fallback 2: Look up key from relational apiserverschild subaccounts
        if (string.IsNullOrWhiteSpace(resolvedKey) && !string.IsNullOrWhiteSpace(supplierCode))
        {
            try
            {
                // The row is read as dynamic through SELECT * so that whichever key column the
                // table has can be probed by name below.
                var relRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT * FROM apiserverschild
                        WHERE apiserverno = 9 AND TRIM(subcontractorno) = @SubCode
                        LIMIT 1;",
                    new { SubCode = supplierCode.Trim() }
                );
                // Dapper's dynamic rows can be cast to IDictionary<string, object>. When no row
                // matches, relRow is null, the cast gives null, and this source is skipped.
                var relDict = relRow as System.Collections.Generic.IDictionary<string, object>;
                if (relDict != null)
                {
                    // Columns are tried in this order. The first one that is present, non-blank,
                    // and still non-blank after DecryptPremiValueIfNeeded wins.
                    string[] possibleKeyColumns = new[] { "apikey", "ApiKey", "apipassword", "token" };
                    foreach (var col in possibleKeyColumns)
                    {
                        if (relDict.TryGetValue(col, out var val) && val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                        {
                            resolvedKey = DecryptPremiValueIfNeeded(val.ToString());
                            if (!string.IsNullOrWhiteSpace(resolvedKey)) break;
                        }
                    }
                }
            }
            catch { }

            // This step is reached only when the apiserverschild lookup threw, found no row, or
            // gave no usable column. The same probing then runs against supplierapiaccessinfo,
            // matched on crnumber.
            if (string.IsNullOrWhiteSpace(resolvedKey))
            {
                try
                {
                    var accRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT * FROM supplierapiaccessinfo
                            WHERE apitype = 9 AND TRIM(crnumber) = @SubCode
                            LIMIT 1;",
                        new { SubCode = supplierCode.Trim() }
                    );
                    var accDict = accRow as System.Collections.Generic.IDictionary<string, object>;
                    if (accDict != null)
                    {
                        string[] possibleAccKeyColumns = new[] { "apikey", "ApiKey", "token", "password" };
                        foreach (var col in possibleAccKeyColumns)
                        {
                            if (accDict.TryGetValue(col, out var val) && val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                            {
                                resolvedKey = DecryptPremiValueIfNeeded(val.ToString());
                                if (!string.IsNullOrWhiteSpace(resolvedKey)) break;
                            }
                        }
                    }
                }
                catch { }
            }
        }

        // Fallback 3: any configured depot key on the system
        if (string.IsNullOrWhiteSpace(resolvedKey))
        {
            try
            {
                // This is the last resort, and it also covers the case where supplierCode is
                // blank. It takes any depot with a non-blank key, preferring bbsoftlink = 'Y' and
                // then the lowest DEPOTCODE.
                var anyDepotKey = await connection.QueryFirstOrDefaultAsync<string>(
                    @"
                        SELECT bbsoftAPIKey FROM diesel_depots
                        WHERE COALESCE(TRIM(bbsoftAPIKey), '') <> ''
                        ORDER BY (CASE WHEN COALESCE(bbsoftlink, 'N') = 'Y' THEN 0 ELSE 1 END), DEPOTCODE ASC
                        LIMIT 1;"
                );
                if (!string.IsNullOrWhiteSpace(anyDepotKey) && anyDepotKey.Trim() != "********")
                {
                    resolvedKey = DecryptPremiValueIfNeeded(anyDepotKey);
                }
            }
            catch { }
        }

        // Always fallback to central registry for the Base URL
        try
        {
            // This runs whichever key source was used. A failure here leaves baseUrl empty, which
            // produces the not-configured message below.
            var row = await connection.QueryFirstOrDefaultAsync<dynamic>(@"SELECT apiurl, apikey, apipassword FROM apiservers WHERE apino = 9 LIMIT 1;");
            if (row != null)
            {
                string rawUrl = Convert.ToString(row.apiurl ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(rawUrl) && !rawUrl.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase) && !rawUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase))
                {
                    if (!rawUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !rawUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        rawUrl = "https://" + rawUrl;
                    }
                    rawUrl = rawUrl.TrimEnd('/');
                    if (rawUrl.EndsWith("/Product", StringComparison.OrdinalIgnoreCase))
                    {
                        rawUrl = rawUrl.Substring(0, rawUrl.Length - "/Product".Length).TrimEnd('/');
                    }
                    baseUrl = rawUrl;
                }
            }
        }
        catch { }

        // The URL check comes before the key check, so when both are missing the caller sees the
        // URL message.
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return Ok(new { success = false, message = "BB Soft API URL is not configured in apiservers (apino = 9). Please configure the API URL under System Parameters -> API Connections -> BB Soft." });
        }
        if (string.IsNullOrWhiteSpace(resolvedKey))
        {
            return Ok(new { success = false, message = "BB Soft API Key is not configured on this depot. Please enter the depot's BB Soft API Key in the API Key field below." });
        }

        // The shared _fallbackHttpClient is used when the factory field is null or returns no
        // client.
        var http = _httpClientFactory?.CreateClient() ?? _fallbackHttpClient;

        // Try the exact product endpoint path
        string productUrl = baseUrl + "/Product";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, productUrl);
            req.Headers.TryAddWithoutValidation("X-API-KEY", resolvedKey);
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            // HttpContext.RequestAborted cancels the call if the client disconnects, and the
            // resulting exception lands in the outer catch.
            var resp = await http.SendAsync(req, HttpContext.RequestAborted);

            // Retry with /api prefix if 404
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound && !baseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                resp.Dispose();
                productUrl = baseUrl + "/api/Product";

                using var retryReq = new HttpRequestMessage(HttpMethod.Get, productUrl);
                retryReq.Headers.TryAddWithoutValidation("X-API-KEY", resolvedKey);
                retryReq.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                resp = await http.SendAsync(retryReq, HttpContext.RequestAborted);
            }

            using (resp)
            {
                // The body is read before the status checks. productUrl names whichever attempt
                // produced resp, and the messages below report it.
                var bodyText = (await resp.Content.ReadAsStringAsync(HttpContext.RequestAborted)).Trim();

                // Check auth errors — explicitly check and return with status code detail
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    // 401 and 403 get their own message. Any other non-success code, including a
                    // second 404 from the /api retry, falls through to the generic message.
                    return Ok(new {
                        success = false,
                        message = $"BB Soft authentication failed (HTTP {(int)resp.StatusCode}) at '{productUrl}': Invalid X-API-KEY."
                    });
                }
                if (!resp.IsSuccessStatusCode)
                {
                    return Ok(new {
                        success = false,
                        message = $"BB Soft Product endpoint returned HTTP {(int)resp.StatusCode} at '{productUrl}'."
                    });
                }

                // Parse the product list
                var parsedProducts = new List<(int Id, string Code, string Description)>();
                // Invalid JSON makes Parse throw, and the outer catch turns that into a failure
                // message before anything is written to the database.
                using (var doc = System.Text.Json.JsonDocument.Parse(bodyText))
                {
                    System.Text.Json.JsonElement productsArray = default;
                    bool foundArray = false;

                    // The code accepts either a bare array, or an object holding the array under
                    // data or products in any casing. The first such property whose value is an
                    // array is used; any other shape leaves parsedProducts empty, and the sync
                    // still reports success with count 0.
                    if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        productsArray = doc.RootElement;
                        foundArray = true;
                    }
                    else if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        foreach (var prop in doc.RootElement.EnumerateObject())
                        {
                            if (string.Equals(prop.Name, "data", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(prop.Name, "products", StringComparison.OrdinalIgnoreCase))
                            {
                                if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
                                {
                                    productsArray = prop.Value;
                                    foundArray = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (foundArray)
                    {
                        // Entries in the array that are not objects are skipped.
                        foreach (var item in productsArray.EnumerateArray())
                        {
                            if (item.ValueKind == System.Text.Json.JsonValueKind.Object)
                            {
                                int id = 0;
                                string code = string.Empty;
                                string desc = string.Empty;

                                // Each field has several accepted names. When an item carries more
                                // than one of them, the one enumerated last overwrites the earlier
                                // values.
                                foreach (var prop in item.EnumerateObject())
                                {
                                    if (string.Equals(prop.Name, "id", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(prop.Name, "productid", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // ToString gives the raw text for numbers and the content
                                        // for strings, so both 12 and "12" parse. A non-integer
                                        // such as 12.5 fails and sets id to 0.
                                        int.TryParse(prop.Value.ToString(), out id);
                                    }
                                    else if (string.Equals(prop.Name, "product_code", StringComparison.OrdinalIgnoreCase) ||
                                             string.Equals(prop.Name, "code", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Non-string values are kept as their raw JSON text, so a
                                        // numeric code of 101 becomes "101".
                                        code = (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String ? prop.Value.GetString() ?? "" : prop.Value.ToString()).Trim();
                                    }
                                    else if (string.Equals(prop.Name, "product_description", StringComparison.OrdinalIgnoreCase) ||
                                             string.Equals(prop.Name, "description", StringComparison.OrdinalIgnoreCase) ||
                                             string.Equals(prop.Name, "name", StringComparison.OrdinalIgnoreCase))
                                    {
                                        desc = (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String ? prop.Value.GetString() ?? "" : prop.Value.ToString()).Trim();
                                    }
                                }

                                // An item is kept only when it has a positive id and at least one
                                // of code or description.
                                if (id > 0 && (!string.IsNullOrWhiteSpace(desc) || !string.IsNullOrWhiteSpace(code)))
                                {
                                    // When the description is blank, the code stands in for it;
                                    // for example, an item with id 5 and code D50 is stored with
                                    // description D50.
                                    parsedProducts.Add((id, code, string.IsNullOrWhiteSpace(desc) ? code : desc));
                                }
                            }
                        }
                    }
                }

                // Parse successful — create the product table if needed
                await connection.ExecuteAsync(@"
                        CREATE TABLE IF NOT EXISTS bbsoft_products (
                            productid INT NOT NULL PRIMARY KEY,
                            product_code VARCHAR(20) DEFAULT '',
                            product_description VARCHAR(45) DEFAULT ''
                        );");

                // Every upserted product is counted, whether its row was inserted or updated.
                // Duplicate ids in one response are each counted, and the last one's values
                // remain.
                int syncedCount = 0;
                foreach (var prod in parsedProducts)
                {
                    var id = prod.Id;
                    var code = prod.Code;
                    var desc = prod.Description;

                    // Values are cut to the column widths of the table created above; for example,
                    // a 50-character description keeps only its first 45 characters.
                    var codeTrunc = code.Length > 20 ? code.Substring(0, 20) : code;
                    var descTrunc = desc.Length > 45 ? desc.Substring(0, 45) : desc;

                    // ON DUPLICATE KEY UPDATE makes this an upsert keyed on productid. Rows that
                    // BB Soft no longer returns are left in the table.
                    await connection.ExecuteAsync(@"
                        INSERT INTO bbsoft_products (productid, product_code, product_description)
                        VALUES (@Id, @Code, @Desc)
                        ON DUPLICATE KEY UPDATE product_code = VALUES(product_code), product_description = VALUES(product_description);",
                        new { Id = id, Code = codeTrunc, Desc = descTrunc }
                    );
                    syncedCount++;
                }

                // This reads the whole table, so the response lists products from earlier syncs as
                // well as this run's, sorted by description.
                var catalog = await connection.QueryAsync<dynamic>(@"
                        SELECT productid AS ProductCode, product_description AS ProductName, product_code AS CodeStr
                        FROM bbsoft_products
                        ORDER BY product_description ASC"
                );

                // ProductCode in the response carries the numeric productid as a string, and
                // CodeStr carries product_code. Nulls become empty strings.
                var formatted = catalog.Select(i => new { ProductCode = i.ProductCode?.ToString() ?? "", ProductName = i.ProductName?.ToString() ?? "", CodeStr = i.CodeStr?.ToString() ?? "" }).ToList();
                return Ok(new { success = true, count = syncedCount, products = formatted, message = $"Successfully synced {syncedCount} fuel products from BB Soft API." });
            }
        }
        catch (Exception ex)
        {
            // Network, cancellation, JSON and database errors raised from the request onward all
            // end here, and the exception message is reported with success set to false.
            return Ok(new { success = false, message = "Failed to fetch catalog from BB Soft API: " + ex.Message });
        }
    }
}
