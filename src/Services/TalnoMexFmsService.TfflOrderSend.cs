/*
 * Posts one fuel order to the TFFL orders endpoint and stores the returned references on the
 * matching dieseltrans row. The supplier, depot and fuel type are read from the loosely typed
 * depot object, which is probed under several property spellings. Credentials come from
 * ResolveZentarexCredentialsAsync. When the status code is a success, the JSON body, or its "data"
 * object, is scanned for reference, status and error fields. An approved or referenced response
 * updates the database; any other response fails. Rejections, HTTP errors and exceptions are
 * logged to tffl_api_errors when an error logger is present.
 */
using System;
using System.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using QRCoder;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TalnoMexFmsService : ITalnoMexFmsService
{
    /// <summary>
    /// On success the two references returned are the trimmed, truncated values written to
    /// dieseltrans. On failure both are null and ErrorMessage is set. Exceptions are caught and
    /// returned as a message, never thrown.
    /// </summary>
    public async Task<(bool Success, string? PastelRef, string? CreInvNo, string? ErrorMessage)> SendOrderToTfflAsync(
    IDbConnection connection,
    int orderNo,
    string? horseRegNo,
    decimal orderLiter,
    dynamic? depotObj)
{
    try
    {
        // The first non-null of the four properties names the supplier. If all are null the name
        // is an empty string, which is still passed to the credential lookup.
        string supplierName = Convert.ToString(depotObj?.tfflsupplier ?? depotObj?.TFFLSUPPLIER ?? depotObj?.CRE_CODE ?? depotObj?.SUPPCODE ?? "").Trim();
        var (baseUrl, apiKey) = await ResolveZentarexCredentialsAsync(connection, supplierName);
        // This check runs before any HTTP call, and this failure is not logged.
        if (string.IsNullOrWhiteSpace(apiKey))
            return (false, null, null, $"TFFL Error: TFFL API Key (apino = 6) is not configured for supplier '{supplierName}'.");

        string depotCodeRaw = Convert.ToString(depotObj?.tffldepotcode ?? depotObj?.TFFLDEPOTCODE ?? "").Trim();
        // An empty or non-numeric code leaves depotCode at 0, which skips the tffl_depots lookup
        // below.
        int.TryParse(depotCodeRaw, out var depotCode);
        // Resolve TFFL branch name for OrderBranchId: prefer live tffl_depots name by depot code (current TFFL branch names), fall back to stored tffldepot.
        string? resolvedDepotName = null;
        if (depotCode > 0)
        {
            // Query errors are swallowed so the depot name can still fall back to the stored
            // values.
            try
            {
                resolvedDepotName = await connection.QueryFirstOrDefaultAsync<string>(
                    "SELECT tffl_depot_name FROM tffl_depots WHERE tffl_depot_id = @Id LIMIT 1;",
                    new { Id = depotCode });
            }
            catch { }
        }
        // Fallback order is the live tffl_depots name, then the stored tffldepot, then DEPOTNAME
        // or the order number when the raw code is numeric or blank, and otherwise the raw code
        // text itself. For example, code "12" with no tffl_depots row and no tffldepot sends
        // DEPOTNAME.
        string depotName = !string.IsNullOrWhiteSpace(resolvedDepotName)
            ? resolvedDepotName
            : !string.IsNullOrWhiteSpace(Convert.ToString(depotObj?.tffldepot ?? ""))
                ? Convert.ToString(depotObj.tffldepot).Trim()
                : (int.TryParse(depotCodeRaw, out _) || string.IsNullOrWhiteSpace(depotCodeRaw))
                    ? Convert.ToString(depotObj?.DEPOTNAME ?? orderNo.ToString())
                    : depotCodeRaw;
        string fuelTypeRaw = Convert.ToString(depotObj?.tfflfueltype ?? depotObj?.TFFLFUELTYPE ?? "").Trim();
        // A blank or non-numeric fuel type sends fuel code 1.
        var fuelCode = 1;
        if (!string.IsNullOrWhiteSpace(fuelTypeRaw) && int.TryParse(fuelTypeRaw, out var parsedFuelCode))
            fuelCode = parsedFuelCode;

        // An orderLiter of zero or less is sent as 1.
        var payload = new
        {
            OrderNum = orderNo.ToString(System.Globalization.CultureInfo.InvariantCulture),
            OrderBranchId = depotName,
            HorseRegNo = (horseRegNo ?? "").Trim(),
            OrderType = 0,
            FuelCode = fuelCode,
            OrderLiter = Convert.ToDouble(orderLiter > 0 ? orderLiter : 1m)
        };

        var url = $"{baseUrl}/orders";
        var json = JsonSerializer.Serialize(payload);
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("x-api-key", apiKey);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");

        // The body is read before the status is checked so it is available both for parsing and
        // for the error log.
        using var resp = await _httpClient.SendAsync(req);
        var content = (await resp.Content.ReadAsStringAsync()).Trim();

        if (resp.IsSuccessStatusCode)
        {
            var pastelRef = string.Empty;
            var creInvNo = string.Empty;
            var statusText = string.Empty;
            var apiErrorText = string.Empty;

            try
            {
                using var doc = JsonDocument.Parse(content);
                var rootNode = doc.RootElement;
                // A "data" wrapper is unwrapped only when it is itself an object; otherwise the
                // root is scanned.
                if (rootNode.ValueKind == JsonValueKind.Object && rootNode.TryGetProperty("data", out var dataNode) && dataNode.ValueKind == JsonValueKind.Object)
                    rootNode = dataNode;

                if (rootNode.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in rootNode.EnumerateObject())
                    {
                        // Names match case-insensitively. If both id and orderId appear, the later
                        // one in the body wins. ToString turns numeric values into text.
                        if (string.Equals(prop.Name, "id", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(prop.Name, "orderId", StringComparison.OrdinalIgnoreCase))
                            pastelRef = prop.Value.ToString();
                        else if (string.Equals(prop.Name, "orderNumber", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(prop.Name, "order_number", StringComparison.OrdinalIgnoreCase))
                            creInvNo = prop.Value.ToString();
                        else if (string.Equals(prop.Name, "status", StringComparison.OrdinalIgnoreCase))
                            statusText = prop.Value.ToString();
                        else if (string.Equals(prop.Name, "error", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(prop.Name, "message", StringComparison.OrdinalIgnoreCase))
                            apiErrorText = prop.Value.ToString();
                    }
                }
            }
            catch { }

            // A 200 response that is neither approved nor carries an order reference is treated as a failure instead of writing a bogus PASTELREF/CRE_INVNO into dieseltrans.
            var isApproved = !string.IsNullOrWhiteSpace(statusText) && string.Equals(statusText, "Approved", StringComparison.OrdinalIgnoreCase);
            // A success body that is not JSON leaves every field empty, so it lands in this
            // failure branch with the raw content in the message.
            var hasOrderRef = !string.IsNullOrWhiteSpace(pastelRef) || !string.IsNullOrWhiteSpace(creInvNo);
            if (!isApproved && !hasOrderRef)
            {
                var failReason = !string.IsNullOrWhiteSpace(apiErrorText)
                    ? $"TFFL Error: {apiErrorText}"
                    : $"TFFL Error: Unexpected order response ({content})";
                if (_apiErrorLogger != null)
                    await _apiErrorLogger.LogErrorAsync("tffl_api_errors", url, "POST", (int)resp.StatusCode, "TFFL_ORDER_REJECTED", failReason, json, content);
                return (false, null, null, failReason);
            }

            // Each reference falls back to the other and then to the order number. For example, a
            // body with only orderNumber "INV7" writes "INV7" to both columns. The values are then
            // cut to 100 and 20 characters.
            var pastelRefValue = !string.IsNullOrWhiteSpace(pastelRef) ? pastelRef.Trim() : (!string.IsNullOrWhiteSpace(creInvNo) ? creInvNo.Trim() : orderNo.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (pastelRefValue.Length > 100) pastelRefValue = pastelRefValue.Substring(0, 100);
            var creInvNoValue = !string.IsNullOrWhiteSpace(creInvNo) ? creInvNo.Trim() : (!string.IsNullOrWhiteSpace(pastelRef) ? pastelRef.Trim() : orderNo.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (creInvNoValue.Length > 20) creInvNoValue = creInvNoValue.Substring(0, 20);

            // The row is matched on ODERNO and flagged fuelonlinesystem 'Y'. The method still
            // reports success if no row matches.
            await connection.ExecuteAsync(@"
                            UPDATE dieseltrans
                            SET PASTELREF = @PastelRef,
                                CRE_INVNO = @CreInvNo,
                                fuelonlinesystem = 'Y'
                            WHERE ODERNO = @OrderNo;",
                new { PastelRef = pastelRefValue, CreInvNo = creInvNoValue, OrderNo = orderNo });

            return (true, pastelRefValue, creInvNoValue, null);
        }

        // Surface TFFL's structured reason (e.g. {"message":"Supplier was not found...","error":"Order was not created"}) instead of the raw response body
        var apiReason = content;
        // For a non-success status, a string "error" field takes precedence over a string
        // "message" field. If neither is present, or the body is not JSON, the raw body is kept.
        try
        {
            using var doc = JsonDocument.Parse(content);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String)
                    apiReason = errEl.GetString() ?? content;
                else if (doc.RootElement.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String)
                    apiReason = msgEl.GetString() ?? content;
            }
        }
        catch { }
        var failureMessage = $"TFFL Error (HTTP {(int)resp.StatusCode}): {apiReason}";
        if (_apiErrorLogger != null)
            await _apiErrorLogger.LogErrorAsync("tffl_api_errors", url, "POST", (int)resp.StatusCode, $"HTTP_{(int)resp.StatusCode}", failureMessage, json, content);
        return (false, null, null, failureMessage);
    }
    catch (Exception ex)
    {
        // This log entry records "/orders" rather than the full URL, a null status, and the order
        // number in place of the request JSON.
        var msg = "TFFL Error: " + ex.Message;
        if (_apiErrorLogger != null)
            await _apiErrorLogger.LogErrorAsync("tffl_api_errors", "/orders", "POST", null, "TFFL_EXCEPTION", msg, orderNo.ToString(System.Globalization.CultureInfo.InvariantCulture), ex.ToString());
        return (false, null, null, msg);
    }
}
}
