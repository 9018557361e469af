/*
 * Cancels a diesel order: it loads the dieseltrans row and refuses when either invoice is
 * complete. It returns success without changes when the order is already cancelled. Otherwise it
 * loads the order's depot row and uses that depot's link flags to choose which upstream systems to
 * tell, collecting one note per system. Only after all upstream calls does it mark the row
 * cancelled, release the customer's reserved balance, archive and audit, all in one database
 * transaction. Upstream cancellations already sent are not reversed if that local transaction
 * fails.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class DieselController : ControllerBase
    {
        /// <summary>
        /// Cancels/voids a diesel order locally and notifies the upstream systems linked to its depot.
        /// </summary>
        /// <param name="id">Local diesel transaction key (orderno).</param>
        /// <param name="cancelUser">Optional staff id to store on CANCELBY.</param>
        [HttpPost("{id:int}/cancel")]
        public async Task<IActionResult> CancelOrder(
            int id,
            [FromQuery(Name = "cancelUser")] string? cancelUser = null)
        {
            // The connection is disposed when the method returns, and it is opened explicitly
            // because BeginTransaction further down needs an open connection.
            using var conn = _dbConnectionFactory.CreateConnection();
            if (conn.State != ConnectionState.Open) conn.Open();

            // 1. Fetch the local transaction
            var trans = await conn.QueryFirstOrDefaultAsync<DieselTrans>(
                "SELECT * FROM dieseltrans WHERE ODERNO = @Id",
                new { Id = id });

            // An unknown order number gives a 404 before any upstream system is contacted.
            if (trans == null)
                return NotFound(new { msg = $"Diesel transaction #{id} not found." });

            // 2. Guard: don't allow cancel if invoicing is already complete
            // We check both 'Y' and check if invoicenumber has been assigned (not '0' or empty)
            bool isInvoiced = string.Equals(trans.INVOICED, "Y", StringComparison.OrdinalIgnoreCase) ||
                             (!string.IsNullOrWhiteSpace(trans.invoicenumber) && trans.invoicenumber != "0");
            // The supplier flag counts only when it is 'Y'. The subcontractor side also counts an
            // assigned invoice number, where "0" or blank means none.
            bool isSInvoiced = string.Equals(trans.SINVOICED, "Y", StringComparison.OrdinalIgnoreCase);

            if (isInvoiced || isSInvoiced)
            {
                // isInvoiced maps to the Subcontractor wording and isSInvoiced to the Supplier
                // wording. For example, INVOICED 'N' with invoicenumber "1234" and SINVOICED 'N'
                // gives "the Subcontractor invoice has".
                string invStatus = isInvoiced && isSInvoiced ? "both the Supplier invoice and Subcontractor invoice have" :
                                  isInvoiced ? "the Subcontractor invoice has" : "the Supplier invoice has";
                return BadRequest(new { msg = $"Order #{id} cannot be cancelled or voided because {invStatus} already been completed." });
            }

            // Checked after the invoice guard, so a cancelled order that was also invoiced still
            // gets the 400. Repeating a cancel returns 200 without calling anything upstream
            // again.
            if (string.Equals(trans.CANCELORDER, "Y", StringComparison.OrdinalIgnoreCase))
                return Ok(new { success = true, msg = $"Transaction #{id} is already cancelled." });

            // Precedence for the canceller is the cancelUser query value, then the signed-in
            // user's name, then "API_VOID".
            var cancelBy = !string.IsNullOrWhiteSpace(cancelUser) ? cancelUser :
                           (!string.IsNullOrWhiteSpace(User?.Identity?.Name) ? User.Identity!.Name : "API_VOID");
            // This value goes to CANCELBY, the audit row and several upstream services, passed
            // through TruncateValue with a limit of 10.
            var cancelByDb = TruncateValue(FirstNonEmptyValue(cancelBy, "API_VOID"), 10);

            // Notes from each upstream attempt are joined into both the audit log text and the
            // response message.
            var downstreamNotes = new List<string>();

            // Fetch depot once for all downstream notifications
            dynamic? depot = null;
            // A failed lookup leaves depot null, which turns off every depot-gated step below. The
            // TFN branch still runs, because a null depot makes tfflOnline false.
            try
            {
                // diesel_depots is tried first, and dieseldepot is only read when it has no row
                // for the code.
                depot = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT * FROM diesel_depots WHERE DEPOTCODE = @DepotCode",
                    new { DepotCode = trans.DEPOTCODE });
                if (depot == null)
                {
                    depot = await conn.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT * FROM dieseldepot WHERE DEPOTCODE = @DepotCode",
                        new { DepotCode = trans.DEPOTCODE });
                }
            }
            catch
            {
                // best effort
            }

            string pastelRef = (trans.PASTELREF ?? string.Empty).Trim();
            string creInvNo = (trans.CRE_INVNO ?? string.Empty).Trim();
            // An order counts as posted when it has a PASTELREF or a CRE_INVNO. This gates steps
            // 2.6 to 2.13 but not the FuelU 2.0 or TFN cancel.
            bool isPastelled = (!string.IsNullOrWhiteSpace(pastelRef) || !string.IsNullOrWhiteSpace(creInvNo));

            // The FuelU 2.0 flags accept only "Y", while the TFN and TFFL flags below also accept
            // "1" and "true".
            bool fuelU2Link = depot != null &&
                              (string.Equals(GetDepotProp(depot, "fuelu2Link"), "Y", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(GetDepotProp(depot, "fuelu2onlinelink"), "Y", StringComparison.OrdinalIgnoreCase));
            bool tfnOnline = depot != null &&
                             (string.Equals(GetDepotProp(depot, "tfnonlinelink"), "Y", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(GetDepotProp(depot, "tfnonlinelink"), "1") ||
                              string.Equals(GetDepotProp(depot, "tfnonlinelink"), "true", StringComparison.OrdinalIgnoreCase));
            bool tfflOnline = depot != null &&
                              (string.Equals(GetDepotProp(depot, "tfflonlinelink"), "Y", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(GetDepotProp(depot, "tfflonlinelink"), "1") ||
                               string.Equals(GetDepotProp(depot, "tfflonlinelink"), "true", StringComparison.OrdinalIgnoreCase));

            // 2.5. FuelU 2.0 / TFN upstream cancel
            if (fuelU2Link)
            {
                // Only a positive integer CRE_INVNO triggers the call, so "4521" does and "ORD/77"
                // is skipped with no note. The service receives the local id, and fu2Id is used
                // only in the note text.
                if (!string.IsNullOrWhiteSpace(creInvNo) && int.TryParse(creInvNo, out int fu2Id) && fu2Id > 0)
                {
                    var r = await _fuelU2Service.CancelOrderAsync(id, cancelByDb, null);
                    downstreamNotes.Add(r.Status
                        ? $"cancelled on FuelU 2.0 (Order #{fu2Id})"
                        : $"FuelU 2.0 cancel note: {r.Msg}");
                }
            }
            else if (!tfflOnline)
            {
                // TFN is tried only when FuelU 2.0 is not linked and TFFL is not online. It needs
                // a TFN order number, a 'Y' tfnpushed, or an online TFN depot with an "ORD/"
                // CRE_INVNO.
                if (!string.IsNullOrWhiteSpace(trans.tfnorderno) ||
                    string.Equals(trans.tfnpushed, "Y", StringComparison.OrdinalIgnoreCase) ||
                    (tfnOnline && trans.CRE_INVNO != null && trans.CRE_INVNO.StartsWith("ORD/", StringComparison.OrdinalIgnoreCase)))
                {
                    // This branch and the FuelU 2.0 call above have no try/catch. An exception
                    // from either ends the request before the local row is marked cancelled.
                    var (tfnOk, tfnMsg) = await CancelDieselOrderOnTfnAsync(conn, trans);
                    downstreamNotes.Add(tfnOk
                        ? $"cancelled on TFN ({tfnMsg})"
                        : $"TFN cancel note: {tfnMsg}");
                }
            }

            // 2.6. Intercompany upstream cancel
            try
            {
                // From here each upstream step has its own try/catch. An exception is only written
                // to the console, adds no note, and the next step still runs.
                if (depot != null && isPastelled &&
                    string.Equals(GetDepotProp(depot, "stonlinelink"), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    // PASTELREF is preferred over CRE_INVNO as the reference for this and the
                    // later upstream steps.
                    var interRef = FirstNonEmptyValue(pastelRef, creInvNo);
                    if (!string.IsNullOrWhiteSpace(interRef))
                    {
                        bool interOk = await _talnoMexFmsService.CancelInterCompanyOrderAsync(id, interRef, depot);
                        downstreamNotes.Add(interOk
                            ? $"cancelled on TalnoMex FMS (#{interRef})"
                            : $"TalnoMex FMS cancel failed (#{interRef})");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Intercompany Cancel Warn]: {ex.Message}");
            }

            // 2.7. FMS upstream cancel
            try
            {
                // The flag matches on "Y" or "1" under either spelling of the column name.
                if (depot != null && isPastelled &&
                    (string.Equals(GetDepotProp(depot, "FMSonlinelink"), "Y", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(GetDepotProp(depot, "fmsonlinelink"), "Y", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(GetDepotProp(depot, "FMSonlinelink"), "1", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(GetDepotProp(depot, "fmsonlinelink"), "1", StringComparison.OrdinalIgnoreCase)))
                {
                    var cfmsRef = FirstNonEmptyValue(pastelRef, creInvNo);
                    var (cfmsOk, cfmsMsg) = await _talnoMexFmsService.CancelFmsFuelSystemOrderAsync(
                        conn, id, trans.HORSEREGNO ?? "", trans.SUBCODE, cfmsRef, (object)depot);
                    downstreamNotes.Add(cfmsOk
                        ? $"cancelled on FMS ({cfmsMsg})"
                        : $"FMS cancel note: {cfmsMsg}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FMS Cancel Warn]: {ex.Message}");
            }

            // 2.8. Melnezo upstream cancel
            try
            {
                if (depot != null && isPastelled &&
                    (string.Equals(GetDepotProp(depot, "melnezoonlinelink"), "Y", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(GetDepotProp(depot, "xfuelsonlinelink"), "Y", StringComparison.OrdinalIgnoreCase)))
                {
                    // A blank driver number is sent as "Driver" and a missing order date as today.
                    // A failure with no message falls back to a fixed text.
                    var (pRes, pMsg) = await _talnoMexFmsService.CancelMelnezoOrderAsync(
                        conn, id, trans.HORSEREGNO ?? "",
                        FirstNonEmptyValue(trans.DRIVERNUMBER, "Driver"),
                        trans.ORDERDATE ?? DateTime.Today,
                        trans.ORDERLITER, (object)depot);
                    downstreamNotes.Add(pRes
                        ? "cancelled on X-Fuels / Premi Point"
                        : (pMsg ?? "Premi Point cancel failed"));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Melnezo Cancel Warn]: {ex.Message}");
            }

            // 2.9. TFFL upstream cancel
            try
            {
                if (depot != null && isPastelled &&
                    tfflOnline)
                {
                    // Credentials are resolved from the depot and its CRE_CODE, or SUPPCODE when
                    // CRE_CODE is empty. The call is skipped silently when the key or the
                    // reference is blank.
                    var (baseUrl, apiKeyCtx) = await ResolveTfflOrderCredentialsAsync(
                        conn,
                        (object)depot,
                        (string)FirstNonEmptyValue(GetDepotProp(depot, "CRE_CODE"), GetDepotProp(depot, "SUPPCODE")));
                    var reference = FirstNonEmptyValue(pastelRef, creInvNo);

                    if (!string.IsNullOrWhiteSpace(apiKeyCtx) && !string.IsNullOrWhiteSpace(reference))
                    {
                        // Uses a client from the factory when one is registered, otherwise the
                        // shared fallback client.
                        var httpClient = _httpClientFactory?.CreateClient() ?? _fallbackHttp;
                        // The reference is escaped for the path, so "INV/12" becomes "INV%2F12".
                        var url = $"{baseUrl}/orders/{Uri.EscapeDataString(reference)}/cancel";
                        using var request = new HttpRequestMessage(HttpMethod.Post, url);
                        request.Headers.TryAddWithoutValidation("x-api-key", apiKeyCtx);
                        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

                        // A POST to the cancel endpoint with an empty JSON body is tried first.
                        // Any non-success status falls back to a DELETE on the order itself.
                        using var cancelRes = await httpClient.SendAsync(request);
                        if (cancelRes.IsSuccessStatusCode)
                        {
                            downstreamNotes.Add("cancelled on TFFL");
                        }
                        else
                        {
                            var legacyUrl = $"{baseUrl}/orders/{Uri.EscapeDataString(reference)}";
                            using var legacyReq = new HttpRequestMessage(HttpMethod.Delete, legacyUrl);
                            legacyReq.Headers.TryAddWithoutValidation("x-api-key", apiKeyCtx);
                            using var legacyRes = await httpClient.SendAsync(legacyReq);
                            // The note reflects only the DELETE result. For example, a POST 404
                            // followed by a DELETE 204 reads "cancelled on TFFL", while a DELETE
                            // 405 reads "TFFL cancel HTTP 405".
                            downstreamNotes.Add(legacyRes.IsSuccessStatusCode ? "cancelled on TFFL" : $"TFFL cancel HTTP {(int)legacyRes.StatusCode}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TFFL Cancel Warn]: {ex.Message}");
            }

            // 2.10. RPS (only when wired)
            try
            {
                if (depot != null && isPastelled &&
                    (string.Equals(GetDepotProp(depot, "RPSLink"), "Y", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(GetDepotProp(depot, "RPSonlinelink"), "Y", StringComparison.OrdinalIgnoreCase)))
                {
                    var rpsResp = await _rpsService.CancelOrderAsync(id, cancelByDb);
                    downstreamNotes.Add(rpsResp.Status ? "cancelled on RPS" : $"RPS cancel note: {rpsResp.Msg}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[RPS Cancel Warn]: {ex.Message}");
            }

            // 2.11. Depot Flow (only when wired)
            try
            {
                if (depot != null && isPastelled &&
                    (string.Equals(GetDepotProp(depot, "depotflowLink"), "Y", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(GetDepotProp(depot, "depotflowonlinelink"), "Y", StringComparison.OrdinalIgnoreCase)))
                {
                    var dfResp = await _depotFlowService.CancelOrderAsync(id, cancelByDb);
                    // Depot Flow success is judged by a status code of exactly 200, unlike the
                    // other services, which return a flag.
                    downstreamNotes.Add(dfResp.StatusCode == 200
                        ? "cancelled on Depot Flow"
                        : $"Depot Flow cancel note: {dfResp.Msg}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DepotFlow Cancel Warn]: {ex.Message}");
            }

            // 2.12. BB Software (only when wired)
            try
            {
                if (depot != null && isPastelled &&
                    (string.Equals(GetDepotProp(depot, "bbsoftLink"), "Y", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(GetDepotProp(depot, "bbsoftonlinelink"), "Y", StringComparison.OrdinalIgnoreCase)))
                {
                    var bbInvoiceNo = FirstNonEmptyValue(pastelRef, creInvNo);
                    var bbResponse = await _bbsoftService.CancelOrderAsync(id, bbInvoiceNo, depot);
                    downstreamNotes.Add(bbResponse.Success
                        ? "cancelled on BB Soft"
                        : $"BB Soft cancel note: {bbResponse.Message}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BBSoft Cancel Warn]: {ex.Message}");
            }

            // 2.13. Tungsten (only when wired)
            try
            {
                if (depot != null && isPastelled &&
                    (string.Equals(GetDepotProp(depot, "tungstenLink"), "Y", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(GetDepotProp(depot, "tungstenonlinelink"), "Y", StringComparison.OrdinalIgnoreCase)))
                {
                    var twRes = await _tungstenService.CancelOrderAsync(id, cancelByDb);
                    downstreamNotes.Add(twRes.Status ? "cancelled on Tungsten" : $"Tungsten cancel note: {twRes.Msg}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Tungsten Cancel Warn]: {ex.Message}");
            }

            // For example, the notes "cancelled on RPS" and "Tungsten cancel note: x" become "
            // (cancelled on RPS; Tungsten cancel note: x)". With no notes it is empty.
            string xmlNote = downstreamNotes.Count > 0 ? $" ({string.Join("; ", downstreamNotes)})" : string.Empty;

            // Subcode 999999 has no OrderBalance to release on cancel.
            string voidSubCode = trans.SUBCODE?.Trim() ?? "";
            // ORDERAMOUNT is the quantity taken off the customer's OrderBalance. A zero or
            // negative amount skips the release.
            decimal voidOrderLiters = trans.ORDERAMOUNT;
            bool skipOrderBalance = string.Equals(voidSubCode, "999999", StringComparison.OrdinalIgnoreCase);

            // All local writes share this transaction and start only after every upstream call has
            // finished.
            using var tx = conn.BeginTransaction();

            try
            {
                // 3. Update dieseltrans row to set CANCELORDER = 'Y'
                const string sql = @"
                    UPDATE dieseltrans 
                    SET CANCELORDER = 'Y', 
                        CANCELBY = @CancelBy, 
                        CANCELDATE = @Now, 
                        CANCELTIME = @Time,
                        tfnpushed = CASE WHEN (tfnpushed = 'Y' OR (tfnorderno IS NOT NULL AND tfnorderno != '')) THEN 'C' ELSE tfnpushed END,
                        fuelu2pushed = CASE WHEN fuelu2pushed = 'Y' THEN 'C' ELSE fuelu2pushed END
                    WHERE ODERNO = @Id";

                // CANCELDATE stores today's date with no time, and CANCELTIME stores the clock
                // time as an "HH:mm:ss" string. Pushed flags become 'C' so the row is recorded as
                // cancelled on those systems.
                await conn.ExecuteAsync(sql, new
                {
                    Id = id,
                    CancelBy = cancelByDb,
                    Now = DateTime.Today,
                    Time = DateTime.Now.ToString("HH:mm:ss")
                }, transaction: tx);

                // 4. Release the reserved (pending) fuel balance on the customer.
                if (!skipOrderBalance && !string.IsNullOrWhiteSpace(voidSubCode) && voidOrderLiters > 0)
                {
                    // A null balance counts as 0 and the result is clamped at zero. A balance of
                    // 300 with an order of 500 ends at 0, not -200.
                    await conn.ExecuteAsync(@"
                        UPDATE subgeneralinfo
                        SET OrderBalance = GREATEST(0, COALESCE(OrderBalance, 0) - @OrderAmount)
                        WHERE CRNumber = @SubCode;",
                        new { OrderAmount = voidOrderLiters, SubCode = voidSubCode }, transaction: tx);
                }

                // Without the invoicing service, neither the archive nor the audit row is written,
                // and the update still commits.
                if (_dieselInvoicingService != null)
                {
                    try
                    {
                        // Archive failures are ignored. An exception from the audit call below,
                        // however, rolls back the whole cancellation.
                        await _dieselInvoicingService.ArchiveDieselOrderToHistAsync(conn, tx, id, 0);
                    }
                    catch
                    {
                        // best effort
                    }
                    // The audit invoice number prefers CRE_INVNO, then PASTELREF, then the order
                    // id, cut to 20 characters. This is the reverse of the order the upstream
                    // references use.
                    await _dieselInvoicingService.LogDieselSystemAuditAsync(conn, tx,
                        tranType: "C", processType: "O",
                        orderNo: id,
                        userCode: cancelByDb,
                        invoiceNo: TruncateValue(FirstNonEmptyValue(creInvNo, pastelRef, id.ToString()), 20),
                        tranSuccess: "Y",
                        logText: $"Order #{id} cancelled/voided locally by {cancelByDb}" + xmlNote);
                }

                tx.Commit();
            }
            catch
            {
                // A failed rollback is ignored so the original exception is the one rethrown.
                try { tx.Rollback(); } catch { }
                throw;
            }

            // A 200 is returned even when some upstream notes report failures, since those are
            // only informational.
            return Ok(new { success = true, msg = $"Transaction #{id} voided successfully{xmlNote}" });
        }
    }
}
