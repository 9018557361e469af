/*
 * Sends one fuel order to a remote order API and, when it is accepted, records the returned order
 * number and PIN on the matching dieseltrans row. The depot object supplies the supplier and depot
 * codes. The supplier selects the base URL and token, the depot code becomes the Bunkering field,
 * and the call's arguments fill the rest of the JSON body. Each outcome comes back as a tuple led
 * by a success flag. Failures carry a message and, when an error logger is set, are also written
 * to melnezo_api_errors with the token masked in the logged body.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Data;
using System.Data;
using Dapper;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TalnoMexFmsService : ITalnoMexFmsService
    {
        /// <summary>
        /// PastelRef and PinNo are filled only on success and ErrorMessage only on failure.
        /// depotObj is dynamic, so each of its fields is tried under lower-case and upper-case
        /// names.
        /// </summary>
        public async Task<(bool IsSuccess, string? PastelRef, string? PinNo, string? ErrorMessage)> SendOrderToMelneZoAsync(
            IDbConnection connection,
            string xfuelsSupplier,
            string poNumber,
            DateTime orderDate,
            string horseRegNo,
            string driverName,
            decimal orderLiter,
            int orderNo,
            dynamic? depotObj)
        {
            // The credential lookup, HTTP call, parsing and database write all sit inside this
            // try, so an exception from any of them becomes a failed tuple in the catch instead of
            // escaping.
            try
            {
                // Resolve Premi Point credentials (apino = 5) for the depot's supplier
                string resolvedSupplier = Convert.ToString(depotObj?.xfuelssuppliers ?? depotObj?.XFUELSSUPPLIERS ?? depotObj?.CRE_CODE ?? depotObj?.SUPPCODE ?? "").Trim();

                // Casting the dynamic depot to object? keeps this call statically bound, so the
                // returned tuple can be deconstructed into typed locals.
                var (baseUrl, apiToken) = await ResolveMelnezoCredentialsAsync(connection, (object?)depotObj, resolvedSupplier);

                // Only the token is checked before sending; baseUrl is used as returned.
                if (string.IsNullOrWhiteSpace(apiToken))
                {
                    return (false, null, null, $"X-Fuels / Premi Point Error: API Token (apino = 5) is not configured for supplier '{resolvedSupplier}'.");
                }

                // Each depot code falls back to an empty string when neither casing is present, so
                // the selection below never sees null.
                string xfuelsDepotCode = Convert.ToString(depotObj?.xfuelsdepotcode ?? depotObj?.XFUELSDEPOTCODE ?? "").Trim();
                string melnezoDepotCode = Convert.ToString(depotObj?.melnezodepotcode ?? depotObj?.MELNEZODEPOTCODE ?? "").Trim();

                // A code of "0" counts as unset, so the xfuels code wins unless it is blank or
                // "0", then the melnezo code is tried the same way; if both fail the result is
                // empty and the order is refused below.
                string resolvedDepotCode = !string.IsNullOrWhiteSpace(xfuelsDepotCode) && xfuelsDepotCode != "0"
                    ? xfuelsDepotCode
                    : (!string.IsNullOrWhiteSpace(melnezoDepotCode) && melnezoDepotCode != "0" ? melnezoDepotCode : "");

                // Enforce that the depot MUST have an assigned depot code
                if (string.IsNullOrWhiteSpace(resolvedDepotCode))
                {
                    return (false, null, null, $"X-Fuels / Premi Point Error: Depot #{depotObj?.DEPOTCODE} does not have a valid xfuelsdepotcode configured.");
                }

                // Ensure no trailing slash on base URL
                string endpoint = baseUrl.Contains("/app/datacol", StringComparison.OrdinalIgnoreCase) 
                    ? baseUrl.TrimEnd('/') + "/Order"
                    : baseUrl.TrimEnd('/') + "/app/datacol/MelneZo/Order";

                // Quantity as whole number minimum 1L
                string formattedQty = Math.Round(orderLiter > 0 ? orderLiter : 1m).ToString("0", System.Globalization.CultureInfo.InvariantCulture);

                // Driver Name (mandatory, non-null)
                string safeDriverName = !string.IsNullOrWhiteSpace(driverName) ? driverName.Trim() : "Driver";

                // Qty is sent as a string. Zero or a negative amount becomes "1", and Math.Round
                // on a decimal rounds halves to even, so 12.5 L sends "12" and 13.5 L sends "14".
                // ReferenceNo carries orderNo, which is also the key of the later update.
                var payload = new
                {
                    Order = new
                    {
                        Type = "FUEL",
                        Action = "CREATE",
                        Bunkering = resolvedDepotCode,
                        Source = "1",
                        OrderDate = orderDate.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture),
                        HorseRegNo = (horseRegNo ?? "").Trim(),
                        Name = safeDriverName,
                        Qty = formattedQty,
                        ReferenceNo = orderNo.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        token = apiToken
                    }
                };

                string jsonPayload = JsonSerializer.Serialize(payload);
                // Serializing the token alone yields its quoted, escaped JSON form, which matches
                // its text inside jsonPayload. This replacement therefore hides the token in
                // logged copies while the real payload is sent unchanged.
                string loggedPayload = jsonPayload.Replace(JsonSerializer.Serialize(apiToken), "\"***\"");
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                using var response = await _httpClient.SendAsync(request);
                // The body is read before the status check so error replies can be quoted in both
                // the message and the log.
                string responseString = await response.Content.ReadAsStringAsync();
                string trimmedResponse = responseString.Trim();

                // 1. Check HTTP status code
                if (!response.IsSuccessStatusCode)
                {
                    // For example, a 500 reply with body "busy" gives "X-Fuels / Premi Point Error
                    // (HTTP 500): busy".
                    string httpErr = $"X-Fuels / Premi Point Error (HTTP {(int)response.StatusCode}): {trimmedResponse}";
                    if (_apiErrorLogger != null)
                    {
                        // The code column gets "HTTP_" plus the status, for example HTTP_404,
                        // which keeps transport failures apart from codes reported by the API.
                        await _apiErrorLogger.LogErrorAsync(
                            "melnezo_api_errors",
                            endpoint,
                            "POST",
                            (int)response.StatusCode,
                            $"HTTP_{(int)response.StatusCode}",
                            httpErr,
                            loggedPayload,
                            trimmedResponse);
                    }
                    return (false, null, null, httpErr);
                }

                // Parse JSON envelope
                var responseWrapper = JsonSerializer.Deserialize<MelnezoOrderResponseWrapper>(trimmedResponse);
                // A reply of JSON null, or one without an Order object, leaves orderResult null
                // and falls through to the rejection path with code 99. Text that is not JSON
                // throws and ends in the catch.
                var orderResult = responseWrapper?.Order;

                // Success: valid JSON order body with Status = 'S' (or OrderNumber non-empty)
                if (orderResult != null && 
                    (string.Equals(orderResult.Status, "S", StringComparison.OrdinalIgnoreCase) || 
                     !string.IsNullOrWhiteSpace(orderResult.OrderNumber)))
                {
                    // Either condition counts as success. A non-empty OrderNumber is accepted even
                    // without Status "S", and an "s" with no number falls back to orderNo as the
                    // reference.
                    string fallbackPastelRef = !string.IsNullOrWhiteSpace(orderResult.OrderNumber) 
                        ? orderResult.OrderNumber.Trim() 
                        : orderNo.ToString(System.Globalization.CultureInfo.InvariantCulture);

                    string resolvedPinNo = (orderResult.Pin ?? "").Trim();

                    // Write back to Pasteldb dieseltrans:
                    // Column PASTELREF gets employed with OrderNumber (or ReferenceNo OrderNo if empty)
                    // PIN gets wired to xfuelspinno as well as tdnotp
                    string safePastelRef = fallbackPastelRef.Length > 100 ? fallbackPastelRef.Substring(0, 100) : fallbackPastelRef;
                    // The same reference is cut to column lengths: a 25-character order number is
                    // stored whole in PASTELREF, but only its first 20 characters go to CRE_INVNO.
                    string safeCreInvNo = fallbackPastelRef.Length > 20 ? fallbackPastelRef.Substring(0, 20) : fallbackPastelRef;
                    // A blank PIN becomes null, so the COALESCE in the update keeps the row's
                    // existing xfuelspinno and tdnotp instead of clearing them.
                    string? safePinNo = !string.IsNullOrWhiteSpace(resolvedPinNo) 
                        ? (resolvedPinNo.Length > 20 ? resolvedPinNo.Substring(0, 20) : resolvedPinNo) 
                        : null;

                    // Every dieseltrans row whose ODERNO equals orderNo is updated and flagged
                    // fuelonlinesystem 'Y'. An exception here is caught below, so the caller gets
                    // a failure even though the remote order already exists.
                    await connection.ExecuteAsync(@"
                        UPDATE dieseltrans 
                        SET PASTELREF = @PastelRef,
                            CRE_INVNO = @CreInvNo,
                            xfuelspinno = COALESCE(@Pin, xfuelspinno),
                            tdnotp = COALESCE(@Pin, tdnotp),
                            fuelonlinesystem = 'Y'
                        WHERE ODERNO = @OrderNo;",
                        new { PastelRef = safePastelRef, CreInvNo = safeCreInvNo, Pin = safePinNo, OrderNo = orderNo });

                    // The untruncated reference is returned, while the database holds the cut
                    // versions.
                    return (true, fallbackPastelRef, safePinNo, null);
                }

                // Handle explicit numeric/string error codes from Premi Point API
                string pcode = orderResult?.ErrorCode?.Trim() ?? "99";
                // An unknown or missing code keeps the raw response in the message, so the caller
                // still sees what came back.
                string friendlyErr = MelnezoService.ErrorCodeMessages.TryGetValue(pcode, out string code) 
                    ? $"{code} (Code {pcode})"
                    : $"Order rejected (Code {pcode}: {trimmedResponse})";

                string err = $"X-Fuels / Premi Point Error: {friendlyErr}";
                if (_apiErrorLogger != null)
                {
                    // This log records the HTTP status of a reply that succeeded at transport
                    // level, together with the API's own code.
                    await _apiErrorLogger.LogErrorAsync(
                        "melnezo_api_errors",
                        endpoint,
                        "POST",
                        (int)response.StatusCode,
                        pcode,
                        err,
                        loggedPayload,
                        trimmedResponse);
                }

                return (false, null, null, err);
            }
            catch (Exception ex)
            {
                string exErr = $"X-Fuels / Premi Point Error: {ex.Message}";
                if (_apiErrorLogger != null)
                {
                    // endpoint and loggedPayload are locals of the try block and not reachable
                    // here. The fixed relative path stands in for the endpoint, orderNo fills the
                    // payload column, and the full exception text fills the response column.
                    await _apiErrorLogger.LogErrorAsync(
                        "melnezo_api_errors",
                        "/app/datacol/MelneZo/Order",
                        "POST",
                        null,
                        "MELNEZO_EXCEPTION",
                        exErr,
                        orderNo.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ex.ToString());
                }
                return (false, null, null, exErr);
            }
        }
    }
}
