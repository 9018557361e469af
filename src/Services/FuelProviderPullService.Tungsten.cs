/*
 * Pulls fuel transactions from the Tungsten API and settles matching open diesel orders against
 * them. The run reads the provider config for apino 13 and loads open orders at Tungsten-linked
 * depots. It then logs in for a token, fetches transactions for a date window, matches each one to
 * an order and hands matched ones to SettleDispensedOrderAsync. The one connection opened at the
 * start is used for every query and disposed when the method returns. Apart from the
 * master-disabled exit, each exit goes through FinalizePullRunAsync, so a run record is written
 * even after errors.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services;

public partial class FuelProviderPullService
{
    public async Task<FuelProviderPullResultDto> PullTungstenAsync(
        string? triggerType,
        string? triggeredBy = "api",
        CancellationToken cancellationToken = default)
    {
        // Local time, passed to FinalizePullRunAsync as the run's start.
        var startedAt = DateTime.Now;
        // 13 is the apino used for every config, error and last-run lookup below.
        var result = CreateResult("TUNGSTEN", "TUNGSTEN_INVOICE_PULL", 13);
        var settledOrderNos = new HashSet<int>();
        var createdInvoiceIds = new List<string>();
        using var conn = OpenConnection();

        // A transaction key or voucher names an order by the references its Tungsten push kept:
        // the cardless code in PASTELREF or the order number sent, in CRE_INVNO or ODERNO. A blank
        // key matches nothing.
        static bool? txnKeyMatch(dynamic o, string key) => string.IsNullOrWhiteSpace(key)
            ? null
            : string.Equals(Convert.ToString(o.PASTELREF ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase)
              || string.Equals(Convert.ToString(o.CRE_INVNO ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase)
              || string.Equals(Convert.ToString(o.ODERNO), key, StringComparison.OrdinalIgnoreCase);

        try
        {
            // When the master switch is off, the result is returned as is, without the
            // FinalizePullRunAsync call that every other exit makes.
            await EnsureTablesExistAsync(conn);
            if (await CheckMasterDisabledAsync(conn, result, triggerType, triggeredBy, startedAt))
            {
                return result;
            }

            // A missing config row leaves childConfig null, so each field below falls back to an
            // empty string.
            var childConfig = await conn.QueryFirstOrDefaultAsync(
                "SELECT * FROM apiservers WHERE apino = 13 LIMIT 1;");

            // A blank configured URL falls back to the ExternalApiUrl default for KeyFleet.
            string apiUrl = NormalizeBaseUrl(Convert.ToString(childConfig?.apiurl ?? ""), ExternalApiUrl("KeyFleet", "https://keyfleet.co.za/Api/TungstenApiExternal"));
            string apiKey = DecryptSafe(Convert.ToString(childConfig?.apikey ?? ""));
            string username = DecryptSafe(Convert.ToString(childConfig?.apiuser ?? ""));
            string password = DecryptSafe(Convert.ToString(childConfig?.apipassword ?? ""));
            if (!string.IsNullOrWhiteSpace(username))
            {
                createdInvoiceIds.Add(username);
            }
            // Used last in the supplier code chain when the order and its depot name no supplier.
            var fallbackSupplierCode = await ResolveFallbackSupplierAsync(conn, 13);

            var recentCancelCutoff = DateTime.Today.AddDays(-7);
            // Picks orders at depots with either Tungsten flag set, where at least one of
            // SINVOICED or INVOICED is not Y, and which are either not cancelled or were cancelled
            // in the last 7 days, all within the last 365 days. Ordering by ODERNO means the
            // lowest order number wins when several orders match one transaction.
            var orders = (await conn.QueryAsync(@"
                    SELECT d.*,
                           dd.tungstenLink,
                           dd.tungstenonlinelink,
                           dd.tungstenDepot,
                           dd.tungstenSupplier,
                           dd.tugstensupplier
                    FROM dieseltrans d
                    INNER JOIN diesel_depots dd ON dd.DEPOTCODE = d.DEPOTCODE
                    WHERE (COALESCE(dd.tungstenLink, 'N') = 'Y' OR COALESCE(dd.tungstenonlinelink, 'N') = 'Y')
                      AND (COALESCE(d.SINVOICED, 'N') = 'N' OR COALESCE(d.INVOICED, 'N') = 'N')
                      AND (
                          COALESCE(d.CANCELORDER, 'N') != 'Y'
                          OR (d.CANCELORDER = 'Y' AND d.CANCELDATE >= @RecentCancelCutoff)
                      )
                      AND d.ORDERDATE >= @Cutoff
                    ORDER BY d.ODERNO ASC;",
                new { RecentCancelCutoff = recentCancelCutoff, Cutoff = DateTime.Today.AddDays(-365) })).ToList();

            result.OpenOrdersChecked = orders.Count;
            // With missing credentials, an error is recorded only if there were orders to settle,
            // so an unconfigured provider with no work finishes quietly.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(apiKey))
            {
                if (orders.Count > 0)
                {
                    result.Errors.Add("Tungsten (apino = 13) credentials (username, password, or ST-ID / API Key) are not configured.");
                }
                return await FinalizePullRunAsync(conn, result, "Tungsten", triggerType, triggeredBy, startedAt, createdInvoiceIds);
            }

            // A failed login throws, and the outer catch records it and finalizes the run.
            var token = await GetTungstenTokenAsync(apiUrl, apiKey, username, password, triggeredBy, cancellationToken);

            // Start of the fetch window: 14 days back by default. If the earliest child last run
            // was 3 days ago, fromDate becomes 4 days ago. With no last run in the past 60 days,
            // an oldest open order 30 days old moves the start back to its date, but one 50 days
            // old does not, because of the 45-day limit.
            var fromDate = DateTime.Today.AddDays(-14);
            try
            {
                var lastRunVal = await conn.ExecuteScalarAsync<DateTime?>(
                    "SELECT MIN(lastrundate) FROM apiserverschild WHERE apiserverno = 13 AND lastrundate IS NOT NULL;");
                if (lastRunVal.HasValue && lastRunVal.Value > DateTime.Today.AddDays(-60))
                {
                    fromDate = lastRunVal.Value.Date.AddDays(-1);
                }
                else if (orders.Count > 0)
                {
                    var minDate = orders
                        .Select(o => o.ORDERDATE != null ? (DateTime)Convert.ToDateTime(o.ORDERDATE) : DateTime.Today)
                        .Min();
                    if (minDate < fromDate && minDate >= DateTime.Today.AddDays(-45))
                    {
                        fromDate = minDate.Date;
                    }
                }
            }
            catch { }

            // The end date is set to tomorrow so the window reaches past today.
            var toDate = DateTime.Today.AddDays(1);
            var txnUrl = $"{apiUrl}/Fuel/GetFuelTransactions?stid={Uri.EscapeDataString(apiKey)}&startDate={fromDate:yyyy-MM-dd}&endDate={toDate:yyyy-MM-dd}";
            string? txnBody = null;
            try
            {
                using var txnReq = new HttpRequestMessage(HttpMethod.Get, txnUrl);
                txnReq.Headers.TryAddWithoutValidation("Accept", "application/json");
                // The token is used as is if it already carries the Bearer prefix, otherwise the
                // prefix is added.
                txnReq.Headers.TryAddWithoutValidation("Authorization", token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? token : $"Bearer {token}");
                txnReq.Headers.TryAddWithoutValidation("x-api-key", apiKey);

                using var txnResponse = await _httpClient.SendAsync(txnReq, cancellationToken);
                txnBody = await txnResponse.Content.ReadAsStringAsync(cancellationToken);
                // On a non-success status the run ends here, before lastrundate is updated, so the
                // next run's window still starts from the older last run.
                if (!txnResponse.IsSuccessStatusCode)
                {
                    var httpMsg = $"Tungsten GetFuelTransactions failed (HTTP {(int)txnResponse.StatusCode}): {TruncateText(txnBody, 220)}";
                    result.Errors.Add(httpMsg);
                    await LogApiErrorAsync("tungsten_api_errors", txnUrl, "GET", (int)txnResponse.StatusCode, $"HTTP_{(int)txnResponse.StatusCode}", httpMsg, null, txnBody, triggeredBy);
                    return await FinalizePullRunAsync(conn, result, "Tungsten", triggerType, triggeredBy, startedAt, createdInvoiceIds);
                }
            }
            catch (Exception txnEx)
            {
                var exMsg = $"Tungsten GetFuelTransactions exception: {txnEx.Message}";
                result.Errors.Add(exMsg);
                await LogApiErrorAsync("tungsten_api_errors", txnUrl, "GET", null, "EXCEPTION", exMsg, null, txnEx.ToString(), triggeredBy);
                return await FinalizePullRunAsync(conn, result, "Tungsten", triggerType, triggeredBy, startedAt, createdInvoiceIds);
            }

            // An empty body processes no rows but still reaches the lastrundate update. Invalid
            // JSON throws and goes to the outer catch.
            if (!string.IsNullOrWhiteSpace(txnBody))
            {
                using var txnJson = JsonDocument.Parse(txnBody);
                var root = txnJson.RootElement;
                // Accepts either a bare array or an object that wraps the array under one of the
                // listed property names.
                if (root.ValueKind == JsonValueKind.Object && TryGetProp(root, out var nested, "data", "transactions", "items", "Transactions") && nested.ValueKind == JsonValueKind.Array)
                {
                    root = nested;
                }

                // A root of any other shape yields no rows and no error.
                if (root.ValueKind == JsonValueKind.Array)
                {
                    foreach (var row in root.EnumerateArray())
                    {
                        result.FetchedCount++;
                        var transKey = GetStringProp(row, "TransKey", "transKey", "TransactionId", "OrderNo").Trim();
                        var voucherNo = GetStringProp(row, "VoucherNo", "CardlessCode", "OTP", "Reference").Trim();
                        var regNo = NormalizeReg(GetStringProp(row, "RegistrationNo", "RegNo", "VehicleReg"));
                        var vendorCode = GetStringProp(row, "VendorCDE", "VendorCde", "SiteId", "DepotId").Trim();
                        var qty = GetDecimalProp(row, "Quantity", "Litres", "Volume") ?? 0m;
                        var amount = GetDecimalProp(row, "Amount", "TotalAmount", "Total");
                        var price = GetDecimalProp(row, "UnitPrice", "PricePerLitre", "Rate");
                        var odo = GetIntProp(row, "OdoReading", "Odometer");
                        var transDate = ParseFlexibleDate(GetStringProp(row, "TransDate", "TransactionDate", "Date"));

                        // Rows with no quantity default to 0 and are skipped here, before matching
                        // or logging, but they are still counted as fetched.
                        if (qty <= 0) continue;

                        // The transaction key is tried first and the voucher second. txnKeyMatch
                        // returns null for a blank key, and the == true test treats that as no
                        // match.
                        var order = orders.FirstOrDefault(o => txnKeyMatch(o, transKey) == true);
                        if (order is null && !string.IsNullOrWhiteSpace(voucherNo)) order = orders.FirstOrDefault(o => txnKeyMatch(o, voucherNo) == true);

                        if (order is null)
                        {
                            // Unmatched rows are logged and skipped; the order list is left
                            // unchanged.
                            await LogTungstenSafeAsync(conn, transKey, voucherNo, transDate, "Unmatched transaction");
                            continue;
                        }

                        int odNo = Convert.ToInt32(order.ODERNO);
                        // Supplier precedence runs from the depot's tungstenSupplier, then the
                        // tugstensupplier column, then the order's CRE_CODE, and last the provider
                        // fallback.
                        string supplierCode = FirstNonEmpty(
                            Convert.ToString(order.tungstenSupplier ?? "").Trim(),
                            Convert.ToString(order.tugstensupplier ?? "").Trim(),
                            Convert.ToString(order.CRE_CODE ?? "").Trim(),
                            fallbackSupplierCode);
                        // The remote reference is the transaction key, else the voucher, else the
                        // order number itself. It is used for both remoteRef and the creditor
                        // invoice number.
                        var tugstenRef = FirstNonEmpty(transKey, voucherNo, odNo.ToString(CultureInfo.InvariantCulture));

                        // A null return means the order was not settled, and such rows are neither
                        // recorded nor logged as settled.
                        string? settledType = await SettleDispensedOrderAsync(
                            conn,
                            order,
                            result,
                            providerKey: "TUNGSTEN",
                            apiNo: 13,
                            providerDisplayName: "Tungsten",
                            remoteRef: tugstenRef,
                            supplierCode: supplierCode,
                            creInvNoRaw: tugstenRef,
                            pastelRefOverride: null,
                            dispensedLitres: qty,
                            apiUnitCost: price,
                            apiTotalCost: amount,
                            apiOdo: odo,
                            apiFillDate: transDate);

                        if (settledType != null)
                        {
                            settledOrderNos.Add(odNo);
                            // The settled log is keyed by order number, and the remote reference
                            // is passed where the voucher goes.
                            await LogTungstenSafeAsync(conn, odNo.ToString(CultureInfo.InvariantCulture), tugstenRef, transDate, $"Settled {settledType}");
                        }
                    }
                }
            }

            // Reached only when the fetch succeeded, even if no rows matched. It moves every child
            // row's last run to now, which sets the next window's start.
            await conn.ExecuteAsync("UPDATE apiserverschild SET lastrundate = NOW() WHERE apiserverno = 13;");

        }
        catch (Exception ex)
        {
            // This catches the login throw, JSON parse errors and database failures alike. The run
            // still finalizes below with whatever counts it had reached.
            _logger.LogError(ex, "Unexpected error during Tungsten pull.");
            result.Errors.Add($"Unexpected Tungsten pull error: {ex.Message}");
        }

        return await FinalizePullRunAsync(conn, result, "Tungsten", triggerType, triggeredBy, startedAt, createdInvoiceIds);
    }

    /// <summary>
    /// Tungsten login: POST {api}/Auth/GenerateToken with the ST-ID as x-api-key and the user and
    /// password in the body; the token comes back as "Token". A refused or empty login is logged
    /// to tungsten_api_errors and throws, which ends the run as an error.
    /// </summary>
    private async Task<string> GetTungstenTokenAsync(string apiUrl, string apiKey, string username, string password, string? triggeredBy, CancellationToken cancellationToken)
    {
        var url = $"{apiUrl}/Auth/GenerateToken";
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        request.Headers.TryAddWithoutValidation("x-api-key", apiKey);
        // The anonymous type serializes with lower-case property names username and password.
        request.Content = new StringContent(JsonSerializer.Serialize(new { username, password }), System.Text.Encoding.UTF8, "application/json");

        // A transport exception here is not logged to tungsten_api_errors and propagates to the
        // caller's catch.
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        string token = string.Empty;
        if (response.IsSuccessStatusCode)
        {
            try
            {
                // A successful response whose body is not JSON or has no token leaves token empty,
                // which takes the failure path below.
                using var doc = JsonDocument.Parse(body);
                token = GetStringProp(doc.RootElement, "Token", "token");
            }
            catch { }
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            var msg = $"Tungsten GenerateToken failed (HTTP {(int)response.StatusCode}): {TruncateText(body, 220)}";
            await LogApiErrorAsync("tungsten_api_errors", url, "POST", (int)response.StatusCode, $"HTTP_{(int)response.StatusCode}", msg, null, body, triggeredBy);
            // The message, holding the status and up to 220 characters of the body, becomes the
            // caller's recorded error text.
            throw new InvalidOperationException(msg);
        }
        return token;
    }
}
