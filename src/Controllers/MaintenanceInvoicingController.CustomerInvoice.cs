/*
 * Turns a job card into a customer tax invoice inside one database transaction. It checks the
 * request, locks the job card row, refuses a card already flagged as invoiced, takes a document
 * number, and works out the totals excluding VAT, the VAT and the totals including VAT. Those
 * totals come from the request lines, from totals in the request, or from the job card's stored
 * totals. It then flags the job card, raises the debtor's invoice balance and records an audit
 * entry. All helpers share the same connection and transaction, so nothing is kept unless every
 * step reaches the commit.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Dapper;
using MySqlConnector;
using System.Data;
using System.Security.Claims;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        // ==========================================
        // API 5.7: FINALIZE & INVOICE CUSTOMER (IS TAX INVOICE)
        // ==========================================
        [HttpPost("invoice-customer")]
        public async Task<IActionResult> InvoiceCustomerJobCard([FromBody] CustomerJobcardInvoiceRequest request)
        {
            if (request == null || request.JobCardNo <= 0)
                return BadRequest(new { message = "Job Card number is required." });

            // DebCode wins when it has text, otherwise ClientCode is used. For example, DebCode "
            // " with ClientCode " C01 " gives "C01".
            var debtorCode = (string.IsNullOrWhiteSpace(request.DebCode) ? (request.ClientCode ?? string.Empty) : request.DebCode).Trim();
            if (string.IsNullOrWhiteSpace(debtorCode))
                return BadRequest(new { message = "Customer (debtor) account code is required." });

            using var conn = _dbConnectionFactory.CreateConnection();
            // BeginTransaction needs an open connection, so an already-open connection from the
            // factory is reused as it is.
            if (conn.State != System.Data.ConnectionState.Open) conn.Open();
            using var tx = conn.BeginTransaction();

            try
            {
                // 1. FETCH JOB CARD WITH ROW LOCK (FOR UPDATE)
                var sqlHeader = "SELECT * FROM jobcards WHERE JOBCARDNO = @JobCardNo FOR UPDATE;";
                // FOR UPDATE holds the row lock until commit or rollback. A second concurrent
                // request for the same card waits here and then sees CNVOICED = 'Y'.
                var header = await conn.QueryFirstOrDefaultAsync<dynamic>(sqlHeader, new { JobCardNo = request.JobCardNo }, tx);
                
                // This early return, and the one below, leaves the try block without calling
                // Commit, so the transaction is only disposed.
                if (header == null) return NotFound(new { message = $"Job Card #{request.JobCardNo} not found." });
                // A null flag counts as "N", so it does not block invoicing.
                if ((string)(header.CNVOICED ?? "N") == "Y") return BadRequest(new { message = $"Job Card #{request.JobCardNo} has already been invoiced to customer." });

                DateTime invoiceDate = request.InvoiceDate ?? DateTime.Today;
                string debCode = debtorCode;

                // 2. GENERATE DOCUMENT NUMBER
                string invNoTaxed = await GetNextDocNumberAsync(conn, tx, "CUSTMAIN", "MI");

                decimal subtotal = 0;
                decimal taxTotal = 0;
                decimal grandTotal = 0;

                if (request.Lines != null && request.Lines.Count > 0)
                {
                    foreach (var l in request.Lines)
                    {
                        // A positive supplied amount wins; zero or negative means it is computed.
                        // For example, Qty 3 × UnitPrice 12.345 = 37.035, which Math.Round makes
                        // 37.04. At 15% VAT that gives 5.556, rounded to 5.56, for 42.60 including
                        // VAT.
                        decimal lineExcl = l.AmountExcl > 0 ? l.AmountExcl : Math.Round(l.Qty * l.UnitPrice, 2);
                        // A VatAmount of zero counts as not supplied, so a line meant to be
                        // VAT-free still gets VatPerc applied.
                        decimal lineVat = l.VatAmount > 0 ? l.VatAmount : Math.Round(lineExcl * (l.VatPerc / 100m), 2);
                        decimal lineIncl = lineExcl + lineVat;

                        subtotal += lineExcl;
                        taxTotal += lineVat;
                        grandTotal += lineIncl;
                    }
                }
                else if (request.TotalExcl.HasValue && request.TotalExcl.Value > 0)
                {
                    subtotal = Math.Round(request.TotalExcl.Value, 2);
                    // A supplied VatPerc, even zero, skips the rate lookup for the invoice date.
                    decimal vatRate = request.VatPerc ?? await GetEffectiveVatRateAsync(conn, invoiceDate);
                    // Unlike the line branch, any supplied VatAmount is used, including zero.
                    taxTotal = request.VatAmount.HasValue ? Math.Round(request.VatAmount.Value, 2) : Math.Round(subtotal * (vatRate / 100m), 2);
                    // A positive TotalIncl is taken as given and is not checked against subtotal
                    // plus tax.
                    grandTotal = request.TotalIncl.HasValue && request.TotalIncl.Value > 0 ? Math.Round(request.TotalIncl.Value, 2) : (subtotal + taxTotal);
                }
                else
                {
                    // Uses the job card's sell total, or its cost total when sell is not positive.
                    // For example, sell 0 and cost 200 at 15% give 30 VAT and a total of 230.
                    subtotal = Convert.ToDecimal(header.TOTALSELLEXCL ?? 0);
                    if (subtotal <= 0) 
                    {
                        subtotal = Convert.ToDecimal(header.TOTALCOSTEXCL ?? 0);
                    }
                    decimal vatRate = await GetEffectiveVatRateAsync(conn, invoiceDate);
                    taxTotal = Math.Round(subtotal * (vatRate / 100m), 2);
                    grandTotal = subtotal + taxTotal;
                }

                string username = User?.Identity?.Name ?? "Admin";
                // Cut to 20 characters before it is stored as CINVOICEDBY.
                if (username.Length > 20) username = username.Substring(0, 20);

                // 3. UPDATE JOBCARDS TABLE (FLAG AS INVOICED TO CUSTOMER)
                var sqlUpdateJob = @"
                    UPDATE jobcards 
                    SET CNVOICED = 'Y',
                        CINVOICEDATE = @InvDate,
                        CINVOICEDBY = @User,
                        REFERENCENO = @InvoiceNo,
                        TOTALSELLEXCL = @TotalExcl,
                        TOTALSELLVAT = @TotalVat,
                        TOTALSELLINCL = @TotalIncl
                    WHERE JOBCARDNO = @JobCardNo;";
                // Overwrites the stored sell totals with the totals computed above, so later reads
                // match the invoice.
                await conn.ExecuteAsync(sqlUpdateJob, new { 
                    InvDate = invoiceDate,
                    User = username,
                    InvoiceNo = invNoTaxed,
                    TotalExcl = subtotal,
                    TotalVat = taxTotal,
                    TotalIncl = grandTotal,
                    JobCardNo = request.JobCardNo 
                }, tx);

                // 4. UPDATE DEBTOR INVOICE BALANCE
                var sqlDebtorDrip = @"
                    UPDATE clients 
                    SET INVOICEBALANCE = GREATEST(0, COALESCE(INVOICEBALANCE, 0) + @InvDelta)
                    WHERE DEB_CODE = @DebCode;";
                // COALESCE treats a null balance as zero, and GREATEST keeps the new balance from
                // going below zero.
                await conn.ExecuteAsync(sqlDebtorDrip, new { 
                    InvDelta = grandTotal,
                    DebCode = debCode 
                }, tx);

                // 5. RESOLVE VALID MAINTENANCE PERIOD VIA HELPER
                int validPeriod = await ResolveValidMaintenancePeriodAsync(conn, tx, invoiceDate, null);

                // 6. RECORD FINANCIAL AUDIT ENTRY (DI TRANSACTION TYPE)
                await RecordFinancialAuditAsync(
                    conn,
                    tx,
                    "DI",
                    invNoTaxed,
                    debCode,
                    invoiceDate,
                    grandTotal,
                    0m,
                    subtotal,
                    taxTotal,
                    1m,
                    subtotal,
                    $"JC-{request.JobCardNo}",
                    request.JobCardNo,
                    $"Maintenance Tax Invoice for Job Card #{request.JobCardNo}",
                    null,
                    null,
                    validPeriod,
                    4
                );

                // The commit releases the row lock and makes the flag, balance and audit entry
                // visible together.
                tx.Commit();

                return Ok(new {
                    success = true,
                    message = $"Customer Tax Invoice #{invNoTaxed} successfully generated for Job Card #{request.JobCardNo}.",
                    invNo = invNoTaxed,
                    jobCardNo = request.JobCardNo,
                    debCode = debCode,
                    totalExcl = subtotal,
                    totalVat = taxTotal,
                    totalIncl = grandTotal
                });
            }
            catch (Exception ex)
            {
                // Undoes every write made on this transaction. The exception message goes back to
                // the caller in details.
                tx.Rollback();
                return StatusCode(500, new { error = "Failed to invoice customer job card", details = ex.Message });
            }
        }
    }
}
