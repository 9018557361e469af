/*
 * Pushes one fuel order to the FMS cloud API as form-encoded POSTs and records the outcome. The
 * depot object supplies the supplier and depot code, credentials are resolved from the supplier
 * and sub code, and a token is requested before the place-order call. If the reply reports an
 * invalid registration, the vehicle is registered from truckinfo data and the order is posted once
 * more. A success reply has its trailing reference written back to dieseltrans. Any other reply or
 * exception becomes a message that is logged when an error logger is configured and returned with
 * success false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TalnoMexFmsService : ITalnoMexFmsService
{
    /// <summary>
    /// Synchronizes a newly placed fuel order to the TalnoMex FMS cloud API.
    /// Auto-registers missing vehicles and returns descriptive error messages.
    /// </summary>
    public async Task<(bool success, string? apiRef, string? errorMessage)> PushFmsFuelSystemOrderAsync(
        IDbConnection connection,
        int orderNo,
        string horseRegNo,
        string subCode,
        DateTime orderDate,
        decimal orderLiter,
        dynamic depotObj)
    {
        // Failures below, including exceptions from the dynamic binder, the database or HTTP, end
        // as a (false, null, message) tuple rather than propagating.
        try
        {
            // 1. Extract Supplier from dynamic depot object
            string supplierFromObj = Convert.ToString(depotObj?.fmssupplier
                                  ?? depotObj?.FMSSUPPLIER
                                  ?? depotObj?.CRE_CODE
                                  ?? depotObj?.SUPPCODE
                                  ?? "")?.Trim()!;

            // 2. Safely cast depot fmsdepotcode
            int fmsDepotCode = 0;
            // The lowercase member is tried before the uppercase one, and the casts to object let
            // the null-coalescing work on dynamic values; if TryParse fails, fmsDepotCode stays 0.
            if (((object?)depotObj?.fmsdepotcode ?? (object?)depotObj?.FMSDEPOTCODE) != null)
            {
                int.TryParse(Convert.ToString(depotObj.fmsdepotcode ?? depotObj.FMSDEPOTCODE), out fmsDepotCode);
            }

            // Zero, negative or unparsable depot codes stop the push before any credential lookup
            // or network call.
            if (fmsDepotCode <= 0)
            {
                string depotName = Convert.ToString(depotObj?.DEPOTCODE) ?? "";
                string fallbackErr = $"FMS Error: Depot #{depotName} fmsdepotcode is missing or invalid.";
                return (false, null, fallbackErr);
            }

            // 3. Resolve FMS credentials
            var creds = await ResolveFmsFuelSystemCredentialsAsync(connection, supplierFromObj, subCode);
            // A credential failure is returned unchanged, so the caller sees the resolver's own
            // message.
            if (!creds.Success)
            {
                return (false, null, creds.ErrorMessage);
            }

            // 4. Request authentication token
            var tokenRes = await RequestFmsFuelSystemTokenAsync(creds.RawUrl, creds.ApiUser, creds.ApiPass, orderNo.ToString());
            // A reply with an empty token counts as failure even when Ok is true, because every
            // later post sends the token as ApiAuthId.
            if (!tokenRes.Ok || string.IsNullOrWhiteSpace(tokenRes.Token))
            {
                return (false, null, tokenRes.ErrorMessage ?? "FMS Error: Token authentication failed.");
            }

            // 5. Prepare payload fields
            string cleanHorseReg = (horseRegNo ?? "").Trim();
            string rowSubCode = (subCode ?? "").Trim();
            // SubsRegNo is used twice: as the ApiSubClientNo field and as the suffix appended to
            // the registration.
            string subCodeSuffix = (creds.SubsRegNo ?? "").Trim();

            // Endpoint standard: if Row Subcode = 999999 or suffix is empty, ApiRegNo = cleanHorseReg ONLY
            bool appendSuffix = !string.Equals(rowSubCode, "999999", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(subCodeSuffix);

            // Example: horse "ABC123", suffix "-01" and row sub code "100" give "ABC123-01"; row
            // sub code "999999" gives "ABC123".
            string apiRegNo = appendSuffix
                ? $"{cleanHorseReg}{subCodeSuffix}"
                : cleanHorseReg;

            // A prefix of "TM" with order 42 gives "TM42"; a null prefix gives "42".
            string apiOrderRef = $"{creds.OrderPrefix}{orderNo}";
            string apiOrderDate = orderDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Non-positive litres are sent as 1, and the format keeps up to three decimals, so
            // 12.34567 becomes "12.346" and 1250.0 becomes "1250".
            string apiMaxLitres = (orderLiter > 0 ? orderLiter : 1m).ToString("0.###", CultureInfo.InvariantCulture);

            string placeEndpoint = creds.RawUrl + "/api_placeorder.php";

            // Helper to send a FormUrlEncodedContent POST to the place order endpoint
            async Task<(int status, string body)> InvokePlacePostAsync(string regNoToPost)
            {
                // The local function captures the credentials, token, reference, date and litres,
                // so the first post and the retry send the same fields apart from the registration
                // passed in.
                var bodyParams = new Dictionary<string, string>
                {
                    ["ApiUserName"] = creds.ApiUser!,
                    ["ApiAuthId"] = tokenRes.Token!,
                    ["ApiClientNo"] = creds.ApiAccountNo!,
                    ["ApiSubClientNo"] = creds.SubsRegNo!,
                    ["ApiRegNo"] = regNoToPost,
                    ["ApiOrderRef"] = apiOrderRef,
                    ["ApiOrderDate"] = apiOrderDate,
                    ["ApiCostCenter"] = "UNKNOWN",
                    ["ApiMaxLitres"] = apiMaxLitres
                };

                using var req = new HttpRequestMessage(HttpMethod.Post, placeEndpoint)
                {
                    Content = new FormUrlEncodedContent(bodyParams)
                };
                // The status code is kept only for error logging; success is judged from the body
                // text, not the HTTP status.
                using var res = await _httpClient.SendAsync(req);
                int status = (int)res.StatusCode;
                string body = await res.Content.ReadAsStringAsync();
                return (status, body);
            }

            var (statusCode, placeBody) = await InvokePlacePostAsync(apiRegNo);

            // 6. Auto-Register Vehicle on "error:RegNoInvalid"
            if (placeBody.Contains("error:RegNoInvalid", StringComparison.OrdinalIgnoreCase))
            {
                // Resolve tank size from truckinfo database if available, default to 1000L
                int tankSize = 1000;
                string vehDesc = "TRUCK";
                // The lookup matches the registration either trimmed or with all spaces removed,
                // so "ABC 123" in truckinfo matches "ABC123"; any query error leaves the defaults
                // of 1000 litres and "TRUCK".
                try
                {
                    var truckInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT tanksize, make FROM truckinfo WHERE TRIM(REGISTRATIONO) = @Reg OR REPLACE(REGISTRATIONO, ' ', '') = @CleanReg LIMIT 1;",
                        new { Reg = cleanHorseReg, CleanReg = cleanHorseReg.Replace(" ", "") }
                    );
                    if (truckInfo != null)
                    {
                        string tsStr = Convert.ToString(truckInfo.tanksize ?? "").Trim();
                        // A non-numeric or non-positive tank size keeps the 1000 default.
                        if (int.TryParse(tsStr, out int parsedTs) && parsedTs > 0)
                        {
                            tankSize = parsedTs;
                        }
                        string mkStr = Convert.ToString(truckInfo.make ?? "").Trim();
                        if (!string.IsNullOrWhiteSpace(mkStr))
                        {
                            vehDesc = mkStr;
                        }
                    }
                }
                catch { /* Non-fatal, use default fallback */ }

                string addEndpoint = creds.RawUrl + "/api_addvehicle.php";
                // A network or system failure here is only written to the console, and the
                // original RegNoInvalid reply then flows on to the error branch.
                try
                {
                    // The vehicle is registered under apiRegNo, including any suffix, which is the
                    // same value the retry posts.
                    var addParams = new Dictionary<string, string>
                    {
                        ["ApiUserName"] = creds.ApiUser!,
                        ["ApiAuthId"] = tokenRes.Token!,
                        ["ApiClientNo"] = creds.ApiAccountNo!,
                        ["ApiRegNo"] = apiRegNo,
                        ["ApiTankSize"] = tankSize.ToString(CultureInfo.InvariantCulture),
                        ["ApiVehDesc"] = vehDesc
                    };

                    using var addReq = new HttpRequestMessage(HttpMethod.Post, addEndpoint)
                    {
                        Content = new FormUrlEncodedContent(addParams)
                    };
                    using var addResp = await _httpClient.SendAsync(addReq);
                    string addBodyStr = (await addResp.Content.ReadAsStringAsync()).Trim();

                    // Retry placeorder if auto-registration succeeded (success:...) or vehicle already exists (error:vehExists)
                    if (!addBodyStr.StartsWith("error:", StringComparison.OrdinalIgnoreCase) || addBodyStr.Contains("vehExists", StringComparison.OrdinalIgnoreCase))
                    {
                        // The retry runs when the add reply does not start with "error:" or
                        // mentions vehExists; any other error leaves the first place-order reply
                        // in place to be reported below.
                        var (retryStatus, retryBody) = await InvokePlacePostAsync(apiRegNo);
                        // Overwriting both values makes the retry's outcome the one that is parsed
                        // and logged.
                        statusCode = retryStatus;
                        placeBody = retryBody;
                    }
                }
                catch (Exception regEx)
                {
                    // AddVehicle failed due to network/system error
                    Console.WriteLine($"[FMS Auto-Register Vehicle Warn]: Order #{orderNo}, Reg '{apiRegNo}': {regEx.Message}");
                }
            }

            // 7. Parse Successful Order Response (Code 200)
            if (placeBody.Contains("sucess:200:ok:", StringComparison.OrdinalIgnoreCase)
                || placeBody.Contains("success:200:ok:", StringComparison.OrdinalIgnoreCase))
            {
                // Both "sucess" and "success" spellings of the prefix are accepted. The reference
                // is the text after the last colon, so "success:200:ok:XYZ789" yields "XYZ789",
                // and an empty tail falls back to the order number.
                int lastSep = placeBody.LastIndexOf(':');
                string vehDesc = lastSep >= 0 ? placeBody.Substring(lastSep + 1).Trim() : placeBody.Trim();
                if (string.IsNullOrWhiteSpace(vehDesc))
                {
                    vehDesc = orderNo.ToString(CultureInfo.InvariantCulture);
                }

                // PASTELREF receives at most 100 characters and CRE_INVNO at most 20, while the
                // untruncated text is returned as apiRef.
                string extractedPastelRef = vehDesc.Length > 100 ? vehDesc.Substring(0, 100) : vehDesc;
                string extractedInvNo = vehDesc.Length > 20 ? vehDesc.Substring(0, 20) : vehDesc;

                // Success! Mirror linkage to dieseltrans for downstream Pastel alignment
                await connection.ExecuteAsync(@"
                        UPDATE dieseltrans 
                        SET PASTELREF = @PastelRef,
                            CRE_INVNO = @CreInvNo,
                            fuelonlinesystem = 'Y'
                        WHERE ODERNO = @OrderNo;",
                    new { PastelRef = extractedPastelRef, CreInvNo = extractedInvNo, OrderNo = orderNo }
                );

                // Success is returned only after the dieseltrans rows for this ODERNO are updated;
                // if that update throws, the catch below reports failure even though the FMS order
                // was placed.
                return (true, vehDesc, null);
            }
            else
            {
                // The returned message comes from MapFmsPlaceOrderError, while the raw body and
                // HTTP status go only into the log entry.
                string friendlyErr = MapFmsPlaceOrderError(placeBody);

                if (_apiErrorLogger != null)
                {
                    // Only the order number is logged as the request payload, not the form fields
                    // holding the credentials and token.
                    await _apiErrorLogger.LogErrorAsync(
                        tableName: "fms_api_errors",
                        endpoint: placeEndpoint,
                        httpMethod: "POST",
                        statusCode: statusCode,
                        errorCode: "FMS_PLACE_ORDER_ERROR",
                        errorMessage: friendlyErr,
                        requestPayload: orderNo.ToString(CultureInfo.InvariantCulture),
                        responsePayload: placeBody
                    );
                }

                return (false, null, friendlyErr);
            }
        }
        catch (Exception ex)
        {
            string errMsg = "FMS Error: " + ex.Message;
            if (_apiErrorLogger != null)
            {
                // The endpoint is logged as a relative path because the base URL may not have been
                // resolved when the exception occurred.
                await _apiErrorLogger.LogErrorAsync(
                    tableName: "fms_api_errors",
                    endpoint: "/api_placeorder.php",
                    httpMethod: "POST",
                    statusCode: null,
                    errorCode: "FMS_PLACE_ORDER_EXCEPTION",
                    errorMessage: errMsg,
                    requestPayload: orderNo.ToString(CultureInfo.InvariantCulture),
                    responsePayload: ex.ToString()
                );
            }
            return (false, null, errMsg);
        }
    }
}
