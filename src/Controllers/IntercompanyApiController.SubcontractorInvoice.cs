/*
 * Records a subcontractor's tax invoice against a load in this system and stores the documents
 * sent with it. The caller's token is checked first. The load is then found by reference, rejected
 * if cancelled or assigned to a different carrier, and the supplier code to book against is
 * resolved. The accounting period and the column list shared by loadcons and loadconshist are read
 * before the transaction, and a failure in either falls back quietly. One transaction updates the
 * load, posts the ledger entries once per invoice, raises the creditor balance and archives a
 * history row. After the commit, the PDF and any attachments are stored one at a time; a failing
 * file is logged and skipped, and only the files that were stored are counted in the reply.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        /// <summary>
        /// Returns 401 when the token fails, 400 for missing references or a cancelled load, 404
        /// for an unknown load, 403 for another carrier's load and 500 for any unhandled failure.
        /// Otherwise it returns 200 with the load number and the count of stored documents.
        /// </summary>
        [HttpPost("loads/receive-subcontractor-invoice")]
        public async Task<IActionResult> ReceiveSubcontractorInvoice([FromBody] ReceiveSubcontractorInvoiceRequestDto request)
        {
            // 1. Authenticate the incoming token
            var (isAuthenticated, errorMessage, tokenUser) = await AuthenticateTokenAsync("loads");
            // The error text from the token check is passed back unchanged in the 401 body.
            if (!isAuthenticated) return Unauthorized(new { success = false, error = errorMessage });

            // Values that are only whitespace count as missing. Amounts, dates and documents are
            // not checked here, so zero or negative totals reach the later steps.
            if (request == null || string.IsNullOrWhiteSpace(request.CorderNo) || string.IsNullOrWhiteSpace(request.InvoiceNo))
                return BadRequest(new { success = false, error = "Valid corderNo and invoiceNo are required." });

            try
            {
                // This one connection serves the lookups, the transaction and the document
                // uploads, and it is disposed when the try block ends.
                using var conn = _dbConnectionFactory.CreateConnection();

                // 2. Find the client's corresponding load record using their reference number
                var client_loadcon = await conn.QueryFirstOrDefaultAsync(@"
                    SELECT LOADCONNO, CONTRACTNO, SUBCODE, ALLOCATED, LOADED, OFFLOADED, RECEIVED,
                           SINVOICED, SINVOICENO, CORDERNO, CANCEL, REGNO
                    FROM loadcons
                    WHERE CORDERNO = @CorderNo OR CAST(LOADCONNO AS CHAR) = @CorderNo
                    ORDER BY LOADCONNO DESC
                    LIMIT 1;", new { CorderNo = request.CorderNo.Trim() });

                // The lookup matches either CORDERNO or the load number as text, so "12345" also
                // finds load 12345 when no order number matches. When several rows match, the
                // highest LOADCONNO wins.
                if (client_loadcon == null)
                    return NotFound(new { success = false, error = $"Load reference '{request.CorderNo}' was not found in host system." });

                int clientLoadConNo = Convert.ToInt32(client_loadcon.LOADCONNO);
                // A null CANCEL counts as "N", and the value is trimmed and upper-cased, so " y "
                // also counts as cancelled.
                string cancelFlag = Convert.ToString(client_loadcon.CANCEL ?? "N").ToUpperInvariant().Trim();
                
                if (cancelFlag == "Y")
                    return BadRequest(new { success = false, error = $"Host load #{clientLoadConNo} is marked as CANCELLED." });

                // Determine our system's subcode for them
                string carrierSubCode = Convert.ToString(tokenUser?.supplier_code ?? "").Trim();
                string contractSubCode = Convert.ToString(client_loadcon.SUBCODE ?? "").Trim();

                // The carrier check runs only when both codes are present and the load's code is
                // not "999999" or "0", which are treated like a blank code. The comparison ignores
                // case: a token code "ABC01" passes a load code "abc01", but a load code "XYZ"
                // gets 403.
                if (!string.IsNullOrWhiteSpace(carrierSubCode) &&
                    !string.IsNullOrWhiteSpace(contractSubCode) && contractSubCode != "999999" && contractSubCode != "0" &&
                    !string.Equals(carrierSubCode, contractSubCode, StringComparison.OrdinalIgnoreCase))
                    return StatusCode(403, new { success = false, error = $"Host load #{clientLoadConNo} is not assigned to this carrier." });
                
                // The code is picked in this order: the token's supplier code, then the load's own
                // code unless it is blank, "999999" or "0", then the trimmed request SubCode, then
                // the literal "CARRIER". The result overwrites loadcons.SUBCODE and becomes the
                // ACCOUNT of the ledger posting and the key for the balance update.
                string resolvedSubCode = !string.IsNullOrWhiteSpace(carrierSubCode) ? carrierSubCode :
                                         (!string.IsNullOrWhiteSpace(contractSubCode) && contractSubCode != "999999" && contractSubCode != "0") ? contractSubCode :
                                         (!string.IsNullOrWhiteSpace(request.SubCode) ? request.SubCode.Trim() : "CARRIER");

                // An unset InvoiceDate, which is DateTime.MinValue, falls back to today, and any
                // time part is dropped.
                DateTime invDate = request.InvoiceDate > DateTime.MinValue ? request.InvoiceDate.Date : DateTime.Today;
                // BeginTransaction below needs an open connection, so it is opened here if it is
                // not already open.
                if (conn.State != ConnectionState.Open) conn.Open();

                // Determine accounting period from systemdefaults if possible
                string period = invDate.ToString("yyyyMM");
                // The period starts as the invoice date in yyyyMM form, so a March invoice gives
                // the four-digit year followed by 03. A non-blank curr_period from systemdefaults
                // replaces it, and any error in reading it keeps the date-based value.
                try
                {
                    var currPeriod = await conn.ExecuteScalarAsync<string>(@"
                        SELECT COALESCE(curr_period, '') FROM systemdefaults LIMIT 1;");
                    if (!string.IsNullOrWhiteSpace(currPeriod))
                        period = currPeriod.Trim();
                }
                catch { }

                // Dynamically resolve common columns between loadcons and loadconshist
                List<string> commonHistCols = new List<string>();
                // Any failure here leaves the column list empty, and Step C then skips the history
                // archive entirely.
                try
                {
                    // AUTONO and generated columns are left out, because generated columns cannot
                    // be given values in an INSERT.
                    var histColsEnum = await conn.QueryAsync<string>(@"
                        SELECT COLUMN_NAME 
                        FROM INFORMATION_SCHEMA.COLUMNS 
                        WHERE TABLE_SCHEMA = DATABASE() 
                          AND TABLE_NAME = 'loadconshist' 
                          AND COLUMN_NAME != 'AUTONO'
                          AND (EXTRA NOT LIKE '%GENERATED%' OR EXTRA IS NULL);");
                    // The sets ignore case, so columns whose names differ only in case still match
                    // when the two lists are intersected.
                    var histCols = histColsEnum.ToHashSet(StringComparer.OrdinalIgnoreCase);

                    var liveColsEnum = await conn.QueryAsync<string>(@"
                        SELECT COLUMN_NAME 
                        FROM INFORMATION_SCHEMA.COLUMNS 
                        WHERE TABLE_SCHEMA = DATABASE() 
                          AND TABLE_NAME = 'loadcons' 
                          AND (EXTRA NOT LIKE '%GENERATED%' OR EXTRA IS NULL);");
                    var liveCols = liveColsEnum.ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // Only columns present in both tables are copied, which keeps the archive
                    // INSERT valid when either table has extra columns.
                    commonHistCols = histCols.Intersect(liveCols, StringComparer.OrdinalIgnoreCase).ToList();
                }
                catch { }

                // ── DATABASE UPDATE TRANSACTION ─────────────────────────────
                using (var tran = conn.BeginTransaction())
                {
                    // Steps A to C share one transaction. In Step A the invoice figures, the
                    // SUBCODE and the Y flags with today's dates are always overwritten. Waybills,
                    // docket, registration and fleet number change only when the new value is
                    // non-blank, and masses change only when the new value is above zero.
                    // Resending an invoice therefore rewrites the load, and the number of rows
                    // updated is not checked.
                    try
                    {
                        // Step A: Update loadcons so the client application sees the Tax Invoice attached!
                        await conn.ExecuteAsync(@"
                            UPDATE loadcons
                            SET SUBCODE = @SubCode,
                                SINVOICENO = @InvoiceNo,
                                SINVOICEDDATE = @InvoiceDate,
                                SINVTONS = @Tons,
                                SINVRATE = @Rate,
                                SINVSUBT = @Subtotal,
                                SINVVATPERC = @VatPerc,
                                SINVVAT = @Vat,
                                SINVTOTAL = @Total,
                                SINVOICED = 'Y',
                                RECEIVED = 'Y',
                                RECEIVEDDATE = CURDATE(),
                                OFFLOADWAYBILL = CASE WHEN TRIM(COALESCE(@OffloadWaybill, '')) <> '' THEN @OffloadWaybill ELSE OFFLOADWAYBILL END,
                                LOADWAYBILL = CASE WHEN TRIM(COALESCE(@LoadWaybill, '')) <> '' THEN @LoadWaybill ELSE LOADWAYBILL END,
                                DOCKETNO = CASE WHEN TRIM(COALESCE(@DocketNo, '')) <> '' THEN @DocketNo ELSE DOCKETNO END,
                                LOADTARE = CASE WHEN @LoadTare > 0 THEN @LoadTare ELSE LOADTARE END,
                                LOADGROSS = CASE WHEN @LoadGross > 0 THEN @LoadGross ELSE LOADGROSS END,
                                OFFTARE = CASE WHEN @OffTare > 0 THEN @OffTare ELSE OFFTARE END,
                                OFFGROSS = CASE WHEN @OffGross > 0 THEN @OffGross ELSE OFFGROSS END,
                                LOADMASS = CASE WHEN @LoadMass > 0 THEN @LoadMass ELSE LOADMASS END,
                                OFFMASS = CASE WHEN @OffMass > 0 THEN @OffMass ELSE OFFMASS END,
                                REGNO = CASE WHEN TRIM(COALESCE(@RegNo, '')) <> '' THEN @RegNo ELSE REGNO END,
                                FLEETNO = CASE WHEN TRIM(COALESCE(@FleetNo, '')) <> '' THEN @FleetNo ELSE FLEETNO END,
                                FILESCANNED = 'Y',
                                SCANNEDDATE = CURDATE()
                            WHERE LOADCONNO = @ClientLoadConNo;",
                            new
                            {
                                ClientLoadConNo = clientLoadConNo,
                                SubCode = resolvedSubCode,
                                InvoiceNo = request.InvoiceNo.Trim(),
                                InvoiceDate = invDate,
                                Tons = request.Tons,
                                Rate = request.Rate,
                                Subtotal = request.Subtotal,
                                VatPerc = request.VatPerc,
                                Vat = request.Vat,
                                Total = request.Total,
                                OffloadWaybill = request.OffloadWaybill,
                                LoadWaybill = request.LoadWaybill,
                                DocketNo = request.DocketNo,
                                LoadTare = request.LoadTare,
                                LoadGross = request.LoadGross,
                                OffTare = request.OffTare,
                                OffGross = request.OffGross,
                                LoadMass = request.LoadMass,
                                OffMass = request.OffMass,
                                RegNo = request.RegNo,
                                FleetNo = request.FleetNo
                            }, tran);

                        // Step B: Post to audit trails only if not already posted, and total is greater than zero
                        int existingAudit = await conn.ExecuteScalarAsync<int>(@"
                            SELECT COUNT(*) FROM audittrans
                            WHERE TRANTYPE = 'CI' AND TRIM(TRANNO) = @InvoiceNo AND TRIM(ACCOUNT) = @SubCode;",
                            new { InvoiceNo = request.InvoiceNo.Trim(), SubCode = resolvedSubCode }, tran);

                        // Posting runs only when no CI entry exists yet for this invoice number
                        // and account, and only when Total is positive. A resend updates the load
                        // again but never posts twice, and a zero total also skips the balance
                        // update.
                        if (existingAudit == 0 && request.Total > 0)
                        {
                            // Invoices carrying VAT book their expense to EXPCNTRL, and those
                            // without VAT book to EXPNVAT. The same code goes into FINCODE and
                            // onto the expense detail line.
                            string expGl = request.Vat > 0 ? "EXPCNTRL" : "EXPNVAT";

                            // Post the subcontractor invoice audit transaction (credit to the subcontractor)
                            int ciAuditNo = await conn.ExecuteScalarAsync<int>(@"
                                INSERT INTO audittrans (
                                    TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                                    DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                                    LOADDIESELORDER, FINCODE, FULLPAID, SYSTEMTYPE, SYSTEMDATETIME, BALANCEDUE
                                ) VALUES (
                                    'CI', @InvoiceNo, @SubCode, @InvoiceDate, @Period, 'INTERCOMPANY',
                                    0.00, @Total, @Subtotal, @Vat, @Tons, @Rate,
                                    @ClientLoadConNo, @ExpGl, 'N', 1, NOW(), @Total
                                );
                                SELECT LAST_INSERT_ID();",
                                new
                                {
                                    InvoiceNo = request.InvoiceNo.Trim(),
                                    SubCode = resolvedSubCode,
                                    InvoiceDate = invDate,
                                    Period = period,
                                    Total = request.Total,
                                    Subtotal = request.Subtotal,
                                    Vat = request.Vat,
                                    Tons = request.Tons,
                                    Rate = request.Rate,
                                    ClientLoadConNo = clientLoadConNo,
                                    ExpGl = expGl
                                }, tran);

                            // Detail lines are written only when an insert id came back, but the
                            // balance update after this block runs either way. Total is credited
                            // to CREDCONTROL and VAT plus Subtotal are debited, so subtotal 1000,
                            // VAT 150 and total 1150 give a 1150 credit against debits of 150 and
                            // 1000.
                            if (ciAuditNo > 0)
                            {
                                // Credit CREDCONTROL
                                await conn.ExecuteAsync(@"
                                    INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                    VALUES (@AuditNo, 'CREDCONTROL', 0, @Credit);",
                                    new { AuditNo = ciAuditNo, Credit = request.Total }, tran);

                                // Debit VATIN (if any)
                                if (request.Vat > 0)
                                {
                                    // A zero VAT amount writes no VATIN line.
                                    await conn.ExecuteAsync(@"
                                        INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                        VALUES (@AuditNo, 'VATIN', @Vat, 0);",
                                        new { AuditNo = ciAuditNo, Vat = request.Vat }, tran);
                                }

                                // Debit expense account
                                if (request.Subtotal > 0)
                                {
                                    // This debit uses the same expense code chosen for the header
                                    // row.
                                    await conn.ExecuteAsync(@"
                                        INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                        VALUES (@AuditNo, @ExpGl, @Subtotal, 0);",
                                        new { AuditNo = ciAuditNo, ExpGl = expGl, Subtotal = request.Subtotal }, tran);
                                }
                            }

                            // Update subcontractor account balance (Creditor owed)
                            await conn.ExecuteAsync(@"
                                UPDATE subgeneralinfo
                                SET CURRENTBALANCE = COALESCE(CURRENTBALANCE, 0) + @Total
                                WHERE CRNUMBER = @SubCode;",
                                new { Total = request.Total, SubCode = resolvedSubCode }, tran);
                        }

                        // Step C: Archive the updated load into loadconshist
                        if (commonHistCols.Any())
                        {
                            // This inner catch only logs an archive failure, so the load update
                            // and the ledger postings above still commit.
                            try
                            {
                                // At most one history row is written per load and invoice number,
                                // so resending the same invoice does not archive it again.
                                int existsHist = await conn.ExecuteScalarAsync<int>(@"
                                    SELECT COUNT(*) FROM loadconshist
                                    WHERE LOADCONNO = @LoadNo AND TRIM(COALESCE(SINVOICENO, '')) = @InvoiceNo;",
                                    new { LoadNo = clientLoadConNo, InvoiceNo = request.InvoiceNo.Trim() }, tran);

                                if (existsHist == 0)
                                {
                                    // The column names come from INFORMATION_SCHEMA rather than
                                    // the request, and they are backtick-quoted in case any name
                                    // clashes with a keyword.
                                    string mapCols = string.Join(", ", commonHistCols.Select(c => $"`{c}`"));
                                    // In the copy, the client-side invoice columns are reset to
                                    // blank, 'N' or NULL, while every other common column keeps
                                    // the value from the live row.
                                    string selectMap = string.Join(", ", commonHistCols.Select(c => 
                                        c.Equals("DEBCODE", StringComparison.OrdinalIgnoreCase) ? "'' AS `DEBCODE`" :
                                        c.Equals("CINVOICED", StringComparison.OrdinalIgnoreCase) ? "'N' AS `CINVOICED`" :
                                        c.Equals("CINVOICENO", StringComparison.OrdinalIgnoreCase) ? "'' AS `CINVOICENO`" :
                                        c.Equals("CINVOICEDDATE", StringComparison.OrdinalIgnoreCase) ? "NULL AS `CINVOICEDDATE`" :
                                        c.Equals("LINKEDINV", StringComparison.OrdinalIgnoreCase) ? "'N' AS `LINKEDINV`" :
                                        $"`{c}`"));

                                    // The SELECT runs inside the same transaction, so it copies
                                    // the load as Step A has just updated it.
                                    string histSql = $@"INSERT INTO loadconshist ({mapCols}) SELECT {selectMap} FROM loadcons WHERE LOADCONNO = @LoadNo;";
                                    await conn.ExecuteAsync(histSql, new { LoadNo = clientLoadConNo }, tran);
                                }
                            }
                            catch (Exception histEx)
                            {
                                _logger.LogWarning(histEx, "Failed to archive client load #{ClientLoadConNo} to loadconshist", clientLoadConNo);
                            }
                        }

                        // The commit happens before any document work, so the document steps below
                        // cannot undo the invoice.
                        tran.Commit();
                    }
                    catch
                    {
                        // A failed rollback is ignored so that the original exception is the one
                        // rethrown.
                        try { tran.Rollback(); } catch { }
                        // The outer catch turns the rethrown exception into a 500, even though
                        // nothing was committed.
                        throw;
                    }
                }

                // ── DOCUMENT UPLOAD & STORAGE ROUTING ───────────────────────
                int documentsStored = 0;

                // 1. Process Tax Invoice PDF
                if (!string.IsNullOrWhiteSpace(request.InvoicePdfBase64))
                {
                    // Each document is stored outside the transaction in its own try block, so one
                    // bad file neither blocks the others nor fails the request.
                    try
                    {
                        // Invalid Base64 throws a FormatException here, which the catch below logs
                        // before moving on.
                        byte[] pdfBytes = Convert.FromBase64String(request.InvoicePdfBase64);
                        // Only a null file name falls back to the default, so an empty name is
                        // kept as it is. For invoice "INV-7" the default is
                        // "INV-7_TaxInvoice.pdf".
                        string fileName = request.InvoicePdfFileName ?? $"{request.InvoiceNo.Trim()}_TaxInvoice.pdf";

                        // An existing, non-archived scan row for the same load and display name is
                        // reused, taking the highest AUTONO, so resending the same file name does
                        // not add a new row.
                        int autoNo = await conn.ExecuteScalarAsync<int>(@"
                            SELECT COALESCE(MAX(AUTONO), 0)
                            FROM scancsloads
                            WHERE LOADCONNO = @ClientLoadConNo
                              AND FILEDISPLAYNAME = @DisplayName
                              AND (archived IS NULL OR archived != 'Y');",
                            new { ClientLoadConNo = clientLoadConNo, DisplayName = fileName });

                        if (autoNo <= 0)
                        {
                            // A new scan row is created with SCANTYPE 1, and its id becomes the
                            // key that the stored file is saved under.
                            autoNo = await conn.ExecuteScalarAsync<int>(@"
                                INSERT INTO scancsloads (SCANTYPE, LOADCONNO, SCANDATE, FILEDISPLAYNAME)
                                VALUES (1, @ClientLoadConNo, CURDATE(), @DisplayName);
                                SELECT LAST_INSERT_ID();",
                                new { ClientLoadConNo = clientLoadConNo, DisplayName = fileName });
                        }

                        // The file is counted only when the storage call reports success.
                        if (autoNo > 0)
                        {
                            bool stored = await _loadDocumentStorage.UploadLoadDocumentWithConnectionAsync(
                                conn, autoNo, clientLoadConNo, fileName, pdfBytes);
                            if (stored) documentsStored++;
                        }
                    }
                    catch (Exception pdfEx)
                    {
                        _logger.LogWarning(pdfEx, "Failed to store Tax Invoice PDF for load #{ClientLoadConNo}", clientLoadConNo);
                    }
                }

                // 2. Process Attached Subcontractor Documents (POD, Waybill, Weighbridge, Dispatch Note)
                if (request.Documents != null && request.Documents.Any())
                {
                    // Each attachment is handled on its own, and a failure is logged without
                    // stopping the loop.
                    foreach (var doc in request.Documents)
                    {
                        // An attachment with no content is skipped without logging and is not
                        // counted.
                        if (string.IsNullOrWhiteSpace(doc.Base64Content)) continue;

                        try
                        {
                            byte[] fileBytes = Convert.FromBase64String(doc.Base64Content);
                            // Attachments without a name share "Document.pdf", so later ones find
                            // the first one's scan row and upload to that same AUTONO.
                            string fileName = string.IsNullOrWhiteSpace(doc.DisplayName) ? "Document.pdf" : doc.DisplayName.Trim();

                            int autoNo = await conn.ExecuteScalarAsync<int>(@"
                                SELECT COALESCE(MAX(AUTONO), 0)
                                FROM scancsloads
                                WHERE LOADCONNO = @ClientLoadConNo
                                  AND FILEDISPLAYNAME = @DisplayName
                                  AND (archived IS NULL OR archived != 'Y');",
                                new { ClientLoadConNo = clientLoadConNo, DisplayName = fileName });

                            if (autoNo <= 0)
                            {
                                // Unlike the invoice PDF, the scan type for this row comes from
                                // the attachment itself.
                                autoNo = await conn.ExecuteScalarAsync<int>(@"
                                    INSERT INTO scancsloads (SCANTYPE, LOADCONNO, SCANDATE, FILEDISPLAYNAME)
                                    VALUES (@ScanType, @ClientLoadConNo, CURDATE(), @DisplayName);
                                    SELECT LAST_INSERT_ID();",
                                    new { ScanType = doc.ScanType, ClientLoadConNo = clientLoadConNo, DisplayName = fileName });
                            }

                            if (autoNo > 0)
                            {
                                bool stored = await _loadDocumentStorage.UploadLoadDocumentWithConnectionAsync(
                                    conn, autoNo, clientLoadConNo, fileName, fileBytes);
                                // Only uploads that report success add to the count returned in
                                // the reply.
                                if (stored) documentsStored++;
                            }
                        }
                        catch (Exception docEx)
                        {
                            // The name is logged exactly as sent, untrimmed and possibly null.
                            _logger.LogWarning(docEx, "Failed to store attached doc '{DocName}' for load #{ClientLoadConNo}", doc.DisplayName, clientLoadConNo);
                        }
                    }
                }

                // Success is returned even when no document was stored. The message uses the
                // untrimmed invoice number, while InvoiceNo in the reply is trimmed.
                return Ok(new ReceiveSubcontractorInvoiceResponseDto
                {
                    Success = true,
                    ClientLoadConNo = clientLoadConNo,
                    InvoiceNo = request.InvoiceNo.Trim(),
                    DocumentsStored = documentsStored,
                    Message = $"Tax Invoice {request.InvoiceNo} recorded against host Load #{clientLoadConNo}. {documentsStored} document(s) uploaded."
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing subcontractor invoice postback");
                // The exception's message is sent back to the caller in the 500 body.
                return StatusCode(500, new { success = false, error = ex.Message });
            }
        }
    }
}
