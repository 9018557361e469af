/*
 * Fetches one order's status from the fuel provider's OrderStatus endpoint and applies it locally:
 * a completed order with dispensed litres is settled, a cancelled one is cancelled, and anything
 * else is counted as pending. The method picks a supplier code and API token from the order row,
 * with caller fallbacks, builds the endpoint URL, posts a JSON body, and reads the reply's fields
 * under several spellings. It fills the per-order result it returns and also updates the shared
 * batch result, adding errors and raising FetchedCount or PendingCount. A missing token, a failed
 * request or a non-success HTTP response returns early with Success false and a status code.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Pulls order statuses from external fuel providers (Premi Point) into the dashboard.
    /// Dispensed orders are settled and orders cancelled on the provider side are cancelled.
    /// </summary>
    public partial class FuelProviderPullService : IFuelProviderPullService
    {
        public async Task<FuelProviderSingleSyncResultDto> SyncSingleFromMelneZoAsync(
            IDbConnection conn,
            dynamic ord,
            FuelProviderPullResultDto result,
            string fallbackSupplier,
            string? serverToken,
            string? defaultUrl,
            string? triggeredBy,
            CancellationToken cancellationToken = default)
        {
            // Convert.ToInt32 throws on non-numeric text, so a malformed order number ends the
            // call before anything is recorded.
            int orderNo = Convert.ToInt32(ord.ODERNO);
            // Success starts true and is cleared only by the early-return failure paths below.
            var single = new FuelProviderSingleSyncResultDto { OrderNo = orderNo, Success = true };

            // Supplier code comes from the order row, falling back to the caller's supplier
            string xfuelsSupplier = Convert.ToString(ord.xfuelssuppliers ?? "").Trim();
            string creCode = Convert.ToString(ord.CRE_CODE ?? "").Trim();
            // Priority is the row's supplier column, then CRE_CODE, then the caller's supplier;
            // e.g. a blank first column and CRE_CODE "ABC" gives "ABC".
            string supplierCode = FirstNonEmpty(xfuelsSupplier, creCode, fallbackSupplier);

            string supplierToken = DecryptSafe(Convert.ToString(ord.melnezotoken ?? ""));
            // The lookup runs for every order, even when the row already carries its own token.
            var resolvedToken = await ResolveSupplierTokenAsync(conn, 5, supplierCode);
            // Token precedence is the row's token, then the looked-up token, then the caller's
            // server token.
            var apiToken = FirstNonEmpty(supplierToken, resolvedToken, serverToken);
            // No HTTP call is made here and no API error is logged; the failure is reported as
            // 400.
            if (string.IsNullOrWhiteSpace(apiToken))
            {
                var err = $"Order #{orderNo}: Missing Premi Point / X-Fuels API token.";
                result.Errors.Add(err);
                single.Success = false;
                single.StatusCode = 400;
                single.Message = err;
                return single;
            }

            string env = Convert.ToString(ord.melnezoenvironment ?? "LIVE").Trim();
            // A caller-supplied URL overrides the row's environment. Otherwise only "TEST", in any
            // casing, selects the test endpoint, and a null column is read as "LIVE".
            var baseUrl = !string.IsNullOrWhiteSpace(defaultUrl)
                ? NormalizeBaseUrl(defaultUrl, ExternalApiUrl("Melnezo", "https://otr.melnezo.co.za"))
                : string.Equals(env, "TEST", StringComparison.OrdinalIgnoreCase)
                    ? ExternalApiUrl("MelnezoTest", "https://otrsup.melnezo.co.za")
                    : ExternalApiUrl("Melnezo", "https://otr.melnezo.co.za");

            // Trailing slashes are trimmed first, so a base such as ".../app/datacol/" gets only
            // "/OrderStatus" appended instead of a doubled path.
            var url = baseUrl.Contains("/app/datacol", StringComparison.OrdinalIgnoreCase)
                ? $"{baseUrl.TrimEnd('/')}/OrderStatus"
                : $"{baseUrl.TrimEnd('/')}/app/datacol/MelneZo/OrderStatus";
            // The order number is sent as an invariant-culture string, nested with the token under
            // an "order" object.
            var body = JsonSerializer.Serialize(new { order = new { orderno = orderNo.ToString(CultureInfo.InvariantCulture), apitoken = apiToken } });

            string raw;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");

                // Cancellation also lands in the catch below, so it is reported as a 502 failure
                // rather than thrown to the caller.
                using var response = await _httpClient.SendAsync(request, cancellationToken);
                raw = await response.Content.ReadAsStringAsync(cancellationToken);
                // The body is stored before the status check, so failed responses still return
                // their payload.
                single.RawPayload = raw;

                if (!response.IsSuccessStatusCode)
                {
                    // The message keeps at most 200 characters of the body, while the log call
                    // receives the full body.
                    var err = $"Order #{orderNo}: Premi Point HTTP {(int)response.StatusCode} - {TruncateText(raw, 200)}";
                    result.Errors.Add(err);
                    single.Success = false;
                    single.StatusCode = (int)response.StatusCode;
                    single.Message = err;
                    await LogApiErrorAsync("melnezo_api_errors", url, "POST", (int)response.StatusCode, $"HTTP_{(int)response.StatusCode}", err, null, raw, triggeredBy);
                    return single;
                }
            }
            catch (Exception ex)
            {
                var err = $"Order #{orderNo}: Premi Point request failed - {ex.Message}";
                result.Errors.Add(err);
                single.Success = false;
                // 502 marks a transport failure with no HTTP status, which is why the log receives
                // a null status code.
                single.StatusCode = 502;
                single.Message = err;
                await LogApiErrorAsync("melnezo_api_errors", url, "POST", null, "EXCEPTION", err, null, ex.ToString(), triggeredBy);
                return single;
            }

            // Only successful HTTP replies are counted. Parsing sits outside the try, so a
            // non-JSON body throws to the caller after the count has been raised.
            result.FetchedCount++;
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // The reply may wrap its fields in an order/Order object; flat replies are read from
            // the root.
            if (TryGetProp(root, out var inner, "order", "Order") && inner.ValueKind == JsonValueKind.Object)
                root = inner;

            // Upper-casing lets "c" or "cl" match the checks below.
            var status = GetStringProp(root, "status", "Status").Trim().ToUpperInvariant();
            single.RemoteStatus = status;

            // Missing litres become 0, which keeps the order off the settle branch.
            decimal dispensedLitres = GetDecimalProp(root, "dispenseliters", "dispenselitres", "DispenseLiters", "DispenseLitres") ?? 0m;
            decimal? unitPrice = GetDecimalProp(root, "unitprice", "UnitPrice");
            decimal? totalAmount = GetDecimalProp(root, "total", "Total");
            int? odometer = GetIntProp(root, "odometer", "Odometer");
            DateTime? remoteDate = ParseFlexibleDate(GetStringProp(root, "dispensedate", "DispenseDate"));
            // The chain ends with the local order number, so the reference is never empty.
            var invoiceRef = FirstNonEmpty(
                GetStringProp(root, "invoiceref", "InvoiceRef", "invoiceno", "InvoiceNo"),
                GetStringProp(root, "docno", "DocNo"),
                GetStringProp(root, "orderno", "OrderNo", "xfuelsorderno"),
                orderNo.ToString(CultureInfo.InvariantCulture));

            single.DispensedLitres = dispensedLitres;
            single.UnitPrice = unitPrice;
            single.TotalAmount = totalAmount;
            single.InvoiceRef = invoiceRef;

            // A "C" status with zero litres falls through to the pending branch.
            if (status == "C" && dispensedLitres > 0)
            {
                // The override is passed only when the row has no ref of its own; otherwise null
                // keeps the existing value.
                string pastelRef = Convert.ToString(ord.PASTELREF ?? "").Trim();
                string? genInvoice = await SettleDispensedOrderAsync(
                    conn,
                    ord,
                    result,
                    providerKey: "MELNEZO",
                    apiNo: 5,
                    providerDisplayName: "Premi Point",
                    remoteRef: invoiceRef,
                    supplierCode: supplierCode,
                    creInvNoRaw: invoiceRef,
                    pastelRefOverride: string.IsNullOrWhiteSpace(pastelRef) ? invoiceRef : null,
                    dispensedLitres: dispensedLitres,
                    apiUnitCost: unitPrice,
                    apiTotalCost: totalAmount,
                    apiOdo: odometer,
                    apiFillDate: remoteDate);
                // Finalized reflects only whether the settlement call returned an invoice number.
                single.Finalized = genInvoice != null;
                single.GeneratedInvoiceNumber = genInvoice;
                single.Message = $"Order #{orderNo} finalized ({dispensedLitres:F2}L, Invoice {genInvoice}).";
            }
            else if (status == "CL" || status == "CANCELLED" || status == "CANCELED")
            {
                // A false return means the order was already cancelled or invoiced, as the message
                // below states.
                bool cancelled = await CancelOrderRemotelyAsync(conn, ord, result, "MELNEZO", 5, "Premi Point", invoiceRef, supplierCode, status, remoteDate);
                single.Cancelled = cancelled;
                single.Message = cancelled
                    ? $"Order #{orderNo} marked cancelled from Premi Point status '{status}'."
                    : $"Order #{orderNo} is already cancelled or invoiced.";
            }
            else
            {
                // Every other status, including an empty one, is counted as pending.
                result.PendingCount++;
                single.Message = $"Order #{orderNo} status on Premi Point is '{status}' (not yet dispensed).";
            }

            return single;
        }
    }
}
