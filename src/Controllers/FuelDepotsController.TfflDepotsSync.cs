/*
 * Fetches a depot list from an external HTTP API, upserts it into a local MySQL table and returns
 * the whole table. The API key is looked up in order: a supplier row in apiserverschild, then a
 * row in supplierapiaccessinfo, then the parent row in apiservers. That parent row can also
 * replace the base URL. The JSON response is read loosely into id, name and location tuples and
 * written in batches of 100. The table is then read back sorted by name, and every failure is
 * returned as HTTP 200 with success false and an error text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using MySqlConnector;
using System.Security.Cryptography;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : ControllerBase
    {
        /// <summary>
        /// supplierCode is optional. Without it the supplier lookups are skipped and only the
        /// parent apiservers row can supply the key.
        /// </summary>
        [HttpPost("sync/tffl-depots")]
        public async Task<IActionResult> SyncTfflDepots([FromQuery] string? supplierCode = null)
        {
            // One connection serves the key lookups, table creation, upserts and the final read,
            // and it is disposed when the method returns.
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // Configured base URL, used unless a usable apiurl is found in apiservers below.
            var baseUrl = _config["ExternalApis:Tffl"] ?? "https://tffl-api.co.za/api/external";
            var apiKey = string.Empty;

            // 1. Lookup target subcontractor apikey if supplierCode is provided
            if (!string.IsNullOrWhiteSpace(supplierCode))
            {
                // If this query fails, the error is swallowed and apiKey stays blank, so the
                // supplierapiaccessinfo lookup below still runs.
                try
                {
                    var matchedSub = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT * FROM apiserverschild
                        WHERE apiserverno = 6 AND TRIM(subcontractorno) = @SubCode
                        LIMIT 1;", new { SubCode = supplierCode.Trim() });
                        
                    if (matchedSub != null)
                    {
                        // Dapper's dynamic rows implement IDictionary<string, object>, which lets
                        // columns be probed by name without knowing the schema.
                        var dict = matchedSub as IDictionary<string, object>;
                        if (dict != null)
                        {
                            // Candidate columns are tried in order, and the first whose value is
                            // still non-blank after DecryptPremiValueIfNeeded is used. If a value
                            // turns blank there, the loop moves on to the next column.
                            string[] apiKeyCandidates = { "apikey", "ApiKey", "apipassword", "apiaccountno", "token" };
                            foreach (var c in apiKeyCandidates)
                            {
                                if (dict.TryGetValue(c, out var val) && val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                                {
                                    apiKey = DecryptPremiValueIfNeeded(val.ToString()!);
                                    if (!string.IsNullOrWhiteSpace(apiKey)) break;
                                }
                            }
                        }
                    }
                }
                catch { }

                // Reached only when the apiserverschild row was missing, failed, or gave no usable
                // key.
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    try
                    {
                        var matchedLegacy = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT * FROM supplierapiaccessinfo
                            WHERE apitype = 6 AND TRIM(crnumber) = @SubCode
                            LIMIT 1;", new { SubCode = supplierCode.Trim() });

                        if (matchedLegacy != null)
                        {
                            var dict = matchedLegacy as IDictionary<string, object>;
                            if (dict != null)
                            {
                                // This table is probed with its own candidate list, which includes
                                // password but not apipassword or apiaccountno.
                                string[] apiKeyCandidates = { "apikey", "ApiKey", "token", "password" };
                                foreach (var c in apiKeyCandidates)
                                {
                                    if (dict.TryGetValue(c, out var val) && val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                                    {
                                        apiKey = DecryptPremiValueIfNeeded(val.ToString()!);
                                        if (!string.IsNullOrWhiteSpace(apiKey)) break;
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // 2. Fallback to Global Parent
            try
            {
                // The parent row is always queried, even when a key was already found, because it
                // is also the source of the base URL.
                var parentConfig = await connection.QueryFirstOrDefaultAsync<dynamic>(@"SELECT apiurl, apikey, apipassword FROM apiservers WHERE apino = 6 LIMIT 1;");
                if (parentConfig != null)
                {
                    // The parent key is used only when neither supplier source produced one. Its
                    // apikey is preferred over apipassword, and both may come out blank.
                    if (string.IsNullOrWhiteSpace(apiKey))
                    {
                        var pApi = DecryptPremiValueIfNeeded(parentConfig.apikey != null ? Convert.ToString(parentConfig.apikey) ?? "" : "");
                        string pPass = DecryptPremiValueIfNeeded(parentConfig.apipassword != null ? Convert.ToString(parentConfig.apipassword) ?? "" : "");
                        apiKey = !string.IsNullOrWhiteSpace(pApi) ? pApi : pPass;
                    }

                    string dbUrl = (parentConfig.apiurl != null ? Convert.ToString(parentConfig.apiurl) ?? "" : "").Trim();
                    if (!string.IsNullOrWhiteSpace(dbUrl) && !dbUrl.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase) && !dbUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!dbUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !dbUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        {
                            dbUrl = "https://" + dbUrl;
                        }
                        dbUrl = dbUrl.TrimEnd('/');
                        if (dbUrl.EndsWith("/depots", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only one trailing /depots or /orders segment is removed, so the
                            // /depots appended below is not doubled.
                            dbUrl = dbUrl.Substring(0, dbUrl.Length - "/depots".Length).TrimEnd('/');
                        }
                        else if (dbUrl.EndsWith("/orders", StringComparison.OrdinalIgnoreCase))
                        {
                            dbUrl = dbUrl.Substring(0, dbUrl.Length - "/orders".Length).TrimEnd('/');
                        }
                        baseUrl = dbUrl;
                    }
                }
            }
            catch { }

            // No key from any source means no outbound call is made.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return Ok(new { success = false, error = "TFFL API Key is not configured. Please configure it under System Parameters -> API Connections -> TFFL Fuel Order." });
            }

            // The fallback client is used when no factory is available.
            var client = _httpClientFactory?.CreateClient() ?? _fallbackHttpClient;
            // A base URL taken from the database has no trailing slash here; a configured one is
            // appended as it stands.
            var depotsUrl = baseUrl + "/depots";
            
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, depotsUrl);
                req.Headers.TryAddWithoutValidation("x-api-key", apiKey);
                req.Headers.TryAddWithoutValidation("Accept", "application/json");

                // RequestAborted cancels the outbound call if the caller disconnects. The
                // resulting exception is caught by the outer handler.
                using var resp = await client.SendAsync(req, HttpContext.RequestAborted);
                var respBody = await resp.Content.ReadAsStringAsync(HttpContext.RequestAborted);

                // Checked before the general status test so an authentication failure gets its own
                // message.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    return Ok(new { success = false, error = $"TFFL authentication failed (HTTP {(int)resp.StatusCode}) at '{depotsUrl}': Invalid or inactive x-api-key." });
                }

                if (!resp.IsSuccessStatusCode)
                {
                    return Ok(new { success = false, error = $"TFFL Depots endpoint returned HTTP {(int)resp.StatusCode} at '{depotsUrl}'." });
                }

                // Parse TFFL response
                var parsedDepots = new List<(int Id, string Name, string Location)>();
                // Invalid JSON throws here and ends in the outer catch.
                using var jsonDoc = JsonDocument.Parse(respBody);
                
                JsonElement depotsElem = default;
                bool foundDepots = false;
                
                // Two response shapes are accepted: a bare array, or an object whose first "data"
                // or "depots" property (any case) holding an array supplies the list. Any other
                // shape parses nothing, yet the method still reports success with a count of 0.
                if (jsonDoc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    depotsElem = jsonDoc.RootElement;
                    foundDepots = true;
                }
                else if (jsonDoc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in jsonDoc.RootElement.EnumerateObject())
                    {
                        if (string.Equals(p.Name, "data", StringComparison.OrdinalIgnoreCase) || string.Equals(p.Name, "depots", StringComparison.OrdinalIgnoreCase))
                        {
                            if (p.Value.ValueKind == JsonValueKind.Array)
                            {
                                depotsElem = p.Value;
                                foundDepots = true;
                                break;
                            }
                        }
                    }
                }

                if (foundDepots)
                {
                    foreach (var dElem in depotsElem.EnumerateArray())
                    {
                        if (dElem.ValueKind == JsonValueKind.Object)
                        {
                            // These defaults cause an item that lacks an id or a name to be
                            // dropped below.
                            int dId = 0;
                            string dName = string.Empty;
                            string dLoc = string.Empty;

                            foreach (var dProp in dElem.EnumerateObject())
                            {
                                if (string.Equals(dProp.Name, "id", StringComparison.OrdinalIgnoreCase) || 
                                    string.Equals(dProp.Name, "depotId", StringComparison.OrdinalIgnoreCase) || 
                                    string.Equals(dProp.Name, "tffl_depot_id", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The id is parsed from its text form, so both 12 and "12"
                                    // work. A value like "12.5" or "abc" makes TryParse set dId to
                                    // 0. When an object has several id-like properties, the last
                                    // one in document order wins.
                                    int.TryParse(dProp.Value.ToString(), out dId);
                                }
                                else if (string.Equals(dProp.Name, "name", StringComparison.OrdinalIgnoreCase) || 
                                         string.Equals(dProp.Name, "depotName", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Values that are not strings keep their raw JSON text, for
                                    // example a number or an object.
                                    dName = dProp.Value.ValueKind == JsonValueKind.String ? dProp.Value.GetString() ?? "" : dProp.Value.ToString();
                                    dName = dName.Trim();
                                }
                                else if (string.Equals(dProp.Name, "location", StringComparison.OrdinalIgnoreCase) || 
                                         string.Equals(dProp.Name, "address", StringComparison.OrdinalIgnoreCase))
                                {
                                    dLoc = dProp.Value.ValueKind == JsonValueKind.String ? dProp.Value.GetString() ?? "" : dProp.Value.ToString();
                                    dLoc = dLoc.Trim();
                                }
                            }

                            // A row is kept only with a positive id and a non-blank name.
                            // Duplicate ids are all kept, and within one batch the later row's
                            // values win through the duplicate-key update.
                            if (dId > 0 && !string.IsNullOrWhiteSpace(dName))
                            {
                                parsedDepots.Add((dId, dName, dLoc));
                            }
                        }
                    }
                }

                // Create depot table if it does not exist
                await connection.ExecuteAsync(@"
                    CREATE TABLE IF NOT EXISTS tffl_depots (
                        tffl_depot_id INT NOT NULL PRIMARY KEY,
                        tffl_depot_name VARCHAR(100) DEFAULT '',
                        tffl_depot_location VARCHAR(100) DEFAULT ''
                    );");

                // Counts parsed rows sent to the database, not rows actually inserted or changed.
                int syncedCount = 0;
                // Batch insert/replace using ON DUPLICATE KEY UPDATE
                int offset = 0;
                // Example: 250 depots run as batches of 100, 100 and 50 at offsets 0, 100 and 200,
                // and the loop stops at offset 300.
                while (offset < parsedDepots.Count)
                {
                    var chunk = parsedDepots.Skip(offset).Take(100).ToList();
                    var batchSql = new System.Text.StringBuilder("INSERT INTO tffl_depots (tffl_depot_id, tffl_depot_name, tffl_depot_location) VALUES ");
                    // A fresh parameter set per batch lets the indexed names @Id0, @Name0 and so
                    // on restart at 0 in each chunk.
                    var p = new Dapper.DynamicParameters();

                    for (int i = 0; i < chunk.Count; i++)
                    {
                        if (i > 0) batchSql.Append(", ");
                        batchSql.Append($"(@Id{i}, @Name{i}, @Loc{i})");

                        // Cuts name and location to 100 characters to fit the VARCHAR(100)
                        // columns.
                        var safeName = chunk[i].Name.Length > 100 ? chunk[i].Name.Substring(0, 100) : chunk[i].Name;
                        var safeLoc = chunk[i].Location.Length > 100 ? chunk[i].Location.Substring(0, 100) : chunk[i].Location;

                        p.Add($"Id{i}", chunk[i].Id);
                        p.Add($"Name{i}", safeName);
                        p.Add($"Loc{i}", safeLoc);
                    }

                    // Existing ids get the new name and location. Rows already in the table but
                    // absent from this response are left untouched.
                    batchSql.Append(" ON DUPLICATE KEY UPDATE tffl_depot_name = VALUES(tffl_depot_name), tffl_depot_location = VALUES(tffl_depot_location);");

                    await connection.ExecuteAsync(batchSql.ToString(), p);
                    syncedCount += chunk.Count;
                    offset += 100;
                }

                // Return all depots from local table
                var savedDepots = await connection.QueryAsync<dynamic>(@"
                    SELECT tffl_depot_id AS DepotCode, tffl_depot_name AS DepotName, COALESCE(tffl_depot_location, '') AS Location
                    FROM tffl_depots
                    ORDER BY tffl_depot_name ASC");

                // The read covers every stored depot, including those from earlier syncs. Each
                // column is turned into a string, with null becoming empty.
                var depotsList = savedDepots.Select(i => new 
                {
                    DepotCode = i.DepotCode?.ToString() ?? "",
                    DepotName = i.DepotName?.ToString() ?? "",
                    Location = i.Location?.ToString() ?? ""
                }).ToList();

                // syncedCount can be lower than the number of depots returned, because the table
                // also holds older rows.
                return Ok(new
                {
                    success = true,
                    syncedCount = syncedCount,
                    depots = depotsList,
                    message = $"Successfully synced {syncedCount} depots from TFFL API."
                });
            }
            catch (Exception ex)
            {
                // Lookups, HTTP, JSON and database errors, and cancellation, all end here as a 200
                // response carrying the exception message.
                return Ok(new { success = false, error = "Failed to fetch depots from TFFL API: " + ex.Message });
            }
        }
    }
}
