/*
 * Records a subcontractor credit note sent by another company against a host load, and can also
 * reopen that load. It authenticates the caller and finds the load by its order reference or load
 * number. It then settles the carrier account code and posting period before opening a
 * transaction. Inside that transaction it can post a CC audit entry with its ledger lines, credit
 * the matching CI invoice and the subcontractor balance, and either reset the load's invoicing or
 * flag it as credited. All writes commit or roll back together, and the response says which
 * actions took effect.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        [HttpPost("loads/receive-subcontractor-credit-note")]
        public async Task<IActionResult> ReceiveSubcontractorCreditNote([FromBody] ReceiveSubcontractorCreditNoteRequestDto request)
        {
            (bool isAuthenticated, string message, dynamic? jwtPayload) auth = await AuthenticateTokenAsync("loads");
            // Authentication runs before body validation, so a caller without a valid token gets
            // 401 even when the body is malformed.
            if (!auth.isAuthenticated)
                return Unauthorized(new { success = false, message = auth.message });

            // A reference made only of whitespace counts as missing; both references are trimmed
            // before they are used further down.
            if (request == null || string.IsNullOrWhiteSpace(request.CorderNo) || string.IsNullOrWhiteSpace(request.CreditNoteNo))
                return BadRequest(new { success = false, message = "Valid corderNo and creditNoteNo are required." });

            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();

                // The reference may match CORDERNO or the load number compared as text. When
                // several rows match, the one with the highest LOADCONNO wins.
                var loadCon = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT LOADCONNO, CONTRACTNO, SUBCODE, SINVOICED, SINVOICENO, CORDERNO, CANCEL
                    FROM loadcons
                    WHERE CORDERNO = @CorderNo OR CAST(LOADCONNO AS CHAR) = @CorderNo
                    ORDER BY LOADCONNO DESC
                    LIMIT 1;", new { CorderNo = request.CorderNo.Trim() });

                if (loadCon == null)
                    return NotFound(new { success = false, message = "Load reference '" + request.CorderNo + "' was not found in host system." });

                // This number keys every loadcons update below and is echoed in the response.
                int clientLoadConNo = Convert.ToInt32(loadCon.LOADCONNO);
                string jwtSupplierCode = Convert.ToString((object?)auth.jwtPayload?.supplier_code ?? "")?.Trim() ?? "";
                string loadGcSubCode = Convert.ToString((object?)loadCon.SUBCODE ?? "")?.Trim() ?? "";
                // Order of choice: the token's supplier_code, then the load's SUBCODE unless it is
                // blank, "999999" or "0", then the request's SubCode, then the literal "CARRIER".
                // For example, with no supplier code, SUBCODE "0" and SubCode " S12 ", the result
                // is "S12".
                string carrierSubCode = !string.IsNullOrWhiteSpace(jwtSupplierCode)
                    ? jwtSupplierCode
                    : (!string.IsNullOrWhiteSpace(loadGcSubCode) && loadGcSubCode != "999999" && loadGcSubCode != "0"
                        ? loadGcSubCode
                        : (!string.IsNullOrWhiteSpace(request.SubCode) ? request.SubCode.Trim() : "CARRIER"));

                string origInvNo = (request.OriginalInvoiceNo ?? "").Trim();
                string creditNoteNo = request.CreditNoteNo.Trim();
                // An unset request date arrives as DateTime.MinValue and falls back to today; any
                // time part is dropped.
                DateTime creditDate = request.CreditDate > DateTime.MinValue ? request.CreditDate.Date : DateTime.Today;

                // BeginTransaction below needs an open connection, so it is opened here if the
                // factory returned it closed.
                if (conn.State != System.Data.ConnectionState.Open)
                    conn.Open();

                // The credit date's year and month form the default period. The lookup below
                // replaces it with the system's current period when that is not blank.
                string period = creditDate.ToString("yyyyMM");
                try
                {
                    // Any failure of this lookup is swallowed, so the date-derived period stays
                    // and the request carries on.
                    string currPeriod = await conn.ExecuteScalarAsync<string>(@"
                        SELECT COALESCE(curr_period, '') FROM systemdefaults LIMIT 1;");
                    if (!string.IsNullOrWhiteSpace(currPeriod))
                        period = currPeriod.Trim();
                }
                catch { }

                // Both flags stay false unless their branch actually changes data; they drive the
                // response message.
                bool creditNotePosted = false;
                bool loadReopened = false;

                // Every write below shares this transaction and is undone together if any step
                // throws.
                using var tran = conn.BeginTransaction();

                try
                {
                    // Without an original invoice number the count is forced to 0, which blocks
                    // posting the credit note. Numbers and accounts are compared trimmed.
                    int existingCiCount = !string.IsNullOrWhiteSpace(origInvNo)
                        ? await conn.ExecuteScalarAsync<int>(@"
                            SELECT COUNT(*) FROM audittrans
                            WHERE TRANTYPE = 'CI' AND TRIM(TRANNO) = @OrigInvNo AND TRIM(ACCOUNT) = @SubCode;",
                            new { OrigInvNo = origInvNo, SubCode = carrierSubCode }, transaction: tran)
                        : 0;

                    // A CC row with the same number for this account means the note was already
                    // posted. A repeated call therefore posts nothing twice.
                    int existingCcCount = await conn.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(*) FROM audittrans
                        WHERE TRANTYPE = 'CC' AND TRIM(TRANNO) = @CreditNoteNo AND TRIM(ACCOUNT) = @SubCode;",
                        new { CreditNoteNo = creditNoteNo, SubCode = carrierSubCode }, transaction: tran);

                    // Posting needs an existing CI, no prior CC and a positive total. The load
                    // reopen below runs whether or not this branch runs.
                    if (existingCiCount > 0 && existingCcCount == 0 && request.Total > 0)
                    {
                        // The expense account credited later depends only on whether VAT is
                        // present.
                        string expGl = request.Vat > 0 ? "EXPCNTRL" : "EXPNVAT";

                        // Insert AUDITTRANS CC
                        const string insertCcSql = @"
                            INSERT INTO audittrans (
                                TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                                DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                                LINKEDINVNO, LOADDIESELORDER, FINCODE, FULLPAID, REASON, SYSTEMTYPE, SYSTEMDATETIME
                            ) VALUES (
                                'CC', @CreditNoteNo, @SubCode, @CreditDate, @Period, 'INTERCOMPANY',
                                @Total, 0.00, @Subtotal, @Vat, @Qty, @Rate,
                                @OrigInvNo, @ClientLoadConNo, @ExpGl, 'Y', @Reason, 1, NOW()
                            );
                            SELECT LAST_INSERT_ID();";

                        // LAST_INSERT_ID in the same batch returns the new row's key. Qty defaults
                        // to 1 and Rate to Subtotal when not positive, so Qty 0 with Subtotal 500
                        // stores Qty 1 and Rate 500.
                        int ccAuditNo = await conn.ExecuteScalarAsync<int>(insertCcSql, new
                        {
                            CreditNoteNo = creditNoteNo,
                            SubCode = carrierSubCode,
                            CreditDate = creditDate,
                            Period = period,
                            Total = request.Total,
                            Subtotal = request.Subtotal,
                            Vat = request.Vat,
                            Qty = request.Qty > 0 ? request.Qty : 1.00m,
                            Rate = request.Rate > 0 ? request.Rate : request.Subtotal,
                            OrigInvNo = origInvNo,
                            ClientLoadConNo = clientLoadConNo,
                            ExpGl = expGl,
                            Reason = string.IsNullOrWhiteSpace(request.Reason) ? "Credit Note" : request.Reason.Trim()
                        }, transaction: tran);

                        // Ledger lines are written only when the insert returned a key. Total is
                        // debited to CREDCONTROL against credits to VATIN and the expense account,
                        // which balance when Total equals Subtotal plus Vat, for example 115
                        // against 15 and 100.
                        if (ccAuditNo > 0)
                        {
                            // Debit CREDCONTROL
                            await conn.ExecuteAsync(@"
                                INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                VALUES (@AuditNo, 'CREDCONTROL', @Debit, 0);", new
                            {
                                AuditNo = ccAuditNo,
                                Debit = request.Total
                            }, transaction: tran);

                            // A zero VAT amount writes no VATIN line.
                            if (request.Vat > 0)
                            {
                                await conn.ExecuteAsync(@"
                                    INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                    VALUES (@AuditNo, 'VATIN', 0, @Vat);", new
                                {
                                    AuditNo = ccAuditNo,
                                    Vat = request.Vat
                                }, transaction: tran);
                            }

                            // A zero subtotal writes no expense line.
                            if (request.Subtotal > 0)
                            {
                                await conn.ExecuteAsync(@"
                                    INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                    VALUES (@AuditNo, @ExpGl, 0, @Subtotal);", new
                                {
                                    AuditNo = ccAuditNo,
                                    ExpGl = expGl,
                                    Subtotal = request.Subtotal
                                }, transaction: tran);
                            }
                        }

                        // Update matching CI paid status
                        await conn.ExecuteAsync(@"
                            UPDATE audittrans
                            SET CNAMOUNT = COALESCE(CNAMOUNT, 0) + @Total,
                                FULLPAID = CASE WHEN (COALESCE(CREDITAMOUNT, 0) - (COALESCE(CNAMOUNT, 0) + @Total)) <= 0.01 THEN 'Y' ELSE 'N' END
                            WHERE TRANTYPE = 'CI' AND TRIM(TRANNO) = @OrigInvNo AND TRIM(ACCOUNT) = @SubCode;",
                            new
                            {
                                Total = request.Total,
                                OrigInvNo = origInvNo,
                                SubCode = carrierSubCode
                            }, transaction: tran);

                        // Subtract from subcontractor ledger balance
                        await conn.ExecuteAsync(@"
                            UPDATE subgeneralinfo
                            SET CURRENTBALANCE = COALESCE(CURRENTBALANCE, 0) - @Total
                            WHERE CRNUMBER = @SubCode;",
                            new { Total = request.Total, SubCode = carrierSubCode }, transaction: tran);

                        // By now the CI row has gained Total in CNAMOUNT and turns FULLPAID 'Y'
                        // within 0.01 of CREDITAMOUNT. For example, CREDITAMOUNT 1000 with
                        // CNAMOUNT 600 and Total 400 leaves 0, so it becomes 'Y'. The
                        // subcontractor's CURRENTBALANCE has also dropped by Total.
                        creditNotePosted = true;
                    }

                    // When a reopen is requested, the else branch that flags SCREDIT does not run,
                    // even if a credit note was just posted.
                    if (request.ReopenLoad)
                    {
                        // Reset load to uninvoiced so it can be billed again
                        string updateLoadSql = @"
                            UPDATE loadcons
                            SET SINVOICED = 'N',
                                SINVOICENO = '',
                                SCREDIT = 'N',
                                SCREDITAMOUNT = 0.00
                            WHERE LOADCONNO = @ClientLoadConNo
                              AND (TRIM(COALESCE(SINVOICENO, '')) = '' OR TRIM(COALESCE(SINVOICENO, '')) = @OrigInvNo);";

                        // A caller may reopen a load only when the token carries no supplier code,
                        // the load has no real SUBCODE, or the two codes match ignoring case.
                        bool callerOwnsLoad = string.IsNullOrWhiteSpace(jwtSupplierCode)
                            || string.IsNullOrWhiteSpace(loadGcSubCode) || loadGcSubCode == "999999" || loadGcSubCode == "0"
                            || string.Equals(loadGcSubCode, jwtSupplierCode, StringComparison.OrdinalIgnoreCase);

                        // The SQL also resets only a load whose invoice number is blank or equals
                        // the original invoice. A load billed under another invoice is left
                        // unchanged and gives 0 rows.
                        int updated = callerOwnsLoad
                            ? await conn.ExecuteAsync(updateLoadSql, new { ClientLoadConNo = clientLoadConNo, OrigInvNo = origInvNo }, transaction: tran)
                            : 0;
                        // Zero updated rows leaves loadReopened false without raising an error.
                        loadReopened = updated > 0;
                    }
                    else if (existingCiCount > 0 && existingCcCount == 0)
                    {
                        // Historical CI invoice exists: just mark load with SCREDIT
                        await conn.ExecuteAsync(@"
                            UPDATE loadcons
                            SET SCREDIT = 'Y',
                                SCREDITDATE = @CreditDate,
                                SCREDITAMOUNT = COALESCE(SCREDITAMOUNT, 0) + @Total
                            WHERE LOADCONNO = @ClientLoadConNo
                              AND TRIM(COALESCE(SINVOICENO, '')) = @OrigInvNo;",
                            new { CreditDate = creditDate, Total = request.Total, ClientLoadConNo = clientLoadConNo, OrigInvNo = origInvNo }, transaction: tran);
                    }

                    // Nothing above is visible to other connections until this commit.
                    tran.Commit();
                }
                catch
                {
                    // A rollback failure is ignored so that the original exception is what reaches
                    // the outer handler.
                    try { tran.Rollback(); } catch { }
                    // Rethrowing sends control to the outer catch, which turns it into a 500
                    // response.
                    throw;
                }

                // Success is reported even when nothing was posted or reopened; the two flags and
                // the message show what happened.
                return Ok(new ReceiveSubcontractorCreditNoteResponseDto
                {
                    Success = true,
                    ClientLoadConNo = clientLoadConNo,
                    CreditNoteNo = creditNoteNo,
                    CreditNotePosted = creditNotePosted,
                    LoadReopened = loadReopened,
                    Message = !creditNotePosted
                        ? $"Host Load #{clientLoadConNo} subcontractor side verified open (original invoice '{origInvNo}' was not posted in host ledger)."
                        : $"Credit Note {creditNoteNo} recorded against host Load #{clientLoadConNo}{(loadReopened ? " and subcontractor side re-opened." : ".")}"
                });
            }
            catch (Exception ex)
            {
                // Every failure after validation, including a failed transaction, is logged here
                // with its exception.
                _logger.LogError(ex, "Error processing subcontractor credit note postback");
                // The exception's message text is returned to the caller in the 500 body.
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }
    }
}
