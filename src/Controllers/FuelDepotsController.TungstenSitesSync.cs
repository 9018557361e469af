/*
 * Fetches a fuel-vendor site list from an external HTTP API and mirrors it into a local
 * tungstendepots table. SyncFromTungsten first builds credentials and a base URL from the
 * apiservers row numbered 13. A matching apiserverschild row can then replace the key. It requests
 * a bearer token, calls the sites endpoint with that token and key, and upserts each parsed site.
 * One database connection opened at the start serves the configuration reads, the table creation,
 * the upserts and the final read-back, and every outcome comes back as HTTP 200 with a success
 * flag and a message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Dapper;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelDepotsController : ControllerBase
{
    /// <summary>
    /// supplierCode selects an optional child configuration; a blank or whitespace value leaves the
    /// parent row's key in force.
    /// </summary>
    [HttpPost("gentoken-sites/{supplierCode}")]
    public async Task<IActionResult> SyncFromTungsten(string? supplierCode = null)
    {
        // The connection is disposed when the method returns on any path, including the early Ok
        // results.
        using var db = _dbConnectionFactory.CreateConnection();
        // A configured base URL is used before the hard-coded default, and either can later be
        // replaced by the apiurl column.
        string apiUrl = _config["ExternalApis:KeyFleet"] ?? "https://keyfleet.co.za/Api/TungstenApiExternal";
        string apiUser = string.Empty;
        string apiPassword = string.Empty;
        string finalApiKey = string.Empty; // This will hold our STID

        // 1. Read Global Tungsten API Configuration First
        try
        {
            // Only the first apiservers row with apino 13 is read; with no row, all three
            // credentials stay empty and the check further down returns a failure.
            var apiRow = await db.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT apiurl, apiuser, apipassword, apikey, apiaccount FROM apiservers WHERE apino = 13 LIMIT 1;");

            if (apiRow != null)
            {
                apiUser = Convert.ToString(apiRow.apiuser ?? "").Trim();
                // Password and key are passed through DecryptPremiValueIfNeeded, while the user
                // name is only trimmed.
                apiPassword = DecryptPremiValueIfNeeded(Convert.ToString(apiRow.apipassword ?? ""));
                
                string dbKey = DecryptPremiValueIfNeeded(Convert.ToString(apiRow.apikey ?? ""));
                string dbAcct = Convert.ToString(apiRow.apiaccount ?? "").Trim();
                // The processed apikey is preferred, and apiaccount is used only when that result
                // is blank.
                finalApiKey = !string.IsNullOrWhiteSpace(dbKey) ? dbKey : dbAcct;

                string registryUrl = Convert.ToString(apiRow.apiurl ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(registryUrl) && 
                    !registryUrl.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase) && 
                    !registryUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase))
                {
                    if (!registryUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && 
                        !registryUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        registryUrl = "https://" + registryUrl;
                    }
                    // Trailing slashes are removed so the endpoint paths appended later start with
                    // a single slash.
                    apiUrl = registryUrl.TrimEnd('/');
                }
            }
        }
        catch { /* Ignore database read exceptions, rely on fallbacks */ }

        // 2. Override with Child Router settings ONLY if a valid Sub-Code is supplied
        if (!string.IsNullOrWhiteSpace(supplierCode))
        {
            try 
            {
                // The trimmed supplier code is compared with trimmed subcontractorno, so
                // surrounding spaces on either side do not prevent a match.
                var childRow = await db.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT * FROM apiserverschild
                        WHERE apiserverno = 13 AND TRIM(subcontractorno) = @SubCode
                        LIMIT 1;", new { SubCode = supplierCode.Trim() });
                
                if (childRow != null)
                {
                    // Dapper's dynamic rows can be read as IDictionary<string, object>, which lets
                    // the loop probe column names that may be absent without throwing.
                    var dict = childRow as IDictionary<string, object>;
                    if (dict != null)
                    {
                        // Candidates are tried in this order, and the first that is non-blank both
                        // before and after DecryptPremiValueIfNeeded replaces the parent key; if
                        // none qualifies, the parent key stays.
                        foreach (var key in new[] { "apikey", "ApiKey", "apiaccountno" })
                        {
                            if (dict.TryGetValue(key, out var val) && val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                            {
                                string rawStid = val.ToString()!;
                                string cleanStid = DecryptPremiValueIfNeeded(rawStid);
                                if (!string.IsNullOrWhiteSpace(cleanStid))
                                {
                                    finalApiKey = cleanStid;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        // This check is reached even when a configuration query threw, since both catches fall
        // through with whatever values were set before the failure.
        if (string.IsNullOrWhiteSpace(apiUser) || string.IsNullOrWhiteSpace(apiPassword) || string.IsNullOrWhiteSpace(finalApiKey))
        {
            return Ok(new { success = false, message = "Tungsten API Username, Password, and ST-ID / API Key are required. Please configure them under System Parameters -> API Connections -> Tungsten." });
        }

        // A factory client is used when a factory is available, otherwise the fallback instance.
        var httpClient = _httpClientFactory?.CreateClient() ?? _fallbackHttpClient;

        try
        {
            // Step 1: Authenticate to get Bearer Token via POST body JSON
            string tokenUrl = $"{apiUrl}/Auth/GenerateToken";

            // The token request sends the key in x-api-key and the credentials as a JSON body with
            // UserName and Password properties.
            using var tokenRequest = new HttpRequestMessage(HttpMethod.Post, tokenUrl);
            tokenRequest.Headers.TryAddWithoutValidation("Accept", "application/json");
            tokenRequest.Headers.TryAddWithoutValidation("x-api-key", finalApiKey);
            tokenRequest.Content = new StringContent(
                JsonSerializer.Serialize(new { UserName = apiUser, Password = apiPassword }), 
                System.Text.Encoding.UTF8, 
                "application/json"
            );

            // Both HTTP calls use HttpContext.RequestAborted, so a client disconnect cancels them
            // and the resulting exception lands in the outer catch.
            using var tokenResponse = await httpClient.SendAsync(tokenRequest, HttpContext.RequestAborted);
            var tokenContentRaw = await tokenResponse.Content.ReadAsStringAsync(HttpContext.RequestAborted);
            string tokenContent = tokenContentRaw.Trim();

            // A failing status reports only the code and base URL, not the response body.
            if (!tokenResponse.IsSuccessStatusCode)
            {
                return Ok(new { 
                    success = false, 
                    message = $"Tungsten token request failed (HTTP {(int)tokenResponse.StatusCode}) at '{apiUrl}'." 
                });
            }

            string token = string.Empty;
            // A body that is not JSON makes Parse throw, which the outer catch turns into a
            // failure message.
            using (var doc = JsonDocument.Parse(tokenContent))
            {
                // The first property named Token, ignoring case, is taken; a root that is not an
                // object makes EnumerateObject throw.
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (string.Equals(prop.Name, "Token", StringComparison.OrdinalIgnoreCase))
                    {
                        // A JSON null gives null from GetString and ends as an empty token, which
                        // the next check rejects.
                        token = (prop.Value.GetString() ?? prop.Value.ToString() ?? string.Empty).Trim();
                        break;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(token))
            {
                return Ok(new { success = false, message = "Tungsten authentication did not return a valid session token." });
            }

            // Step 2: Fetch physical sites using the Getsites endpoint with STID in query string
            string sitesUrl = $"{apiUrl}/FuelVendor/GetFuelVendorSites?stid={Uri.EscapeDataString(finalApiKey)}";

            // The key is sent twice, escaped in the stid query value and unescaped in the
            // x-api-key header.
            using var sitesRequest = new HttpRequestMessage(HttpMethod.Get, sitesUrl);
            sitesRequest.Headers.TryAddWithoutValidation("Accept", "application/json");
            // A token already starting with Bearer is used as is, otherwise the prefix is added,
            // so neither form ends up doubled.
            sitesRequest.Headers.TryAddWithoutValidation("Authorization", 
                token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? token : $"Bearer {token}");
            sitesRequest.Headers.TryAddWithoutValidation("x-api-key", finalApiKey);

            using var sitesResponse = await httpClient.SendAsync(sitesRequest, HttpContext.RequestAborted);
            var sitesContentRaw = await sitesResponse.Content.ReadAsStringAsync(HttpContext.RequestAborted);
            string sitesContent = sitesContentRaw.Trim();

            if (!sitesResponse.IsSuccessStatusCode)
            {
                return Ok(new { 
                    success = false, 
                    message = $"Tungsten GetFuelVendorSites returned HTTP {(int)sitesResponse.StatusCode} for the configured ST-ID." 
                });
            }

            // Step 3: Parse dynamic JSON response
            var fetchedSites = new List<(int Id, string Name)>();

            // Either a bare array root or an object holding the array under Data, Sites, Depots or
            // Result is accepted, and the first such property in document order is used.
            using (var doc = JsonDocument.Parse(sitesContent))
            {
                JsonElement arrayElement = default;
                bool foundArray = false;

                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    arrayElement = doc.RootElement;
                    foundArray = true;
                }
                else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        if ((string.Equals(prop.Name, "Data", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(prop.Name, "Sites", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(prop.Name, "Depots", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(prop.Name, "Result", StringComparison.OrdinalIgnoreCase)) &&
                            prop.Value.ValueKind == JsonValueKind.Array)
                        {
                            arrayElement = prop.Value;
                            foundArray = true;
                            break;
                        }
                    }
                }

                // With no array found, fetchedSites stays empty, the table is still created and
                // the reply reports zero synced.
                if (foundArray)
                {
                    foreach (var item in arrayElement.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.Object)
                        {
                            int id = 0;
                            string name = string.Empty;

                            foreach (var prop in item.EnumerateObject())
                            {
                                // The id is parsed from the value's text, so both 42 and "42" give
                                // 42, while a failed parse resets id to 0. If several id keys
                                // appear, the last one wins.
                                if (string.Equals(prop.Name, "ID", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(prop.Name, "SiteId", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(prop.Name, "depotid", StringComparison.OrdinalIgnoreCase))
                                {
                                    int.TryParse(prop.Value.ToString(), out id);
                                }
                                else if (string.Equals(prop.Name, "SiteName", StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(prop.Name, "VendorName", StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(prop.Name, "Name", StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(prop.Name, "depotname", StringComparison.OrdinalIgnoreCase))
                                {
                                    // A string value is read unquoted, while other kinds use their
                                    // JSON text; as with the id, a later matching key overwrites
                                    // an earlier one.
                                    name = (prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : prop.Value.ToString()).Trim();
                                }
                            }

                            // Items without a positive id or a non-blank name are dropped without
                            // any message.
                            if (id > 0 && !string.IsNullOrWhiteSpace(name))
                            {
                                fetchedSites.Add((id, name));
                            }
                        }
                    }
                }
            }

            // The table is created on demand so the upserts work on a database where it was never
            // set up.
            await db.ExecuteAsync(@"
                    CREATE TABLE IF NOT EXISTS tungstendepots (
                        depotid INT NOT NULL PRIMARY KEY,
                        depotname VARCHAR(150) DEFAULT ''
                    );");

            int count = 0;
            foreach (var (id, name) in fetchedSites)
            {
                // Names are cut to the column's 150-character limit, so a 160-character name keeps
                // its first 150.
                string safeName = name.Length > 150 ? name.Substring(0, 150) : name;
                // An existing depotid gets its name replaced; duplicate ids in the feed are each
                // written, and the later one's name stays.
                await db.ExecuteAsync(@"
                    INSERT INTO tungstendepots (depotid, depotname)
                    VALUES (@Id, @Name)
                    ON DUPLICATE KEY UPDATE depotname = VALUES(depotname);",
                    new { Id = id, Name = safeName });
                // count tallies upserts sent, including repeated and unchanged rows, not distinct
                // new depots.
                count++;
            }

            // Fetch all depots to return to frontend
            var allDepots = await db.QueryAsync<dynamic>(@"
                    SELECT depotid AS DepotCode, depotname AS DepotName
                    FROM tungstendepots
                    ORDER BY depotname ASC");

            // The reply lists the whole table, so depots stored by earlier syncs that are no
            // longer in the feed still appear; null codes or names become empty strings.
            var depotList = allDepots.Select(i => new
            {
                DepotCode = i.DepotCode?.ToString() ?? "",
                DepotName = i.DepotName?.ToString() ?? ""
            }).ToList();

            return Ok(new { 
                success = true, 
                synced = count, 
                depots = depotList,
                message = $"Successfully synced {count} depots from Tungsten API."
            });
        }
        catch (Exception ex)
        {
            // Network, JSON and database errors after the credential check end here as a 200 reply
            // that carries the exception message.
            return Ok(new { success = false, message = $"Failed to fetch depots from Tungsten API: {ex.Message}" });
        }
    }
}
