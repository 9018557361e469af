/*
 * Fetches the depot list from the RPS depots API, stores it in a local RPSDepots table and returns
 * that table's full contents. It first resolves a bearer credential from three tables in turn:
 * apiserverschild for the given supplier code, then supplierapiaccessinfo, then the apiservers
 * master row, passing each value through DecryptPremiValueIfNeeded. The master row may also
 * replace the base URL. The JSON response becomes id/name pairs, each upserted by depot id, and
 * every outcome, errors included, is answered with HTTP 200 carrying a success flag and message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Dapper;
using System.Data;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : ControllerBase
    {
        /// <summary>
        /// Failures are reported in the response body rather than by status code, so callers must
        /// read the success field.
        /// </summary>
        [HttpPost("sync/rps-depots")]
        public async Task<IActionResult> SyncRpsDepots([FromQuery] string? supplierCode = null)
        {
            // One connection serves every query below and is released only in the outer finally,
            // so every return path disposes it.
            var connection = _dbConnectionFactory.CreateConnection();
            // The configured value wins over the hard-coded default, and a usable URL in the
            // apiservers master row overrides both.
            var baseUrl = _config["ExternalApis:Rps"] ?? "https://depots-api.example/api/v1";
            // An empty key means no credential has been found yet, and each later source is
            // consulted only while it stays blank.
            var apiKey = string.Empty;

            try
            {
                // 1) First, if a supplier code is provided (like a subcontractor), check apiserverschild
                if (!string.IsNullOrWhiteSpace(supplierCode))
                {
                    // Any exception from this lookup is swallowed so that resolution falls through
                    // to the next source.
                    try
                    {
                        // Both the stored subcontractor number and the supplied code are trimmed,
                        // so surrounding spaces on either side do not block a match.
                        var childRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT * FROM apiserverschild
                        WHERE apiserverno = 10 AND TRIM(subcontractorno) = @SubCode
                        LIMIT 1;", new { SubCode = supplierCode.Trim() });
                        // Reading the Dapper row as a dictionary lets the code probe column names
                        // that may not exist without throwing.
                        if (childRow is IDictionary<string, object> d)
                        {
                            // Candidate columns are tried in this order, and the first that yields
                            // a non-blank value wins.
                            var keys = new[] { "apikey", "ApiKey", "apipassword", "token" };
                            foreach (var k in keys)
                            {
                                // A value must be non-blank both before and after
                                // DecryptPremiValueIfNeeded; for example, a blank apikey with
                                // ApiKey holding text takes the ApiKey value.
                                if (d.TryGetValue(k, out var val) && val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                                {
                                    apiKey = DecryptPremiValueIfNeeded(val.ToString());
                                    if (!string.IsNullOrWhiteSpace(apiKey)) break;
                                }
                            }
                        }
                    }
                    catch { }

                    // The second table is read only when the child table gave no usable
                    // credential.
                    if (string.IsNullOrWhiteSpace(apiKey))
                    {
                        try
                        {
                            // This table is matched on crnumber rather than subcontractor number,
                            // and its candidate columns include password instead of apipassword.
                            var crRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT * FROM supplierapiaccessinfo
                            WHERE apitype = 10 AND TRIM(crnumber) = @SubCode
                            LIMIT 1;", new { SubCode = supplierCode.Trim() });
                            if (crRow is IDictionary<string, object> d)
                            {
                                var keys = new[] { "apikey", "ApiKey", "token", "password" };
                                foreach (var k in keys)
                                {
                                    if (d.TryGetValue(k, out var val) && val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                                    {
                                        apiKey = DecryptPremiValueIfNeeded(val.ToString());
                                        if (!string.IsNullOrWhiteSpace(apiKey)) break;
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }

                // 2) Fallback to master row of apiservers
                try
                {
                    // The master row is read even when a key was already found, because it can
                    // still supply the base URL.
                    var masterRow = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT apiurl, apikey, apipassword FROM apiservers WHERE apino = 10 LIMIT 1;");
                    if (masterRow != null)
                    {
                        if (string.IsNullOrWhiteSpace(apiKey))
                        {
                            // Convert.ToString turns a null column into an empty string, so a
                            // missing value simply counts as blank.
                            string dbApiKey = DecryptPremiValueIfNeeded(Convert.ToString(masterRow.apikey ?? ""));
                            string dbPassword = DecryptPremiValueIfNeeded(Convert.ToString(masterRow.apipassword ?? ""));
                            // The master apikey is preferred, and apipassword is used only when
                            // apikey is blank.
                            apiKey = !string.IsNullOrWhiteSpace(dbApiKey) ? dbApiKey : dbPassword;
                        }
                        string dbUrl = Convert.ToString(masterRow.apiurl ?? "").Trim();
                        // A blank URL or one pointing at a loopback host is ignored, leaving the
                        // configured or default base URL in place.
                        if (!string.IsNullOrWhiteSpace(dbUrl) && !dbUrl.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase) && !dbUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!dbUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !dbUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                            {
                                dbUrl = "https://" + dbUrl;
                            }
                            dbUrl = dbUrl.TrimEnd('/');
                            // A trailing /depots is removed because it is appended again below,
                            // which would otherwise double the path segment.
                            if (dbUrl.EndsWith("/depots", StringComparison.OrdinalIgnoreCase))
                            {
                                dbUrl = dbUrl.Substring(0, dbUrl.Length - "/depots".Length).TrimEnd('/');
                            }
                            baseUrl = dbUrl;
                        }
                    }
                }
                catch { }

                // Without a credential the method stops before any HTTP call is made.
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    return Ok(new { success = false, message = "RPS Sanctum Token / API Key is not configured. Please configure it under System Parameters -> API Connections -> RPS." });
                }

                // A client from the factory is used when one is registered; otherwise the shared
                // fallback client is used.
                var client = _httpClientFactory?.CreateClient() ?? _fallbackHttpClient;
                var depotsUrl = baseUrl + "/depots";

                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, depotsUrl);
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                    req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                    // RequestAborted cancels the outbound call and the body read if the caller
                    // disconnects, and the resulting exception is caught below.
                    using var resp = await client.SendAsync(req, HttpContext.RequestAborted);
                    var content = (await resp.Content.ReadAsStringAsync(HttpContext.RequestAborted)).Trim();

                    // 401 and 403 get their own message, separate from other non-success codes.
                    if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        return Ok(new { success = false, message = $"RPS authentication failed (HTTP {(int)resp.StatusCode}) at '{depotsUrl}': Invalid Bearer token." });
                    }

                    if (!resp.IsSuccessStatusCode)
                    {
                        return Ok(new { success = false, message = $"RPS Depots endpoint returned HTTP {(int)resp.StatusCode} at '{depotsUrl}'." });
                    }

                    // Parse JSON response
                    var parsedDepots = new List<(int Id, string Name)>();
                    // Parsing throws on invalid JSON, including an empty body, and that exception
                    // ends in the catch below.
                    using (var doc = JsonDocument.Parse(content))
                    {
                        JsonElement arr = default;
                        bool found = false;

                        // Either a bare array or an object whose data or depots property (matched
                        // case-insensitively) holds an array is accepted, and the first such
                        // property wins; any other shape parses nothing.
                        if (doc.RootElement.ValueKind == JsonValueKind.Array)
                        {
                            arr = doc.RootElement;
                            found = true;
                        }
                        else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var prop in doc.RootElement.EnumerateObject())
                            {
                                if (string.Equals(prop.Name, "data", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(prop.Name, "depots", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (prop.Value.ValueKind == JsonValueKind.Array)
                                    {
                                        arr = prop.Value;
                                        found = true;
                                        break;
                                    }
                                }
                            }
                        }

                        if (found)
                        {
                            // Non-object elements are skipped, and for each object a later
                            // matching property overwrites an earlier one.
                            foreach (var el in arr.EnumerateArray())
                            {
                                if (el.ValueKind == JsonValueKind.Object)
                                {
                                    int id = 0;
                                    string name = string.Empty;
                                    foreach (var prop in el.EnumerateObject())
                                    {
                                        if (string.Equals(prop.Name, "id", StringComparison.OrdinalIgnoreCase) ||
                                            string.Equals(prop.Name, "depotid", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Numeric and string ids both parse through their
                                            // text, and a failed parse sets id to 0.
                                            int.TryParse(prop.Value.ToString(), out id);
                                        }
                                        else if (string.Equals(prop.Name, "name", StringComparison.OrdinalIgnoreCase) ||
                                                 string.Equals(prop.Name, "depotname", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Non-string names keep their raw JSON text, so
                                            // {"id":"12","name":" North "} yields (12, "North").
                                            name = (prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : prop.Value.ToString()) ?? "";
                                            name = name.Trim();
                                        }
                                    }
                                    // Only entries with a positive id and a non-blank name are
                                    // kept.
                                    if (id > 0 && !string.IsNullOrWhiteSpace(name))
                                    {
                                        parsedDepots.Add((id, name));
                                    }
                                }
                            }
                        }
                    }

                    // Create RPSDepots table if it doesn't exist
                    await connection.ExecuteAsync(@"
                    CREATE TABLE IF NOT EXISTS RPSDepots (
                        depotid INT NOT NULL PRIMARY KEY,
                        depotname VARCHAR(45) DEFAULT ''
                    );");

                    // Upsert records
                    int syncedCount = 0;
                    // Each depot is written by its own statement, so if the response repeats an
                    // id, the later name is the one stored.
                    foreach (var depot in parsedDepots)
                    {
                        var depotIdVal = depot.Id;
                        var depotNameVal = depot.Name;
                        // Names are cut to 45 characters to fit the depotname column width.
                        var safeNameVal = depotNameVal.Length > 45 ? depotNameVal.Substring(0, 45) : depotNameVal;
                        // An existing depot id gets its name updated, and depots absent from the
                        // response stay in the table.
                        await connection.ExecuteAsync(@"
                    INSERT INTO RPSDepots (depotid, depotname)
                    VALUES (@Id, @Name)
                    ON DUPLICATE KEY UPDATE depotname = VALUES(depotname);", new { Id = depotIdVal, Name = safeNameVal });
                        // The count is the number of upsert statements run, duplicates included,
                        // not the number of distinct rows.
                        syncedCount++;
                    }

                    // Return synced data
                    var outRows = await connection.QueryAsync<dynamic>(@"
                    SELECT depotid AS DepotCode, depotname AS DepotName
                    FROM RPSDepots
                    ORDER BY depotname ASC");

                    // The reply lists the whole table, including rows from earlier syncs, ordered
                    // by name, with nulls turned into empty strings.
                    var serialized = outRows.Select(i => new
                    {
                        DepotCode = i.DepotCode?.ToString() ?? "",
                        DepotName = i.DepotName?.ToString() ?? ""
                    }).ToList();

                    return Ok(new { success = true, count = syncedCount, data = serialized, message = $"Successfully synced {syncedCount} depots from RPS API." });
                }
                catch (Exception ex)
                {
                    // Request, parse and database errors all land here, and depots already
                    // upserted before the error stay stored.
                    return Ok(new { success = false, message = "Failed to fetch depots from RPS API: " + ex.Message });
                }
            }
            finally
            {
                // Disposing here covers every early return above as well as the normal path.
                connection.Dispose();
            }
        }
    }
}
