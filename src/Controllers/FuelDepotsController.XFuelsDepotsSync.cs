/*
 * Copies a fuel-service depot list into a local MySQL table and returns the stored list in one
 * POST action. It first looks up an access token in up to three database sources, in priority
 * order. It then settles the service base URL from configuration or a database row and probes the
 * order endpoint to check connectivity and the token. Next it fetches the depots, parses them,
 * upserts them into xfuels_depots and reads the whole table back sorted by name. Expected failures
 * come back as HTTP 200 with success false, not as error statuses. One connection serves every
 * query and is disposed in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : ControllerBase
    {
        /// <summary>
        /// supplierCode is optional; when it is missing or blank, only the global apiservers row
        /// can supply the token.
        /// </summary>
        [HttpPost("sync/xfuels-depots")]
        public async Task<IActionResult> SyncXFuelsDepots([FromQuery] string? supplierCode = null)
        {
            // The connection is created before the try so that the finally block always disposes
            // it, even after an early return.
            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // 1. Retrieve Premi Point Security Token dynamically from apiserverschild or supplierapiaccessinfo
                string baseUrl = _config["ExternalApis:Melnezo"] ?? "https://otr.melnezo.co.za";
                // An empty token means nothing has been found yet; each later source is tried only
                // while it stays blank.
                string token = string.Empty;

                // A whitespace-only supplier code skips both per-supplier lookups, just like a
                // null one.
                if (!string.IsNullOrWhiteSpace(supplierCode))
                {
                    // A. Try from apiserverschild for API Server No. 5 (Premi Point API Integration)
                    try
                    {
                        // The column is trimmed in SQL and the parameter is trimmed in C#, so
                        // padding on either side still matches; if several rows match, LIMIT 1
                        // takes whichever the database returns first.
                        var linkRow = await connection.QueryFirstOrDefaultAsync<dynamic>(
                            @"
                        SELECT * FROM apiserverschild
                        WHERE apiserverno = 5 AND TRIM(subcontractorno) = @SubCode
                        LIMIT 1;",
                            new { SubCode = supplierCode.Trim() });

                        if (linkRow != null)
                        {
                            // Dapper's dynamic rows can be read as a dictionary, which lets
                            // columns be probed by name. A missing column makes TryGetValue return
                            // false and does not throw.
                            var dict = linkRow as IDictionary<string, object>;
                            if (dict != null)
                            {
                                // Columns are tried in this order, and the first value that
                                // decrypts to non-blank text wins. For example, if apikey is blank
                                // and apipassword holds a value, the token comes from apipassword.
                                // If a value decrypts to blank, the loop moves on to the next
                                // column.
                                var keys = new[] { "apikey", "apipassword", "apiaccountno", "token" };
                                foreach (var key in keys)
                                {
                                    // A NULL column arrives as DBNull, whose ToString is empty, so
                                    // NULL values are skipped by the same blank check.
                                    if (dict.TryGetValue(key, out var val) && val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                                    {
                                        token = DecryptPremiValueIfNeeded(val.ToString()!);
                                        if (!string.IsNullOrWhiteSpace(token)) break;
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // B. Fallback to supplierapiaccessinfo where apitype = 5
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        try
                        {
                            // This fallback table is matched on crnumber instead of
                            // subcontractorno and is read only when the first lookup produced no
                            // token.
                            var linkRow = await connection.QueryFirstOrDefaultAsync<dynamic>(
                                @"
                            SELECT * FROM supplierapiaccessinfo
                            WHERE apitype = 5 AND TRIM(crnumber) = @SubCode
                            LIMIT 1;",
                                new { SubCode = supplierCode.Trim() });

                            if (linkRow != null)
                            {
                                var dict = linkRow as IDictionary<string, object>;
                                if (dict != null)
                                {
                                    // This table is probed with its own list of candidate columns,
                                    // using the same first-non-blank-wins rule as above.
                                    var keys = new[] { "apikey", "ApiKey", "token", "password" };
                                    foreach (var key in keys)
                                    {
                                        if (dict.TryGetValue(key, out var val) && val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                                        {
                                            token = DecryptPremiValueIfNeeded(val.ToString()!);
                                            if (!string.IsNullOrWhiteSpace(token)) break;
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }

                // Check default value from apiservers ONLY for apino = 5 (Premi Point API Integration)
                try
                {
                    // The global row is read even when a token already exists, because it may
                    // still supply the base URL.
                    var dbServer = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT apiurl, apikey, apipassword FROM apiservers WHERE apino = 5 LIMIT 1;");

                    if (dbServer != null)
                    {
                        // The global credentials are used only when neither per-supplier source
                        // gave a token; a non-blank decrypted apikey is preferred over
                        // apipassword.
                        if (string.IsNullOrWhiteSpace(token))
                        {
                            // Null columns become empty strings before decryption, so a missing
                            // key yields an empty value and does not throw.
                            string dbKey = DecryptPremiValueIfNeeded(Convert.ToString(dbServer.apikey ?? ""));
                            string dbPass = DecryptPremiValueIfNeeded(Convert.ToString(dbServer.apipassword ?? ""));
                            token = !string.IsNullOrWhiteSpace(dbKey) ? dbKey : dbPass;
                        }

                        string dbApiUrl = Convert.ToString(dbServer.apiurl ?? "").Trim();
                        // A blank URL, or one naming a loopback host, is ignored, and the
                        // configured or default base URL stays in effect.
                        if (!string.IsNullOrWhiteSpace(dbApiUrl) && !dbApiUrl.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase) && !dbApiUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!dbApiUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !dbApiUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                            {
                                dbApiUrl = "https://" + dbApiUrl;
                            }
                            int idx = dbApiUrl.IndexOf("/app/datacol/MelneZo", StringComparison.OrdinalIgnoreCase);
                            if (idx > 0) dbApiUrl = dbApiUrl.Substring(0, idx);
                            // Trailing slashes are removed so that the path appended later does
                            // not produce a double slash.
                            baseUrl = dbApiUrl.TrimEnd('/');
                        }
                    }
                }
                catch { }

                // With no token from any source, the action stops before making any network call.
                if (string.IsNullOrWhiteSpace(token))
                {
                    return Ok(new { success = false, message = "Premi Point Security Token is not configured. Please configure it under System Parameters -> API Connections -> Premi Point." });
                }

                // A factory-created client is used when a factory is registered; otherwise the
                // shared fallback client is used.
                var http = _httpClientFactory?.CreateClient() ?? _fallbackHttpClient;

                // ==========================================
                // PROBE SECURITY TOKEN VALIDITY
                // ==========================================
                var orderUrl = $"{baseUrl}/app/datacol/MelneZo/Order";
                try
                {
                    // The probe posts a minimal order with zero quantity and the token in the
                    // body. Its response is only checked for HTTP success and for a token error
                    // code.
                    var probePayload = new
                    {
                        order = new
                        {
                            fuelcode = "FUEL",
                            transtype = "UPDATE",
                            startfragment = "0",
                            fragments = "1",
                            date = DateTime.UtcNow.ToString("yyyyMMdd"),
                            placecode = "TEST",
                            suppliercode = "TEST",
                            merchantid = "1",
                            fuelqty = "0",
                            token = token
                        }
                    };

                    using var probeReq = new HttpRequestMessage(HttpMethod.Post, orderUrl)
                    {
                        Content = new StringContent(
                            JsonSerializer.Serialize(probePayload),
                            System.Text.Encoding.UTF8,
                            "application/json")
                    };

                    // RequestAborted ties the outgoing call to the caller's request, so a
                    // disconnect cancels it; the resulting exception is caught below and reported.
                    using var probeResp = await http.SendAsync(probeReq, HttpContext.RequestAborted);
                    string probeBody = await probeResp.Content.ReadAsStringAsync(HttpContext.RequestAborted);

                    // Any non-2xx status from the probe aborts the sync and reports the code
                    // together with the base URL.
                    if (!probeResp.IsSuccessStatusCode)
                    {
                        return Ok(new
                        {
                            success = false,
                            message = $"Premi Point endpoint returned HTTP {(int)probeResp.StatusCode} at '{baseUrl}'."
                        });
                    }

                    // Check if order is rejected due to Invalid Token (errorcode 01)
                    try
                    {
                        using var probeDoc = JsonDocument.Parse(probeBody);
                        // Only a body shaped like {"order":{"errorcode":...}} is inspected. An
                        // errorcode of "01" is treated as an invalid token. Other codes, other
                        // shapes and non-JSON bodies fall through to the depot fetch.
                        if (probeDoc.RootElement.ValueKind == JsonValueKind.Object &&
                            probeDoc.RootElement.TryGetProperty("order", out var ord) &&
                            ord.ValueKind == JsonValueKind.Object &&
                            ord.TryGetProperty("errorcode", out var ec))
                        {
                            var errStr = (ec.ToString() ?? "").Trim();
                            // The match is on exact text, so a numeric errorcode of 1 renders as
                            // "1" and does not match "01".
                            if (errStr == "01")
                            {
                                return Ok(new
                                {
                                    success = false,
                                    message = $"Premi Point authentication failed at '{baseUrl}': Invalid Security Token (Error 01)."
                                });
                            }
                        }
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    // Transport failures, timeouts and cancellation during the probe all end up
                    // here, with the exception message passed to the caller.
                    return Ok(new
                    {
                        success = false,
                        message = $"Error connecting to Premi Point at '{baseUrl}': {ex.Message}"
                    });
                }

                // Premi Point Depots endpoint
                var depotsUrl = $"{baseUrl}/app/datacol/MelneZo/Depots";

                try
                {
                    // The depots request sends the token as a header instead of in the body;
                    // TryAddWithoutValidation adds it without header format checks.
                    using var probeReq = new HttpRequestMessage(HttpMethod.Get, depotsUrl);
                    probeReq.Headers.TryAddWithoutValidation("token", token);

                    using var probeResp = await http.SendAsync(probeReq, HttpContext.RequestAborted);
                    var probeBody = await probeResp.Content.ReadAsStringAsync(HttpContext.RequestAborted);

                    if (!probeResp.IsSuccessStatusCode)
                    {
                        return Ok(new
                        {
                            success = false,
                            message = $"Premi Point Depots endpoint returned HTTP {(int)probeResp.StatusCode} at '{depotsUrl}'."
                        });
                    }

                    // This list holds (depot code, depot name) pairs in the order they appear in
                    // the response.
                    var parsedDepots = new List<(int, string)>();

                    // A body that is not valid JSON throws here and is reported by the catch at
                    // the end of this block.
                    using var doc = JsonDocument.Parse(probeBody);
                    JsonElement depotsElement = default;
                    bool foundDepots = false;

                    // Two response shapes are accepted: a bare array, or an object with a "depots"
                    // property matched case-insensitively. The first such property whose value is
                    // an array is used. Any other shape yields no depots, but the action still
                    // continues and returns the stored rows.
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        depotsElement = doc.RootElement;
                        foundDepots = true;
                    }
                    else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in doc.RootElement.EnumerateObject())
                        {
                            if (string.Equals(prop.Name, "depots", StringComparison.OrdinalIgnoreCase))
                            {
                                if (prop.Value.ValueKind == JsonValueKind.Array)
                                {
                                    depotsElement = prop.Value;
                                    foundDepots = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (foundDepots)
                    {
                        foreach (var item in depotsElement.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.Object)
                            {
                                int code = 0;
                                string name = string.Empty;

                                // Parse properties
                                foreach (var prop in item.EnumerateObject())
                                {
                                    // Either property name supplies the code, as a JSON number or
                                    // a string. A failed TryParse sets code to 0, and when both
                                    // names are present the later one wins.
                                    if (string.Equals(prop.Name, "DepotNumber", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(prop.Name, "depotcode", StringComparison.OrdinalIgnoreCase))
                                    {
                                        int.TryParse(prop.Value.ToString(), out code);
                                    }
                                    else if (string.Equals(prop.Name, "DepotName", StringComparison.OrdinalIgnoreCase) ||
                                             string.Equals(prop.Name, "depotname", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // For a JSON null, GetString returns null and ToString
                                        // gives an empty string, so the item is dropped below.
                                        name = (prop.Value.GetString() ?? prop.Value.ToString() ?? string.Empty).Trim();
                                    }
                                }

                                // Items without a positive code or a non-blank name are skipped;
                                // for example, {"DepotNumber":"0","DepotName":"X"} is not stored.
                                if (code > 0 && !string.IsNullOrWhiteSpace(name))
                                {
                                    parsedDepots.Add((code, name));
                                }
                            }
                        }
                    }

                    // Save to database xfuels_depots table
                    await connection.ExecuteAsync(
                        @"
                    CREATE TABLE IF NOT EXISTS xfuels_depots (
                        depotcode INT NOT NULL PRIMARY KEY,
                        depotname VARCHAR(100) DEFAULT ''
                    );");

                    // The count covers every upsert executed, so unchanged depots and repeated
                    // codes in the response are all counted. For a repeated code, the last name
                    // written is the one kept.
                    int syncedCount = 0;
                    foreach (var depot in parsedDepots)
                    {
                        var dCode = depot.Item1;
                        var dName = depot.Item2;
                        // Names are cut to 50 characters; for example, a 60-character name is
                        // stored as its first 50.
                        var dNameTrunc = dName.Length > 50 ? dName.Substring(0, 50) : dName;
                        // The upsert is keyed on the depotcode primary key. Existing rows get
                        // their name overwritten, and depots missing from the response are left in
                        // place rather than deleted.
                        await connection.ExecuteAsync(
                            @"
                    INSERT INTO xfuels_depots (depotcode, depotname)
                    VALUES (@DepotCode, @DepotName)
                    ON DUPLICATE KEY UPDATE depotname = VALUES(depotname);",
                            new
                            {
                                DepotCode = dCode,
                                DepotName = dNameTrunc
                            });
                        syncedCount++;
                    }

                    // Fetch list to return to app front-end
                    var syncedRows = await connection.QueryAsync<dynamic>(
                        @"
                    SELECT depotcode AS DepotCode, depotname AS DepotName
                    FROM xfuels_depots
                    ORDER BY depotname ASC");

                    // Both fields are turned into strings, and nulls become empty strings, so the
                    // front end receives uniform string values.
                    var dataCol = syncedRows.Select(i => new
                    {
                        DepotCode = i.DepotCode?.ToString() ?? "",
                        DepotName = i.DepotName?.ToString() ?? ""
                    }).ToList();

                    // data holds the whole table, including rows from earlier syncs, while
                    // syncedCount covers only this run.
                    return Ok(new
                    {
                        success = true,
                        syncedCount = syncedCount,
                        data = dataCol,
                        message = $"Successfully synced {syncedCount} depots from Premi Point API."
                    });
                }
                catch (Exception ex)
                {
                    // HTTP, parsing and database errors raised during the fetch, parse and save
                    // steps are all reported here as an unsuccessful sync.
                    return Ok(new
                    {
                        success = false,
                        message = $"Failed to fetch depots from Premi Point API: {ex.Message}"
                    });
                }
            }
            finally
            {
                // The null-conditional call avoids an exception if the factory returned no
                // connection.
                connection?.Dispose();
            }
        }
    }
}
