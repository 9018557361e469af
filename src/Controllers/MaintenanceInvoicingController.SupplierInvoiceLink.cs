/*
 * Posts a supplier tax invoice against a maintenance job card inside one database transaction: it
 * locks the job card, checks the invoice number is unique for the supplier, writes one header row,
 * then one transaction row per invoice line, and flags the job card as invoiced along with a
 * financial audit entry. Totals and line rows come from the request when it supplies lines,
 * otherwise from stored job card data. Only after the commit does it archive any staged invoice
 * document and mark the originating draft as posted. A duplicate invoice yields a 409 with a
 * confirmation flag, and other failures yield a 500.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.CSharp.RuntimeBinder;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        /// <summary>
        /// Links a supplier tax invoice to a maintenance job card by creating a stocktrans row per line item.
        /// On success, sets jobcards.CNVOICED='Y'.
        /// </summary>
        [HttpPost("job-card/{jobcardNo}/link-supplier-invoice")]
        public async Task<IActionResult> LinkSupplierInvoice(int jobcardNo, [FromBody] SupplierJobcardInvoiceRequest request)
        {
            // The job card number is read from the request body, so a missing body or a
            // non-positive number stops the call before any connection is opened.
            if (request == null || request.JobCardNo <= 0)
                return BadRequest(new { error = "Job Card number is required." });
            if (string.IsNullOrWhiteSpace(request.InvoiceNo))
                return BadRequest(new { error = "Supplier Tax Invoice Number is required." });

            // The connection is opened only if the factory returned it closed, because
            // BeginTransaction needs an open connection.
            using var conn = _dbConnectionFactory.CreateConnection();
            if (conn.State != ConnectionState.Open) conn.Open();
            using var tx = conn.BeginTransaction();
            // Tracks whether Commit has run, so the general catch does not roll back a finished
            // transaction when archiving or draft marking fails afterwards; those later failures
            // still return 500, but the posted rows stay.
            var committed = false;
            try
            {
                // 1. Verify job card exists
                var jcRow = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT * FROM jobcards WHERE JOBCARDNO = @JobCardNo FOR UPDATE;",
                    new { JobCardNo = request.JobCardNo },
                    transaction: tx);

                // Nothing has been written yet, so returning here leaves only the uncommitted
                // transaction and the row lock, both released when the using scope ends.
                if (jcRow == null)
                    return NotFound(new { error = $"Job Card #{request.JobCardNo} not found." });

                // A missing invoice date falls back to today; its date part becomes both the
                // transaction date and the capture date.
                var invoiceDate = request.InvoiceDate ?? DateTime.Today;
                // An explicit supplier code wins after trimming; otherwise the job card's
                // ACCOUNTCODE is used, then SUPPNO, then an empty string.
                string accountCode = string.IsNullOrWhiteSpace(request.SupplierCode)
                    ? (string)(jcRow.ACCOUNTCODE ?? jcRow.SUPPNO ?? string.Empty)
                    : request.SupplierCode.Trim();

                // Runs on the same connection and transaction, with this job card and draft passed
                // as exclusions; a DuplicateSupplierInvoiceException from here is turned into a
                // 409 by the first catch.
                await _supplierInvoiceValidator.EnforceUniqueSupplierInvoiceAsync(
                    accountCode,
                    request.InvoiceNo.Trim(),
                    excludeJobCardNo: request.JobCardNo,
                    existingConn: conn,
                    existingTran: tx,
                    excludeDraftId: request.DraftId);

                // 2. Compute totals
                decimal totalExcl = 0m, totalVat = 0m, totalIncl = 0m;
                // Header totals come from the first available source: summed request lines, then
                // the request's own totals when TotalIncl is non-zero, then the job card's stored
                // cost totals.
                if (request.Lines != null && request.Lines.Count > 0)
                {
                    foreach (var line in request.Lines)
                    {
                        // A zero amount is derived from quantity and price. For example, Qty 2 at
                        // UnitPrice 40 with VatPerc 15 gives excl 80.00, vat 12.00 and incl 92.00.
                        var excl = line.AmountExcl != 0 ? line.AmountExcl : Math.Round(line.Qty * line.UnitPrice, 2);
                        var vat = line.VatAmount != 0 ? line.VatAmount : Math.Round(excl * (line.VatPerc / 100m), 2);
                        var incl = excl + vat;
                        totalExcl += excl;
                        totalVat += vat;
                        totalIncl += incl;
                    }
                }
                else if (request.TotalIncl.HasValue && request.TotalIncl.Value != 0)
                {
                    // Missing excl or VAT parts count as zero here, so only TotalIncl is required
                    // to take this branch.
                    totalExcl = request.TotalExcl ?? 0m;
                    totalVat = request.VatAmount ?? 0m;
                    totalIncl = request.TotalIncl.Value;
                }
                else
                {
                    totalExcl = Convert.ToDecimal(jcRow.TOTALCOSTEXCL ?? 0);
                    totalVat = Convert.ToDecimal(jcRow.TOTALCOSTVAT ?? 0);
                    totalIncl = Convert.ToDecimal(jcRow.TOTALCOSTINCL ?? 0);
                }

                // 3. Insert stocktransheader row
                var curUser = request.UserCode ?? request.SlnCode;
                // The capture user is cut to 20 characters for both the header and the line rows.
                var recUser = GetCurrentUserSln(curUser);
                if (recUser.Length > 20) recUser = recUser.Substring(0, 20);
                const string headerSql = @"
                    INSERT INTO stocktransheader (
                        ACCOUNTCODE, SITECODE, ORDERNO, TRANDATE,
                        TRANTYPE, TRANNO, TRANREF, SUPPREF,
                        TOTALEXCL, TOTALVAT, TOTALINCL, REMARKS,
                        CAPTUREDATE, CAPTUREUSER
                    ) VALUES (
                        @AccountCode, 1, @OrderNo, @TranDate,
                        'CI', @TranNo, @TranRef, @SuppRef,
                        @TotalExcl, @TotalVat, @TotalIncl, @Remarks,
                        @CaptureDate, @CaptureUser
                    );";
                    
                // The header stores ORDERNO as text, using an empty string when the job card has
                // none.
                var getOrderNoValue = jcRow != null && jcRow.ORDERNO != null ? Convert.ToString(jcRow.ORDERNO) : "";

                await conn.ExecuteAsync(headerSql, new
                {
                    AccountCode = accountCode,
                    OrderNo = getOrderNoValue,
                    TranDate = invoiceDate.Date,
                    TranNo = request.InvoiceNo.Trim(),
                    TranRef = $"JC-{request.JobCardNo}",
                    SuppRef = $"JC-{request.JobCardNo}",
                    TotalExcl = totalExcl,
                    TotalVat = totalVat,
                    TotalIncl = totalIncl,
                    Remarks = $"Supplier Tax Invoice {request.InvoiceNo.Trim()} (Job Card #{request.JobCardNo})",
                    CaptureDate = invoiceDate.Date,
                    CaptureUser = recUser
                }, tx);

                // 4. Insert stocktrans per line
                var lines = request.Lines;
                // Without request lines, the job card's detail rows become the lines. COALESCE
                // supplies a quantity of 1, zero amounts and a default VAT percentage, and AUTONO
                // keeps them in capture order.
                if (lines == null || lines.Count == 0)
                {
                    lines = (await conn.QueryAsync<InvoiceItemLineDto>(@"
                        SELECT AUTONO AS LineId,
                               COALESCE(STOCKCODE, '') AS StockCode,
                               COALESCE(STOCKDESCRIPTION, 'Item') AS Description,
                               COALESCE(STOCKQTY, 1) AS Qty,
                               COALESCE(STOCKUNITPRICE, 0) AS UnitPrice,
                               COALESCE(TOTALEXCL, 0) AS AmountExcl,
                               COALESCE(VATPERC, 15.00) AS VatPerc,
                               COALESCE(TOTALVAT, 0) AS VatAmount,
                               COALESCE(TOTALINCL, 0) AS AmountIncl,
                               'PART' AS Category
                        FROM jobcarddetail
                        WHERE JOBCARDNO = @JcNo
                        ORDER BY AUTONO ASC;",
                        new { JcNo = request.JobCardNo }, transaction: tx)).ToList();
                }

                // The financial period is resolved once from the invoice date and any requested
                // period, and every line row and the audit entry share it.
                var finPeriod = await ResolveValidMaintenancePeriodAsync(conn, tx, invoiceDate, request.FinPeriod);
                var jobType = jcRow != null && jcRow.JOBCARDTYPE != null ? Convert.ToInt32(jcRow.JOBCARDTYPE) : 0;
                // The line rows take ORDERNO as an integer, defaulting to 0. A non-numeric value
                // throws here, and the general catch rolls back and returns 500.
                var locStr = jcRow != null && jcRow.ORDERNO != null ? Convert.ToInt32(jcRow.ORDERNO) : 0;

                foreach (var ln in lines)
                {
                    // This is the same derivation as the totals loop, so each row matches what
                    // that loop summed when the request supplied lines.
                    var lineExcl = ln.AmountExcl != 0 ? ln.AmountExcl : Math.Round(ln.Qty * ln.UnitPrice, 2);
                    var lineVat = ln.VatAmount != 0 ? ln.VatAmount : Math.Round(lineExcl * (ln.VatPerc / 100m), 2);
                    var lineIncl = lineExcl + lineVat;

                    // Each line is posted on the credit side: CREDITQTY and CREDITAMOUNT carry the
                    // quantity and excl amount, and the debit columns are zero.
                    const string lineSql = @"
                        INSERT INTO stocktrans (
                            TRANTYPE, TRANNO, REFNO, TRANDATE, TRANUSER, TRANPERIOD,
                            ACCOUNTCODE, STOCKITEM, STOCKCODE, ORDERNO, DELNO,
                            WAREHOUSENO, SITECODE, TOTAL, SUBTOTAL, VATAMOUNT,
                            UNITPRICE, DEBITQTY, CREDITQTY, DEBITAMOUNT, CREDITAMOUNT,
                            STOCKQTY, SYSTEMTYPE, SYSTEMDATETIME, CACCOUNT_EXPORT,
                            VATPERC, VATITEM, STOCKDESCRIPTION, LINKEDINVNO, GLACCOUNT,
                            jobtypeselection, reason
                        ) VALUES (
                            'CI', @TranNo, @RefNo, @TranDate, @TranUser, @TranPeriod,
                            @AccountCode, 'Y', @StockCode, @OrderNo, 0,
                            1, 1, @Total, @Subtotal, @VatAmount,
                            @UnitPrice, 0, @Qty, 0, @Subtotal,
                            @Qty, @SystemType, @TranDate, 'N',
                            @VatPerc, @VatItem, @Description, '', @GlAccount,
                            @JobType, @Reason
                        );";

                    // SystemType defaults to 1, VatItem is 'Y' only when the line has VAT, and a
                    // blank description becomes "Job Card Item" while a longer one is cut to 100
                    // characters.
                    await conn.ExecuteAsync(lineSql, new
                    {
                        TranNo = request.InvoiceNo.Trim(),
                        RefNo = $"JC-{request.JobCardNo}",
                        TranDate = invoiceDate.Date,
                        TranUser = recUser,
                        TranPeriod = finPeriod,
                        AccountCode = accountCode,
                        StockCode = (ln.StockCode ?? "").Trim(),
                        OrderNo = locStr,
                        Total = lineIncl,
                        Subtotal = lineExcl,
                        VatAmount = lineVat,
                        UnitPrice = ln.UnitPrice,
                        Qty = ln.Qty,
                        SystemType = ln.SystemType > 0 ? ln.SystemType : 1,
                        VatPerc = ln.VatPerc,
                        VatItem = lineVat != 0 ? "Y" : "N",
                        Description = string.IsNullOrWhiteSpace(ln.Description) ? "Job Card Item" : (ln.Description.Length > 100 ? ln.Description[..100] : ln.Description),
                        GlAccount = (ln.GlAccount ?? "").Trim(),
                        JobType = jobType,
                        Reason = $"JC #{request.JobCardNo}"
                    }, tx);

                }

                // 6. Mark job card as invoiced.
                // Keep INVOICED columns in sync when present.
                var markColumns = await conn.QueryAsync<string>(
                    "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'jobcards'",
                    transaction: tx);
                // The column lookup is case-insensitive, so "invoiced" in any case counts as the
                // INVOICED column being present.
                var markSet = new HashSet<string>(markColumns, StringComparer.OrdinalIgnoreCase);
                // The C-prefixed invoiced columns are always set, and the INVOICED set is added
                // only when that column exists in the current schema.
                string setClause = markSet.Contains("INVOICED")
                    ? "CNVOICED = 'Y', CINVOICEDATE = @InvDate, CINVOICEDBY = @User, INVOICED = 'Y', INVOICEDATE = @InvDate, INVOICEDBY = @User"
                    : "CNVOICED = 'Y', CINVOICEDATE = @InvDate, CINVOICEDBY = @User";
                // Only the fixed clause text is interpolated into the statement; the values are
                // passed as parameters.
                var updateJobCardSql = $"UPDATE jobcards SET {setClause} WHERE JOBCARDNO = @JobCardNo;";
                // Unlike the inserted rows, the invoice date goes into the job card with its time
                // part intact.
                await conn.ExecuteAsync(updateJobCardSql, new { InvDate = invoiceDate, User = recUser, JobCardNo = request.JobCardNo }, transaction: tx);

                // The audit entry is written inside the transaction, so it commits or rolls back
                // together with the header, line and job card changes.
                await RecordFinancialAuditAsync(
                    conn,
                    tx,
                    "CI",
                    request.InvoiceNo.Trim(),
                    accountCode,
                    invoiceDate,
                    0m,
                    totalIncl,
                    totalExcl,
                    totalVat,
                    1m,
                    totalExcl,
                    $"JC-{request.JobCardNo}",
                    request.JobCardNo,
                    $"Supplier Tax Invoice {request.InvoiceNo.Trim()} (Job Card #{request.JobCardNo})",
                    recUser,
                    null,
                    finPeriod,
                    4);

                // Everything after this point runs outside the transaction, on the same
                // connection.
                tx.Commit();
                committed = true;

                // The staged document is archived against the supplier, the trimmed invoice number
                // and the job card.
                var storedDocumentNo = await ArchiveStagedSupplierInvoiceDocumentAsync(
                    conn,
                    request.StagedDocumentToken,
                    request.StagedDocumentFileName,
                    accountCode,
                    request.InvoiceNo.Trim(),
                    request.JobCardNo,
                    "JOBCARD");
                // When no document was archived, the request's existing document number is kept,
                // so a draft can still point at an earlier upload.
                var persistedStoredDocumentNo = storedDocumentNo ?? request.ExistingDocumentAutoNo;
                // The draft is marked posted with the same invoice, supplier, user and document
                // number that were stored.
                await MarkDraftPostedIfPresentAsync(
                    conn,
                    request.DraftId,
                    request.InvoiceNo.Trim(),
                    accountCode,
                    recUser,
                    persistedStoredDocumentNo);

                // The message echoes the invoice number as sent, while the invoiceNo field holds
                // the trimmed value that was stored.
                return Ok(new
                {
                    success = true,
                    message = $"Supplier Invoice #{request.InvoiceNo} successfully linked to Job Card #{request.JobCardNo}.",
                    invoiceNo = request.InvoiceNo.Trim(),
                    jobNo = request.JobCardNo,
                    finPeriod,
                    totalExcl,
                    totalVat,
                    totalIncl,
                    storedDocumentNo = persistedStoredDocumentNo
                });
            }
            catch (DuplicateSupplierInvoiceException ex)
            {
                // This exception is raised before the commit, so rolling back is always valid
                // here; requiresConfirmation and the validator's result let the caller decide
                // whether to resubmit.
                tx.Rollback();
                return Conflict(new { error = ex.Message, requiresConfirmation = true, result = ex.Result });
            }
            catch (Exception ex)
            {
                // Failures before the commit undo every write, and failures after it leave the
                // posted invoice in place.
                if (!committed) tx.Rollback();
                return StatusCode(500, new { error = "Failed to invoice supplier job card", details = ex.Message });
            }
        }
    }
}
