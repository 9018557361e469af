/*
 * Issues a debit note against a multi-load invoice, with every database write made in one
 * transaction. The request is validated, the invoice header row is locked, and the line amounts
 * are summed into exclusive, VAT and total figures. The total is then spread across the invoice's
 * loads and added to the header, and the note is recorded as an adjustment with its lines stored
 * as JSON. The client balance and financial audit are updated, the loads are archived, and the
 * work is committed. Every helper gets the same connection and transaction, so a failure before
 * commit discards all of its writes.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportInvoicingController : ControllerBase
    {
        /// <summary>
        /// Returns 400 for a bad request, 404 for an unknown invoice, 500 with the exception
        /// message on failure, and otherwise 200 with the new document number and total.
        /// </summary>
        [HttpPost("debit-note")]
        public async Task<IActionResult> IssueDebitNote([FromBody] DebitNoteRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.InvoiceNo))
                return BadRequest(new { Message = "Invoice number is required for issuing a debit note." });

            if (request.DebitLines == null || request.DebitLines.Count == 0)
                return BadRequest(new { Message = "Please specify at least one debit line item." });

            using var conn = _dbConnectionFactory.CreateConnection();
            // BeginTransaction needs an open connection, so a factory connection that is not yet
            // open is opened here.
            if (conn.State != System.Data.ConnectionState.Open) conn.Open();
            using var tran = conn.BeginTransaction();

            try
            {
                // Runs before the locking select so the header row exists for it to find.
                await EnsureMultiloadInvoiceHeaderAsync(conn, request.InvoiceNo!, tran);

                // FOR UPDATE holds a lock on the header row until commit or rollback, so
                // concurrent debit notes on the same invoice apply their additions one after
                // another.
                var sqlInv = "SELECT * FROM multiloadinvoices WHERE INVOICENO = @InvNo FOR UPDATE;";
                var invoice = await conn.QueryFirstOrDefaultAsync<dynamic>(sqlInv, new { InvNo = request.InvoiceNo }, tran);
                
                // Returning here leaves the transaction uncommitted; disposing it rolls back
                // anything EnsureMultiloadInvoiceHeaderAsync wrote.
                if (invoice == null)
                    return NotFound(new { Message = $"Invoice '{request.InvoiceNo}' not found." });

                // An empty or whitespace DebCode in the request falls back to the invoice's client
                // code.
                string debCode = string.IsNullOrWhiteSpace(request.DebCode) ? (string)(invoice?.CLIENTCODE ?? string.Empty) : request.DebCode!;
                DateTime debitDate = request.DebitDate ?? DateTime.Today;

                decimal currentRate = await GetEffectiveVatRateAsync(conn, debitDate, "N", tran);
                decimal origVatRateDb = Convert.ToDecimal(invoice?.VATPERC ?? 0);
                decimal invoiceTotalVat = Convert.ToDecimal(invoice?.TOTALVAT ?? 0);
                decimal invoiceTotalExcl = Convert.ToDecimal(invoice?.TOTALEXCL ?? 0);
                string invVatType = (string)(invoice?.INVVAT ?? string.Empty);
                // VAT is treated as absent when the invoice carries no VAT total, or when it has a
                // zero rate but a positive exclusive total. The 0.001 tolerance absorbs stored
                // rounding noise.
                bool invoiceHasNoVat = invoiceTotalVat <= 0.001m || (origVatRateDb <= 0.001m && invoiceTotalExcl > 0);
                // The invoice's own rate wins, and the rate in effect on the debit date is used
                // only when the stored rate is zero. For example, VATPERC 15 gives 15 whatever the
                // current rate is.
                decimal effectiveVatPerc = invoiceHasNoVat ? 0.00m : (origVatRateDb > 0 ? origVatRateDb : currentRate);

                decimal debitExcl = 0;
                decimal debitVat = 0;
                decimal debitTotal = 0;

                foreach (var line in request.DebitLines)
                {
                    // A positive AmountExcl is used as given; otherwise Qty times Rate is rounded
                    // to cents, so Qty 2 at Rate 100.005 gives 200.01.
                    decimal lineExcl = line.AmountExcl > 0 ? line.AmountExcl : Math.Round(line.Qty * line.Rate, 2);
                    // VatPerc of zero counts as an explicit zero-rate override, and only a
                    // negative value means "use the invoice rate". A positive VatAmount on the
                    // line replaces the computed VAT.
                    decimal appliedVatPerc = invoiceHasNoVat ? 0.00m : (line.VatPerc >= 0 ? line.VatPerc : effectiveVatPerc);
                    decimal lineVat = invoiceHasNoVat ? 0.00m : (line.VatAmount > 0 ? line.VatAmount : Math.Round(lineExcl * (appliedVatPerc / 100m), 2));
                    
                    debitExcl += lineExcl;
                    debitVat += lineVat;
                    debitTotal += (lineExcl + lineVat);
                }

                // A zero or negative total is rejected before any document number is taken.
                if (debitTotal <= 0)
                    return BadRequest(new { Message = "Debit amount must be greater than zero." });

                string debitDocNo = await GetNextDocNumberAsync(conn, tran!, "DDN", "DN");

                // The debit total is split evenly over the invoice's loads; the last load takes
                // any rounding remainder so the load amounts add up to the debit total.
                var debitLoadNos = (await conn.QueryAsync<int>("SELECT LOADCONNO FROM loadcons WHERE CINVOICENO = @InvNo ORDER BY LOADCONNO;", new { InvNo = request.InvoiceNo }, tran)).ToList();
                string sqlUpdateLoads = @"
                    UPDATE loadcons 
                    SET CDEBIT = 'Y',
                        CDEBITDATE = @DebitDate,
                        CDEBITAMOUNT = COALESCE(CDEBITAMOUNT, 0) + @DebitPortion
                    WHERE CINVOICENO = @InvoiceNo AND LOADCONNO = @LoadNo;";
                // The total is split evenly per load. With 100.00 over 3 loads, each load gets
                // 33.33 and the last gets 100.00 minus 66.66, which is 33.34. When the invoice has
                // no loads, no load row is touched.
                decimal debitPortion = debitLoadNos.Count > 0 ? Math.Round(debitTotal / debitLoadNos.Count, 2) : 0m;
                for (int i = 0; i < debitLoadNos.Count; i++)
                {
                    decimal portion = i == debitLoadNos.Count - 1 ? debitTotal - debitPortion * (debitLoadNos.Count - 1) : debitPortion;
                    await conn.ExecuteAsync(sqlUpdateLoads, new { DebitDate = debitDate, DebitPortion = portion, InvoiceNo = request.InvoiceNo, LoadNo = debitLoadNos[i] }, tran);
                }

                string sqlUpdateMult = @"
                    UPDATE multiloadinvoices 
                    SET ADDAMOUNT = COALESCE(ADDAMOUNT, 0) + @DebitExcl,
                        ADDVAT = COALESCE(ADDVAT, 0) + @DebitVat
                    WHERE INVOICENO = @InvoiceNo;";
                // Exclusive and VAT amounts are accumulated on the header, so each further debit
                // note adds to the earlier ones.
                await conn.ExecuteAsync(sqlUpdateMult, new { DebitExcl = debitExcl, DebitVat = debitVat, InvoiceNo = request.InvoiceNo }, tran);

                string sqlInsAdj = @"
                    INSERT INTO invoice_adjustments (
                        doc_no, doc_type, invoice_no, deb_code, doc_date,
                        reason, amount_excl, vat_perc, vat_amount, total_amount,
                        lines_json, created_by
                    ) VALUES (
                        @DocNo, 'DEBIT_NOTE', @InvoiceNo, @DebCode, @DocDate,
                        @Reason, @AmountExcl, @VatPerc, @VatAmount, @TotalAmount,
                        @LinesJson, @CreatedBy
                    );";

                var adjLines = new List<object>();
                foreach (var line in request.DebitLines)
                {
                    // For the stored line, a non-positive Qty is recorded as 1.
                    decimal lineQty = line.Qty > 0 ? line.Qty : 1.00m;
                    decimal lineRate = line.Rate;
                    decimal lineExcl = line.AmountExcl > 0 ? line.AmountExcl : Math.Round(lineQty * lineRate, 2);
                    // With no rate given, the rate is derived from the amount, so an AmountExcl of
                    // 250 with Qty 2 stores Rate 125.
                    if (lineRate == 0m && lineQty > 0) lineRate = Math.Round(lineExcl / lineQty, 2);

                    decimal appliedVatPerc = invoiceHasNoVat ? 0.00m : (line.VatPerc >= 0 ? line.VatPerc : effectiveVatPerc);
                    decimal lineVat = invoiceHasNoVat ? 0.00m : (line.VatAmount > 0 ? line.VatAmount : Math.Round(lineExcl * (appliedVatPerc / 100m), 2));
                    // A positive AmountIncl overrides only the stored line total; the header and
                    // adjustment totals still use debitExcl plus debitVat.
                    decimal lineInc = line.AmountIncl > 0 ? line.AmountIncl : (lineExcl + lineVat);

                    // The same amounts are written under paired property names, for example
                    // LineAmount and AmountExcl, so the JSON carries both keys.
                    adjLines.Add(new {
                        Description = string.IsNullOrWhiteSpace(line.Description) ? (request.Reason ?? "Debit Note Item") : line.Description,
                        Qty = lineQty,
                        Rate = lineRate,
                        LineAmount = lineExcl,
                        AmountExcl = lineExcl,
                        VatPercent = appliedVatPerc,
                        VatAmount = lineVat,
                        LineVat = lineVat,
                        LineTotal = lineInc,
                        AmountIncl = lineInc
                    });
                }

                string linesJson = System.Text.Json.JsonSerializer.Serialize(adjLines);
                await conn.ExecuteAsync(sqlInsAdj, new
                {
                    DocNo = debitDocNo,
                    InvoiceNo = request.InvoiceNo,
                    DebCode = debCode,
                    DocDate = debitDate,
                    Reason = request.Reason ?? "Customer Supplementary Debit",
                    AmountExcl = debitExcl,
                    VatPerc = invoiceHasNoVat ? 0.00m : effectiveVatPerc,
                    VatAmount = debitVat,
                    TotalAmount = debitTotal,
                    LinesJson = linesJson,
                    CreatedBy = User?.Identity?.Name ?? "System"
                }, tran);

                // Adds the full VAT-inclusive debit total to the client's balance.
                await UpdateClientBalancesAsync(conn, tran!, debCode, debitTotal, 0m);

                // For one line, the audit takes that line's quantity and rate, falling back to
                // excl divided by qty. For several lines it records quantity 1 at a rate equal to
                // the whole exclusive amount.
                decimal dQty = request.DebitLines.Count == 1 ? (request.DebitLines[0].Qty > 0 ? request.DebitLines[0].Qty : 1.00m) : 1.00m;
                decimal dRate = request.DebitLines.Count == 1 ? (request.DebitLines[0].Rate > 0 ? request.DebitLines[0].Rate : (debitExcl / dQty)) : debitExcl;

                await RecordFinancialAuditAsync(conn, tran, "DD", debitDocNo, debCode, debitDate,
                    debitTotal, 0.00m, debitExcl, debitVat, dQty, dRate, request.InvoiceNo, 0, request.Reason ?? "Debit Note");

                // The loads are read again after their debit columns were updated, and each one is
                // archived within the same transaction.
                var histToArchive = await conn.QueryAsync<int>("SELECT LOADCONNO FROM loadcons WHERE CINVOICENO = @InvNo;", new { InvNo = request.InvoiceNo }, tran);
                foreach (var histNo in histToArchive.ToList())
                {
                    await ArchiveLoadToHistAsync(conn, tran, histNo, false);
                }

                tran.Commit();

                // The audit log runs after commit, and its exceptions are swallowed so a logging
                // failure cannot turn an issued debit note into a 500 response.
                try
                {
                    await _auditService.LogAsync("TransportInvoicing", debitDocNo, "ISSUE_DEBIT_NOTE", HttpContext,
                        null, null, $"Issued Debit Note {debitDocNo} for Invoice {request.InvoiceNo} (Total: R{debitTotal:N2})");
                }
                catch { }

                return Ok(new
                {
                    Message = $"Debit Note {debitDocNo} issued successfully.",
                    DebitDocNo = debitDocNo,
                    InvoiceNo = request.InvoiceNo,
                    DebitTotal = debitTotal
                });
            }
            catch (Exception ex)
            {
                // Undoes every write made since BeginTransaction, including the document number
                // allocation.
                tran.Rollback();
                // The raw exception message is passed back to the caller in Detail.
                return StatusCode(500, new { Message = "Failed to issue debit note", Detail = ex.Message });
            }
        }
    }
}
