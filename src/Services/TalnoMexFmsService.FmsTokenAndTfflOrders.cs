/*
 * Gets an authentication token from the FMS token endpoint, turns FMS order-placement error codes
 * into readable messages, and pushes or cancels orders on the TFFL HTTP API. A token request posts
 * a form carrying a timestamp, a ten-character random string and a Base64 value built from them,
 * then scans the reply line by line for a token prefix; failures are logged through the optional
 * _apiErrorLogger. Pushing and cancelling both take a supplier name from the depot object, get a
 * base URL and key from ResolveZentarexCredentialsAsync, and send requests through the shared
 * _httpClient with the key in an x-api-key header.
 */
using System.Data;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Controllers;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TalnoMexFmsService : ITalnoMexFmsService
{
    /// <summary>
    /// Returns (true, token, null) when any reply line carries a token prefix, otherwise (false,
    /// null, message); orderNoRef is used only to tag the logged error rows.
    /// </summary>
    private async Task<(bool Ok, string? Token, string? ErrorMessage)> RequestFmsFuelSystemTokenAsync(
        string baseUrl,
        string apiUser,
        string apiPass,
        string orderNoRef)
    {
        // ApiRandOne is the current Unix time in whole seconds, formatted with the invariant
        // culture so it stays plain digits whatever the server culture is.
        var apiRandOne = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        var rand = new char[10];
        for (var i = 0; i < rand.Length; i++)
        {
            // RandomNumberGenerator draws each of the ten characters uniformly from the
            // 62-character alphabet; the rejection message mapped below suggests the server checks
            // this length is exactly 10.
            rand[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        }
        var apiRandTwo = new string(rand);

        // The user name and both random values are joined with colons and Base64-encoded; for user
        // "u" the encoded text is "u:<seconds>:<ten chars>".
        var userPass = $"{apiUser}:{apiRandOne}:{apiRandTwo}";
        var apiBasicAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes(userPass));
        var tokenEndpoint = baseUrl + "/api_tokenid.php";

        var tokenForm = new Dictionary<string, string>
        {
            ["ApiUserName"] = apiUser,
            ["ApiPwordAuth"] = apiPass,
            ["ApiRandOne"] = apiRandOne,
            ["ApiRandTwo"] = apiRandTwo,
            ["ApiBasicAuth"] = apiBasicAuth
        };

        using var tokenReq = new HttpRequestMessage(HttpMethod.Post, tokenEndpoint)
        {
            Content = new FormUrlEncodedContent(tokenForm)
        };
        using var tokenResp = await _httpClient.SendAsync(tokenReq);
        // The body is read before the status check so that the raw text can be stored with the
        // logged HTTP error as well.
        var tokenRaw = (await tokenResp.Content.ReadAsStringAsync()).Trim();
        if (!tokenResp.IsSuccessStatusCode)
        {
            var err = $"FMS Error: Token request failed (HTTP {(int)tokenResp.StatusCode})";
            if (_apiErrorLogger is not null)
            {
                await _apiErrorLogger.LogErrorAsync(
                    "fms_api_errors",
                    tokenEndpoint,
                    "POST",
                    (int)tokenResp.StatusCode,
                    "FMS_TOKEN_HTTP",
                    err,
                    orderNoRef,
                    tokenRaw);
            }
            return (false, null, err);
        }

        // Line breaks may arrive as HTML "<br>" tags, so these are turned into newlines before the
        // split; blank lines are dropped.
        var parsedTokenResponse = tokenRaw
            .Replace("<br>", "\n", StringComparison.OrdinalIgnoreCase)
            .Trim();
        foreach (var line in parsedTokenResponse.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmedLine = line.Trim();
            // Three prefixes are accepted, matched without regard to case; a prefix followed only
            // by whitespace is skipped and scanning moves on to the next line.
            if (trimmedLine.StartsWith("sucess:", StringComparison.OrdinalIgnoreCase))
            {
                var tk = trimmedLine["sucess:".Length..].Trim();
                if (!string.IsNullOrWhiteSpace(tk))
                {
                    return (true, tk, null);
                }
            }
            if (trimmedLine.StartsWith("success:", StringComparison.OrdinalIgnoreCase))
            {
                var tk = trimmedLine["success:".Length..].Trim();
                if (!string.IsNullOrWhiteSpace(tk))
                {
                    return (true, tk, null);
                }
            }
            if (trimmedLine.StartsWith("tokenid:", StringComparison.OrdinalIgnoreCase))
            {
                var tk = trimmedLine["tokenid:".Length..].Trim();
                if (!string.IsNullOrWhiteSpace(tk))
                {
                    return (true, tk, null);
                }
            }
        }

        var responseLower = tokenRaw;
        // The checks run in this order on the untrimmed raw reply and the first match wins; any
        // other reply is echoed inside the message. The rejection is logged with a fixed 401
        // status whatever HTTP code actually came back.
        var tokenErr =
            responseLower.Contains("error:rand2invalidlen", StringComparison.OrdinalIgnoreCase)
                ? "FMS Error: ApiRandTwo variable is NOT 10 Char"
                : responseLower.Contains("error:basicauthfail", StringComparison.OrdinalIgnoreCase)
                    ? "FMS Error: ApiBasicAuth fails Base64_Encoding Test"
                    : responseLower.Contains("error:invalid user details", StringComparison.OrdinalIgnoreCase)
                        ? "FMS Error: Username & Password mismatch"
                        : "FMS Error: Token authentication rejected (" + tokenRaw + ")";
        if (_apiErrorLogger is not null)
        {
            await _apiErrorLogger.LogErrorAsync(
                "fms_api_errors",
                tokenEndpoint,
                "POST",
                401,
                "FMS_TOKEN_REJECTED",
                tokenErr,
                orderNoRef,
                tokenRaw);
        }
        return (false, null, tokenErr);
    }

    /// <summary>
    /// Matching is exact equality on the whole reply once "&lt;br&gt;" tags are removed, so
    /// "error:noCredit" maps but "error:noCredit extra" falls through to the default, which
    /// prefixes the trimmed text with "FMS Error: ".
    /// </summary>
    private static string MapFmsPlaceOrderError(string rawResponse)
    {
        if (string.IsNullOrWhiteSpace(rawResponse))
        {
            return "FMS Error: Empty response from FMS server";
        }
        var parsed = rawResponse
            .Replace("<br>", "", StringComparison.OrdinalIgnoreCase)
            .Trim();
        if (parsed.Equals("error:invalidUser", StringComparison.OrdinalIgnoreCase))
        {
            return "FMS Error: Invalid Username Supplied";
        }
        if (parsed.Equals("error:invalidAuthToken", StringComparison.OrdinalIgnoreCase))
        {
            return "FMS Error: Invalid Auth Token";
        }
        if (parsed.Equals("error:invalidClientNo", StringComparison.OrdinalIgnoreCase))
        {
            return "FMS Error: Invalid Account No";
        }
        // The timeout code is accepted both with and without a space after the colon.
        if (parsed.Equals("error: AuthTokenTimeout", StringComparison.OrdinalIgnoreCase) || parsed.Equals("error:AuthTokenTimeout", StringComparison.OrdinalIgnoreCase))
        {
            return "FMS Error: Auth Token Expired";
        }
        if (parsed.Equals("error:RegNoInvalid", StringComparison.OrdinalIgnoreCase))
        {
            return "FMS Error: Can Not Create Registration Number";
        }
        if (parsed.Equals("error:depotInvalid", StringComparison.OrdinalIgnoreCase))
        {
            return "FMS Error: Invalid Depot Code";
        }
        if (parsed.Equals("error:noCredit", StringComparison.OrdinalIgnoreCase))
        {
            return "FMS Error: Insufficient Credit Available";
        }
        if (parsed.Equals("error:orderExists", StringComparison.OrdinalIgnoreCase))
        {
            return "FMS Error: Order Already Exists";
        }
        if (parsed.Equals("error:getFmsOrderNo", StringComparison.OrdinalIgnoreCase))
        {
            return "FMS Error: Error Creating Order";
        }
        return "FMS Error: " + parsed;
    }

    /// <summary>
    /// Returns success only when the response has a 2xx status and a positive integer id;
    /// RequestXml is an indented JSON copy of the sent body, kept for every outcome. Errors from
    /// the database calls or the HTTP send are not caught here and reach the caller.
    /// </summary>
    public async Task<(bool Ok, string Message, string? RefNo, string RequestXml)> PushTfflOrderAsync(
        IDbConnection connection,
        int orderNo,
        string horseRegNo,
        decimal orderLiter,
        dynamic depotObj)
    {
        // The first non-null of the four depot properties is used, so tfflsupplier wins over
        // CRE_CODE; a null depotObj gives an empty supplier name.
        var supplierName = (string)Convert.ToString(depotObj?.tfflsupplier
                                  ?? depotObj?.TFFLSUPPLIER
                                  ?? depotObj?.CRE_CODE
                                  ?? depotObj?.SUPPCODE
                                  ?? string.Empty).Trim();

        var (tfflUrl, tfflKey) = await ResolveZentarexCredentialsAsync(connection, supplierName);

        // Only the first matching header row is read; when none exists the payload goes out
        // exactly as BuildTfflOrderPayloadAsync built it.
        var orderRow = (await connection.QueryAsync<dynamic>(
            "SELECT TRIP_NO, PIN_NO, DISPATCH_DEPOT FROM tor_order_header WHERE ORDER_NO = @no LIMIT 1",
            new { no = orderNo }).ConfigureAwait(false)).FirstOrDefault();

        var body = await BuildTfflOrderPayloadAsync(connection, orderNo, horseRegNo, orderLiter);
        if (orderRow is not null)
        {
            // The cast requires the payload object to implement IDictionary<string, object?>; any
            // other type throws InvalidCastException here.
            var dictBody = (IDictionary<string, object?>)body!;
            var tripNo = orderRow?.TRIP_NO?.ToString();
            // Each header value overwrites its payload key only when non-blank, so a null or empty
            // TRIP_NO keeps whatever journey_id the payload builder set.
            if (!string.IsNullOrWhiteSpace(tripNo)) dictBody["journey_id"] = tripNo;

            var pinNo = orderRow?.PIN_NO?.ToString();
            if (!string.IsNullOrWhiteSpace(pinNo)) dictBody["pin_no"] = pinNo;

            var logDep = orderRow?.DISPATCH_DEPOT?.ToString();
            if (!string.IsNullOrWhiteSpace(logDep)) dictBody["logistic_depot"] = logDep;
        }

        string requestXml;
        // The body is serialized, parsed and rewritten with indentation purely to produce the
        // readable copy returned to the caller.
        using (var doc = JsonDocument.Parse(JsonSerializer.Serialize(body)))
        using (var ms = new MemoryStream())
        {
            using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
            {
                doc.WriteTo(writer);
            }
            requestXml = Encoding.UTF8.GetString(ms.ToArray());
        }

        // The body sent over the wire is the compact serialization, not the indented copy.
        var jsonBody = JsonSerializer.Serialize(body);
        var httpReq = new HttpRequestMessage(HttpMethod.Post, tfflUrl + "/orders")
        {
            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
        };
        httpReq.Headers.TryAddWithoutValidation("x-api-key", tfflKey);

        using var httpResp = await _httpClient.SendAsync(httpReq);
        var rawResponse = await httpResp.Content.ReadAsStringAsync();
        var httpCode = (int)httpResp.StatusCode;

        string? tfflId = null;
        try
        {
            using (var rd = JsonDocument.Parse(rawResponse))
            {
                if (rd.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // The id must be a JSON number that fits in Int32 and is greater than zero; a
                    // string id such as "42", or 0, leaves tfflId null.
                    if (rd.RootElement.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt32(out var parsedId) && parsedId > 0)
                    {
                        tfflId = parsedId.ToString();
                    }
                }
            }
        }
        catch { /* ignore parse errors */ }

        if (httpResp.IsSuccessStatusCode)
        {
            if (string.IsNullOrWhiteSpace(tfflId))
            {
                // A 2xx response without a usable id is still reported as failure, with the raw
                // body included for diagnosis.
                return (false, "TFFL returned 200 but no order id: " + rawResponse, null, requestXml);
            }
            return (true, "Order succeeded on TFFL (id: " + tfflId + ").", tfflId, requestXml);
        }
        else
        {
            var errMsg = "TFFL API Error: " + rawResponse;
            try
            {
                using var doc = JsonDocument.Parse(rawResponse);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    // A string "detail" property is preferred over "message"; if the body is not
                    // JSON or has neither, the message keeps the raw response text.
                    if (root.TryGetProperty("detail", out var detailProp) && detailProp.ValueKind == JsonValueKind.String)
                    {
                        errMsg = detailProp.GetString()!;
                    }
                    else if (root.TryGetProperty("message", out var msgProp) && msgProp.ValueKind == JsonValueKind.String)
                    {
                        errMsg = msgProp.GetString()!;
                    }
                }
            }
            catch { /* ignore */ }

            return (false, $"TFFL HTTP {httpCode}: {errMsg}", null, requestXml);
        }
    }

    /// <summary>
    /// Every exception, including network errors, is caught and returned as a failure message
    /// rather than thrown.
    /// </summary>
    public async Task<(bool Ok, string Message)> CancelTfflOrderAsync(
        IDbConnection connection,
        int orderNo,
        string tfflRef,
        dynamic depotObj)
    {
        try
        {
            var refToCancel = (tfflRef ?? "").Trim();
            if (string.IsNullOrWhiteSpace(refToCancel))
                return (false, "No TFFL order reference to cancel.");

            var supplierName = (string)Convert.ToString(depotObj?.tfflsupplier
                                  ?? depotObj?.TFFLSUPPLIER
                                  ?? depotObj?.CRE_CODE
                                  ?? depotObj?.SUPPCODE
                                  ?? string.Empty).Trim();

            var (tfflUrl, tfflKey) = await ResolveZentarexCredentialsAsync(connection, supplierName);
            // An empty key stops the call before any request is sent.
            if (string.IsNullOrWhiteSpace(tfflKey))
                return (false, "TFFL API key is not configured.");

            // The reference is URL-escaped, so characters such as "/" cannot change the path; an
            // empty JSON object is sent as the POST body.
            var cancelEp = tfflUrl + "/orders/" + Uri.EscapeDataString(refToCancel) + "/cancel";
            using var cReq = new HttpRequestMessage(HttpMethod.Post, cancelEp)
            {
                Content = new StringContent("{}", Encoding.UTF8, "application/json")
            };
            cReq.Headers.TryAddWithoutValidation("x-api-key", tfflKey);

            using var cResp = await _httpClient.SendAsync(cReq);
            if (cResp.IsSuccessStatusCode)
                return (true, "cancelled on TFFL (#" + refToCancel + ")");

            // Fallback: cancel via DELETE /orders/{ref}
            var delEp = tfflUrl + "/orders/" + Uri.EscapeDataString(refToCancel);
            // The DELETE attempt runs only when the POST cancel returned a non-2xx status, and its
            // status alone decides the result.
            using var delReq = new HttpRequestMessage(HttpMethod.Delete, delEp);
            delReq.Headers.TryAddWithoutValidation("x-api-key", tfflKey);
            using var delResp = await _httpClient.SendAsync(delReq);
            return delResp.IsSuccessStatusCode
                ? (true, "cancelled on TFFL (#" + refToCancel + ")")
                : (false, $"TFFL cancel HTTP {(int)delResp.StatusCode}");
        }
        catch (Exception ex)
        {
            return (false, "TFFL cancel error: " + ex.Message);
        }
    }

}
