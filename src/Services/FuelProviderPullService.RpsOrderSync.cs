/*
 * Syncs one locally stored fuel order with its record in the RPS provider API. It reports the
 * outcome on a per-order result and also updates the shared batch result passed in by the caller.
 * SyncRpsOrderAsync works out the remote id and a bearer token from the order row, a per-supplier
 * key table and caller fallbacks, then fetches the order over HTTP and checks the JSON field by
 * field. A closed order with a complete transaction goes to SettleDispensedOrderAsync. A cancelled
 * order goes to CancelOrderRemotelyAsync, and any other status is counted as pending. Failures add
 * their message to result.Errors and set an HTTP-style status code on the returned DTO.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Models.FuelPanel;
using Talnomex.Dashboard.Backend.Models.FuelProvider;
using Talnomex.Dashboard.Backend.Utils;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class FuelProviderPullService : IFuelProviderPullService
    {
        /// <summary>
        /// The ord row is read dynamically through the columns ODERNO, rpsid, PASTELREF, CRE_INVNO,
        /// RPSSupplier and CRE_CODE. The result object is shared with the caller: this method
        /// appends to its Errors and increments FetchedCount or PendingCount. Success is cleared
        /// only on the failure branches, so closed, cancelled and pending outcomes all return
        /// Success true.
        /// </summary>
        private async Task<FuelProviderSingleSyncResultDto> SyncRpsOrderAsync(IDbConnection conn, dynamic ord, FuelProviderPullResultDto result, string fallbackSupplier, string serverKey, string defaultUrl, string triggeredBy = "manual_single_sync", CancellationToken cancellationToken = default)
        {
            // There is no guard here, so a non-numeric ODERNO throws out of the method before any
            // result is built.
            int orderNo = Convert.ToInt32(ord.ODERNO);

            int rpsIdFromColumn = 0;
            // Any conversion failure leaves rpsIdFromColumn at 0, which lets the PASTELREF and
            // CRE_INVNO fallbacks below decide.
            try
            {
                rpsIdFromColumn = Convert.ToInt32(ord.rpsid ?? 0);
            }
            catch
            {
            }

            string pastelRef = Convert.ToString(ord.PASTELREF ?? "").Trim();
            // Worked example: rpsid is null, PASTELREF is "1234" and the order number is 1234, so
            // PASTELREF is skipped; CRE_INVNO is "5678", so rpsId becomes 5678.
            string creInvNo = Convert.ToString(ord.CRE_INVNO ?? "").Trim();

            // Id precedence: a positive rpsid column wins, then a positive numeric PASTELREF other
            // than the local order number, then a positive numeric CRE_INVNO; zero, negative or
            // non-numeric values fall through, and 0 means no usable id.
            int rpsId = rpsIdFromColumn > 0
                ? rpsIdFromColumn
                : int.TryParse(pastelRef, out var pastelId) && pastelId > 0 && pastelId != orderNo
                    ? pastelId
                    : int.TryParse(creInvNo, out var creId) && creId > 0 ? creId : 0;

            var res = new FuelProviderSingleSyncResultDto { OrderNo = orderNo, Success = true };

            // No request has been made at this point, so this exits with 400 and nothing is
            // written to the API error log.
            if (rpsId <= 0)
            {
                var missingIdMsg = $"Order #{orderNo}: Missing RPS ID in PASTELREF / CRE_INVNO.";
                result.Errors.Add(missingIdMsg);
                res.Success = false;
                res.StatusCode = 400;
                res.Message = missingIdMsg;
                return res;
            }

            // Supplier candidates are tried in this order: the RPSSupplier column, then CRE_CODE,
            // then the caller's fallbackSupplier.
            string supplierNo = FirstNonEmpty(Convert.ToString(ord.RPSSupplier ?? "").Trim(), Convert.ToString(ord.CRE_CODE ?? "").Trim(), fallbackSupplier);

            string storedKey = string.Empty;
            if (!string.IsNullOrWhiteSpace(supplierNo))
            {
                // A failed query or decryption leaves storedKey empty, so the next token candidate
                // below is used instead.
                try
                {
                    var keyRow = await conn.QueryFirstOrDefaultAsync("SELECT ApiKey FROM apiserverschild WHERE apiserverno = 10 AND TRIM(subcontractorno) = @Sub LIMIT 1;", new { Sub = supplierNo });
                    storedKey = DecryptSafe(Convert.ToString(keyRow?.ApiKey ?? ""));
                }
                catch
                {
                }
            }

            // Token candidates are the decrypted stored key, then the token resolved for server
            // 10, then the caller's serverKey. ResolveSupplierTokenAsync is awaited while the
            // arguments are evaluated, so it runs even when a stored key exists.
            var bearer = FirstNonEmpty(storedKey, await ResolveSupplierTokenAsync(conn, 10, supplierNo), serverKey);
            if (string.IsNullOrWhiteSpace(bearer))
            {
                var missingTokenMsg = $"Order #{orderNo} (RPS #{rpsId}): Missing RPS Bearer token.";
                result.Errors.Add(missingTokenMsg);
                res.Success = false;
                res.StatusCode = 400;
                res.Message = missingTokenMsg;
                return res;
            }

            // For example, rpsId 5678 produces "{defaultUrl}/orders/5678".
            var url = $"{defaultUrl}/orders/{rpsId}";
            string payload;
            try
            {
                using var httpRequest = new HttpRequestMessage(HttpMethod.Get, url);
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Cancellation or a network failure throws here and is handled by the catch below
                // as a 502.
                using var httpResponse = await _httpClient.SendAsync(httpRequest, cancellationToken);
                payload = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
                // The raw body is stored before the status check, so the caller also sees error
                // bodies.
                res.RawPayload = payload;

                if (!httpResponse.IsSuccessStatusCode)
                {
                    // The message keeps only 200 characters of the body, but the full payload is
                    // passed to the log.
                    var errorMsg = $"Order #{orderNo} (RPS #{rpsId}): HTTP {(int)httpResponse.StatusCode} - {TruncateText(payload, 200)}";
                    result.Errors.Add(errorMsg);
                    res.Success = false;
                    res.StatusCode = (int)httpResponse.StatusCode;
                    res.Message = errorMsg;
                    await LogApiErrorAsync("rps_api_errors", url, "GET", (int)httpResponse.StatusCode, $"HTTP_{(int)httpResponse.StatusCode}", errorMsg, null, payload, triggeredBy);
                    return res;
                }
            }
            catch (Exception ex)
            {
                // Timeouts, connection errors and cancellation all end up here; the log receives
                // the full exception text instead of a payload.
                var exceptionMsg = $"Order #{orderNo} (RPS #{rpsId}): {ex.Message}";
                result.Errors.Add(exceptionMsg);
                res.Success = false;
                res.StatusCode = 502;
                res.Message = exceptionMsg;
                await LogApiErrorAsync("rps_api_errors", url, "GET", null, "EXCEPTION", exceptionMsg, null, ex.ToString(), triggeredBy);
                return res;
            }

            // Counted after a successful HTTP status but before JSON checks, so malformed
            // responses still count as fetched.
            result.FetchedCount++;

            // This parse is outside the try, so a body that is not JSON throws out of the method
            // without a log entry. The using keeps data and tx valid until the method returns.
            using var doc = System.Text.Json.JsonDocument.Parse(payload);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object || !doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                var noDataMsg = $"Order #{orderNo} (RPS #{rpsId}): Missing required 'data' object in RPS JSON response.";
                result.Errors.Add(noDataMsg);
                res.Success = false;
                res.StatusCode = 422;
                res.Message = noDataMsg;
                await LogApiErrorAsync("rps_api_errors", url, "GET", 422, "INVALID_JSON", noDataMsg, null, payload, triggeredBy);
                return res;
            }

            if (!TryGetExactStringProp(data, "status", out var statusStr) || string.IsNullOrWhiteSpace(statusStr))
            {
                var noStatusMsg = $"Order #{orderNo} (RPS #{rpsId}): Missing required 'data.status' in RPS JSON response.";
                result.Errors.Add(noStatusMsg);
                res.Success = false;
                res.StatusCode = 422;
                res.Message = noStatusMsg;
                await LogApiErrorAsync("rps_api_errors", url, "GET", 422, "INVALID_JSON", noStatusMsg, null, payload, triggeredBy);
                return res;
            }

            // Trimming and lowercasing let " Closed " match "closed".
            var normalizedStatus = statusStr.Trim().ToLowerInvariant();
            res.RemoteStatus = normalizedStatus;

            if (normalizedStatus == "closed")
            {
                if (!data.TryGetProperty("transaction", out var tx) || tx.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    var noTxMsg = $"Order #{orderNo} (RPS #{rpsId}): Order is 'closed' but 'data.transaction' object is missing.";
                    result.Errors.Add(noTxMsg);
                    res.Success = false;
                    res.StatusCode = 422;
                    res.Message = noTxMsg;
                    await LogApiErrorAsync("rps_api_errors", url, "GET", 422, "MISSING_TRANSACTION", noTxMsg, null, payload, triggeredBy);
                    return res;
                }

                // All failing fields are collected so one message lists every problem. Zero is
                // rejected for volume, price and amount, but an odometer of 0 is accepted.
                var missingFields = new List<string>();
                if (!TryGetExactStringProp(tx, "id", out var invoiceRef) || string.IsNullOrWhiteSpace(invoiceRef))
                    missingFields.Add("data.transaction.id");
                if (!TryGetExactDecimalProp(tx, "volume_dispensed_litres", out var litres) || litres <= 0)
                    missingFields.Add("data.transaction.volume_dispensed_litres");
                if (!TryGetExactDecimalProp(tx, "cents_per_litre", out var cpp) || cpp <= 0)
                    missingFields.Add("data.transaction.cents_per_litre");
                if (!TryGetExactDecimalProp(tx, "amount_in_cents", out var amt) || amt <= 0)
                    missingFields.Add("data.transaction.amount_in_cents");
                if (!TryGetExactIntProp(tx, "odometer_recorded", out var odo) || odo < 0)
                    missingFields.Add("data.transaction.odometer_recorded");

                // A dispensed_at that ParseFlexibleDate cannot turn into a date counts as missing.
                DateTime? dispensedAt = null;
                if (TryGetExactStringProp(tx, "dispensed_at", out var dAtStr) && !string.IsNullOrWhiteSpace(dAtStr))
                    dispensedAt = ParseFlexibleDate(dAtStr);
                if (!dispensedAt.HasValue)
                    missingFields.Add("data.transaction.dispensed_at");

                if (missingFields.Count > 0)
                {
                    var fieldsMsg = $"Order #{orderNo} (RPS #{rpsId}): Missing or invalid required RPS JSON field(s): {string.Join(", ", missingFields)}.";
                    result.Errors.Add(fieldsMsg);
                    res.Success = false;
                    res.StatusCode = 422;
                    res.Message = fieldsMsg;
                    await LogApiErrorAsync("rps_api_errors", url, "GET", 422, "MISSING_FIELDS", fieldsMsg, null, payload, triggeredBy);
                    return res;
                }

                // Cents are converted to currency. For example, 2345.67 cents per litre gives
                // 23.4567 and 107845 cents gives 1078.45. Math.Round's default midpoint-to-even
                // applies, so 1234.5 cents becomes 12.34.
                var unitPrice = Math.Round(cpp / 100m, 4);
                var totalAmount = Math.Round(amt / 100m, 2);

                // These are set before settlement, so the parsed values are reported whatever the
                // settlement returns.
                res.DispensedLitres = litres;
                res.UnitPrice = unitPrice;
                res.TotalAmount = totalAmount;
                res.InvoiceRef = invoiceRef;

                // The transaction id serves as both the remote reference and the CRE invoice
                // number. dispensedAt.Value is certain to be present because a missing date
                // returned earlier.
                string generatedInvoiceNumber = await SettleDispensedOrderAsync(
                    conn, ord, result,
                    providerKey: "RPS",
                    apiNo: 10,
                    providerDisplayName: "RPS",
                    remoteRef: invoiceRef,
                    supplierCode: supplierNo,
                    creInvNoRaw: invoiceRef,
                    pastelRefOverride: null,
                    dispensedLitres: litres,
                    apiUnitCost: unitPrice,
                    apiTotalCost: totalAmount,
                    apiOdo: odo,
                    apiFillDate: dispensedAt.Value,
                    strictApiFields: true);

                // Finalized depends only on whether an invoice number came back; Success stays
                // true either way.
                res.Finalized = generatedInvoiceNumber != null;
                res.GeneratedInvoiceNumber = generatedInvoiceNumber;
                res.Message = $"RPS Order #{orderNo} finalized ({litres:F2}L, Invoice {generatedInvoiceNumber}).";
            }
            else if (normalizedStatus == "cancelled")
            {
                // The pattern `is not DateTime` rejects an unparseable updated_at and binds
                // updatedAt for the call below.
                if (!TryGetExactStringProp(data, "order_number", out var odStr) || string.IsNullOrWhiteSpace(odStr) ||
                    !TryGetExactStringProp(data, "updated_at", out var uAtStr) || string.IsNullOrWhiteSpace(uAtStr) ||
                    ParseFlexibleDate(uAtStr) is not DateTime updatedAt)
                {
                    var cancelFieldsMsg = $"Order #{orderNo} (RPS #{rpsId}): Missing required 'data.order_number' or 'data.updated_at' on cancelled RPS order.";
                    result.Errors.Add(cancelFieldsMsg);
                    res.Success = false;
                    res.StatusCode = 422;
                    res.Message = cancelFieldsMsg;
                    await LogApiErrorAsync("rps_api_errors", url, "GET", 422, "MISSING_FIELDS", cancelFieldsMsg, null, payload, triggeredBy);
                    return res;
                }

                // The remote order_number, not the local order number, is passed as the reference.
                // A false return produces the already-cancelled-or-invoiced message.
                bool cancelled = await CancelOrderRemotelyAsync(conn, ord, result, "RPS", 10, "RPS", odStr, supplierNo, normalizedStatus, updatedAt);
                res.Cancelled = cancelled;
                res.Message = cancelled
                    ? $"RPS Order #{orderNo} marked cancelled from remote status '{normalizedStatus}'."
                    : $"RPS Order #{orderNo} is already cancelled or invoiced.";
            }
            else
            {
                // Any other status, such as "open", only increments the pending count. Nothing is
                // changed in the database here and the result stays successful.
                result.PendingCount++;
                res.Message = $"RPS Order #{orderNo} status is '{normalizedStatus}' (pending).";
            }

            return res;
        }
    }
}
