/*
 * Turns each selected load into its own client invoice within one database transaction, then runs
 * intercompany dispatch and audit logging after the commit. For each load number the row is locked
 * and then skipped if it is missing or already invoiced. A load flagged for multi-load invoicing
 * is rejected. Otherwise the load is priced from its own columns or request overrides, given a VAT
 * rate from its contract flag and the invoice date, numbered, and written to multiloadinvoices.
 * Tax invoices also update loadcons and the client balances, archive the load, and record debit
 * and credit audit entries, while pro-forma requests only insert the invoice line under a separate
 * number sequence. An exception or rejection inside the loop rolls back the whole batch, and the
 * steps after the commit catch their own errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Polly;
using Polly.Registry;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportInvoicingController : ControllerBase
    {
        // =========================================================
        // MODE 1: SINGLE INVOICE
        // =========================================================
        [HttpPost("invoice-single")]
        public async Task<IActionResult> InvoiceSingleLine([FromBody] SingleLoadInvoiceRequest request)
        {
            // A null request, a null list and an empty list all return 400 before any connection
            // is opened.
            if (request == null || request.LoadconNos == null || request.LoadconNos.Count == 0)
            {
                return BadRequest(new { error = "Please select at least one load to invoice." });
            }

            // The connection is disposed when the method exits, and it is opened only if the
            // factory hands it back closed, because BeginTransaction needs an open connection.
            using var conn = _dbConnectionFactory.CreateConnection();
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            // One transaction spans every load in the request, and each query below passes tran,
            // so all rows commit or roll back together.
            using var tran = conn.BeginTransaction();
            try
            {
                // Use effective invoice date (defaults to today only when blank/null)
                DateTime invDate = request.InvoiceDate ?? DateTime.Today;

                // These anonymous objects feed the response and the loop after the commit, which
                // reads loadconNo and invoiceNo back by reflection, so renaming those properties
                // breaks that loop.
                var generatedInvoices = new List<object>();

                // Loads are handled in request order. For tax invoices a repeated load number is
                // skipped on its second pass, because the first pass has already marked or
                // archived it.
                foreach (var loadNo in request.LoadconNos)
                {
                    // First, lock the loadcon record for update to ensure consistency
                    string lockLoadSql = "SELECT * FROM loadcons WHERE LOADCONNO = @LoadNo FOR UPDATE;";
                    // FOR UPDATE holds the row lock until commit or rollback, so a concurrent
                    // request for the same load waits and then finds CINVOICED already set.
                    var load = await conn.QueryFirstOrDefaultAsync<dynamic>(lockLoadSql, new { LoadNo = loadNo }, tran);
                    // Unknown load numbers are skipped silently, so the response can list fewer
                    // invoices than were requested.
                    if (load == null) continue;

                    // Skip if already invoiced
                    if ((string)(load.CINVOICED ?? "N") == "Y")
                        continue;

                    // Explicit block — loads flagged MLREADY='Y' for Multi-Load Invoicing allocation
                    // cannot be single-invoiced, unless it is a Pro-Forma preview.
                    string mlReady = load.MLREADY ?? "N";
                    // The match ignores case. Rolling back here also discards the work already
                    // done for earlier loads, so one reserved load fails the whole batch.
                    if (mlReady.Equals("Y", StringComparison.OrdinalIgnoreCase) && !request.IsProForma)
                    {
                        tran.Rollback();
                        return BadRequest(new
                        {
                            error = $"Load #{loadNo} is allocated for Multi-Load Invoicing (MLREADY = 'Y'). It cannot be invoiced via Single Invoice; please invoice via Consolidated Multi-Load Invoicing (Mode 2)."
                        });
                    }

                    // Null columns get defaults so the string and arithmetic steps below do not
                    // fail. A CONTRACTNO of 0 means no contract lookup is made.
                    string debCode = load.DEBCODE ?? string.Empty;
                    int contractNo = Convert.ToInt32(load.CONTRACTNO ?? 0);
                    string subCode = load.SUBCODE ?? string.Empty;
                    // A load counts as subcontracted only when SUBCODE is non-blank and is neither
                    // "0" nor "999999". Only such loads can carry a supplier invoice.
                    bool isSub = !string.IsNullOrWhiteSpace(subCode) && subCode != "0" && subCode != "999999";

                    // Extract tracking bases (handle overrides from UI calculated quantity/rate settings)
                    decimal tons = request.CustomTons ?? ((string)(load.INVOFFLOADING ?? "Y") == "Y"
                        ? Convert.ToDecimal(load.OFFMASS ?? 0m)
                        : Convert.ToDecimal(load.LOADMASS ?? 0m));
                    // CustomTons wins if given. Otherwise OFFMASS is used when INVOFFLOADING is
                    // 'Y' (also the default when null), and LOADMASS when it is not. Any result of
                    // zero or less, including a CustomTons of 0, falls back to LOADMASS. Example:
                    // INVOFFLOADING 'Y', OFFMASS 0 and LOADMASS 34.5 give tons 34.5.
                    if (tons <= 0) tons = Convert.ToDecimal(load.LOADMASS ?? 0m);

                    // CustomRate and CustomTons apply to every load in the batch. Example: 34.5
                    // tons at 120.10 gives a subtotal of 4143.45.
                    decimal rate = request.CustomRate ?? Convert.ToDecimal(load.CINVRATE ?? 0m);
                    decimal subtotal = Math.Round(tons * rate, 2);

                    // Dynamic fetching of assigned VAT status from the parent contract
                    string? activeContractInvvat = null;
                    // The query returns the contract's trimmed INVVAT, or 'N' when that column is
                    // null. The result is null when no contract row exists.
                    if (contractNo > 0)
                    {
                        activeContractInvvat = await conn.QueryFirstOrDefaultAsync<string>(
                            "SELECT TRIM(COALESCE(INVVAT, 'N')) FROM contracts WHERE CONTRACTNO = @ContractNo LIMIT 1;",
                            new { ContractNo = contractNo }, tran);
                    }
                    // The load's own INVVAT is kept as the fallback flag when the contract yields
                    // nothing usable.
                    string contractInvvat = ((string)(load.INVVAT ?? "N")).Trim();
                    if (string.IsNullOrEmpty(contractInvvat)) contractInvvat = "N";
                    // Deterministic VAT flag calculation — reconciles contract INVVAT with No VAT toggle switches
                    string calculatedVatFlag;
                    // A non-blank contract flag takes precedence and ignores request.WithoutVat.
                    // WithoutVat only forces "Y" when the contract gives nothing, and otherwise
                    // the load's flag is used. A contract INVVAT of only spaces trims to empty and
                    // so also falls through.
                    if (!string.IsNullOrWhiteSpace(activeContractInvvat))
                    {
                        calculatedVatFlag = activeContractInvvat!.Trim().ToUpperInvariant();
                    }
                    else
                    {
                        calculatedVatFlag = request.WithoutVat ? "Y" : contractInvvat.ToUpperInvariant();
                    }

                    // Effective VAT percentage mapped for historical or current effective date
                    decimal vatPerc = await GetEffectiveVatRateAsync(conn, invDate, calculatedVatFlag, tran);
                    // Example: a subtotal of 4143.45 at 15% gives 621.5175, which rounds to a VAT
                    // of 621.52 and a total of 4764.97.
                    decimal vat = Math.Round(subtotal * (vatPerc / 100m), 2);
                    decimal total = subtotal + vat;

                    // Auto numbers come from two separate sequences: PROFORMA with prefix "PF" for
                    // pro-forma and LOADCON with prefix "NT" for tax invoices. Both are drawn
                    // inside the transaction.
                    string invoiceNo;
                    // A supplied invoice number is used only when exactly one load is requested.
                    // For larger batches it is ignored and numbers are generated. The uniqueness
                    // check uses the LOADCON document type in both tax and pro-forma mode.
                    if (!string.IsNullOrWhiteSpace(request.CustomInvoiceNo) && request.LoadconNos.Count == 1)
                    {
                        // Validation: enforce uniqueness on user-supplied single-line invoice number
                        string candidate = request.CustomInvoiceNo.Trim();
                        bool invoiceNoInUse = await _documentSequenceService.IsDocumentNumberInUseAsync(
                            candidate, "LOADCON", conn, tran);
                        if (invoiceNoInUse)
                        {
                            // Returns 409 after releasing the row lock. Since only one load is in
                            // the request, no other invoice work is lost.
                            tran.Rollback();
                            return Conflict(new { error = $"Invoice number '{candidate}' is already in use in the system. Please specify a unique invoice number or leave blank to auto-generate." });
                        }
                        invoiceNo = candidate;
                    }
                    else
                    {
                        // Proforma and Tax invoice prefixes are now separated cleanly
                        invoiceNo = request.IsProForma
                            ? await GetNextDocNumberAsync(conn, tran, "PROFORMA", "PF")
                            : await GetNextDocNumberAsync(conn, tran, "LOADCON", "NT");
                    }

                    // Backward Compatible Dual-Rail Subcontractor Supplier Invoice Preservation
                    // SINVOICED != 'Y' constraint guarantees no supplier/subcontractor invoice overwrite for pre-existing records
                    bool hasSupplierInv = !request.IsProForma && isSub && !string.IsNullOrWhiteSpace(request.SupplierInvoiceNo);
                    // Each supplier value takes the request override first. Otherwise it is
                    // derived from the load's SINVRATE and the client-side tons and VAT rate.
                    // Example: 34.5 tons at 100 gives 3450.00, then VAT 517.50 at 15% and a total
                    // of 3967.50. These values are computed for every load but written only when
                    // hasSupplierInv is true.
                    string suppInvNo = request.SupplierInvoiceNo?.Trim() ?? "";
                    DateTime? suppInvDate = request.SupplierInvoiceDate ?? invDate;
                    decimal suppRate = request.SupplierRate ?? Convert.ToDecimal(load.SINVRATE ?? 0m);
                    decimal suppTons = request.SupplierTons ?? tons;
                    decimal suppSubtotal = request.SupplierSubtotal ?? Math.Round(suppTons * suppRate, 2);
                    decimal suppVatPerc = request.SupplierVatPerc ?? vatPerc;
                    decimal suppVat = request.SupplierVat ?? Math.Round(suppSubtotal * (suppVatPerc / 100m), 2);
                    decimal suppTotal = request.SupplierTotal ?? (suppSubtotal + suppVat);

                    // A DuplicateSupplierInvoiceException thrown anywhere in this loop is caught
                    // at the bottom, which rolls back the batch and returns 409 with the duplicate
                    // details.
                    if (hasSupplierInv && !string.IsNullOrWhiteSpace(suppInvNo))
                    {
                        // Strict application-layer duplicate supplier/subcontractor invoice guard (shared with Multi-Load Invoicing)
                        await _supplierInvoiceValidator.EnforceUniqueSupplierInvoiceAsync(
                            subCode, suppInvNo, loadNo, null, null, conn, tran);
                    }

                    // Pro-forma invoices skip the loadcons update, so the load stays uninvoiced
                    // and can later receive a tax invoice.
                    if (!request.IsProForma)
                    {
                        // Compute financial period: YYYYMM (e.g. 202605)
                        int periodM = invDate.Year * 100 + invDate.Month;
                        // Calculate due date (+30 days)
                        DateTime dueDate = invDate.AddDays(30.0);

                        // Schema verification: safeguard against missing columns gracefully
                        // The schema check runs again for every load in the batch. Its two flags
                        // decide which columns the UPDATE below names.
                        var (cinvVatIsGenerated, hasStatusColumn) = await CheckLoadconsSchemaAsync(conn, tran);
                        
                        // Direct sync to loadcons invoice columns with dual-rail supplier preservation guard
                        // CINVVAT/CINVTOTAL and STATUS are written depending on the schema check.
                        string updateSql = $@"
                            UPDATE loadcons 
                            SET CINVOICED = 'Y',
                                CINVOICENO = @InvoiceNo,
                                CINVOICEDDATE = @InvDate,
                                CINVTONS = @Tons,
                                CINVRATE = @Rate,
                                CINVSUBT = @Subtotal,
                                INVVAT = @InvVatFlag,
                                CINVVATPERC = @VatPerc,
                                {(cinvVatIsGenerated ? "" : "CINVVAT = @Vat, CINVTOTAL = @Total,")}
                                INVOICEPERIOD = @Period,
                                CDUEDATE = @DueDate,
                                {(hasStatusColumn ? "STATUS = 'Invoiced'," : "")}
                                COMPLETED = 'Y',
                                CMLINV = 'N',
                                LINKEDINV = 'N',
                                CORDERNO = CASE WHEN TRIM(COALESCE(@OrderNo, '')) <> '' THEN @OrderNo ELSE CORDERNO END,
                                SINVOICED = CASE WHEN @HasSuppInv = 1 THEN 'Y' ELSE SINVOICED END,
                                SINVOICENO = CASE WHEN @HasSuppInv = 1 AND COALESCE(SINVOICED, 'N') != 'Y' THEN @SuppInvNo ELSE SINVOICENO END,
                                SINVOICEDDATE = CASE WHEN @HasSuppInv = 1 AND COALESCE(SINVOICED, 'N') != 'Y' THEN @SuppInvDate ELSE SINVOICEDDATE END,
                                SINVRATE = CASE WHEN @HasSuppInv = 1 AND COALESCE(SINVOICED, 'N') != 'Y' THEN @SuppRate ELSE SINVRATE END,
                                SINVTONS = CASE WHEN @HasSuppInv = 1 AND COALESCE(SINVOICED, 'N') != 'Y' THEN @SuppTons ELSE SINVTONS END,
                                SINVSUBT = CASE WHEN @HasSuppInv = 1 AND COALESCE(SINVOICED, 'N') != 'Y' THEN @SuppSubtotal ELSE SINVSUBT END,
                                SINVVATPERC = CASE WHEN @HasSuppInv = 1 AND COALESCE(SINVOICED, 'N') != 'Y' THEN @SuppVatPerc ELSE SINVVATPERC END,
                                SINVVAT = CASE WHEN @HasSuppInv = 1 AND COALESCE(SINVOICED, 'N') != 'Y' THEN @SuppVat ELSE SINVVAT END,
                                SINVTOTAL = CASE WHEN @HasSuppInv = 1 AND COALESCE(SINVOICED, 'N') != 'Y' THEN @SuppTotal ELSE SINVTOTAL END
                            WHERE LOADCONNO = @LoadNo;";

                        // InvVatFlag is written from vatPerc, not from calculatedVatFlag: "N" when
                        // the rate is positive and "Y" when it is zero. A blank OrderNo becomes
                        // null so the CASE keeps the existing CORDERNO. HasSuppInv is sent as 1 or
                        // 0 for the CASE tests. SINVOICED is set to 'Y' whenever a supplier
                        // invoice applies, but the other supplier columns change only if the row
                        // was not already SINVOICED='Y'.
                        await conn.ExecuteAsync(updateSql,
                            new
                            {
                                InvoiceNo = invoiceNo,
                                InvDate = invDate,
                                Tons = tons,
                                Rate = rate,
                                Subtotal = subtotal,
                                InvVatFlag = vatPerc > 0 ? "N" : "Y",
                                VatPerc = vatPerc,
                                Vat = vat,
                                Total = total,
                                Period = periodM,
                                DueDate = dueDate,
                                OrderNo = string.IsNullOrWhiteSpace(request.OrderNo) ? null : request.OrderNo.Trim(),
                                HasSuppInv = hasSupplierInv ? 1 : 0,
                                SuppInvNo = suppInvNo,
                                SuppInvDate = suppInvDate,
                                SuppRate = suppRate,
                                SuppTons = suppTons,
                                SuppSubtotal = suppSubtotal,
                                SuppVatPerc = suppVatPerc,
                                SuppVat = suppVat,
                                SuppTotal = suppTotal,
                                LoadNo = loadNo
                            }, tran);
                    }

                    // Record the invoice line with its description and client reference
                    string insertMultiInvSql = @"
                        INSERT INTO multiloadinvoices (
                            INVOICENO, CLIENTCODE, CONTRACTNO, INVOICEDATE, ORDERNO,
                            QTY, RATE, DESCRIPTION, VATPERC,
                            AMOUNTVATRATE, AMOUNTZEROVAT, AMOUNT,
                            ADDAMOUNT, ADDVAT, PAYEDAMOUNT,
                            PROFORMA, CACCOUNT_EXPORT
                        ) VALUES (
                            @InvoiceNo, @ClientCode, @ContractNo, @InvDate, @OrderNo,
                            @Qty, @Rate, @Description, @VatPerc,
                            @AmountVatRate, @AmountZeroVat, @Amount,
                            0.00, 0.00, 0.00,
                            @Proforma, 'N'
                        ) ON DUPLICATE KEY UPDATE 
                            AMOUNTVATRATE = @AmountVatRate, AMOUNTZEROVAT = @AmountZeroVat, AMOUNT = @Amount;";

                    // On a key collision only the three amount columns are refreshed. OrderNo
                    // falls back to the load's DOCKETNO and then to an empty string. The
                    // VAT-exclusive subtotal goes into AMOUNTVATRATE when vatPerc is positive and
                    // into AMOUNTZEROVAT when it is not.
                    await conn.ExecuteAsync(insertMultiInvSql,
                        new
                        {
                            InvoiceNo = invoiceNo,
                            ClientCode = debCode,
                            ContractNo = contractNo,
                            InvDate = invDate,
                            OrderNo = request.OrderNo ?? (string)load.DOCKETNO ?? "",
                            Qty = tons,
                            Rate = rate,
                            Description = request.Description ?? $"{(request.IsProForma ? "Pro-Forma Invoice - " : "")}Transport Freight - Load #{loadNo} (Reg: {load.REGNO})",
                            VatPerc = vatPerc,
                            AmountVatRate = vatPerc > 0 ? subtotal : 0.00m,
                            AmountZeroVat = vatPerc > 0 ? 0.00m : subtotal,
                            Amount = subtotal,
                            Proforma = request.IsProForma ? "Y" : "N"
                        }, tran);

                    // Keep current invoice amounts synced onto client master balances
                    if (!request.IsProForma)
                    {
                        // The client balance receives the VAT-inclusive total as both amount
                        // arguments. Archiving runs after the loadcons UPDATE in the same
                        // transaction. The DI entry debits the total and sets a due date 30 days
                        // after the invoice date.
                        await UpdateClientBalancesAsync(conn, tran, debCode, total, total);
                        // Archive: move the source load record into history within the same transaction
                        await ArchiveLoadToHistAsync(conn, tran, loadNo, false);

                        // Audit extension:
                        // 1) Client Sales Invoice - DI (Debit)
                        await RecordFinancialAuditAsync(
                            conn, tran,
                            "DI",
                            invoiceNo,
                            debCode,
                            invDate,
                            total,
                            0.00m,
                            subtotal,
                            vat,
                            tons,
                            rate,
                            "",
                            loadNo,
                            $"Single Load Tax Invoice for Load #{loadNo}",
                            invDate.AddDays(30),
                            "SALECNTRL");
                    
                        // 2) Subcontractor Supplier Invoice - CI (Credit)
                        if (hasSupplierInv && suppTotal > 0)
                        {
                            // The CI entry is made only when a supplier invoice applies and its
                            // total is positive. It credits the subcontractor, references the
                            // client invoice number, and dates itself from the supplier invoice
                            // date.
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
                                loadNo,
                                $"Subcontractor Supplier Invoice for Load #{loadNo}",
                                (suppInvDate ?? invDate).AddDays(30),
                                "EXPCNTRL");
                        }
                    }

                    // Pro-forma loads are listed here too, with their PF numbers. supplierInvNo
                    // stays null unless a supplier invoice was applied.
                    generatedInvoices.Add(new
                    {
                        invoiceNo = invoiceNo,
                        loadconNo = loadNo,
                        debCode = debCode,
                        tons = tons,
                        rate = rate,
                        subtotal = subtotal,
                        vat = vat,
                        total = total,
                        supplierInvNo = hasSupplierInv ? suppInvNo : null
                    });
                }

                // The commit happens before intercompany dispatch, so nothing that fails after
                // this point can undo the invoices.
                tran.Commit();

                // Post-commit: Multi-leg intercompany orchestration and uniform audit
                var intercompanyResults = new List<IntercompanyInvoiceDispatchResult>();
                if (!request.IsProForma)
                {
                    // The signed-in user's name, or "INVOICE_USER" when there is none, is passed
                    // to every dispatch as its reference.
                    string combinedRefNo = User?.Identity?.Name ?? "INVOICE_USER";
                    foreach (var invObj in generatedInvoices)
                    {
                        // Reads back the anonymous properties by name, so these strings must match
                        // the property names used when the objects were added.
                        int loadNo = (int)invObj.GetType().GetProperty("loadconNo")!.GetValue(invObj)!;
                        string invoiceNo = (string)invObj.GetType().GetProperty("invoiceNo")!.GetValue(invObj)!;

                        try
                        {
                            // Each load is dispatched on its own. An exception is written to the
                            // console and the loop moves on, and only results marked as linked are
                            // kept.
                            var icResult = await _intercompanyLoadService.DispatchClientInvoiceAsync(
                                loadNo, invoiceNo, invDate, combinedRefNo, true);
                            if (icResult != null && icResult.IsLinked)
                            {
                                intercompanyResults.Add(icResult);
                            }
                        }
                        catch (Exception icEx)
                        {
                            Console.WriteLine($"[Intercompany Dispatch Error] Load #{loadNo}: {icEx.Message}");
                        }
                    }
                }

                // Record uniform independent audit log
                try
                {
                    // The entity id is the comma-joined list of invoice numbers. A logging failure
                    // is swallowed, so the already committed result is still returned.
                    await _auditService.LogAsync(
                        entityName: "TransportInvoicing",
                        entityId: string.Join(",", generatedInvoices.Select(x => (string)x.GetType().GetProperty("invoiceNo")!.GetValue(x)!)),
                        action: "INVOICE_SINGLE",
                        httpContext: HttpContext,
                        details: $"Generated {generatedInvoices.Count} single-load invoices (1-to-1 mode)");
                }
                catch { /* Non-blocking audit write */ }

                string icMsgs = "";
                // Only linked results that also succeeded contribute their messages, joined with
                // "; " and appended to the success text.
                if (intercompanyResults.Any(r => r.Success))
                {
                    icMsgs = string.Join("; ", intercompanyResults.Where(r => r.Success).Select(r => r.Message));
                }

                // Returns 200 even when every load was skipped and the count is zero.
                return Ok(new
                {
                    message = $"Successfully generated {generatedInvoices.Count} invoice(s)." + (!string.IsNullOrWhiteSpace(icMsgs) ? " " + icMsgs : ""),
                    invoices = generatedInvoices,
                    intercompany = intercompanyResults
                });
            }
            catch (DuplicateSupplierInvoiceException dupEx)
            {
                // A duplicate supplier invoice discards every load in the batch and returns 409
                // with the validator's result.
                tran.Rollback();
                return Conflict(new
                {
                    error = dupEx.Message,
                    isDuplicate = true,
                    details = dupEx.Result
                });
            }
            catch (Exception ex)
            {
                // Any other failure rolls back the batch and returns 500 with the exception
                // message in details.
                tran.Rollback();
                return StatusCode(500, new { error = "Failed to generate single-load invoices", details = ex.Message });
            }
        }
    }
}
