/*
 * Issues a supplier debit note, transaction type 'CD', inside one database transaction. The
 * request is validated, and the note number is rejected if this supplier already has it in
 * audittrans or stocktransheader. VAT is allowed only when the linked original invoice carried
 * VAT. The code then writes an audit record, a stocktransheader row and one row per line item.
 * Line items go to stocktransmisc when the linked invoice is judged ad hoc, and to stocktrans
 * otherwise. Every query and helper call passes the same connection and transaction, so an
 * exception after the transaction opens rolls back all writes.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Data;
using Talnomex.Dashboard.Backend.Database;
using Polly;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenanceInvoicingController : ControllerBase
{
    [HttpPost("supplier-debit-note")]
    public async Task<IActionResult> IssueSupplierDebitNote([FromBody] SupplierAdjustmentRequest request)
    {
        // These checks run before any connection is opened and each returns 400. A financial
        // period must be present and greater than zero. The resolved period can still differ from
        // the requested one, because the helper call below decides it.
        if (request == null || string.IsNullOrWhiteSpace(request.SupplierCode)) return BadRequest(new { message = "Supplier code is required." });
        if (string.IsNullOrWhiteSpace(request.DocNo)) return BadRequest(new { message = "Supplier Debit Note Number is required." });
        if (request.DocDate == null) return BadRequest(new { message = "Debit Note Date is required." });
        if (request.FinPeriod == null || request.FinPeriod.Value <= 0) return BadRequest(new { message = "Financial Period is required." });

        using var conn = _dbConnectionFactory.CreateConnection();
        // The connection is opened only when the factory has not already opened it, because
        // BeginTransaction needs an open connection.
        if (conn.State != ConnectionState.Open) conn.Open();
        using var tran = conn.BeginTransaction();
        // This flag marks that Commit has run, so the catch block never tries to roll back a
        // transaction that was already committed.
        bool committed = false;

        try
        {
            string docNo = request.DocNo.Trim();
            string suppCodeTrim = request.SupplierCode.Trim();

            // TRANNO is compared both raw and trimmed, so a stored value padded with spaces still
            // counts as a duplicate. For example, a stored "DN100 " matches the trimmed input
            // "DN100". UNION ALL adds the matches from both tables together.
            var duplicateCount = await conn.ExecuteScalarAsync<int>(
                @"
                    SELECT COUNT(*) FROM (
                        SELECT 1 FROM audittrans
                        WHERE ACCOUNT = @Account AND TRANTYPE = 'CD' AND (TRANNO = @DocNo OR TRIM(TRANNO) = @DocNo)
                        UNION ALL
                        SELECT 1 FROM stocktransheader
                        WHERE ACCOUNTCODE = @Account AND TRANTYPE = 'CD' AND (TRANNO = @DocNo OR TRIM(TRANNO) = @DocNo)
                    ) t;",
                new { Account = suppCodeTrim, DocNo = docNo }, tran);

            // The conflict returns 409 before anything has been written.
            if (duplicateCount > 0)
                return Conflict(new { message = $"Supplier Debit Note number '{docNo}' already exists for supplier '{suppCodeTrim}'." });

            DateTime docDate = request.DocDate.Value;
            // The helper's result, not request.FinPeriod, is the period written on the stocktrans
            // and stocktransmisc rows and the last period passed to the audit record.
            int resolvedPeriodDebit = await ResolveValidMaintenancePeriodAsync(conn, tran, docDate, request.FinPeriod);
            int docPeriodDebit = resolvedPeriodDebit;

            decimal excl = request.AmountExcl;
            bool origInvoiceHadVat = false;
            // The VAT lookup tries audittrans, then stocktransheader, then jobcardsuppinv, and
            // stops at the first table that returns a row. Without an original invoice number, the
            // note carries no VAT.
            if (!string.IsNullOrWhiteSpace(request.OriginalInvoiceNo))
            {
                // Among 'CI' and 'IN' rows, only the newest by AUTONO is read.
                var origVat = await conn.QueryFirstOrDefaultAsync<decimal?>(
                    @"
                        SELECT COALESCE(VATAMOUNT, 0) FROM audittrans 
                        WHERE TRANNO = @InvNo AND TRANTYPE IN ('CI', 'IN') AND ACCOUNT = @Account 
                        ORDER BY AUTONO DESC LIMIT 1;",
                    new { InvNo = request.OriginalInvoiceNo.Trim(), Account = request.SupplierCode.Trim() }, tran);

                // This is null only when no row exists. Because of COALESCE, a found row with a
                // NULL or zero VAT amount yields 0 and stops the cascade.
                if (origVat == null)
                {
                    origVat = await conn.QueryFirstOrDefaultAsync<decimal?>(
                        @"
                            SELECT COALESCE(TOTALVAT, 0) FROM stocktransheader 
                            WHERE TRANNO = @InvNo AND ACCOUNTCODE = @Account LIMIT 1;",
                        new { InvNo = request.OriginalInvoiceNo.Trim(), Account = request.SupplierCode.Trim() }, tran);
                }

                if (origVat == null)
                {
                    origVat = await conn.QueryFirstOrDefaultAsync<decimal?>(
                        @"
                            SELECT COALESCE(TOTALCOSTVAT, 0) FROM jobcardsuppinv 
                            WHERE INVNO = @InvNo AND SUPPCODE = @Account LIMIT 1;",
                        new { InvNo = request.OriginalInvoiceNo.Trim(), Account = request.SupplierCode.Trim() }, tran);
                }

                // Only a strictly positive VAT amount counts as "had VAT".
                origInvoiceHadVat = (origVat ?? 0m) > 0m;
            }

            // The VAT comes from the request and is not recalculated from the exclusive amount.
            // For example, excl 1000 with a requested VAT of 150 gives incl 1150 when the original
            // had VAT. If it did not, the VAT becomes 0 and incl is 1000.
            decimal vat = origInvoiceHadVat ? request.VatAmount : 0m;
            decimal incl = excl + vat;
            // UserCode is preferred, and SlnCode is used only when UserCode is null.
            string auditUser = GetCurrentUserSln(request.UserCode ?? request.SlnCode);
            int refPeriod = await GetLinkedInvoicePeriodAsync(conn, tran, request.OriginalInvoiceNo, request.SupplierCode);

            // This result picks the table for the line items and the final argument of the audit
            // call: 6 when ad hoc, 4 otherwise.
            bool isDebitAdHoc = await IsInvoiceAdHocAsync(conn, tran, request.OriginalInvoiceNo, request.JobCardNo, request.OrderNo);

            // With no reason given, the same default text is used here, in the header remarks and
            // in the stocktrans reason column.
            await RecordFinancialAuditAsync(conn, tran, "CD", docNo, request.SupplierCode.Trim(), docDate, 0m, incl, excl, vat, 1m, excl, 
                                            request.OriginalInvoiceNo?.Trim() ?? "", request.JobCardNo, 
                                            string.IsNullOrWhiteSpace(request.Reason) ? "Supplier Supplementary Debit Note" : request.Reason.Trim(), auditUser, refPeriod, docPeriodDebit, isDebitAdHoc ? 6 : 4);

            // Both TRANREF and SUPPREF hold the original invoice number, or an empty string.
            // CAPTUREDATE is the document date rather than the current time.
            await conn.ExecuteAsync(
                @"
                    INSERT INTO stocktransheader (
                        ACCOUNTCODE, SITECODE, TRANDATE, TRANTYPE, TRANNO,
                        TRANREF, SUPPREF, TOTALEXCL, TOTALVAT, TOTALINCL,
                        REMARKS, CAPTUREDATE, CAPTUREUSER
                    ) VALUES (
                        @AccountCode, 1, @TranDate, 'CD', @TranNo,
                        @TranRef, @SuppRef, @TotalExcl, @TotalVat, @TotalIncl,
                        @Remarks, @CaptureDate, @CaptureUser
                    );",
                new
                {
                    AccountCode = request.SupplierCode.Trim(),
                    TranDate = docDate.Date, TranNo = docNo,
                    TranRef = request.OriginalInvoiceNo?.Trim() ?? "", SuppRef = request.OriginalInvoiceNo?.Trim() ?? "",
                    TotalExcl = excl, TotalVat = vat, TotalIncl = incl,
                    Remarks = string.IsNullOrWhiteSpace(request.Reason) ? "Supplier Supplementary Debit Note" : request.Reason.Trim(),
                    CaptureDate = docDate.Date, CaptureUser = auditUser
                }, tran);

            // When no lines are supplied, one line is built that carries the whole amount. Its
            // VatPerc is 15 when the original had VAT, so a line VAT of 0 can still be recomputed
            // from that rate.
            var linesToProcess = (request.Lines != null && request.Lines.Count > 0) 
                ? request.Lines 
                : new List<InvoiceItemLineDto> { new InvoiceItemLineDto { 
                    Description = string.IsNullOrWhiteSpace(request.Reason) ? "Debit Adjustment" : request.Reason.Trim(),
                    Qty = 1, UnitPrice = excl, AmountExcl = excl, 
                    VatPerc = origInvoiceHadVat ? 15.00m : 0.00m, VatAmount = vat, AmountIncl = incl } };

            // Both branches work out each line's amounts the same way. They differ in the target
            // table, the description length limit and the default SystemType.
            if (isDebitAdHoc)
            {
                // PROCESS DEBIT NOTE LINES TO MISC
                foreach (var li in linesToProcess)
                {
                    // A positive AmountExcl on the line wins. Otherwise Qty times UnitPrice is
                    // rounded to 2 decimals, for example 2 × 12.345 = 24.69. Line amounts are
                    // worked out on their own and are not checked against the header totals.
                    decimal lineExcl = li.AmountExcl > 0 ? li.AmountExcl : Math.Round(li.Qty * li.UnitPrice, 2);
                    // A positive VatAmount on the line is used as given. Otherwise VAT is computed
                    // from VatPerc, for example 24.69 × 15% = 3.7035, rounded to 3.70. The line
                    // VAT is always 0 when the original had no VAT.
                    decimal lineVat = origInvoiceHadVat ? (li.VatAmount > 0 ? li.VatAmount : Math.Round(lineExcl * (li.VatPerc / 100m), 2)) : 0m;
                    decimal lineIncl = lineExcl + lineVat;
                    // The misc branch cuts descriptions to 50 characters. A blank description
                    // becomes "Debit Item".
                    string safeDesc = string.IsNullOrWhiteSpace(li.Description) ? "Debit Item" : (li.Description.Length > 50 ? li.Description.Substring(0, 50) : li.Description);

                    // Misc rows are written with STOCKITEM 'N' and SystemType 6 unless the line
                    // gives a positive value. TRANUSER is cut to 15 characters. VATITEM is 'Y'
                    // only when the line VAT is above zero.
                    await conn.ExecuteAsync(
                        @"
                            INSERT INTO stocktransmisc (
                                TRANTYPE, TRANNO, TRANDATE, TRANUSER, TRANPERIOD,
                                ACCOUNTCODE, STOCKITEM, STOCKCODE, STOCKDESCRIPTION,
                                SITECODE, TOTAL, SUBTOTAL, VATAMOUNT, UNITPRICE,
                                DEBITQTY, DEBITAMOUNT, CREDITQTY, CREDITAMOUNT,
                                SYSTEMTYPE, VATPERC, VATITEM, STOCKQTY,
                                TRUCKREGNO, TRAILERREGNO, COSTGROUP, VEHGROUP, glaccount, REFNO
                            ) VALUES (
                                'CD', @TranNo, @TranDate, @TranUser, @TranPeriod,
                                @AccountCode, 'N', @StockCode, @Description,
                                1, @Total, @Subtotal, @VatAmount, @UnitPrice,
                                @Qty, @Subtotal, 0, 0,
                                @SystemType, @VatPerc, @VatItem, @Qty,
                                @TruckRegNo, @TrailerRegNo, @CostGroup, @VehGroup, @GlAccount, @RefNo
                            );",
                        new
                        {
                            TranNo = docNo, TranDate = docDate.Date, TranUser = auditUser.Length > 15 ? auditUser.Substring(0, 15) : auditUser,
                            TranPeriod = docPeriodDebit, AccountCode = request.SupplierCode.Trim(), StockCode = (li.StockCode ?? "").Trim(),
                            Description = safeDesc, Total = lineIncl, Subtotal = lineExcl, VatAmount = lineVat,
                            UnitPrice = li.UnitPrice, Qty = li.Qty, 
                            SystemType = li.SystemType > 0 ? li.SystemType : 6, 
                            VatPerc = origInvoiceHadVat ? li.VatPerc : 0.00m, 
                            VatItem = lineVat > 0 ? "Y" : "N",
                            TruckRegNo = (li.TruckRegNo ?? "").Trim(), TrailerRegNo = (li.TrailerRegNo ?? "").Trim(), 
                            CostGroup = li.CostGroup ?? 0, VehGroup = li.VehGroup ?? 0, 
                            GlAccount = (li.GlAccount ?? "").Trim(), RefNo = request.OriginalInvoiceNo?.Trim() ?? ""
                        }, tran);
                }
            }
            else
            {
                // PROCESS DEBIT NOTE LINES TO MAINTENANCE
                foreach (var li in linesToProcess)
                {
                    decimal lineExcl = li.AmountExcl > 0 ? li.AmountExcl : Math.Round(li.Qty * li.UnitPrice, 2);
                    decimal lineVat = origInvoiceHadVat ? (li.VatAmount > 0 ? li.VatAmount : Math.Round(lineExcl * (li.VatPerc / 100m), 2)) : 0m;
                    decimal lineIncl = lineExcl + lineVat;
                    // The maintenance branch allows 100 characters, twice the misc limit.
                    string safeDesc = string.IsNullOrWhiteSpace(li.Description) ? "Debit Item" : (li.Description.Length > 100 ? li.Description.Substring(0, 100) : li.Description);

                    // Maintenance rows are written with STOCKITEM 'Y', and the original invoice
                    // number goes into both REFNO and LINKEDINVNO. ORDERNO is 0 when the request
                    // has none. SYSTEMDATETIME takes the document date, and the default SystemType
                    // is 1.
                    await conn.ExecuteAsync(
                        @"
                            INSERT INTO stocktrans (
                                TRANTYPE, TRANNO, REFNO, LINKEDINVNO, TRANDATE, TRANUSER, TRANPERIOD,
                                ACCOUNTCODE, STOCKITEM, STOCKCODE, ORDERNO, DELNO,
                                WAREHOUSENO, SITECODE, TOTAL, SUBTOTAL, VATAMOUNT,
                                UNITPRICE, DEBITQTY, CREDITQTY, DEBITAMOUNT, CREDITAMOUNT,
                                STOCKQTY, SYSTEMTYPE, SYSTEMDATETIME, CACCOUNT_EXPORT,
                                VATPERC, VATITEM, STOCKDESCRIPTION, GLACCOUNT, reason
                            ) VALUES (
                                'CD', @TranNo, @RefNo, @RefNo, @TranDate, @TranUser, @TranPeriod,
                                @AccountCode, 'Y', @StockCode, @OrderNo, 0,
                                1, 1, @Total, @Subtotal, @VatAmount,
                                @UnitPrice, @Qty, 0, @Subtotal, 0,
                                @Qty, @SystemType, @TranDate, 'N',
                                @VatPerc, @VatItem, @Description, @GlAccount, @Reason
                            );",
                        new
                        {
                            TranNo = docNo,
                            RefNo = request.OriginalInvoiceNo?.Trim() ?? "", TranDate = docDate.Date, TranUser = auditUser.Length > 15 ? auditUser.Substring(0, 15) : auditUser,
                            TranPeriod = docPeriodDebit, AccountCode = request.SupplierCode.Trim(), StockCode = (li.StockCode ?? "").Trim(),
                            OrderNo = request.OrderNo ?? 0, Total = lineIncl, Subtotal = lineExcl, VatAmount = lineVat,
                            UnitPrice = li.UnitPrice, Qty = li.Qty, 
                            SystemType = li.SystemType > 0 ? li.SystemType : 1, 
                            VatPerc = origInvoiceHadVat ? li.VatPerc : 0.00m, 
                            VatItem = lineVat > 0 ? "Y" : "N",
                            Description = safeDesc, GlAccount = (li.GlAccount ?? "").Trim(), 
                            Reason = string.IsNullOrWhiteSpace(request.Reason) ? "Supplier Supplementary Debit Note" : request.Reason.Trim()
                        }, tran);
                }
            }

            // The commit happens only after the audit record, the header and every line have been
            // written, so a note is never left with only some of its rows.
            tran.Commit();
            committed = true;

            // The returned amount is the header's VAT-inclusive total, not a sum of the line
            // totals.
            return Ok(new { success = true, message = "Supplier Debit Note #" + docNo + " issued successfully.", docNo = docNo, amount = incl });
        }
        catch (Exception ex)
        {
            // Any exception from the queries or helpers ends here. The caller gets a 500 response
            // with the exception message in details.
            if (!committed) tran.Rollback();
            return StatusCode(500, new { message = "Failed to issue supplier debit note", details = ex.Message });
        }
    }
}
