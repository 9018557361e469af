/*
 * Saves a draft of customer receipt allocations in one database transaction. It stores temporary
 * payment, discount and write-off amounts on audittrans rows and copies them into the loadcons,
 * multiloadinvoices and dieseltrans invoice tables. Unposted draft values on the customer's
 * accounts are cleared first, and then the load, diesel and maintenance allocation lists are
 * applied in that order. Every audittrans update is limited to rows whose account is one of the
 * request's account codes. After commit an audit entry is written, and the response reports how
 * many allocation lines were stored.
 */
using Dapper;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class CustomerReceiptsController : ControllerBase
    {
        /// <summary>
        /// Returns 400 for a missing body, 200 with updatedCount on success, and 500 with the
        /// exception message after a rollback on any thrown error.
        /// </summary>
        [HttpPost("save")]
        public async Task<IActionResult> SaveDraft([FromBody] SaveCustomerReceiptDraftRequest request)
        {
            if (request == null) return BadRequest(new { message = "Invalid draft payload." });

            var userCode = GetCurrentUserCode();
            using var conn = _dbConnectionFactory.CreateConnection();
            // The connection is opened only if the factory returned it closed, since
            // BeginTransaction needs an open connection.
            if (conn.State != ConnectionState.Open) conn.Open();

            using var tran = conn.BeginTransaction();
            try
            {
                // Counts allocation lines, across all three lists, whose audittrans update matched
                // at least one row.
                int updatedCount = 0;

                // 1. Reset TPAY values for this customer's audittrans
                var accounts = new[] { request.ClientCode, request.DieselAccountCode, request.MaintAccountCode }
                    .Where(a => !string.IsNullOrWhiteSpace(a))
                    .Select(a => a.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The account codes are trimmed, blanks are dropped and duplicates are removed
                // ignoring case, so "C01 ", "c01" and "" become one entry. If every code is blank,
                // no reset runs.
                if (accounts.Count > 0)
                {
                    // The invoice tables' temporary payments of the earlier draft are cleared with it
                    var draftInvoices = (await conn.QueryAsync<string>(@"
                        SELECT DISTINCT TRIM(TRANNO)
                        FROM audittrans
                        WHERE TRIM(ACCOUNT) IN @Accounts
                          AND COALESCE(REMITTANCENO, 0) = 0
                          AND (COALESCE(TPAYAMOUNT, 0) != 0 OR COALESCE(TDISCAMOUNT, 0) != 0 OR COALESCE(TWRITEOFF, 0) != 0);",
                        new { Accounts = accounts }, tran)).ToList();
                    // These invoice numbers must be read before the audittrans reset below,
                    // because that reset zeroes the columns this query uses to find them.
                    if (draftInvoices.Count > 0)
                    {
                        // Dieseltrans rows match if either INVOICENUMBER or CRE_INVNO equals one
                        // of the draft invoices.
                        await conn.ExecuteAsync("UPDATE loadcons SET CTPAYMENT = 0.00 WHERE TRIM(CINVOICENO) IN @Inv;", new { Inv = draftInvoices }, tran);
                        await conn.ExecuteAsync("UPDATE multiloadinvoices SET CTPAYMENT = 0.00 WHERE TRIM(INVOICENO) IN @Inv;", new { Inv = draftInvoices }, tran);
                        await conn.ExecuteAsync("UPDATE dieseltrans SET CTPAIDAMOUNT = 0.00 WHERE TRIM(INVOICENUMBER) IN @Inv OR TRIM(CRE_INVNO) IN @Inv;", new { Inv = draftInvoices }, tran);
                    }

                    // Only rows with a zero or null REMITTANCENO are touched, and TBALANCEDUE goes
                    // back to BALANCEDUE.
                    await conn.ExecuteAsync(@"
                        UPDATE audittrans
                        SET TPAYAMOUNT = 0.00,
                            TDISCAMOUNT = 0.00,
                            TWRITEOFF = 0.00,
                            TBALANCEDUE = BALANCEDUE
                        WHERE TRIM(ACCOUNT) IN @Accounts
                          AND COALESCE(REMITTANCENO, 0) = 0
                          AND (COALESCE(TPAYAMOUNT, 0) != 0 OR COALESCE(TDISCAMOUNT, 0) != 0 OR COALESCE(TWRITEOFF, 0) != 0);",
                        new { Accounts = accounts }, tran);
                }

                // 2. Apply Load Allocations
                if (request.LoadAllocations != null)
                {
                    foreach (var line in request.LoadAllocations)
                    {
                        // Lines without a positive AutoNo cannot identify an audittrans row and
                        // are skipped.
                        if (line.AutoNo <= 0) continue;
                        // A negative amount is clamped to zero, then rounded to two decimals with
                        // Math.Round's default to-even rule, so 12.345 becomes 12.34 and -5
                        // becomes 0.
                        var pay = Math.Round(Math.Max(0m, line.PayAmount), 2);
                        var disc = Math.Round(Math.Max(0m, line.DiscountAmount), 2);
                        var wo = Math.Round(Math.Max(0m, line.WriteOffAmount), 2);
                        // After rounding, the threshold means a line is skipped only when all
                        // three amounts are zero.
                        if (pay <= 0.0005m && disc <= 0.0005m && wo <= 0.0005m) continue;

                        // The new balance is the outstanding amount minus pay, discount and
                        // write-off, floored at zero. When BALANCEDUE is null it is derived
                        // instead: debit 1000, credit 0 and paid 200 give 800, and pay 300 with
                        // discount 50 then leave 450. The account filter stops an AutoNo from
                        // another customer being changed.
                        var affected = await conn.ExecuteAsync(@"
                        UPDATE audittrans
                        SET TPAYAMOUNT = @Pay,
                            TDISCAMOUNT = @Disc,
                            TWRITEOFF = @Wo,
                            TBALANCEDUE = GREATEST(0, COALESCE(BALANCEDUE, DEBITAMOUNT - CREDITAMOUNT - COALESCE(PAYAMOUNT, 0) - COALESCE(DISCAMOUNT, 0) - COALESCE(WRITEOFF, 0)) - @Pay - @Disc - @Wo)
                        WHERE AUTONO = @AutoNo
                          AND TRIM(ACCOUNT) IN @Accounts;",
                            new { Pay = pay, Disc = disc, Wo = wo, AutoNo = line.AutoNo, Accounts = accounts }, tran);
                        // A line whose AutoNo matched nothing is neither counted nor copied to the
                        // invoice tables.
                        if (affected == 0) continue;

                        if (!string.IsNullOrWhiteSpace(line.InvoiceNo))
                        {
                            var invNo = line.InvoiceNo.Trim();
                            // Loadcons receives the payment and discount, while multiloadinvoices
                            // below receives only the payment.
                            await conn.ExecuteAsync(@"
                            UPDATE loadcons
                            SET CTPAYMENT = @Pay,
                                CINVDISCOUNT = @Disc
                            WHERE TRIM(CINVOICENO) = @InvNo;", 
                                new { Pay = pay, Disc = disc, InvNo = invNo }, tran);

                            await conn.ExecuteAsync(@"
                            UPDATE multiloadinvoices
                            SET CTPAYMENT = @Pay
                            WHERE TRIM(INVOICENO) = @InvNo;", 
                                new { Pay = pay, InvNo = invNo }, tran);
                        }
                        // Lines are counted whether or not they carried an invoice number.
                        updatedCount++;
                    }
                }

                // 3. Apply Diesel Allocations
                if (request.DieselAllocations != null)
                {
                    foreach (var line in request.DieselAllocations)
                    {
                        if (line.AutoNo <= 0) continue;
                        var pay = Math.Round(Math.Max(0m, line.PayAmount), 2);
                        if (pay <= 0.0005m) continue;

                        // Diesel lines set only the payment. The fallback balance uses the
                        // absolute value of debit minus credit: credit 500, debit 0 and paid 100
                        // give 400, and pay 150 then leaves 250.
                        var affected = await conn.ExecuteAsync(@"
                        UPDATE audittrans
                        SET TPAYAMOUNT = @Pay,
                            TBALANCEDUE = GREATEST(0, COALESCE(BALANCEDUE, ABS(DEBITAMOUNT - CREDITAMOUNT) - COALESCE(PAYAMOUNT, 0)) - @Pay)
                        WHERE AUTONO = @AutoNo
                          AND TRIM(ACCOUNT) IN @Accounts;",
                            new { Pay = pay, AutoNo = line.AutoNo, Accounts = accounts }, tran);
                        // Unmatched diesel lines are skipped without touching dieseltrans.
                        if (affected == 0) continue;

                        if (!string.IsNullOrWhiteSpace(line.InvoiceNo))
                        {
                            await conn.ExecuteAsync(@"
                            UPDATE dieseltrans
                            SET CTPAIDAMOUNT = @Pay
                            WHERE TRIM(INVOICENUMBER) = @InvNo OR TRIM(CRE_INVNO) = @InvNo;",
                                new { Pay = pay, InvNo = line.InvoiceNo.Trim() }, tran);
                        }
                        updatedCount++;
                    }
                }

                // 4. Apply Maint Allocations
                if (request.MaintAllocations != null)
                {
                    foreach (var line in request.MaintAllocations)
                    {
                        if (line.AutoNo <= 0) continue;
                        var pay = Math.Round(Math.Max(0m, line.PayAmount), 2);
                        if (pay <= 0.0005m) continue;

                        // Maintenance lines update audittrans the same way as diesel lines but are
                        // not copied to any invoice table.
                        var affected = await conn.ExecuteAsync(@"
                        UPDATE audittrans
                        SET TPAYAMOUNT = @Pay,
                            TBALANCEDUE = GREATEST(0, COALESCE(BALANCEDUE, ABS(DEBITAMOUNT - CREDITAMOUNT) - COALESCE(PAYAMOUNT, 0)) - @Pay)
                        WHERE AUTONO = @AutoNo
                          AND TRIM(ACCOUNT) IN @Accounts;",
                            new { Pay = pay, AutoNo = line.AutoNo, Accounts = accounts }, tran);
                        if (affected == 0) continue;
                        updatedCount++;
                    }
                }

                // The commit happens before the audit log call, so the allocations are stored even
                // if that call then fails.
                tran.Commit();

                // The entity key is the first non-null account code, and ?? checks only for null,
                // so an empty ClientCode is still used.
                await _auditService.LogAsync(
                    "CustomerReceiptDraft",
                    request.ClientCode ?? request.DieselAccountCode ?? request.MaintAccountCode ?? "DRAFT",
                    "SAVE_CUSTOMER_RECEIPT_DRAFT",
                    HttpContext,
                    null,
                    new { request.ClientCode, request.DieselAccountCode, request.MaintAccountCode, updatedCount },
                    $"Saved draft Customer Receipt allocations ({updatedCount} invoice row(s)) by {userCode}.");

                return Ok(new { success = true, updatedCount, message = $"Draft saved successfully ({updatedCount} invoice allocation(s) stored)." });
            }
            catch (Exception ex)
            {
                // Rollback errors are swallowed so that the original exception is the one logged
                // and returned.
                try { tran.Rollback(); } catch { }
                _logger.LogError(ex, "Error saving customer receipt draft");
                return StatusCode(500, new { message = "Failed to save draft allocations: " + ex.Message });
            }
        }
    }
}
