/*
 * Pulls supplier-side invoice and cancellation status for local diesel orders that were placed
 * through an online-linked depot and settles them locally. It loads active intercompany partners,
 * then the local pending orders whose PASTELREF holds the partner's remote order number, and
 * matches the two for each partner. For each partner it first reads the supplier's own dieseltrans
 * table through a sister database connection. It falls back to the supplier's token-protected HTTP
 * API when no database path was taken. Matched invoices go to
 * CompleteIntercompanySettlementAndEmailAsync, and supplier cancellations or orders older than 14
 * days go to CancelLocalIntercompanyDieselOrderAsync. Counts and error texts are folded into one
 * InvoicingOperationResult, while partner labels, the pending count and errors are also written to
 * the shared SyncRunDiagnostics.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Security;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselInvoicingService : IDieselInvoicingService
    {
        /// <summary>
        /// A blank partnerSupplierCode syncs every active partner; otherwise only partners whose
        /// trimmed supplier_code or partner_name equals it. diag is written to as the run goes, so
        /// callers can read PartnerLabel, PendingCount and Errors even when the result message is
        /// short.
        /// </summary>
        private async Task<InvoicingOperationResult> SyncAllPendingIntercompanyOrdersFromSupplierCoreAsync(string partnerSupplierCode, SyncRunDiagnostics diag)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The local connection is opened once and reused for partner lookup, pending orders
            // and every local cancellation in the loops below.
            if (connection.State != System.Data.ConnectionState.Open) connection.Open();

            // Server-level global toggle: pulling all API transactions & invoices
            if (await ApiPullGuard.IsAllApiPullDisabledAsync(connection, null))
            {
                // A disabled global pull is the only early exit reported as a failure; the other
                // early exits below return Success with zero processed.
                return new InvoicingOperationResult
                {
                    Success = false,
                    Message = "Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection.",
                    ProcessedCount = 0
                };
            }
            
            // 1. Check if intercompany_partners table exists
            try
            {
                // Matches the table name case-insensitively within the current schema. If this
                // check itself throws, the catch lets the method carry on to the partner query.
                var tableExists = await connection.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1) 
                    FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_SCHEMA = DATABASE() AND LOWER(TABLE_NAME) = 'intercompany_partners'");
                // Zero means the partners table is absent, which is reported as a successful run
                // with nothing to do.
                if (tableExists == 0)
                {
                    return new InvoicingOperationResult { Success = true, Message = "Table intercompany_partners does not exist yet.", ProcessedCount = 0 };
                }
            }
            catch { /* Ignore schema detection errors */ }

            // 2. Fetch Active Intercompany Partners
            var partnerQuery = @"
                SELECT id, partner_name, supplier_code, client_code, connection_mode, target_database, 
                       api_url, api_key, is_active
                FROM intercompany_partners
                WHERE is_active = 'Y'";
            // The filter value is trimmed before binding and compared against trimmed columns, so
            // stray spaces on either side still match.
            if (!string.IsNullOrWhiteSpace(partnerSupplierCode))
                partnerQuery += " AND (TRIM(supplier_code) = @SupplierCode OR TRIM(partner_name) = @SupplierCode)";
            // Rows come back as Dapper dynamic rows, so column access below is by name and
            // resolved at run time.
            var partners = (await connection.QueryAsync<dynamic>(partnerQuery,
                new { SupplierCode = partnerSupplierCode?.Trim() })).ToList();

            // With a filter applied, zero rows can also mean the given code matched no active
            // partner.
            if (partners.Count == 0)
            {
                return new InvoicingOperationResult { Success = true, Message = "No active intercompany partners configured.", ProcessedCount = 0 };
            }

            // Capture the total number of active partners before any supplier-code filter is applied.
            // This allows us to accurately determine if there is exactly ONE active partner in the system.
            int totalActivePartners = partners.Count;
            // With a filter, partners.Count only counts the matched partners, so the true number
            // of active partners is re-read here; if that read fails the filtered count stands.
            if (!string.IsNullOrWhiteSpace(partnerSupplierCode))
            {
                try
                {
                    // Example: filter "ABC" matches 1 partner but 3 are active, so
                    // totalActivePartners becomes 3 and the single-partner shortcut below stays
                    // off.
                    totalActivePartners = await connection.ExecuteScalarAsync<int>(
                        "SELECT COUNT(1) FROM intercompany_partners WHERE is_active = 'Y';");
                }
                catch { /* Keep current count if read fails */ }
            }

            // Each label falls back from partner_name to supplier_code to the word Partner, and
            // duplicates are dropped before joining with commas.
            diag.PartnerLabel = string.Join(", ", partners
                .Select(p => (string)Convert.ToString(p.partner_name ?? p.supplier_code ?? "Partner"))
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct());

            // 3. Find local pending intercompany diesel orders awaiting supplier invoices in dieseltrans.
            var pendingOrdersQuery = @"
                SELECT dt.ODERNO, dt.ORDERDATE, dt.DEPOTCODE, dt.SUBCODE,
                       TRIM(COALESCE(dt.PASTELREF, '')) AS PASTELREF,
                       dt.ORDERLITER, dt.ORDERAMOUNT, dt.DEPOTPRICE, dt.HORSEREGNO,
                       COALESCE(dt.CANCELORDER, 'N') AS CANCELORDER,
                       COALESCE(dt.INVOICED, 'N') AS INVOICED,
                       dd.DEPOTNAME,
                       COALESCE(NULLIF(TRIM(dd.stsupplier), ''), NULLIF(TRIM(dd.CRECODE), ''), '') AS DepotSupplier,
                       COALESCE(dd.stonlinelink, 'N') AS stonlinelink
                FROM dieseltrans dt
                LEFT OUTER JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                WHERE COALESCE(dd.stonlinelink, 'N') = 'Y'
                  AND (
                      COALESCE(dt.CANCELORDER, 'N') != 'Y'
                      OR (dt.CANCELORDER = 'Y' AND dt.CANCELDATE >= DATE_SUB(CURDATE(), INTERVAL 14 DAY))
                  )
                  AND COALESCE(dt.SINVOICED, 'N') != 'Y'
                  AND TRIM(COALESCE(dt.PASTELREF, '')) != ''
                  AND TRIM(COALESCE(dt.PASTELREF, '')) != '0'
                ORDER BY dt.ODERNO DESC;";

            // Rows are ordered by descending local order number, so the newest orders are settled
            // first within each partner. Besides online-linked depots, the query keeps orders that
            // are not cancelled or were cancelled within 14 days, that have no SINVOICED flag, and
            // that carry a PASTELREF other than blank or 0.
            var pendingOrders = (await connection.QueryAsync<dynamic>(pendingOrdersQuery)).ToList();
            // Returns before any partner is contacted when nothing is waiting.
            if (pendingOrders.Count == 0)
            {
                return new InvoicingOperationResult { Success = true, Message = "No pending intercompany diesel orders awaiting supplier invoices.", ProcessedCount = 0 };
            }

            // processedCount counts settled invoices and cancelledCount counts local
            // cancellations; both feed the final message and the success rule.
            int processedCount = 0;
            int cancelledCount = 0;
            // Collects one readable line per finalized or cancelled order and is returned as
            // GeneratedInvoiceNumbers.
            var finalizedInvoices = new List<string>();
            diag.PendingCount = pendingOrders.Count;
            // partnerErrors is the same list as diag.Errors, so every error added below is visible
            // to the caller through diag as well.
            var partnerErrors = diag.Errors;
            // An order is stale when its date is strictly before this cutoff. Example: today the
            // 20th gives a cutoff of the 6th, so an order dated the 5th is stale and one dated the
            // 6th is not.
            var staleCutoffDate = DateTime.Today.AddDays(-14);

            // 4. Iterate active peer partners and apply pending supplier invoices/cancellations
            foreach (var p in partners)
            {
                string partnerName = Convert.ToString(p.partner_name ?? "Partner");
                // A missing connection_mode defaults to DIRECT_DB, and the value is upper-cased
                // for case-free comparison.
                string connMode = Convert.ToString(p.connection_mode ?? "DIRECT_DB").ToUpperInvariant();
                string targetDb = (Convert.ToString(p.target_database) ?? "").Trim();
                string apiUrl = (Convert.ToString(p.api_url) ?? "").Trim();
                string apiKey = (Convert.ToString(p.api_key) ?? "").Trim();
                string suppCode = (Convert.ToString(p.supplier_code) ?? "").Trim();

                // Match local pending orders that are actually configured for this specific partner/supplier.
                // In Pastel, the depot's physical supplier (stSupplier on diesel_depots matching this partner's code,
                // partner_name, or target_database code) determines which partner owns the order settlement.
                // If there is only ONE active partner, any pending order with an online link (already filtered)
                // is treated as pending supplier settlement for that partner.
                var partnerOrders = pendingOrders.Where(lo => 
                    totalActivePartners == 1 && partners.Count == 1 ||
                    ((Convert.ToString(lo.DepotSupplier) ?? "").Trim() is string ds &&
                     !string.IsNullOrWhiteSpace(ds) &&
                     (string.Equals(ds, suppCode, StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(ds, partnerName, StringComparison.OrdinalIgnoreCase) ||
                      (!string.IsNullOrWhiteSpace(targetDb) && string.Equals(ds, targetDb, StringComparison.OrdinalIgnoreCase))))
                ).ToList();

                // Extract unique linked remote order numbers
                var remoteOrderIds = partnerOrders
                    .Select(lo => { int.TryParse(Convert.ToString(lo.PASTELREF) ?? "", out int id); return id; })
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();

                // A partner with no usable remote order numbers is skipped without contacting it.
                if (remoteOrderIds.Count == 0) continue;

                // Set only once the sister-database query has returned; it decides whether the API
                // fallback runs for this partner.
                bool handledViaPeerDb = false;

                // 4A. Try reading invoice status directly from the supplier's sister database first!
                var (peerConnection, verifiedDatabase, peerSubCode) = await IntercompanyHttpHandlerHelper.ResolveVerifiedPeerDatabaseAsync(
                    _dbConnectionFactory, targetDb, apiUrl, apiKey, connMode);

                // The using declaration disposes the resolved connection at the end of this
                // partner's loop iteration; a null value is allowed by using.
                using var resolvedConn = peerConnection;
                if (!string.IsNullOrWhiteSpace(verifiedDatabase))
                {
                    // A verified name replaces the configured target_database for the sister
                    // connection, log messages and error texts below.
                    targetDb = verifiedDatabase!;
                }

                // If the peer database is not reachable locally AND no API URL is configured,
                // log a clear diagnostic so the operator knows to configure the peer database
                // name in the Intercompany Partners settings, then skip to the next partner.
                if (resolvedConn == null && string.IsNullOrWhiteSpace(apiUrl))
                {
                    // The message tells apart a configured database that could not be verified
                    // from a partner with nothing configured at all.
                    partnerErrors.Add(!string.IsNullOrWhiteSpace(targetDb)
                        ? $"{partnerName}: Could not connect to or verify peer database '{targetDb}'."
                        : $"{partnerName}: No target database or API URL configured.");
                    continue;
                }

                // The resolved connection only signals that the peer database is reachable; the
                // query below runs on a fresh connection created for targetDb.
                if (resolvedConn != null)
                {
                    try
                    {
                        using var sisterConn = _dbConnectionFactory.CreateConnectionForDatabase(targetDb);
                        if (sisterConn.State != System.Data.ConnectionState.Open) sisterConn.Open();

                        // Dapper expands the IN list from the id collection. An empty
                        // RemoteSubCode turns the sub-code filter off, so rows for every sub-code
                        // are returned.
                        var remoteQuery = @"
                            SELECT ODERNO, ORDERDATE, invoicenumber, INVOICEDATE,
                                   COALESCE(INVOICED, 'N') AS INVOICED,
                                   COALESCE(CANCELORDER, 'N') AS CANCELORDER,
                                   CANCELDATE,
                                   COALESCE(INVOICELITERS, 0) AS INVOICELITERS,
                                   COALESCE(ORDERLITER, 0) AS ORDERLITER,
                                   COALESCE(INVOICEPRICE, 0) AS INVOICEPRICE,
                                   COALESCE(DEPOTPRICE, 0) AS DEPOTPRICE,
                                   COALESCE(INVOICEAMOUNT, 0) AS INVOICEAMOUNT,
                                   COALESCE(ORDERAMOUNT, 0) AS ORDERAMOUNT,
                                   COALESCE(ODOREADING, 0) AS ODOREADING,
                                   TRIM(COALESCE(KWSORDER, '')) AS KWSORDER,
                                   TRIM(COALESCE(DRIVERNUMBER, '')) AS DRIVERNUMBER,
                                   TRIM(COALESCE(telegram_slip_path, '')) AS telegram_slip_path
                            FROM dieseltrans
                            WHERE ODERNO IN @RemoteOrderIds
                              AND (@RemoteSubCode = '' OR TRIM(SUBCODE) = @RemoteSubCode);";

                        var remoteOrders = (await sisterConn.QueryAsync<dynamic>(remoteQuery,
                            new { RemoteOrderIds = remoteOrderIds, RemoteSubCode = peerSubCode })).ToList();

                        // Any exception thrown after this point, even while settling a single
                        // order, leaves this true and so stops the API fallback for this partner.
                        handledViaPeerDb = true; // Mark successfully handled via sister DB!

                        // Keyed by trimmed remote order number ignoring case; when several remote
                        // rows share a number, only the first one returned is kept.
                        var peerLookupByOrderNo = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
                        foreach (var ro in remoteOrders)
                        {
                            string roKey = (Convert.ToString(ro.ODERNO) ?? "").Trim();
                            if (!string.IsNullOrWhiteSpace(roKey) && !peerLookupByOrderNo.ContainsKey(roKey))
                            {
                                peerLookupByOrderNo[roKey] = ro;
                            }
                        }

                        foreach (var lo in partnerOrders)
                        {
                            // Convert.ToInt32 throws on a non-numeric ODERNO, which ends this
                            // partner's database path through the catch below.
                            int localOrderNo = Convert.ToInt32(lo.ODERNO);
                            string localPastelRef = (Convert.ToString(lo.PASTELREF) ?? "").Trim();
                            // Defensive skip; the pending query already excludes blank references.
                            if (string.IsNullOrWhiteSpace(localPastelRef)) continue;

                            string localCancel = (Convert.ToString(lo.CANCELORDER) ?? "").Trim().ToUpperInvariant();
                            string localInvoiced = (Convert.ToString(lo.INVOICED) ?? "").Trim().ToUpperInvariant();
                            string localSubCode = (Convert.ToString(lo.SUBCODE) ?? "").Trim();
                            decimal localOrderAmount = Convert.ToDecimal(lo.ORDERAMOUNT ?? 0m);
                            DateTime? localOrderDate = (lo.ORDERDATE is System.DBNull || lo.ORDERDATE == null) ? null : Convert.ToDateTime(lo.ORDERDATE);

                            // Matching is by text, so the local PASTELREF must read exactly like
                            // the remote order number after trimming.
                            if (peerLookupByOrderNo.TryGetValue(localPastelRef, out dynamic? ro))
                            {
                                string remoteCancel = (Convert.ToString(ro.CANCELORDER) ?? "").Trim().ToUpperInvariant();
                                string remoteInvoiced = (Convert.ToString(ro.INVOICED) ?? "").Trim().ToUpperInvariant();
                                string remoteInvNo = (Convert.ToString(ro.invoicenumber) ?? "").Trim();

                                // Settlement needs the remote order to be invoiced, not cancelled
                                // and to carry an invoice number other than blank or 0.
                                if (!string.Equals(remoteCancel, "Y", StringComparison.OrdinalIgnoreCase) && string.Equals(remoteInvoiced, "Y", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(remoteInvNo) && remoteInvNo != "0")
                                {
                                    decimal peerInvoiceLiters = Convert.ToDecimal(ro.INVOICELITERS ?? 0m);
                                    decimal peerOrderLiters = Convert.ToDecimal(ro.ORDERLITER ?? 0m);
                                    decimal peerInvoicePrice = Convert.ToDecimal(ro.INVOICEPRICE ?? 0m);
                                    decimal peerDepotPrice = Convert.ToDecimal(ro.DEPOTPRICE ?? 0m);
                                    decimal peerInvoiceAmount = Convert.ToDecimal(ro.INVOICEAMOUNT ?? ro.ORDERAMOUNT ?? 0m);
                                    DateTime? peerInvDate = (ro.INVOICEDATE is System.DBNull || ro.INVOICEDATE == null) ? null : Convert.ToDateTime(ro.INVOICEDATE);
                                    int? peerOdoReading = (ro.ODOREADING is System.DBNull || ro.ODOREADING == null) ? null : Convert.ToInt32(ro.ODOREADING);
                                    string peerKwsOrder = (ro.KWSORDER is System.DBNull || ro.KWSORDER == null) ? "" : Convert.ToString(ro.KWSORDER);
                                    string peerDriverNumber = (ro.DRIVERNUMBER is System.DBNull || ro.DRIVERNUMBER == null) ? "" : Convert.ToString(ro.DRIVERNUMBER);
                                    string peerTelegramSlipPath = (ro.telegram_slip_path is System.DBNull || ro.telegram_slip_path == null) ? "" : Convert.ToString(ro.telegram_slip_path);
                                    DateTime? peerOrderDate = (ro.ORDERDATE is System.DBNull || ro.ORDERDATE == null) ? null : Convert.ToDateTime(ro.ORDERDATE);

                                    // Invoiced litres win; when the supplier recorded none the
                                    // ordered litres are used instead.
                                    decimal finalFuelingLiters = peerInvoiceLiters > 0m ? peerInvoiceLiters : peerOrderLiters;
                                    // Unit price prefers invoice price, then depot price, then
                                    // amount divided by litres. Example: invoice price 0, depot
                                    // price 0, 500 litres and amount 9000 give 18.
                                    decimal finalUnitPrice = (peerInvoicePrice > 0m) ? peerInvoicePrice : (peerDepotPrice > 0m ? peerDepotPrice : (finalFuelingLiters > 0m ? (peerInvoiceAmount / finalFuelingLiters) : 0m));
                                    // The billed amount is recomputed from litres and unit price
                                    // and rounded to two places, e.g. 480 litres at 21.355 gives
                                    // 10250.40.
                                    decimal finalInvoiceAmount = Math.Round(finalFuelingLiters * finalUnitPrice, 2);

                                    string depotSupplier = (Convert.ToString(lo.DepotSupplier) ?? "").Trim();
                                    // The depot's own supplier code is preferred for settlement;
                                    // the partner's supplier_code is used only when the depot has
                                    // none.
                                    string settlementSupplierCode = !string.IsNullOrWhiteSpace(depotSupplier) ? depotSupplier : suppCode;
                                    // The invoice date falls back to the supplier's order date
                                    // when the remote row has no invoice date.
                                    var res = await CompleteIntercompanySettlementAndEmailAsync(
                                        localOrderNo,
                                        remoteInvoiceNo: remoteInvNo,
                                        litres: finalFuelingLiters,
                                        amount: finalInvoiceAmount,
                                        unitPrice: finalUnitPrice,
                                        supplierCode: settlementSupplierCode,
                                        user: "APIUSER",
                                        odoReading: peerOdoReading,
                                        docketNo: peerKwsOrder,
                                        slipPath: peerTelegramSlipPath,
                                        supplierOrderDate: peerOrderDate,
                                        supplierInvoiceDate: peerInvDate ?? peerOrderDate,
                                        driverNumber: peerDriverNumber
                                    );

                                    // Only successful settlements are counted; a failure is logged
                                    // and recorded per order while the loop moves on to the next
                                    // order.
                                    if (res.Success)
                                    {
                                        processedCount++;
                                        finalizedInvoices.Add($"Order #{localOrderNo} [PASTELREF #{localPastelRef}] (Inv: {remoteInvNo})");
                                        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "Intercompany Auto-Sync: Pulled supplier invoice {InvNo} for local Order #{OrderNo} (PASTELREF #{PastelRef}) from '{TargetDb}'.",
                                            remoteInvNo, localOrderNo, localPastelRef, targetDb);
                                    }
                                    else
                                    {
                                        Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "Intercompany Auto-Sync: Skipped/failed Order #{OrderNo} (PASTELREF #{PastelRef}): {Message}",
                                            localOrderNo, localPastelRef, res.Message);
                                        partnerErrors.Add($"Order #{localOrderNo}: {res.Message}");
                                    }
                                    // A settled or failed settlement never falls through to the
                                    // cancellation or stale checks for the same order.
                                    continue;
                                }

                                // A remote cancellation is only mirrored when the supplier never
                                // invoiced the order.
                                if (string.Equals(remoteCancel, "Y", StringComparison.OrdinalIgnoreCase) && !string.Equals(remoteInvoiced, "Y", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Orders already cancelled or invoiced locally are left alone;
                                    // they can be in the pending list because of the 14-day window
                                    // for recent cancellations.
                                    if (string.Equals(localCancel, "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(localInvoiced, "Y", StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }

                                    DateTime? peerCancelDate = null;
                                    // A cancel date that cannot be converted is left as null and
                                    // does not stop the cancellation.
                                    try {
                                        if (ro.CANCELDATE is not System.DBNull && ro.CANCELDATE != null) peerCancelDate = Convert.ToDateTime(ro.CANCELDATE);
                                    } catch {}

                                    // Cancellation runs on the local connection and uses the local
                                    // sub-code and order amount; only a true return is counted.
                                    bool cancelled = await CancelLocalIntercompanyDieselOrderAsync(connection, localOrderNo, localSubCode, localOrderAmount, peerCancelDate, $"Auto-cancelled Order #{localOrderNo}: supplier '{partnerName}' cancelled peer Order #{localPastelRef}");
                                    if (cancelled)
                                    {
                                        cancelledCount++;
                                        finalizedInvoices.Add($"Order #{localOrderNo} [PASTELREF #{localPastelRef}] (CANCELLED BY SUPPLIER)");
                                    }
                                    continue;
                                }
                            }

                            // Reached when no remote row matched, or the matched row was neither
                            // settled nor cancelled; only open local orders can expire.
                            if (!string.Equals(localCancel, "Y", StringComparison.OrdinalIgnoreCase) && !string.Equals(localInvoiced, "Y", StringComparison.OrdinalIgnoreCase))
                            {
                                if (localOrderDate.HasValue && localOrderDate.Value.Date < staleCutoffDate)
                                {
                                    // Stale orders are cancelled with today's date as the cancel
                                    // date, unlike supplier cancellations which pass the
                                    // supplier's date.
                                    bool cancelled = await CancelLocalIntercompanyDieselOrderAsync(connection, localOrderNo, localSubCode, localOrderAmount, DateTime.Today, $"Auto-cancelled stale (>14 days) un-invoiced intercompany Order #{localOrderNo} (PASTELREF #{localPastelRef})");
                                    if (cancelled)
                                    {
                                        cancelledCount++;
                                        finalizedInvoices.Add($"Order #{localOrderNo} [PASTELREF #{localPastelRef}] (EXPIRED >14 DAYS)");
                                    }
                                }
                            }
                        }
                        // Skips the API fallback once the sister database path has finished for
                        // this partner.
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // When an API URL is configured the error is only logged, and the API
                        // fallback below can still run if the failure came before the remote query
                        // returned.
                        Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Intercompany Auto-Sync error while querying sister database '{TargetDb}' for partner '{PartnerName}': {Message}",
                            targetDb, partnerName, ex.Message);
                        if (string.IsNullOrWhiteSpace(apiUrl))
                        {
                            partnerErrors.Add($"{partnerName} ({targetDb}): {ex.Message}");
                        }
                    }
                }

                // 4B. Fallback Token API mode
                if (!handledViaPeerDb && !string.IsNullOrWhiteSpace(apiUrl))
                {
                    try
                    {
                        // Fetch remote invoice/cancel info from supplier peer API (split requests if > 200 to prevent URL overflow)
                        var remoteLookup = new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.OrdinalIgnoreCase);
                        // Invoiced and cancelled remote orders are kept apart so the matching
                        // below can check them in order: invoice first, then cancellation.
                        var remoteCancelledLookup = new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.OrdinalIgnoreCase);

                        // Any failed chunk turns off stale expiry for this partner, since a
                        // missing order might then just be in the batch that failed.
                        bool allChunksSucceeded = true;
                        // Ids are sent in batches of 200, e.g. 450 ids give three requests of 200,
                        // 200 and 50.
                        for (int i = 0; i < remoteOrderIds.Count; i += 200)
                        {
                            var chunkIds = remoteOrderIds.Skip(i).Take(200);
                            // The request asks for the last 90 days and lists the remote order
                            // numbers as comma-separated text in the query string.
                            string url = apiUrl.TrimEnd('/') + "/api/intercompany/v1/diesel/invoiced-orders?days=90&orderNos=" + string.Join(",", chunkIds);

                            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                            // The same key is sent both as a Bearer token and in the
                            // X-Intercompany-Token header; with no key the request goes
                            // unauthenticated.
                            if (!string.IsNullOrWhiteSpace(apiKey))
                            {
                                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                                req.Headers.Add("X-Intercompany-Token", apiKey);
                            }

                            var resp = await _httpClient.SendAsync(req);
                            // A failed batch is recorded and skipped, but later batches are still
                            // fetched and matched.
                            if (!resp.IsSuccessStatusCode)
                            {
                                allChunksSucceeded = false;
                                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "Intercompany Diesel Token API auto-sync returned HTTP {Status} from '{Partner}'.", (int)resp.StatusCode, partnerName);
                                partnerErrors.Add($"{partnerName}: Supplier API returned HTTP {(int)resp.StatusCode}.");
                                continue;
                            }

                            string json = await resp.Content.ReadAsStringAsync();
                            // The document is disposed at the end of each batch, which is why
                            // elements are cloned before being stored.
                            using var doc = System.Text.Json.JsonDocument.Parse(json);
                            
                            if (doc.RootElement.TryGetProperty("orders", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                            {
                                foreach (var o in arr.EnumerateArray())
                                {
                                    // Only numeric orderNo values are taken; a missing or
                                    // non-numeric one yields 0 and the entry is ignored. A number
                                    // that does not fit an int makes GetInt32 throw, which ends
                                    // this partner's API path.
                                    int oNo = o.TryGetProperty("orderNo", out var oEl) && oEl.ValueKind == System.Text.Json.JsonValueKind.Number ? oEl.GetInt32() : 0;
                                    // Keys are stored as decimal text so they compare with the
                                    // local PASTELREF text; the first entry per number wins.
                                    if (oNo > 0 && !remoteLookup.ContainsKey(oNo.ToString()))
                                    {
                                        remoteLookup[oNo.ToString()] = o.Clone();
                                    }
                                }
                            }

                            if (doc.RootElement.TryGetProperty("cancelledOrders", out var cArr) && cArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                            {
                                foreach (var c in cArr.EnumerateArray())
                                {
                                    int cNo = c.TryGetProperty("orderNo", out var cEl) && cEl.ValueKind == System.Text.Json.JsonValueKind.Number ? cEl.GetInt32() : 0;
                                    if (cNo > 0 && !remoteCancelledLookup.ContainsKey(cNo.ToString()))
                                    {
                                        remoteCancelledLookup[cNo.ToString()] = c.Clone();
                                    }
                                }
                            }
                        }

                        // 2. Cross-match local pending orders using the complete lookup dictionaries
                        foreach (var lo in partnerOrders)
                        {
                            int localOrderNo = Convert.ToInt32(lo.ODERNO);
                            string localPastelRef = (Convert.ToString(lo.PASTELREF) ?? "").Trim();
                            // Mirrors the database path: the reference text is the key into both
                            // lookups built above.
                            if (string.IsNullOrWhiteSpace(localPastelRef)) continue;

                            string localCancel = (Convert.ToString(lo.CANCELORDER) ?? "").Trim().ToUpperInvariant();
                            string localInvoiced = (Convert.ToString(lo.INVOICED) ?? "").Trim().ToUpperInvariant();
                            string localSubCode = (Convert.ToString(lo.SUBCODE) ?? "").Trim();
                            decimal localOrderAmount = Convert.ToDecimal(lo.ORDERAMOUNT ?? 0m);
                            DateTime? localOrderDate = (lo.ORDERDATE is System.DBNull || lo.ORDERDATE == null) ? null : Convert.ToDateTime(lo.ORDERDATE);

                            // --- A. Check if Supplier ORA PEER API HAS THIS LOCAL ORDER FINALIZED ---
                            if (remoteLookup.TryGetValue(localPastelRef, out var ro))
                            {
                                // An invoice number that is blank or 0 lets the order fall through
                                // to the cancellation check.
                                string peerInvNo = ro.TryGetProperty("invoiceNumber", out var iEl) ? (iEl.GetString() ?? "").Trim() : "";
                                if (!string.IsNullOrWhiteSpace(peerInvNo) && peerInvNo != "0")
                                {
                                    // GetDecimal throws when a present property is not a JSON
                                    // number, which sends control to the partner-level catch and
                                    // stops matching for this partner.
                                    decimal peerInvoiceLiters = ro.TryGetProperty("invoiceLiters", out var ilEl) ? ilEl.GetDecimal() : 0m;
                                    decimal peerOrderLiters = ro.TryGetProperty("orderLiter", out var olEl) ? olEl.GetDecimal() : 0m;
                                    decimal peerInvoicePrice = ro.TryGetProperty("invoicePrice", out var ipEl) ? ipEl.GetDecimal() : 0m;
                                    decimal peerDepotPrice = ro.TryGetProperty("depotPrice", out var dpEl) ? dpEl.GetDecimal() : 0m;
                                    decimal peerInvoiceAmount = ro.TryGetProperty("invoiceAmount", out var iaEl) ? iaEl.GetDecimal() : 0m;
                                    decimal peerOrderAmount = ro.TryGetProperty("orderAmount", out var oaEl) ? oaEl.GetDecimal() : 0m;
                                    // The odometer reading is kept only when it is a JSON number;
                                    // any other kind becomes null.
                                    int? peerOdoReading = ro.TryGetProperty("odoReading", out var odEl) && odEl.ValueKind == System.Text.Json.JsonValueKind.Number ? odEl.GetInt32() : null;
                                    string peerKwsOrder = ro.TryGetProperty("kwsOrder", out var kwsEl) ? kwsEl.GetString() : "";
                                    string peerDriverNumber = ro.TryGetProperty("driverNumber", out var drvEl) ? drvEl.GetString() : "";
                                    string peerTelegramSlipPath = ro.TryGetProperty("telegramSlipPath", out var tsEl) ? tsEl.GetString() : "";
                                    DateTime? peerOrderDate = null;
                                    // Dates are parsed with DateTime.TryParse under the current
                                    // culture; text it cannot parse leaves the date null.
                                    if (ro.TryGetProperty("orderDate", out var odtEl) && odtEl.ValueKind == System.Text.Json.JsonValueKind.String && DateTime.TryParse(odtEl.GetString(), out var odt))
                                        peerOrderDate = odt;
                                    DateTime? peerInvoiceDate = null;
                                    if (ro.TryGetProperty("invoiceDate", out var idtEl) && idtEl.ValueKind == System.Text.Json.JsonValueKind.String && DateTime.TryParse(idtEl.GetString(), out var idt))
                                        peerInvoiceDate = idt;

                                    decimal finalFuelingLiters = peerInvoiceLiters > 0m ? peerInvoiceLiters : peerOrderLiters;
                                    // Unlike the database path, a zero invoice amount falls back
                                    // to the order amount before the unit price is derived.
                                    decimal finalFuelingAmount = peerInvoiceAmount > 0m ? peerInvoiceAmount : peerOrderAmount;
                                    // Example: no invoice or depot price, 400 litres and an order
                                    // amount of 7600 give a unit price of 19 and an invoice amount
                                    // of 7600.00.
                                    decimal finalUnitPrice = (peerInvoicePrice > 0m) ? peerInvoicePrice : (peerDepotPrice > 0m ? peerDepotPrice : (finalFuelingLiters > 0m ? (finalFuelingAmount / finalFuelingLiters) : 0m));
                                    decimal finalInvoiceAmount = Math.Round(finalFuelingLiters * finalUnitPrice, 2);

                                    string depotSupplier = (Convert.ToString(lo.DepotSupplier) ?? "").Trim();
                                    string settlementSupplierCode = !string.IsNullOrWhiteSpace(depotSupplier) ? depotSupplier : suppCode;
                                    var res = await CompleteIntercompanySettlementAndEmailAsync(
                                        localOrderNo,
                                        remoteInvoiceNo: peerInvNo,
                                        litres: finalFuelingLiters,
                                        amount: finalInvoiceAmount,
                                        unitPrice: finalUnitPrice,
                                        supplierCode: settlementSupplierCode,
                                        user: "APIUSER",
                                        odoReading: peerOdoReading,
                                        docketNo: peerKwsOrder,
                                        slipPath: peerTelegramSlipPath,
                                        supplierOrderDate: peerOrderDate,
                                        supplierInvoiceDate: peerInvoiceDate ?? peerOrderDate,
                                        driverNumber: peerDriverNumber
                                    );

                                    if (res.Success)
                                    {
                                        processedCount++;
                                        finalizedInvoices.Add($"Order #{localOrderNo} [PASTELREF #{localPastelRef}] (Inv: {peerInvNo})");
                                    }
                                    else
                                    {
                                        // API-path results are not logged per order; only the
                                        // error list records failures here.
                                        partnerErrors.Add($"Order #{localOrderNo}: {res.Message}");
                                    }
                                    continue;
                                }
                            }

                            // --- B. Check if Supplier ORA PEER API HAS THIS LOCAL ORDER CANCELLED ---
                            if (remoteCancelledLookup.TryGetValue(localPastelRef, out var roc))
                            {
                                if (string.Equals(localCancel, "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(localInvoiced, "Y", StringComparison.OrdinalIgnoreCase))
                                {
                                    continue; // Already cancelled or finalized locally
                                }

                                DateTime? peerCancelDate = null;
                                // The supplier's cancel date is kept only when it is a parsable
                                // string; otherwise null is passed on.
                                if (roc.TryGetProperty("cancelDate", out var cdtEl) && cdtEl.ValueKind == System.Text.Json.JsonValueKind.String && DateTime.TryParse(cdtEl.GetString(), out var cdt))
                                    peerCancelDate = cdt;

                                bool cancelled = await CancelLocalIntercompanyDieselOrderAsync(connection, localOrderNo, localSubCode, localOrderAmount, peerCancelDate, $"Auto-cancelled Order #{localOrderNo}: supplier '{partnerName}' cancelled peer Order #{localPastelRef}");
                                if (cancelled)
                                {
                                    cancelledCount++;
                                    finalizedInvoices.Add($"Order #{localOrderNo} [PASTELREF #{localPastelRef}] (CANCELLED BY SUPPLIER)");
                                }
                                continue;
                            }

                            // --- C. STALE SAFETY FALLBACK: Expire >14-day un-invoiced intercompany orders ---
                            // If the supplier peer API successfully responded and this REMOTE order number is absent from
                            // BOTH the finalized (invoiced) and cancelled arrays, but is still waiting locally in PENDING 
                            // status, it means the supplier deleted or abandoned their side of this order!
                            if (allChunksSucceeded && !string.Equals(localCancel, "Y", StringComparison.OrdinalIgnoreCase) && !string.Equals(localInvoiced, "Y", StringComparison.OrdinalIgnoreCase))
                            {
                                if (localOrderDate.HasValue && localOrderDate.Value.Date < staleCutoffDate)
                                {
                                    bool cancelled = await CancelLocalIntercompanyDieselOrderAsync(connection, localOrderNo, localSubCode, localOrderAmount, DateTime.Today, $"Auto-cancelled stale (>14 days) un-invoiced intercompany Order #{localOrderNo} (PASTELREF #{localPastelRef})");
                                    if (cancelled)
                                    {
                                        cancelledCount++;
                                        finalizedInvoices.Add($"Order #{localOrderNo} [PASTELREF #{localPastelRef}] (EXPIRED >14 DAYS)");
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // One exception ends the API path for this partner only; the foreach
                        // carries on with the next partner.
                        Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Intercompany Token API Auto-Sync error for partner '{PartnerName}': {Message}", partnerName, ex.Message);
                        partnerErrors.Add($"{partnerName}: {ex.Message}");
                    }
                }
            }

            // Settlements and cancellations are reported together as the processed count.
            int totalProcessed = processedCount + cancelledCount;
            string resultMsg;
            // Success messages take precedence; errors appear in the message only when nothing was
            // settled or cancelled.
            if (processedCount > 0 && cancelledCount > 0)
            {
                resultMsg = $"Successfully pulled and finalized {processedCount} intercompany diesel order(s) and cancelled {cancelledCount} order(s).";
            }
            else if (processedCount > 0)
            {
                resultMsg = $"Successfully pulled and finalized {processedCount} intercompany diesel order(s) from supplier via PASTELREF.";
            }
            else if (cancelledCount > 0)
            {
                resultMsg = $"Propagated {cancelledCount} intercompany diesel cancellation(s) from supplier.";
            }
            else if (partnerErrors.Count > 0)
            {
                resultMsg = "Intercompany diesel sync encountered an error: " + string.Join(" | ", partnerErrors);
            }
            else
            {
                resultMsg = "Intercompany diesel sync completed. No newly finalized supplier invoices were found.";
            }

            // Success is true when anything was processed or no errors occurred, e.g. 3 processed
            // with 2 errors is true, while 0 processed with 1 error is false.
            return new InvoicingOperationResult
            {
                Success = totalProcessed > 0 || partnerErrors.Count == 0,
                ProcessedCount = totalProcessed,
                GeneratedInvoiceNumbers = finalizedInvoices,
                Message = resultMsg
            };
        }
    }
}
