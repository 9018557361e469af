using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Polly;
using Polly.Extensions.Http;

namespace Talnomex.Dashboard.Backend.Services;

public partial class FuelProviderPullService : IFuelProviderPullService
{
    public async Task<FuelProviderPullResultDto> PullBbsoftAsync(
        string triggerType,
        string? triggeredBy,
        CancellationToken cancellationToken)
    {
        // Taken in local time before any work, this start time reaches both the master-disabled
        // check and the final run record, so a run's duration includes table setup and every HTTP
        // call.
        var startedAt = DateTime.Now;
        // The provider number 9 given here is the same one used to look up the apiservers row,
        // resolve the fallback supplier and settle or cancel orders; changing one without the
        // others would split a run across providers.
        var result = CreateResult("BBSOFT", "BBSOFT_INVOICE_PULL", 9);
        var affectedDepotCodes = new List<string>();

        // The connection is disposed only when the method returns, after FinalizePullRunAsync has
        // used it.
        using var connection = OpenConnection();
        // Tables are ensured before the master-disabled check, because that check and the final
        // run record both write through this connection.
        await EnsureTablesExistAsync(connection);

        // A disabled master returns straight away, so FinalizePullRunAsync is not called on this
        // path.
        if (await CheckMasterDisabledAsync(connection, result, triggerType, triggeredBy, startedAt))
        {
            return result;
        }

        // Any unexpected failure inside this block is logged and added to the errors, and the run
        // still reaches FinalizePullRunAsync below.
        try
        {
            var bbsoftApi = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM apiservers WHERE apino = 9 LIMIT 1;");

            // A missing apiservers row or a null apiurl gives an empty string here, which leads to
            // the early return below.
            string baseUrlRaw = NormalizeBaseUrl(Convert.ToString(bbsoftApi?.apiurl ?? "").Trim(), string.Empty);

            if (string.IsNullOrWhiteSpace(baseUrlRaw))
            {
                // This return skips FinalizePullRunAsync, so a run without a configured base URL
                // leaves no finalized run entry.
                return result;
            }

            // The global account joins the affected list, and so do per-order accounts below;
            // because the list is a plain List, duplicates can appear.
            string globalAccount = DecryptSafe(Convert.ToString(bbsoftApi?.apiaccount ?? ""));
            if (!string.IsNullOrWhiteSpace(globalAccount))
            {
                affectedDepotCodes.Add(globalAccount);
            }

            var fallbackSupplier = await ResolveFallbackSupplierAsync(connection, 9);

            // Rows qualify if their depot has either BB Soft flag set to Y and either invoice flag
            // is still N. They must also not be cancelled, or be cancelled within the last 7 days,
            // and have an order date within 365 days. For example, an order cancelled 8 days ago
            // is excluded, while one cancelled 3 days ago is checked again. Sorting by ODERNO
            // fixes the processing order.
            var pendingOrders = (await connection.QueryAsync<dynamic>(@"
                    SELECT d.*,
                           dd.DEPOTNAME AS DepotName,
                           dd.bbsoftLink AS DepotBbsoftLink,
                           dd.bbsoftonlinelink AS DepotBbsoftOnlineLink,
                           dd.bbsoftsupplier AS DepotBbsoftSupplier,
                           dd.bbsoftAPIKey AS DepotBbsoftApiKey,
                           dd.bbsoftAccountNo AS DepotBbsoftAccountNo
                    FROM dieseltrans d
                    INNER JOIN diesel_depots dd ON dd.DEPOTCODE = d.DEPOTCODE
                    WHERE (COALESCE(dd.bbsoftLink, 'N') = 'Y' OR COALESCE(dd.bbsoftonlinelink, 'N') = 'Y')
                      AND (COALESCE(d.SINVOICED, 'N') = 'N' OR COALESCE(d.INVOICED, 'N') = 'N')
                      AND (
                          COALESCE(d.CANCELORDER, 'N') != 'Y'
                          OR (d.CANCELORDER = 'Y' AND d.CANCELDATE >= @RecentCancelCutoff)
                      )
                      AND d.ORDERDATE >= @Cutoff
                    ORDER BY d.ODERNO ASC;",
                new
                {
                    RecentCancelCutoff = DateTime.Today.AddDays(-7),
                    Cutoff = DateTime.Today.AddDays(-365)
                })).ToList();

            // This counts every loaded row, even when cancellation later stops the loop early.
            result.OpenOrdersChecked = pendingOrders.Count;

            foreach (var row in pendingOrders)
            {
                // A cancellation during SendAsync throws inside the per-order try and is recorded
                // as that order's error first. The next iteration then stops here, and the partial
                // counts still go to FinalizePullRunAsync.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                int orderNo = Convert.ToInt32(row.ODERNO);

                // Precedence is the depot's supplier, then a same-named value on the order row,
                // then CRE_CODE, then the provider fallback; blank values are skipped by
                // FirstNonEmpty.
                string perOrderSupplier = FirstNonEmpty(
                    Convert.ToString(row.DepotBbsoftSupplier ?? "").Trim(),
                    Convert.ToString(row.bbsoftsupplier ?? "").Trim(),
                    Convert.ToString(row.CRE_CODE ?? "").Trim(),
                    fallbackSupplier);

                // The depot key wins over the order row's key, and only the chosen value is passed
                // through DecryptSafe.
                string apiKey = DecryptSafe(FirstNonEmpty(
                    Convert.ToString(row.DepotBbsoftApiKey ?? ""),
                    Convert.ToString(row.bbsoftAPIKey ?? "")));

                // The ?? operator falls through only on null, so an empty depot account is kept,
                // trims to blank and the order row's account is not used.
                string perOrderAccount = Convert.ToString(row.DepotBbsoftAccountNo ?? row.bbsoftAccountNo ?? "").Trim();

                // A null depot name becomes "Depot #" plus the depot code, for example "Depot
                // #12".
                string depotName = Convert.ToString(row.DepotName ?? $"Depot #{row.DEPOTCODE}").Trim();

                // Each order adds its account to the affected list, or its depot name when no
                // account is set.
                if (!string.IsNullOrWhiteSpace(perOrderAccount))
                {
                    affectedDepotCodes.Add(perOrderAccount);
                }
                else if (!string.IsNullOrWhiteSpace(depotName))
                {
                    affectedDepotCodes.Add(depotName);
                }

                // Without a key the order is not requested and not counted as fetched; it only
                // adds an error.
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    result.Errors.Add($"Order #{orderNo} ({depotName}): Missing BB Soft API Key on depot.");
                    continue;
                }

                var relativePath = $"Transaction/byOrderNumber/{orderNo}";
                // For a base ending in "/api" the path is appended directly. Otherwise "/api/" is
                // inserted, so order 123 becomes base/api/Transaction/byOrderNumber/123.
                var requestUrl = baseUrlRaw.EndsWith("/api", StringComparison.OrdinalIgnoreCase)
                    ? $"{baseUrlRaw}/{relativePath}"
                    : $"{baseUrlRaw}/api/{relativePath}";

                string rawResponse;
                try
                {
                    using (var httpRequest = new HttpRequestMessage(HttpMethod.Get, requestUrl))
                    {
                        httpRequest.Headers.TryAddWithoutValidation("X-API-KEY", apiKey);
                        httpRequest.Headers.TryAddWithoutValidation("Accept", "application/json");

                        // SendAsync does not throw on error status codes, so 404 and other
                        // failures are handled by the branches below; only transport failures and
                        // cancellation reach the catch.
                        using var httpResponse = await _httpClient.SendAsync(httpRequest, cancellationToken);
                        rawResponse = await httpResponse.Content.ReadAsStringAsync(cancellationToken);

                        // When "/api" was inserted and the server answers 404, the same path is
                        // retried without "/api", for example base/Transaction/byOrderNumber/123.
                        if (httpResponse.StatusCode == System.Net.HttpStatusCode.NotFound
                            && !baseUrlRaw.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                        {
                            var fallbackRelativePath = $"{baseUrlRaw}/{relativePath}";
                            using var fallbackRequest = new HttpRequestMessage(HttpMethod.Get, fallbackRelativePath);
                            fallbackRequest.Headers.TryAddWithoutValidation("X-API-KEY", apiKey);
                            fallbackRequest.Headers.TryAddWithoutValidation("Accept", "application/json");

                            using var fallbackResponse = await _httpClient.SendAsync(fallbackRequest, cancellationToken);
                            // A fallback status other than success or 404 changes nothing here, so
                            // rawResponse still holds the first 404 body and goes on to parsing.
                            if (fallbackResponse.IsSuccessStatusCode)
                            {
                                rawResponse = await fallbackResponse.Content.ReadAsStringAsync(cancellationToken);
                            }
                            else if (fallbackResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                            {
                                // A 404 on both paths means the transaction is not yet available,
                                // so the order counts as fetched and pending, with no error.
                                result.FetchedCount++;
                                result.PendingCount++;
                                continue;
                            }
                        }
                        else if (httpResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            // This branch is reached only for a base already ending in "/api",
                            // because the branch above handles every other 404. It tries the
                            // FuelOrder endpoint for the same order number.
                            var orderFallbackUrl = baseUrlRaw.EndsWith("/api", StringComparison.OrdinalIgnoreCase)
                                ? $"{baseUrlRaw}/FuelOrder/byOrdernumber/{orderNo}"
                                : $"{baseUrlRaw}/api/FuelOrder/byOrdernumber/{orderNo}";
                            using var fallbackRequest = new HttpRequestMessage(HttpMethod.Get, orderFallbackUrl);
                            fallbackRequest.Headers.TryAddWithoutValidation("X-API-KEY", apiKey);
                            fallbackRequest.Headers.TryAddWithoutValidation("Accept", "application/json");
                            using var fallbackResponse = await _httpClient.SendAsync(fallbackRequest, cancellationToken);
                            if (fallbackResponse.IsSuccessStatusCode)
                            {
                                rawResponse = await fallbackResponse.Content.ReadAsStringAsync(cancellationToken);
                            }
                            else
                            {
                                // Any non-success answer from the FuelOrder endpoint leaves the
                                // order pending rather than recording an error.
                                result.FetchedCount++;
                                result.PendingCount++;
                                continue;
                            }
                        }
                        else if (!httpResponse.IsSuccessStatusCode)
                        {
                            // The body is cut to 200 characters for the result message, while the
                            // full body goes to the error log.
                            var message = $"Order #{orderNo}: BB Soft HTTP {(int)httpResponse.StatusCode} - {TruncateText(rawResponse, 200)}";
                            result.Errors.Add(message);
                            // The logged URL is always the primary request URL, even though a
                            // fallback path may also have been tried.
                            await LogApiErrorAsync(
                                "bbsoft_api_errors",
                                requestUrl,
                                "GET",
                                (int)httpResponse.StatusCode,
                                $"HTTP_{(int)httpResponse.StatusCode}",
                                message,
                                null,
                                rawResponse,
                                triggeredBy);
                            continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    var message = $"Order #{orderNo}: BB Soft request failed - {ex.Message}";
                    result.Errors.Add(message);
                    await LogApiErrorAsync(
                        "bbsoft_api_errors",
                        requestUrl,
                        "GET",
                        null,
                        "EXCEPTION",
                        message,
                        null,
                        ex.ToString(),
                        triggeredBy);
                    continue;
                }

                // Orders reach this point only when a response body was accepted, so FetchedCount
                // here excludes missing keys and failed requests.
                result.FetchedCount++;

                if (string.IsNullOrWhiteSpace(rawResponse))
                {
                    result.PendingCount++;
                    continue;
                }

                // Parse errors are recorded per order and the loop moves on to the next order.
                JsonDocument parsedDocument;
                try
                {
                    parsedDocument = JsonDocument.Parse(rawResponse);
                }
                catch (JsonException ex)
                {
                    result.Errors.Add($"Order #{orderNo}: BB Soft response could not be parsed - {ex.Message}");
                    continue;
                }

                // The using declaration sits inside the loop body, so each order's JsonDocument is
                // disposed at the end of its own iteration, including after a continue.
                using var document = parsedDocument;
                var root = document.RootElement;
                // Three response shapes are accepted: a bare array, an object whose "list" or
                // "data" property is an array, or a single transaction object. An empty array in
                // either form leaves the order pending.
                if (root.ValueKind == JsonValueKind.Array)
                {
                    if (root.GetArrayLength() == 0)
                    {
                        result.PendingCount++;
                        continue;
                    }

                    root = SelectBestBbsoftTransactionElement(root);
                }
                else if (TryGetProp(root, out var listEl, "list", "data")
                         && listEl.ValueKind == JsonValueKind.Array)
                {
                    if (listEl.GetArrayLength() == 0)
                    {
                        result.PendingCount++;
                        continue;
                    }

                    root = SelectBestBbsoftTransactionElement(listEl);
                }

                // Trimming and upper-casing the status lets the comparisons below match
                // "cancelled", " Cancelled " and "CANCELLED" alike.
                var transactionStatus = GetStringProp(
                    root,
                    "transaction_status", "transactionStatus", "status")
                    .Trim()
                    .ToUpperInvariant();

                // When no listed property holds a positive value, litres default to 0, which
                // blocks settlement below even for a completed status.
                var totalLitres = GetPositiveDecimalProp(
                    root,
                    "total_litres", "totalLitres", "totalizer_litres", "totalizerLitres", "litres", "quantity")
                    ?? 0m;

                // Unit price and order value stay null when absent and are passed on as null.
                var unitPrice = GetPositiveDecimalProp(
                    root,
                    "account_price", "accountPrice", "total_price", "totalPrice",
                    "pump_price", "pumpPrice", "unitPrice", "price");

                var orderValue = GetPositiveDecimalProp(
                    root,
                    "account_money", "accountMoney", "total", "total_money", "totalMoney",
                    "totalAmount", "amount", "subtotal");

                var odometerReading = GetIntProp(root, "odometer", "odometer_reading", "odometerReading");

                var transactionDate = GetFirstValidDateProp(
                    root,
                    "transaction_processed", "transaction_end", "transaction_begin",
                    "change_date", "transactionProcessed", "transactionDate", "createdAt");

                // When no listed id is non-zero and non-empty, the order number is used in
                // invariant culture, so order 123 gives "123".
                var invoiceIdRaw = FirstNonEmpty(
                    GetNonZeroStringProp(root, "invoice_id", "invoiceId", "iqsorid", "transaction_id", "transactionId", "id"),
                    orderNo.ToString(CultureInfo.InvariantCulture));

                var iqsorid = FirstNonEmpty(
                    GetNonZeroStringProp(root, "iqsorid", "id", "invoice_id", "invoiceId", "transactionId"));

                // A completed status with 0 litres does not settle here and falls through to the
                // pending branch.
                if (IsBbsoftCompletedStatus(transactionStatus) && totalLitres > 0)
                {
                    // The same invoice id is passed as both the remote reference and the raw
                    // creditor invoice number.
                    await SettleDispensedOrderAsync(
                        connection,
                        row,
                        result,
                        providerKey: "BBSOFT",
                        apiNo: 9,
                        providerDisplayName: "BB Soft",
                        remoteRef: invoiceIdRaw,
                        supplierCode: perOrderSupplier,
                        creInvNoRaw: invoiceIdRaw,
                        pastelRefOverride: null,
                        dispensedLitres: totalLitres,
                        apiUnitCost: unitPrice,
                        apiTotalCost: orderValue,
                        apiOdo: odometerReading,
                        apiFillDate: transactionDate);
                }
                else if (transactionStatus == "CANCELLED" ||
                         transactionStatus == "CANCELED" ||
                         transactionStatus == "EXPIRED")
                {
                    await CancelOrderRemotelyAsync(
                        connection,
                        row,
                        result,
                        "BBSOFT",
                        9,
                        "BB Soft",
                        invoiceIdRaw,
                        perOrderSupplier,
                        transactionStatus,
                        transactionDate);
                }
                else
                {
                    // Any other status, including an empty one, leaves the order pending so that a
                    // later run checks it again.
                    result.PendingCount++;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during BB Soft pull.");
            result.Errors.Add("Unexpected BB Soft pull error: " + ex.Message);
        }

        // Every path that reaches this point, including the outer catch, records the run with its
        // counts, errors and affected depot codes.
        return await FinalizePullRunAsync(
            connection,
            result,
            "BB Soft",
            triggerType,
            triggeredBy,
            startedAt,
            affectedDepotCodes);
    }
}
