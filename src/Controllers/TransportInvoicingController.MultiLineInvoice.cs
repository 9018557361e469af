/*
 * Turns one load confirmation into a client invoice made of several line items, all inside a
 * single database transaction. It locks and checks the load row, picks or validates an invoice
 * number, resolves one VAT rate, then writes each line to multiinvoiceadditional while summing the
 * totals. Those totals update the loadcons header, along with optional subcontractor supplier
 * invoice fields, and feed a multiloadinvoices log row, the client balance, the load history
 * archive and the financial audit entries. Only after the commit does it attempt the intercompany
 * dispatch and the system audit, and failures in either are swallowed so the committed invoice
 * stands.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Net.Mail;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportInvoicingController : ControllerBase
    {
        /// <summary>
        /// Multi-line cargo loading invoicing endpoint.
        /// Invoices a load from several line items, calculating VAT row by row
        /// and aggregating the totals.
        /// </summary>
        [HttpPost("invoice-multiline")]
        public async Task<IActionResult> InvoiceMultiLine([FromBody] MultiLineInvoiceRequest request)
        {
            // A missing body or a load number of zero or below is rejected before any connection
            // is opened.
            if (request == null || request.LoadconNo <= 0)
            {
                return BadRequest(new { message = "Valid load confirmation number is required." });
            }

            // A null or empty list is rejected here, so the loop below always runs at least once
            // and the first line can serve as the primary line.
            if (request.Lines == null || request.Lines.Count == 0)
            {
                return BadRequest(new { message = "Please specify at least one line item for multi-line invoicing." });
            }

            // The connection is opened only if the factory did not already open it, because
            // BeginTransaction needs an open connection.
            using var conn = _dbConnectionFactory.CreateConnection();
            if (conn.State != ConnectionState.Open) conn.Open();

            // Every later read and write passes this transaction, so the whole invoice either
            // commits together or is rolled back.
            using var tran = conn.BeginTransaction();

            try
            {
                // 1. Fetch Load from loadcons
                string loadSql = "SELECT * FROM loadcons WHERE LOADCONNO = @LoadNo FOR UPDATE;";
                // FOR UPDATE locks the load row for this transaction, so a concurrent request for
                // the same load waits here and then finds CINVOICED already set.
                var load = await conn.QueryFirstOrDefaultAsync<dynamic>(loadSql, new { LoadNo = request.LoadconNo }, tran);
                if (load == null)
                {
                    return NotFound(new { message = $"Load #{request.LoadconNo} not found." });
                }
                // A null flag counts as not invoiced. Only the exact value "Y" blocks a second
                // invoice.
                if ((string)(load.CINVOICED ?? "N") == "Y")
                {
                    return BadRequest(new { message = $"Load #{request.LoadconNo} has already been invoiced under invoice #{(string)(load.CINVOICENO ?? "")}." });
                }

                // The invoice date falls back to today and drives the VAT rate lookup, the period,
                // the due date and the default supplier date.
                DateTime invDate = request.InvoiceDate ?? DateTime.Today;
                string debCode = (string)(load.DEBCODE ?? string.Empty);
                int contractNo = Convert.ToInt32(load.CONTRACTNO ?? 0);
                
                string subCode = (string)(load.SUBCODE ?? string.Empty);
                // A subcontractor is present only when SUBCODE is non-blank and is neither "0" nor
                // "999999". This gates every supplier invoice step below.
                bool isSub = !string.IsNullOrWhiteSpace(subCode) && subCode != "0" && subCode != "999999";

                // 2. Next Invoice No
                string invoiceNo;
                if (!string.IsNullOrWhiteSpace(request.CustomInvoiceNo))
                {
                    // User provided a custom invoice number - validate it for uniqueness
                    var candidate = request.CustomInvoiceNo.Trim();
                    
                    bool inUse = await _documentSequenceService.IsDocumentNumberInUseAsync(candidate, "LOADCON", conn, tran);
                    if (inUse)
                    {
                        tran.Rollback();
                        return Conflict(new { message = $"Invoice number '{candidate}' is already in use in the system. Please specify a unique invoice number or leave blank to auto-generate." });
                    }
                    invoiceNo = candidate;
                }
                else
                {
                    // Auto-generate the next number with standard NT prefix
                    invoiceNo = await GetNextDocNumberAsync(conn, tran, "LOADCON", "NT");
                }

                // 3. VAT Rate Determination
                string? vatExemptCode = null;
                if (contractNo > 0)
                {
                    vatExemptCode = await conn.QueryFirstOrDefaultAsync<string>(
                        "SELECT TRIM(COALESCE(INVVAT, 'N')) FROM contracts WHERE CONTRACTNO = @ContractNo LIMIT 1;",
                        new { ContractNo = contractNo }, tran);
                }
                string invVatV = ((string)(load.INVVAT ?? "N")).Trim();
                if (string.IsNullOrEmpty(invVatV)) invVatV = "N";
                // The contract's INVVAT value wins whenever the contract lookup returns a
                // non-blank code. Otherwise the load's own INVVAT is used, which defaults to "N"
                // when null or blank. Either way it is upper-cased before the rate lookup.
                string effectiveVatCheck = !string.IsNullOrWhiteSpace(vatExemptCode)
                    ? vatExemptCode.Trim().ToUpperInvariant()
                    : invVatV.ToUpperInvariant();

                // One rate is resolved for the whole invoice. Individual lines can only take this
                // rate or zero; they cannot carry a rate of their own.
                decimal effectiveVatPerc = await GetEffectiveVatRateAsync(conn, invDate, effectiveVatCheck, tran);

                // 4. Calculate Totals and Insert Into multiinvoiceadditional
                decimal grandExcl = 0m;
                decimal grandVat = 0m;
                decimal grandIncl = 0m;
                decimal vatRatedExcl = 0m;
                decimal primaryTons = 0m;
                decimal primaryRate = 0m;

                for (int i = 0; i < request.Lines.Count; i++)
                {
                    var line = request.Lines[i];
                    
                    // Math.Round uses banker's rounding by default. For example, Qty 10 at Rate
                    // 125.555 gives 1255.55.
                    decimal calculatedAmountExcl = Math.Round(line.Qty * line.Rate, 2);
                    
                    // If the amount excluded VAT is directly supplied, use it instead
                    if (line.AmountExcl > 0)
                    {
                        // Only a positive supplied amount overrides Qty times Rate. Zero or a
                        // negative value keeps the calculated figure, and Qty and Rate are still
                        // stored unchanged.
                        calculatedAmountExcl = line.AmountExcl;
                    }

                    // -- VAT RATE Logic --
                    // A line with a VAT percentage takes the effective VAT rate; otherwise it is zero-rated.
                    decimal lineVatPerc = line.VatPerc > 0 ? effectiveVatPerc : 0.00m;
                    // The line's VatPerc acts only as a yes/no switch. With an effective rate of
                    // 15, an excl amount of 1255.55 gets VAT of 188.33 (from 188.3325) and an incl
                    // total of 1443.88.
                    decimal lineVatAmount = Math.Round(calculatedAmountExcl * (lineVatPerc / 100m), 2);
                    decimal lineTotalIncl = calculatedAmountExcl + lineVatAmount;

                    grandExcl += calculatedAmountExcl;
                    // Only VAT-rated lines add to this sum. It later splits the logged amount into
                    // its VAT-rated and zero-rated parts.
                    if (lineVatPerc > 0) vatRatedExcl += calculatedAmountExcl;
                    grandVat += lineVatAmount;
                    grandIncl += lineTotalIncl;

                    // First item is treated as primary item to back into loadcons CINVTONS/CINVRATE
                    if (i == 0)
                    {
                        // Only the first line's quantity and rate reach the loadcons CINVTONS and
                        // CINVRATE columns and the log row. Later lines affect only the totals.
                        primaryTons = line.Qty;
                        primaryRate = line.Rate;
                    }

                    string lineInsSql = @"
                        INSERT INTO multiinvoiceadditional (
                            CINVOICENO, DESCRIPTION, QTY, RATE, AMOUNTEXCL, AMOUNTINCL, VAT, VATPERC
                        ) VALUES (
                            @InvoiceNo, @Description, @Qty, @Rate, @AmountExcl, @AmountIncl, @Vat, @VatPerc
                        );";

                    // Each line row is keyed only by the invoice number. A null description
                    // becomes "Line n", counted from 1.
                    await conn.ExecuteAsync(lineInsSql, new
                    {
                        InvoiceNo = invoiceNo,
                        Description = line.Description?.Trim() ?? $"Line {i + 1}",
                        Qty = line.Qty,
                        Rate = line.Rate,
                        AmountExcl = calculatedAmountExcl,
                        AmountIncl = lineTotalIncl,
                        Vat = lineVatAmount,
                        VatPerc = lineVatPerc
                    }, tran);
                }

                // 5. Update loadcons header and statut to 'Invoiced'
                bool hasSupplierInv = isSub && !string.IsNullOrWhiteSpace(request.SupplierInvoiceNo);
                // The supplier number and date are computed even when no supplier invoice applies.
                // The UPDATE's CASE guards then leave the existing SINV columns untouched.
                string suppInvNo = request.SupplierInvoiceNo?.Trim() ?? "";
                DateTime? suppInvDate = request.SupplierInvoiceDate ?? invDate;
                
                // Each supplier figure takes the request value when given, else derives from the
                // others. For example, 30 tons at rate 100 gives a subtotal of 3000, VAT at 15 of
                // 450, and a total of 3450.
                decimal suppRate = request.SupplierRate ?? Convert.ToDecimal(load.SINVRATE ?? 0);
                decimal suppTons = request.SupplierTons ?? primaryTons;
                decimal suppSubtotal = request.SupplierSubtotal ?? Math.Round(suppTons * suppRate, 2);
                decimal suppVatPerc = request.SupplierVatPerc ?? effectiveVatPerc;
                decimal suppVat = request.SupplierVat ?? Math.Round(suppSubtotal * (suppVatPerc / 100m), 2);
                decimal suppTotal = request.SupplierTotal ?? (suppSubtotal + suppVat);

                // Enforce supplier duplicate prevention check: Same supplier cannot have the same Invoice No.
                if (hasSupplierInv && !string.IsNullOrWhiteSpace(suppInvNo))
                {
                    // The load being invoiced is excluded from the uniqueness search, so re-saving
                    // its own supplier number does not count as a duplicate. A
                    // DuplicateSupplierInvoiceException raised in this try is answered by the 409
                    // handler at the end.
                    await _supplierInvoiceValidator.EnforceUniqueSupplierInvoiceAsync(
                        subCode,
                        suppInvNo,
                        excludeLoadconNo: request.LoadconNo,
                        existingConn: conn,
                        existingTran: tran);
                }

                // The two flags decide whether CINVVAT/CINVTOTAL and STATUS appear in the UPDATE,
                // so the statement fits the columns the check reports.
                var (skipVatTotals, hasStatus) = await CheckLoadconsSchemaAsync(conn, tran);

                // Year and month pack into a yyyyMM integer: month 3 of a year becomes that year
                // times 100 plus 3.
                int period = invDate.Year * 100 + invDate.Month;
                DateTime dueDate = invDate.AddDays(30);

                // Only the fixed column fragments chosen by the schema flags are interpolated. All
                // values travel as parameters. COALESCE keeps the stored order number when none is
                // sent.
                string upSql = $@"
                    UPDATE loadcons 
                    SET CINVOICED = 'Y',
                        CINVOICENO = @InvoiceNo,
                        CINVOICEDDATE = @InvDate,
                        CINVTONS = @PrimaryTons,
                        CINVRATE = @PrimaryRate,
                        CINVSUBT = @GrandExcl,
                        CINVVATPERC = @VatPerc,
                        {(skipVatTotals ? "" : "CINVVAT = @GrandVat, CINVTOTAL = @GrandIncl,")}
                        INVOICEPERIOD = @Period,
                        CDUEDATE = @DueDate,
                        {(hasStatus ? "STATUS = 'Invoiced'," : "")}
                        COMPLETED = 'Y',
                        MULTIITEMLOAD = 'Y',
                        CMLINV = 'N',
                        LINKEDINV = 'N',
                        CORDERNO = COALESCE(@OrderNo, CORDERNO),
                        SINVOICED = CASE WHEN @HasSuppInv = 1 THEN 'Y' ELSE SINVOICED END,
                        SINVOICENO = CASE WHEN @HasSuppInv = 1 THEN @SuppInvNo ELSE SINVOICENO END,
                        SINVOICEDDATE = CASE WHEN @HasSuppInv = 1 THEN @SuppInvDate ELSE SINVOICEDDATE END,
                        SINVRATE = CASE WHEN @HasSuppInv = 1 THEN @SuppRate ELSE SINVRATE END,
                        SINVTONS = CASE WHEN @HasSuppInv = 1 THEN @SuppTons ELSE SINVTONS END,
                        SINVSUBT = CASE WHEN @HasSuppInv = 1 THEN @SuppSubtotal ELSE SINVSUBT END,
                        SINVVATPERC = CASE WHEN @HasSuppInv = 1 THEN @SuppVatPerc ELSE SINVVATPERC END,
                        SINVVAT = CASE WHEN @HasSuppInv = 1 THEN @SuppVat ELSE SINVVAT END,
                        SINVTOTAL = CASE WHEN @HasSuppInv = 1 THEN @SuppTotal ELSE SINVTOTAL END
                    WHERE LOADCONNO = @LoadNo;";

                // HasSuppInv is sent as 1 or 0 so that the SQL CASE expressions can compare it
                // numerically.
                await conn.ExecuteAsync(upSql, new
                {
                    InvoiceNo = invoiceNo,
                    InvDate = invDate,
                    PrimaryTons = primaryTons,
                    PrimaryRate = primaryRate,
                    GrandExcl = grandExcl,
                    VatPerc = effectiveVatPerc,
                    GrandVat = grandVat,
                    GrandIncl = grandIncl,
                    Period = period,
                    DueDate = dueDate,
                    OrderNo = request.OrderNo,
                    HasSuppInv = hasSupplierInv ? 1 : 0,
                    SuppInvNo = suppInvNo,
                    SuppInvDate = suppInvDate,
                    SuppRate = suppRate,
                    SuppTons = suppTons,
                    SuppSubtotal = suppSubtotal,
                    SuppVatPerc = suppVatPerc,
                    SuppVat = suppVat,
                    SuppTotal = suppTotal,
                    LoadNo = request.LoadconNo
                }, tran);

                // 6. Client Invoice transactional log to multiloadinvoices
                string logSql = @"
                    INSERT INTO multiloadinvoices (
                        INVOICENO, CLIENTCODE, CONTRACTNO, INVOICEDATE, ORDERNO,
                        QTY, RATE, DESCRIPTION, VATPERC,
                        AMOUNTVATRATE, AMOUNTZEROVAT, AMOUNT,
                        ADDAMOUNT, ADDVAT, PAYEDAMOUNT,
                        PROFORMA, CACCOUNT_EXPORT, MEMO
                    ) VALUES (
                        @InvoiceNo, @ClientCode, @ContractNo, @InvDate, @OrderNo,
                        @Qty, @Rate, @Description, @VatPerc,
                        @AmountVatRate, @AmountZeroVat, @Amount,
                        0.00, 0.00, 0.00,
                        'N', 'N', @Memo
                    );";

                // AmountVatRate and AmountZeroVat split the excl total by each line's VAT rate.
                await conn.ExecuteAsync(logSql, new
                {
                    InvoiceNo = invoiceNo,
                    ClientCode = debCode,
                    ContractNo = contractNo,
                    InvDate = invDate,
                    OrderNo = request.OrderNo ?? (string)(load.DOCKETNO ?? ""),
                    Qty = primaryTons,
                    Rate = primaryRate,
                    Description = $"Multi-Line Freight Invoice - Load #{request.LoadconNo} ({request.Lines.Count} Items)",
                    VatPerc = effectiveVatPerc,
                    AmountVatRate = vatRatedExcl,
                    AmountZeroVat = grandExcl - vatRatedExcl,
                    Amount = grandExcl,
                    Memo = request.InvoiceMemo
                }, tran);

                // 7. Update Client balance and archive load in LoadConHist
                await UpdateClientBalancesAsync(conn, tran, debCode, grandIncl, grandIncl);
                // Balance update and archiving happen before the commit, so they roll back with
                // the invoice if any later step throws. The incl total is passed for both amount
                // arguments.
                await ArchiveLoadToHistAsync(conn, tran, request.LoadconNo, false);

                // 8. Record Financial Audit for Client Invoice (DI) and Supplier Invoice (CI)
                await RecordFinancialAuditAsync(
                    conn, tran,
                    "DI",
                    invoiceNo,
                    debCode,
                    invDate,
                    grandIncl,
                    0.00m,
                    grandExcl,
                    grandVat,
                    primaryTons,
                    primaryRate,
                    "",
                    request.LoadconNo,
                    $"Multi-Line Tax Invoice for Load #{request.LoadconNo}",
                    dueDate,
                    "SALECNTRL");

                // A supplier entry is audited only when a supplier invoice applies and its total
                // is positive. Its due date is 30 days after the supplier date, falling back to
                // the client due date.
                if (hasSupplierInv && suppTotal > 0)
                {
                    await RecordFinancialAuditAsync(
                        conn, tran,
                        "CI",
                        suppInvNo,
                        subCode,
                        suppInvDate ?? invDate,
                        0.00m,
                        suppTotal,
                        suppSubtotal,
                        suppVat,
                        suppTons,
                        suppRate,
                        invoiceNo,
                        request.LoadconNo,
                        $"Subcontractor Supplier Invoice for Load #{request.LoadconNo}",
                        suppInvDate?.AddDays(30) ?? dueDate,
                        "EXPCNTRL");
                }

                // Nothing after this commit is undone by the catch blocks below. The dispatch and
                // audit steps run outside the transaction.
                tran.Commit();

                // 9. Post-commit preparation: Intercompany cross-invoice & audit trail
                IntercompanyInvoiceDispatchResult? dispatchRes = null;
                try
                {
                    // Falls back to a fixed user name when the request has no authenticated
                    // identity name.
                    string createdBy = User?.Identity?.Name ?? "INVOICE_USER";
                    dispatchRes = await _intercompanyLoadService.DispatchClientInvoiceAsync(
                        request.LoadconNo,
                        invoiceNo,
                        invDate,
                        createdBy);
                }
                catch (Exception exIc)
                {
                    // A dispatch failure is only written to the console. The invoice stays
                    // committed and the response reports success without an intercompany result.
                    Console.WriteLine($"[Intercompany Dispatch Error] Multi-Line Load #{request.LoadconNo}: {exIc.Message}");
                }

                // Standard system audit
                try
                {
                    await _auditService.LogAsync(
                        "TransportInvoicing",
                        invoiceNo,
                        "INVOICE_MULTILINE",
                        HttpContext,
                        details: $"Generated multi-line invoice {invoiceNo} for load #{request.LoadconNo} with {request.Lines.Count} line items");
                }
                catch { /* audit failure should not break the response */ }

                // The intercompany result is returned only when dispatch succeeded and reported
                // IsLinked. The supplier number is null unless a supplier invoice applied.
                return Ok(new
                {
                    message = $"Multi-line invoice {invoiceNo} generated successfully.",
                    invoiceNo = invoiceNo,
                    loadNo = request.LoadconNo,
                    clientCode = debCode,
                    lineCount = request.Lines.Count,
                    amountExcl = grandExcl,
                    vat = grandVat,
                    amountIncl = grandIncl,
                    supplierInvoiceNo = hasSupplierInv ? suppInvNo : null,
                    intercompanyResult = dispatchRes != null && dispatchRes.IsLinked ? new[] { dispatchRes } : null
                });
            }
            catch (DuplicateSupplierInvoiceException dex)
            {
                // The duplicate details carried by the exception are passed back, so the caller
                // can see which existing invoice clashed.
                tran.Rollback();
                return Conflict(new
                {
                    message = dex.Message,
                    isDuplicate = true,
                    duplicateDetails = dex.Result
                });
            }
            catch (Exception ex)
            {
                tran.Rollback();
                // Any other failure rolls back and returns 500 with the exception message.
                return StatusCode(500, new { message = "Failed to generate multi-line invoice", error = ex.Message });
            }
        }
    }
}
