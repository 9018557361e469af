/*
 * Sends a fuel order to an external order API over HTTP and reports the outcome.
 * PushMelnezoOrderAsync first calls ResolveZentarexCredentialsAsync with the depot's Code to read
 * the endpoint and key from database tables, where supplier-specific keys are laid over the
 * default server row. It then normalizes the key into a bearer token, builds an anonymous payload
 * and posts it as JSON. It returns a success flag, the remote reference number, the serialized
 * request and a status-prefixed response text. The caller supplies the open connection, and
 * nothing is kept between calls.
 */
using System.Data;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TalnoMexFmsService : ITalnoMexFmsService
    {
        /// <summary>
        /// Resolves the URL and key in up to three passes: the default apiservers row, then
        /// apiserverschild by subcontractor code, then supplierapiaccessinfo by CR number. Each
        /// later match replaces the key. A failed query or decrypt in a pass is swallowed, so the
        /// values from earlier passes stay in place.
        /// </summary>
        private async Task<(string ApiUrl, string ApiKey)> ResolveZentarexCredentialsAsync(IDbConnection conn, string? suppCode)
        {
            // 1. Fetch the official default server credentials from apiservers (apino = 6)
            string apiUrl = _serviceProvider?.GetService<IConfiguration>()?["ExternalApis:Tffl"] ?? "https://fuel-orders.example/api/external";
            string apiKey = string.Empty;
            try
            {
                var apiServerRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT * FROM apiservers 
                    WHERE apino = 6 
                    LIMIT 1;"
                );
                if (apiServerRow != null)
                {
                    string urlVal = Convert.ToString(apiServerRow.apiurl ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(urlVal)) 
                    {
                        var lower = urlVal.ToLower();
                        if (!lower.Contains("127.0.0.1") && !lower.Contains("localhost"))
                        {
                            apiUrl = urlVal.TrimEnd('/');
                        }
                    }

                    string keyVal = CryptoHelper.Decrypt(Convert.ToString(apiServerRow.apikey ?? "").Trim());
                    string passwordVal = CryptoHelper.Decrypt(Convert.ToString(apiServerRow.apipassword ?? "").Trim());
                    // The decrypted key wins, and the password column is used only when the key
                    // decrypts to blank.
                    apiKey = !string.IsNullOrWhiteSpace(keyVal) ? keyVal : passwordVal;
                }
            }
            catch { /* ignore and fallback */ }

            // 2. Fetch child/supplier specific overrides from apiserverschild & supplierapiaccessinfo
            if (!string.IsNullOrWhiteSpace(suppCode))
            {
                // Check apiserverschild (subcontractorno matching)
                try
                {
                    // Both sides are trimmed so stray spaces in the stored subcontractor number
                    // still match. This block runs only when a non-blank supplier code was passed.
                    var childRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT * FROM apiserverschild
                        WHERE apiserverno = 6 AND TRIM(subcontractorno) = @SubCode
                        LIMIT 1;",
                        new { SubCode = suppCode.Trim() }
                    );

                    if (childRow != null)
                    {
                        var childDict = childRow as IDictionary<string, object>;
                        if (childDict != null)
                        {
                            // Support various key column aliases
                            string[] keyProps = { "apikey", "apipassword", "apiaccountno", "token" };
                            // Columns are tried in list order, and the first one that is present,
                            // non-blank and decrypts to non-blank wins. For example, if apikey
                            // decrypts to whitespace but apipassword decrypts to a value,
                            // apipassword is used.
                            foreach (var key in keyProps)
                            {
                                if (childDict.TryGetValue(key, out var kVal) && kVal != null && !string.IsNullOrWhiteSpace(kVal.ToString()))
                                {
                                    var decrypted = CryptoHelper.Decrypt(kVal.ToString()!.Trim());
                                    if (!string.IsNullOrWhiteSpace(decrypted))
                                    {
                                        apiKey = decrypted;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch { /* ignore */ }

                // Check supplierapiaccessinfo (crnumber matching) to override parameters
                try
                {
                    // This lookup runs after the child lookup, so a key found here overrides any
                    // key taken from apiserverschild.
                    var supAccessRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT * FROM supplierapiaccessinfo
                        WHERE apitype = 6 AND TRIM(crnumber) = @SubCode
                        LIMIT 1;",
                        new { SubCode = suppCode.Trim() }
                    );

                    if (supAccessRow != null)
                    {
                        var supDict = supAccessRow as IDictionary<string, object>;
                        if (supDict != null)
                        {
                            string[] supKeyProps = { "apikey", "ApiKey", "webserverkey", "token", "password" };
                            foreach (var key in supKeyProps)
                            {
                                if (supDict.TryGetValue(key, out var sVal) && sVal != null && !string.IsNullOrWhiteSpace(sVal.ToString()))
                                {
                                    var decrypted = CryptoHelper.Decrypt(sVal.ToString()!.Trim());
                                    if (!string.IsNullOrWhiteSpace(decrypted))
                                    {
                                        apiKey = decrypted;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch { /* ignore */ }
            }

            // The slash is trimmed again because the configured or built-in URL was not trimmed
            // when it was kept.
            return (apiUrl.TrimEnd('/'), apiKey);
        }

        public async Task<(bool Success, string ReferenceNo, string RequestBody, string ResponseBody)> PushMelnezoOrderAsync(
            IDbConnection connection, 
            int orderNo, 
            string horseRegNo, 
            string driverName, 
            DateTime orderDate, 
            decimal orderLiter, 
            dynamic depotObj)
        {
            // The depot's Code serves as the supplier code. A null depot or code skips both
            // override lookups and leaves the default key.
            var (apiUrl, rawApiKey) = await ResolveZentarexCredentialsAsync(connection, (string?)depotObj?.Code?.ToString());

            if (string.IsNullOrWhiteSpace(apiUrl))
                throw new InvalidOperationException("ZENTAREX API URL is missing. Please configure the external API URL in Tenant Master or App settings.");

            // The blank check comes after normalization, so a key that normalizes to blank is
            // rejected as well.
            var bearerKey = RemotePushFormatter.NormalizeApiKey(rawApiKey);
            if (string.IsNullOrWhiteSpace(bearerKey))
                throw new InvalidOperationException("ZENTAREX API Key is missing. Please verify your API access configuration for ZENTAREX API.");


            // --- 2. Build JSON Payload ---
            string commDate = orderDate.ToString("yyyy-MM-ddTHH:mm:ss.fff") + "Z";
            // The remote order number is returned to the caller along with the result, so the
            // pushed order can be matched to orderNo.
            var remoteOrderNo = RemotePushFormatter.BuildRemoteOrderNumber(orderNo);

            var payload = new
            {
                submittedBy = "talnomex",
                referenceNo = remoteOrderNo,
                operator_name = "talnomex fms",
                vehicle_Type = "B",
                vehicle_Reg_no = horseRegNo,
                trailer1 = "",
                trailer2 = "",
                driver_Name = driverName,
                driver_Surname = driverName,
                orders = new[]
                {
                    new
                    {
                        commitmentDate = commDate,
                        product = "D",
                        units = "L",
                        quantity = orderLiter
                    }
                }
            };

            // jsonBody is used only in the returned tuple. The request body is serialized
            // separately from the same payload object when the content is created below.
            string jsonBody = RemotePushFormatter.EscapeJsonForDisplay(System.Text.Json.JsonSerializer.Serialize(payload));

            // --- 3. Send HTTP Request ---
            using var client = new HttpClient();
            // A timeout or network failure surfaces as an exception from SendAsync rather than as
            // a false result.
            client.Timeout = TimeSpan.FromSeconds(30);

            var req = new HttpRequestMessage(HttpMethod.Post, apiUrl);
            req.Headers.Add("Authorization", $"Bearer {bearerKey}");
            req.Content = System.Net.Http.Json.JsonContent.Create(payload);

            var response = await client.SendAsync(req);
            var responseText = await response.Content.ReadAsStringAsync();

            // Any 2xx status counts as success. Other statuses return false with the numeric code
            // prefixed to the response text instead of throwing.
            if (response.IsSuccessStatusCode)
            {
                return (true, remoteOrderNo, jsonBody, $"[HTTP 200] {responseText}");
            }
            else
            {
                return (false, remoteOrderNo, jsonBody, $"[HTTP {(int)response.StatusCode}] {responseText}");
            }
        }
    }
}
