/*
 * Pulls dispensed fuel transactions from the FMS API for the client accounts configured in the
 * database, and hands each usable transaction to the shared settlement step for its matching order
 * row. One connection is opened at the start and used for the whole run: configuration reads,
 * order lookups, settlement and the final run record. The run obtains a token from the token
 * endpoint, then posts once per client account row to the postback endpoint. It parses each JSON
 * reply, screens every record through several guards, and passes the survivors to
 * SettleDispensedOrderAsync. Every exit except the master-disabled check goes through
 * FinalizePullRunAsync, which receives the result, the start time and the collected client
 * numbers.
 */
using System.Data;
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Polly;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    // ===========================================================================
    // FUEL PROVIDER PULL SERVICE
    // Pulls dispensed fuel transactions from the FMS Fuel System API (apino = 2)
    // and settles the matching open orders.
    // ===========================================================================
    public partial class FuelProviderPullService : IFuelProviderPullService
    {
        /// <summary>
        /// triggerType and triggeredBy are only passed through to logging and finalisation.
        /// Failures are collected in result.Errors rather than thrown, so the caller always gets a
        /// result.
        /// </summary>
        public async Task<FuelProviderPullResultDto> PullFmsAsync(
            string triggerType,
            string? triggeredBy,
            CancellationToken cancellationToken)
        {
            // Local time, captured once so that every FinalizePullRunAsync call reports the same
            // start for this run.
            var startedAt = DateTime.Now;
            var result = CreateResult("FMS", "FMS_INVOICE_PULL", 2);
            // Collects the API user and each distinct client account number, for reporting in the
            // finalised run.
            var clientNos = new List<string>();
            using IDbConnection db = OpenConnection();
            // Runs before the master-disabled check, so that check can rely on the tables
            // existing.
            await EnsureTablesExistAsync(db);

            // When this returns true, the result is returned without calling FinalizePullRunAsync.
            if (await CheckMasterDisabledAsync(db, result, triggerType, triggeredBy, startedAt)) return result;

            // Any exception not caught by the inner handlers lands in the outer catch, and the run
            // is still finalised at the end of the method.
            try
            {
                // Pull API Config from apiservers where apino = 2
                dynamic? apiCfg = await db.QueryFirstOrDefaultAsync("SELECT * FROM apiservers WHERE apino = 2 LIMIT 1;");
                // If the apiservers row is missing, apiCfg is null and every field falls back to
                // an empty string. The base URL then comes from the "Fms" external setting or the
                // literal default.
                string baseUrl = NormalizeBaseUrl(Convert.ToString(apiCfg?.apiurl ?? ""), ExternalApiUrl("Fms", "https://fmssolutions.systems"));
                string authUser = DecryptSafe(Convert.ToString(apiCfg?.apiuser ?? ""));
                string authPass = DecryptSafe(Convert.ToString(apiCfg?.apipassword ?? ""));
                // Unlike the credentials and account, the order prefix is read as plain text and
                // only trimmed.
                string orderPrefix = Convert.ToString(apiCfg?.apiorderprefix ?? "").Trim();
                string accountNumber = DecryptSafe(Convert.ToString(apiCfg?.apiaccount ?? ""));

                if (!string.IsNullOrWhiteSpace(authUser))
                    clientNos.Add(authUser);

                // Counts orders at FMS-linked depots from the last 365 days that are uninvoiced on
                // either flag and not cancelled. The count is reported, and otherwise only decides
                // whether missing configuration counts as an error.
                int openOrders = await db.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*)
                    FROM dieseltrans d
                    INNER JOIN diesel_depots dd ON dd.DEPOTCODE = d.DEPOTCODE
                    WHERE COALESCE(dd.fmsonlinelink, 'N') = 'Y'
                      AND (COALESCE(d.SINVOICED, 'N') = 'N' OR COALESCE(d.INVOICED, 'N') = 'N')
                      AND COALESCE(d.CANCELORDER, 'N') != 'Y'
                      AND d.ORDERDATE >= @Cutoff;",
                    new { Cutoff = DateTime.Today.AddDays(-365) });

                result.OpenOrdersChecked = openOrders;

                // Each apiserverschild row is one client account to poll, processed in ascending
                // subcontractorno order.
                var childRows = (await db.QueryAsync("SELECT * FROM apiserverschild WHERE apiserverno = 2 ORDER BY subcontractorno ASC;")).ToList();
                if (childRows.Count == 0 && !string.IsNullOrWhiteSpace(accountNumber))
                {
                    // Without child rows, the account number from apiservers becomes a single
                    // in-memory row. IsSynthetic keeps the loop from writing lastrundate for it.
                    childRows.Add(new { apiserverno = 2, subcontractorno = "999999", apiaccountno = accountNumber, subsregno = "", IsSynthetic = true });
                }

                // With no open orders, missing configuration ends the run quietly, with no error
                // recorded.
                if (string.IsNullOrWhiteSpace(authUser) || string.IsNullOrWhiteSpace(authPass) || childRows.Count == 0)
                {
                    if (openOrders > 0)
                        result.Errors.Add("FMS Fuel System (apino = 2) credentials or client account rows (apiserverschild) are not configured.");

                    return await FinalizePullRunAsync(db, result, "FMS Fuel System", triggerType, triggeredBy, startedAt, clientNos);
                }

                // The Unix seconds and a 10-character random string act as a per-request nonce
                // pair. For a user "u", a timestamp "123" and a random "ABC" the Base64 input is
                // "u:123:ABC".
                var timestampUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string apiRandOne = timestampUnix.ToString(CultureInfo.InvariantCulture);
                string apiRandTwo = GenerateRandomAlphanumeric(10);

                var combined = $"{authUser}:{apiRandOne}:{apiRandTwo}";
                var basicAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes(combined));

                // 1. Authenticate Token via POST /api_tokenid.php
                string tokenUrl = $"{baseUrl}/api_tokenid.php";
                string authId = "";
                string text = "";

                // The token request sends the user, password, both nonce values and their Base64
                // combination as form fields.
                using (var req = new HttpRequestMessage(HttpMethod.Post, tokenUrl))
                {
                    req.Content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["ApiUserName"] = authUser,
                        ["ApiPwordAuth"] = authPass,
                        ["ApiRandOne"] = apiRandOne,
                        ["ApiRandTwo"] = apiRandTwo,
                        ["ApiBasicAuth"] = basicAuth
                    });
                    using var resp = await _httpClient.SendAsync(req, cancellationToken);
                    text = (await resp.Content.ReadAsStringAsync(cancellationToken)).Trim();

                    // A non-success status stops the whole run: no client can be polled without a
                    // token.
                    if (!resp.IsSuccessStatusCode)
                    {
                        var failMsg = $"FMS token request failed (HTTP {(int)resp.StatusCode}): {TruncateText(text, 240)}";
                        result.Errors.Add(failMsg);
                        await LogApiErrorAsync("fms_api_errors", tokenUrl, "POST", (int)resp.StatusCode, "AUTH_FAIL", failMsg, null, text, triggeredBy);
                        return await FinalizePullRunAsync(db, result, "FMS Fuel System", triggerType, triggeredBy, startedAt, clientNos);
                    }
                }

                // A successful HTTP reply can still lack a token. That case is logged with a 401
                // code even though the server returned success.
                authId = ExtractFmsToken(text);
                if (string.IsNullOrWhiteSpace(authId))
                {
                    var tokenFail = $"FMS token authentication rejected: {TruncateText(text, 240)}";
                    result.Errors.Add(tokenFail);
                    await LogApiErrorAsync("fms_api_errors", tokenUrl, "POST", 401, "INVALID_TOKEN_RESP", tokenFail, null, text, triggeredBy);
                    return await FinalizePullRunAsync(db, result, "FMS Fuel System", triggerType, triggeredBy, startedAt, clientNos);
                }

                // Resolved once per run and used as the last supplier choice for every settled
                // transaction.
                string fallbackSupplier = await ResolveFallbackSupplierAsync(db, 2);

                foreach (var row in childRows)
                {
                    // Cancellation is only checked between clients, so a client already in
                    // progress is finished. A request cancelled mid-flight throws into the
                    // per-client catch below and is recorded as an error.
                    if (cancellationToken.IsCancellationRequested) break;
                    string clientNo = Convert.ToString(row.apiaccountno ?? "").Trim();
                    string subcontractorNo = Convert.ToString(row.subcontractorno ?? "").Trim();
                    string clientAcc = Convert.ToString(row.subsregno ?? "").Trim();
                    bool synthetic = false;
                    // Database rows carry no IsSynthetic member, or one that does not convert. The
                    // empty catch leaves such rows as real rows.
                    try { synthetic = Convert.ToBoolean(row.IsSynthetic); } catch { }

                    // Rows without an account number are skipped without touching lastrundate.
                    if (string.IsNullOrWhiteSpace(clientNo)) continue;

                    if (!clientNos.Contains(clientNo, StringComparer.OrdinalIgnoreCase))
                        clientNos.Add(clientNo);

                    string postbackUrl = $"{baseUrl}/api_postback.php";
                    string responseText = "";

                    // Failures here only skip the current client; the remaining clients are still
                    // polled with the same token.
                    try
                    {
                        using var req = new HttpRequestMessage(HttpMethod.Post, postbackUrl);
                        req.Content = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            ["ApiUserName"] = authUser,
                            ["ApiAuthId"] = authId,
                            ["ApiClientNo"] = clientNo
                        });

                        using var resp = await _httpClient.SendAsync(req, cancellationToken);
                        responseText = (await resp.Content.ReadAsStringAsync(cancellationToken)).Trim();

                        if (!resp.IsSuccessStatusCode)
                        {
                            var pbFail = $"FMS postback failed for client '{clientNo}' (HTTP {(int)resp.StatusCode}): {TruncateText(responseText, 240)}";
                            result.Errors.Add(pbFail);
                            await LogApiErrorAsync("fms_api_errors", postbackUrl, "POST", (int)resp.StatusCode, "POSTBACK_HTTP", pbFail, clientNo, responseText, triggeredBy);
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        var exMsg = $"FMS postback exception for client '{clientNo}': {ex.Message}";
                        result.Errors.Add(exMsg);
                        await LogApiErrorAsync("fms_api_errors", postbackUrl, "POST", null, "EXCEPTION", exMsg, clientNo, ex.ToString(), triggeredBy);
                        continue;
                    }

                    // An empty response or "norecords" only updates lastrundate.
                    bool isNoRecords = string.IsNullOrWhiteSpace(responseText) ||
                        responseText.Contains("norecords", StringComparison.OrdinalIgnoreCase);
                    if (isNoRecords)
                    {
                        if (!synthetic && !string.IsNullOrWhiteSpace(subcontractorNo))
                        {
                            await db.ExecuteAsync(
                                "UPDATE apiserverschild SET lastrundate = NOW() WHERE apiserverno = 2 AND subcontractorno = @SubNo;",
                                new { SubNo = subcontractorNo });
                        }
                        continue;
                    }

                    // Parse JSON
                    string cleanedText = StripFmsPrefixIfJson(responseText);
                    JsonDocument docObj;
                    try
                    {
                        // A parse failure is logged with status 200 because the HTTP call itself
                        // succeeded.
                        docObj = JsonDocument.Parse(cleanedText);
                    }
                    catch (Exception ex)
                    {
                        var jsMsg = $"FMS postback returned invalid JSON for client '{clientNo}': {ex.Message}";
                        result.Errors.Add(jsMsg);
                        await LogApiErrorAsync("fms_api_errors", postbackUrl, "POST", 200, "JSON_PARSE", jsMsg, clientNo, responseText, triggeredBy);
                        continue;
                    }

                    // The JsonDocument is disposed once all items and the lastrundate update are
                    // done. Elements taken from it are only used inside this block.
                    using (docObj)
                    {
                        JsonElement rootElem = docObj.RootElement;
                        // An object root is unwrapped only when one of the listed properties holds
                        // an array. Any other shape falls through to the array check.
                        if (rootElem.ValueKind == JsonValueKind.Object)
                        {
                            if (TryGetProp(rootElem, out JsonElement dataA, "data", "records", "transactions", "items"))
                            {
                                if (dataA.ValueKind == JsonValueKind.Array)
                                    rootElem = dataA;
                            }
                        }

                        // A reply that is neither an array nor a wrapped array is skipped without
                        // updating lastrundate.
                        if (rootElem.ValueKind != JsonValueKind.Array) continue;

                        foreach (var item in rootElem.EnumerateArray())
                        {
                            // Counts every record received, including ones the guards below skip.
                            result.FetchedCount++;

                            // SUMAORDERNO starts with the order prefix. Strip it to get the ODERNO column match.
                            string rawOrderNo = GetStringProp(item, "SUMAORDERNO", "sumaorderno", "OrderNo", "CustomerRef");
                            // The prefix match ignores case. With prefix "TX", "tx 1234" becomes
                            // "1234" and then 1234.
                            if (!string.IsNullOrWhiteSpace(orderPrefix) && rawOrderNo.StartsWith(orderPrefix, StringComparison.OrdinalIgnoreCase))
                            {
                                rawOrderNo = rawOrderNo.Substring(orderPrefix.Length).Trim();
                            }

                            // Blank, non-numeric, zero or negative order numbers are dropped
                            // without an error entry.
                            if (!int.TryParse(rawOrderNo, out int orderNoInt) || orderNoInt <= 0) continue;

                            // The lookup is by order number alone. Unlike the open-order count, it
                            // does not require an FMS-linked depot, and the left join leaves the
                            // depot columns null when no depot matches.
                            var existing = await db.QueryFirstOrDefaultAsync<dynamic>(
                                @"
                                SELECT d.*, dd.fmssupplier, dd.fmsonlinelink
                                FROM dieseltrans d
                                LEFT JOIN diesel_depots dd ON dd.DEPOTCODE = d.DEPOTCODE
                                WHERE d.ODERNO = @OrderNo
                                LIMIT 1;",
                                new { OrderNo = orderNoInt });

                            if (existing is null) continue;

                            // Guard flags
                            string supplierInvoicedFlag = Convert.ToString(existing?.SINVOICED ?? "N")?.Trim().ToUpperInvariant() == "Y" ? "Y" : "N";
                            string invoicedFlag = Convert.ToString(existing?.INVOICED ?? "N")?.Trim().ToUpperInvariant() == "Y" ? "Y" : "N";

                            // Any flag value other than "Y" counts as "N". A record is skipped
                            // only when both the supplier and client invoice flags are set.
                            if (supplierInvoicedFlag == "Y" && invoicedFlag == "Y") continue;

                            // CANCELORDER Guard
                            string cancelOrder = Convert.ToString(existing?.CANCELORDER ?? "N")?.Trim().ToUpperInvariant() == "Y" ? "Y" : "N";

                            // CANCELDATE Time-bound Guard
                            if (cancelOrder == "Y")
                            {
                                // Cancelled orders are still settled if cancelled within the last
                                // seven days. Cancelled exactly seven days ago passes, eight days
                                // ago is skipped, and a null cancel date is always skipped.
                                DateTime? cancelDt = existing.CANCELDATE != null ? Convert.ToDateTime(existing.CANCELDATE) : null;
                                if (!cancelDt.HasValue || cancelDt.Value.Date < DateTime.Today.AddDays(-7))
                                {
                                    continue;
                                }
                            }

                            // Reg verification
                            string posRegno = NormalizeReg(GetStringProp(item, "REGNO", "regno", "Registration"));
                            string ordRegNo = NormalizeReg(Convert.ToString(existing?.HORSEREGNO ?? "") ?? "");
                            // The order's reg with the client account's subsregno appended. A
                            // reply reg such as "ABC123" plus "X1" therefore also matches an order
                            // reg of "ABC123".
                            string existingRegKey = NormalizeReg(Convert.ToString(existing.HORSEREGNO ?? "") + clientAcc);

                            // A mismatch is only raised when both registrations are present; a
                            // blank reg on either side lets the record through.
                            if (!string.IsNullOrWhiteSpace(posRegno) && !string.IsNullOrWhiteSpace(ordRegNo) &&
                                !string.Equals(posRegno, ordRegNo, StringComparison.OrdinalIgnoreCase) &&
                                !string.Equals(posRegno, existingRegKey, StringComparison.OrdinalIgnoreCase))
                            {
                                result.Errors.Add($"Order #{orderNoInt}: FMS registration '{posRegno}' does not match order vehicle '{ordRegNo}'.");
                                continue;
                            }

                            decimal posLitres = GetDecimalProp(item, "LITRESUSED", "litresused", "Litres") ?? 0m;
                            decimal posCost = GetDecimalProp(item, "CLIENTCOST", "clientcost", "TotalCost", "Amount") ?? 0m;

                            // Zero or missing litres means nothing has been dispensed yet. The
                            // record is counted as pending and left for a later run.
                            if (posLitres <= 0m)
                            {
                                result.PendingCount++;
                                continue;
                            }

                            string fmsOrderNo = GetStringProp(item, "FMSORDERNO", "fmsorderno", "InvoiceNo");
                            string odoStr = GetStringProp(item, "ODOREADING", "odoreading", "Odometer");
                            // Only the text after the last colon is kept, so "ODO:12345" becomes
                            // "12345". NumberStyles.Any also accepts "12,345" as 12345.
                            if (odoStr.Contains(':')) odoStr = odoStr.Substring(odoStr.LastIndexOf(':') + 1).Trim();
                            int? odoReading = int.TryParse(odoStr, NumberStyles.Any, CultureInfo.InvariantCulture, out int parsedOdo) ? parsedOdo : null;
                            DateTime? fillDate = ParseFlexibleDate(GetStringProp(item, "TRANDATE", "trandate", "ORDERDATE"));

                            string supName = Convert.ToString(existing.fmssupplier ?? "").Trim();
                            string creRaw = Convert.ToString(existing.CRE_CODE ?? "").Trim();
                            // The supplier is the depot's FMS supplier if set, otherwise the
                            // order's CRE_CODE, otherwise the run-wide fallback.
                            string pName = FirstNonEmpty(supName, creRaw, fallbackSupplier);
                            // With a cost of 500 over 200 litres the unit cost is 2.5000. A zero
                            // or missing cost sends null for both unit and total cost.
                            decimal? unitCost = posCost > 0 ? Math.Round(posCost / posLitres, 4) : null;
                            // The FMS order number is preferred as the reference, otherwise the
                            // local order number. It is used both as the remote reference and as
                            // the raw CRE invoice number.
                            string remRef = FirstNonEmpty(fmsOrderNo, orderNoInt.ToString());

                            await SettleDispensedOrderAsync(
                                db,
                                existing,
                                result,
                                providerKey: "FMS",
                                apiNo: 2,
                                providerDisplayName: "FMS Fuel System",
                                remoteRef: remRef,
                                supplierCode: pName,
                                creInvNoRaw: remRef,
                                pastelRefOverride: null,
                                dispensedLitres: posLitres,
                                apiUnitCost: unitCost,
                                apiTotalCost: posCost > 0 ? posCost : (decimal?)null,
                                apiOdo: odoReading,
                                apiFillDate: fillDate);
                        }

                        // Update lastrundate
                        if (!synthetic && !string.IsNullOrWhiteSpace(subcontractorNo))
                        {
                            // Written after the whole array is processed, whatever happened to the
                            // individual records, and never for the synthetic row.
                            await db.ExecuteAsync(
                                "UPDATE apiserverschild SET lastrundate = NOW() WHERE apiserverno = 2 AND subcontractorno = @SubNo;",
                                new { SubNo = subcontractorNo });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions caught here abandon any clients not yet polled; the results gathered
                // so far are still finalised below.
                _logger.LogError(ex, "Unexpected error during FMS Fuel System pull.");
                result.Errors.Add("Unexpected FMS pull error: " + ex.Message);
            }

            // Normal completion, cancellation and unexpected failure all finalise here with the
            // same start time and the client numbers collected so far.
            return await FinalizePullRunAsync(db, result, "FMS Fuel System", triggerType, triggeredBy, startedAt, clientNos);
        }
    }
}
