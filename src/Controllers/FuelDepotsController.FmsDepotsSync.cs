/*
 * Fetches a depot list from a remote fuel API and upserts it into the local fms_depots table, then
 * returns the stored depots for one supplier code. The action first reads the API base URL, user
 * and password from apiservers row 2. It then searches several tables in turn for an account
 * number, stops at the first non-blank value, and may fill supplierCode from the same rows. With
 * those values it requests an auth id from the token script and sends it, with the user and
 * account number, to the depot-list script. It parses any of three JSON shapes into code/name
 * pairs and writes each pair keyed by depot code plus supplier code. All database work shares one
 * connection created for the request, and every return path answers with Ok carrying a success
 * flag and a message.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Security;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using FluentValidation;
using FluentFTP;
using Polly;
using Polly.Extensions.Http;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelDepotsController : ControllerBase
{
    /// <summary>
    /// FMS Fuel System API Integration Endpoint.
    /// Retrieves the configured API parameters (Endpoint Base URL, Username, Password, Account No)
    /// from the FMS API configuration tables in MySQL, authenticates against the token endpoint,
    /// fetches depots, and updates the local 'fms_depots' MySQL table with the results.
    /// </summary>
    [HttpPost("sync")]
    public async Task<IActionResult> SyncDepots(string? supplierCode)
    {
        // The configured value wins; the literal default applies only when the key is absent, and
        // it may still be replaced below by the apiurl stored in the database.
        var defaultFmsApiBase = _config["ExternalApis:Fms"] ?? "https://api.fmssolutions.systems";
        var apiUrl = defaultFmsApiBase;
        // Credentials start empty so that the check before the HTTP calls can tell whether the
        // database supplied them.
        string apiUser = string.Empty;
        string apiPassword = string.Empty;
        string apiAccount = string.Empty;

        // A null code becomes empty and surrounding spaces are removed, so " AB12 " is matched and
        // stored as "AB12". The empty string is what later branches test for "no supplier given".
        supplierCode = (supplierCode ?? string.Empty).Trim();

        // Use a dedicated connection for this endpoint.
        using var connection = _dbConnectionFactory.CreateConnection();

        // 1. Read FMS API host settings from the apiservers table
        try
        {
            // Without a type argument Dapper returns a dynamic row, or null when apiservers has no
            // apino 2 entry.
            var hostSettings = await connection.QueryFirstOrDefaultAsync(
                "SELECT apiurl, apiuser, apipassword, apiaccount FROM apiservers WHERE apino = 2 LIMIT 1;");

            // With no row, apiUser and apiPassword stay empty and the credential check further
            // down returns a failure. Any exception while reading or normalising leaves the
            // defaults in place and execution continues.
            if (hostSettings != null)
            {
                // The ?? "" turns a NULL column into an empty string before trimming.
                apiUser = Convert.ToString(hostSettings.apiuser ?? "").Trim();
                // The password goes through DecryptPremiValueIfNeeded and, unlike the user and
                // account, is not trimmed.
                apiPassword = DecryptPremiValueIfNeeded(Convert.ToString(hostSettings.apipassword ?? ""));
                apiAccount = Convert.ToString(hostSettings.apiaccount ?? "").Trim();

                string trimmed = Convert.ToString(hostSettings.apiurl ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(trimmed) &&
                    !trimmed.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase) &&
                    !trimmed.Contains("localhost", StringComparison.OrdinalIgnoreCase))
                {
                    if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                        !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        trimmed = "https://" + trimmed;
                    }
                    trimmed = trimmed.TrimEnd('/');

                    // If a script path was accidentally stored as the base URL, normalize it
                    // back to the API host.
                    var scriptSuffixes = new[]
                    {
                        "/api_tokenid.php",
                        "/api_listdepots.php"
                    };
                    foreach (var suffix in scriptSuffixes)
                    {
                        if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        {
                            trimmed = trimmed.Substring(0, trimmed.Length - suffix.Length).TrimEnd('/');
                        }
                    }

                    apiUrl = trimmed;
                }
            }
        }
        catch { }

        // Supplier-specific account lookups run only when a code was given. Otherwise the generic
        // fallbacks below are the only sources.
        if (!string.IsNullOrWhiteSpace(supplierCode))
        {
            try
            {
                // SELECT * is used so the row can be read as a column dictionary. The match is on
                // the trimmed subcontractorno of apiserverno 2.
                var subSettings = await connection.QueryFirstOrDefaultAsync(@"
                        SELECT * FROM apiserverschild
                        WHERE apiserverno = 2 AND TRIM(subcontractorno) = @SubCode
                        LIMIT 1;", new { SubCode = supplierCode });

                // A Dapper dynamic row implements IDictionary<string, object>, while a null result
                // fails this pattern and the block is skipped.
                if (subSettings is IDictionary<string, object> subDict)
                {
                    // The FMS AccountNo is stored as per-supplier API metadata.
                    string[] accountCandidates = new[] { "apiaccountno", "apikey", "token" };
                    foreach (var key in accountCandidates)
                    {
                        // Candidates are tried in order: apiaccountno, then apikey, then token. A
                        // value is accepted only if it is still non-blank after
                        // DecryptPremiValueIfNeeded; otherwise the next key is tried.
                        if (subDict.TryGetValue(key, out var val) && val is not null && !string.IsNullOrWhiteSpace(val.ToString()))
                        {
                            apiAccount = DecryptPremiValueIfNeeded(val.ToString());
                            if (!string.IsNullOrWhiteSpace(apiAccount)) break;
                        }
                    }
                }
            }
            catch { }

            // Check supplierapiaccessinfo table
            if (string.IsNullOrWhiteSpace(apiAccount))
            {
                // This is the second supplier-specific source, matched on the trimmed crnumber
                // with apitype 2. It runs only when apiserverschild gave no account.
                try
                {
                    var protectedSettings = await connection.QueryFirstOrDefaultAsync(@"
                            SELECT * FROM supplierapiaccessinfo
                            WHERE apitype = 2 AND TRIM(crnumber) = @SubCode
                            LIMIT 1;", new { SubCode = supplierCode });

                    if (protectedSettings is IDictionary<string, object> protDict)
                    {
                        // Here the priority is accountno, apiaccountno, apikey, then username,
                        // with the same rule that the first value non-blank after
                        // DecryptPremiValueIfNeeded wins.
                        string[] accountCandidates = new[] { "accountno", "apiaccountno", "apikey", "username" };
                        foreach (var key in accountCandidates)
                        {
                            if (protDict.TryGetValue(key, out var val) && val is not null && !string.IsNullOrWhiteSpace(val.ToString()))
                            {
                                apiAccount = DecryptPremiValueIfNeeded(val.ToString());
                                if (!string.IsNullOrWhiteSpace(apiAccount)) break;
                            }
                        }
                    }
                }
                catch { }
            }
        }

        // This third source does not filter by supplierCode. It takes any apiserverschild row for
        // server 2 whose trimmed apiaccountno is non-blank.
        if (string.IsNullOrWhiteSpace(apiAccount))
        {
            try
            {
                var subSettings = await connection.QueryFirstOrDefaultAsync(@"
                        SELECT subcontractorno, apiaccountno
                        FROM apiserverschild
                        WHERE apiserverno = 2 AND COALESCE(TRIM(apiaccountno), '') <> ''
                        LIMIT 1;");

                if (subSettings != null)
                {
                    apiAccount = DecryptPremiValueIfNeeded(Convert.ToString(subSettings.apiaccountno ?? ""));
                    // supplierCode is taken from that row only when none was given, so a supplied
                    // code is never overwritten here.
                    if (string.IsNullOrWhiteSpace(supplierCode))
                        supplierCode = Convert.ToString(subSettings.subcontractorno ?? "").Trim();
                }
            }
            catch { }
        }
        
        // 3. Fallback to seeded global supplierapiaccessinfo for the FMS API account number
        if (string.IsNullOrWhiteSpace(apiAccount))
        {
            try
            {
                // This is the last source: any one apitype 2 row, with no supplier filter.
                var globalSettings = await connection.QueryFirstOrDefaultAsync(@"
                        SELECT * FROM supplierapiaccessinfo
                        WHERE apitype = 2
                        LIMIT 1;");

                if (globalSettings is IDictionary<string, object> globalDict)
                {
                    // crnumber is the final candidate, so a row with no account columns can still
                    // yield its crnumber as the account.
                    string[] accountCandidates = new[] { "accountno", "apiaccountno", "apikey", "username", "crnumber" };
                    foreach (var key in accountCandidates)
                    {
                        if (globalDict.TryGetValue(key, out var val) && val is not null && !string.IsNullOrWhiteSpace(val.ToString()))
                        {
                            apiAccount = DecryptPremiValueIfNeeded(val.ToString());
                            if (!string.IsNullOrWhiteSpace(apiAccount)) break;
                        }
                    }

                    // When supplierCode is still empty it is taken from crnumber. If apiAccount
                    // also stayed blank, this code later becomes ApiClientNo.
                    if (string.IsNullOrWhiteSpace(supplierCode) && globalDict.TryGetValue("crnumber", out var crVal) && crVal is not null)
                        supplierCode = crVal.ToString()?.Trim() ?? string.Empty;
                }
            }
            catch { }
        }

        // Only user and password are required at this point. A missing account is handled after
        // the token call.
        if (string.IsNullOrWhiteSpace(apiUser) || string.IsNullOrWhiteSpace(apiPassword))
        {
            return Ok(new { success = false, message = "FMS Fuel System API User and Password are not configured. Please configure them under System Parameters -> API Connections -> FMS Fuel System." });
        }

        // A factory-created client is used when a factory was injected; otherwise the shared
        // fallback client is used.
        var httpClient = _httpClientFactory?.CreateClient() ?? _fallbackHttpClient;

        try
        {
            // Token request:   ApiBasicAuth = base64(username:timestamp:seed)
            // Depots request:  ApiUserName + ApiAuthId + ApiClientNo
            var tokenIdTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            // GenerateFmsRandomTokenSeed is called with 10. Its result is sent both as ApiRandTwo
            // and inside ApiBasicAuth, so both fields carry the same seed.
            var tokenIdRandom = GenerateFmsRandomTokenSeed(10);
            // The UTF-8 text "user:timestamp:seed" is Base64-encoded. For example, user "ab",
            // timestamp "100" and seed "xyz" encode "ab:100:xyz".
            var basicAuthPayload = Convert.ToBase64String(
                Encoding.UTF8.GetBytes($"{apiUser}:{tokenIdTimestamp}:{tokenIdRandom}"));

            // The timestamp and seed are sent both raw (ApiRandOne, ApiRandTwo) and inside
            // ApiBasicAuth, together with the password.
            using var tokenReq = new HttpRequestMessage(HttpMethod.Post, apiUrl + "/api_tokenid.php")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["ApiUserName"] = apiUser,
                    ["ApiPwordAuth"] = apiPassword,
                    ["ApiRandOne"] = tokenIdTimestamp,
                    ["ApiRandTwo"] = tokenIdRandom,
                    ["ApiBasicAuth"] = basicAuthPayload,
                })
            };

            // HttpContext.RequestAborted cancels the outbound call if the caller disconnects. The
            // resulting exception lands in the catch at the end.
            using var tokenResp = await httpClient.SendAsync(tokenReq, HttpContext.RequestAborted);
            var tokenBody = (await tokenResp.Content.ReadAsStringAsync(HttpContext.RequestAborted)).Trim();
            if (!tokenResp.IsSuccessStatusCode)
            {
                return Ok(new { success = false, message = $"FMS Fuel System token endpoint returned HTTP {(int)tokenResp.StatusCode} at '{apiUrl}'." });
            }

            // The trimmed body is handed to ExtractFmsAuthToken. A blank result ends the action
            // and echoes the raw body in the message.
            var authId = ExtractFmsAuthToken(tokenBody);
            if (string.IsNullOrWhiteSpace(authId))
            {
                return Ok(new { success = false, message = $"FMS Fuel System authentication failed at '{apiUrl}': {tokenBody}" });
            }

            // ApiClientNo is the resolved account number, falling back to the supplier code; refuse to call the
            // endpoint when it is missing or empty.
            var accountNoForRequest = !string.IsNullOrWhiteSpace(apiAccount) ? apiAccount : supplierCode;
            // For example, a blank apiAccount and supplierCode "S1" send ApiClientNo "S1". If both
            // are blank, the action stops here.
            var clientNoForRequest = accountNoForRequest;
            if (string.IsNullOrWhiteSpace(clientNoForRequest))
            {
                return Ok(new { success = false, message = "FMS Fuel System Supplier Account No (ApiClientNo) is required to fetch depots. Select a Supplier Link Account with FMS API Access configured." });
            }

            // The depot request sends the user, the auth id and the client number; the password is
            // not sent again.
            using var fetchReq = new HttpRequestMessage(HttpMethod.Post, apiUrl + "/api_listdepots.php")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["ApiUserName"] = apiUser,
                    ["ApiAuthId"] = authId,
                    ["ApiClientNo"] = clientNoForRequest,
                })
            };

            using var fetchResp = await httpClient.SendAsync(fetchReq, HttpContext.RequestAborted);
            var fetchContent = (await fetchResp.Content.ReadAsStringAsync(HttpContext.RequestAborted)).Trim();
            if (!fetchResp.IsSuccessStatusCode)
            {
                return Ok(new { success = false, message = $"FMS Fuel System depots endpoint returned HTTP {(int)fetchResp.StatusCode} at '{apiUrl}'." });
            }

            // Errors come back in the body with an "error:" prefix even on a 2xx status. Two codes
            // are matched as whole strings, ignoring case, and any other error text is passed
            // through unchanged.
            if (fetchContent.StartsWith("error:", StringComparison.OrdinalIgnoreCase))
            {
                var lowerError = fetchContent;
                var fmsMessage = lowerError.Equals("error:invalidClientNo", StringComparison.OrdinalIgnoreCase)
                    ? $"FMS Fuel System rejected Account No '{clientNoForRequest}' (invalidClientNo). Verify the FMS Account No on Supplier API Access."
                    : lowerError.Equals("error:noDepots", StringComparison.OrdinalIgnoreCase)
                        ? $"FMS Fuel System returned no depots for Account No '{clientNoForRequest}'."
                        : $"FMS Fuel System returned error: {fetchContent}";

                return Ok(new { success = false, message = fmsMessage });
            }

            // Pairs are collected before any database write, so a body that is not valid JSON
            // throws in Parse, is reported by the final catch, and leaves fms_depots untouched.
            var depotPairs = new List<(int DepotCode, string DepotName)>();
            using (var doc = JsonDocument.Parse(fetchContent))
            {
                var root = doc.RootElement;
                // Three shapes are accepted: an object with a "depots" array, a flat object
                // mapping numeric keys to names, or a top-level array of depot objects. Any other
                // root kind yields no pairs.
                if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("depots", out var depotsElement) && depotsElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var depotElement in depotsElement.EnumerateArray())
                        {
                            if (depotElement.ValueKind == JsonValueKind.Object)
                            {
                                int depotCode = 0;
                                string depotName = string.Empty;
                                foreach (var prop in depotElement.EnumerateObject())
                                {
                                    // "id" and "autono" are both read as the code, ignoring case;
                                    // if both appear, the later property wins. A failed parse sets
                                    // depotCode to 0, so "12" becomes 12 but "12.5" becomes 0.
                                    if (string.Equals(prop.Name, "id", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(prop.Name, "autono", StringComparison.OrdinalIgnoreCase))
                                    {
                                        int.TryParse(prop.Value.ToString(), out depotCode);
                                    }
                                    else if (string.Equals(prop.Name, "name", StringComparison.OrdinalIgnoreCase) ||
                                             string.Equals(prop.Name, "depotname", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // A JSON null gives GetString() null and ToString() an
                                        // empty string, so the name stays empty and the entry is
                                        // dropped.
                                        depotName = (prop.Value.GetString() ?? prop.Value.ToString() ?? string.Empty).Trim();
                                    }
                                }
                                // An entry is kept only with a positive code and a non-blank name;
                                // for example, {"id":"0","name":"X"} is skipped.
                                if (depotCode > 0 && !string.IsNullOrWhiteSpace(depotName))
                                {
                                    depotPairs.Add((depotCode, depotName));
                                }
                            }
                        }
                    }
                    else
                    {
                        // Handle JSON dictionary format: {"1":"Depot Name", "2":"Depot Name"}
                        foreach (var prop in root.EnumerateObject())
                        {
                            // Keys must parse as positive integers, so {"7":" North "} yields (7,
                            // "North") and {"abc":"X"} is skipped. A non-string value uses its raw
                            // JSON text, so 5 becomes "5".
                            if (int.TryParse(prop.Name, out int depotCode) && depotCode > 0)
                            {
                                string depotName = prop.Value.ValueKind == JsonValueKind.String ? (prop.Value.GetString() ?? "") : prop.Value.ToString();
                                depotName = depotName.Trim();
                                if (!string.IsNullOrWhiteSpace(depotName))
                                {
                                    depotPairs.Add((depotCode, depotName));
                                }
                            }
                        }
                    }
                }
                else if (root.ValueKind == JsonValueKind.Array)
                {
                    // A top-level array follows the same per-object rules as the "depots" array.
                    foreach (var depotElement in root.EnumerateArray())
                    {
                        if (depotElement.ValueKind == JsonValueKind.Object)
                        {
                            int depotCode = 0;
                            string depotName = string.Empty;
                            foreach (var prop in depotElement.EnumerateObject())
                            {
                                if (string.Equals(prop.Name, "id", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(prop.Name, "autono", StringComparison.OrdinalIgnoreCase))
                                {
                                    int.TryParse(prop.Value.ToString(), out depotCode);
                                }
                                else if (string.Equals(prop.Name, "name", StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(prop.Name, "depotname", StringComparison.OrdinalIgnoreCase))
                                {
                                    depotName = (prop.Value.GetString() ?? prop.Value.ToString() ?? string.Empty).Trim();
                                }
                            }
                            if (depotCode > 0 && !string.IsNullOrWhiteSpace(depotName))
                            {
                                depotPairs.Add((depotCode, depotName));
                            }
                        }
                    }
                }
            }

            // Insert or update into local MySQL 'fms_depots' table
            await connection.ExecuteAsync(@"
                    CREATE TABLE IF NOT EXISTS fms_depots (
                        autono INT NOT NULL,
                        depotname VARCHAR(50) DEFAULT '',
                        suppliercode VARCHAR(25) NOT NULL DEFAULT '',
                        PRIMARY KEY (autono, suppliercode)
                    );");

            // The table is created on demand, and its column widths are 25 for suppliercode and 50
            // for depotname. Values are cut to fit, so a 30-character code keeps its first 25
            // characters. The composite key lets the same depot code exist once per supplier.
            string normalizedSupplierCode = supplierCode.Length > 25 ? supplierCode.Substring(0, 25) : supplierCode;

            int syncedCount = 0;
            foreach (var pair in depotPairs)
            {
                // Names longer than 50 characters keep only their first 50.
                string cleanName = pair.DepotName.Length > 50 ? pair.DepotName.Substring(0, 50) : pair.DepotName;

                // An existing (autono, suppliercode) row only has its name updated. Depots missing
                // from this response stay in the table, and a code repeated within one response
                // ends with its last name.
                await connection.ExecuteAsync(@"
                    INSERT INTO fms_depots (autono, depotname, suppliercode)
                    VALUES (@AutoNo, @DepotName, @SupplierCode)
                    ON DUPLICATE KEY UPDATE depotname = VALUES(depotname);",
                    new { AutoNo = pair.DepotCode, DepotName = cleanName, SupplierCode = normalizedSupplierCode });
                // The count covers every pair written, inserts and updates alike, including
                // repeated codes.
                syncedCount++;
            }

            // Return all local depots from fms_depots for this supplier code to populate the dropdown
            var depotsFromDbList = await connection.QueryAsync<dynamic>(@"
                    SELECT autono AS DepotCode, depotname AS DepotName, suppliercode AS SupplierCode
                    FROM fms_depots
                    WHERE (@SupplierCode = '' OR suppliercode = @SupplierCode)
                    ORDER BY depotname ASC",
                new { SupplierCode = normalizedSupplierCode });

            // The list holds every stored row for this supplier, including rows from earlier
            // syncs; an empty supplier code returns all rows. NULL columns map to empty strings.
            var mappedDepotsFromDb = depotsFromDbList.Select(i => new
            {
                DepotCode = i.DepotCode?.ToString() ?? "",
                DepotName = i.DepotName?.ToString() ?? "",
                SupplierCode = i.SupplierCode?.ToString() ?? ""
            }).ToList();

            // totalDepots is the number of pairs written in this run, so it can differ from the
            // length of the depots list.
            return Ok(new
            {
                success = true,
                totalDepots = syncedCount,
                depots = mappedDepotsFromDb,
                message = $"Successfully synced {syncedCount} depots from FMS Fuel System API."
            });
        }
        catch (Exception ex)
        {
            // Failures from the HTTP calls, JSON parsing, database writes or cancellation are all
            // reported with the exception message and success false.
            return Ok(new { success = false, message = $"Failed to fetch depots from FMS Fuel System API: {ex.Message}" });
        }
    }
}
