/*
 * Records a supplier tax invoice against a purchase order inside one database transaction. It
 * locks the order row and rejects a missing order, an order already invoiced or a duplicate
 * supplier invoice. It then takes totals from the request lines, from the request totals or from
 * the stored order, and compares them with the order's own total. If approval is required and
 * missing, the request is refused. If the variance exceeds the tolerance, only a hold record is
 * written and committed. Otherwise it completes the order, flags job cards that have no other open
 * orders, and writes a journal header, per-line stock transactions and an audit entry, then
 * commits before archiving the staged document and marking the draft posted.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Data;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Services;
using System.Linq;
using System.Threading.Tasks;
using System;
using System.Security.Cryptography;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        /// <summary>
        /// The response is 400 for bad input, approval or already-invoiced blocks, 404 for an
        /// unknown order, 409 for a duplicate invoice and 500 for any other failure; a balance hold
        /// still returns 200 with success true.
        /// </summary>
        [HttpPost("invoice-order")]
        public async Task<IActionResult> InvoiceOrder([FromBody] SupplierOrderInvoiceRequest request)
        {
            // Zero or negative order numbers are rejected before any connection is opened.
            if (request == null || request.OrderNo <= 0)
                return BadRequest(new { error = "Order number is required." });

            // The invoice number is checked here and trimmed at every later use, so the stored
            // value never carries surrounding spaces.
            if (string.IsNullOrWhiteSpace(request.InvoiceNo))
                return BadRequest(new { error = "Supplier Tax Invoice Number is required." });

            // The connection is opened only when the factory hands it back closed, because
            // BeginTransaction needs an open connection.
            using var conn = _dbConnectionFactory.CreateConnection();
            if (conn.State != System.Data.ConnectionState.Open)
                conn.Open();

            using var transaction = conn.BeginTransaction();
            // Set only after the main commit, so the generic catch knows not to roll back a
            // transaction that has already been committed.
            bool committed = false;
            try
            {
                // 1. Lock and fetch PurchOrder
                var order = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT * FROM purchorder WHERE ORDERNO = @OrderNo FOR UPDATE;",
                    new { OrderNo = request.OrderNo }, transaction: transaction);

                // Returning here disposes the uncommitted transaction through the using
                // declaration, which rolls it back and releases the FOR UPDATE lock.
                if (order == null)
                    return NotFound(new { error = $"Order #{request.OrderNo} not found." });

                // A blank invoice number or the literal "0" both mean "not yet invoiced"; the
                // job-card query below uses the same rule.
                string existingInvoiceNo = (string)(order.INVOICENO ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(existingInvoiceNo) && existingInvoiceNo != "0")
                    return BadRequest(new { error = $"Order #{request.OrderNo} has already been invoiced under invoice #{existingInvoiceNo}." });

                // Without a supplied date the server's current date is used, and only its date
                // part is stored later.
                var invDate = request.InvoiceDate ?? DateTime.Today;
                // A supplied supplier code wins after trimming; otherwise the order's ACCOUNTCODE
                // is used, or an empty string if that is null.
                var supplierCode = string.IsNullOrWhiteSpace(request.SupplierCode)
                    ? (string)(order.ACCOUNTCODE ?? string.Empty) : request.SupplierCode.Trim();

                // A DuplicateSupplierInvoiceException raised by this check is caught below, rolled
                // back and returned as 409 Conflict with the duplicate details.
                await _supplierInvoiceValidator.EnforceUniqueSupplierInvoiceAsync(
                    supplierCode, request.InvoiceNo.Trim(), null, null,
                    request.OrderNo, conn, transaction,
                    null, null, request.DraftId);

                // 2. Recalculate true amounts
                decimal totalExcl = 0m, totalVat = 0m, totalIncl = 0m;
                // Totals come from the first available source, in this order: request lines,
                // request totals, stored order totals.
                if (request.Lines != null && request.Lines.Count > 0)
                {
                    foreach (var line in request.Lines)
                    {
                        // A non-zero supplied amount is kept, including a negative one; otherwise
                        // it is computed. For example, Qty 2, UnitPrice 100 and VatPerc 15 give
                        // 200.00 excl, 30.00 VAT and 230.00 incl. Math.Round rounds midpoints to
                        // even by default.
                        var lineExcl = line.AmountExcl != 0m ? line.AmountExcl : Math.Round(line.Qty * line.UnitPrice, 2);
                        var lineVat = line.VatAmount != 0m ? line.VatAmount : Math.Round(lineExcl * (line.VatPerc / 100m), 2);
                        var lineIncl = lineExcl + lineVat;

                        totalExcl += lineExcl;
                        totalVat += lineVat;
                        totalIncl += lineIncl;
                    }
                }
                else
                {
                    // Request totals are used only when TotalIncl is present and non-zero; a
                    // missing excl or VAT value becomes zero.
                    if (request.TotalIncl != null && request.TotalIncl != 0m)
                    {
                        totalExcl = request.TotalExcl ?? 0m;
                        totalVat = request.VatAmount ?? 0m;
                        totalIncl = request.TotalIncl.Value;
                    }
                    else
                    {
                        // With stored totals as the source, invoice and order totals are equal, so
                        // the variance below is zero.
                        totalExcl = (decimal)Convert.ToDecimal(order.TOTALCOSTEXCL ?? 0m);
                        totalVat = (decimal)Convert.ToDecimal(order.TOTALCOSTVAT ?? 0m);
                        totalIncl = (decimal)Convert.ToDecimal(order.TOTALCOSTINCL ?? 0m);
                    }
                }

                // The user code is cut to at most 20 characters before it goes into the
                // completed-user, hold, journal and audit columns.
                var currentUserSln = GetCurrentUserSln(request.UserCode ?? request.SlnCode);
                if (currentUserSln.Length > 20) currentUserSln = currentUserSln.Substring(0, 20);

                decimal orderIncl = (decimal)Convert.ToDecimal(order.TOTALCOSTINCL ?? 0m);
                decimal orderExcl = (decimal)Convert.ToDecimal(order.TOTALCOSTEXCL ?? 0m);
                decimal orderVat = (decimal)Convert.ToDecimal(order.TOTALCOSTVAT ?? 0m);
                // Variance is signed and in two decimals. An invoice of 1150.00 against an order
                // of 1100.00 gives +50.00; 1080.00 gives -20.00.
                decimal variance = Math.Round(totalIncl - orderIncl, 2);

                {
                    // FETCH CLEAN SYSTEM SETTINGS
                const string settingsSql = @"
                        SELECT
                            COALESCE(orderapproval, 'N') AS OrderApproval,
                            COALESCE(maint_invoice_balance_check, 'Y') AS BalanceCheck,
                            COALESCE(maint_invoice_tolerance_amount, 0.00) AS ToleranceAmount
                        FROM companyinfo LIMIT 1;";

                // The first companyinfo row drives the checks. A null column or a missing row
                // falls back to approval off, balance check on and zero tolerance.
                var settingsRow = await conn.QueryFirstOrDefaultAsync<dynamic>(settingsSql, transaction: transaction);
                bool requireApproval = ((string)(settingsRow?.OrderApproval ?? "N")).Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);
                bool balanceCheckEnabled = ((string)(settingsRow?.BalanceCheck ?? "Y")).Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);
                decimal tolerance = Convert.ToDecimal(settingsRow?.ToleranceAmount ?? 0m);

                // BLOCK: If Require Approval before Invoicing is checked and PO is unapproved
                if (requireApproval && !string.Equals((string)(order.approved ?? ""), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    // The transaction is rolled back explicitly before refusing, so nothing read
                    // or locked so far is kept.
                    transaction.Rollback();
                    return BadRequest(new { error = $"Purchase Order #{request.OrderNo} is not yet approved and cannot be invoiced." });
                }

                // BLOCK: Order summarized balance variance exceeds configured clean tolerance cap
                if (!request.BypassBalanceHold && balanceCheckEnabled && Math.Abs(variance) > tolerance)
                    {
                    // Reached when the caller did not ask to bypass, the check is on and the
                    // absolute variance exceeds the tolerance. With tolerance 0.00, a one-cent
                    // difference holds. One non-cancelled job card linked by header or by detail
                    // line is picked for the hold; the result is null when none exists.
                    var jcNoVar = await conn.ExecuteScalarAsync<int?>(@"
                            SELECT JOBCARDNO FROM jobcards WHERE ORDERNO = @OrderNo AND COALESCE(JOBCARDCANCEL, 'N') != 'Y'
                            UNION
                            SELECT detlorderno_jc.jobcardno FROM jobcarddetail detlorderno_jc WHERE detlorderno_jc.detlorderno = @OrderNo
                            LIMIT 1;",
                            new { OrderNo = request.OrderNo }, transaction: transaction);

                    // The supplier name is matched against the trimmed CRNUMBER; when nothing
                    // matches, the code itself is stored as the name.
                    var supplierNameVar = await conn.ExecuteScalarAsync<string>(
                        "SELECT CRNAME FROM subgeneralinfo WHERE TRIM(CRNUMBER) = @Code LIMIT 1",
                        new { Code = supplierCode }, transaction: transaction);

                    // A staged document token forces "AI". Otherwise the caller's mode is
                    // upper-cased, or "MANUAL" is used when none is given.
                    string captureMode = !string.IsNullOrWhiteSpace(request.StagedDocumentToken) ? "AI" :
                                         (!string.IsNullOrWhiteSpace(request.CaptureMode) ? request.CaptureMode.Trim().ToUpperInvariant() : "MANUAL");

                    // The custom format prints the sign explicitly: 50 becomes "+50.00", -3.5
                    // becomes "-3.50" and zero becomes "0.00".
                    var holdReason = $"Invoice total ({totalIncl:N2}) does not balance with Approved Order #{request.OrderNo} ({orderIncl:N2}). Variance: {variance:+0.00;-0.00;0.00} (Tolerance: {tolerance:N2}).";
                    // The whole request, lines and flags included, is stored with the hold as
                    // JSON.
                    var payloadJson = System.Text.Json.JsonSerializer.Serialize(request);

                    const string insertHoldSql = @"
                            INSERT INTO maintenance_invoice_holds (
                                order_no, jobcard_no, supplier_code, supplier_name, invoice_no, invoice_date,
                                capture_mode, staged_doc_token, staged_doc_name,
                                order_total_excl, order_total_vat, order_total_incl,
                                invoice_total_excl, invoice_total_vat, invoice_total_incl,
                                variance_amount, hold_reason, hold_status, payload_json, created_by, created_at
                            ) VALUES (
                                @OrderNo, @JobCardNo, @SupplierCode, @SupplierName, @InvoiceNo, @InvoiceDate,
                                @CaptureMode, @StagedToken, @StagedName,
                                @OrderExcl, @OrderVat, @OrderIncl,
                                @InvExcl, @InvVat, @InvIncl,
                                @Variance, @HoldReason, 'ON_HOLD', @PayloadJson, @User, NOW()
                            );
                            SELECT LAST_INSERT_ID();";

                    // LAST_INSERT_ID in the same batch returns the auto-increment id of the hold
                    // row just inserted.
                    int holdId = await conn.ExecuteScalarAsync<int>(insertHoldSql, new
                    {
                        OrderNo = request.OrderNo,
                        JobCardNo = jcNoVar,
                        SupplierCode = supplierCode,
                        SupplierName = supplierNameVar ?? supplierCode,
                        InvoiceNo = request.InvoiceNo.Trim(),
                        InvoiceDate = invDate.Date,
                        CaptureMode = captureMode,
                        StagedToken = request.StagedDocumentToken,
                        StagedName = request.StagedDocumentFileName,
                        OrderExcl = orderExcl,
                        OrderVat = orderVat,
                        OrderIncl = orderIncl,
                        InvExcl = totalExcl,
                        InvVat = totalVat,
                        InvIncl = totalIncl,
                        Variance = variance,
                        HoldReason = holdReason,
                        PayloadJson = payloadJson,
                        User = currentUserSln
                    }, transaction: transaction);

                    // This commit keeps only the hold row. The order's INVOICENO stays unset, so a
                    // later attempt still passes the already-invoiced check.
                    transaction.Commit();

                    return Ok(new
                    {
                        success = true,
                        holdId = holdId,
                        orderNo = request.OrderNo,
                        jobCardNo = jcNoVar,
                        invoiceNo = request.InvoiceNo.Trim(),
                        orderTotalIncl = orderIncl,
                        invoiceTotalIncl = totalIncl,
                        variance = variance,
                        tolerance = tolerance,
                        message = $"Invoice placed ON HOLD (#{holdId}): {holdReason}"
                    });
                }
                }

                // 4. Update Purchase Order
                const string updateOrderSql = @"
                    UPDATE purchorder 
                    SET INVOICENO = @InvoiceNo,
                        COMPLETED = 'Y',
                        COMPLETEDDATE = @InvDate,
                        COMPLETEDUSER = @User,
                        TOTALCOSTEXCL = @TotalExcl,
                        TOTALCOSTVAT = @TotalVat,
                        TOTALCOSTINCL = @TotalIncl
                    WHERE ORDERNO = @OrderNo;";

                // Marks the order completed and overwrites its stored totals with the computed
                // invoice totals, so the order afterwards reflects what was invoiced.
                await conn.ExecuteAsync(updateOrderSql, new
                {
                    InvoiceNo = request.InvoiceNo.Trim(),
                    InvDate = invDate.Date,
                    User = currentUserSln,
                    TotalExcl = totalExcl,
                    TotalVat = totalVat,
                    TotalIncl = totalIncl,
                    OrderNo = request.OrderNo
                }, transaction: transaction);

                // 3. Update Job Cards
                var jobCardNos = (await conn.QueryAsync<int>(@"
                    SELECT JOBCARDNO FROM jobcards WHERE ORDERNO = @OrderNo AND COALESCE(JOBCARDCANCEL, 'N') != 'Y'
                    UNION
                    SELECT DISTINCT jobcardno FROM jobcarddetail WHERE detlorderno = @OrderNo",
                    new { OrderNo = request.OrderNo }, transaction: transaction)).Distinct().ToList();

                // Job cards are linked either through their own ORDERNO or through a detail line's
                // detlorderno; Distinct drops any repeats before the loop.
                if (jobCardNos.Count > 0)
                {
                    // Dynamically detect jobcards.INVOICED column
                    var jcTableCols = (await conn.QueryAsync<string>(
                        "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'jobcards'",
                        transaction: transaction)).ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // Reading the schema lets the same update run whether or not jobcards has an
                    // INVOICED column. Only these two constant strings are ever spliced into the
                    // SQL.
                    string jcInvoicedSet = jcTableCols.Contains("INVOICED")
                        ? "CNVOICED = 'Y', CINVOICEDATE = @InvDate, CINVOICEDBY = @User, INVOICED = 'Y', INVOICEDATE = @InvDate, INVOICEDBY = @User"
                        : "CNVOICED = 'Y', CINVOICEDATE = @InvDate, CINVOICEDBY = @User";

                    foreach (var jcId in jobCardNos)
                    {
                        // Counts still-open orders for the job card: not cancelled, not completed
                        // and with a blank or "0" invoice number. The order update above runs
                        // first in the same transaction, so this order is already completed and
                        // does not count itself.
                        int otherActiveOrders = await conn.ExecuteScalarAsync<int>(@"
                            SELECT COUNT(DISTINCT p.ORDERNO)
                            FROM purchorder p
                            WHERE COALESCE(p.ORDCANCEL, 'N') != 'Y'
                              AND COALESCE(p.COMPLETED, 'N') != 'Y'
                              AND (p.INVOICENO IS NULL OR TRIM(p.INVOICENO) = '' OR TRIM(p.INVOICENO) = '0')
                              AND (
                                  p.ORDERNO = (SELECT j.ORDERNO FROM jobcards j WHERE j.JOBCARDNO = @JcId)
                                  OR p.ORDERNO IN (SELECT d.detlorderno FROM jobcarddetail d WHERE d.jobcardno = @JcId AND d.detlorderno > 0)
                              )",
                            new { JcId = jcId }, transaction: transaction);

                        // For example, a job card linked to this order and one other open order
                        // gets a count of 1 and stays unflagged until that last order is invoiced.
                        if (otherActiveOrders == 0)
                        {
                            await conn.ExecuteAsync($@"UPDATE jobcards SET {jcInvoicedSet} WHERE JOBCARDNO = @JcId",
                                new { InvDate = invDate, User = currentUserSln, JcId = jcId }, transaction: transaction);
                        }
                    }
                }

                // 5. Financial Audit Journal (STOCKTRANSHEADER)
                const string insertSthSql = @"
                    INSERT INTO stocktransheader (
                        ACCOUNTCODE, SITECODE, ORDERNO, ORDERDATE, TRANDATE,
                        TRANTYPE, TRANNO, TRANREF, SUPPREF,
                        TOTALEXCL, TOTALVAT, TOTALINCL, REMARKS,
                        CAPTUREDATE, CAPTUREUSER
                    ) VALUES (
                        @AccountCode, @SiteCode, @OrderNo, @OrderDate, @TranDate,
                        'CI', @TranNo, @TranRef, @SuppRef,
                        @TotalExcl, @TotalVat, @TotalIncl, @Remarks,
                        @CaptureDate, @CaptureUser
                    );";

                // A null SITECODE on the order defaults to site 1; the same site is used for the
                // header and every line.
                int invSiteCode = Convert.ToInt32(order.SITECODE ?? 1);

                // One 'CI' header per invoice. The order number is stored as text, the order date
                // is cut to its date part, and a missing date stays null.
                await conn.ExecuteAsync(insertSthSql, new
                {
                    AccountCode = supplierCode,
                    SiteCode = invSiteCode,
                    OrderNo = Convert.ToString(request.OrderNo),
                    OrderDate = order.ORDERDATE != null ? (DateTime?)Convert.ToDateTime(order.ORDERDATE).Date : null,
                    TranDate = invDate.Date,
                    TranNo = request.InvoiceNo.Trim(),
                    TranRef = $"PO-{request.OrderNo}",
                    SuppRef = $"PO-{request.OrderNo}",
                    TotalExcl = totalExcl,
                    TotalVat = totalVat,
                    TotalIncl = totalIncl,
                    Remarks = $"Supplier Tax Invoice {request.InvoiceNo.Trim()} (PO #{request.OrderNo})",
                    CaptureDate = invDate.Date,
                    CaptureUser = currentUserSln
                }, transaction: transaction);

                // 5. Record detailed Audit to stocktrans
                var invoiceLines = request.Lines;
                // When the request carries no lines, the order's detail rows are used instead,
                // with defaults of quantity 1, 15% VAT and description "Item" for null columns.
                if (invoiceLines == null || invoiceLines.Count == 0)
                {
                    const string detailsSql = @"
                        SELECT AUTONO AS LineId,
                               COALESCE(STOCKCODE, '') AS StockCode,
                               COALESCE(STOCKDESCRIPTION, 'Item') AS Description,
                               COALESCE(STOCKQTY, 1) AS Qty,
                               COALESCE(STOCKUNITPRICE, 0) AS UnitPrice,
                               COALESCE(TOTALEXCL, 0) AS AmountExcl,
                               COALESCE(VATPERC, 15.00) AS VatPerc,
                               COALESCE(TOTALVAT, 0) AS VatAmount,
                               COALESCE(TOTALINCL, 0) AS AmountIncl,
                               'PART' AS Category,
                               COALESCE(reason, '') AS Reason
                        FROM purchorderdetail
                        WHERE ORDERNO = @OrderNo
                        ORDER BY AUTONO ASC;";

                    invoiceLines = (await conn.QueryAsync<InvoiceItemLineDto>(detailsSql, new { OrderNo = request.OrderNo }, transaction: transaction)).ToList();
                }

                // The period is resolved once from the invoice date and the requested period, and
                // is shared by every stock line and the audit entry.
                var finalPeriodId = await ResolveValidMaintenancePeriodAsync(conn, transaction, invDate, request.FinPeriod);

                foreach (var line in invoiceLines)
                {
                    // Here only a positive supplied amount is kept; zero or negative amounts are
                    // recomputed from quantity, price and VAT percentage.
                    var lineExcl = line.AmountExcl > 0m ? line.AmountExcl : Math.Round(line.Qty * line.UnitPrice, 2);
                    var lineVat = line.VatAmount > 0m ? line.VatAmount : Math.Round(lineExcl * (line.VatPerc / 100m), 2);
                    var lineIncl = lineExcl + lineVat;

                    const string insertItemSql = @"
                    INSERT INTO stocktrans (
                        TRANTYPE, TRANNO, REFNO, TRANDATE, TRANUSER, TRANPERIOD,
                        ACCOUNTCODE, STOCKITEM, STOCKCODE, ORDERNO, DELNO,
                        WAREHOUSENO, SITECODE, TOTAL, SUBTOTAL, VATAMOUNT,
                        UNITPRICE, DEBITQTY, CREDITQTY, DEBITAMOUNT, CREDITAMOUNT,
                        STOCKQTY, SYSTEMTYPE, SYSTEMDATETIME, CACCOUNT_EXPORT,
                        VATPERC, VATITEM, STOCKDESCRIPTION, LINKEDINVNO, GLACCOUNT, reason
                    ) VALUES (
                        'CI', @TranNo, @RefNo, @TranDate, @TranUser, @TranPeriod,
                        @AccountCode, 'Y', @StockCode, @OrderNo, 0,
                        1, @SiteCode, @Total, @Subtotal, @VatAmount,
                        @UnitPrice, 0, @Qty, 0, @Subtotal,
                        @Qty, @SystemType, @TranDate, 'N',
                        @VatPerc, @VatItem, @Description, '', @GlAccount, @Reason
                    );";

                    // Each line is written as a credit: CREDITQTY and CREDITAMOUNT carry the
                    // quantity and the excl amount. The description is cut to 100 characters,
                    // SystemType defaults to 1, and VatItem is "Y" only when line VAT is positive.
                    await conn.ExecuteAsync(insertItemSql, new
                    {
                        TranNo = request.InvoiceNo.Trim(),
                        RefNo = $"PO-{request.OrderNo}",
                        TranDate = invDate.Date,
                        TranUser = currentUserSln,
                        TranPeriod = finalPeriodId,
                        AccountCode = supplierCode,
                        StockCode = (line.StockCode ?? "").Trim(),
                        OrderNo = request.OrderNo,
                        SiteCode = invSiteCode,
                        Total = lineIncl,
                        Subtotal = lineExcl,
                        VatAmount = lineVat,
                        UnitPrice = line.UnitPrice,
                        Qty = line.Qty,
                        SystemType = line.SystemType > 0 ? line.SystemType.Value : 1,
                        VatPerc = line.VatPerc,
                        VatItem = lineVat > 0m ? "Y" : "N",
                        Description = string.IsNullOrWhiteSpace(line.Description) ? "Order Item" : (line.Description.Length > 100 ? line.Description.Substring(0, 100) : line.Description),
                        GlAccount = (line.GlAccount ?? "").Trim(),
                        Reason = $"PO #{request.OrderNo}"
                    }, transaction: transaction);
                }

                // Runs inside the transaction before the commit, so a failure here undoes the
                // order update, the job-card flags and every journal row.
                await RecordFinancialAuditAsync(conn, transaction,
                    "CI",
                    request.InvoiceNo.Trim(),
                    supplierCode,
                    invDate,
                    0m,
                    totalIncl,
                    totalExcl,
                    totalVat,
                    1.0m,
                    totalExcl,
                    $"PO-{request.OrderNo}",
                    null,
                    $"Supplier Tax Invoice {request.InvoiceNo.Trim()} (PO #{request.OrderNo})",
                    currentUserSln,
                    null,
                    finalPeriodId,
                    4);

                // From here on the invoice is posted. The archive and draft steps below run after
                // the commit, and a failure in them cannot undo it.
                transaction.Commit();
                committed = true;

                // 6. Auto-archive staged draft + linked uploaded digital image to permanent document vault
                var archivedDocId = await ArchiveStagedSupplierInvoiceDocumentAsync(conn,
                    request.StagedDocumentToken, request.StagedDocumentFileName,
                    supplierCode, request.InvoiceNo.Trim(), null, "ORDER");

                // A freshly archived document id takes precedence over the document number the
                // caller already had.
                var finalDocAutoNo = archivedDocId ?? request.ExistingDocumentAutoNo;
                await MarkDraftPostedIfPresentAsync(conn, request.DraftId, request.InvoiceNo.Trim(), supplierCode, currentUserSln, finalDocAutoNo);

                return Ok(new
                {
                    success = true,
                    message = $"Supplier Invoice #{request.InvoiceNo} successfully recorded against Order #{request.OrderNo}.",
                    invoiceNo = request.InvoiceNo.Trim(),
                    orderNo = request.OrderNo,
                    periodId = finalPeriodId,
                    totalExcl,
                    totalVat,
                    totalIncl,
                    documentAutoNo = finalDocAutoNo
                });
            }
            catch (DuplicateSupplierInvoiceException ex)
            {
                // Nothing has been committed when the duplicate check throws, so the rollback here
                // is always valid.
                transaction.Rollback();
                return Conflict(new { error = ex.Message, isDuplicate = true, duplicate = ex.Result });
            }
            catch (Exception ex)
            {
                // A failure after the commit skips the rollback but still answers 500, even though
                // the invoice itself was recorded.
                if (!committed)
                    transaction.Rollback();
                return StatusCode(500, new { error = "Failed to invoice supplier order", detail = ex.Message });
            }
        }
    }
}
