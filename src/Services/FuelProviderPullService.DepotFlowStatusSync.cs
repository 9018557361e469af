/*
 * Fetches one order's state from the Depot Flow HTTP API and applies it to the local order. It
 * takes the remote order reference and a bearer key from the order row and calls GET
 * {defaultUrl}/orders/{ref}. It then reads status, quantities, pricing and dates from the JSON
 * body. Priced or completed orders with dispensed volume go to SettleDispensedOrderAsync,
 * cancelled or expired ones go to CancelOrderRemotelyAsync, and any other status is counted as
 * pending. Each early exit adds its message to the shared result.Errors list and returns a dto
 * with Success false and an HTTP-style status code.
 */
using System.Data;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Models.Dtos;
using Talnomex.Dashboard.Backend.Repositories.Interfaces;

namespace Talnomex.Dashboard.Backend.Services;

public partial class FuelProviderPullService
{
    /// <summary>
    /// Returns a per-order dto while also updating the shared batch result, so one result object
    /// can gather errors and counters across many orders.
    /// </summary>
    private async Task<FuelProviderSingleSyncResultDto> SyncDepotFlowOrderStatusInternalAsync(
        IDbConnection conn,
        dynamic ord,
        FuelProviderPullResultDto result,
        string? triggeredBy,
        string serverKey,
        string? fallbackSupplier,
        string defaultUrl,
        CancellationToken cancellationToken = default)
    {
        int orderId = Convert.ToInt32(ord.ODERNO);
        // CRE_INVNO is tried first and PASTELREF second, so the Depot Flow reference comes from
        // PASTELREF only when CRE_INVNO is blank.
        string? orderRef = FirstNonEmpty(
            Convert.ToString(ord.CRE_INVNO ?? "").Trim(),
            Convert.ToString(ord.PASTELREF ?? "").Trim());

        var dto = new FuelProviderSingleSyncResultDto { OrderNo = orderId, Success = true };

        // With no reference there is no URL to request, so the order is rejected with 400 before
        // any key lookup or network call.
        if (string.IsNullOrWhiteSpace(orderRef))
        {
            string err = $"Order #{orderId}: Missing Depot Flow order reference (CRE_INVNO).";
            result.Errors.Add(err);
            dto.Success = false;
            dto.StatusCode = 400;
            dto.Message = err;
            return dto;
        }

        // The supplier code is taken from the order's own Depot Flow supplier field first, then
        // CRE_CODE, then the caller's fallback.
        string? supplierCode = FirstNonEmpty(
            Convert.ToString(ord.depotflowSupplier ?? "").Trim(),
            Convert.ToString(ord.CRE_CODE ?? "").Trim(),
            fallbackSupplier);
        string? orderApiKey = DecryptSafe(Convert.ToString(ord.depotflowAPIKey ?? ""));
        string? providerKeyValue = await ResolveSupplierTokenAsync(conn, 12, supplierCode);
        // A key stored on the order wins over the supplier-level token, which in turn wins over
        // the server-wide key.
        string? finalApiKey = FirstNonEmpty(orderApiKey, providerKeyValue, serverKey);
        if (string.IsNullOrWhiteSpace(finalApiKey))
        {
            string err = $"Order #{orderId} (Depot Flow '{orderRef}'): Missing Depot Flow Bearer API Key.";
            result.Errors.Add(err);
            dto.Success = false; dto.StatusCode = 400; dto.Message = err;
            return dto;
        }

        // The reference is URL-escaped so characters such as '/' or '#' cannot change the request
        // path.
        string url = $"{defaultUrl}/orders/{Uri.EscapeDataString(orderRef)}";

        string rawText;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", finalApiKey);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var resp = await _httpClient.SendAsync(req, cancellationToken);
            rawText = await resp.Content.ReadAsStringAsync(cancellationToken);
            dto.RawPayload = rawText;

            // The body is read and stored in RawPayload before the status check, so failed
            // responses also keep the provider's text for the error message and log.
            if (!resp.IsSuccessStatusCode)
            {
                string err = $"Order #{orderId} (Depot Flow '{orderRef}'): HTTP {(int)resp.StatusCode} - {TruncateText(rawText, 200)}";
                result.Errors.Add(err);
                dto.Success = false; dto.StatusCode = (int)resp.StatusCode; dto.Message = err;
                await LogApiErrorAsync("depotflow_api_errors", url, "GET", (int)resp.StatusCode, $"HTTP_{(int)resp.StatusCode}", err, null, rawText, triggeredBy);
                return dto;
            }
        }
        catch (Exception ex)
        {
            // Network failures and timeouts are reported as 502, which separates them from the
            // provider's own HTTP error codes.
            string err = $"Order #{orderId} (Depot Flow '{orderRef}'): {ex.Message}";
            result.Errors.Add(err);
            dto.Success = false; dto.StatusCode = (int)HttpStatusCode.BadGateway; dto.Message = err;
            await LogApiErrorAsync("depotflow_api_errors", url, "GET", null, "EXCEPTION", err, null, ex.ToString(), triggeredBy);
            return dto;
        }

