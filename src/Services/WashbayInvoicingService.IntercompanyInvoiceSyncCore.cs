/*
 * Pulls the supplier-side state of a local intercompany washbay order and applies it locally,
 * either by settling an invoice or by cancelling the order. The local order gives the remote order
 * number in PASTELREF and a depot supplier code, which picks the active intercompany partner. The
 * partner's peer database is tried first through IntercompanyHttpHandlerHelper, and the partner's
 * token API is used when there is no peer connection, the peer row is missing or the peer query
 * throws. A match is handed to CompleteIntercompanySettlementAndEmailAsync or
 * CancelLocalIntercompanyWashbayOrderAsync along with the single local connection opened here.
 * Failures come back as a WashbayInvoicingOperationResult, because the outer catch turns any
 * exception into a failed result.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Extensions.Http;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Helpers;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class WashbayInvoicingService : IWashbayInvoicingService
    {
        /// <summary>
        /// orderNo is the local ORDERNO. The returned result carries it on every path, and Success
        /// is true only after a settlement by the helper or a successful local cancellation.
        /// </summary>
        private async Task<WashbayInvoicingOperationResult> SyncInterCompanyWashbayInvoiceCoreAsync(int orderNo)
        {
            var result = new WashbayInvoicingOperationResult { OrderNo = orderNo };

            try
            {
                using (var conn = _dbConnectionFactory.CreateConnection())
                {
                    // The connection is opened only when it is not already open, so the queries
                    // below and the helpers that receive conn all run on an open connection.
                    if (conn.State != System.Data.ConnectionState.Open)
                        conn.Open();

                    // 0. Check global Pull All API transactions & invoices toggle
                    bool isAllDisabled = await ApiPullGuard.IsAllApiPullDisabledAsync(conn);
                    // The toggle is checked before any order or partner lookup, so when pulling is
                    // disabled nothing is read from the order tables or the partner, and nothing
                    // is changed.
                    if (isAllDisabled)
                    {
                        result.Success = false;
                        result.Message = "Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection.";
                        return result;
                    }

                    // 1. Load the local washbay order to find SUBCODE, DEPOTCODE and the remote orderNo stored in PASTELREF.
                    var dtRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT dt.ORDERNO, dt.PASTELREF, dt.DEPOTCODE, dt.SUBCODE, dt.CINVOICED, dt.SINVOICED,
                           COALESCE(dt.CANCELORDER, 'N') AS CANCELORDER,
                           d.DEPOTNAME, COALESCE(d.st_supplier, '') AS st_supplier
                    FROM washbaytrans dt
                    LEFT JOIN washbay_depots d ON d.DEPOTCODE = dt.DEPOTCODE
                    WHERE dt.ORDERNO = @OrderNo LIMIT 1;", new { OrderNo = orderNo });

                    // Because the depot join is a LEFT JOIN, an order whose depot is missing still
                    // returns a row, with st_supplier coming back as an empty string.
                    if (dtRow == null)
                    {
                        result.Success = false;
                        result.Message = $"Washbay order #{orderNo} was not found.";
                        return result;
                    }

                    // The value is trimmed before parsing, so " 1234 " gives remote order 1234,
                    // while null, blank, "0", "-5" or non-numeric text all stop here with the same
                    // message.
                    string remoteOrderNoStr = dtRow.PASTELREF?.ToString()?.Trim();
                    if (string.IsNullOrWhiteSpace(remoteOrderNoStr) || remoteOrderNoStr == "0" || !int.TryParse(remoteOrderNoStr, out int remoteOrderNo) || remoteOrderNo <= 0)
                    {
                        result.Success = false;
                        result.Message = $"Washbay order #{orderNo} does not have a supplier order number in PASTELREF.";
                        return result;
                    }

                    // The local flags are trimmed but not upper-cased, so only an exact "Y" counts
                    // as locally cancelled or invoiced in the checks below.
                    string stSupplier = dtRow.st_supplier?.ToString()?.Trim() ?? "";
                    string localCancel = dtRow.CANCELORDER?.ToString()?.Trim() ?? "N";
                    string localCInvoiced = dtRow.CINVOICED?.ToString()?.Trim() ?? "N";

                    // 2. Resolve destination partner
                    var partner = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT id, partner_name, supplier_code, washbay_supplier_code, client_code, connection_mode, target_database, api_url, api_key, is_active
                    FROM intercompany_partners
                    WHERE is_active = 'Y'
                      AND (TRIM(COALESCE(washbay_supplier_code, '')) = @StSupplier
                           OR TRIM(COALESCE(supplier_code, '')) = @StSupplier 
                           OR TRIM(COALESCE(client_code, '')) = @StSupplier 
                           OR TRIM(COALESCE(partner_name, '')) = @StSupplier 
                           OR TRIM(COALESCE(target_database, '')) = @StSupplier)
                    LIMIT 1;", new { StSupplier = stSupplier });

                    // When nothing matched, a single active partner is used as the default, more
                    // than one active partner fails as ambiguous, and zero active partners falls
                    // through to the null check below. A blank st_supplier can already match in
                    // the query above any partner that has one of the compared columns blank.
                    if (partner == null)
                    {
                        int cnt = await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM intercompany_partners WHERE is_active = 'Y';");
                        if (cnt == 1)
                        {
                            partner = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT id, partner_name, supplier_code, washbay_supplier_code, client_code, connection_mode, target_database, api_url, api_key, is_active
                            FROM intercompany_partners
                            WHERE is_active = 'Y'
                            LIMIT 1;");
                        }
                        else if (cnt > 1)
                        {
                            result.Success = false;
                            result.Message = "Multiple active intercompany partners exist; depot supplier '" + stSupplier + "' did not match a specific partner.";
                            return result;
                        }
                    }

                    if (partner == null)
                    {
                        result.Success = false;
                        result.Message = "No active intercompany partner configured for supplier '" + stSupplier + "'.";
                        return result;
                    }

                    // A null connection_mode becomes DIRECT_DB. The mode is only passed on to the
                    // peer resolver here and does not choose a branch in this method.
                    string connectionMode = (partner.connection_mode ?? "DIRECT_DB").ToString().ToUpperInvariant();
                    string targetDb = (partner.target_database ?? "").ToString().Trim();
                    string apiUrl = (partner.api_url ?? "").ToString().Trim();
                    string apiKey = (partner.api_key ?? "").ToString().Trim();
                    string partnerWashSupp = (partner.washbay_supplier_code ?? "").ToString().Trim();
                    string partnerSupp = (partner.supplier_code ?? "").ToString().Trim();
                    // The supplier code used for settlement is taken from the depot's st_supplier,
                    // then the partner's washbay_supplier_code, then supplier_code, then the
                    // literal "INTERCOMPANY". For example, a blank st_supplier with
                    // washbay_supplier_code "WB01" gives "WB01".
                    string resolvedSupp = !string.IsNullOrWhiteSpace(stSupplier)
                        ? stSupplier
                        : (!string.IsNullOrWhiteSpace(partnerWashSupp) ? partnerWashSupp : (!string.IsNullOrWhiteSpace(partnerSupp) ? partnerSupp : "INTERCOMPANY"));

                    // ── 3. Try Direct Database mode first (if target_database is configured) ──
                    if (!string.IsNullOrWhiteSpace(targetDb) || (!string.IsNullOrWhiteSpace(apiUrl) && !string.IsNullOrWhiteSpace(apiKey)))
                    {
                        // The peer step runs only when a target database is set or both an API URL
                        // and key are set. A null connection skips straight to the token API step,
                        // and resDec becomes the SUBCODE filter, where an empty value turns the
                        // filter off in the SQL.
                        var (peerConn, resolvedDb, resDec) = await IntercompanyHttpHandlerHelper.ResolveVerifiedPeerDatabaseAsync(
                            _dbConnectionFactory, targetDb, apiUrl, apiKey, connectionMode);
                        if (peerConn != null)
                        {
                            // The using disposes the peer connection on every exit from this
                            // block, including the early returns inside the try.
                            using (peerConn)
                            {
                                try
                                {
                                    var peerRow = await peerConn.QueryFirstOrDefaultAsync<dynamic>(@"
                                    SELECT ORDERNO, CINVOICED, CINVNO, CINVDATE, CINVEXCL, CINVVAT, CINVINCL, AMOUNT, DEPOTPRICE,
                                           COALESCE(CANCELORDER, 'N') AS CANCELORDER, CANCELDATETIME
                                    FROM washbaytrans
                                    WHERE ORDERNO = @RemoteOrderNo
                                      AND (@RemoteSubCode = '' OR TRIM(SUBCODE) = @RemoteSubCode)
                                    LIMIT 1;", new { RemoteOrderNo = remoteOrderNo, RemoteSubCode = resDec });

                                    // A missing peer row is final only when there is no API URL.
                                    // With an API URL, control drops through to the token API
                                    // step.
                                    if (peerRow == null && string.IsNullOrWhiteSpace(apiUrl))
                                    {
                                        result.Success = false;
                                        result.Message = $"Supplier washbay order #{remoteOrderNo} (PASTELREF) was not found in database '{resolvedDb}'.";
                                        return result;
                                    }

                                    if (peerRow != null)
                                    {
                                        // Peer flags are defaulted to "N" and upper-cased, unlike
                                        // the local ones, so "y" from the peer counts as set.
                                        string peerCancel = (peerRow.CANCELORDER ?? "N").ToString().Trim().ToUpperInvariant();
                                        string peerCInvoiced = (peerRow.CINVOICED ?? "N").ToString().Trim().ToUpperInvariant();
                                        string peerInvNo = (peerRow.CINVNO ?? "").ToString().Trim();

                                        // Only an order that is cancelled and not invoiced on the
                                        // peer is treated as a cancellation. The local order is
                                        // cancelled only when it is neither cancelled nor invoiced
                                        // locally. An order that is invoiced and also cancelled on
                                        // the peer goes on to the invoice checks instead.
                                        if (peerCancel == "Y" && peerCInvoiced != "Y")
                                        {
                                            var canDt = (DateTime?)ParseNullableDate(peerRow.CANCELDATETIME);
                                            if (localCancel != "Y" && localCInvoiced != "Y")
                                            {
                                                bool ok = await CancelLocalIntercompanyWashbayOrderAsync(conn, orderNo, canDt);
                                                if (ok)
                                                {
                                                    result.Success = true;
                                                    result.ProcessedCount = 1;
                                                    result.GeneratedInvoiceNumbers.Add($"CANCELLED-#{orderNo}");
                                                    result.Message = $"Supplier washbay order #{remoteOrderNo} was cancelled on '{resolvedDb}'; local order #{orderNo} has been cancelled.";
                                                    return result;
                                                }
                                            }
                                            result.Success = false;
                                            result.Message = $"Supplier washbay order #{remoteOrderNo} is cancelled on '{resolvedDb}'.";
                                            return result;
                                        }

                                        // Settlement needs both the invoiced flag and a real
                                        // invoice number, so a "Y" flag with a blank or "0" CINVNO
                                        // is still reported as not invoiced.
                                        if (peerCInvoiced != "Y" || string.IsNullOrWhiteSpace(peerInvNo) || peerInvNo == "0")
                                        {
                                            result.Success = false;
                                            result.Message = $"Supplier washbay order #{remoteOrderNo} (PASTELREF) has not been invoiced yet in '{resolvedDb}'.";
                                            return result;
                                        }

                                        var peerInvDate = (DateTime?)ParseNullableDate(peerRow.CINVDATE);
                                        // Nulls and zeros both fall through this chain; the first
                                        // positive amount wins, as on the API path below.
                                        decimal peerExcl = peerRow.CINVEXCL != null ? Convert.ToDecimal(peerRow.CINVEXCL) : 0m;
                                        decimal peerAmt = peerRow.AMOUNT != null ? Convert.ToDecimal(peerRow.AMOUNT) : 0m;
                                        decimal peerDep = peerRow.DEPOTPRICE != null ? Convert.ToDecimal(peerRow.DEPOTPRICE) : 0m;
                                        // For example, CINVEXCL 0, AMOUNT 150 and DEPOTPRICE 120
                                        // settle at 150. DEPOTPRICE is used as it stands, even
                                        // when it is zero.
                                        decimal peerInvDec = peerExcl > 0m ? peerExcl : (peerAmt > 0m ? peerAmt : peerDep);
                                        // VAT and inclusive totals stay null when their columns
                                        // are null, unlike the exclusive amount, which falls back
                                        // to zero.
                                        decimal? peerInvVat = peerRow.CINVVAT != null ? (decimal?)Convert.ToDecimal(peerRow.CINVVAT) : null;
                                        decimal? peerInvIncl = peerRow.CINVINCL != null ? (decimal?)Convert.ToDecimal(peerRow.CINVINCL) : null;

                                        // The helper's result is returned as it is, with "APIUSER"
                                        // as the acting user, which is the same value the token
                                        // API path passes.
                                        return await CompleteIntercompanySettlementAndEmailAsync(orderNo, peerInvNo, peerInvDec, resolvedSupp, "APIUSER", conn, peerInvDate, peerInvVat, peerInvIncl);
                                    }
                                }
                                catch (Exception dbEx)
                                {
                                    // Any exception from the peer lookup or the settlement call
                                    // inside this try is logged. It fails the sync only when there
                                    // is no API URL to fall back to.
                                    _logger.LogWarning(dbEx, "Peer DB washbay invoice lookup failed on '{ResolvedDb}'; checking Token API fallback.", resolvedDb);
                                    if (string.IsNullOrWhiteSpace(apiUrl))
                                    {
                                        result.Success = false;
                                        result.Message = "Direct DB sync to '" + resolvedDb + "' failed: " + dbEx.Message;
                                        return result;
                                    }
                                    // Fallback to API continues below
                                }
                            }
                        }
                    }

                    // ── 4. Token API fallback (if Direct DB not configured or not found) ──
                    if (!string.IsNullOrWhiteSpace(apiUrl))
                    {
                        // A trailing slash on the base URL is trimmed to avoid a double slash. The
                        // request asks for a 90-day window filtered to the single remote order
                        // number.
                        string url = $"{apiUrl.TrimEnd('/')}/api/intercompany/v1/washbays/invoiced-orders?days=90&orderNos={remoteOrderNo}";
                        using var req = new HttpRequestMessage(HttpMethod.Get, url);
                        // The key is sent both as a Bearer token and in X-Intercompany-Token.
                        // Without a key, the request goes out with neither header.
                        if (!string.IsNullOrWhiteSpace(apiKey))
                        {
                            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                            req.Headers.Add("X-Intercompany-Token", apiKey);
                        }

                        // A non-success status goes to the status-code failure below, and
                        // exceptions thrown by the send go to the outer catch.
                        var res = await _httpClient.SendAsync(req);
                        if (res.IsSuccessStatusCode)
                        {
                            var json = await res.Content.ReadAsStringAsync();
                            // Malformed JSON makes Parse throw, which is reported through the
                            // outer catch as a sync error.
                            using var doc = JsonDocument.Parse(json);
                            
                            // Check invoiced orders
                            if (doc.RootElement.TryGetProperty("orders", out var orders) && orders.ValueKind == JsonValueKind.Array)
                            {
                                // Invoiced orders are searched before cancellations, so an order
                                // listed in both is settled. An entry with a missing or
                                // non-numeric orderNo reads as 0 and never matches, since
                                // remoteOrderNo is positive.
                                foreach (var item in orders.EnumerateArray())
                                {
                                    int orderNoJson = item.TryGetProperty("orderNo", out var on) && on.ValueKind == JsonValueKind.Number ? on.GetInt32() : 0;
                                    if (orderNoJson == remoteOrderNo)
                                    {
                                        // A matching entry with a blank or "0" invoice number is
                                        // skipped and the loop continues. A non-string, non-null
                                        // invoiceNumber makes GetString throw into the outer
                                        // catch.
                                        string invNo = item.TryGetProperty("invoiceNumber", out var ivn) ? (ivn.GetString() ?? "").Trim() : "";
                                        if (!string.IsNullOrWhiteSpace(invNo) && invNo != "0")
                                        {
                                            decimal invExcl = item.TryGetProperty("invoiceExcl", out var iex) && iex.ValueKind == JsonValueKind.Number ? iex.GetDecimal() : 0m;
                                            decimal itemAmt = item.TryGetProperty("amount", out var amt) && amt.ValueKind == JsonValueKind.Number ? amt.GetDecimal() : 0m;
                                            decimal depPrice = item.TryGetProperty("depotPrice", out var dp) && dp.ValueKind == JsonValueKind.Number ? dp.GetDecimal() : 0m;
                                            // The fallback order is the same as on the peer path:
                                            // for example, invoiceExcl 0, amount 0 and depotPrice
                                            // 80 settle at 80.
                                            decimal settleAmt = invExcl > 0m ? invExcl : (itemAmt > 0m ? itemAmt : depPrice);

                                            DateTime? invDateApi = ReadJsonNullableDate(item, "invoiceDate");
                                            decimal? invVatApi = ReadJsonNullableDecimal(item, "invoiceVat");
                                            decimal? invInclApi = ReadJsonNullableDecimal(item, "invoiceIncl");

                                            return await CompleteIntercompanySettlementAndEmailAsync(orderNo, invNo, settleAmt, resolvedSupp, "APIUSER", conn, invDateApi, invVatApi, invInclApi);
                                        }
                                    }
                                }
                            }

                            // Check cancelled orders
                            if (doc.RootElement.TryGetProperty("cancelledOrders", out var cancellations) && cancellations.ValueKind == JsonValueKind.Array)
                            {
                                // This follows the peer database cancellation rule, but any listed
                                // cancellation counts, with no check of invoiced status.
                                foreach (var item in cancellations.EnumerateArray())
                                {
                                    int orderNoJson = item.TryGetProperty("orderNo", out var on) && on.ValueKind == JsonValueKind.Number ? on.GetInt32() : 0;
                                    if (orderNoJson == remoteOrderNo)
                                    {
                                        DateTime? canDtApi = ReadJsonNullableDate(item, "cancelDateTime");

                                        if (localCancel != "Y" && localCInvoiced != "Y")
                                        {
                                            bool ok = await CancelLocalIntercompanyWashbayOrderAsync(conn, orderNo, canDtApi);
                                            if (ok)
                                            {
                                                result.Success = true;
                                                result.ProcessedCount = 1;
                                                result.GeneratedInvoiceNumbers.Add($"CANCELLED-#{orderNo}");
                                                result.Message = $"Supplier washbay order #{remoteOrderNo} was cancelled on {partner.partner_name}; local order #{orderNo} has been cancelled.";
                                                return result;
                                            }
                                        }
                                        result.Success = false;
                                        result.Message = $"Supplier washbay order #{remoteOrderNo} is cancelled on {partner.partner_name}.";
                                        return result;
                                    }
                                }
                            }

                            // This is reached when the response holds neither a usable invoiced
                            // entry nor a cancellation for the remote order.
                            result.Success = false;
                            result.Message = $"Supplier washbay order #{remoteOrderNo} (PASTELREF) has not been invoiced on {partner.partner_name} yet.";
                            return result;
                        }
                        else
                        {
                            result.Success = false;
                            result.Message = $"Token API returned {(int)res.StatusCode} from {partner.partner_name}.";
                            return result;
                        }
                    }

                    // This is reached when there is no API URL and the peer step produced no
                    // connection, or when neither a target database nor an API URL with a key is
                    // configured. The message depends only on whether a target database is set.
                    result.Success = false;
                    result.Message = !string.IsNullOrWhiteSpace(targetDb)
                        ? "Could not connect to or verify peer database '" + targetDb + "'."
                        : "No direct database or Token API endpoint configured for partner.";
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any step end up here, including the JSON parsing and the HTTP
                // send, and the exception text is copied into the result message.
                _logger.LogError(ex, "Error syncing intercompany washbay invoice for order #{OrderNo}", orderNo);
                result.Success = false;
                result.Message = "Sync error: " + ex.Message;
                return result;
            }
        }
    }
}
