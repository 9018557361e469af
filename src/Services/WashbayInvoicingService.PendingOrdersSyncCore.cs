/*
 * Brings local washbay orders placed with intercompany partners in line with the supplier side, by
 * settling or cancelling them. It checks a global pull switch and the partner table first. It then
 * loads the active partners, optionally narrowed to one supplier code, and every pending local
 * order with a numeric remote reference in PASTELREF. For each partner, the orders whose depot
 * supplier matches are read back from a verified peer database or, failing that, from the
 * partner's HTTP API. Invoiced rows are settled, remote cancellations and orders older than 14
 * days are cancelled, and the results are folded into one result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Linq;
using Dapper;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Models;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class WashbayInvoicingService : IWashbayInvoicingService
    {
        /// <summary>
        /// An empty or whitespace partnerSupplierCode means all active partners. The method writes
        /// diag as it runs (PartnerLabel, PendingCount, Errors), so the caller can read it even
        /// when the result is not a success.
        /// </summary>
        private async Task<WashbayInvoicingOperationResult> SyncAllPendingIntercompanyWashbayOrdersFromSupplierCoreAsync(string partnerSupplierCode, SyncRunDiagnostics diag)
        {
            var result = new WashbayInvoicingOperationResult();
            using var connection = _dbConnectionFactory.CreateConnection();
            // This one local connection is reused by the pull guard, every local query, and each
            // settlement and cancellation call below.
            if (connection.State != ConnectionState.Open) connection.Open();

            // GLOBAL ALL-API PULL GUARD
            if (await ApiPullGuard.IsAllApiPullDisabledAsync(connection))
            {
                // When pulls are disabled, the run is reported as a failure with zero processed,
                // before any schema or partner query runs.
                result.Success = false;
                result.Message = "Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection.";
                result.ProcessedCount = 0;
                return result;
            }

            try
            {
                // The lookup is limited to the current database by DATABASE(), and the lower-case
                // comparison lets a differently cased table name still match.
                var tableCheckSql = @"
                    SELECT COUNT(1) 
                    FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_SCHEMA = DATABASE() AND LOWER(TABLE_NAME) = 'intercompany_partners'";
                int tableCount = 0;
                try
                {
                    // A missing table ends the run as a success with nothing processed. If the
                    // lookup itself throws, the empty catch lets the run go on, and the partner
                    // query below decides the outcome.
                    tableCount = await connection.ExecuteScalarAsync<int>(tableCheckSql);
                    if (tableCount == 0)
                    {
                        result.Success = true;
                        result.Message = "Table intercompany_partners does not exist yet.";
                        result.ProcessedCount = 0;
                        return result;
                    }
                }
                catch { }

                // This stays false when the column lookup throws, so the partner query then uses
                // the narrower select.
                bool hasWashbaySuppCol = false;
                try
                {
                    var colCheckSql = @"
                    SELECT COUNT(1)
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_SCHEMA = DATABASE()
                      AND LOWER(TABLE_NAME) = 'intercompany_partners'
                      AND LOWER(COLUMN_NAME) = 'washbay_supplier_code';";
                    int colCount = await connection.ExecuteScalarAsync<int>(colCheckSql);
                    hasWashbaySuppCol = colCount > 0;
                }
                catch { }

                // Without the column, an empty string is selected under the same alias, so
                // washbay_supplier_code is present on every dynamic row and reads as blank.
                string washbaySuppSelect = hasWashbaySuppCol ? "washbay_supplier_code," : "'' AS washbay_supplier_code,";
                string partnerSqlSelect = $@"
                SELECT id, partner_name, supplier_code, {washbaySuppSelect} client_code, connection_mode, target_database, 
                       api_url, api_key, is_active
                FROM intercompany_partners
                WHERE is_active = 'Y'";

                if (!string.IsNullOrWhiteSpace(partnerSupplierCode))
                {
                    // The trimmed filter value is compared with the trimmed washbay supplier code,
                    // supplier code or partner name, so "ABC " matches a partner whose
                    // supplier_code is "ABC".
                    partnerSqlSelect += hasWashbaySuppCol
                        ? " AND (TRIM(COALESCE(washbay_supplier_code, '')) = @SupplierCode OR TRIM(COALESCE(supplier_code, '')) = @SupplierCode OR TRIM(COALESCE(partner_name, '')) = @SupplierCode)"
                        : " AND (TRIM(COALESCE(supplier_code, '')) = @SupplierCode OR TRIM(COALESCE(partner_name, '')) = @SupplierCode)";
                }

                var partners = (await connection.QueryAsync(partnerSqlSelect, new { SupplierCode = partnerSupplierCode?.Trim() })).ToList();

                if (!partners.Any())
                {
                    result.Success = true;
                    result.Message = "No active intercompany partners configured.";
                    result.ProcessedCount = 0;
                    return result;
                }

                // With a filter applied, partners.Count is the filtered count, so the true number
                // of active partners is queried separately. That total drives the single-partner
                // shortcut in the order match below. If the count query throws, the filtered count
                // stays.
                int totalActivePartners = partners.Count;
                if (!string.IsNullOrWhiteSpace(partnerSupplierCode))
                {
                    try
                    {
                        int actCount = await connection.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM intercompany_partners WHERE is_active = 'Y';");
                        totalActivePartners = actCount;
                    }
                    catch { }
                }

                // Each label falls back from partner name to washbay supplier code to supplier
                // code to "Partner". The labels are de-duplicated and comma-joined, so two rows
                // both named "North" give just "North".
                diag.PartnerLabel = string.Join(", ", partners.Select(p => Convert.ToString(p.partner_name ?? p.washbay_supplier_code ?? p.supplier_code ?? "Partner")).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());

                // Pending means all of the following: the depot is flagged for an online link, the
                // order has no SINVOICED "Y", and PASTELREF is neither blank nor "0". The order
                // must also be either not cancelled or cancelled within the last 14 days. The list
                // is read once and shared by every partner below.
                string pendingSql = @"
                SELECT dt.ORDERNO, dt.ORDERDATE, dt.DEPOTCODE, dt.SUBCODE, dt.stsuborderno,
                       TRIM(COALESCE(dt.PASTELREF, '')) AS PASTELREF,
                       dt.AMOUNT, dt.DEPOTPRICE, dt.HORSEREGNO, dt.FLEETNO,
                       COALESCE(dt.CANCELORDER, 'N') AS CANCELORDER,
                       COALESCE(dt.CINVOICED, 'N') AS CINVOICED,
                       d.DEPOTNAME, COALESCE(d.st_supplier, '') AS DepotSupplier
                FROM washbaytrans dt
                LEFT OUTER JOIN washbay_depots d ON dt.DEPOTCODE = d.DEPOTCODE
                WHERE COALESCE(d.st_onlinelink, 'N') = 'Y'
                  AND (
                      COALESCE(dt.CANCELORDER, 'N') != 'Y'
                      OR (dt.CANCELORDER = 'Y' AND dt.CANCELDATETIME >= DATE_SUB(CURDATE(), INTERVAL 14 DAY))
                  )
                  AND COALESCE(dt.SINVOICED, 'N') != 'Y'
                  AND TRIM(COALESCE(dt.PASTELREF, '')) != ''
                  AND TRIM(COALESCE(dt.PASTELREF, '')) != '0'
                ORDER BY dt.ORDERNO DESC;";

                // When partners exist but no order is pending, the run ends here as a success.
                var pendingOrders = (await connection.QueryAsync(pendingSql)).ToList();

                if (!pendingOrders.Any())
                {
                    result.Success = true;
                    result.Message = "No pending washbay orders awaiting supplier invoices.";
                    result.ProcessedCount = 0;
                    return result;
                }

                int processedCount = 0;
                int cancelledCount = 0;
                var finalizedInvoices = new List<string>();
                // These counters and finalizedInvoices accumulate across all partners.
                // partnerErrors is the same list object as diag.Errors, so every error added below
                // reaches the caller.
                diag.PendingCount = pendingOrders.Count;
                var partnerErrors = diag.Errors;
                // This is a date-only cutoff: an order dated 15 days ago is stale, while one dated
                // exactly 14 days ago is not.
                DateTime staleCutoffDate = DateTime.Today.AddDays(-14);

                foreach (dynamic partner in partners)
                {
                    // A null connection_mode defaults to DIRECT_DB. It is upper-cased and only
                    // passed on to the peer resolver.
                    string connectionMode = Convert.ToString(partner.connection_mode ?? "DIRECT_DB").ToUpperInvariant();
                    string targetDb = Convert.ToString(partner.target_database ?? "").Trim();
                    string apiUrl = Convert.ToString(partner.api_url ?? "").Trim();
                    string apiKey = Convert.ToString(partner.api_key ?? "").Trim();
                    string partnerName = Convert.ToString(partner.partner_name ?? "Partner");
                    string suppCode = Convert.ToString(partner.supplier_code ?? "").Trim();
                    string wbSuppCode = Convert.ToString(partner.washbay_supplier_code ?? "").Trim();
                    // The washbay supplier code wins over the general supplier code when both are
                    // set. This value is used at settlement when an order's depot has no supplier
                    // of its own.
                    string effectivePartnerSuppCode = !string.IsNullOrWhiteSpace(wbSuppCode) ? wbSuppCode : suppCode;

                    var partnerOrders = pendingOrders.Where(lo =>
                    {
                        // Shortcut: when exactly one partner is active overall and it is the one
                        // loaded, every pending order goes to it, even orders whose depot has no
                        // supplier set.
                        if (totalActivePartners == 1 && partners.Count == 1) return true;

                        // Otherwise, an order belongs to this partner only if its depot supplier
                        // equals, ignoring case, the washbay supplier code, supplier code, partner
                        // name or target database name. An order matching several partners is
                        // checked against each of them.
                        string depotSupplier = Convert.ToString(lo.DepotSupplier)?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(depotSupplier)) return false;

                        if (!string.IsNullOrWhiteSpace(wbSuppCode) && string.Equals(depotSupplier, wbSuppCode, StringComparison.OrdinalIgnoreCase)) return true;
                        if (!string.IsNullOrWhiteSpace(suppCode) && string.Equals(depotSupplier, suppCode, StringComparison.OrdinalIgnoreCase)) return true;
                        if (string.Equals(depotSupplier, partnerName, StringComparison.OrdinalIgnoreCase)) return true;
                        if (!string.IsNullOrWhiteSpace(targetDb) && string.Equals(depotSupplier, targetDb, StringComparison.OrdinalIgnoreCase)) return true;
                        return false;
                    }).ToList();

                    // Only PASTELREF values that parse as positive integers are kept. For example,
                    // "00123" gives 123, while "A12" or "0" is dropped; duplicates collapse to one
                    // id.
                    var remoteOrderIds = partnerOrders
                        .Select(lo =>
                        {
                            string remoteRef = Convert.ToString(lo.PASTELREF)?.Trim() ?? "";
                            return int.TryParse(remoteRef, out int id) ? id : 0;
                        })
                        .Where(id => id > 0)
                        .Distinct()
                        .ToList();

                    // A partner with no matching orders is skipped without any remote call and
                    // without an error.
                    if (!remoteOrderIds.Any()) continue;

                    // This is set only once the peer query has returned. It stops the HTTP branch
                    // from also running for this partner.
                    bool handledViaPeerDb = false;

                    // The peer path is tried when a target database is set, or when both an API
                    // URL and a key are present.
                    if (!string.IsNullOrWhiteSpace(targetDb) || (!string.IsNullOrWhiteSpace(apiUrl) && !string.IsNullOrWhiteSpace(apiKey)))
                    {
                        // The resolver gives a null connection when no peer database could be
                        // verified. effectiveRemoteSubCode narrows remote rows to one SUBCODE, and
                        // an empty value switches that filter off in the query.
                        var (peerConn, resolvedDb, effectiveRemoteSubCode) = await IntercompanyHttpHandlerHelper.ResolveVerifiedPeerDatabaseAsync(_dbConnectionFactory, targetDb, apiUrl, apiKey, connectionMode);

                        if (peerConn != null)
                        {
                            // The peer connection is disposed when this block ends, whether it
                            // finished, fell through to the API, or threw.
                            using (peerConn)
                            {
                                try
                                {
                                    // Dapper expands the IN @RemoteOrderIds list into one
                                    // parameter per id.
                                    var peerInvoiceSql = @"
                                    SELECT ORDERNO, CINVNO, CINVDATE,
                                           COALESCE(CINVOICED, 'N') AS CINVOICED,
                                           CINVEXCL, CINVVAT, CINVINCL,
                                           AMOUNT, DEPOTPRICE,
                                           COALESCE(CANCELORDER, 'N') AS CANCELORDER,
                                           CANCELDATETIME
                                    FROM washbaytrans
                                    WHERE ORDERNO IN @RemoteOrderIds
                                      AND (@RemoteSubCode = '' OR TRIM(SUBCODE) = @RemoteSubCode);";
                                    var peerInvoices = (await peerConn.QueryAsync(peerInvoiceSql, new { RemoteOrderIds = remoteOrderIds, RemoteSubCode = effectiveRemoteSubCode })).ToList();
                                    handledViaPeerDb = true;

                                    // Only the first peer row per order number is kept, so
                                    // duplicate remote rows cannot settle one order twice.
                                    var peerLookupByOrderNo = new Dictionary<int, dynamic>();
                                    foreach (var inv in peerInvoices)
                                    {
                                        int orderNo = Convert.ToInt32(inv.ORDERNO);
                                        if (orderNo > 0 && !peerLookupByOrderNo.ContainsKey(orderNo))
                                        {
                                            peerLookupByOrderNo[orderNo] = inv;
                                        }
                                    }

                                    foreach (var localOrder in partnerOrders)
                                    {
                                        int localOrderNo = Convert.ToInt32(localOrder.ORDERNO);
                                        string remoteRef = Convert.ToString(localOrder.PASTELREF)?.Trim() ?? "";
                                        // Orders whose PASTELREF is not numeric were never sent to
                                        // the peer, so they are skipped here too.
                                        if (!int.TryParse(remoteRef, out int remoteId)) continue;

                                        string localCancelFlag = Convert.ToString(localOrder.CANCELORDER)?.Trim() ?? "N";
                                        string localInvoiced = Convert.ToString(localOrder.CINVOICED)?.Trim() ?? "N";
                                        DateTime? localOrderDate = ParseNullableDate(localOrder.ORDERDATE);

                                        // The lookup key is the remote number parsed from
                                        // PASTELREF, not the local ORDERNO.
                                        if (peerLookupByOrderNo.TryGetValue(remoteId, out dynamic? peerInv))
                                        {
                                            string peerCancelFlag = peerInv != null ? (Convert.ToString(peerInv.CANCELORDER)?.Trim() ?? "N") : "N";
                                            string peerInvoiced = peerInv != null ? (Convert.ToString(peerInv.CINVOICED)?.Trim() ?? "N") : "N";
                                            string peerInvNo = peerInv != null ? (Convert.ToString(peerInv.CINVNO)?.Trim() ?? "") : "";

                                            // A peer row counts as invoiced only when it is not
                                            // cancelled there, its CINVOICED is "Y", and its
                                            // invoice number is neither blank nor "0".
                                            if (!string.Equals(peerCancelFlag, "Y", StringComparison.OrdinalIgnoreCase) && string.Equals(peerInvoiced, "Y", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(peerInvNo) && peerInvNo != "0")
                                            {
                                                // The amount is the first non-null of CINVEXCL,
                                                // AMOUNT and DEPOTPRICE, then 0. A stored CINVEXCL
                                                // of zero is kept as zero, because only null moves
                                                // on to the next column.
                                                decimal invoiceAmount = Convert.ToDecimal(peerInv.CINVEXCL ?? peerInv.AMOUNT ?? peerInv.DEPOTPRICE ?? 0m);
                                                DateTime? invoiceDate = ParseNullableDate(peerInv.CINVDATE);
                                                // VAT and inclusive totals are passed only when the
                                                // peer holds them; otherwise null goes to the
                                                // settlement call.
                                                decimal? providedVat = peerInv.CINVVAT != null ? Convert.ToDecimal(peerInv.CINVVAT) : null;
                                                decimal? providedIncl = peerInv.CINVINCL != null ? Convert.ToDecimal(peerInv.CINVINCL) : null;
                                                string depotSupp = Convert.ToString(localOrder.DepotSupplier)?.Trim() ?? "";
                                                // The depot's own supplier wins; the partner-level
                                                // code is used only when the depot has none.
                                                string invSupplierCode = string.IsNullOrWhiteSpace(depotSupp) ? effectivePartnerSuppCode : depotSupp;

                                                var settleRes = await CompleteIntercompanySettlementAndEmailAsync(localOrderNo, peerInvNo, invoiceAmount, invSupplierCode, "APIUSER", connection, invoiceDate, providedVat, providedIncl);
                                                // A failed settlement is logged and added to the
                                                // partner errors, but the remaining orders are still
                                                // processed.
                                                if (settleRes.Success)
                                                {
                                                    processedCount++;
                                                    finalizedInvoices.Add($"Washbay #{localOrderNo} (Inv: {peerInvNo})");
                                                    _logger.LogInformation("Intercompany Washbay Auto-Sync: Pulled supplier washbay invoice {InvNo} for local order #{OrderNo} (PASTELREF={RemoteId}) from '{TargetDb}'.", peerInvNo, localOrderNo, remoteId, resolvedDb);
                                                }
                                                else
                                                {
                                                    _logger.LogWarning("Intercompany Washbay Auto-Sync: Skipped/failed local washbay order #{OrderNo}: {Message}", localOrderNo, settleRes.Message);
                                                    partnerErrors.Add($"Order #{localOrderNo}: {settleRes.Message}");
                                                }
                                                // Whether or not settlement succeeded, an invoiced
                                                // peer row never reaches the stale-order check.
                                                continue;
                                            }
                                            else if (string.Equals(peerCancelFlag, "Y", StringComparison.OrdinalIgnoreCase) && !string.Equals(peerInvoiced, "Y", StringComparison.OrdinalIgnoreCase))
                                            {
                                                // A peer cancellation is applied only to a local
                                                // order that is neither cancelled nor CINVOICED "Y"
                                                // locally. Otherwise the order is left as it is.
                                                if (string.Equals(localCancelFlag, "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(localInvoiced, "Y", StringComparison.OrdinalIgnoreCase)) continue;

                                                DateTime? cDate = ParseNullableDate(peerInv?.CANCELDATETIME);
                                                bool cancelSuccess = await CancelLocalIntercompanyWashbayOrderAsync(connection, localOrderNo, cDate);
                                                if (cancelSuccess)
                                                {
                                                    cancelledCount++;
                                                    finalizedInvoices.Add($"Washbay #{localOrderNo} [PASTELREF #{remoteId}] (CANCELLED BY SUPPLIER)");
                                                }
                                                // A cancellation that returns false adds no error
                                                // entry; the order is simply not counted.
                                                continue;
                                            }
                                        }

                                        // This is reached when the peer has no row for the order,
                                        // or a row that is neither invoiced nor an uninvoiced
                                        // cancellation. An open local order older than the cutoff
                                        // is then cancelled with the current time. Orders without
                                        // a parseable date are never expired.
                                        if (!string.Equals(localCancelFlag, "Y", StringComparison.OrdinalIgnoreCase) && !string.Equals(localInvoiced, "Y", StringComparison.OrdinalIgnoreCase) && localOrderDate.HasValue)
                                        {
                                            if (localOrderDate.Value.Date < staleCutoffDate)
                                            {
                                                bool cancelStale = await CancelLocalIntercompanyWashbayOrderAsync(connection, localOrderNo, DateTime.Now);
                                                if (cancelStale)
                                                {
                                                    cancelledCount++;
                                                    finalizedInvoices.Add($"Washbay #{localOrderNo} [PASTELREF #{remoteId}] (EXPIRED >14 DAYS)");
                                                }
                                            }
                                        }
                                    }
                                    // Once the peer path completes, the rest of this partner's
                                    // iteration, including the HTTP branch, is skipped.
                                    continue;
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "Error during peer DB washbay auto-sync from sister database '{TargetDb}'", resolvedDb);
                                    // Without an API URL, the error is recorded and the partner is
                                    // abandoned. With an API URL, control leaves the catch. If the
                                    // throw came before the query returned, handledViaPeerDb is
                                    // still false and the HTTP branch takes over.
                                    if (string.IsNullOrWhiteSpace(apiUrl))
                                    {
                                        partnerErrors.Add(partnerName + ": " + ex.Message);
                                        continue;
                                    }
                                }
                            }
                        }

                        // This is reached when no peer connection was verified or the peer path
                        // threw. Partners without an API URL end here with an error.
                        if (string.IsNullOrWhiteSpace(apiUrl))
                        {
                            partnerErrors.Add($"{partnerName}: " + (!string.IsNullOrWhiteSpace(targetDb) ? $"Could not connect to or verify peer database '{targetDb}'." : "No target database or API URL configured."));
                            continue;
                        }
                    }

                    // Partners with neither a target database nor an API URL never entered the
                    // peer block, so they are rejected here.
                    if (string.IsNullOrWhiteSpace(targetDb) && string.IsNullOrWhiteSpace(apiUrl))
                    {
                        partnerErrors.Add($"{partnerName}: No target database or API URL configured.");
                        continue;
                    }

                    // This is also reached with an API URL but no key, in which case requests go
                    // out without auth headers.
                    if (!handledViaPeerDb && !string.IsNullOrWhiteSpace(apiUrl))
                    {
                        try
                        {
                            var peerByOrderNo = new Dictionary<int, JsonElement>();
                            var cancelledByOrderNo = new Dictionary<int, JsonElement>();
                            bool allChunksSucceeded = true;

                            // Ids are sent in chunks of 100, so 250 ids give three requests of
                            // 100, 100 and 50.
                            for (int i = 0; i < remoteOrderIds.Count; i += 100)
                            {
                                var chunk = remoteOrderIds.Skip(i).Take(100);
                                string chunkQs = string.Join(",", chunk);
                                // Each request asks for a 90-day window plus the chunk's order
                                // numbers as a comma list.
                                string url = apiUrl.TrimEnd('/') + $"/api/intercompany/v1/washbays/invoiced-orders?days=90&orderNos={chunkQs}";

                                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                                if (!string.IsNullOrWhiteSpace(apiKey))
                                {
                                    // The same key is sent twice, once as a Bearer token and once
                                    // as X-Intercompany-Token.
                                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                                    req.Headers.Add("X-Intercompany-Token", apiKey);
                                }
                                var resp = await _httpClient.SendAsync(req);
                                // A failed chunk records an error and moves on to the next chunk.
                                // Clearing allChunksSucceeded turns off stale expiry for this
                                // partner, so orders missing only because of a failed request are
                                // not cancelled.
                                if (!resp.IsSuccessStatusCode)
                                {
                                    allChunksSucceeded = false;
                                    _logger.LogWarning("Intercompany Washbay Token API auto-sync returned HTTP {Status} from '{Partner}'.", (int)resp.StatusCode, partnerName);
                                    partnerErrors.Add($"{partnerName}: Supplier API returned HTTP {(int)resp.StatusCode}.");
                                    continue;
                                }

                                var raw = await resp.Content.ReadAsStringAsync();
                                // A body that is not valid JSON throws into the partner-level
                                // catch, which ends this partner with the exception message.
                                using var doc = JsonDocument.Parse(raw);

                                // Invoiced orders arrive under "orders" and cancellations under
                                // "cancelledOrders". Entries without a positive numeric orderNo
                                // are ignored, and the first entry per number wins.
                                if (doc.RootElement.TryGetProperty("orders", out var ordersArr) && ordersArr.ValueKind == JsonValueKind.Array)
                                {
                                    foreach (var item in ordersArr.EnumerateArray())
                                    {
                                        int orderNo = item.TryGetProperty("orderNo", out var oNoEl) && oNoEl.ValueKind == JsonValueKind.Number
                                            ? oNoEl.GetInt32()
                                            : 0;
                                        // Clone detaches the element so it stays usable after this
                                        // chunk's JsonDocument is disposed.
                                        if (orderNo > 0 && !peerByOrderNo.ContainsKey(orderNo)) peerByOrderNo[orderNo] = item.Clone();
                                    }
                                }

                                if (doc.RootElement.TryGetProperty("cancelledOrders", out var cancelledOrdersArr) && cancelledOrdersArr.ValueKind == JsonValueKind.Array)
                                {
                                    foreach (var item in cancelledOrdersArr.EnumerateArray())
                                    {
                                        int orderNo = item.TryGetProperty("orderNo", out var oNoEl) && oNoEl.ValueKind == JsonValueKind.Number
                                            ? oNoEl.GetInt32()
                                            : 0;
                                        if (orderNo > 0 && !cancelledByOrderNo.ContainsKey(orderNo)) cancelledByOrderNo[orderNo] = item.Clone();
                                    }
                                }
                            }

                            foreach (var localOrder in partnerOrders)
                            {
                                // Here remoteId holds the local ORDERNO and localOrderNo holds the
                                // parsed PASTELREF. Lookups below use localOrderNo, while
                                // settlement and cancellation calls use remoteId.
                                int remoteId = Convert.ToInt32(localOrder.ORDERNO);
                                string localOrderRef = Convert.ToString(localOrder.PASTELREF)?.Trim() ?? "";
                                if (!int.TryParse(localOrderRef, out int localOrderNo)) continue;

                                string localCancelFlag = Convert.ToString(localOrder.CANCELORDER)?.Trim() ?? "N";
                                string localInvoiced = Convert.ToString(localOrder.CINVOICED)?.Trim() ?? "N";
                                DateTime? localOrderDate = ParseNullableDate(localOrder.ORDERDATE);

                                if (peerByOrderNo.TryGetValue(localOrderNo, out var inv))
                                {
                                    // A missing invoiceNumber gives "". GetString throws on a
                                    // value that is neither a string nor null, which sends this
                                    // partner to the catch below.
                                    string resolvedInvNo = inv.TryGetProperty("invoiceNumber", out var invNoEl) ? (invNoEl.GetString() ?? "").Trim() : "";
                                    // An entry with a blank or "0" invoice number is not settled.
                                    // It falls through to the cancellation and stale checks.
                                    if (!string.IsNullOrWhiteSpace(resolvedInvNo) && resolvedInvNo != "0")
                                    {
                                        decimal invoiceExclValue = inv.TryGetProperty("invoiceExcl", out var exclEl) && exclEl.ValueKind == JsonValueKind.Number ? exclEl.GetDecimal() : 0m;
                                        decimal amountValue = inv.TryGetProperty("amount", out var amtEl) && amtEl.ValueKind == JsonValueKind.Number ? amtEl.GetDecimal() : 0m;
                                        decimal depotPriceValue = inv.TryGetProperty("depotPrice", out var depEl) && depEl.ValueKind == JsonValueKind.Number ? depEl.GetDecimal() : 0m;
                                        // The amount is the first positive of invoiceExcl, amount
                                        // and depotPrice. For example, 0, 150 and 120 give 150,
                                        // and all three missing give 0.
                                        decimal invExcl = invoiceExclValue > 0m ? invoiceExclValue : (amountValue > 0m ? amountValue : depotPriceValue);

                                        DateTime? invDate = ReadJsonNullableDate(inv, "invoiceDate");
                                        decimal? providedVat = ReadJsonNullableDecimal(inv, "invoiceVat");
                                        decimal? providedIncl = ReadJsonNullableDecimal(inv, "invoiceIncl");

                                        string depotSupp = Convert.ToString(localOrder.DepotSupplier)?.Trim() ?? "";
                                        // The depot supplier wins over the partner-level code, the
                                        // same rule the peer path uses.
                                        string invSupplierCode = string.IsNullOrWhiteSpace(depotSupp) ? effectivePartnerSuppCode : depotSupp;

                                        var settleRes = await CompleteIntercompanySettlementAndEmailAsync(remoteId, resolvedInvNo, invExcl, invSupplierCode, "APIUSER", connection, invDate, providedVat, providedIncl);
                                        if (settleRes.Success)
                                        {
                                            processedCount++;
                                            finalizedInvoices.Add($"Washbay #{remoteId} (Inv: {resolvedInvNo})");
                                            _logger.LogInformation("Intercompany Washbay Token API Auto-Sync: Pulled supplier washbay invoice {InvNo} for local order #{OrderNo} (PASTELREF={RemoteId}) from '{Partner}'.", resolvedInvNo, remoteId, localOrderNo, partnerName);
                                        }
                                        else
                                        {
                                            _logger.LogWarning("Intercompany Washbay Token API Auto-Sync: Skipped/failed local washbay order #{OrderNo}: {Message}", remoteId, settleRes.Message);
                                            partnerErrors.Add($"Order #{remoteId}: {settleRes.Message}");
                                        }
                                        continue;
                                    }
                                }

                                // A listed supplier cancellation is applied only to an order that
                                // is open and not CINVOICED locally. Either way, the order stops
                                // here.
                                if (cancelledByOrderNo.TryGetValue(localOrderNo, out var cItem))
                                {
                                    if (!string.Equals(localCancelFlag, "Y", StringComparison.OrdinalIgnoreCase) && !string.Equals(localInvoiced, "Y", StringComparison.OrdinalIgnoreCase))
                                    {
                                        DateTime? cDate = ReadJsonNullableDate(cItem, "cancelDateTime");
                                        bool cancelSuccess = await CancelLocalIntercompanyWashbayOrderAsync(connection, remoteId, cDate);
                                        if (cancelSuccess)
                                        {
                                            cancelledCount++;
                                            finalizedInvoices.Add($"Washbay #{remoteId} [PASTELREF #{localOrderNo}] (CANCELLED BY SUPPLIER)");
                                        }
                                    }
                                    continue;
                                }
                                else if (allChunksSucceeded && !string.Equals(localCancelFlag, "Y", StringComparison.OrdinalIgnoreCase) && !string.Equals(localInvoiced, "Y", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Expiry runs only when every chunk succeeded and the order
                                    // was in neither list, or was listed without a usable invoice
                                    // number. Undated orders are never expired.
                                    if (localOrderDate.HasValue && localOrderDate.Value.Date < staleCutoffDate)
                                    {
                                        bool cancelStale = await CancelLocalIntercompanyWashbayOrderAsync(connection, remoteId, DateTime.Now);
                                        if (cancelStale)
                                        {
                                            cancelledCount++;
                                            finalizedInvoices.Add($"Washbay #{remoteId} [PASTELREF #{localOrderNo}] (EXPIRED >14 DAYS)");
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error during Token API washbay auto-sync from '{Partner}'", partnerName);
                            partnerErrors.Add($"{partnerName}: {ex.Message}");
                        }
                    }
                }

                // Settlements and cancellations count together, so 3 settled and 2 cancelled
                // report a ProcessedCount of 5.
                int successCount = processedCount + cancelledCount;
                // The run succeeds if anything was done or nothing failed. For example, 1
                // settlement with 2 partner errors still reports success.
                result.Success = successCount > 0 || partnerErrors.Count == 0;
                result.ProcessedCount = successCount;
                result.GeneratedInvoiceNumbers = finalizedInvoices;
                // Messages are chosen in this order: both counts, invoices only, cancellations
                // only, joined errors, then no match. Errors appear in the message only when
                // nothing was settled or cancelled.
                if (processedCount > 0 && cancelledCount > 0)
                {
                    result.Message = $"Successfully synchronized {processedCount} washbay invoice(s) and propagated {cancelledCount} cancellation(s).";
                }
                else if (processedCount > 0)
                {
                    result.Message = $"Successfully synchronized and finalized {processedCount} intercompany washbay order(s).";
                }
                else if (cancelledCount > 0)
                {
                    result.Message = $"Propagated {cancelledCount} intercompany washbay cancellation(s) from supplier.";
                }
                else if (partnerErrors.Count > 0)
                {
                    result.Message = "Intercompany washbay sync encountered an error: " + string.Join(" | ", partnerErrors);
                }
                else
                {
                    // This is reached when pending orders existed but nothing was settled or
                    // cancelled and no error was recorded, including when no partner had matching
                    // orders.
                    result.Message = "No matching finalized washbay invoices found on supplier systems.";
                }

                return result;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
        }
    }
}
