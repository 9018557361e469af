/*
 * Wraps calls to the TFN HTTP API. Each public async method gets a bearer token through
 * GetAccessTokenAsync, builds a query-string URL on GetBaseUrl(environment) and sends it through
 * the shared _httpClient. Its catch-all then turns the outcome into a bool, string, list, tuple or
 * result object, so no exception escapes to the caller. FetchTransactionsDetailsAsync pages
 * through transactions by moving a date cursor and dropping duplicate rows, and it can switch to
 * an alternate customer number when the API reports that the user is not linked. The static
 * helpers read response bodies: two match error phrases, and ExtractTfnErrorMessage pulls a
 * readable message out of JSON or HTML.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Polly;
using Polly.Extensions.Http;
using System.Collections.Concurrent;
using System;
using System.Linq;
using Dapper;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TfnService : ITfnService
    {
        /// <summary>
        /// Sends the vehicle update as a PUT that carries every value in the query string and has
        /// no body. It returns true only for a 2xx response. Missing credentials, a blank
        /// registration, a failed request and any exception all return false.
        /// </summary>
        public async Task<bool> UpdateVehicleAsync(string environment, string username, string password, string customerNumber, string registration, int tankSize, int status = 4, string fleetNumber = null, string externalNumber = null)
        {
            try
            {
                // The token is requested first. A null result or a blank AccessToken ends the call
                // before any request is built, so a bad login never reaches the vehicle endpoint.
                var tokenResult = await GetAccessTokenAsync(environment, username, password, customerNumber);
                if (tokenResult == null || string.IsNullOrWhiteSpace(tokenResult.AccessToken))
                {
                    return false;
                }

                var baseUrl = GetBaseUrl(environment);
                // Spaces are removed and letters are upper-cased before the registration goes into
                // the URL, so " ab 12 cd " is sent as "AB12CD". A null registration becomes "" and
                // is rejected just below.
                string cleanReg = (registration ?? "").Replace(" ", "").Trim().ToUpper();
                if (string.IsNullOrWhiteSpace(cleanReg))
                {
                    return false;
                }

                // customerNumber is passed to Uri.EscapeDataString without a null check. A null
                // value throws there and lands in the catch, which returns false.
                string apiUrl = $"{baseUrl}/api/Vehicle?customerNumber={Uri.EscapeDataString(customerNumber)}&registration={Uri.EscapeDataString(cleanReg)}&tankSize={tankSize}&status={status}&api-version=3";
                // The optional fleet and external numbers are appended only when they are
                // non-blank, and they are trimmed first. A blank value therefore leaves the
                // parameter out of the URL instead of sending it empty.
                if (!string.IsNullOrWhiteSpace(fleetNumber))
                {
                    apiUrl += "&fleetNumber=" + Uri.EscapeDataString(fleetNumber.Trim());
                }
                if (!string.IsNullOrWhiteSpace(externalNumber))
                {
                    apiUrl += "&externalNumber=" + Uri.EscapeDataString(externalNumber.Trim());
                }

                using var request = new HttpRequestMessage(HttpMethod.Put, apiUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult.AccessToken);

                var response = await _httpClient.SendAsync(request);
                // The body is read on both paths so that a failure log can include the server's
                // explanation next to the status code.
                var responseBody = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // The null-conditional logger lets the service run without a logger. Logging
                    // is skipped silently in that case.
                    _logger?.LogWarning("TFN PUT /api/Vehicle failed for {Reg} ({StatusCode}): {Body}", cleanReg, response.StatusCode, responseBody);
                }
                else
                {
                    _logger?.LogInformation("TFN PUT /api/Vehicle succeeded for {Reg}: updated tankSize to {TankSize}L (status={Status})", cleanReg, tankSize, status);
                }

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                // The raw registration is logged here, not cleanRag's cleaned form, because the
                // exception may have been thrown before the cleaning ran.
                _logger?.LogError(ex, "Exception calling TFN PUT /api/Vehicle for {Reg}", registration);
                return false;
            }
        }

        /// <summary>
        /// Classifies a response body as a tank-capacity rejection by case-insensitive phrase
        /// matching. Null or blank input gives false.
        /// </summary>
        public static bool IsTankCapacityError(string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return false;
            }

            // The last clause is the broadest: any body that contains "tank" and one of the listed
            // words matches. For example, "Tank size of 60 litres exceeded" matches through "tank"
            // plus "litres" even though no full phrase appears. Because "tank" is matched as a
            // substring, words such as "tanks" count too.
            return responseBody.Contains("more than the tanks capacity", StringComparison.OrdinalIgnoreCase) ||
                   responseBody.Contains("more than the tank's capacity", StringComparison.OrdinalIgnoreCase) ||
                   responseBody.Contains("more than the tank capacity", StringComparison.OrdinalIgnoreCase) ||
                   responseBody.Contains("exceeds the tank capacity", StringComparison.OrdinalIgnoreCase) ||
                   responseBody.Contains("exceeds tank capacity", StringComparison.OrdinalIgnoreCase) ||
                   responseBody.Contains("tank capacity", StringComparison.OrdinalIgnoreCase) ||
                   (responseBody.Contains("tank", StringComparison.OrdinalIgnoreCase) &&
                    (responseBody.Contains("capacity", StringComparison.OrdinalIgnoreCase) ||
                     responseBody.Contains("tanksize", StringComparison.OrdinalIgnoreCase) ||
                     responseBody.Contains("tank size", StringComparison.OrdinalIgnoreCase) ||
                     responseBody.Contains("more than", StringComparison.OrdinalIgnoreCase) ||
                     responseBody.Contains("exceed", StringComparison.OrdinalIgnoreCase) ||
                     responseBody.Contains("greater than", StringComparison.OrdinalIgnoreCase) ||
                     responseBody.Contains("allocation", StringComparison.OrdinalIgnoreCase) ||
                     responseBody.Contains("litres", StringComparison.OrdinalIgnoreCase) ||
                     responseBody.Contains("liters", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Matches a driver-lookup failure by phrase, ignoring case. Any one of three patterns is
        /// enough: "Driver with cellphone"; "was not found for customer" together with "Driver"; or
        /// "not found" together with "cellphone".
        /// </summary>
        public static bool IsDriverNotFoundError(string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return false;
            }

            return responseBody.Contains("Driver with cellphone", StringComparison.OrdinalIgnoreCase) ||
                   (responseBody.Contains("was not found for customer", StringComparison.OrdinalIgnoreCase) && responseBody.Contains("Driver", StringComparison.OrdinalIgnoreCase)) ||
                   (responseBody.Contains("not found", StringComparison.OrdinalIgnoreCase) && responseBody.Contains("cellphone", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the raw transaction JSON for one request and leaves parsing to callers. The body
        /// is returned whatever the HTTP status, so an error body comes back as text as well. A
        /// failed login or any exception gives an empty string.
        /// </summary>
        public async Task<string> GetTransactionsAsync(string environment, string username, string password, string customerNumber, DateTime capturedDateAfter)
        {
            try
            {
                var tokenResult = await GetAccessTokenAsync(environment, username, password, customerNumber);
                if (tokenResult == null || string.IsNullOrWhiteSpace(tokenResult.AccessToken)) return string.Empty;

                var baseUrl = GetBaseUrl(environment);
                // The DateTime is formatted exactly as given, to whole seconds, with no time-zone
                // conversion.
                var isoDate = capturedDateAfter.ToString("yyyy-MM-ddTHH:mm:ssZ");
                string apiUrl = $"{baseUrl}/api/FetchTransactions?customerNumber={Uri.EscapeDataString(customerNumber)}&capturedDateAfter={Uri.EscapeDataString(isoDate)}&api-version=1";

                using var request = new HttpRequestMessage(HttpMethod.Get, apiUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult.AccessToken);

                var response = await _httpClient.SendAsync(request);
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                // The exception is discarded. Callers cannot tell a thrown error from a failed
                // login, because both give an empty string.
                return string.Empty;
            }
        }

        /// <summary>
        /// Parses the output of GetTransactionsAsync with case-insensitive property names. An empty
        /// string, a JSON null, a body that does not parse, or any error becomes an empty list, so
        /// the caller never receives null.
        /// </summary>
        public async Task<List<TfnTransactionDetailsDto>> FetchTransactionsAsync(string environment, string username, string password, string customerNumber, DateTime capturedDateAfter)
        {
            try
            {
                var rawJson = await GetTransactionsAsync(environment, username, password, customerNumber, capturedDateAfter);
                if (string.IsNullOrWhiteSpace(rawJson)) return new List<TfnTransactionDetailsDto>();

                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var list = JsonSerializer.Deserialize<List<TfnTransactionDetailsDto>>(rawJson, options);
                return list ?? new List<TfnTransactionDetailsDto>();
            }
            catch
            {
                return new List<TfnTransactionDetailsDto>();
            }
        }

        /// <summary>
        /// Fetches transactions across up to three requests. Each request starts at the capture
        /// time of the previous page's last row, and the collected rows are returned together with
        /// the last status and raw body. The tuple's ErrorMessage carries a summary even on
        /// success.
        /// </summary>
        public async Task<(bool Success, int HttpStatusCode, string ErrorMessage, string RawPayload, List<TfnTransactionDetailsDto> Transactions)> FetchTransactionsDetailsAsync(string environment, string username, string password, string customerNumber, DateTime capturedDateAfter)
        {
            try
            {
                // The token is requested with a null customer number, unlike GetTransactionsAsync,
                // which passes the customer number.
                var tokenResult = await GetAccessTokenAsync(environment, username, password, null);
                if (tokenResult == null || string.IsNullOrWhiteSpace(tokenResult.AccessToken))
                {
                    // A failed login is reported as status 401 with an empty payload and an empty
                    // list. No HTTP request has been made at that point.
                    return (false, 401, "Failed to obtain TFN OAuth Bearer access token.", string.Empty, new List<TfnTransactionDetailsDto>());
                }

                var baseUrl = GetBaseUrl(environment);
                var allItems = new List<TfnTransactionDetailsDto>();
                // Rows are keyed by their full serialized JSON, so only rows that are identical in
                // every field are treated as duplicates.
                var seenItems = new HashSet<string>();
                string lastRawJson = string.Empty;
                int lastStatusCode = 200;

                DateTime currentSearchDate = capturedDateAfter;
                int page = 0;
                // page is incremented only after a full page whose cursor moved forward, so the
                // loop makes at most three page requests. A retry with the alternate customer
                // counts toward the same page.
                const int maxPages = 3; // Allow up to 3 pages (300 rows)

                while (page < maxPages)
                {
                    var isoDate = currentSearchDate.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    string apiUrl = $"{baseUrl}/api/FetchTransactions?customerNumber={Uri.EscapeDataString(customerNumber)}&capturedDateAfter={Uri.EscapeDataString(isoDate)}&api-version=1";

                    using var request = new HttpRequestMessage(HttpMethod.Get, apiUrl);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult.AccessToken);

                    var response = await _httpClient.SendAsync(request);
                    var rawJson = await response.Content.ReadAsStringAsync();

                    // A 401 whose body says the user is not linked triggers one retry with an
                    // alternate customer number, when one exists. Reassigning customerNumber keeps
                    // every later page on the alternate number as well.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && rawJson.Contains("User not linked to requested customer", StringComparison.OrdinalIgnoreCase))
                    {
                        var alternateCustomer = GetAlternateCustomerNumber(customerNumber);
                        if (!string.IsNullOrWhiteSpace(alternateCustomer))
                        {
                            customerNumber = alternateCustomer;
                            string altUrl = $"{baseUrl}/api/FetchTransactions?customerNumber={Uri.EscapeDataString(customerNumber)}&capturedDateAfter={Uri.EscapeDataString(isoDate)}&api-version=1";
                            using var altReq = new HttpRequestMessage(HttpMethod.Get, altUrl);
                            altReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult.AccessToken);
                            response = await _httpClient.SendAsync(altReq);
                            var altRj = await response.Content.ReadAsStringAsync();
                            rawJson = altRj;
                        }
                    }

                    // These hold the response of the most recent request, including a retry. They
                    // are returned as the tuple's status and payload.
                    lastStatusCode = (int)response.StatusCode;
                    lastRawJson = rawJson;

                    if (!response.IsSuccessStatusCode)
                    {
                        // An error after rows have been collected ends the loop and still reports
                        // success. The returned status code and raw payload are then those of the
                        // failing request.
                        if (allItems.Count > 0)
                        {
                            break; // Return what we have so far
                        }
                        // An error on the first page fails the whole call, and the status and body
                        // of that failing response are returned.
                        return (false, (int)response.StatusCode, $"TFN API responded with HTTP {(int)response.StatusCode}: {rawJson}", rawJson, new List<TfnTransactionDetailsDto>());
                    }

                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    // A body of JSON null becomes an empty list, which the next check treats as
                    // the end of the results.
                    var list = JsonSerializer.Deserialize<List<TfnTransactionDetailsDto>>(rawJson, options) ?? new List<TfnTransactionDetailsDto>();

                    if (list.Count == 0) break;

                    // HashSet.Add returns false for a key it already holds, so the Where filter
                    // keeps only rows not seen before. AddRange runs the filter at once, so the
                    // set is updated in step.
                    allItems.AddRange(list.Where(i => seenItems.Add(JsonSerializer.Serialize(i))));

                    // If we got fewer than 100 items, this is the last page of results
                    if (list.Count < 100)
                    {
                        // A page of fewer than 100 rows is taken as the final one. A page of
                        // exactly 100 rows leads to another request.
                        break;
                    }

                    // Identify the latest date in this page to continue searching correctly
                    var lastItem = list.LastOrDefault();
                    // The cursor comes from the last row in the order the API returned the rows,
                    // using CapturedDate when present and TransactionDate otherwise.
                    var nextCursorDate = lastItem?.CapturedDate ?? lastItem?.TransactionDate;
                    // A missing date, or one that does not move past the current cursor, stops the
                    // loop. Without this check, a full page made entirely of rows from the same
                    // second would be requested again and again with the same cursor.
                    if (nextCursorDate == null || nextCursorDate <= currentSearchDate)
                    {
                        break;
                    }

                    // The next request starts at the last row's time, so rows captured in the same
                    // second are fetched too. Rows already collected are skipped when added.
                    currentSearchDate = nextCursorDate.Value;
                    // A cursor later than the current UTC time stops paging before another request
                    // is made.
                    if (currentSearchDate > DateTime.UtcNow)
                        break;

                    page++;
                }

                // On success, the message reports the number of distinct rows collected, which can
                // be fewer than the number of rows received.
                return (true, lastStatusCode, $"Successfully fetched {allItems.Count} transaction(s).", lastRawJson, allItems);
            }
            catch (Exception ex)
            {
                // The exception's full text, including the stack trace, is returned as the raw
                // payload.
                return (false, 500, "Exception fetching transactions: " + ex.Message, ex.ToString(), new List<TfnTransactionDetailsDto>());
            }
        }

        /// <summary>
        /// Produces a short, readable message from an error response. It tries several JSON fields
        /// in a fixed order, then falls back to the body with its tags removed, and finally to
        /// "HTTP {status} {reason}" when nothing readable is left.
        /// </summary>
        public static string ExtractTfnErrorMessage(string responseBody, int statusCode, string reasonPhrase = null)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return $"HTTP {statusCode} {reasonPhrase ?? "Error"}";
            }

            try
            {
                // A body that is not JSON throws here. So does a JSON root that is not an object,
                // which throws on TryGetProperty. Both cases skip to the text fallback below.
                using var jsonDoc = JsonDocument.Parse(responseBody);
                var root = jsonDoc.RootElement;

                // "Message" is checked before "message", and the first non-blank string wins,
                // trimmed.
                if (root.TryGetProperty("Message", out var msgElem) && msgElem.ValueKind == JsonValueKind.String)
                {
                    var msg = msgElem.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(msg)) return msg.Trim();
                }
                if (root.TryGetProperty("message", out var msgLowerElem) && msgLowerElem.ValueKind == JsonValueKind.String)
                {
                    var msg = msgLowerElem.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(msg)) return msg.Trim();
                }

                if (root.TryGetProperty("ValidationResult", out var valResElem) && valResElem.ValueKind == JsonValueKind.String)
                {
                    var val = valResElem.GetString() ?? "";
                    // A ValidationResult of exactly "Failed", in any case, is skipped because it
                    // carries no detail. The search then goes on to the error collections.
                    if (!string.IsNullOrWhiteSpace(val) && !val.Equals("Failed", StringComparison.OrdinalIgnoreCase))
                        return val.Trim();
                }

                // If "Errors" is absent, the second TryGetProperty is tried with "errors". Only
                // string values inside the collection are collected.
                if (root.TryGetProperty("Errors", out var errElem) || root.TryGetProperty("errors", out errElem))
                {
                    if (errElem.ValueKind == JsonValueKind.Object)
                    {
                        var details = new List<string>();
                        foreach (var prop in errElem.EnumerateObject())
                        {
                            if (prop.Value.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var item in prop.Value.EnumerateArray())
                                {
                                    if (item.ValueKind == JsonValueKind.String) details.Add(item.GetString());
                                }
                            }
                            else if (prop.Value.ValueKind == JsonValueKind.String)
                            {
                                details.Add(prop.Value.GetString());
                            }
                        }
                        // For example, {"errors":{"Reg":["Required","Too long"],"Tank":"Too big"}}
                        // gives "Required; Too long; Too big". The property names are not
                        // included.
                        if (details.Count > 0) return string.Join("; ", details);
                    }
                    else if (errElem.ValueKind == JsonValueKind.Array)
                    {
                        var details = new List<string>();
                        foreach (var item in errElem.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String) details.Add(item.GetString());
                        }
                        if (details.Count > 0) return string.Join("; ", details);
                    }
                }
            }
            catch
            {
                // Not valid JSON, fall back to raw string
            }

            // The non-greedy pattern removes each tag on its own, so "<h1>Bad Gateway</h1>"
            // becomes "Bad Gateway". Text longer than 200 characters is cut to 200 and "..." is
            // added.
            var strippedHtml = System.Text.RegularExpressions.Regex.Replace(responseBody, "<.*?>", string.Empty).Trim();
            if (strippedHtml.Length > 200)
            {
                strippedHtml = strippedHtml.Substring(0, 200) + "...";
            }
            // A body made only of tags ends up blank after stripping, and is reported using the
            // status code and reason phrase instead.
            if (string.IsNullOrWhiteSpace(strippedHtml))
            {
                return $"HTTP {statusCode} {reasonPhrase ?? "Error"}";
            }
            return strippedHtml;
        }

        /// <summary>
        /// Returns the trimmed virtual card number read from the top-level "VirtualCardNumber" or
        /// "virtualCardNumber" property. Any failure returns null: no token, a non-2xx response, a
        /// missing property, or any exception.
        /// </summary>
        public async Task<string> GetVirtualCardNumberAsync(string environment, string username, string password, string customerNumber, string vehicleRegistration)
        {
            try
            {
                var tokenResult = await GetAccessTokenAsync(environment, username, password, null);
                if (tokenResult == null || string.IsNullOrWhiteSpace(tokenResult.AccessToken)) return null;

                var baseUrl = GetBaseUrl(environment);
                // vehicleRegistration is sent as given, without the space removal and upper-casing
                // that UpdateVehicleAsync applies. No api-version parameter is added.
                string apiUrl = $"{baseUrl}/api/VirtualCardNumber?customerNumber={Uri.EscapeDataString(customerNumber)}&vehicleRegistration={Uri.EscapeDataString(vehicleRegistration)}";

                using var request = new HttpRequestMessage(HttpMethod.Get, apiUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult.AccessToken);

                var response = await _httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode) return null;

                var rawJson = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(rawJson);
                if (doc.RootElement.TryGetProperty("VirtualCardNumber", out var vcnElement) ||
                    doc.RootElement.TryGetProperty("virtualCardNumber", out vcnElement))
                {
                    // GetString returns null for a JSON null and throws for a number or object.
                    // The outer catch turns that exception into null.
                    return vcnElement.GetString()?.Trim();
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Queries the balance for one sub-account. Every outcome is reported in a
        /// TfnSubAccountBalanceResult with a status code and message; nothing is thrown.
        /// </summary>
        public async Task<TfnSubAccountBalanceResult> GetSubAccountBalanceAsync(string environment, string username, string password, string customerNumber, string apiVersion = "3")
        {
            try
            {
                // A blank customer number is rejected as 400 before any token is requested.
                if (string.IsNullOrWhiteSpace(customerNumber))
                {
                    return new TfnSubAccountBalanceResult
                    {
                        Success = false,
                        StatusCode = 400,
                        Message = "TFN Customer Number (Sub-Account) is required to query SubAccountBalance."
                    };
                }

                var tokenResult = await GetAccessTokenAsync(environment, username, password, customerNumber);
                if (tokenResult == null || string.IsNullOrWhiteSpace(tokenResult.AccessToken))
                {
                    return new TfnSubAccountBalanceResult
                    {
                        Success = false,
                        StatusCode = 401,
                        CustomerNumber = customerNumber,
                        Message = "Failed to authenticate with TFN API."
                    };
                }

                var baseUrl = GetBaseUrl(environment);
                // The customer number is trimmed here. A blank apiVersion falls back to "3", so
                // passing "" or null matches the default.
                var apiUrl = $"{baseUrl}/api/SubAccountBalance?customerNumber={Uri.EscapeDataString(customerNumber.Trim())}&api-version={Uri.EscapeDataString(string.IsNullOrWhiteSpace(apiVersion) ? "3" : apiVersion.Trim())}";

                using var request = new HttpRequestMessage(HttpMethod.Get, apiUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult.AccessToken);

                var response = await _httpClient.SendAsync(request);
                var rawJson = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // On a non-2xx response, ExtractTfnErrorMessage reduces the body to a readable
                    // message. The raw body is kept in RawJson for diagnosis.
                    var friendlyMsg = ExtractTfnErrorMessage(rawJson, (int)response.StatusCode, response.ReasonPhrase);
                    return new TfnSubAccountBalanceResult
                    {
                        Success = false,
                        StatusCode = (int)response.StatusCode,
                        CustomerNumber = customerNumber,
                        Message = $"TFN SubAccountBalance error: {friendlyMsg}",
                        RawJson = rawJson
                    };
                }

                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var parsed = JsonSerializer.Deserialize<TfnSubAccountBalanceSerializable>(rawJson, options);

                // Deserialize returns null only for a JSON null body. A malformed body throws
                // instead and is reported as 500 by the catch below.
                if (parsed == null)
                {
                    return new TfnSubAccountBalanceResult
                    {
                        Success = false,
                        StatusCode = 500,
                        CustomerNumber = customerNumber,
                        Message = "TFN SubAccountBalance returned an empty or unreadable payload.",
                        RawJson = rawJson
                    };
                }

                // The customer number from the payload is preferred, and the requested one is used
                // when the payload leaves it blank.
                return new TfnSubAccountBalanceResult
                {
                    Success = true,
                    StatusCode = (int)response.StatusCode,
                    CustomerNumber = !string.IsNullOrWhiteSpace(parsed.CustomerNumber) ? parsed.CustomerNumber : customerNumber,
                    AccountBalance = parsed.AccountBalance,
                    AccountAvailableBalance = parsed.AccountAvailableBalance,
                    Message = "TFN Sub-Account Balance retrieved successfully.",
                    RawJson = rawJson
                };
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error querying TFN SubAccountBalance for customer {CustomerNumber}", customerNumber);
                return new TfnSubAccountBalanceResult
                {
                    Success = false,
                    StatusCode = 500,
                    CustomerNumber = customerNumber,
                    Message = "Error querying TFN SubAccountBalance: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Searches depth-first through objects and arrays for a property named
        /// CurrentVirtualCardNumber or VirtualCardNumber, ignoring case. It returns the first
        /// non-blank value, trimmed. For example, {"data":[{"card":{"VirtualCardNumber":" 123 "}}]}
        /// gives "123".
        /// </summary>
        private static string FindVirtualCardNumberInJson(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in element.EnumerateObject())
                {
                    if (prop.Name.Equals("CurrentVirtualCardNumber", StringComparison.OrdinalIgnoreCase) ||
                        prop.Name.Equals("VirtualCardNumber", StringComparison.OrdinalIgnoreCase))
                    {
                        // GetString accepts only string or null values. A matching property that
                        // holds a number, object or array throws here, and this method does not
                        // catch it.
                        var val = prop.Value.GetString();
                        if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
                    }
                    // If a matching property is blank, the search goes on into that property's
                    // value and then into the properties that follow it, so a later match can
                    // still be found.
                    var nested = FindVirtualCardNumberInJson(prop.Value);
                    if (!string.IsNullOrWhiteSpace(nested)) return nested;
                }
            }
            else if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    var nested = FindVirtualCardNumberInJson(item);
                    if (!string.IsNullOrWhiteSpace(nested)) return nested;
                }
            }
            return null;
        }

        /// <summary>
        /// Because the field is static, every TfnService instance in the process shares one cache.
        /// ConcurrentDictionary lets concurrent requests read and write it without extra locking.
        /// Each entry holds a token and its expiry time.
        /// </summary>
        static readonly ConcurrentDictionary<string, (string Token, DateTime Expiry)> _tokenCache = new();
    }
}
