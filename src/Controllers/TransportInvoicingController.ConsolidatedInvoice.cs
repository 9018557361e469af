/*
 * Turns a set of load consignments into one consolidated client tax invoice in a single database
 * transaction. It runs in this order: validate the request, fix the invoice number, lock and price
 * each uninvoiced load, mark it invoiced and archive it, then write one header row. After that it
 * updates the client balance and audit ledger and commits. Intercompany dispatch and the general
 * audit log run only after the commit, so their failures never undo the invoice. Running totals
 * kept across the loop feed the header amounts. Any exception before the commit rolls back all the
 * load updates together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Data;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using FluentFTP;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportInvoicingController : ControllerBase
    {
        /// <summary>
        /// Expects a non-empty list of load numbers and a client code; on success it returns the
        /// invoice number and its final amounts.
        /// </summary>
        [HttpPost("invoice-consolidated")]
        public async Task<IActionResult> InvoiceConsolidated([FromBody] ConsolidatedInvoiceRequest request)
        {
            // A null request, a null list and an empty list are all rejected before any database
            // work.
            if (request == null || request.LoadconNos == null || request.LoadconNos.Count == 0)
                return BadRequest(new { error = "Please select at least one load to consolidate into an invoice." });

            if (string.IsNullOrWhiteSpace(request.DebCode))
                return BadRequest(new { error = "Client account code is required for consolidated invoicing." });

            // The connection is opened only if the factory returned it closed, because
            // BeginTransaction needs an open connection.
            using var conn = _dbConnectionFactory.CreateConnection();
            if (conn.State != ConnectionState.Open) conn.Open();

            // One transaction covers the number check, every load update, the header, the balances
            // and the ledger audit, so they commit or roll back as a unit.
            using var tran = conn.BeginTransaction();
            try
            {
                // With no invoice date given, today's date is used for the VAT lookup, the invoice
                // period and the due date.
                var invDate = request.InvoiceDate ?? DateTime.Today;
                
                // Custom/Manual Invoice Number assignment or auto-generation
                string invoiceNo;
                if (!string.IsNullOrWhiteSpace(request.CustomInvoiceNo))
                {
                    // The supplied number is trimmed before the uniqueness check, so a number with
                    // surrounding spaces matches one already stored without them.
                    var candidateNo = request.CustomInvoiceNo.Trim();
                    // Make sure invoice number is unique by checking document sequence
                    var inUse = await _documentSequenceService.IsDocumentNumberInUseAsync(candidateNo, "LOADCON", conn, tran);
                    if (inUse)
                    {
                        // The transaction is rolled back before returning 409, so nothing has been
                        // written for a rejected custom number.
                        tran.Rollback();
                        return Conflict(new { error = $"Invoice number '{candidateNo}' is already in use in the system. Please specify a unique invoice number or leave blank to auto-generate." });
                    }
                    invoiceNo = candidateNo;
                }
                else
                {
                    // Without a custom number, the next number comes from the same document
                    // sequence and transaction.
                    invoiceNo = await GetNextDocNumberAsync(conn, tran, "LOADCON", "NT");
                }

                decimal grandTons = 0;
                decimal grandSubtotal = 0;
                decimal grandVat = 0;
                decimal grandTotal = 0;
                DateTime? minDate = null;
                DateTime? maxDate = null;
                int primaryContract = 0;
                decimal grandVatRatedSubtotal = 0;
                // Take(0) gives an empty list of the same element type as LoadconNos; it collects
                // only the loads actually billed.
                var billedLoads = request.LoadconNos.Take(0).ToList();
                // This request-level rate is kept for the header VAT percentage; each load looks
                // up its own rate below.
                decimal defaultVatPerc = await GetEffectiveVatRateAsync(conn, invDate, request.WithoutVat ? "Y" : "N", tran);

                // If a load number appears twice, the second pass reads the row already set to
                // CINVOICED = 'Y' in this transaction and skips it.
                foreach (var loadNo in request.LoadconNos)
                {
                    // Lock each load record
                    const string loadQuery = "SELECT * FROM loadcons WHERE LOADCONNO = @LoadNo FOR UPDATE;";
                    // FOR UPDATE locks the row until commit or rollback, so a concurrent request
                    // cannot invoice the same load at the same time.
                    var load = await conn.QueryFirstOrDefaultAsync<dynamic>(loadQuery, new { LoadNo = loadNo }, tran);

                    // Loads that are missing or already invoiced are skipped silently; only the
                    // count of billed loads decides failure later.
                    if (load != null && (load?.CINVOICED as string ?? "N") != "Y")
                    {
                        // A null CONTRACTNO keeps the previous value, so the header gets the
                        // contract of the last billed load that had one.
                        primaryContract = Convert.ToInt32(load?.CONTRACTNO ?? primaryContract);

                        DateTime? loadedDate = (load?.LOADEDDATE != null) ? Convert.ToDateTime(load?.LOADEDDATE) : null;
                        if (loadedDate.HasValue)
                        {
                            if (!minDate.HasValue || loadedDate.Value < minDate.Value) minDate = loadedDate.Value;
                            if (!maxDate.HasValue || loadedDate.Value > maxDate.Value) maxDate = loadedDate.Value;
                        }

                        // A null INVOFFLOADING counts as "Y", so offloaded mass is the default
                        // basis.
                        bool offLoadOnly = (load?.INVOFFLOADING as string ?? "Y") == "Y";
                        decimal tons = offLoadOnly ? Convert.ToDecimal(load?.OFFMASS ?? 0) : Convert.ToDecimal(load?.LOADMASS ?? 0);

                        // A zero or negative mass falls back to the loaded mass. For example,
                        // OFFMASS 0 and LOADMASS 34.5 bill 34.5 tons.
                        if (tons <= 0) tons = Convert.ToDecimal(load?.LOADMASS ?? 0);

                        decimal rate = Convert.ToDecimal(load?.CINVRATE ?? 0);
                        // Math.Round on a decimal rounds half to even by default. For example,
                        // 34.5 × 120.37 = 4152.765 gives 4152.76.
                        decimal subtotal = Math.Round(tons * rate, 2);

                        int contractNo = Convert.ToInt32(load?.CONTRACTNO ?? 0);
                        string? loadVatFlag = contractNo > 0 ? await conn.QueryFirstOrDefaultAsync<string>("SELECT TRIM(COALESCE(INVVAT, 'N')) FROM contracts WHERE CONTRACTNO = @ContractNo LIMIT 1;", new { ContractNo = contractNo }, tran) : null;
                        string loadVat = ((load?.INVVAT as string) ?? "N").Trim();
                        if (string.IsNullOrEmpty(loadVat)) loadVat = "N";
                        // The flag is chosen in this order: the contract's INVVAT when it is
                        // non-blank, then "Y" if WithoutVat is set, then the load's own INVVAT
                        // upper-cased.
                        string vatFlag = !string.IsNullOrWhiteSpace(loadVatFlag) ? loadVatFlag.Trim().ToUpperInvariant() : (request.WithoutVat ? "Y" : loadVat.ToUpperInvariant());
                        decimal vatPerc = await GetEffectiveVatRateAsync(conn, invDate, vatFlag, tran);
                        // VAT is rounded per load. For example, 15% of 4152.76 = 622.914 gives
                        // 622.91, so the load total is 4775.67.
                        decimal vat = Math.Round(subtotal * (vatPerc / 100m), 2);
                        decimal total = subtotal + vat;

                        grandTons += tons;
                        grandSubtotal += subtotal;
                        grandVat += vat;
                        grandTotal += total;
                        // Only subtotals of loads with a positive rate enter the VAT-rated base
                        // that the header VAT is later computed from.
                        if (vatPerc > 0) grandVatRatedSubtotal += subtotal;
                        billedLoads.Add(loadNo);

                        // Update Loadconsschema
                        var (cinvVatIsGenerated, hasStatus) = await CheckLoadconsSchemaAsync(conn, tran);
                        // The period is stored as year × 100 + month, so the month fills the last
                        // two digits and periods sort numerically.
                        int invDateInt = (invDate.Year * 100) + invDate.Month;
                        // The due date is a fixed 30 days after the invoice date, matching the due
                        // date sent to the ledger audit.
                        DateTime dueDate = invDate.AddDays(30);

                        string loadUpdateQuery = $@"
                        UPDATE loadcons 
                        SET CINVOICED = 'Y',
                            CINVOICENO = @InvoiceNo,
                            CINVOICEDDATE = @InvDate,
                            CINVTONS = @Tons,
                            CINVRATE = @Rate,
                            CINVSUBT = @Subtotal,
                            CINVVATPERC = @VatPerc,
                            {(cinvVatIsGenerated ? "" : "CINVVAT = @Vat, CINVTOTAL = @Total,")}
                            INVOICEPERIOD = @Period,
                            CDUEDATE = @DueDate,
                            {(hasStatus ? "STATUS = 'Invoiced'," : "")}
                            COMPLETED = 'Y',
                            CMLINV = 'Y',
                            LINKEDINV = 'N',
                            CORDERNO = COALESCE(@OrderNo, CORDERNO)
                        WHERE LOADCONNO = @LoadNo;";

                        // COALESCE in the SET keeps the load's existing CORDERNO when the request
                        // has no order number.
                        await conn.ExecuteAsync(loadUpdateQuery, new
                        {
                            InvoiceNo = invoiceNo,
                            InvDate = invDate,
                            Tons = tons,
                            Rate = rate,
                            Subtotal = subtotal,
                            VatPerc = vatPerc,
                            Vat = vat,
                            Total = total,
                            Period = invDateInt,
                            DueDate = dueDate,
                            OrderNo = request.OrderNo,
                            LoadNo = loadNo
                        }, tran);

                        // Archive load to history tables
                        await ArchiveLoadToHistAsync(conn, tran, loadNo);
                    }
                }

                // Rolling back here undoes nothing but the number check, since no load was
                // updated.
                if (billedLoads.Count == 0)
                {
                    tran.Rollback();
                    return Conflict(new { error = "None of the selected loads could be invoiced; they are already invoiced or were not found." });
                }

                // Determine Final Unified Header Values
                decimal headerVatPerc = grandVat > 0 ? (defaultVatPerc > 0 ? defaultVatPerc : await GetEffectiveVatRateAsync(conn, invDate, "N", tran)) : 0.00m;
                // A null discount counts as zero.
                decimal discountAmt = request.DiscountAmount ?? 0.00m;
                
                // The discount comes off the full subtotal and is clamped at zero. For example,
                // rated 1000, zero-rated 500 and discount 100 give 1400.
                decimal finalExcl = Math.Max(0, grandSubtotal - discountAmt);
                // Header VAT is recomputed on the VAT-rated base less the discount, not summed
                // from per-load VAT. In the same example at 15%, round(900 × 0.15) = 135, so the
                // total is 1535.
                decimal finalVat = headerVatPerc > 0 ? Math.Round(Math.Max(0, grandVatRatedSubtotal - discountAmt) * (headerVatPerc / 100m), 2) : 0.00m;
                decimal finalTotal = finalExcl + finalVat;

                // Create Unified Multiloadinvoices Header record
                string invDesc = request.Description;
                // A blank description becomes a generated one. It counts the requested load
                // numbers and shows the loaded-date range only when at least one load had a date.
                if (string.IsNullOrWhiteSpace(invDesc))
                {
                    string datesText = minDate.HasValue && maxDate.HasValue 
                        ? $" ({minDate.Value:dd/MM/yyyy} to {maxDate.Value:dd/MM/yyyy})" 
                        : "";
                    invDesc = $"Consolidated Freight - {request.LoadconNos.Count} Loads{datesText}";
                }

                // If the invoice number already exists, only the three amount columns are
                // overwritten; the other header fields keep their stored values.
                const string multiLoadInvoiceUpsertSql = @"
                    INSERT INTO multiloadinvoices (
                        INVOICENO, CLIENTCODE, CONTRACTNO, INVOICEDATE, ORDERNO,
                        QTY, RATE, DESCRIPTION, VATPERC,
                        AMOUNTVATRATE, AMOUNTZEROVAT, DISCOUNTVATRATE, DISCOUNTZERORATE,
                        DISCOUNT, AMOUNT, ADDAMOUNT, ADDVAT, PAYEDAMOUNT, PROFORMA, CACCOUNT_EXPORT,
                        STARTLOADDATE, ENDLOADDATE
                    ) VALUES (
                        @InvoiceNo, @ClientCode, @ContractNo, @InvDate, @OrderNo,
                        @Qty, 0, @Description, @VatPerc,
                        @AmountVatRate, @AmountZeroVat, @DiscountVatRate, @DiscountZeroRate,
                        @Discount, @Amount, 0.00, 0.00, 0.00, 'N', 'N',
                        @StartDate, @EndDate
                    ) ON DUPLICATE KEY UPDATE 
                        AMOUNTVATRATE = @AmountVatRate, AMOUNTZEROVAT = @AmountZeroVat, AMOUNT = @Amount;";

                // The subtotal is split into VAT-rated and zero-VAT buckets. The discount is
                // stored as a negative in exactly one discount bucket, chosen by whether the
                // header rate is positive.
                await conn.ExecuteAsync(multiLoadInvoiceUpsertSql, new
                {
                    InvoiceNo = invoiceNo,
                    ClientCode = request.DebCode.Trim(),
                    ContractNo = primaryContract,
                    InvDate = invDate,
                    OrderNo = request.OrderNo ?? "",
                    Qty = grandTons,
                    Description = invDesc,
                    VatPerc = headerVatPerc,
                    AmountVatRate = headerVatPerc > 0 ? grandVatRatedSubtotal : 0.00m,
                    AmountZeroVat = headerVatPerc > 0 ? grandSubtotal - grandVatRatedSubtotal : grandSubtotal,
                    DiscountVatRate = (discountAmt > 0 && headerVatPerc > 0) ? -discountAmt : 0.00m,
                    DiscountZeroRate = (discountAmt > 0 && headerVatPerc == 0) ? -discountAmt : 0.00m,
                    Discount = discountAmt,
                    Amount = finalExcl,
                    StartDate = minDate,
                    EndDate = maxDate
                }, tran);

                // Update Client Account Balances (Sales Ledger)
                await UpdateClientBalancesAsync(conn, tran, request.DebCode.Trim(), finalTotal, finalTotal);

                // Record Financial Audit Snapshot (Sales Ledger Audit log)
                await RecordFinancialAuditAsync(
                    conn, tran,
                    tranType: "DI",
                    tranNo: invoiceNo,
                    account: request.DebCode.Trim(),
                    tranDate: invDate,
                    debitAmount: finalTotal,
                    creditAmount: 0.00m,
                    subtotal: finalExcl,
                    vatAmount: finalVat,
                    qty: grandTons,
                    unitPrice: grandTons > 0 ? Math.Round(finalExcl / grandTons, 2) : 0m,
                    linkedInvNo: "",
                    loadconNo: request.LoadconNos.FirstOrDefault(),
                    reason: $"Consolidated Tax Invoice ({request.LoadconNos.Count} Loads)",
                    dueDate: invDate.AddDays(30),
                    fincode: "SALECNTRL"
                );

                // The commit comes before the intercompany dispatch, so the client invoice stands
                // even if every dispatch fails.
                tran.Commit();

                // Dispatch linked intercompany invoices (after successful Sales Invoice save)
                var intercompanyResults = new List<Services.IntercompanyInvoiceDispatchResult>();
                // When there is no authenticated user name, "INVOICE_USER" is passed as the
                // dispatching user.
                var userCode = User?.Identity?.Name ?? "INVOICE_USER";

                // Only loads actually billed in the transaction are dispatched; skipped loads are
                // not.
                foreach (var loadNo in billedLoads)
                {
                    try
                    {
                        var intercompanyResult = await _intercompanyLoadService.DispatchClientInvoiceAsync(
                            loadNo, invoiceNo, invDate, userCode, true);
                        // Null results and results for unlinked loads are dropped, so the response
                        // lists only linked dispatches.
                        if (intercompanyResult != null && intercompanyResult.IsLinked)
                        {
                            intercompanyResults.Add(intercompanyResult);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing dispatch is written to the console and the loop moves on to
                        // the next load.
                        Console.WriteLine($"[Intercompany Dispatch Error] Consolidated Load #{loadNo}: {ex.Message}");
                    }
                }

                // Log Audit Event for Consolidated Invoice Generation
                try
                {
                    // The audit log runs after the commit; its empty catch means a logging failure
                    // cannot change the response.
                    await _auditService.LogAsync(
                        "TransportInvoicing",
                        invoiceNo,
                        "INVOICE_CONSOLIDATED",
                        HttpContext,
                        preChangeValues: null,
                        postChangeValues: null,
                        details: $"Generated consolidated invoice {invoiceNo} for client {request.DebCode} covering {request.LoadconNos.Count} loads");
                }
                catch { }

                // loadCount reports the requested load numbers. intercompanyDispatches is null
                // rather than an empty list when no linked dispatch succeeded.
                return Ok(new
                {
                    message = $"Consolidated invoice {invoiceNo} generated successfully.",
                    invoiceNo = invoiceNo,
                    debCode = request.DebCode,
                    loadCount = request.LoadconNos.Count,
                    totalTons = grandTons,
                    amountExcl = finalExcl,
                    amountVat = finalVat,
                    amountIncl = finalTotal,
                    intercompanyDispatches = intercompanyResults.Any() ? intercompanyResults : null
                });
            }
            catch (Exception ex)
            {
                // Any exception raised inside the try ends here, and its message is returned in
                // the 500 body.
                tran.Rollback();
                return StatusCode(500, new { error = "Failed to generate consolidated invoice", details = ex.Message });
            }
        }
    }
}
