/*
 * Fetches the depot list from an external depot API, mirrors it into a local table, and returns
 * the stored registry. The single action resolves a bearer key from up to three database sources
 * in a fixed order, and the last source can also replace the base URL. It then calls GET on the
 * base URL plus /depots, reads id/name pairs from a loosely shaped JSON body and upserts each
 * pair. One database connection serves every query and is disposed in the finally block. Handled
 * failures are reported as HTTP 200 with success set to false and a message, not as error status
 * codes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : ControllerBase
    {
        /// <summary>
        /// Pulls the depot registry from the Depot Flow /depots endpoint and stores it locally.
        /// </summary>
        [HttpPost("sync/depotflow-depots")]
        public async Task<IActionResult> SyncDepotFlowDepots([FromQuery] string? supplierCode = null)
        {
            // The connection is created before any lookup and shared by all reads and writes
            // below; the outer finally disposes it however the method exits, including the early
            // returns.
            var connection = _dbConnectionFactory.CreateConnection();

            // 1. Resolve configured Depot Flow API connection/credentials
            string baseUrl = _config["ExternalApis:DepotFlow"] ?? "https://api.depotflow.co.za";
            // Stays empty until a lookup below yields a non-empty decrypted value; if it is still
            // empty after all lookups, the sync stops before any HTTP call.
            string apiKey = string.Empty;

            // This try exists only so the finally can dispose the connection; each lookup has its
            // own catch, so a missing table or column just moves on to the next source.
            try
            {
                // First try: check apiserverschild for a subcontractor-specific key (if supplierCode provided)
                if (!string.IsNullOrWhiteSpace(supplierCode))
                {
                    try
                    {
                        // Both sides are trimmed, so padding in the stored subcontractor number or
                        // in the query parameter does not prevent a match; only the first matching
                        // row is read.
                        var childRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT * FROM apiserverschild
                        WHERE apiserverno = 12 AND TRIM(subcontractorno) = @SubCode
                        LIMIT 1;", new { SubCode = supplierCode.Trim() });

                        if (childRow is IDictionary<string, object?> childDict)
                        {
                            // Columns are tried in this order and the loop stops at the first
                            // whose decrypted value is non-empty; a column that decrypts to empty
                            // lets the next one be tried.
                            var possibleCols = new[] { "apikey", "ApiKey", "apipassword", "token" };
                            foreach (var col in possibleCols)
                            {
                                if (childDict.TryGetValue(col, out var val) && val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                                {
                                    apiKey = DecryptPremiValueIfNeeded(val.ToString()!);
                                    if (!string.IsNullOrWhiteSpace(apiKey)) break;
                                }
                            }
                        }
                    }
                    catch { }

                    // Second try: check supplierapiaccessinfo for apitype 12 key
                    if (string.IsNullOrWhiteSpace(apiKey))
                    {
                        // Only reached when the child table gave no usable key; the same column
                        // probing is applied to a table matched on crnumber.
                        try
                        {
                            var suppAccessRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT * FROM supplierapiaccessinfo
                            WHERE apitype = 12 AND TRIM(crnumber) = @SubCode
                            LIMIT 1;", new { SubCode = supplierCode.Trim() });

                            if (suppAccessRow is IDictionary<string, object?> suppDict)
                            {
                                var possibleCols = new[] { "apikey", "ApiKey", "token", "password" };
                                foreach (var col in possibleCols)
                                {
                                    if (suppDict.TryGetValue(col, out var val) && val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                                    {
                                        apiKey = DecryptPremiValueIfNeeded(val.ToString()!);
                                        if (!string.IsNullOrWhiteSpace(apiKey)) break;
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }

                // Fallback to global API connection configuration (apiservers)
                try
                {
                    // Always queried, even when a supplier key was already found, because this row
                    // can also supply the base URL; its key columns are used only if apiKey is
                    // still empty.
                    var globalRow = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT apiurl, apikey, apipassword FROM apiservers WHERE apino = 12 LIMIT 1;");

                    if (globalRow != null)
                    {
                        if (string.IsNullOrWhiteSpace(apiKey))
                        {
                            string gKey = DecryptPremiValueIfNeeded(Convert.ToString(globalRow.apikey ?? ""));
                            string gPass = DecryptPremiValueIfNeeded(Convert.ToString(globalRow.apipassword ?? ""));
                            // apikey wins over apipassword; if both are empty, apiKey stays empty
                            // and the check below returns the configuration message.
                            apiKey = !string.IsNullOrWhiteSpace(gKey) ? gKey : gPass;
                        }

                        string globalUrl = Convert.ToString(globalRow.apiurl ?? "").Trim();
                        if (!string.IsNullOrWhiteSpace(globalUrl) && 
                            !globalUrl.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase) &&
                            !globalUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase))
                        {
                            // Ensure URL doesn't have a trailing /depots path (.NET builds it with /depots)
                            if (!globalUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && 
                                !globalUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                            {
                                // A bare host such as 'host/v1' gets an https scheme so the
                                // request URI built later is absolute.
                                globalUrl = "https://" + globalUrl;
                            }
                            globalUrl = globalUrl.TrimEnd('/');
                            if (globalUrl.EndsWith("/depots", StringComparison.OrdinalIgnoreCase))
                            {
                                // Removes the seven characters of '/depots' so the suffix is not
                                // doubled when '/depots' is appended below; e.g. '.../v1/depots/'
                                // trims to '.../v1/depots' and then to '.../v1'.
                                globalUrl = globalUrl.Substring(0, globalUrl.Length - 7).TrimEnd('/');
                            }
                            baseUrl = globalUrl;
                        }
                    }
                }
                catch { }

                // Reported as 200 with success false, like every handled failure here, so callers
                // must check the flag rather than the status code.
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    return Ok(new { success = false, message = "Depot Flow API Key is not configured. Please configure it under System Parameters -> API Connections -> Depot Flow." });
                }

                // Uses the fallback client when the factory is absent or returns null.
                var httpClient = _httpClientFactory?.CreateClient() ?? _fallbackHttpClient;
                var depotsUrl = baseUrl + "/depots";

                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, depotsUrl);
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // Tied to the caller's request, so a client disconnect cancels the call; the
                    // resulting exception lands in the catch at the end of this block.
                    using var resp = await httpClient.SendAsync(req, HttpContext.RequestAborted);
                    var rawRespStr = (await resp.Content.ReadAsStringAsync(HttpContext.RequestAborted)).Trim();

                    // 401 and 403 are reported apart from other non-success codes so the message
                    // points at the key.
                    if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        return Ok(new { success = false, message = $"Depot Flow authentication failed (HTTP {(int)resp.StatusCode}) at '{depotsUrl}': Invalid Bearer API Key." });
                    }

                    if (!resp.IsSuccessStatusCode)
                    {
                        return Ok(new { success = false, message = $"Depot Flow Depots endpoint returned HTTP {(int)resp.StatusCode} at '{depotsUrl}'." });
                    }

                    // 2. Parse the JSON response (array of DepotID & DepotName)
                    var parsedDepots = new List<(int Id, string Name)>();

                    // Throws on an empty or malformed body; that exception becomes a failure
                    // response in the catch below.
                    using var doc = JsonDocument.Parse(rawRespStr);
                    JsonElement arrayElement = default;
                    bool foundArray = false;

                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        arrayElement = doc.RootElement;
                        foundArray = true;
                    }
                    else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        // The first property named data or depots, in any case, that holds an
                        // array is used; a same-named property that is not an array is skipped and
                        // the search continues. If nothing matches, no depots are parsed but the
                        // sync still completes with count 0.
                        foreach (var prop in doc.RootElement.EnumerateObject())
                        {
                            if (string.Equals(prop.Name, "data", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(prop.Name, "depots", StringComparison.OrdinalIgnoreCase))
                            {
                                if (prop.Value.ValueKind == JsonValueKind.Array)
                                {
                                    arrayElement = prop.Value;
                                    foundArray = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (foundArray)
                    {
                        foreach (var el in arrayElement.EnumerateArray())
                        {
                            if (el.ValueKind == JsonValueKind.Object)
                            {
                                int depotId = 0;
                                string depotName = string.Empty;

                                // Names are compared case-insensitively, so the listed spellings
                                // overlap; if an object carries several id-like properties, the
                                // last one read decides depotId.
                                foreach (var prop in el.EnumerateObject())
                                {
                                    if (string.Equals(prop.Name, "id", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(prop.Name, "DepotID", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(prop.Name, "depotId", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Works for numeric and string JSON values alike, since
                                        // ToString gives the raw text without quotes; a
                                        // non-integer such as "A1" or 3.5 sets depotId to 0, which
                                        // drops the element below.
                                        int.TryParse(prop.Value.ToString(), out depotId);
                                    }
                                    else if (string.Equals(prop.Name, "name", StringComparison.OrdinalIgnoreCase) ||
                                             string.Equals(prop.Name, "DepotName", StringComparison.OrdinalIgnoreCase) ||
                                             string.Equals(prop.Name, "depotName", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Non-string names, e.g. a number, are kept as their raw
                                        // JSON text.
                                        depotName = (prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : prop.Value.ToString()) ?? "";
                                        depotName = depotName.Trim();
                                    }
                                }

                                // Elements without a positive id or with a blank name are skipped
                                // without notice; non-object array items were already ignored
                                // above.
                                if (depotId > 0 && !string.IsNullOrWhiteSpace(depotName))
                                {
                                    parsedDepots.Add((depotId, depotName));
                                }
                            }
                        }
                    }

                    // 3. Create and upsert into storage table depotflow_depots
                    await connection.ExecuteAsync(@"
                    CREATE TABLE IF NOT EXISTS depotflow_depots (
                        DepotID INT NOT NULL PRIMARY KEY,
                        DepotName VARCHAR(150) DEFAULT ''
                    );");

                    // Counts upsert statements issued, unchanged rows included, so it equals the
                    // number of parsed depots rather than rows actually changed.
                    int syncedCount = 0;
                    foreach (var depot in parsedDepots)
                    {
                        var id = depot.Id;
                        var name = depot.Name;
                        // Keeps names within the VARCHAR(150) column; a 180-character name stores
                        // only its first 150 characters.
                        var limitedName = name.Length > 150 ? name.Substring(0, 150) : name;

                        // Duplicate ids in the response are upserted in order, so the last name
                        // wins; rows absent from the response are never deleted.
                        await connection.ExecuteAsync(@"
                    INSERT INTO depotflow_depots (DepotID, DepotName)
                    VALUES (@Id, @Name)
                    ON DUPLICATE KEY UPDATE DepotName = VALUES(DepotName);", new { Id = id, Name = limitedName });

                        syncedCount++;
                    }

                    // 4. Return the full local registry
                    var registry = await connection.QueryAsync<dynamic>(@"
                    SELECT DepotID AS DepotCode, DepotName AS DepotName
                    FROM depotflow_depots
                    ORDER BY DepotName ASC");

                    // The list is the whole table sorted by name, so it can include depots from
                    // earlier syncs that this response no longer contains; ids are returned as
                    // strings under DepotCode.
                    var finalList = registry.Select(i => new { DepotCode = i.DepotCode?.ToString() ?? "", DepotName = i.DepotName?.ToString() ?? "" }).ToList();

                    return Ok(new { success = true, count = syncedCount, depots = finalList, message = $"Successfully synced {syncedCount} depots from Depot Flow API." });
                }
                catch (Exception ex)
                {
                    // Catches parse errors, cancellation, and HTTP and database failures from this
                    // block; only the exception message is returned.
                    return Ok(new { success = false, message = "Failed to fetch depots from Depot Flow API: " + ex.Message });
                }
            }
            finally
            {
                // The null-conditional covers a factory that returned no connection.
                connection?.Dispose();
            }
        }
    }
}