        // FetchedCount only counts orders that got a successful HTTP response.
        result.FetchedCount++;

        // Parsing happens outside the try block, so a body that is not valid JSON raises an
        // exception to the caller instead of producing an error dto.
        using var doc = JsonDocument.Parse(rawText);
        var rootElement = UnwrapDataObject(doc.RootElement);

        string remoteStatus = GetStringProp(rootElement, "status", "Status").Trim().ToLowerInvariant();
        dto.RemoteStatus = remoteStatus;

        string extCustomerRef = GetStringProp(rootElement, "customer_reference", "customerReference").Trim();
        // The check only runs when customer_reference parses as an integer above zero. For
        // example, "1050" on local order 1042 gives 409, while "ABC" or "0" skip the check.
        if (!string.IsNullOrWhiteSpace(extCustomerRef) && int.TryParse(extCustomerRef, out int parsedLocalId))
        {
            if (parsedLocalId > 0 && parsedLocalId != orderId)
            {
                string mismatchErr = $"Order #{orderId} (Depot Flow '{orderRef}'): customer_reference '{extCustomerRef}' does not match local order #{orderId}.";
                result.Errors.Add(mismatchErr);
                dto.Success = false; dto.StatusCode = 409; dto.Message = mismatchErr;
                return dto;
            }
        }

        // A missing volume becomes 0, which later keeps the order out of the settlement branch.
        decimal dispensedLitres = GetDecimalProp(rootElement, "litres_dispensed", "litresDispensed", "volume_dispensed") ?? 0m;
        decimal? remoteUnitPrice = GetDecimalProp(rootElement, "pump_price_per_litre", "price_per_litre", "unit_price");
        decimal? remoteTotalCharged = GetDecimalProp(rootElement, "total_charged", "total_amount", "total");
        int? odometerReading = GetIntProp(rootElement, "odometer_reading", "odometer");

        // Completion-type timestamps are preferred, and updated_at is used only when none of them
        // is present.
        string? closeTimeStr = FirstNonEmpty(
            GetStringProp(rootElement, "pump_completion_at", "completed_at", "priced_at"),
            GetStringProp(rootElement, "updated_at")
        );
        DateTime? fillDate = ParseFlexibleDate(closeTimeStr);
        // When the provider sends no order or invoice number, the request reference is used as the
        // invoice reference.
        string? depotFlowInvoiceNo = FirstNonEmpty(GetStringProp(rootElement, "order_number", "invoice_number"), orderRef);

        dto.DispensedLitres = dispensedLitres;
        dto.UnitPrice = remoteUnitPrice;
        dto.TotalAmount = remoteTotalCharged;
        dto.InvoiceRef = depotFlowInvoiceNo;

        // Both the status and a positive volume are required. A "completed" order reporting 0
        // litres falls through to the pending branch.
        if ((remoteStatus == "priced" || remoteStatus == "completed") && dispensedLitres > 0m)
        {
            string? generatedInvNo = await SettleDispensedOrderAsync(
                conn, ord, result,
                providerKey: "DEPOTFLOW", apiNo: 12, providerDisplayName: "Depot Flow",
                remoteRef: depotFlowInvoiceNo, supplierCode: supplierCode, creInvNoRaw: depotFlowInvoiceNo, pastelRefOverride: null,
                dispensedLitres: dispensedLitres, apiUnitCost: remoteUnitPrice, apiTotalCost: remoteTotalCharged, apiOdo: odometerReading, apiFillDate: fillDate);

            // A null invoice number from settlement leaves Finalized false, but the message below
            // is still set.
            dto.Finalized = generatedInvNo != null;
            dto.GeneratedInvoiceNumber = generatedInvNo;
            dto.Message = $"Depot Flow Order #{orderId} finalized ({dispensedLitres:F2}L, Invoice {generatedInvNo}).";
        }
        else if (remoteStatus == "cancelled" || remoteStatus == "canceled" || remoteStatus == "expired")
        {
            // The return value tells whether this call changed the order. False is reported as
            // already cancelled or invoiced.
            bool cancelled = await CancelOrderRemotelyAsync(conn, ord, result, "DEPOTFLOW", 12, "Depot Flow", depotFlowInvoiceNo, supplierCode, remoteStatus, fillDate);
            dto.Cancelled = cancelled;
            dto.Message = cancelled ? $"Depot Flow Order #{orderId} marked cancelled from status '{remoteStatus}'." : $"Depot Flow Order #{orderId} is already cancelled or invoiced.";
        }
        else
        {
            // Unknown or in-progress statuses change nothing locally and are only counted, so the
            // order is checked again on the next pull.
            result.PendingCount++;
            dto.Message = $"Depot Flow Order #{orderId} status is '{remoteStatus}' (awaiting pump completion/pricing).";
        }

        return dto;
    }
}
