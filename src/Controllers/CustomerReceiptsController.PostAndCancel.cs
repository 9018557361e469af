/*
 * Posts a customer receipt and clears a customer's unsaved draft allocations, working against
 * MySQL through Dapper. PostReceipt keeps only meaningful allocation lines for loads, diesel and
 * maintenance, and checks that each category's totals match the request's header amounts within
 * two cents. In one transaction it then takes a DDR document number, writes allocation and upfront
 * lines, and reduces or deletes the unallocated items the receipt consumes, then commits and
 * writes an audit entry. CancelDraft, in its own transaction, resets the temporary pay, discount
 * and write-off columns left on the receipt's accounts. Both return 400 for input problems and 500
 * with the exception message when the database work fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dapper;
using MySqlConnector;
using System.Data;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class CustomerReceiptsController : ControllerBase
    {
        /// <summary>
        /// Posting endpoint. Nothing is written unless every balance check below passes, and all
        /// database writes share one transaction.
        /// </summary>
        [HttpPost("update")]
        public async Task<IActionResult> PostReceipt([FromBody] PostCustomerReceiptRequest request)
        {
            // A missing or unparseable body binds to null, so it is rejected before any list is
            // read.
            if (request == null)
            {
                return BadRequest(new { error = "Invalid receipt payload." });
            }

            // 1. Validate Allocations — at least one allocation or upfront payment required to post receipt
            var activeLoads = (request.LoadAllocations ?? new List<SaveDraftLineDto>())
                .Where(x => x.AutoNo > 0 && (x.PayAmount > 0.005m || x.DiscountAmount > 0.005m || x.WriteOffAmount > 0.005m))
                .ToList();
            // Diesel and maintenance lines count only by pay amount. Discount and write-off
            // amounts are summed only for loads.
            var activeDiesel = (request.DieselAllocations ?? new List<SaveDraftLineDto>())
                .Where(x => x.AutoNo > 0 && x.PayAmount > 0.005m)
                .ToList();
            var activeMaint = (request.MaintAllocations ?? new List<SaveDraftLineDto>())
                .Where(x => x.AutoNo > 0 && x.PayAmount > 0.005m)
                .ToList();

            // Receipts with no invoice lines are still allowed if any category carries an upfront
            // amount above half a cent.
            bool hasUpfront = (request.LoadsUpfrontPayment > 0.005m || request.DieselUpfrontPayment > 0.005m || request.MaintUpfrontPayment > 0.005m);

            if (activeLoads.Count == 0 && activeDiesel.Count == 0 && activeMaint.Count == 0 && !hasUpfront)
            {
                return BadRequest(new { error = "Please allocate at least one invoice or enter an Upfront Payment before clicking Update." });
            }

            // 2. Perform Strict Balance Verification Safeguard
            decimal sumLoadsAllocated = Math.Round(activeLoads.Sum(x => x.PayAmount) + Math.Max(0.0m, request.LoadsUpfrontPayment), 2);
            // Discounts and write-offs are summed on their own and are not part of
            // sumLoadsAllocated, so they are checked against their own header totals.
            decimal sumLoadsDiscounts = Math.Round(activeLoads.Sum(x => x.DiscountAmount), 2);
            decimal sumLoadsWriteOffs = Math.Round(activeLoads.Sum(x => x.WriteOffAmount), 2);

            // A negative upfront payment is clamped to zero before it joins the sum. For example,
            // diesel lines of 120.00 and 80.00 with an upfront of -10 give 200.00.
            decimal sumDieselAllocated = Math.Round(activeDiesel.Sum(x => x.PayAmount) + Math.Max(0.0m, request.DieselUpfrontPayment), 2);
            decimal sumMaintAllocated = Math.Round(activeMaint.Sum(x => x.PayAmount) + Math.Max(0.0m, request.MaintUpfrontPayment), 2);

            // Each header amount must equal its allocated sum within 0.02. For example, loads
            // lines of 100.00 and 50.00 plus an upfront of 25.00 give 175.00, so a LoadsAmount of
            // 175.01 passes and 175.05 fails.
            if (Math.Abs(request.LoadsAmount - sumLoadsAllocated) > 0.02m)
            {
                return BadRequest(new { error = $"Loads Amount (R {request.LoadsAmount:N2}) does not match Already Allocated Loads (R {sumLoadsAllocated:N2}). Still To Allocate must be R 0.00." });
            }

            if (Math.Abs(request.DiscountTotal - sumLoadsDiscounts) > 0.02m)
            {
                return BadRequest(new { error = $"Discount Total (R {request.DiscountTotal:N2}) does not match Allocated Discounts (R {sumLoadsDiscounts:N2}). Still To Allocate must be R 0.00." });
            }

            if (Math.Abs(request.WriteOffTotal - sumLoadsWriteOffs) > 0.02m)
            {
                return BadRequest(new { error = $"Write-Off Total (R {request.WriteOffTotal:N2}) does not match Allocated Write-Offs (R {sumLoadsWriteOffs:N2}). Still To Allocate must be R 0.00." });
            }

            if (Math.Abs(request.DieselAmount - sumDieselAllocated) > 0.02m)
            {
                return BadRequest(new { error = $"Diesel Amount (R {request.DieselAmount:N2}) does not match Already Allocated Diesel (R {sumDieselAllocated:N2}). Still To Allocate must be R 0.00." });
            }

            if (Math.Abs(request.MaintAmount - sumMaintAllocated) > 0.02m)
            {
                return BadRequest(new { error = $"Maintenance Amount (R {request.MaintAmount:N2}) does not match Already Allocated Maintenance (R {sumMaintAllocated:N2}). Still To Allocate must be R 0.00." });
            }

            // Unallocated credits consumed by this receipt can fund no more than it allocates
            decimal sumConsumed = Math.Round((request.ConsumedUnallocatedItems ?? new List<ConsumedUnallocatedItemDto>()).Where(x => x.AutoNo > 0 && x.ConsumedAmount > 0.005m).Sum(x => x.ConsumedAmount), 2);
            // Only consumed items with a positive AutoNo and more than half a cent are summed,
            // which matches the filter in the consuming loop below.
            if (sumConsumed - (sumLoadsAllocated + sumDieselAllocated + sumMaintAllocated) > 0.02m)
            {
                return BadRequest(new { error = $"Consumed Unallocated (R {sumConsumed:N2}) exceeds the Allocated Total (R {sumLoadsAllocated + sumDieselAllocated + sumMaintAllocated:N2})." });
            }

            // Resolve user and dates
            var userCode = GetCurrentUserCode();
            // A default (unset) receipt date falls back to today, and any time part is dropped.
            var receiptDate = request.ReceiptDate != default(DateTime) ? request.ReceiptDate.Date : DateTime.Today;
            // Use the chosen payment period when given, otherwise derive it from the receipt date
            var period = (request.PaymentPeriod > 200000) ? request.PaymentPeriod : (receiptDate.Year * 100 + receiptDate.Month);
            var bankCode = string.IsNullOrWhiteSpace(request.BankAccount) ? "BANK" : request.BankAccount.Trim();

            // The connection is disposed on every exit path, including the early BadRequest return
            // inside the loop.
            using (var conn = _dbConnectionFactory.CreateConnection())
            {
                if (conn.State != ConnectionState.Open) conn.Open();
                // The document number, all lines and the unallocated updates commit or roll back
                // together.
                using (var tran = conn.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // Generate Receipt Number: DDR
                        var receiptNo = await _docSeqService.GetNextDocumentNumberAsync(
                            conn, tran, "DR", "DDR", 1, 6, "Debtors");

                        // Keep legacy global counter in sync
                        try
                        {
                            // Only the digits of the receipt number are kept. If they do not parse
                            // as an int, numPart stays 0 and that zero is still inserted.
                            int numPart = 0;
                            // Extract numeric portion of receiptNo for legacy 'lastnumbers'
                            string digits = new string(receiptNo.Where(char.IsDigit).ToArray());
                            int.TryParse(digits, out numPart);
                            // Any error from this insert is caught and ignored, so the receipt
                            // keeps posting.
                            await conn.ExecuteAsync(@"
                        INSERT INTO lastnumbers (`SYSTEM`, TRANTYPE, USERCODE, NUMBER)
                        VALUES (1, 'DR', @User, @Num);", new { User = userCode, Num = numPart }, tran);
                        }
                        catch { }

                        int postedLinesCount = 0;
                        // One scope holds the receipt number, dates, period, user and bank shared
                        // by all three upfront entries.
                        var upfrontScope = new UpfrontPostingScope(conn, tran, receiptNo, receiptDate, period, userCode, bankCode);
                        // The running line count is passed in and the returned value is assigned
                        // back, so the count carries across the loads, diesel and maintenance
                        // loops.
                        async Task InsertAllocationLineAsync(SaveDraftLineDto line, int sysType, string fallbackAccount) =>
                            postedLinesCount = await SaveDraftLinesAsync((MySqlConnection)conn, (MySqlTransaction)tran, new List<SaveDraftLineDto> { line }, receiptNo, receiptDate, period, userCode, bankCode, sysType, fallbackAccount, postedLinesCount);
                        Task InsertUpfrontLineAsync(decimal amount, string? accountCode, int sysType, string? ledgerSide) =>
                            upfrontScope.PostUpfrontEntryAsync(amount, accountCode, sysType, ledgerSide);

                        // 1. Insert Allocations Lines
                        // Insert Loads Lines
                        foreach (var l in activeLoads)
                        {
                            // Type 1 is loads. The client code is the fallback account, or an
                            // empty string when none is given.
                            await InsertAllocationLineAsync(l, 1, request.ClientCode ?? "");
                        }

                        // Insert Diesel Lines
                        foreach (var d in activeDiesel)
                        {
                            // Diesel falls back to the client code when no diesel account is
                            // given, and to an empty string when neither is given.
                            await InsertAllocationLineAsync(d, 2, request.DieselAccountCode ?? request.ClientCode ?? "");
                        }

                        // Insert Maint Lines
                        foreach (var m in activeMaint)
                        {
                            await InsertAllocationLineAsync(m, 3, request.MaintAccountCode ?? request.ClientCode ?? "");
                        }

                        // 2. Insert Upfront Payment Lines
                        await InsertUpfrontLineAsync(request.LoadsUpfrontPayment, request.ClientCode, 1, "DEBTOR");
                        // Every category is passed here without checking its amount, including
                        // zero. Loads always use the DEBTOR side, while diesel and maintenance use
                        // the side sent in the request.
                        await InsertUpfrontLineAsync(request.DieselUpfrontPayment, request.DieselAccountCode ?? request.ClientCode, 2, request.DieselLedgerSide);
                        await InsertUpfrontLineAsync(request.MaintUpfrontPayment, request.MaintAccountCode ?? request.ClientCode, 3, request.MaintLedgerSide);

                        // 3. Save leftover balances back to unalltrans & remove unallocated transactions that were fully used
                        // (only those of the receipt's own accounts)
                        var receiptAccounts = new[] { request.ClientCode, request.DieselAccountCode, request.MaintAccountCode }
                            .Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        foreach (var consumed in request.ConsumedUnallocatedItems ?? new List<ConsumedUnallocatedItemDto>())
                        {
                            // Skips entries excluded from sumConsumed above, so the validated
                            // total and the processed items agree.
                            if (consumed.AutoNo <= 0 || consumed.ConsumedAmount <= 0.005m) continue;

                            // Fetch original values to calculate reduced balance
                            var currentUnalloc = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT AUTONO, COALESCE(DEBITAMOUNT, 0) AS DebitAmount, COALESCE(CREDITAMOUNT, 0) AS CreditAmount
                        FROM unalltrans
                        WHERE AUTONO = @AutoNo AND TRIM(ACCOUNT) IN @Accounts
                        FOR UPDATE;", new { AutoNo = consumed.AutoNo, Accounts = receiptAccounts }, tran);

                            if (currentUnalloc == null)
                            {
                                // One unmatched item aborts the whole posting, including the
                                // allocation lines already written in this transaction.
                                tran.Rollback();
                                return BadRequest(new { error = $"Unallocated item '{consumed.TranNo}' was not found on this receipt's accounts." });
                            }
                            else
                            {
                                decimal initialDebit = Convert.ToDecimal(currentUnalloc.DebitAmount ?? 0);
                                decimal initialCredit = Convert.ToDecimal(currentUnalloc.CreditAmount ?? 0);
                                // The original balance is the net of both sides regardless of
                                // sign. For example, credit 500 and debit 0 give 500, and
                                // consuming 200 leaves 300.
                                decimal origAmount = Math.Abs(initialCredit - initialDebit);
                                decimal reducedAmount = Math.Round(origAmount - consumed.ConsumedAmount, 2);

                                // Remainders of half a cent or less count as used up. Consuming
                                // more than the balance gives a negative remainder, which is also
                                // deleted.
                                if (reducedAmount <= 0.005m)
                                {
                                    // Fully consumed, delete it
                                    await conn.ExecuteAsync("DELETE FROM unalltrans WHERE AUTONO = @AutoNo;",
                                        new { AutoNo = consumed.AutoNo }, tran);
                                }
                                else
                                {
                                    // Partially consumed, update balances
                                    bool isDebitOrig = initialDebit > initialCredit;
                                    await conn.ExecuteAsync(@"
                                UPDATE unalltrans
                                SET DEBITAMOUNT = @Deb,
                                    CREDITAMOUNT = @Cred,
                                    SUBTOTAL = @Rem,
                                    UNITPRICE = @Rem
                                WHERE AUTONO = @AutoNo;", new
                                    {
                                        Deb = isDebitOrig ? reducedAmount : 0.00m,
                                        Cred = isDebitOrig ? 0.00m : reducedAmount,
                                        Rem = reducedAmount,
                                        AutoNo = consumed.AutoNo
                                    }, tran);
                                }
                            }
                        }

                        // The commit comes before the audit entry, so the log refers to a receipt
                        // already in the database.
                        tran.Commit();

                        // Log Audit action
                        await _auditService.LogAsync("CustomerReceipt", receiptNo, "POST_CUSTOMER_RECEIPT",
                            HttpContext, null, new
                            {
                                receiptNo,
                                request.ClientCode,
                                request.DieselAccountCode,
                                request.MaintAccountCode,
                                request.BankAccount,
                                request.ReceiptAmount,
                                request.LoadsAmount,
                                request.DieselAmount,
                                request.MaintAmount,
                                request.DiscountTotal,
                                request.WriteOffTotal
                            }, $"Posted Customer Receipt {receiptNo} (Loads: R {request.LoadsAmount:N2}, Diesel: R {request.DieselAmount:N2}, Maint: R {request.MaintAmount:N2}, Discount: R {request.DiscountTotal:N2}, Write-Off: R {request.WriteOffTotal:N2}) by {userCode}.");

                        // postedLinesCount is the value returned by the last allocation-line call,
                        // or 0 when only upfront payments were posted.
                        return Ok(new { success = true, receiptNo, postedLinesCount, message = "Customer Receipt " + receiptNo + " posted successfully." });
                    }
                    catch (Exception ex)
                    {
                        // A failed rollback is ignored, so the original exception is still logged
                        // and reported.
                        try { tran.Rollback(); } catch { }
                        _logger.LogError(ex, "Error posting customer receipt");
                        return StatusCode(500, new { error = "Failed to post customer receipt: " + ex.Message });
                    }
                }
            }
        }

        /// <summary>
        /// Clears draft state for the accounts named in the request. It posts nothing.
        /// </summary>
        [HttpPost("cancel")]
        public async Task<IActionResult> CancelDraft([FromBody] CancelCustomerReceiptDraftRequest request)
        {
            // The null-conditional reads let a null body pass through. It yields an empty list,
            // which returns success without touching the database.
            var accounts = new[]
            {
                request?.ClientCode,
                request?.DieselAccountCode,
                request?.MaintAccountCode
            }
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

            if (accounts.Count == 0) return Ok(new { success = true, message = "Cleared local allocation state." });

            using (var conn = _dbConnectionFactory.CreateConnection())
            {
                if (conn.State != ConnectionState.Open) conn.Open();
                // All three updates use one transaction with the connection's default isolation
                // level.
                using (var tran = conn.BeginTransaction())
                {
                    try
                    {
                        // Clear unsubmitted draft allocations from saved stages (Account-Level)
                        int cleared = await conn.ExecuteAsync(@"
                    UPDATE audittrans
                    SET TPAYAMOUNT = 0.00,
                        TDISCAMOUNT = 0.00,
                        TWRITEOFF = 0.00,
                        TBALANCEDUE = BALANCEDUE
                    WHERE TRIM(ACCOUNT) IN @Accounts
                      AND COALESCE(REMITTANCENO, 0) = 0
                      AND (COALESCE(TPAYAMOUNT, 0) != 0 OR COALESCE(TDISCAMOUNT, 0) != 0 OR COALESCE(TWRITEOFF, 0) != 0);", new { Accounts = accounts }, tran);

                        // Clear line-level draft payments for unposted loads/trips of the client account
                        if (!string.IsNullOrWhiteSpace(request?.ClientCode))
                        {
                            // Load-level draft payments are cleared only for the client account,
                            // never for separate diesel or maintenance accounts.
                            string client = request.ClientCode.Trim();
                            await conn.ExecuteAsync(@"
                        UPDATE loadcons
                        SET CTPAYMENT = 0.00
                        WHERE TRIM(DEBCODE) = @Client AND COALESCE(REMITTANCE, 0) = 0 AND COALESCE(CTPAYMENT, 0) != 0;", new { Client = client }, tran);

                            // Unlike the loadcons update, this one does not check for a
                            // remittance, so every nonzero CTPAYMENT for the client is reset.
                            await conn.ExecuteAsync(@"
                        UPDATE multiloadinvoices
                        SET CTPAYMENT = 0.00
                        WHERE TRIM(CLIENTCODE) = @Client AND COALESCE(CTPAYMENT, 0) != 0;", new { Client = client }, tran);
                        }

                        tran.Commit();
                        // clearedRows counts only the audittrans rows. The loadcons and
                        // multiloadinvoices updates are not included.
                        return Ok(new { success = true, clearedRows = cleared, message = "Draft allocations cleared." });
                    }
                    catch (Exception ex)
                    {
                        // The rollback is attempted so none of the three updates stays partly
                        // applied before the 500 response.
                        try { tran.Rollback(); } catch { }
                        _logger.LogError(ex, "Error cancelling customer receipt draft");
                        return StatusCode(500, new { error = "Failed to cancel draft: " + ex.Message });
                    }
                }
            }
        }
    }
}
