/*
 * Sends a subcontractor credit note raised locally against a load to the partner system that owns
 * the linked client order, and reports the outcome in an IntercompanyCreditNoteDispatchResult. The
 * local load supplies the external order reference and the debtor, the debtor resolves the
 * intercompany partner, and one request DTO is built from both. In token API mode the DTO is
 * posted over HTTP, and a failed call falls through to writing straight into the partner's target
 * database when one is configured. The direct path validates the partner token and posts a CC
 * audit transaction with its ledger legs. It also adjusts the original invoice and the
 * subcontractor balance and updates the client load, all in one transaction. Both successful paths
 * end by marking the local credit audit row with MarkLocalCreditAuditExportAsync.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class IntercompanyLoadService : IIntercompanyLoadService
    {
        /// <summary>
        /// Returns a result instead of throwing: after the argument check, every exception is
        /// caught at the end and becomes Success false with the exception text. Amounts are passed
        /// through as given, and tons and rate are stored as quantity and unit price on the client
        /// CC row.
        /// </summary>
        public async Task<IntercompanyCreditNoteDispatchResult> DispatchClientCreditNoteAsync(
            int localLoadConNo,
            string creditNoteNo,
            string originalInvoiceNo,
            DateTime creditDate,
            string creditType,
            decimal tons,
            decimal rate,
            decimal subtotal,
            decimal vat,
            decimal total,
            string? reason = null)
        {
            // The argument check and the two not-linked exits below return this object with
            // Success left true and IsLinked false.
            var result = new IntercompanyCreditNoteDispatchResult { Success = true, IsLinked = false };
            if (localLoadConNo <= 0 || string.IsNullOrWhiteSpace(creditNoteNo))
            {
                result.Message = "Invalid load consignment or credit note number.";
                return result;
            }

            try
            {
                // The local connection stays open for the whole call because the closing
                // MarkLocalCreditAuditExportAsync call reuses it after the client-side work.
                using var localConn = _dbConnectionFactory.CreateConnection();
                if (localConn.State != ConnectionState.Open) localConn.Open();

                // ===============================================
                // STEP 1: Locate the local load and the debtor's linked loadcons.CORDERNO (external load reference)
                // ===============================================
                string? corderNo = null;
                string debCode = "";

                // The LEFT JOIN keeps the load even without a matching contract row;
                // ContractDebCode is then null and only the load's own DEBCODE can name the
                // debtor.
                var localLoad = await localConn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT l.*, c.DEBCODE AS ContractDebCode
                    FROM loadcons l
                    LEFT JOIN contracts c ON c.CONTRACTNO = l.CONTRACTNO
                    WHERE l.LOADCONNO = @LoadConNo
                    LIMIT 1;", new { LoadConNo = localLoadConNo });

                if (localLoad == null)
                {
                    result.Success = false;
                    result.Message = $"Local load #{localLoadConNo} not found.";
                    return result;
                }

                // A null CORDERNO becomes an empty string, so an absent reference falls through to
                // the LINKEDLOADCON check below.
                corderNo = Convert.ToString(localLoad.CORDERNO ?? "").Trim();

                int linkedLoadConNo = 0;
                try
                {
                    linkedLoadConNo = Convert.ToInt32(localLoad.LINKEDLOADCON ?? 0);
                }
                catch { /* LINKEDLOADCON may not exist on this table version */ }

                // The linked load number is used only when CORDERNO is blank; for example, an
                // empty CORDERNO with LINKEDLOADCON 4512 gives the reference "4512", which the
                // client lookup later also compares against LOADCONNO as text.
                if (string.IsNullOrWhiteSpace(corderNo) && linkedLoadConNo > 0)
                    corderNo = linkedLoadConNo.ToString();

                if (string.IsNullOrWhiteSpace(corderNo))
                {
                    // Not linked to another system - internal self-billing load
                    result.Success = true;
                    result.IsLinked = false;
                    result.Message = "Load is not linked to a client order (CORDERNO is empty).";
                    return result;
                }

                string contractDebCode = Convert.ToString(localLoad.ContractDebCode ?? "").Trim();
                string primaryDebCode  = Convert.ToString(localLoad.DEBCODE ?? "").Trim();
                // The load's own DEBCODE takes precedence; the contract's debtor is used only when
                // the load's is blank.
                debCode = !string.IsNullOrWhiteSpace(primaryDebCode) ? primaryDebCode : contractDebCode;

                // A null partner means the debtor is not set up for intercompany work, which is
                // treated as a normal unlinked outcome rather than an error.
                var partner = await ResolvePartnerForClientAsync(localConn, debCode);
                if (partner == null)
                {
                    result.Success = true;
                    result.IsLinked = false;
                    result.Message = $"Client '{debCode}' is not configured as an intercompany partner.";
                    return result;
                }

                // From here on every exit that has not completed reports IsLinked true with
                // Success false.
                result.IsLinked = true;
                result.Success = false; // default flag to false until full sync completes
                result.ClientSystem = partner.PartnerName;

                // The sub code sent to the client is the partner's CarrierSubCode, else its
                // SupplierCode, else the literal "CARRIER". The direct-database path may later
                // replace it with a token-matched code, the client load's SUBCODE or the original
                // invoice's account.
                var carrierSubCode = !string.IsNullOrWhiteSpace(partner.CarrierSubCode)
                    ? partner.CarrierSubCode.Trim()
                    : (!string.IsNullOrWhiteSpace(partner.SupplierCode)
                        ? partner.SupplierCode.Trim()
                        : "CARRIER");

                // Inputs are normalized once so both transports see the same values: the date
                // keeps only its day part, DateTime.MinValue becomes today, a blank credit type
                // becomes FULL, and other types are upper-cased, so "partial" arrives as
                // "PARTIAL".
                var syncRequest = new ReceiveSubcontractorCreditNoteRequestDto
                {
                    CorderNo = corderNo,
                    SubCode = carrierSubCode,
                    CreditNoteNo = creditNoteNo.Trim(),
                    OriginalInvoiceNo = (originalInvoiceNo ?? string.Empty).Trim(),
                    CreditDate = creditDate > DateTime.MinValue
                        ? creditDate.Date
                        : DateTime.Today,
                    CreditType = string.IsNullOrWhiteSpace(creditType)
                        ? "FULL"
                        : creditType.Trim().ToUpperInvariant(),
                    Tons = tons,
                    Rate = rate,
                    Subtotal = subtotal,
                    Vat = vat,
                    Total = total,
                    Reason = reason
                };

                // ===============================================
                // STEP 2: Token API transport
                // ===============================================
                if (IsTokenApiMode(partner))
                {
                    // Trailing slashes are removed so a base URL ending in a slash does not give a
                    // doubled slash before the fixed path.
                    var baseUrl = (partner.ApiUrl ?? "").TrimEnd('/');
                    string endpoint = baseUrl + "/api/intercompany/v1/loads/receive-subcontractor-credit-note";
                    var jsonBody = JsonSerializer.Serialize(syncRequest);
                    using var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                    using var req = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = content };
                    // The same key is sent both as a bearer token and in the custom header; with
                    // no key the request goes out without either.
                    if (!string.IsNullOrWhiteSpace(partner.ApiKey))
                    {
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", partner.ApiKey.Trim());
                        req.Headers.Add("X-Intercompany-Token", partner.ApiKey.Trim());
                    }
                    HttpResponseMessage response;
                    try
                    {
                        // The catch filter applies only when a TargetDatabase fallback exists;
                        // without one, a connection failure or timeout goes to the outer catch and
                        // is reported as a dispatch error.
                        response = await _httpClient.SendAsync(req);
                    }
                    catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && !string.IsNullOrWhiteSpace(partner.TargetDatabase))
                    {
                        // An unreachable or timed-out API is handled like a non-success status.
                        _logger.LogWarning(ex, "Token API credit note dispatch to {Endpoint} could not be completed.", endpoint);
                        // A synthetic 503 carrying the exception text lets the non-success branch
                        // below handle unreachable APIs the same way as error statuses, which here
                        // means logging and falling through to the database path.
                        response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new StringContent(ex.Message) };
                    }
                    // The body is read in both cases: as error text for a failure message, or as
                    // JSON for a success.
                    var respBody = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        // With no target database an API failure is final, and the client's status
                        // code and body are returned in the message.
                        if (string.IsNullOrWhiteSpace(partner.TargetDatabase))
                        {
                            result.Message = $"Client API returned status {(int)response.StatusCode}: {respBody}";
                            return result;
                        }
                        _logger.LogWarning("Token API credit note dispatch to {Endpoint} returned {StatusCode}; falling back to same-server TargetDatabase '{TargetDb}'.", endpoint, (int)response.StatusCode, partner.TargetDatabase);
                    }
                    else
                    {
                        // Case-insensitive matching lets camelCase JSON from the client map onto
                        // the DTO properties.
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        var parsed = JsonSerializer.Deserialize<ReceiveSubcontractorCreditNoteResponseDto>(respBody, options);

                        // A null parse, such as a body of "null", is treated like a reported
                        // failure: returned as is when there is no fallback, otherwise logged
                        // before the database path is tried.
                        if (parsed == null || !parsed.Success)
                        {
                            if (string.IsNullOrWhiteSpace(partner.TargetDatabase))
                            {
                                result.Message = parsed?.Message
                                    ?? "Client API failed to process subcontractor credit note.";
                                return result;
                            }
                            _logger.LogWarning("Token API credit note dispatch to {Endpoint} reported failure ({Message}); falling back to same-server TargetDatabase '{TargetDb}'.", endpoint, parsed?.Message, partner.TargetDatabase);
                        }
                        else
                        {
                            // On API success the client's own outcome flags and message are
                            // copied, and the only local write is the audit mark.
                            result.Success = true;
                            result.ClientLoadConNo = parsed.ClientLoadConNo;
                            result.SubLoadReopened = parsed.SubLoadReopened;
                            result.CreditorCreditPosted = parsed.CreditorCreditPosted;
                            result.Message = parsed.Message;
                            // The mark uses the creditNoteNo argument as passed, not the trimmed
                            // copy in the request.
                            await MarkLocalCreditAuditExportAsync(localConn, creditNoteNo, parsed.CreditorCreditPosted, result.Message);
                            return result;
                        }
                    }
                }

                // ===============================================
                // STEP 3: Same-server database/local transport
                // ===============================================
                var clientDb = (partner.TargetDatabase ?? "").Trim();
                // Reached after an API failure that has a fallback, or directly when the partner
                // is not in token API mode; a blank target database ends the call with Success
                // false.
                if (string.IsNullOrWhiteSpace(clientDb))
                {
                    result.Message = $"Could not resolve target database for partner '{partner.PartnerName}'.";
                    return result;
                }

                // All client reads and writes below go through this second connection, while the
                // local one is kept for the final audit mark.
                using var clientConn = _dbConnectionFactory.CreateConnectionForDatabase(clientDb);
                if (clientConn.State != ConnectionState.Open) clientConn.Open();

                // Validate partner API-token before writing to client DB (direct-connect path)
                var (credValid, credValidMsg, credValMatchCode) =
                    await ValidateTargetDatabaseTokenAsync(clientConn, partner.ApiKey, clientDb, "loads", partner);
                // The token is checked against the client database before any write, and a failed
                // check blocks the dispatch; the third value, when present, becomes the sub code
                // below.
                if (!credValid)
                {
                    result.Message = $"Credit note dispatch blocked: {credValidMsg}";
                    return result;
                }

                // Locate the client load referenced by CORDERNO or by its load number.
                var clientLoad = await clientConn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT LOADCONNO, CONTRACTNO, SUBCODE, SINVOICED, SINVOICENO, SINVSUBT, SINVVAT, SINVTOTAL, CANCEL
                    FROM loadcons
                    WHERE CORDERNO = @CorderNo OR CAST(LOADCONNO AS CHAR) = @CorderNo
                    ORDER BY LOADCONNO DESC
                    LIMIT 1;", new { CorderNo = corderNo });

                // The query above matches the reference either as CORDERNO or as the client's own
                // load number in text form, newest first, so several matches resolve to the
                // highest LOADCONNO.
                if (clientLoad == null)
                {
                    result.Message = $"Load reference '{corderNo}' was not found in client system '{clientDb}'.";
                    return result;
                }

                int clientLoadConNo = Convert.ToInt32(clientLoad.LOADCONNO);
                // From here the sub code precedence is the token-matched code, then this client
                // load's SUBCODE, then the partner-derived value built earlier.
                string clientSubCode = Convert.ToString(clientLoad.SUBCODE ?? "").Trim();

                // Override with credentials-derived subcode if available
                if (!string.IsNullOrWhiteSpace(credValMatchCode))
                    carrierSubCode = credValMatchCode.Trim();
                else if (!string.IsNullOrWhiteSpace(clientSubCode))
                    carrierSubCode = clientSubCode;

                // Resolve original invoice number (fallback to client's current CI if blank)
                string origInvNo = syncRequest.OriginalInvoiceNo;
                // A blank original invoice number is replaced by the invoice number currently on
                // the client load; if that is blank too, the CI lookup is skipped and no ledger
                // entries are written.
                if (string.IsNullOrWhiteSpace(origInvNo))
                    origInvNo = Convert.ToString(clientLoad.SINVOICENO ?? "").Trim();

                // Identify full vs partial
                bool isFullCredit = string.Equals(syncRequest.CreditType, "FULL", StringComparison.OrdinalIgnoreCase);
                DateTime crDate = syncRequest.CreditDate;
                // The fallback period is the four-digit year followed by the two-digit month of
                // the credit date; a non-blank systemdefaults value replaces it.
                string period = crDate.ToString("yyyyMM");

                // Try resolving ACTUAL financial period from systemdefaults
                try
                {
                    // This read runs outside the transaction and any failure is swallowed, so a
                    // missing table or column only leaves the date-based period in place.
                    var realPeriod = await clientConn.ExecuteScalarAsync<string>(
                        @"SELECT COALESCE(curr_period, '') FROM systemdefaults LIMIT 1;");
                    if (!string.IsNullOrWhiteSpace(realPeriod))
                        period = realPeriod.Trim();
                }
                catch { /* keep fallback on error */ }

                // ===============================================
                // Apply ledger posting + load state updates inside one transaction
                // ===============================================
                bool creditorCreditPosted = false;
                bool subLoadReopened = false;
                bool creditAlreadyPosted = false;

                // Steps A and B commit or roll back together; a rollback rethrows, so the outer
                // catch reports failure and the local audit mark is not made.
                using (var clientTran = clientConn.BeginTransaction())
                {
                    try
                    {
                        // ---------------------------------------
                        // A. Find the original CI in the client's audittrans
                        // ---------------------------------------
                        dynamic? existingCi = null;
                        // The CI must match the trimmed invoice number and either carry the
                        // current sub code as its account or point at the client load; the newest
                        // match is kept.
                        if (!string.IsNullOrWhiteSpace(origInvNo))
                        {
                            existingCi = await clientConn.QueryFirstOrDefaultAsync<dynamic>(@"
                                SELECT AUTONO, TRANNO, ACCOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, BALANCEDUE, CNAMOUNT
                                FROM audittrans
                                WHERE TRANTYPE = 'CI'
                                  AND TRIM(TRANNO) = @OrigInvNo
                                  AND (TRIM(ACCOUNT) = @SubCode OR LOADDIESELORDER = @ClientLoadConNo)
                                ORDER BY AUTONO DESC
                                LIMIT 1;", new { OrigInvNo = origInvNo, SubCode = carrierSubCode, ClientLoadConNo = clientLoadConNo }, transaction: clientTran);
                        }

                        // Ledger posting needs a found CI and a positive total; otherwise all of
                        // step A is skipped, creditorCreditPosted stays false, and step B still
                        // runs.
                        if (existingCi != null && syncRequest.Total > 0m)
                        {
                            // The CI's own account becomes the sub code for the duplicate check,
                            // the CC row and the balance update, so all ledger writes land on the
                            // account that was invoiced.
                            string ciAccount = Convert.ToString(existingCi.ACCOUNT ?? carrierSubCode).Trim();
                            if (!string.IsNullOrWhiteSpace(ciAccount))
                                carrierSubCode = ciAccount;

                            // Skip when this supplier credit note was already posted
                            int existingCcCount = await clientConn.ExecuteScalarAsync<int>(@"
                                SELECT COUNT(*) FROM audittrans
                                WHERE TRANTYPE = 'CC' AND TRIM(TRANNO) = @CreditNoteNo AND TRIM(ACCOUNT) = @SubCode;",
                                new { CreditNoteNo = syncRequest.CreditNoteNo, SubCode = carrierSubCode }, transaction: clientTran);

                            // The duplicate check keys on credit note number plus account. A
                            // re-sent credit note therefore skips steps A.2 to e and leaves
                            // creditorCreditPosted false, and step B does not add its amount again.
                            creditAlreadyPosted = existingCcCount > 0;
                            if (existingCcCount == 0)
                            {
                                // A.2 Insert supplier credit note (CC) in client audittrans
                                string expGl = syncRequest.Vat > 0m ? "EXPCNTRL" : "EXPNVAT";
                                // The CC header records the total as a debit, is flagged FULLPAID
                                // Y and links to the original invoice and client load;
                                // LAST_INSERT_ID returns its AUTONO for the detail rows. The
                                // expense code is EXPCNTRL when VAT is positive, otherwise
                                // EXPNVAT.
                                int ccAuditTransNo = await clientConn.ExecuteScalarAsync<int>(@"
                                    INSERT INTO audittrans (
                                        TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                                        DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                                        LOADDIESELORDER, LINKEDINVNO, FINCODE, FULLPAID, REASON, SYSTEMTYPE, SYSTEMDATETIME
                                    ) VALUES (
                                        'CC', @CreditNoteNo, @SubCode, @CreditDate, @Period, 'INTERCOMPANY',
                                        @Total, 0.00, @Subtotal, @Vat, @Tons, @Rate,
                                        @ClientLoadConNo, @OrigInvNo, @ExpGl, 'Y', @Reason, 1, NOW()
                                    );
                                    SELECT LAST_INSERT_ID();",
                                    new
                                    {
                                        CreditNoteNo = syncRequest.CreditNoteNo,
                                        SubCode = carrierSubCode,
                                        CreditDate = crDate,
                                        Period = period,
                                        Total = syncRequest.Total,
                                        Subtotal = syncRequest.Subtotal,
                                        Vat = syncRequest.Vat,
                                        Tons = syncRequest.Tons,
                                        Rate = syncRequest.Rate,
                                        ClientLoadConNo = clientLoadConNo,
                                        OrigInvNo = origInvNo,
                                        ExpGl = expGl,
                                        Reason = string.IsNullOrWhiteSpace(syncRequest.Reason) ? "Credit Note" : syncRequest.Reason.Trim()
                                    }, transaction: clientTran);

                                // The detail legs are written only when the insert returned a
                                // positive id.
                                if (ccAuditTransNo > 0)
                                {
                                    // Post credit-note detail legs
                                    // a) CREDCONTROL debit (control account - always)
                                    await clientConn.ExecuteAsync(@"
                                        INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                        VALUES (@AuditTransNo, 'CREDCONTROL', @Total, 0.00);",
                                        new { AuditTransNo = ccAuditTransNo, Total = syncRequest.Total }, transaction: clientTran);

                                    // b) VATIN credit (when VAT was charged)
                                    if (syncRequest.Vat > 0m)
                                    {
                                        await clientConn.ExecuteAsync(@"
                                            INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                            VALUES (@AuditTransNo, 'VATIN', 0.00, @Vat);",
                                            new { AuditTransNo = ccAuditTransNo, Vat = syncRequest.Vat }, transaction: clientTran);
                                    }

                                    // c) Expense credit (when the subtotal is positive)
                                    if (syncRequest.Subtotal > 0m)
                                    {
                                        // With subtotal 1000, VAT 150 and total 1150, the legs are
                                        // a CREDCONTROL debit of 1150 against a VATIN credit of
                                        // 150 and an expense credit of 1000; the legs balance only
                                        // when the caller's total equals subtotal plus VAT, since
                                        // nothing here recomputes them.
                                        await clientConn.ExecuteAsync(@"
                                            INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                            VALUES (@AuditTransNo, @ExpGl, 0.00, @Subtotal);",
                                            new { AuditTransNo = ccAuditTransNo, ExpGl = expGl, Subtotal = syncRequest.Subtotal }, transaction: clientTran);
                                    }
                                }

                                // d) Adjust client audittrans of original CI
                                int ciAutoNo = Convert.ToInt32(existingCi.AUTONO);
                                decimal balanceDue = 0m;
                                // BALANCEDUE is used, then CREDITAMOUNT when it is null; any
                                // conversion failure leaves zero.
                                try { balanceDue = Convert.ToDecimal(existingCi.BALANCEDUE ?? existingCi.CREDITAMOUNT ?? 0m); } catch { }
                                decimal priorCredits = 0m;
                                try { priorCredits = Convert.ToDecimal(existingCi.CNAMOUNT ?? 0m); } catch { }
                                // The remainder is clamped at zero. For example, a balance of 1150
                                // with no earlier credits and a credit of 500 leaves 650, so
                                // FULLPAID becomes N; a credit of 1150 leaves 0, so FULLPAID
                                // becomes Y. Anything within 0.01 counts as paid.
                                decimal remainingBalance = Math.Max(0m, balanceDue - priorCredits - syncRequest.Total);
                                string fullPaid = remainingBalance <= 0.01m ? "Y" : "N";

                                // CNAMOUNT accumulates credit totals, so the next credit against
                                // this invoice sees this one in priorCredits. The following update
                                // then subtracts the same total from the subcontractor's
                                // CurrentBalance, matched on CRNumber.
                                await clientConn.ExecuteAsync(@"
                                    UPDATE audittrans
                                    SET CNAMOUNT = COALESCE(CNAMOUNT, 0) + @CreditTotal,
                                        FULLPAID = @FullPaid
                                    WHERE AUTONO = @CiAutoNo;",
                                    new { CreditTotal = syncRequest.Total, FullPaid = fullPaid, CiAutoNo = ciAutoNo }, transaction: clientTran);

                                // e) Adjust client subgeneralinfo (decrement CurrentBalance)
                                await clientConn.ExecuteAsync(@"
                                    UPDATE subgeneralinfo
                                    SET CurrentBalance = COALESCE(CurrentBalance, 0) - @Total
                                    WHERE CRNumber = @SubCode;",
                                    new { Total = syncRequest.Total, SubCode = carrierSubCode }, transaction: clientTran);

                                // Set once the CC insert and both balance updates have run in this
                                // call.
                                creditorCreditPosted = true;
                            }
                        }

                        // ---------------------------------------
                        // B. Load state: full credit re-opens the subcontractor side, partial credit accumulates
                        // ---------------------------------------
                        if (isFullCredit)
                        {
                            // A full credit clears the invoiced flag, the invoice number and the
                            // credit amount, reopening the subcontractor side for invoicing. It
                            // runs even when the CC already existed or no CI was found.
                            await clientConn.ExecuteAsync(@"
                                UPDATE loadcons
                                SET SINVOICED = 'N',
                                    SINVOICENO = '',
                                    SCREDIT = 'N',
                                    SCREDITDATE = @CreditDate,
                                    SCREDITAMOUNT = 0.00
                                WHERE LOADCONNO = @ClientLoadConNo;",
                                new { CreditDate = crDate, ClientLoadConNo = clientLoadConNo }, transaction: clientTran);
                            subLoadReopened = true;
                        }
                        else if (!creditAlreadyPosted)
                        {
                            // A partial credit flags SCREDIT and adds to SCREDITAMOUNT, and is
                            // skipped when the CC already existed so a resend does not add twice;
                            // when no CI was found the amount is still added.
                            await clientConn.ExecuteAsync(@"
                                UPDATE loadcons
                                SET SCREDIT = 'Y',
                                    SCREDITDATE = @CreditDate,
                                    SCREDITAMOUNT = COALESCE(SCREDITAMOUNT, 0) + @CreditTotal
                                WHERE LOADCONNO = @ClientLoadConNo;",
                                new { CreditDate = crDate, CreditTotal = syncRequest.Total, ClientLoadConNo = clientLoadConNo }, transaction: clientTran);
                        }
                        // Commit happens only after both the ledger step and the load update have
                        // succeeded.
                        clientTran.Commit();
                    }
                    catch
                    {
                        // A failing rollback is ignored so that the original exception is the one
                        // rethrown.
                        try { clientTran.Rollback(); } catch { }
                        throw;
                    }
                }

                // The direct path counts as successful even when no CC was posted;
                // CreditorCreditPosted tells the caller which case occurred.
                result.Success = true;
                result.ClientLoadConNo = clientLoadConNo;
                result.SubLoadReopened = subLoadReopened;
                result.CreditorCreditPosted = creditorCreditPosted;
                // The text depends only on creditorCreditPosted, so the second message is used
                // whenever no CC was written in this call, including when one already existed or
                // the total was not positive.
                result.Message = creditorCreditPosted
                    ? $"Subcontractor Credit Note {syncRequest.CreditNoteNo} posted to {partner.PartnerName} (Load #{clientLoadConNo}) and subcontractor side re-opened."
                    : $"Original invoice '{origInvNo}' was not posted in {partner.PartnerName}; subcontractor side of Load #{clientLoadConNo} confirmed open.";

                // Best-effort mark on local CC row that it has been dispatched
                await MarkLocalCreditAuditExportAsync(localConn, creditNoteNo, creditorCreditPosted, result.Message);

                return result;
            }
            catch (Exception ex)
            {
                // Failures from the direct path, a rethrown transaction error or the audit mark
                // all end here with Success false and the exception text in the message.
                _logger.LogError(ex, "Failed to dispatch client credit note {CreditNoteNo} for load #{LocalLoadConNo}", creditNoteNo, localLoadConNo);
                result.Success = false;
                result.Message = "Intercompany credit note dispatch encountered an error: " + ex.Message;
                return result;
            }
        }
    }
}
