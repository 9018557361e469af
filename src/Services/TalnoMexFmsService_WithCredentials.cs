/*
 * Resolves a base URL and an access token for an external API by trying credential sources in a
 * fixed order and keeping the first token that is not blank. The depot object passed in is read
 * first. If a supplier code is given and there is still no token, a child-level row and then a
 * legacy supplier row are read, and finally an admin-level row, which can also supply the URL.
 * Each source sits in its own try block, so a failing query or a missing dynamic member only moves
 * the search on to the next source. The environment read from the depot matters only at the end,
 * where TEST swaps the URL if nothing has overridden the live default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Data;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.CSharp.RuntimeBinder;
using Talnomex.Dashboard.Backend.Services.Fms;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TalnoMexFmsService : ITalnoMexFmsService
    {
        /// <summary>
        /// Returns the URL with trailing slashes removed and a trimmed token, which stays empty
        /// when no source yields one. depotObj may be null, and conn must be open for the queries
        /// to succeed.
        /// </summary>
        private async Task<(string BaseUrl, string Token)> ResolveMelnezoCredentialsAsync(System.Data.IDbConnection conn, dynamic? depotObj, string suppCode)
        {
            string token = string.Empty;
            string env = "LIVE";
            var config = _serviceProvider?.GetService<IConfiguration>();
            // liveUrl is kept apart from baseUrl so the end of the method can tell whether the
            // admin row replaced the default.
            string liveUrl = config?["ExternalApis:Melnezo"] ?? "https://otr.melnezo.co.za";
            string baseUrl = liveUrl;

            // 1. Try depot table
            try
            {
                // A missing member on depotObj throws at runtime and is swallowed below, which
                // also skips the environment read, since both reads share one try block.
                string tRaw = Convert.ToString((depotObj != null ? depotObj.melnezotoken : "") ?? "")?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(tRaw))
                {
                    // If decryption gives a blank string, the token stays blank and the
                    // child-level lookup still runs.
                    token = CryptoHelper.Decrypt(tRaw);
                }

                string envRaw = Convert.ToString((depotObj != null ? depotObj.melnezoenvironment : "") ?? "")?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(envRaw))
                {
                    env = envRaw.ToUpperInvariant();
                }
            }
            catch { }

            // 2. Try apiserverschild (Child Level overrides)
            if (string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(suppCode))
            {
                try
                {
                    // A non-typed Dapper query returns a dynamic row that can be read as a
                    // dictionary, or null when no row matches, in which case the pattern check
                    // below fails.
                    var adminChildObj = await conn.QueryFirstOrDefaultAsync(
                        @"
                        SELECT * FROM apiserverschild
                        WHERE apiserverno = 5 AND TRIM(subcontractorno) = @SubCode
                        LIMIT 1;",
                        new { SubCode = suppCode.Trim() });

                    if (adminChildObj is IDictionary<string, object> childDict)
                    {
                        // The order decides the winner: if apikey is blank and apipassword
                        // decrypts to "abc", the token becomes "abc" and apiaccountno is never
                        // read.
                        string[] fieldsToCheck = new[] { "apikey", "apipassword", "apiaccountno", "token" };
                        foreach (var field in fieldsToCheck)
                        {
                            if (childDict.TryGetValue(field, out var val) && val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                            {
                                string decrypted = CryptoHelper.Decrypt(val.ToString()!.Trim());
                                if (!string.IsNullOrWhiteSpace(decrypted))
                                {
                                    token = decrypted;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { }

                // Try supplierapiaccessinfo legacy table
                if (string.IsNullOrWhiteSpace(token))
                {
                    try
                    {
                        var legacyObj = await conn.QueryFirstOrDefaultAsync(
                            @"
                            SELECT * FROM supplierapiaccessinfo
                            WHERE apitype = 5 AND TRIM(crnumber) = @SubCode
                            LIMIT 1;",
                            new { SubCode = suppCode.Trim() });

                        if (legacyObj is IDictionary<string, object> legacyDict)
                        {
                            // Both spellings of the key column are checked because dictionary
                            // lookups on the row can depend on letter case.
                            string[] legacyFields = new[] { "apikey", "ApiKey", "token", "password" };
                            foreach (var field in legacyFields)
                            {
                                if (legacyDict.TryGetValue(field, out var val) && val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                                {
                                    string decrypted = CryptoHelper.Decrypt(val.ToString()!.Trim());
                                    if (!string.IsNullOrWhiteSpace(decrypted))
                                    {
                                        token = decrypted;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // 3. Fetch token/url configuration from apiservers Admin Level
            try
            {
                // Runs even when a token is already known, because this row is also the only
                // source of a URL override.
                var adminConfigObj = await conn.QueryFirstOrDefaultAsync(
                    "SELECT apikey, apipassword, apiuser, apiurl FROM apiservers WHERE apino = 5 LIMIT 1;");

                if (adminConfigObj != null)
                {
                    // Fetch master token from Admin level if not found yet
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        string adminKey = CryptoHelper.Decrypt(Convert.ToString(adminConfigObj.apikey ?? "").Trim());
                        string adminPassword = CryptoHelper.Decrypt(Convert.ToString(adminConfigObj.apipassword ?? "").Trim());
                        string adminUser = CryptoHelper.Decrypt(Convert.ToString(adminConfigObj.apiuser ?? "").Trim());
                        // Falls back from key to password to user, and the user value is taken
                        // even when it is blank.
                        token = !string.IsNullOrWhiteSpace(adminKey) ? adminKey : !string.IsNullOrWhiteSpace(adminPassword) ? adminPassword : adminUser;
                    }

                    // Fetch URL from Admin level
                    string adminU = Convert.ToString(adminConfigObj.apiurl ?? "").Trim();
                    // A loopback address is ignored, which leaves the live default in place.
                    if (!string.IsNullOrWhiteSpace(adminU) && !adminU.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase) && !adminU.Contains("localhost", StringComparison.OrdinalIgnoreCase))
                    {
                        baseUrl = adminU.TrimEnd('/');
                    }
                }
            }
            catch { }

            // Fallback redirect
            if (string.Equals(env, "TEST", StringComparison.OrdinalIgnoreCase) && baseUrl.Equals(liveUrl, StringComparison.OrdinalIgnoreCase))
            {
                // Only applies while baseUrl still equals the live default, so an admin URL wins
                // even in TEST.
                baseUrl = config?["ExternalApis:MelnezoTest"] ?? "https://otrsup.melnezo.co.za";
            }

            return (baseUrl.TrimEnd('/'), token.Trim());
        }
    }
}
