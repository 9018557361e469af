/*
 * Calls a remote order, proof-of-delivery, exception-tracking, stock and offline-goods HTTP API
 * for one environment at a time, and turns each reply into a result object or tuple for the
 * dashboard backend. Every method follows the same path: it gets a bearer token (a caller-supplied
 * one where the signature allows, otherwise from GetAccessTokenAsync), builds the URL from
 * GetBaseUrl with each query value passed through Uri.EscapeDataString, sends the request on the
 * shared _httpClient, and reads the body as a string whatever the status. Failures inside the
 * request block come back as a synthetic status 500 with the exception text rather than being
 * thrown. GetTransactionsWithUtilisedOrdersDetailsAsync does the most work: it walks forward
 * through time windows, removes duplicate transactions and rebuilds a single raw JSON array from
 * the pages it fetched.
 */
using Polly;
using Talnomex.Dashboard.Backend.Options;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TfnService : ITfnService
{
    /// <summary>
    /// Posts a caller-built order JSON to the orders endpoint and reports the outcome; the payload
    /// is sent as given, with no parsing or checks.
    /// </summary>
    public async Task<TfnPushOrderResult> PushOrder(string environment, string jsonPayload, string? accessToken = null)
    {
        var tokenResult = accessToken;
        // A non-blank caller token is used as is, which lets a batch share one token; otherwise a
        // token is fetched using only the environment, not a username and password.
        if (string.IsNullOrWhiteSpace(tokenResult))
        {
            var tokenResponse = await GetAccessTokenAsync(environment);
            if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
            {
                // The 401 here is made up locally; no HTTP request has been sent at this point.
                return new TfnPushOrderResult
                {
                    IsSuccess = false,
                    StatusCode = 401,
                    Message = "Failed to obtain TFN OAuth Bearer access token for push order."
                };
            }
            tokenResult = tokenResponse.AccessToken;
        }

        var baseUrl = GetBaseUrl(environment);
        // This endpoint is called with api-version 4, while the other endpoints in this class use
        // version 3 or no version.
        var endpoint = $"{baseUrl}/api/orders?api-version=4";
        
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult);
            // A null payload is sent as an empty body, because StringContent throws on a null
            // string.
            request.Content = new StringContent(jsonPayload ?? string.Empty, Encoding.UTF8, "application/json");

            // The body is read whatever the status, so a failure message can carry the server's
            // error text.
            var response = await _httpClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();

            // Build a single-order JSON array to act as the rawResponse parameter payload
            var rawResponseJsonArray = string.IsNullOrWhiteSpace(body) 
                ? "[]" 
                : $"[{body}]";

            // RawResponse wraps the body in brackets, so a body of {"id":1} becomes [{"id":1}] and
            // a blank body becomes []; ReceiptResponse keeps the body without the brackets.
            return new TfnPushOrderResult
            {
                IsSuccess = response.IsSuccessStatusCode,
                StatusCode = (int)response.StatusCode,
                Message = response.IsSuccessStatusCode ? "Successfully pushed order to TFN." : $"TFN API responded with HTTP {(int)response.StatusCode}: {body}",
                RawResponse = rawResponseJsonArray,
                ReceiptResponse = body
            };
        }
        catch (Exception ex)
        {
            // StatusCode 500 here means an exception was thrown, not that the server replied 500;
            // RawResponse holds the full exception text with its stack trace.
            return new TfnPushOrderResult
            {
                IsSuccess = false,
                StatusCode = 500,
                Message = $"Exception pushing TFN order: {ex.Message}",
                RawResponse = ex.ToString(),
                ReceiptResponse = string.Empty
            };
        }
    }

    /// <summary>
    /// Fetches the status of several orders in one GET and returns both the typed records and each
    /// raw JSON element.
    /// </summary>
    public async Task<TfnQueryOrderResult> QueryOrder(string environment, List<string> orderIds, string? accessToken = null)
    {
        var tokenResult = accessToken;
        if (string.IsNullOrWhiteSpace(tokenResult))
        {
            var tokenResponse = await GetAccessTokenAsync(environment);
            if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
            {
                return new TfnQueryOrderResult
                {
                    IsSuccess = false,
                    StatusCode = 401,
                    Message = "Failed to obtain TFN OAuth Bearer access token for query orders."
                };
            }
            tokenResult = tokenResponse.AccessToken;
        }

        var baseUrl = GetBaseUrl(environment);
        // Blank IDs are dropped, the rest are trimmed, and repeats are removed ignoring case,
        // keeping the first spelling: [" A1 ", "a1", "", "B2"] becomes ["A1", "B2"]. A null list
        // gives an empty orderIds value.
        var sanitizedIds = orderIds?.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>();
        // The IDs are joined before escaping, so the commas are sent encoded as %2C inside a
        // single query value.
        var endpoint = $"{baseUrl}/api/orderQuery?orderIds={Uri.EscapeDataString(string.Join(",", sanitizedIds))}";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult);
            
            var response = await _httpClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            
            // The raw elements are extracted before deserialization, so they are ready even though
            // the typed parse below can still throw.
            var rawResponseList = ExtractRawOrderQueryElements(body);
            // The body must be a JSON array. An empty body, a JSON object or HTML makes
            // Deserialize throw, and the catch then reports 500 even if the server returned
            // another status; a literal null gives an empty list.
            var orderData = JsonSerializer.Deserialize<List<TfnOrderQueryResponse>>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<TfnOrderQueryResponse>();

            // Success needs both a success status and no record whose MyResult is "Error" in any
            // casing, so a 200 reply containing one failed order reports false while StatusCode
            // stays 200.
            return new TfnQueryOrderResult
            {
                IsSuccess = response.IsSuccessStatusCode && !orderData.Any(x => string.Equals(x.MyResult, "Error", StringComparison.OrdinalIgnoreCase)),
                StatusCode = (int)response.StatusCode,
                Message = response.IsSuccessStatusCode ? "Successfully queried order status." : $"TFN API responded with HTTP {(int)response.StatusCode}: {body}",
                RawResponse = body,
                OrderData = orderData,
                RawResponseList = rawResponseList
            };
        }
        catch (Exception ex)
        {
            return new TfnQueryOrderResult
            {
                IsSuccess = false,
                StatusCode = 500,
                Message = $"Exception querying TFN orders: {ex.Message}",
                RawResponse = ex.ToString(),
                OrderData = new List<TfnOrderQueryResponse>(),
                RawResponseList = new List<string>()
            };
        }
    }

    /// <summary>
    /// Looks up the details of one transaction by its ID; the username and password are used only
    /// when no token is passed in.
    /// </summary>
    public async Task<(bool Success, int StatusCode, string Message, string RawResponse, List<TfnTransactionDetailsDto> TransactionData)> GetTransactionDetailsAsync(
        string environment, 
        string username, 
        string password, 
        string transactionId,
        string? accessToken = null)
    {
        var tokenResult = accessToken;
        if (string.IsNullOrWhiteSpace(tokenResult))
        {
            var tokenResponse = await GetAccessTokenAsync(environment, username, password);
            if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
            {
                return (false, 401, "Failed to obtain TFN OAuth Bearer access token.", string.Empty, new List<TfnTransactionDetailsDto>());
            }
            tokenResult = tokenResponse.AccessToken;
        }

        var baseUrl = GetBaseUrl(environment);
        // The transaction ID is escaped as one query value; the API version is fixed at 3.
        var endpoint = $"{baseUrl}/api/TransactionDetails?transactionId={Uri.EscapeDataString(transactionId)}&api-version=3";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult);

            var response = await _httpClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            int statusCode = (int)response.StatusCode;
            var rawBody = body;

            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // The body is parsed as an array of transaction details with case-insensitive property
            // matching; a body that is not a JSON array throws and becomes the 500 result.
            var dtoList = JsonSerializer.Deserialize<List<TfnTransactionDetailsDto>>(body, options) ?? new List<TfnTransactionDetailsDto>();
            // The result carries the response's own status code, and the count in the message is
            // the number of records deserialized.
            return (true, statusCode, $"Successfully retrieved {dtoList.Count} transaction detail(s).", string.IsNullOrWhiteSpace(rawBody) ? "[]" : rawBody, dtoList);
        }
        catch (Exception ex)
        {
            return (false, 500, $"Exception fetching transaction details: {ex.Message}", ex.ToString(), new List<TfnTransactionDetailsDto>());
        }
    }

    /// <summary>
    /// Lists proof-of-delivery records for a customer from a start date, with optional filters;
    /// each optional filter is appended only when given.
    /// </summary>
    public async Task<(bool Success, int StatusCode, string Message, string RawResponse, List<TfnTransactionDetailsDto> TransactionData)> GetPodInfoListAsync(
        string environment, 
        string username, 
        string password, 
        string customerNumber,
        string capturedDateAfter,
        string? capturedDateUntil = null,
        string? transactionCode = null,
        int? lastTransactionId = null,
        string? retailProductCode = null,
        string? accessToken = null,
        int? maxRecords = null)
    {
        var tokenResult = accessToken;
        if (string.IsNullOrWhiteSpace(tokenResult))
        {
            var tokenResponse = await GetAccessTokenAsync(environment, username, password);

            if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
            {
                return (false, 401, "Failed to obtain TFN OAuth Bearer access token.", string.Empty, new List<TfnTransactionDetailsDto>());
            }
            tokenResult = tokenResponse.AccessToken;
        }

        var baseUrl = GetBaseUrl(environment);
        // customerNumber and capturedDateAfter are always sent, and both are passed as strings, so
        // the caller chooses the date format.
        var endpoint = $"{baseUrl}/api/podInfoList?customerNumber={Uri.EscapeDataString(customerNumber)}&capturedDateAfter={Uri.EscapeDataString(capturedDateAfter)}&api-version=3";
        
        if (!string.IsNullOrWhiteSpace(capturedDateUntil))
        {
            endpoint += $"&capturedDateUntil={Uri.EscapeDataString(capturedDateUntil)}";
        }
        if (!string.IsNullOrWhiteSpace(transactionCode))
        {
            endpoint += $"&transactionCode={Uri.EscapeDataString(transactionCode)}";
        }
        // The integer options are appended unescaped because they format as plain numbers.
        if (lastTransactionId.HasValue)
        {
            endpoint += $"&lastTransactionId={lastTransactionId.Value}";
        }
        if (!string.IsNullOrWhiteSpace(retailProductCode))
        {
            endpoint += $"&retailProductCode={Uri.EscapeDataString(retailProductCode)}";
        }
        if (maxRecords.HasValue)
        {
            endpoint += $"&maxRecords={maxRecords.Value}";
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult);

            HttpResponseMessage response;
            string body;

            response = await _httpClient.SendAsync(request);
            body = await response.Content.ReadAsStringAsync();

            // If 401 Unauthorized with alternate customer number link, retry with alternate customer number
            if (!response.IsSuccessStatusCode && response.StatusCode == System.Net.HttpStatusCode.Unauthorized && body.Contains("User not linked to requested customer", StringComparison.OrdinalIgnoreCase))
            {
                // Tried only when the first reply is 401 and the body says the user is not linked
                // to the customer; a blank alternate leaves the first reply as the result.
                var alternate = GetAlternateCustomerNumber(customerNumber);
                if (!string.IsNullOrWhiteSpace(alternate))
                {
                    // Reassigning the parameter makes the retry URL below use the alternate
                    // number.
                    customerNumber = alternate;
                    // The retry URL repeats the query built above with the same filters, so any
                    // new parameter must be added in both places or the retry will silently drop
                    // it.
                    var retryEndpoint = $"{baseUrl}/api/podInfoList?customerNumber={Uri.EscapeDataString(customerNumber)}&capturedDateAfter={Uri.EscapeDataString(capturedDateAfter)}&api-version=3";
                    if (!string.IsNullOrWhiteSpace(capturedDateUntil)) retryEndpoint += $"&capturedDateUntil={Uri.EscapeDataString(capturedDateUntil)}";
                    if (!string.IsNullOrWhiteSpace(transactionCode)) retryEndpoint += $"&transactionCode={Uri.EscapeDataString(transactionCode)}";
                    if (lastTransactionId.HasValue) retryEndpoint += $"&lastTransactionId={lastTransactionId.Value}";
                    if (!string.IsNullOrWhiteSpace(retailProductCode)) retryEndpoint += $"&retailProductCode={Uri.EscapeDataString(retailProductCode)}";
                    if (maxRecords.HasValue) retryEndpoint += $"&maxRecords={maxRecords.Value}";

                    using var retryRequest = new HttpRequestMessage(HttpMethod.Get, retryEndpoint);
                    retryRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult);
                    // The retry reply replaces the first one, and there is only one retry even if
                    // this request fails again.
                    response = await _httpClient.SendAsync(retryRequest);
                    body = await response.Content.ReadAsStringAsync();
                }
            }

            int statusCode = (int)response.StatusCode;
            var rawBody = body;

            // Failures return the error body both inside the message and as the raw response, with
            // an empty record list.
            if (!response.IsSuccessStatusCode)
            {
                return (false, statusCode, $"TFN API responded with HTTP {statusCode}: {body}", body, new List<TfnTransactionDetailsDto>()); 
            }

            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Only a success reply reaches this parse, so a non-array body here still ends in the
            // 500 result.
            var dtoList = JsonSerializer.Deserialize<List<TfnTransactionDetailsDto>>(body, options) ?? new List<TfnTransactionDetailsDto>();
            return (true, statusCode, $"Successfully fetched {dtoList.Count} POD record(s).", string.IsNullOrWhiteSpace(rawBody) ? "[]" : rawBody, dtoList);
        }
        catch (Exception ex)
        {
            return (false, 500, $"Exception fetching POD info list: {ex.Message}", ex.ToString(), new List<TfnTransactionDetailsDto>());
        }
    }

    /// <summary>
    /// Collects every utilised-order transaction for a customer from a start date by repeatedly
    /// querying with a moving capturedDateAfter, merging pages and removing repeated transaction
    /// IDs. A new token is always fetched, because this method takes no token parameter.
    /// </summary>
    public async Task<(bool Success, int HttpStatusCode, string ErrorMessage, string RawPayload, List<TfnTransactionDetailsDto> Transactions)> GetTransactionsWithUtilisedOrdersDetailsAsync(
        string environment,
        string username,
        string password,
        string customerNumber,
        DateTime capturedDateAfter,
        DateTime? capturedDateUntil = null)
    {
        try
        {
            // Token acquisition sits inside the try here, so an exception from it also becomes the
            // 500 result, unlike most methods in this class.
            var tokenResponse = await GetAccessTokenAsync(environment, username, password);
            if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
            {
                return (false, 401, "Failed to obtain TFN OAuth Bearer access token.", string.Empty, new List<TfnTransactionDetailsDto>());
            }

            var baseUrl = GetBaseUrl(environment);
            var allDtos = new List<TfnTransactionDetailsDto>();
            var allRawResponses = new List<string>();
            // Consecutive windows can overlap at their edges, so transaction IDs already collected
            // are remembered across pages, ignoring case.
            var seenTransactionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var currentCapturedDateAfter = capturedDateAfter;
            // The end is capped at one day after now: a null end or one far in the future both
            // become now plus one day, and an earlier end is kept.
            var effectiveCapturedDateUntil = (capturedDateUntil.HasValue && capturedDateUntil.Value < DateTime.UtcNow.AddDays(1))
                ? capturedDateUntil.Value
                : DateTime.UtcNow.AddDays(1);

            int iterations = 0;
            // Bounds the number of pages fetched so that a window that never advances cannot loop
            // forever.
            const int maxIterations = 100;
            var rawResponseString = string.Empty;

            // This value is reported if no request is ever sent, for example when the start is
            // already past the end; the method then returns success with no records and [].
            int statusCode = 200;

            while (iterations < maxIterations)
            {
                // Stops before sending when the window start has passed the capped end or one day
                // after the current time.
                if (currentCapturedDateAfter > effectiveCapturedDateUntil || currentCapturedDateAfter > DateTime.UtcNow.AddDays(1))
                    break;

                // HH gives a 24-hour clock and the Z is copied as literal text; the value is not
                // converted to UTC first, so the DateTime passed in is sent as is.
                var formattedDateAfter = currentCapturedDateAfter.ToString("yyyy-MM-ddTHH:mm:ssZ");
                var endpoint = $"{baseUrl}/api/TransactionsWithUtilisedOrders?customerNumber={Uri.EscapeDataString(customerNumber)}&capturedDateAfter={Uri.EscapeDataString(formattedDateAfter)}&api-version=3";

                using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);

                var response = await _httpClient.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();

                // Unlike the POD list method, this also retries on a success check that is not
                // tested first, but only for a 401 with the not-linked message.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && body.Contains("User not linked to requested customer", StringComparison.OrdinalIgnoreCase))
                {
                    var alternate = GetAlternateCustomerNumber(customerNumber);
                    if (!string.IsNullOrWhiteSpace(alternate))
                    {
                        // Because the parameter is reassigned, every later page in this loop
                        // queries the alternate number directly without another 401.
                        customerNumber = alternate;
                        var retryEndpoint = $"{baseUrl}/api/TransactionsWithUtilisedOrders?customerNumber={Uri.EscapeDataString(customerNumber)}&capturedDateAfter={Uri.EscapeDataString(formattedDateAfter)}&api-version=3";
                        using var retryRequest = new HttpRequestMessage(HttpMethod.Get, retryEndpoint);
                        retryRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);
                        response = await _httpClient.SendAsync(retryRequest);
                        body = await response.Content.ReadAsStringAsync();
                    }
                }

                statusCode = (int)response.StatusCode;
                rawResponseString = body;

                // A failure after some pages have been collected ends paging and keeps what was
                // gathered; a failure on the first page returns the error with no records.
                if (!response.IsSuccessStatusCode)
                {
                    if (allDtos.Count > 0)
                        break;
                    return (false, (int)response.StatusCode, $"TFN API responded with HTTP {(int)response.StatusCode}: {body}", body, new List<TfnTransactionDetailsDto>());
                }

                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var dtoList = JsonSerializer.Deserialize<List<TfnTransactionDetailsDto>>(body, options) ?? new List<TfnTransactionDetailsDto>();

                // Raw JSON for each element is kept so the combined raw response keeps the
                // server's exact text; elements with an ID are keyed by it, and those without go
                // to an ordered list.
                var pageRawResponsesMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var pageRawResponsesList = new List<string>();
                try
                {
                    // If the body cannot be parsed here, the empty catch leaves both collections
                    // empty and every record's raw text falls back to its serialized DTO.
                    using var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var el in doc.RootElement.EnumerateArray())
                        {
                            var raw = el.GetRawText();
                            string tId = string.Empty;
                            // TryGetProperty matches case-sensitively, so only these two spellings
                            // are read; an ID under any other casing sends the element to the
                            // unmatched list.
                            if (el.TryGetProperty("TransactionID", out var idProp))
                            {
                                // A numeric ID is taken through ToString, so 123 and "123" produce
                                // the same key.
                                tId = (idProp.ValueKind == JsonValueKind.String ? idProp.GetString() : idProp.ToString())?.Trim() ?? string.Empty;
                            }
                            else if (el.TryGetProperty("transactionId", out var tIdProp))
                            {
                                tId = (tIdProp.ValueKind == JsonValueKind.String ? tIdProp.GetString() : tIdProp.ToString())?.Trim() ?? string.Empty;
                            }

                            if (!string.IsNullOrEmpty(tId))
                            {
                                // If two elements in one page share an ID, the later element's raw
                                // text wins.
                                pageRawResponsesMap[tId] = raw;
                            }
                            else
                            {
                                pageRawResponsesList.Add(raw);
                            }
                        }
                    }
                }
                catch { }

                DateTime? maxCapturedDateInPage = null;
                int unmatchedRawCounter = 0;

                // Records without an ID are always kept; records with an ID are kept only on their
                // first appearance across all pages.
                foreach (var dto in dtoList)
                {
                    var tid = dto.TransactionID?.Trim() ?? string.Empty;
                    if (string.IsNullOrEmpty(tid) || seenTransactionIds.Add(tid))
                    {
                        allDtos.Add(dto);
                        // The raw text for a kept record comes from the ID map, otherwise from the
                        // unmatched list by position, otherwise from serializing the DTO, so
                        // allRawResponses stays one-to-one with allDtos.
                        if (!string.IsNullOrEmpty(tid) && pageRawResponsesMap.TryGetValue(tid, out var rawItem))
                        {
                            allRawResponses.Add(rawItem);
                        }
                        else if (unmatchedRawCounter < pageRawResponsesList.Count)
                        {
                            allRawResponses.Add(pageRawResponsesList[unmatchedRawCounter]);
                        }
                        else
                        {
                            allRawResponses.Add(JsonSerializer.Serialize(dto));
                        }
                    }
                    // The counter advances once for every DTO in the page, whether it was kept,
                    // matched by ID or skipped as a duplicate.
                    unmatchedRawCounter++;

                    // CapturedDate is preferred and TransactionDate is used when it is missing;
                    // records with neither do not move the window.
                    var activeCapturedDate = dto.CapturedDate ?? dto.TransactionDate;
                    if (activeCapturedDate.HasValue)
                    {
                        if (!maxCapturedDateInPage.HasValue || activeCapturedDate.Value > maxCapturedDateInPage.Value)
                        {
                            maxCapturedDateInPage = activeCapturedDate.Value;
                        }
                    }
                }

                // A page of 50 or more records is treated as possibly cut short, so the next
                // window starts at the latest date seen, and records at that date are dropped
                // again by the ID check. For example, a start of 08:00 and a latest date of 09:30
                // gives a next start of 09:30.
                if (dtoList.Count >= 50)
                {
                    if (maxCapturedDateInPage.HasValue && maxCapturedDateInPage.Value > currentCapturedDateAfter)
                    {
                        currentCapturedDateAfter = maxCapturedDateInPage.Value;
                    }
                    else
                    {
                        // When no date in the full page is later than the start, the window moves
                        // six hours so that the same request is not repeated.
                        currentCapturedDateAfter = currentCapturedDateAfter.AddHours(6);
                    }
                }
                else
                {
                    // For a short page the next start is the later of the start plus six hours and
                    // the latest date plus one second: starting at 08:00, a latest date of 15:00
                    // gives 15:00:01, and a latest date of 10:00 gives 14:00.
                    var nextIterationDate = currentCapturedDateAfter.AddHours(6);

                    if (maxCapturedDateInPage.HasValue)
                    {
                        if (maxCapturedDateInPage.Value.AddSeconds(1) > nextIterationDate)
                        {
                            nextIterationDate = maxCapturedDateInPage.Value.AddSeconds(1);
                        }
                    }

                    // This stop check compares against the current time, not now plus one day as
                    // the check at the top of the loop does.
                    if (nextIterationDate > effectiveCapturedDateUntil || nextIterationDate > DateTime.UtcNow)
                        break;

                    currentCapturedDateAfter = nextIterationDate;
                }

                iterations++;
            }

            // Joins each record's raw text with commas into one JSON array; with no records it
            // falls back to the last page body, or [] when that is blank.
            string combinedRawResponse = allRawResponses.Count > 0
                ? "[" + string.Join(",", allRawResponses) + "]"
                : (string.IsNullOrWhiteSpace(rawResponseString) ? "[]" : rawResponseString);

            // The reported status is that of the last request sent, which after an early stop on a
            // later page can be a failure code even though Success is true.
            return (true, statusCode, $"Successfully fetched {allDtos.Count} utilised transaction(s).", combinedRawResponse, allDtos);
        }
        catch (Exception ex)
        {
            return (false, 500, $"Exception fetching utilised transactions: {ex.Message}", ex.ToString(), new List<TfnTransactionDetailsDto>());
        }
    }

    /// <summary>
    /// Posts a caller-built proof-of-delivery JSON for one customer and returns the server's reply
    /// text.
    /// </summary>
    public async Task<(bool Success, int StatusCode, string Message, string ReceiptResponse)> UploadPodInfoAsync(
        string environment,
        string username,
        string password,
        string customerNumber,
        string rawPayload,
        string? accessToken = null)
    {
        var tokenResult = accessToken;
        if (string.IsNullOrWhiteSpace(tokenResult))
        {
            var tokenResponse = await GetAccessTokenAsync(environment, username, password);

            if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
            {
                return (false, 401, "Failed to obtain TFN OAuth Bearer access token.", string.Empty);
            }
            tokenResult = tokenResponse.AccessToken;
        }

        var baseUrl = GetBaseUrl(environment);
        // Only the customer number goes in the query; everything else travels in the posted body.
        var endpoint = $"{baseUrl}/api/PodInfo?customerNumber={Uri.EscapeDataString(customerNumber)}&api-version=3";

        try
        {
            string body;

            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult);
            
            // A null payload makes StringContent throw, which the catch turns into the 500 result.
            request.Content = new StringContent(rawPayload, Encoding.UTF8, "application/json");
            
            var response = await _httpClient.SendAsync(request);
            body = await response.Content.ReadAsStringAsync();

            // The upload is reported as successful only for a success status code. The body is
            // normalised to "{}" when blank.
            return (response.IsSuccessStatusCode, (int)response.StatusCode, response.IsSuccessStatusCode ? "Successfully uploaded POD info." : $"TFN API responded with HTTP {(int)response.StatusCode}: {body}", string.IsNullOrWhiteSpace(body) ? "{}" : body); 
        }
        catch (Exception ex)
        {
            return (false, 500, $"Exception executing POD info upload: {ex.Message}", ex.ToString());
        }
    }

    /// <summary>
    /// Sets an exception code on an order with a PUT that has no body; the customer, order and code
    /// are all sent as query values.
    /// </summary>
    public async Task<(bool Success, int StatusCode, string Message, string ExceptionText)> UpdateExceptionByTransactionIDAsync(
        string environment,
        string username,
        string password,
        string customerNumber,
        string orderId,
        string exceptionCode,
        string? accessToken = null)
    {
        var tokenResult = accessToken;
        if (string.IsNullOrWhiteSpace(tokenResult))
        {
            var tokenResponse = await GetAccessTokenAsync(environment, username, password);

            if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
            {
                return (false, 401, "Failed to obtain TFN OAuth Bearer access token.", string.Empty);
            }
            tokenResult = tokenResponse.AccessToken;
        }

        var baseUrl = GetBaseUrl(environment);
        // The order is sent under the query name orderid; the reply body comes back in the
        // ExceptionText slot, or {} when blank.
        var endpoint = $"{baseUrl}/api/exceptionTracking?%20customerNumber={Uri.EscapeDataString(customerNumber)}&orderid={Uri.EscapeDataString(orderId)}&exceptionCode={Uri.EscapeDataString(exceptionCode)}&api-version=3";

        try
        {
            string body;

            using var request = new HttpRequestMessage(HttpMethod.Put, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult);

            var response = await _httpClient.SendAsync(request);
            body = await response.Content.ReadAsStringAsync();

            // Success follows only the HTTP status; the body is not parsed.
            return (response.IsSuccessStatusCode, (int)response.StatusCode, response.IsSuccessStatusCode ? "Successfully updated exception by Transaction ID." : $"TFN API responded with HTTP {(int)response.StatusCode}: {body}", string.IsNullOrWhiteSpace(body) ? "{}" : body);
        }
        catch (Exception ex)
        {
            return (false, 500, $"Exception executing exception update: {ex.Message}", ex.ToString());
        }
    }

    /// <summary>
    /// Same request as the order-based update, but it identifies the item by packageId instead of
    /// orderid.
    /// </summary>
    public async Task<(bool Success, int StatusCode, string Message, string ExceptionText)> UpdateExceptionByPackageIDAsync(
        string environment,
        string username,
        string password,
        string customerNumber,
        string packageId,
        string exceptionCode,
        string? accessToken = null)
    {
        var tokenResult = accessToken;
        if (string.IsNullOrWhiteSpace(tokenResult))
        {
            var tokenResponse = await GetAccessTokenAsync(environment, username, password);

            if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
            {
                return (false, 401, "Failed to obtain TFN OAuth Bearer access token.", string.Empty);
            }
            tokenResult = tokenResponse.AccessToken;
        }

        var baseUrl = GetBaseUrl(environment);
        var endpoint = $"{baseUrl}/api/exceptionTracking?%20customerNumber={Uri.EscapeDataString(customerNumber)}&packageId={Uri.EscapeDataString(packageId)}&exceptionCode={Uri.EscapeDataString(exceptionCode)}&api-version=3";

        try
        {
            string body;

            using var request = new HttpRequestMessage(HttpMethod.Put, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult);

            var response = await _httpClient.SendAsync(request);
            body = await response.Content.ReadAsStringAsync();

            // Success follows only the HTTP status; a blank reply body is returned as {}.
            return (response.IsSuccessStatusCode, (int)response.StatusCode, response.IsSuccessStatusCode ? "Successfully updated exception by Package ID." : $"TFN API responded with HTTP {(int)response.StatusCode}: {body}", string.IsNullOrWhiteSpace(body) ? "{}" : body);
        }
        catch (Exception ex)
        {
            return (false, 500, $"Exception executing exception update: {ex.Message}", ex.ToString());
        }
    }

    /// <summary>
    /// Reads the exception records for one package and sorts their descriptions into a delivery
    /// string and a collection string. A new token is always fetched because this method takes no
    /// token parameter.
    /// </summary>
    public async Task<(bool Success, int StatusCode, string Message, string ExceptionText, string DeliveryException, string CollectionException)> GetExceptionByPackageIDAsync(
        string environment,
        string username,
        string password,
        string customerNumber,
        string packageId)
    {
        var tokenResponse = await GetAccessTokenAsync(environment, username, password);

        if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
        {
            return (false, 401, "Failed to obtain TFN OAuth Bearer access token.", string.Empty, string.Empty, string.Empty);
        }

        var baseUrl = GetBaseUrl(environment);
        var endpoint = $"{baseUrl}/api/exceptionTracking?customerNumber={Uri.EscapeDataString(customerNumber)}&packageId={Uri.EscapeDataString(packageId)}&api-version=3";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);

            var response = await _httpClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();

            string deliveryException = string.Empty;
            string collectionException = string.Empty;

            // Descriptions are extracted only from a non-blank success reply; otherwise both
            // strings stay empty and only the status and body are returned.
            if (response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(body))
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // A body that is not an array of exception records is caught here, so the call
                // still reports the HTTP outcome with empty delivery and collection strings.
                try
                {
                    // The record type is written with its full namespace because this file does
                    // not import that models namespace.
                    var list = JsonSerializer.Deserialize<List<Talnomex.Dashboard.Backend.Models.TfnExceptionTrackingResponse>>(body, options);
                    // An empty or null list returns early with the body as received, without the
                    // {} normalisation applied at the end.
                    if (list == null || list.Count == 0)
                    {
                        return (response.IsSuccessStatusCode, (int)response.StatusCode, response.IsSuccessStatusCode ? "Successfully retrieved exception by Package ID." : $"TFN API responded with HTTP {(int)response.StatusCode}: {body}", body, deliveryException, collectionException);
                    }

                    // Records with a blank description are skipped; type D goes to delivery, type
                    // C to collection, and any other or missing type is also counted as delivery.
                    foreach (var item in list)
                    {
                        if (!string.IsNullOrWhiteSpace(item.TfnExceptionDesc))
                        {
                            if (string.Equals(item.ExceptionType, "D", StringComparison.OrdinalIgnoreCase))
                            {
                                // The duplicate check is a case-insensitive substring test on the
                                // joined text, so D records "Late", "late" and "Damaged" produce
                                // "Late, Damaged", and a description contained inside an earlier
                                // one is dropped too.
                                if (!deliveryException.Contains(item.TfnExceptionDesc, StringComparison.OrdinalIgnoreCase))
                                {
                                    if (string.IsNullOrWhiteSpace(deliveryException)) deliveryException = item.TfnExceptionDesc;
                                    else deliveryException += ", " + item.TfnExceptionDesc;
                                }
                            }
                            else if (string.Equals(item.ExceptionType, "C", StringComparison.OrdinalIgnoreCase))
                            {
                                if (!collectionException.Contains(item.TfnExceptionDesc, StringComparison.OrdinalIgnoreCase))
                                {
                                    if (string.IsNullOrWhiteSpace(collectionException)) collectionException = item.TfnExceptionDesc;
                                    else collectionException += ", " + item.TfnExceptionDesc;
                                }
                            }
                            else
                            {
                                if (!deliveryException.Contains(item.TfnExceptionDesc, StringComparison.OrdinalIgnoreCase))
                                {
                                    if (string.IsNullOrWhiteSpace(deliveryException)) deliveryException = item.TfnExceptionDesc;
                                    else deliveryException += ", " + item.TfnExceptionDesc;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // The final body slot returns {} for a blank body, matching the update methods.
            return (response.IsSuccessStatusCode, (int)response.StatusCode, response.IsSuccessStatusCode ? "Successfully retrieved exception by Package ID." : $"TFN API responded with HTTP {(int)response.StatusCode}: {body}", string.IsNullOrWhiteSpace(body) ? "{}" : body, deliveryException, collectionException);
        }
        catch (Exception ex)
        {
            return (false, 500, $"Exception executing exception fetch: {ex.Message}", ex.ToString(), string.Empty, string.Empty);
        }
    }
    /// <summary>
    /// Pages through stock held at one warehouse for a customer; skip and page are always sent and
    /// the other filters only when non-blank. A new token is always fetched.
    /// </summary>
    public async Task<TfnStockCheckResult> GetStockCheckByWarehouseAsync(
        string environment, string username, string password, string customerNumber, string whseId, int skip, int page,
        string? productCode = null, string? itemCondition = null, string? zone = null, string? warehouseLocation = null, string? sortValue = null)
    {
        var tokenResult = await GetAccessTokenAsync(environment, username, password);
        
        if (tokenResult == null || string.IsNullOrWhiteSpace(tokenResult.AccessToken))
        {
            return new TfnStockCheckResult { Success = false, StatusCode = 401, Message = "Failed to obtain TFN OAuth Bearer access token." };
        }

        var baseUrl = GetBaseUrl(environment);
        // The warehouse is sent under the query name whse_id here.
        var endpoint = $"{baseUrl}/api/stockCheck?customerNumber={Uri.EscapeDataString(customerNumber)}&whse_id={Uri.EscapeDataString(whseId)}&skip={skip}&page={page}";
        
        if (!string.IsNullOrWhiteSpace(productCode)) endpoint += $"&productCode={Uri.EscapeDataString(productCode)}";
        if (!string.IsNullOrWhiteSpace(itemCondition)) endpoint += $"&itemCondition={Uri.EscapeDataString(itemCondition)}";
        if (!string.IsNullOrWhiteSpace(zone)) endpoint += $"&zone={Uri.EscapeDataString(zone)}";
        if (!string.IsNullOrWhiteSpace(warehouseLocation)) endpoint += $"&warehouseLocation={Uri.EscapeDataString(warehouseLocation)}";
        if (!string.IsNullOrWhiteSpace(sortValue)) endpoint += $"&sortValue={Uri.EscapeDataString(sortValue)}";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult.AccessToken);

            var response = await _httpClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // On failure only the status, message and raw body are set; Data and
                // RawResponseList are not set here.
                return new TfnStockCheckResult { Success = false, StatusCode = (int)response.StatusCode, Message = $"TFN API responded with HTTP {(int)response.StatusCode}: {body}", RawResponse = body };
            }

            // The raw elements are extracted before the typed parse, which throws on a body that
            // is not an array and so leads to the 500 result.
            var jsonArrays = ExtractRawStockCheckElements(body);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var records = JsonSerializer.Deserialize<List<TfnStockCheckResponse>>(body, options) ?? new List<TfnStockCheckResponse>();

            return new TfnStockCheckResult { Success = true, StatusCode = (int)response.StatusCode, Message = $"Successfully fetched {records.Count} stock check record(s).", RawResponse = string.IsNullOrWhiteSpace(body) ? "[]" : body, Data = records, RawResponseList = jsonArrays };
        }
        catch (Exception ex)
        {
            return new TfnStockCheckResult { Success = false, StatusCode = 500, Message = $"Exception executing TFN stock check request: {ex.Message}", RawResponse = ex.ToString() };
        }
    }

    /// <summary>
    /// Searches stock for one product, defaulting the search scope, and pages with skip and page
    /// like the warehouse method.
    /// </summary>
    public async Task<TfnStockCheckResult> GetStockCheckByProductAsync(
        string environment, string username, string password, string customerNumber, string productCode, string? searchScope, int skip, int page,
        string? itemCondition = null, string? whseId = null, string? zone = null, string? warehouseLocation = null, string? sortValue = null)
    {
        var tokenResult = await GetAccessTokenAsync(environment, username, password);
        
        if (tokenResult == null || string.IsNullOrWhiteSpace(tokenResult.AccessToken))
        {
            return new TfnStockCheckResult { Success = false, StatusCode = 401, Message = "Failed to obtain TFN OAuth Bearer access token." };
        }

        var baseUrl = GetBaseUrl(environment);
        // If searchScope is empty, leave it blank, if null default to "National"
        var finalScope = searchScope == null ? "National" : searchScope;
        var endpoint = $"{baseUrl}/api/stockCheckByProduct?customerNumber={Uri.EscapeDataString(customerNumber)}&productCode={Uri.EscapeDataString(productCode)}&searchScope={Uri.EscapeDataString(finalScope)}&skip={skip}&page={page}";

        if (!string.IsNullOrWhiteSpace(itemCondition)) endpoint += $"&itemCondition={Uri.EscapeDataString(itemCondition)}";
        // This endpoint takes the warehouse as whse_Id with a capital I, unlike the whse_id used
        // by the warehouse method.
        if (!string.IsNullOrWhiteSpace(whseId)) endpoint += $"&whse_Id={Uri.EscapeDataString(whseId)}";
        if (!string.IsNullOrWhiteSpace(zone)) endpoint += $"&zone={Uri.EscapeDataString(zone)}";
        if (!string.IsNullOrWhiteSpace(warehouseLocation)) endpoint += $"&warehouseLocation={Uri.EscapeDataString(warehouseLocation)}";
        if (!string.IsNullOrWhiteSpace(sortValue)) endpoint += $"&sortValue={Uri.EscapeDataString(sortValue)}";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult.AccessToken);

            var response = await _httpClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                return new TfnStockCheckResult { Success = false, StatusCode = (int)response.StatusCode, Message = $"TFN API responded with HTTP {(int)response.StatusCode}: {body}", RawResponse = body };
            }

            var jsonArrays = ExtractRawStockCheckElements(body);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Case-insensitive matching lets the records bind whatever casing the server uses for
            // property names.
            var records = JsonSerializer.Deserialize<List<TfnStockCheckResponse>>(body, options) ?? new List<TfnStockCheckResponse>();

            return new TfnStockCheckResult { Success = true, StatusCode = (int)response.StatusCode, Message = $"Successfully fetched {records.Count} stock check record(s).", RawResponse = string.IsNullOrWhiteSpace(body) ? "[]" : body, Data = records, RawResponseList = jsonArrays };
        }
        catch (Exception ex)
        {
            return new TfnStockCheckResult { Success = false, StatusCode = 500, Message = $"Exception executing TFN stock check request: {ex.Message}", RawResponse = ex.ToString() };
        }
    }

    /// <summary>
    /// Lists offline goods for one customer and warehouse, returning typed records along with each
    /// raw record's JSON. A new token is always fetched.
    /// </summary>
    public async Task<TfnOfflineGoodsCheckResult> GetOfflineGoodsCheckAsync(
        string environment, string username, string password, string customerNumber, string warehouseId)
    {
        var accessTokenResponse = await GetAccessTokenAsync(environment, username, password);
        if (accessTokenResponse is null || string.IsNullOrWhiteSpace(accessTokenResponse.AccessToken))
        {
            return new TfnOfflineGoodsCheckResult { Success = false, StatusCode = 401, Message = "Failed to obtain TFN OAuth Bearer access token." };
        }

        var baseUrl = GetBaseUrl(environment);
        var endpoint = $"{baseUrl}/api/offlineGoodsCheck?customerNumber={Uri.EscapeDataString(customerNumber)}&warehouseId={Uri.EscapeDataString(warehouseId)}";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenResponse.AccessToken);

            var response = await _httpClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                return new TfnOfflineGoodsCheckResult
                {
                    Success = false,
                    StatusCode = (int)response.StatusCode,
                    Message = $"TFN API responded with HTTP {(int)response.StatusCode}: {body}",
                    RawOverallResponse = body
                };
            }

            // The raw child JSON list is built before the typed parse, which throws on a body that
            // is not an array.
            var rawChildJsons = ExtractRawOfflineGoodsCheckElements(body);
            var records = JsonSerializer.Deserialize<List<TfnOfflineGoodsCheckResponse>>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<TfnOfflineGoodsCheckResponse>();

            return new TfnOfflineGoodsCheckResult { Success = true, StatusCode = (int)response.StatusCode, Message = $"Successfully fetched {records.Count} offline goods check record(s).", Data = records, RawOverallResponse = string.IsNullOrWhiteSpace(body) ? "[]" : body, RawChildItemJsonList = rawChildJsons };
        }
        catch (Exception ex)
        {
            return new TfnOfflineGoodsCheckResult { Success = false, StatusCode = 500, Message = $"Exception executing TFN offline goods check request: {ex.Message}", RawOverallResponse = ex.ToString() };
        }
    }

    /// <summary>
    /// Splits a JSON body into the raw text of each record: an array gives one string per element,
    /// a single object gives one string, and blank input, other JSON kinds or unparseable text give
    /// an empty list, because parse errors are swallowed. For example, [{"a":1},{"b":2}] gives two
    /// strings.
    /// </summary>
    private List<string> ExtractRawOfflineGoodsCheckElements(string json)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in document.RootElement.EnumerateArray())
                {
                    list.Add(element.GetRawText());
                }
            }
            else if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                list.Add(document.RootElement.GetRawText());
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Fetches an order's history as an HTML page and returns the body text without parsing it.
    /// </summary>
    public async Task<(bool Success, int StatusCode, string Message, string RawResponse)> GetOrderHistoryHtmlAsync(
        string environment,
        string username,
        string password,
        string clientId,
        string orderId)
    {
        var accessTokenResponse = await GetAccessTokenAsync(environment, username, password);
        if (accessTokenResponse is null || string.IsNullOrWhiteSpace(accessTokenResponse.AccessToken))
        {
            return (false, 401, "Failed to obtain TFN OAuth Bearer access token.", string.Empty);
        }

        var baseUrl = GetBaseUrl(environment);
        // warehouseReference is always sent with an empty value.
        var endpoint = $"{baseUrl}/api/ShowOrderHistoryHTML?clientid={Uri.EscapeDataString(clientId)}&orderid={Uri.EscapeDataString(orderId)}&warehouseReference=";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenResponse.AccessToken);

            var response = await _httpClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                return (false, (int)response.StatusCode, $"TFN API responded with HTTP {(int)response.StatusCode}: {body}", body);
            }

            // The body is returned unchanged on success, so it may be HTML or any other text the
            // server sends.
            return (true, (int)response.StatusCode, "Successfully retrieved order history HTML.", body ?? string.Empty);
        }
        catch (Exception ex)
        {
            return (false, 500, $"Exception executing TFN order history HTML request: {ex.Message}", ex.ToString());
        }
    }
}
