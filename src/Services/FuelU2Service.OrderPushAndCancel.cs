/*
 * Pushes fuel orders to FuelU 2.0, cancels them there, reads price and odometer out of FuelU order
 * JSON, and records pull outcomes in the database. ExecuteCreateOrderRequestAsync posts an order
 * through SendAuthorizedAsync. On success it writes the remote order ID and OTP into dieseltrans.
 * On rejection it may re-provision the driver or vehicle and retry once, and otherwise it marks
 * the row failed. CancelOrderAsync reads back the CRE_INVNO value that the create path stored, and
 * it only calls the remote cancel endpoint when that value is a positive integer. The static
 * dictionaries declared at the end are shared by every instance in the process.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Polly;
using Polly.Extensions.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class FuelU2Service : IFuelU2Service
    {
        // ==========================================
        // 2. HELPERS: SQL INSERTION & EXECUTOR
        // ==========================================

        private async Task<FuelU2Response> ExecuteCreateOrderRequestAsync(IDbConnection connection,
            FuelU2Credentials creds, int orderNo, string depotId, string driverId, string vehicleId,
            int maxFillAmount, int autoCancelDays, string driverSlnCode, string driverName, string driverCell,
            string cleanReg, int vehicleCapacity, bool isRetry)
        {
            // Built before the try block so that the catch handler can log the failure against the
            // same URL.
            string ordersUrl = creds.BaseUrl + "/Orders";
            // pastelReference sends the local order number formatted with the invariant culture,
            // so the text is the same whatever the server culture is; canOverfill is always sent
            // as true.
            var payload = new
            {
                canOverfill = true,
                driverId = driverId,
                maxFillAmount = maxFillAmount,
                pastelReference = orderNo.ToString(CultureInfo.InvariantCulture),
                autoCancelDays = autoCancelDays,
                supplierDepotId = depotId,
                vehicleId = vehicleId
            };

            // Serialized once; the same string is used for every request the factory builds and
            // for the error log entries below.
            string jsonPayload = JsonSerializer.Serialize(payload);

            try
            {
                // The request is built by a factory that takes the token, so SendAuthorizedAsync
                // supplies the token, and each call of the factory creates a fresh request and
                // content object.
                var (msg, responseBody, _) = await SendAuthorizedAsync(
                    connection,
                    creds,
                    token =>
                    {
                        var request = CreateHttpRequest(HttpMethod.Post, ordersUrl, token);
                        request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json-patch+json");
                        return request;
                    });

                // Status code and success flag are read before Dispose; the body was already
                // returned as a string, so it can still be used after the message is disposed.
                int statusCode = (int)msg.StatusCode;
                bool isSuccess = msg.IsSuccessStatusCode;
                msg.Dispose();

                // SUCCESS.
                if (isSuccess)
                {
                    // These defaults stand when the response lacks the fields: 0 means no remote
                    // ID and an empty string means no OTP.
                    int remoteOrderId = 0;
                    string otp = "";

                    // A success body that is not valid JSON makes Parse throw, and so does a
                    // numeric orderId that does not fit an Int32; either case is handled by the
                    // catch below as a communication error.
                    using (JsonDocument djson = JsonDocument.Parse(responseBody))
                    {
                        JsonElement root = djson.RootElement;

                        if (root.TryGetProperty("orderId", out JsonElement oIdProp))
                        {
                            // The orderId may be numeric or a string. If parsing fails it stays 0,
                            // and no remote ID is stored further down.
                            if (oIdProp.ValueKind == JsonValueKind.Number) remoteOrderId = oIdProp.GetInt32();
                            else int.TryParse(oIdProp.ToString(), out remoteOrderId);
                        }

                        // The OTP is only kept when it is non-blank, and it is trimmed before it
                        // is stored or shown.
                        string otpResponse = TryGetStringProperty(root, "otp");
                        if (!string.IsNullOrWhiteSpace(otpResponse))
                        {
                            otp = otpResponse.Trim();
                        }
                    }

                    // When the response carries no positive orderId, CRE_INVNO is left empty,
                    // so CancelOrderAsync does not send a cancel for an unknown remote ID.
                    string remoteOrderStr = (remoteOrderId > 0) ? remoteOrderId.ToString(CultureInfo.InvariantCulture) : string.Empty;

                    // PASTELREF receives the OTP. tdnotp changes only when the OTP is non-empty:
                    // for OTP "" the expression NULLIF('', '') gives NULL, so COALESCE keeps the
                    // existing tdnotp. The push flag becomes 'Y' and any earlier error message is
                    // cleared.
                    await connection.ExecuteAsync(@"
                        UPDATE dieseltrans
                        SET CRE_INVNO = @CreInvNo,
                            PASTELREF = @PastelRef,
                            tdnotp = COALESCE(NULLIF(@PastelRef, ''), tdnotp),
                            fuelonlinesystem = 'Y',
                            fuelu2pushed = 'Y',
                            fuelu2errormsg = NULL
                        WHERE ODERNO = @OrderNo", new { CreInvNo = remoteOrderStr, PastelRef = otp, OrderNo = orderNo });

                    // Example: remoteOrderId 1234 and OTP "5678" give "Order #: 1234, OTP: 5678".
                    // With no positive ID the order number part is empty and OrderId is 0.
                    return new FuelU2Response
                    {
                        Status = true,
                        Msg = $"Order authorized on FuelU 2.0! Order #: {remoteOrderStr}" + (!string.IsNullOrWhiteSpace(otp) ? $", OTP: {otp}" : ""),
                        OrderId = remoteOrderId,
                        Otp = otp
                    };
                }

                // SELF-HEALING / RE-PROVISIONING.
                if (!isRetry)
                {
                    // This branch runs only on the first attempt; the recursive call passes
                    // isRetry true, so there is at most one retry per push.
                    bool reprovisioned = false;
                    string currentDriver = driverId;
                    string currentVehicle = vehicleId;

                    // These are case-insensitive substring checks on the raw body, so a field name
                    // or any text containing the word counts. Example: a 400 body naming only
                    // "vehicle" re-provisions the vehicle alone, a 422 body naming neither
                    // re-provisions both, and a body naming both also re-provisions both.
                    bool mentionsDriver = responseBody.Contains("driver", StringComparison.OrdinalIgnoreCase);
                    bool mentionsVehicle = responseBody.Contains("vehicle", StringComparison.OrdinalIgnoreCase);

                    // We re-provision the driver if validation complained explicitly about a driver
                    // OR if the rejection was fully generic.
                    if (mentionsDriver || (!mentionsVehicle && statusCode >= 400))
                    {
                        // The error text from provisioning is not used here. A result counts only
                        // when it is a valid non-empty GUID that differs from the ID just
                        // rejected, so the same ID is not sent again.
                        var (s, v, err) = await ProvisionDriverInternalAsync(connection, creds, driverSlnCode, driverName, driverCell);
                        if (s && IsValidNonEmptyGuid(v) && !string.Equals(v, driverId, StringComparison.OrdinalIgnoreCase))
                        {
                            currentDriver = v;
                            reprovisioned = true;
                        }
                    }

                    // We re-provision the vehicle if validation complained explicitly about a vehicle
                    // OR if the rejection was fully generic.
                    if (mentionsVehicle || (!mentionsDriver && statusCode >= 400))
                    {
                        // Same rule as for the driver: provisioning must succeed and return a
                        // different valid GUID for the vehicle to be replaced.
                        var (s, v, err) = await ProvisionVehicleInternalAsync(connection, creds, cleanReg, vehicleCapacity);
                        if (s && IsValidNonEmptyGuid(v) && !string.Equals(v, vehicleId, StringComparison.OrdinalIgnoreCase))
                        {
                            currentVehicle = v;
                            reprovisioned = true;
                        }
                    }

                    // The retry happens only when at least one ID actually changed; otherwise
                    // control falls through to the failure path. The retry's own result is
                    // returned as is, so its failure marking and logging happen inside that call.
                    if (reprovisioned)
                    {
                        return await ExecuteCreateOrderRequestAsync(connection, creds,
                            orderNo, depotId, currentDriver, currentVehicle,
                            maxFillAmount, autoCancelDays,
                            driverSlnCode, driverName, driverCell, cleanReg, vehicleCapacity,
                            isRetry: true);
                    }
                }

                // If still failing after retry (or no self-heal branch triggered), log and return error.
                string finalMsg = $"FuelU 2.0 rejected order: {ExtractReadableApiError(responseBody, statusCode)}";
                // Sets fuelu2pushed to 'N' and stores the message; that helper truncates the
                // message and ignores its own database errors.
                await MarkOrderPushFailedAsync(connection, orderNo, finalMsg);

                // 🚨 Log API error
                await LogApiErrorSafeAsync(connection, ordersUrl, "POST", statusCode, $"HTTP_{statusCode}", finalMsg, jsonPayload, responseBody, "SYSTEM");

                // The caller gets the same readable message that was stored on the order row.
                return new FuelU2Response { Status = false, Msg = finalMsg };
            }
            catch (Exception ex)
            {
                // Reached for send errors, JSON parse errors, a failed success-path UPDATE and
                // exceptions thrown during re-provisioning; no HTTP status exists here, so null is
                // logged.
                _logger.LogError(ex, "Error creating FuelU2 order #{OrderNo}", orderNo);
                string excMsg = $"FuelU 2.0 communication error: {ex.Message}";
                await MarkOrderPushFailedAsync(connection, orderNo, excMsg);
                await LogApiErrorSafeAsync(connection, ordersUrl, "POST", null, "EXCEPTION", excMsg, jsonPayload, ex.ToString(), "SYSTEM");
                return new FuelU2Response { Status = false, Msg = excMsg };
            }
        }

        // Records a non-success FuelU 2.0 response against the order
        // so the failure is stored with it.
        private static async Task MarkOrderPushFailedAsync(IDbConnection connection, int orderNo, string errorMessage)
        {
            // Caps the stored text at 480 characters; for example, a 600-character message keeps
            // its first 480.
            string trimmed = errorMessage.Length > 480 ? errorMessage.Substring(0, 480) : errorMessage;
            // The bare catch covers every exception from the UPDATE, so this method does not throw
            // once the truncation above has run.
            try
            {
                await connection.ExecuteAsync(@"
                    UPDATE dieseltrans
                    SET fuelu2pushed = 'N',
                        fuelu2errormsg = @Msg
                    WHERE ODERNO = @OrderNo",
                    new { Msg = trimmed, OrderNo = orderNo });
            }
            catch
            {
                // Swallow any persistence failure - we never want a logging failure
                // to mask the original FuelU 2.0 rejection.
            }
        }

        // ==========================================
        // 🚀 ORDER CANCELLATION
        // ==========================================
        public async Task<FuelU2Response> CancelOrderAsync(int orderNo, string cancelUser = "System", string? targetDatabase = null)
        {
            // The connection is disposed when the method returns; table setup runs before the
            // first query on it.
            using var connection = OpenConnection(targetDatabase);
            await EnsureTablesExistAsync(connection);

            // 1. Fetch remote OrderId and Supplier ID
            dynamic? localRecord = await connection.QueryFirstOrDefaultAsync<dynamic>(
                @"
                SELECT dt.CRE_INVNO, dt.DEPOTCODE, dd.fuelu2Supplier
                FROM dieseltrans dt
                LEFT JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                WHERE dt.ODERNO = @OrderNo
                LIMIT 1", new { OrderNo = orderNo });

            if (localRecord == null) return new FuelU2Response { Status = false, Msg = "Order not found." };

            // A null CRE_INVNO becomes an empty string, which the check below treats as "not
            // submitted".
            string remoteIdStr = Convert.ToString(localRecord.CRE_INVNO ?? "").Trim();

            // Orders without a positive numeric remote ID were never submitted to FuelU 2.0
            if (string.IsNullOrWhiteSpace(remoteIdStr) || !int.TryParse(remoteIdStr, out int remoteOrderId) || remoteOrderId <= 0)
            {
                // Returns success without updating dieseltrans; no cancellation columns are
                // written in this branch.
                return new FuelU2Response { Status = true, Msg = "Order was not submitted to FuelU 2.0; cancelled locally." };
            }

            // The supplier value may be empty when no depot row matched; it is passed to
            // ResolveCredentialsAsync unchanged.
            string deptId = Convert.ToString(localRecord.fuelu2Supplier ?? "").Trim();

            FuelU2Credentials creds = await ResolveCredentialsAsync(connection, deptId);

            string cancelUrl = creds.BaseUrl + "/Orders/cancel";

            // The cancel reason is fixed and does not depend on who cancels.
            var payload = new
            {
                orderId = remoteOrderId,
                reason = "Customer request"
            };
            string jsonBody = JsonSerializer.Serialize(payload);

            try
            {
                var (msg, responseBody, _) = await SendAuthorizedAsync(
                    connection,
                    creds,
                    token =>
                    {
                        var request = CreateHttpRequest(HttpMethod.Post, cancelUrl, token);
                        request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json-patch+json");
                        return request;
                    });

                int statusCode = (int)msg.StatusCode;
                // FuelU 2.0 may return an error when an order is already cancelled.
                // Treat "already cancelled" as local cleanup success.
                bool isOk = msg.IsSuccessStatusCode || responseBody.Contains("already cancel", StringComparison.OrdinalIgnoreCase);
                msg.Dispose();

                if (isOk)
                {
                    // The user name is trimmed, defaults to "System" when blank, and is cut to 10
                    // characters; for example, "Administrator" becomes "Administra".
                    string cleanUser = string.IsNullOrWhiteSpace(cancelUser) ? "System" : cancelUser.Trim();
                    if (cleanUser.Length > 10) cleanUser = cleanUser.Substring(0, 10);

                    // 🚀 Update local record 
                    await connection.ExecuteAsync(@"
                        UPDATE dieseltrans
                        SET CANCELORDER = 'Y',
                            CANCELBY = @CancelBy,
                            CANCELDATE = @CancelDate,
                            CANCELTIME = @CancelTime,
                            fuelu2pushed = 'C'
                        WHERE ODERNO = @OrderNo",
                        new { CancelBy = cleanUser, CancelDate = DateTime.Today, CancelTime = DateTime.Now.ToString("HH:mm:ss"), OrderNo = orderNo });

                    return new FuelU2Response { Status = true, Msg = $"FuelU 2.0 Order #{remoteOrderId} cancelled successfully." };
                }
                else
                {
                    // On failure the local row is left unchanged. The log records the raw
                    // cancelUser, not the trimmed one.
                    string cleanErr = ExtractReadableApiError(responseBody, statusCode);

                    await LogApiErrorSafeAsync(connection, cancelUrl, "POST", statusCode, $"HTTP_{statusCode}", "Cancel failed: " + cleanErr, jsonBody, responseBody, cancelUser);

                    return new FuelU2Response { Status = false, Msg = $"FuelU 2.0 cancellation failed ({statusCode}): {cleanErr}" };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cancelling FuelU2 order #{OrderNo}", orderNo);
                // No response exists in this path, so the status is null and the exception text is
                // logged in place of a body.
                await LogApiErrorSafeAsync(connection, cancelUrl, "POST", null, "EXCEPTION", ex.Message, jsonBody, ex.ToString(), cancelUser);
                return new FuelU2Response { Status = false, Msg = "Connection Error: " + ex.Message };
            }
        }

        // ==========================================
        // 🚀 AUTOMATIC PRICE + ODOMETER EXTRACTOR
        // ==========================================
        private static (double unitPrice, double transAmount, double odometer) ExtractOrderPricingFromJson(
            JsonElement root, double fillAmount)
        {
            // Stays 0 when no usable price is found; callers then get 0 for both the unit price
            // and the amount.
            double pricePerUnit = 0;

            // FuelU 2.0 stores the fuel product UUID at root.product.id; we
            // need it to look up the right entry in supplierDepot.prices[].
            string productId = string.Empty;
            if (root.TryGetProperty("product", out JsonElement productObj) &&
                productObj.ValueKind == JsonValueKind.Object &&
                productObj.TryGetProperty("id", out JsonElement productIdProp) &&
                productIdProp.ValueKind == JsonValueKind.String)
            {
                productId = productIdProp.GetString() ?? string.Empty;
            }

            // Price resolution order:
            //   1) supplierDepot.prices[] entry whose productId matches the order's product.id
            //      (this is the dedicated "given by the depot" price for the fuel type)
            //   2) supplierDepot.customerPrice as a last-resort fallback
            if (root.TryGetProperty("supplierDepot", out JsonElement depotObj) &&
                depotObj.ValueKind == JsonValueKind.Object)
            {
                // The prices list is only searched when the order's product ID is known; otherwise
                // only customerPrice can apply.
                if (!string.IsNullOrWhiteSpace(productId) &&
                    depotObj.TryGetProperty("prices", out JsonElement pricesArr) &&
                    pricesArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement priceItem in pricesArr.EnumerateArray())
                    {
                        // Non-object entries are skipped rather than making the whole lookup fail.
                        if (priceItem.ValueKind != JsonValueKind.Object) continue;

                        string entryProductId = priceItem.TryGetProperty("productId", out JsonElement pidProp) && pidProp.ValueKind == JsonValueKind.String
                            ? pidProp.GetString() ?? string.Empty
                            : string.Empty;

                        // Product IDs are compared case-insensitively, so GUID text that differs
                        // only in letter case still matches.
                        if (!string.Equals(entryProductId, productId, StringComparison.OrdinalIgnoreCase)) continue;

                        if (priceItem.TryGetProperty("price", out JsonElement priceProp) &&
                            priceProp.ValueKind == JsonValueKind.Number)
                        {
                            double candidate = priceProp.GetDouble();
                            // Zero or negative prices are skipped, so a later entry for the same
                            // product can still supply the price. Example: entries for product A
                            // priced 0 and then 21.5 give 21.5.
                            if (candidate > 0)
                            {
                                pricePerUnit = candidate;
                                break;
                            }
                        }
                    }
                }

                // customerPrice applies only when no positive matching price was found, and it is
                // taken only when it is positive as well.
                if (pricePerUnit <= 0 && depotObj.TryGetProperty("customerPrice", out JsonElement cpProp) &&
                    cpProp.ValueKind == JsonValueKind.Number)
                {
                    double candidate = cpProp.GetDouble();
                    if (candidate > 0) pricePerUnit = candidate;
                }
            }

            // FuelU 2.0 actual response field is "odometerReading", no "odometer".
            double odo = 0;
            // Only numeric values are read; a string odometer is ignored and the result stays 0.
            if (root.TryGetProperty("odometerReading", out JsonElement odoProp) &&
                odoProp.ValueKind == JsonValueKind.Number)
            {
                odo = odoProp.GetDouble();
            }
            else if (root.TryGetProperty("odometer", out JsonElement odoProp2) &&
                     odoProp2.ValueKind == JsonValueKind.Number)
            {
                // Legacy/defensive fallback just in case the payload shape changes.
                odo = odoProp2.GetDouble();
            }

            // Example: fillAmount 50 and price 21.456 give 1072.8, which Math.Round keeps at 2
            // decimals. Midpoints use the default round-half-to-even rule. A missing price or fill
            // amount gives 0.
            double trans = fillAmount > 0 && pricePerUnit > 0
                ? Math.Round(fillAmount * pricePerUnit, 2)
                : 0;

            // The tuple order is unit price, amount, odometer, matching the declared names.
            return (pricePerUnit, trans, odo);
        }

        // ==========================================
        // 🚀 PULL OUTCOME LOGGER (best-effort, never throws)
        // ==========================================
        // We write one row per order in fuelu2_pull_log so an admin can see
        // exactly which orders the auto-pull poked, what FuelU 2.0 said about
        // them, and which ones actually finalized (or got auto-cancelled).
        // Wrapped in its own try/catch because failing to log must NEVER break
        // the actual pull cycle.
        private async Task LogPullOutcomeSafeAsync(IDbConnection connection, int orderNo, string remoteOrderId,
            string supplierCode, int? orderStatus, decimal? fillLiters, decimal? unitPrice, decimal? totalAmount,
            string invoiceNumber, string outcome, string message)
        {
            try
            {
                // A null message becomes empty. Longer text is cut to 497 characters plus "...",
                // so the stored message is at most 500 characters.
                string truncatedMessage = (message ?? string.Empty).Trim();
                if (truncatedMessage.Length > 500) truncatedMessage = truncatedMessage.Substring(0, 497) + "...";

                // log_datetime uses the database server clock through NOW(). A null remote ID is
                // stored as an empty string, while a blank supplier or invoice number is stored as
                // NULL.
                await connection.ExecuteAsync(@"
                    INSERT INTO fuelu2_pull_log (
                        log_datetime, order_no, remote_order_id, supplier_code,
                        order_status, fill_liters, unit_price, total_amount,
                        invoice_number, outcome, message
                    ) VALUES (
                        NOW(), @OrderNo, @RemoteOrderId, @SupplierCode,
                        @OrderStatus, @FillLiters, @UnitPrice, @TotalAmount,
                        @InvoiceNumber, @Outcome, @Message
                    );", new
                {
                    OrderNo = orderNo,
                    RemoteOrderId = remoteOrderId ?? string.Empty,
                    SupplierCode = string.IsNullOrWhiteSpace(supplierCode) ? null : supplierCode.Trim(),
                    OrderStatus = orderStatus,
                    FillLiters = fillLiters,
                    UnitPrice = unitPrice,
                    TotalAmount = totalAmount,
                    InvoiceNumber = string.IsNullOrWhiteSpace(invoiceNumber) ? null : invoiceNumber.Trim(),
                    Outcome = outcome,
                    Message = truncatedMessage
                });
            }
            catch (Exception ex)
            {
                // Logged only as a warning, so a failed insert does not reach the caller.
                _logger.LogWarning(ex, "Non-fatal warning logging FuelU2 pull outcome for order #{OrderNo}", orderNo);
            }
        }

        /// <summary>
        /// Static, so it is shared by every service instance in the process. ConcurrentDictionary
        /// allows concurrent access, and keys are compared ordinally, so they are case-sensitive.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CachedTokenSession> _tokenCache =
            new ConcurrentDictionary<string, CachedTokenSession>(StringComparer.Ordinal);

        /// <summary>
        /// Keys are compared case-insensitively, so database names that differ only in letter case
        /// share one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _schemaInitializedDbs =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// All properties are init-only, so a cached session cannot be changed after it is created;
        /// a new session has to replace it.
        /// </summary>
        private sealed class CachedTokenSession
        {
            public string? CustomerName { get; init; }
            public string? CustomerId { get; init; }
            public DateTime ExpiresAtUtc { get; init; }
            public string Token { get; init; } = string.Empty;
        }

        /// <summary>
        /// Init-only settings. Email and Password default to empty, and BaseUrl has a default.
        /// Routes are built by appending "/Orders", so a BaseUrl ending in a slash would produce a
        /// double slash.
        /// </summary>
        private sealed class FuelU2Credentials
        {
            public string BaseUrl { get; init; } = "https://api.fuelu2.com";
            public string Email { get; init; } = string.Empty;
            public string Password { get; init; } = string.Empty;
        }
    }
}
