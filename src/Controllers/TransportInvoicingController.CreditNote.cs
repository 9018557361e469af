/*
 * Issues a credit note against a multi-load transport invoice inside one database transaction. It
 * locks the invoice header row and works out the credit (excluding VAT, VAT and total) from one of
 * three request shapes: a full credit, credit lines, or plain amounts. It rejects credits that are
 * zero or that exceed the uncredited balance. In the same transaction it either clears the invoice
 * from its loads (full credit) or adds a share of the credit to each load (partial credit), then
 * accumulates the credit on the header, inserts an adjustment row with line JSON, adjusts the
 * client balance and writes ledger entries. Only after commit does it send a credit note per load
 * to the inter-company service, write the audit log and return a summary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportInvoicingController : ControllerBase
    {
        /// <summary>
        /// Issues a credit note (partial or full) against a multi-load transport invoice.
        /// </summary>
        /// <remarks>
        /// Updates loadcons credit fields, refreshes multiloadinvoices credit totals,
        /// posts a CREDIT_NOTE adjustment with client balance and audit ledger updates,
        /// re-opens loads when a full credit is issued, and dispatches credit notes
        /// to linked subsidiary loads via the inter-company service.
        /// </remarks>
        [HttpPost("credit-note")]
        public async Task<IActionResult> IssueCreditNote([FromBody] CreditNoteRequest request)
        {
            // The request is checked before any connection is opened, so a missing request or
            // blank invoice number costs no database work.
            if (request == null || string.IsNullOrWhiteSpace(request.InvoiceNo))
            {
                return BadRequest(new { error = "Invoice number is required for issuing a credit note." });
            }

            // The connection is opened only if the factory hands it back closed, because
            // BeginTransaction needs an open connection.
            using var conn = _dbConnectionFactory.CreateConnection();
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            // Every write from step 1 through step 11 runs on this transaction, so they commit or
            // roll back together.
            using var tran = conn.BeginTransaction();

            try
            {
                // 1. Ensure the multiload invoice header exists
                await EnsureMultiloadInvoiceHeaderAsync(conn, request.InvoiceNo, tran);

                // 2. Fetch multiload invoice header for remaining balance validation, capping, and creditor resolution
                var invSql = @"SELECT * FROM multiloadinvoices WHERE INVOICENO = @InvNo FOR UPDATE;";
                // FOR UPDATE holds a lock on the header row until this transaction ends. A second
                // credit note for the same invoice therefore waits and then reads the CREDITTOTAL
                // this one commits, which keeps the remaining-balance check below consistent.
                var invoice = await conn.QueryFirstOrDefaultAsync<dynamic>(invSql, new { InvNo = request.InvoiceNo }, tran);

                if (invoice == null)
                {
                    return NotFound(new { error = $"Invoice '{request.InvoiceNo}' not found." });
                }

                // The invoice's own client code takes precedence. The request's DebCode is used
                // only when the header's CLIENTCODE is null or blank, and an empty string results
                // if both are missing.
                string invoiceClientCode = (string)(invoice.CLIENTCODE ?? string.Empty);
                string debCode = !string.IsNullOrWhiteSpace(invoiceClientCode)
                    ? invoiceClientCode
                    : (request.DebCode ?? string.Empty);

                // The remaining balance is TOTALINCL minus CREDITTOTAL, with nulls read as 0 and
                // the result floored at 0. Example: 1150.00 invoiced and 400.00 already credited
                // leaves 750.00.
                decimal invAmountExcl = Convert.ToDecimal(invoice.TOTALINCL ?? 0);
                decimal invCreditTotal = Convert.ToDecimal(invoice.CREDITTOTAL ?? 0);
                decimal remainingBalance = Math.Max(0, invAmountExcl - invCreditTotal);

                // Without a supplied date, today's date drives the VAT rate lookup, the load
                // credit dates, the adjustment date and the ledger entries.
                DateTime creditDate = request.CreditDate ?? DateTime.Today;

                // 3. Resolve effective VAT percentage (invoice rate, falling back to the configured rate)
                decimal defaultVatPerc = await GetEffectiveVatRateAsync(conn, creditDate, "N", tran);
                decimal invTotalVat = Convert.ToDecimal(invoice.TOTALVAT ?? 0);
                decimal invTotalExcl = Convert.ToDecimal(invoice.TOTALEXCL ?? 0);
                decimal invVatPerc = Convert.ToDecimal(invoice.VATPERC ?? 0);

                // An invoice counts as VAT-free when its stored VAT total is effectively zero, or
                // when it has a positive excl total but a zero rate. The 0.001 tolerance absorbs
                // tiny stored values. When VAT-free, every VAT figure in this credit is forced to
                // 0.
                bool invoiceHasNoVat = invTotalVat <= 0.001m ||
                                       (invVatPerc <= 0.001m && invTotalExcl > 0);

                // Rate precedence: 0 for a VAT-free invoice, otherwise the invoice's own rate,
                // otherwise the configured rate for the credit date.
                decimal effectiveVatPerc = invoiceHasNoVat ? 0.00m : (invVatPerc > 0 ? invVatPerc : defaultVatPerc);

                decimal creditExcl = 0;
                decimal creditVat = 0;
                decimal creditTotal = 0;

                // Break down the requested credit values
                if (string.Equals(request.CreditType, "FULL", StringComparison.OrdinalIgnoreCase))
                {
                    // A full credit on a VAT-free invoice credits the remaining balance as excl.
                    // Otherwise the uncredited excl and VAT are credited separately. Example: excl
                    // 1000 and VAT 150, with 200 and 30 already credited, gives 800 + 120 = 920.
                    if (invoiceHasNoVat)
                    {
                        creditExcl = remainingBalance;
                        creditVat = 0.00m;
                        creditTotal = remainingBalance;
                    }
                    else
                    {
                        // Credit whatever is still uncredited on the invoice
                        creditExcl = Convert.ToDecimal(invoice.TOTALEXCL ?? 0) - Convert.ToDecimal(invoice.CREDITEXCL ?? 0);
                        creditVat = Convert.ToDecimal(invoice.TOTALVAT ?? 0) - Convert.ToDecimal(invoice.CREDITVAT ?? 0);
                        creditTotal = creditExcl + creditVat;
                    }
                }
                else if (request.CreditLines != null && request.CreditLines.Count > 0)
                {
                    // Calculate totals based on line items
                    creditExcl = 0;
                    creditVat = 0;
                    foreach (var item in request.CreditLines)
                    {
                        // An explicit positive AmountExcl wins, otherwise qty times rate rounded
                        // to 2 places (10 × 12.345 = 123.45). A line VatPerc of 0 is kept as
                        // zero-rated, since only a negative value falls back to the effective
                        // rate. At 15% the VAT is 123.45 × 0.15 = 18.5175, which rounds to 18.52.
                        decimal itemExcl = item.AmountExcl > 0 ? item.AmountExcl : Math.Round(item.Qty * item.Rate, 2);
                        decimal itemVatPerc = invoiceHasNoVat ? 0.00m : (item.VatPerc >= 0 ? item.VatPerc : effectiveVatPerc);
                        decimal itemVat = invoiceHasNoVat ? 0.00m : (item.VatAmount > 0 ? item.VatAmount : Math.Round(itemExcl * (itemVatPerc / 100.0m), 2));

                        creditExcl += itemExcl;
                        creditVat += itemVat;
                    }
                    creditTotal = creditExcl + creditVat;
                }
                else
                {
                    // A missing excl amount becomes 0, and VAT is computed only when none is
                    // supplied: 100.00 at 15% gives 15.00 and a total of 115.00. A supplied
                    // CreditTotal replaces the excl plus VAT sum even if the two differ.
                    creditExcl = request.CreditAmountExcl ?? 0;
                    creditVat = invoiceHasNoVat ? 0.00m : (request.CreditVat ?? Math.Round(creditExcl * (effectiveVatPerc / 100.0m), 2));
                    creditTotal = request.CreditTotal ?? (creditExcl + creditVat);
                }

                // Validation: Prevent zero-credits
                if (creditTotal <= 0)
                {
                    return BadRequest(new { error = "Credit amount must be greater than zero." });
                }

                // Cap at remaining balance to prevent creditors exceeding invoice amount
                if (creditTotal > (remainingBalance + 0.05m))
                {
                    // The 0.05 tolerance lets rounding differences through. With 750.00 remaining,
                    // a credit of 750.05 passes and 750.06 is rejected.
                    return BadRequest(new { error = $"Credit amount (R{creditTotal:N2}) cannot exceed remaining balance (R{remainingBalance:N2})." });
                }

                // 4. Generate unique credit note document number
                string creditDocNo = await GetNextDocNumberAsync(conn, tran, "DCN", "CNT");

                // 5. Fetch linked loads to invoice for re-opening or balancing
                var affectedLoads = (await conn.QueryAsync<dynamic>(@"
                    SELECT LOADCONNO, CORDERNO, LINKEDLOADCON, CINVTONS, CINVRATE, CINVSUBT, CINVVATPERC, CINVVAT, CINVTOTAL
                    FROM loadcons
                    WHERE CINVOICENO = @InvoiceNo;",
                    new { InvoiceNo = request.InvoiceNo }, tran)).ToList();

                // 6. Full reopen vs partial balance logic
                bool isFullCredit = string.Equals(request.CreditType, "FULL", StringComparison.OrdinalIgnoreCase) ||
                                     creditTotal >= (remainingBalance - 0.05m);

                // A credit within 0.05 of the remaining balance is treated as full even if not
                // requested as FULL; with 750.00 remaining, 749.96 counts as full. Full credits
                // clear the invoice number, reset the flags and zero each load's credit amount.
                // The same CINVOICENO filter as step 5 means the same loads fetched there are
                // cleared.
                if (isFullCredit)
                {
                    string clearLoadsSql = @"
                        UPDATE loadcons 
                        SET CINVOICED = 'N',
                            CINVOICENO = '',
                            SENDED = 'N',
                            LINKEDINV = 'N',
                            CCREDIT = 'N',
                            CCREDITDATE = @CreditDate,
                            CCREDITAMOUNT = 0.00
                        WHERE CINVOICENO = @InvoiceNo;";
                    await conn.ExecuteAsync(clearLoadsSql, new { 
                        CreditDate = creditDate,
                        InvoiceNo = request.InvoiceNo 
                    }, tran);
                }
                else
                {
                    // The credit total is split evenly over the invoice's loads; the last load takes
                    // any rounding remainder so the load amounts add up to the credit total.
                    string applyCreditSql = @"
                        UPDATE loadcons 
                        SET CCREDIT = 'Y',
                            CCREDITDATE = @CreditDate,
                            CCREDITAMOUNT = COALESCE(CCREDITAMOUNT, 0) + @CreditPortion
                        WHERE CINVOICENO = @InvoiceNo AND LOADCONNO = @LoadNo;";
                    // Example: 100.00 over 3 loads gives 33.33 and 33.33, and the last load gets
                    // 100.00 − 66.66 = 33.34. With no linked loads the loop does not run and no
                    // load row changes.
                    decimal creditPortion = affectedLoads.Count > 0 ? Math.Round(creditTotal / affectedLoads.Count, 2) : 0m;
                    for (int i = 0; i < affectedLoads.Count; i++)
                    {
                        // Filtering on both the invoice number and LOADCONNO makes each update
                        // touch exactly one load of this invoice.
                        int loadNo = Convert.ToInt32(affectedLoads[i].LOADCONNO);
                        await conn.ExecuteAsync(applyCreditSql, new { 
                            CreditDate = creditDate,
                            CreditPortion = i == affectedLoads.Count - 1 ? creditTotal - creditPortion * (affectedLoads.Count - 1) : creditPortion,
                            InvoiceNo = request.InvoiceNo,
                            LoadNo = loadNo
                        }, tran);
                    }
                }

                // 7. Update accumulated multiloadinvoices fields
                string updateHeaderSql = @"
                    UPDATE multiloadinvoices 
                    SET CREDITEXCL = COALESCE(CREDITEXCL, 0) + @CreditExcl,
                        CREDITVAT = COALESCE(CREDITVAT, 0) + @CreditVat,
                        CREDITTOTAL = COALESCE(CREDITTOTAL, 0) + @CreditTotal
                    WHERE INVOICENO = @InvoiceNo;";
                // These columns accumulate, so the next credit note's remaining balance (TOTALINCL
                // − CREDITTOTAL) already includes this credit.
                await conn.ExecuteAsync(updateHeaderSql, new { 
                    CreditExcl = creditExcl,
                    CreditVat = creditVat,
                    CreditTotal = creditTotal,
                    InvoiceNo = request.InvoiceNo 
                }, tran);

                // 8. Insert Adjustment header
                string insertAdjSql = @"
                    INSERT INTO invoice_adjustments (
                        doc_no, doc_type, invoice_no, deb_code, doc_date,
                        reason, amount_excl, vat_perc, vat_amount, total_amount,
                        lines_json, created_by
                    ) VALUES (
                        @DocNo, 'CREDIT_NOTE', @InvoiceNo, @DebCode, @DocDate,
                        @Reason, @AmountExcl, @VatPerc, @VatAmount, @TotalAmount,
                        @LinesJson, @CreatedBy
                    );";

                // Hydrate detailed lines JSON
                var adjLines = new List<object>();
                // The JSON lines repeat the per-line rules of the totals loop for display. Here,
                // though, a quantity that is zero or negative is shown as 1, and the excl amount
                // is derived from that quantity.
                if (request.CreditLines != null && request.CreditLines.Count > 0)
                {
                    foreach (var item in request.CreditLines)
                    {
                        decimal itemQty = item.Qty > 0 ? item.Qty : 1.00m;
                        decimal itemRate = item.Rate;
                        decimal itemExcl = item.AmountExcl > 0 ? item.AmountExcl : Math.Round(itemQty * itemRate, 2);

                        // Resolve missing rate display (prevent R0.00 rate with non-zero total)
                        if (itemRate == 0 && itemQty > 0)
                        {
                            // A zero rate is back-filled for display. Example: excl 250.00 over
                            // qty 4 shows a rate of 62.50.
                            itemRate = Math.Round(itemExcl / itemQty, 2);
                        }

                        decimal itemVatPerc = invoiceHasNoVat ? 0.00m : (item.VatPerc >= 0 ? item.VatPerc : effectiveVatPerc);
                        decimal itemVat = invoiceHasNoVat ? 0.00m : (item.VatAmount > 0 ? item.VatAmount : Math.Round(itemExcl * (itemVatPerc / 100.0m), 2));
                        // An explicit positive AmountIncl wins, otherwise excl plus VAT.
                        decimal itemIncl = item.AmountIncl > 0 ? item.AmountIncl : itemExcl + itemVat;

                        // InsAmt, InsVat and InsIncl carry the same values as AmountExcl,
                        // VatAmount and AmountIncl.
                        adjLines.Add(new
                        {
                            Description = string.IsNullOrWhiteSpace(item.Description) ? (request.Reason ?? "Credit Note Adjustment") : item.Description,
                            Qty = itemQty,
                            Rate = itemRate,
                            AmountExcl = itemExcl,
                            InsAmt = itemExcl,
                            VatPerc = itemVatPerc,
                            VatAmount = itemVat,
                            InsVat = itemVat,
                            AmountIncl = itemIncl,
                            InsIncl = itemIncl
                        });
                    }
                }
                else
                {
                    // Without credit lines, one summary line is built from the invoice's QTY and
                    // RATE. A quantity that is not positive becomes 1. A rate that is not positive
                    // is derived from the credit: 920.00 excl over qty 8 gives 115.00.
                    decimal fallbackQty = Convert.ToDecimal(invoice.QTY ?? 1.00m);
                    if (fallbackQty <= 0) fallbackQty = 1.00m;
                    decimal fallbackRate = Convert.ToDecimal(invoice.RATE ?? 0);
                    if (fallbackRate <= 0) fallbackRate = Math.Round(creditExcl / fallbackQty, 2);

                    adjLines.Add(new
                    {
                        Description = !string.IsNullOrWhiteSpace(request.Reason) ? request.Reason : "Credit Note Adjustment",
                        Qty = fallbackQty,
                        Rate = fallbackRate,
                        AmountExcl = creditExcl,
                        InsAmt = creditExcl,
                        VatPerc = invoiceHasNoVat ? 0.00m : effectiveVatPerc,
                        VatAmount = creditVat,
                        InsVat = creditVat,
                        AmountIncl = creditTotal,
                        InsIncl = creditTotal
                    });
                }
                // Default System.Text.Json options keep the anonymous property names exactly as
                // declared.
                string adjLinesJson = System.Text.Json.JsonSerializer.Serialize(adjLines);

                // CreatedBy falls back to "System" when the request has no authenticated user
                // name.
                await conn.ExecuteAsync(insertAdjSql, new {
                    DocNo = creditDocNo,
                    InvoiceNo = request.InvoiceNo,
                    DebCode = debCode,
                    DocDate = creditDate,
                    Reason = request.Reason ?? "Customer Credit Note",
                    AmountExcl = creditExcl,
                    VatPerc = invoiceHasNoVat ? 0.00m : effectiveVatPerc,
                    VatAmount = creditVat,
                    TotalAmount = creditTotal,
                    LinesJson = adjLinesJson,
                    CreatedBy = User?.Identity?.Name ?? "System"
                }, tran);

                // 9. Update Client Balances
                await UpdateClientBalancesAsync(conn, tran, debCode, -creditTotal, 0.00m);

                // 10. Audit Ledger entry
                decimal auditQty = 1.00m;
                // The ledger defaults to qty 1 at the whole excl amount. A single credit line
                // takes priority and uses its own qty and rate, with the rate derived unrounded
                // from excl over qty when missing. A FULL credit without a single line uses the
                // invoice QTY and a rounded rate: 920.00 over 8 gives 115.00.
                decimal auditRate = creditExcl;
                if (request.CreditLines != null && request.CreditLines.Count == 1)
                {
                    auditQty = request.CreditLines[0].Qty > 0 ? request.CreditLines[0].Qty : 1.00m;
                    auditRate = request.CreditLines[0].Rate > 0 ? request.CreditLines[0].Rate : (creditExcl / auditQty);
                }
                else if (string.Equals(request.CreditType, "FULL", StringComparison.OrdinalIgnoreCase))
                {
                    auditQty = Convert.ToDecimal(invoice.QTY ?? 1.00m);
                    if (auditQty <= 0) auditQty = 1.00m;
                    auditRate = Math.Round(creditExcl / auditQty, 2);
                }

                // The ledger entry references the first linked load, or 0 when the invoice has no
                // loads.
                int ledgerLoadNo = affectedLoads.Count > 0 ? Convert.ToInt32(affectedLoads[0].LOADCONNO ?? 0) : 0;
                await RecordFinancialAuditAsync(conn, tran,
                    "DC", creditDocNo, debCode, creditDate,
                    0.00m, creditTotal, creditExcl, creditVat,
                    auditQty, auditRate, request.InvoiceNo, 
                    ledgerLoadNo, 
                    request.Reason ?? "Credit Note");

                // Update audittrans FULLPAID and CNAMOUNT (isolated to prevent crashes if columns are missing)
                try
                {
                    // FULLPAID becomes Y when at most 0.01 is left. With 750.00 remaining, a
                    // 750.00 credit gives Y and a 500.00 credit leaves 250.00 and gives N. Both
                    // sides are trimmed so padded TRANNO values still match.
                    decimal remainingBalanceAfterCredit = Math.Max(0, remainingBalance - creditTotal);
                    string fullPaidFlag = (remainingBalanceAfterCredit <= 0.01m) ? "Y" : "N";
                    string updateAuditTransSql = @"
                        UPDATE audittrans
                        SET CNAMOUNT = COALESCE(CNAMOUNT, 0) + @CreditTotal,
                            FULLPAID = @FullPaid
                        WHERE TRANTYPE = 'DI' AND TRIM(TRANNO) = @InvoiceNo;";
                    await conn.ExecuteAsync(updateAuditTransSql, new {
                        CreditTotal = creditTotal,
                        FullPaid = fullPaidFlag,
                        InvoiceNo = request.InvoiceNo.Trim()
                    }, tran);
                }
                catch { }

                // 11. Partial credit: the loads stay invoiced, so archive them to loads_hist
                if (!isFullCredit)
                {
                    // Loads whose number is 0 or null are skipped rather than archived.
                    foreach (var l in affectedLoads)
                    {
                        int loadNo = Convert.ToInt32(l.LOADCONNO ?? 0);
                        if (loadNo > 0)
                        {
                            await ArchiveLoadToHistAsync(conn, tran, loadNo, false);
                        }
                    }
                }

                // Everything above this line is rolled back on any exception. The inter-company
                // dispatch below runs after commit, so a dispatch failure for one load is only
                // logged: the credit stays issued and the remaining loads still dispatch.
                tran.Commit();

                // Dispatch inter-company credit notes to linked subsidiaries (after commit)
                var intercompanyResults = new List<IntercompanyCreditNoteDispatchResult>();
                foreach (var loadPost in affectedLoads)
                {
                    // The 0 fallback for a null load number also skips that row here.
                    int parentLoadNo = Convert.ToInt32(loadPost.LOADCONNO ?? 0);
                    if (parentLoadNo > 0)
                    {
                        // Quantity and rate come from the load's invoiced tons and rate, falling
                        // back to the ledger qty and rate when those columns are null.
                        decimal propQty = Convert.ToDecimal(loadPost.CINVTONS ?? auditQty);
                        decimal propRate = Convert.ToDecimal(loadPost.CINVRATE ?? auditRate);
                        // A single load receives the exact credit figures. With several loads, a
                        // full credit sends each load's original invoiced amounts (null columns
                        // fall back to the whole-credit values), while a partial credit sends each
                        // load its even share as in step 6, the last load taking the rounding
                        // remainder, so the per-load sums equal the credit issued.
                        bool lastLoad = affectedLoads.IndexOf(loadPost) == affectedLoads.Count - 1;
                        // Example: creditExcl 100.00 over 3 loads gives 33.33 to each earlier load
                        // and 100.00 − 66.66 = 33.34 to the last.
                        Func<decimal, decimal> share = amount => lastLoad ? amount - Math.Round(amount / affectedLoads.Count, 2) * (affectedLoads.Count - 1) : Math.Round(amount / affectedLoads.Count, 2);
                        decimal propExcl = affectedLoads.Count == 1 ? creditExcl : isFullCredit ? Convert.ToDecimal(loadPost.CINVSUBT ?? creditExcl) : share(creditExcl);
                        decimal propVat = affectedLoads.Count == 1 ? creditVat : isFullCredit ? Convert.ToDecimal(loadPost.CINVVAT ?? creditVat) : share(creditVat);
                        decimal propTotal = affectedLoads.Count == 1 ? creditTotal : isFullCredit ? Convert.ToDecimal(loadPost.CINVTOTAL ?? creditTotal) : share(creditTotal);

                        try
                        {
                            var intercoResult = await _intercompanyLoadService.DispatchClientCreditNoteAsync(
                                parentLoadNo, creditDocNo, request.InvoiceNo, creditDate, isFullCredit ? "FULL" : "PARTIAL",
                                propQty, propRate, propExcl, propVat, propTotal, request.Reason ?? "Customer Credit Note");

                            // Only loads the service reports as linked appear in the response; for
                            // other loads the call still runs but adds nothing.
                            if (intercoResult.IsLinked)
                            {
                                intercompanyResults.Add(intercoResult);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The error goes to the console and the loop moves on to the next
                            // load.
                            Console.WriteLine($"[Intercompany Dispatch Error] Credit Note Load #{parentLoadNo}: {ex.Message}");
                        }
                    }
                }

                // Audit Log
                try
                {
                    // The catch keeps an audit logging failure from turning an already committed
                    // credit note into an error response.
                    await _auditService.LogAsync("TransportInvoicing", creditDocNo, "ISSUE_CREDIT_NOTE", HttpContext, null, null,
                        $"Issued Credit Note {creditDocNo} for Invoice {request.InvoiceNo} (Total: R{creditTotal:N2}, ReopenedLoads: {(isFullCredit ? affectedLoads.Count : 0)})");
                }
                catch { }

                // Each linked subsidiary's message is appended to the success message, separated
                // by spaces.
                string intercoSummary = intercompanyResults.Any()
                    ? " " + string.Join(" ", intercompanyResults.Select(r => r.Message))
                    : "";

                // Only full credits report reopened loads, and zero load numbers are dropped.
                // Example: loads 12 and 15 produce "Load(s) #12, #15 re-opened for re-invoicing."
                var reopenedLoadNos = isFullCredit
                    ? affectedLoads.Select(l => (int)Convert.ToInt32(l.LOADCONNO ?? 0)).Where(id => id > 0).ToList()
                    : new List<int>();

                // newBalance is worked out from the balance read at the start minus this credit,
                // floored at 0, not re-read from the header.
                return Ok(new { 
                    message = $"Credit Note {creditDocNo} issued successfully." +
                              (reopenedLoadNos.Count > 0 ? $" Load(s) #{string.Join(", #", reopenedLoadNos)} re-opened for re-invoicing." : "") +
                              intercoSummary,
                    creditDocNo = creditDocNo,
                    invoiceNo = request.InvoiceNo,
                    creditTotal = creditTotal,
                    newBalance = Math.Max(0, remainingBalance - creditTotal),
                    reopenedLoads = reopenedLoadNos,
                    intercompanyResults = intercompanyResults
                });
            }
            catch (Exception ex)
            {
                // An exception raised before commit undoes every write from steps 1 to 11 and
                // returns a 500 carrying the exception message.
                tran.Rollback();
                return StatusCode(500, new { error = "Failed to issue credit note", detail = ex.Message });
            }
        }
    }
}
