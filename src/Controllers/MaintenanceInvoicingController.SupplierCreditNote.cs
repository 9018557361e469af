/*
 * Issues a supplier credit note in one database transaction. It validates the request, rejects a
 * credit note number the supplier already has, resolves the posting period and decides whether VAT
 * applies by looking up the original invoice's VAT. It then writes an audit record, a
 * stocktransheader row and one row per line to either stocktransmisc or stocktrans. The same
 * connection and transaction are passed to every helper, so all reads and writes succeed or fail
 * together. Any exception before commit rolls back and returns 500.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Data;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        /// <summary>
        /// Validation runs in order and returns the first failure as a 400 before any connection is
        /// opened.
        /// </summary>
        [HttpPost("supplier-credit-note")]
        public async Task<IActionResult> IssueSupplierCreditNote([FromBody] SupplierAdjustmentRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.SupplierCode))
                return BadRequest(new { message = "Supplier code is required." });

            if (string.IsNullOrWhiteSpace(request.DocNo))
                return BadRequest(new { message = "Supplier Credit Note Number is required." });

            if (!request.DocDate.HasValue)
                return BadRequest(new { message = "Credit Note Date is required." });

            // FinPeriod is nullable, and both null and zero or negative are rejected; the value is
            // checked again by the period resolver below.
            if (request.FinPeriod == null || request.FinPeriod <= 0)
                return BadRequest(new { message = "Financial Period is required." });

            // The connection is opened only if the factory did not already open it, because
            // BeginTransaction needs an open connection.
            using var conn = _dbConnectionFactory.CreateConnection();
            if (conn.State != ConnectionState.Open) conn.Open();
            using var tran = conn.BeginTransaction();
            // Marks a successful commit so that the catch block never calls Rollback on a
            // transaction that has already been committed.
            bool committed = false;
            try
            {
                // Trimmed values are used for the duplicate check and the inserts, so a number
                // sent as " CN100 " is stored and compared as "CN100".
                string docNo = request.DocNo.Trim();
                string suppCodeTrim = request.SupplierCode.Trim();

                // Counts 'CC' rows for this supplier in both the audit and header tables.
                // TRIM(TRANNO) also matches stored numbers with padding, so a stored "CN100 "
                // counts as a duplicate of "CN100". The same number for a different supplier is
                // allowed.
                int existingSupplierCn = await conn.ExecuteScalarAsync<int>(
                    @"
                    SELECT COUNT(*) FROM (
                        SELECT 1 FROM audittrans
                        WHERE ACCOUNT = @Account AND TRANTYPE = 'CC' AND (TRANNO = @DocNo OR TRIM(TRANNO) = @DocNo)
                        UNION ALL
                        SELECT 1 FROM stocktransheader
                        WHERE ACCOUNTCODE = @Account AND TRANTYPE = 'CC' AND (TRANNO = @DocNo OR TRIM(TRANNO) = @DocNo)
                    ) t;",
                    new { Account = suppCodeTrim, DocNo = docNo }, tran);

                // Returns before any write; the using declaration disposes the transaction without
                // committing it.
                if (existingSupplierCn > 0)
                    return Conflict(new { message = $"Supplier Credit Note number '{docNo}' already exists for supplier '{suppCodeTrim}'." });

                DateTime docDate = request.DocDate!.Value;
                // The period returned here stamps the audit record and every line row, while
                // refPeriod below comes from the linked invoice.
                int docPeriod = await ResolveValidMaintenancePeriodAsync(conn, tran, docDate, request.FinPeriod);

                decimal excl = request.AmountExcl;
                // Looks up the original invoice's VAT, first in the newest 'CI' or 'IN' audit row
                // for this supplier. COALESCE turns a found row with null VAT into 0 rather than
                // null, which stops the fallbacks below. Without an original invoice number no
                // lookup runs.
                decimal? totalVatNullableCheck = !string.IsNullOrWhiteSpace(request.OriginalInvoiceNo)
                    ? await conn.QueryFirstOrDefaultAsync<decimal?>(@"
                        SELECT COALESCE(VATAMOUNT, 0) FROM audittrans 
                        WHERE TRANNO = @InvNo AND TRANTYPE IN ('CI', 'IN') AND ACCOUNT = @Account 
                        ORDER BY AUTONO DESC LIMIT 1;", new { InvNo = request.OriginalInvoiceNo.Trim(), Account = request.SupplierCode.Trim() }, tran)
                    : null;
                // Falls back to the stock header only when no audit row matched at all.
                if (totalVatNullableCheck == null && !string.IsNullOrWhiteSpace(request.OriginalInvoiceNo))
                {
                    totalVatNullableCheck = await conn.QueryFirstOrDefaultAsync<decimal?>(@"
                        SELECT COALESCE(TOTALVAT, 0) FROM stocktransheader 
                        WHERE TRANNO = @InvNo AND ACCOUNTCODE = @Account LIMIT 1;", new { InvNo = request.OriginalInvoiceNo.Trim(), Account = request.SupplierCode.Trim() }, tran);
                }
                // Third fallback, the job card supplier invoice table, keyed by INVNO and
                // SUPPCODE.
                if (totalVatNullableCheck == null && !string.IsNullOrWhiteSpace(request.OriginalInvoiceNo))
                {
                    totalVatNullableCheck = await conn.QueryFirstOrDefaultAsync<decimal?>(@"
                        SELECT COALESCE(TOTALCOSTVAT, 0) FROM jobcardsuppinv 
                        WHERE INVNO = @InvNo AND SUPPCODE = @Account LIMIT 1;", new { InvNo = request.OriginalInvoiceNo.Trim(), Account = request.SupplierCode.Trim() }, tran);
                }
                // VAT applies only if the original invoice's VAT was above zero. Example: original
                // VAT 150, AmountExcl 500 and VatAmount 75 give incl 575. If the original had no
                // VAT, VatAmount is ignored and incl is 500.
                bool origInvoiceHadVat = (totalVatNullableCheck ?? 0) > 0;
                decimal vat = origInvoiceHadVat ? request.VatAmount : 0m;
                decimal incl = excl + vat;

                // UserCode takes precedence, with SlnCode as the fallback.
                string auditUser = GetCurrentUserSln(request.UserCode ?? request.SlnCode);
                int refPeriod = await GetLinkedInvoicePeriodAsync(conn, tran, request.OriginalInvoiceNo, request.SupplierCode);

                // This flag picks the line table below and the final numeric argument of the audit
                // call, 6 or 4.
                bool isCreditAdHoc = await IsInvoiceAdHocAsync(conn, tran, request.OriginalInvoiceNo, request.JobCardNo, request.OrderNo);

                // The audit entry is written before the header and lines, inside the same
                // transaction. A blank reason is recorded as "Supplier Credit Note".
                await RecordFinancialAuditAsync(conn, tran, "CC", docNo, request.SupplierCode.Trim(), docDate, incl, 0m, excl, vat, 1m, excl,
                    request.OriginalInvoiceNo?.Trim() ?? "", request.JobCardNo, string.IsNullOrWhiteSpace(request.Reason) ? "Supplier Credit Note" : request.Reason.Trim(),
                    auditUser, refPeriod, docPeriod, isCreditAdHoc ? 6 : 4);

                // Site code is fixed at 1. TRANREF and SUPPREF both hold the original invoice
                // number, and CAPTUREDATE is the document date, not the time of capture.
                const string insertHeaderSql = @"
                    INSERT INTO stocktransheader (
                        ACCOUNTCODE, SITECODE, TRANDATE, TRANTYPE, TRANNO,
                        TRANREF, SUPPREF, TOTALEXCL, TOTALVAT, TOTALINCL,
                        REMARKS, CAPTUREDATE, CAPTUREUSER
                    ) VALUES (
                        @AccountCode, 1, @TranDate, 'CC', @TranNo,
                        @TranRef, @SuppRef, @TotalExcl, @TotalVat, @TotalIncl,
                        @Remarks, @CaptureDate, @CaptureUser
                    );";
                await conn.ExecuteAsync(insertHeaderSql, new
                {
                    AccountCode = request.SupplierCode.Trim(),
                    TranDate = docDate.Date,
                    TranNo = docNo,
                    TranRef = request.OriginalInvoiceNo?.Trim() ?? "",
                    SuppRef = request.OriginalInvoiceNo?.Trim() ?? "",
                    TotalExcl = excl,
                    TotalVat = vat,
                    TotalIncl = incl,
                    Remarks = string.IsNullOrWhiteSpace(request.Reason) ? "Supplier Credit Note" : request.Reason.Trim(),
                    CaptureDate = docDate.Date,
                    CaptureUser = auditUser
                }, tran);

                // With no supplied lines, one line carrying the whole credit is synthesized so
                // that its totals equal the header. With supplied lines, the header totals still
                // come from the request amounts, not from a sum of the lines.
                List<InvoiceItemLineDto> lineItems = request.Lines != null && request.Lines.Count > 0 ? request.Lines : new List<InvoiceItemLineDto> { new InvoiceItemLineDto {
                    Description = string.IsNullOrWhiteSpace(request.Reason) ? "Credit Adjustment" : request.Reason.Trim(),
                    Qty = 1m,
                    UnitPrice = excl,
                    AmountExcl = excl,
                    VatPerc = origInvoiceHadVat ? 15.00m : 0m,
                    VatAmount = vat,
                    AmountIncl = incl
                }};

                // The ad hoc branch writes non-stock rows, STOCKITEM 'N', to stocktransmisc
                // instead of stocktrans.
                if (isCreditAdHoc)
                {
                    const string insertMiscSql = @"
                        INSERT INTO stocktransmisc (
                            TRANTYPE, TRANNO, TRANDATE, TRANUSER, TRANPERIOD,
                            ACCOUNTCODE, STOCKITEM, STOCKCODE, STOCKDESCRIPTION,
                            SITECODE, TOTAL, SUBTOTAL, VATAMOUNT, UNITPRICE,
                            DEBITQTY, DEBITAMOUNT, CREDITQTY, CREDITAMOUNT,
                            SYSTEMTYPE, VATPERC, VATITEM, STOCKQTY,
                            TRUCKREGNO, TRAILERREGNO, COSTGROUP, VEHGROUP, glaccount, REFNO
                        ) VALUES (
                            'CC', @TranNo, @TranDate, @TranUser, @TranPeriod,
                            @AccountCode, 'N', @StockCode, @Description,
                            1, @Total, @Subtotal, @VatAmount, @UnitPrice,
                            0, 0, @Qty, @Subtotal,
                            @SystemType, @VatPerc, @VatItem, @Qty,
                            @TruckRegNo, @TrailerRegNo, @CostGroup, @VehGroup, @GlAccount, @RefNo
                        );";
                    foreach (var item in lineItems)
                    {
                        // AmountExcl is used when positive; otherwise the line is priced as Qty
                        // times UnitPrice to 2 places, e.g. 2 × 49.995 = 99.99. VAT uses the
                        // line's VatAmount when positive, else excl × VatPerc / 100, e.g. 200 at
                        // 15 gives 30.00. VAT is 0 whenever the original invoice had none.
                        decimal itemExcl = item.AmountExcl > 0 ? item.AmountExcl : Math.Round(item.Qty * item.UnitPrice, 2);
                        decimal itemVat = origInvoiceHadVat ? (item.VatAmount > 0 ? item.VatAmount : Math.Round(itemExcl * (item.VatPerc / 100m), 2)) : 0m;
                        decimal itemIncl = itemExcl + itemVat;
                        // Description is cut to 50 characters in this table (100 in stocktrans),
                        // with "Credit Item" for blanks. The user is cut to 15 characters.
                        string safeDesc = string.IsNullOrWhiteSpace(item.Description) ? "Credit Item" : (item.Description.Length > 50 ? item.Description.Substring(0, 50) : item.Description);
                        // The quantity and subtotal go into the credit columns, and the debit
                        // columns are 0. SystemType defaults to 6 when the line gives none.
                        await conn.ExecuteAsync(insertMiscSql, new
                        {
                            TranNo = docNo,
                            TranDate = docDate.Date,
                            TranUser = (auditUser.Length > 15 ? auditUser.Substring(0, 15) : auditUser),
                            TranPeriod = docPeriod,
                            AccountCode = request.SupplierCode.Trim(),
                            StockCode = (item.StockCode ?? "").Trim(),
                            Description = safeDesc,
                            Total = itemIncl,
                            Subtotal = itemExcl,
                            VatAmount = itemVat,
                            Qty = item.Qty,
                            UnitPrice = item.UnitPrice,
                            SystemType = item.SystemType > 0 ? item.SystemType : 6,
                            VatPerc = origInvoiceHadVat ? item.VatPerc : 0m,
                            VatItem = itemVat > 0 ? "Y" : "N",
                            TruckRegNo = (item.TruckRegNo ?? "").Trim(),
                            TrailerRegNo = (item.TrailerRegNo ?? "").Trim(),
                            CostGroup = item.CostGroup ?? 0,
                            VehGroup = item.VehGroup ?? 0,
                            GlAccount = (item.GlAccount ?? "").Trim(),
                            RefNo = request.OriginalInvoiceNo?.Trim() ?? ""
                        }, tran);
                    }
                }
                else
                {
                    // The stock branch marks rows as stock items, STOCKITEM 'Y'. It puts the
                    // original invoice number in both REFNO and LINKEDINVNO and uses the document
                    // date as SYSTEMDATETIME.
                    const string insertItemSql = @"
                        INSERT INTO stocktrans (
                            TRANTYPE, TRANNO, REFNO, LINKEDINVNO, TRANDATE, TRANUSER, TRANPERIOD,
                            ACCOUNTCODE, STOCKITEM, STOCKCODE, ORDERNO, DELNO,
                            WAREHOUSENO, SITECODE, TOTAL, SUBTOTAL, VATAMOUNT,
                            UNITPRICE, DEBITQTY, CREDITQTY, DEBITAMOUNT, CREDITAMOUNT,
                            STOCKQTY, SYSTEMTYPE, SYSTEMDATETIME, CACCOUNT_EXPORT,
                            VATPERC, VATITEM, STOCKDESCRIPTION, GLACCOUNT, reason
                        ) VALUES (
                            'CC', @TranNo, @RefNo, @RefNo, @TranDate, @TranUser, @TranPeriod,
                            @AccountCode, 'Y', @StockCode, @OrderNo, 0,
                            1, 1, @Total, @Subtotal, @VatAmount,
                            @UnitPrice, 0, @Qty, 0, @Subtotal,
                            @Qty, @SystemType, @TranDate, 'N',
                            @VatPerc, @VatItem, @Description, @GlAccount, @Reason
                        );";
                    // Amounts and VAT are derived exactly as in the ad hoc loop. SystemType here
                    // defaults to 1 and OrderNo to 0.
                    foreach (var item in lineItems)
                    {
                        decimal itemExcl = item.AmountExcl > 0 ? item.AmountExcl : Math.Round(item.Qty * item.UnitPrice, 2);
                        decimal itemVat = origInvoiceHadVat ? (item.VatAmount > 0 ? item.VatAmount : Math.Round(itemExcl * (item.VatPerc / 100m), 2)) : 0m;
                        decimal itemIncl = itemExcl + itemVat;
                        string safeDesc = string.IsNullOrWhiteSpace(item.Description) ? "Credit Item" : (item.Description.Length > 100 ? item.Description.Substring(0, 100) : item.Description);
                        await conn.ExecuteAsync(insertItemSql, new {
                            TranNo = docNo,
                            RefNo = request.OriginalInvoiceNo?.Trim() ?? "",
                            TranDate = docDate.Date,
                            TranUser = (auditUser.Length > 15 ? auditUser.Substring(0, 15) : auditUser),
                            TranPeriod = docPeriod,
                            AccountCode = request.SupplierCode.Trim(),
                            StockCode = (item.StockCode ?? "").Trim(),
                            OrderNo = request.OrderNo ?? 0,
                            Total = itemIncl,
                            Subtotal = itemExcl,
                            VatAmount = itemVat,
                            UnitPrice = item.UnitPrice,
                            Qty = item.Qty,
                            SystemType = item.SystemType > 0 ? item.SystemType : 1,
                            VatPerc = origInvoiceHadVat ? item.VatPerc : 0m,
                            VatItem = itemVat > 0 ? "Y" : "N",
                            Description = safeDesc,
                            GlAccount = (item.GlAccount ?? "").Trim(),
                            Reason = string.IsNullOrWhiteSpace(request.Reason) ? "Supplier Credit Note" : request.Reason.Trim()
                        }, tran);
                    }
                }

                // Commit happens only after the audit, header and every line insert succeed.
                tran.Commit();
                committed = true;
                return Ok(new { success = true, message = $"Supplier Credit Note #{docNo} issued successfully.", docNo = docNo, totalIncl = incl });
            }
            catch (Exception ex)
            {
                // An exception from any query or insert lands here. The uncommitted transaction is
                // rolled back, and the exception message is returned in the 500 body.
                if (!committed) tran.Rollback();
                return StatusCode(500, new { error = "Failed to issue supplier credit note", details = ex.Message });
            }
        }
    }
}
