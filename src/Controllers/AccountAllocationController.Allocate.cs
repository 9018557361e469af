/*
 * Posts allocations of an account's unallocated receipts or payments against its invoices, all
 * inside one database transaction. Request lines are filtered and grouped by their source (table,
 * auto number and transaction number), and each group is checked against that source's available
 * balance before anything is written. Sources in unalltrans are consumed by inserting allocation
 * rows into audittrans and then deleting or shrinking the unalltrans rows. Sources already in
 * audittrans are either linked to the invoice in place, for a single exact settlement, or split
 * into allocation rows with any remainder left on the source. After all groups, the settlement
 * status of each touched invoice is recalculated, the transaction is committed and an audit entry
 * is logged.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class AccountAllocationController : ControllerBase
    {
        /// <summary>
        /// Returns 400 with an error message for bad input, a missing source or invoice, or a short
        /// balance, rolling back any earlier groups' writes. Returns 500 on an exception and 200
        /// with the processed count and total on success.
        /// </summary>
        [HttpPost("allocate")]
        public async Task<IActionResult> Allocate([FromBody] AllocateRequestDto request)
        {
            // A null body or a blank account code is rejected before any database work.
            if (request == null || string.IsNullOrWhiteSpace(request.AccountCode))
            {
                return BadRequest(new { error = "Account code is required." });
            }

            // A null allocation list is treated as empty. Lines of 0.005 or less, or with a
            // non-positive invoice id, are dropped silently rather than rejected, so an amount of
            // 0.004 simply disappears from the request.
            var validLines = (request.Allocations ?? new List<AllocationSubmissionLineDto>())
                .Where(x => x.AppliedAmount > 0.005m && x.InvoiceAutoNo > 0)
                .ToList();

            // This fires both for an empty list and when every line was filtered out above.
            if (validLines.Count == 0)
            {
                return BadRequest(new { error = "Please specify at least one valid allocation amount greater than R 0.00." });
            }

            // The ledger type decides the sign convention used throughout: customer balances are
            // credit minus debit and allocations post as credits, while supplier balances are
            // debit minus credit and post as debits.
            bool isCustomer = IsCustomerLedger(request.LedgerType);
            string userCode = GetCurrentUserCode();

            // The connection is opened only if the factory hands it back closed. One transaction
            // spans every group, so a rejection in a later group also undoes the writes already
            // made for earlier groups.
            using var conn = _dbConnectionFactory.CreateConnection();
            if (conn.State != ConnectionState.Open) conn.Open();
            using var tran = conn.BeginTransaction();

            try
            {
                // The resolved Links list is the account set used in every IN @Accounts filter
                // below. Code and Name are used only for fallbacks, the audit entry and the log
                // text.
                var resolvedScope = await ResolveAccountScopeAsync(conn, tran, request.AccountCode, isCustomer);
                var scope = (Accs: resolvedScope.Links, PrimaryAccount: resolvedScope.Code, PrimaryName: resolvedScope.Name);
                int processedCount = 0;
                decimal totalAllocated = 0;
                // A set, so that an invoice paid from several sources is recalculated only once at
                // the end.
                var touchedInvoiceAutoNos = new HashSet<int>();

                // The grouping key is the trimmed, lower-cased table (defaulting to unalltrans),
                // the auto number and the trimmed transaction number. For example, " UnallTrans "
                // with 12 and "R001 " gives "unalltrans:12:R001", so lines that differ only in
                // case or padding share one balance check.
                var allocationGroups = validLines.GroupBy(x => $"{(x.SourceTable ?? "unalltrans").Trim().ToLowerInvariant()}:{x.SourceAutoNo}:{(x.SourceTranNo ?? "").Trim()}");

                foreach (var sourceGroup in allocationGroups)
                {
                    var firstLine = sourceGroup.First();
                    string sourceTable = (firstLine.SourceTable ?? "unalltrans").Trim().ToLowerInvariant();
                    // The group total is rounded once after summing. For example, 100.004 plus
                    // 50.003 gives 150.007, which is checked as 150.01.
                    decimal groupTotalApplied = Math.Round(sourceGroup.Sum(x => x.AppliedAmount), 2);

                    if (sourceTable == "unalltrans")
                    {
                        // Rows are matched by auto number, or by trimmed transaction number when
                        // one is given, so several unalltrans rows carrying the same receipt
                        // number are pooled into one balance. FOR UPDATE locks them until commit
                        // or rollback. The ascending order matters for the Last and First picks
                        // further down.
                        var unallRows = (await conn.QueryAsync(@"
                            SELECT AUTONO, TRANTYPE, TRANNO, ACCOUNT, TRANDATE, COALESCE(TRANPERIOD, 0) AS TRANPERIOD,
                                   COALESCE(DEBITAMOUNT, 0) AS DEBITAMOUNT, COALESCE(CREDITAMOUNT, 0) AS CREDITAMOUNT,
                                   COALESCE(SUBTOTAL, 0) AS SUBTOTAL, COALESCE(SYSTEMTYPE, 0) AS SYSTEMTYPE,
                                   COALESCE(TRANUSER, '') AS TRANUSER
                            FROM unalltrans
                            WHERE ACCOUNT IN @Accounts
                              AND (AUTONO = @AutoNo OR (TRIM(TRANNO) = @TranNo AND @TranNo != ''))
                            ORDER BY AUTONO ASC
                            FOR UPDATE;",
                            new { Accounts = scope.Accs, AutoNo = firstLine.SourceAutoNo, TranNo = (firstLine.SourceTranNo ?? "").Trim() }, tran)).ToList();

                        // An empty match means the source was already consumed, for example by an
                        // earlier allocation that deleted its rows.
                        if (unallRows.Count == 0)
                        {
                            tran.Rollback();
                            return BadRequest(new { error = $"Unallocated receipt/payment '{firstLine.SourceTranNo}' was not found or has already been allocated." });
                        }

                        // Sums the signed balance over all matched rows. For a customer, one row
                        // with credit 300 and another with debit 50 give 250 available.
                        decimal avail = unallRows.Sum(r =>
                        {
                            decimal rowDebit = Convert.ToDecimal(r.DEBITAMOUNT ?? 0);
                            decimal rowCredit = Convert.ToDecimal(r.CREDITAMOUNT ?? 0);
                            return isCustomer ? rowCredit - rowDebit : rowDebit - rowCredit;
                        });

                        // A 0.01 tolerance lets small rounding differences pass. Available 99.995
                        // against a request of 100.00 is accepted.
                        if (avail + 0.01m < groupTotalApplied)
                        {
                            tran.Rollback();
                            return BadRequest(new { error = $"Insufficient unallocated balance on '{firstLine.SourceTranNo}'. Available: R {avail:N2}, Requested: R {groupTotalApplied:N2}." });
                        }

                        // The highest-numbered row supplies the transaction type, number, account,
                        // date, period and system type copied onto every allocation row. Each
                        // field falls back to request or ledger defaults when it is null.
                        var src = unallRows.Last();
                        string srcTranType = src.TRANTYPE?.Trim().ToUpperInvariant() ?? (isCustomer ? "DE" : "CE");
                        string srcTranNo = Convert.ToString(src.TRANNO ?? firstLine.SourceTranNo).Trim();
                        string srcAccount = Convert.ToString(src.ACCOUNT ?? scope.PrimaryAccount).Trim();
                        DateTime srcDate = src.TRANDATE == null ? DateTime.Today : Convert.ToDateTime(src.TRANDATE);
                        int srcPeriod = Convert.ToInt32(src.TRANPERIOD ?? 0);
                        // A missing or zero period is derived from the source date as year times
                        // 100 plus month, a six-digit year-month number.
                        if (srcPeriod <= 0) srcPeriod = (srcDate.Year * 100) + srcDate.Month;
                        int srcSysType = Convert.ToInt32(src.SYSTEMTYPE ?? (isCustomer ? 1 : 2));

                        foreach (var alloc in sourceGroup)
                        {
                            // The invoice lookup is restricted to the scoped accounts, so an
                            // invoice id belonging to another account is reported as not found.
                            var inv = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                                SELECT AUTONO, TRANNO, ACCOUNT, TRANDATE, COALESCE(TRANPERIOD, 0) AS TRANPERIOD,
                                       COALESCE(SYSTEMTYPE, 0) AS SYSTEMTYPE, COALESCE(LOADDIESELORDER, 0) AS LOADDIESELORDER
                                FROM audittrans
                                WHERE AUTONO = @InvAutoNo AND ACCOUNT IN @Accounts
                                LIMIT 1;", new { InvAutoNo = alloc.InvoiceAutoNo, Accounts = scope.Accs }, tran);

                            if (inv == null)
                            {
                                tran.Rollback();
                                return BadRequest(new { error = $"Target invoice #{alloc.InvoiceNo} (ID {alloc.InvoiceAutoNo}) was not found." });
                            }

                            // The invoice's own TRANNO is preferred over the number sent in the
                            // request. It becomes LINKEDINVNO and appears in the reason text.
                            string orderNo = Convert.ToString(inv.TRANNO ?? alloc.InvoiceNo).Trim();

                            // The invoice's period, or year-month derived from its date, is stored
                            // as REFPERIOD on the allocation row. It stays 0 when both are
                            // missing.
                            int dstPeriod = Convert.ToInt32(inv.TRANPERIOD ?? 0);
                            if (dstPeriod <= 0 && inv.TRANDATE != null)
                            {
                                var d = Convert.ToDateTime(inv.TRANDATE);
                                dstPeriod = (d.Year * 100) + d.Month;
                            }
                            // COALESCE in the query turns a null SYSTEMTYPE into 0, so the next
                            // line does the real fallback. An invoice with 0 takes the source's
                            // type, and when that is also 0 it takes 1 for customers or 2 for
                            // suppliers.
                            int dstSysType = Convert.ToInt32(inv.SYSTEMTYPE ?? srcSysType);
                            if (dstSysType <= 0) dstSysType = srcSysType > 0 ? srcSysType : (isCustomer ? 1 : 2);
                            int linkedOrderNo = Convert.ToInt32(inv.LOADDIESELORDER ?? 0);
                            string dstAccount = Convert.ToString(inv.ACCOUNT ?? srcAccount).Trim();

                            // The applied amount goes on the same side the balance was measured
                            // from: credit for customers and debit for suppliers.
                            decimal applied = Math.Round(alloc.AppliedAmount, 2);
                            decimal srcDebit = isCustomer ? 0.00m : applied;
                            decimal srcCredit = isCustomer ? applied : 0.00m;

                            string allocatedReason = isCustomer
                                ? $"Receipt {srcTranNo} allocated to Inv {orderNo}"
                                : $"Payment {srcTranNo} allocated to Inv {orderNo}";

                            // Each allocation row carries the source's type, number, date and
                            // period, but the invoice's account, period (as REFPERIOD) and order
                            // link. QTY is 1 and the unit price equals the amount. It is flagged
                            // as exported and fully paid with an empty FINCODE.
                            await conn.ExecuteAsync(@"
                                INSERT INTO audittrans (
                                    TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                                    DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                                    LINKEDINVNO, LOADDIESELORDER, REASON, SYSTEMTYPE, SYSTEMDATETIME,
                                    CACCOUNT_EXPORT, FULLPAID, REFPERIOD, FINCODE
                                ) VALUES (
                                    @TranType, @TranNo, @Account, @TranDate, @TranPeriod, @TranUser,
                                    @DebitAmount, @CreditAmount, @SubTotal, 0.00, 1.000, @UnitPrice,
                                    @LinkedInvNo, @OrderNo, @Reason, @SystemType, NOW(),
                                    'Y', 'Y', @RefPeriod, ''
                                );", new
                            {
                                TranType = srcTranType,
                                TranNo = srcTranNo,
                                Account = dstAccount,
                                TranDate = srcDate.Date,
                                TranPeriod = srcPeriod,
                                TranUser = userCode,
                                DebitAmount = srcDebit,
                                CreditAmount = srcCredit,
                                SubTotal = applied,
                                UnitPrice = applied,
                                LinkedInvNo = orderNo,
                                OrderNo = linkedOrderNo,
                                Reason = allocatedReason,
                                SystemType = dstSysType,
                                RefPeriod = dstPeriod
                            }, tran);

                            // Counters feed the audit message and the response. The set feeds the
                            // recalculation loop.
                            touchedInvoiceAutoNos.Add(alloc.InvoiceAutoNo);
                            processedCount++;
                            totalAllocated += applied;
                        }

                        // The remainder is worked out from the pooled balance. For example, 250
                        // available minus 200 applied leaves 50.
                        decimal remainingUnall = Math.Round(avail - groupTotalApplied, 2);
                        var allIds = unallRows.Select(r => (int)Convert.ToInt32(r.AUTONO)).ToList();

                        // A remainder of 0.005 or less, including a small negative within the
                        // earlier tolerance, removes every matched row.
                        if (remainingUnall <= 0.005m)
                        {
                            await conn.ExecuteAsync("DELETE FROM unalltrans WHERE AUTONO IN @Ids;", new { Ids = allIds }, tran);
                        }
                        else
                        {
                            // Otherwise the lowest-numbered row is kept and all others are
                            // deleted. The kept row is rewritten to hold the whole remainder, on
                            // the credit side for customers and the debit side for suppliers, so
                            // for a customer a remainder of 50 becomes credit 50 and debit 0.
                            int keepId = allIds.First();
                            var deleteIds = allIds.Skip(1).ToList();
                            if (deleteIds.Count > 0)
                            {
                                await conn.ExecuteAsync("DELETE FROM unalltrans WHERE AUTONO IN @Ids;", new { Ids = deleteIds }, tran);
                            }

                            decimal dr = isCustomer ? 0.00m : remainingUnall;
                            decimal cr = isCustomer ? remainingUnall : 0.00m;

                            await conn.ExecuteAsync(@"
                                UPDATE unalltrans
                                SET DEBITAMOUNT = @DebitAmount,
                                    CREDITAMOUNT = @CreditAmount,
                                    SUBTOTAL = @SubTotal,
                                    UNITPRICE = @SubTotal
                                WHERE AUTONO = @KeepId;", new
                            {
                                DebitAmount = dr,
                                CreditAmount = cr,
                                SubTotal = remainingUnall,
                                KeepId = keepId
                            }, tran);
                        }
                    }
                    else
                    {
                        // An audittrans source is matched by auto number only, within the scoped
                        // accounts, and locked for the rest of the transaction. The transaction
                        // number in the key only separates groups here.
                        var srcAudit = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT AUTONO, TRANTYPE, TRANNO, ACCOUNT, TRANDATE, COALESCE(TRANPERIOD, 0) AS TRANPERIOD,
                                   COALESCE(DEBITAMOUNT, 0) AS DEBITAMOUNT, COALESCE(CREDITAMOUNT, 0) AS CREDITAMOUNT,
                                   COALESCE(SUBTOTAL, 0) AS SUBTOTAL, COALESCE(VATAMOUNT, 0) AS VATAMOUNT,
                                   COALESCE(SYSTEMTYPE, 0) AS SYSTEMTYPE, COALESCE(REASON, '') AS REASON,
                                   COALESCE(FINCODE, '') AS FINCODE
                            FROM audittrans
                            WHERE AUTONO = @AutoNo AND ACCOUNT IN @Accounts
                            LIMIT 1
                            FOR UPDATE;", new { AutoNo = firstLine.SourceAutoNo, Accounts = scope.Accs }, tran);

                        if (srcAudit == null)
                        {
                            tran.Rollback();
                            return BadRequest(new { error = $"Unallocated transaction #{firstLine.SourceTranNo} (ID {firstLine.SourceAutoNo}) was not found." });
                        }

                        decimal srcDebitAmt = Convert.ToDecimal(srcAudit.DEBITAMOUNT ?? 0);
                        decimal srcCreditAmt = Convert.ToDecimal(srcAudit.CREDITAMOUNT ?? 0);
                        decimal srcSubTotal = Convert.ToDecimal(srcAudit.SUBTOTAL ?? 0);
                        decimal srcVat = Convert.ToDecimal(srcAudit.VATAMOUNT ?? 0);

                        // When either debit or credit is set, the signed difference is used.
                        // Otherwise subtotal plus VAT is the balance, so a row with no debit or
                        // credit, subtotal 100 and VAT 15 has 115 available.
                        decimal availOnSource = srcDebitAmt != 0 || srcCreditAmt != 0
                            ? (isCustomer ? srcCreditAmt - srcDebitAmt : srcDebitAmt - srcCreditAmt)
                            : srcSubTotal + srcVat;

                        if (availOnSource + 0.01m < groupTotalApplied)
                        {
                            tran.Rollback();
                            return BadRequest(new { error = $"Insufficient balance on '{firstLine.SourceTranNo}'. Available: R {availOnSource:N2}, Requested: R {groupTotalApplied:N2}." });
                        }

                        var sourceLinesList = sourceGroup.ToList();
                        decimal remainingUnall = Math.Round(availOnSource - groupTotalApplied, 2);
                        // When a single line uses up the whole source, no new row is inserted. The
                        // source row itself is linked to the invoice and marked fully paid, and
                        // its amounts are left unchanged.
                        if (remainingUnall <= 0.005m && sourceLinesList.Count == 1)
                        {
                            var singleAlloc = sourceLinesList[0];
                            var inv = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                                SELECT AUTONO, TRANNO, TRANDATE, COALESCE(TRANPERIOD, 0) AS TRANPERIOD,
                                       COALESCE(SYSTEMTYPE, 0) AS SYSTEMTYPE, COALESCE(LOADDIESELORDER, 0) AS LOADDIESELORDER
                                FROM audittrans
                                WHERE AUTONO = @InvAutoNo AND ACCOUNT IN @Accounts
                                LIMIT 1;", new { InvAutoNo = singleAlloc.InvoiceAutoNo, Accounts = scope.Accs }, tran);

                            if (inv == null)
                            {
                                tran.Rollback();
                                return BadRequest(new { error = $"Target invoice #{singleAlloc.InvoiceNo} was not found." });
                            }

                            string orderNo = Convert.ToString(inv.TRANNO ?? singleAlloc.InvoiceNo).Trim();
                            
                            int dstPeriod = Convert.ToInt32(inv.TRANPERIOD ?? 0);
                            if (dstPeriod <= 0 && inv.TRANDATE != null)
                            {
                                var d = Convert.ToDateTime(inv.TRANDATE);
                                dstPeriod = (d.Year * 100) + d.Month;
                            }
                            // Both SYSTEMTYPE values arrive as 0 rather than null when unset. The
                            // CASE in the update overwrites the source's type only when the source
                            // has none, so an existing type is kept.
                            int dstSysType = Convert.ToInt32(inv.SYSTEMTYPE ?? srcAudit.SYSTEMTYPE ?? 0);

                            await conn.ExecuteAsync(@"
                                UPDATE audittrans
                                SET LINKEDINVNO = @LinkedInvNo,
                                    REFPERIOD = @RefPeriod,
                                    SYSTEMTYPE = CASE WHEN COALESCE(SYSTEMTYPE, 0) = 0 THEN @SystemType ELSE SYSTEMTYPE END,
                                    FULLPAID = 'Y'
                                WHERE AUTONO = @SrcAutoNo;", new
                            {
                                LinkedInvNo = orderNo,
                                RefPeriod = dstPeriod,
                                SystemType = dstSysType,
                                SrcAutoNo = firstLine.SourceAutoNo
                            }, tran);

                            touchedInvoiceAutoNos.Add(singleAlloc.InvoiceAutoNo);
                            processedCount++;
                            // The total records the requested amount, rounded, even though the
                            // source row's own amounts are not changed.
                            totalAllocated += Math.Round(singleAlloc.AppliedAmount, 2);
                        }
                        else
                        {
                            // In the split path the source's header fields are copied as read. The
                            // period stays 0 when it is missing, with no derivation from the date
                            // here.
                            string srcTranType = srcAudit.TRANTYPE?.Trim().ToUpperInvariant() ?? "";
                            string srcTranNo = Convert.ToString(srcAudit.TRANNO ?? firstLine.SourceTranNo).Trim();
                            string srcAccount = Convert.ToString(srcAudit.ACCOUNT ?? scope.PrimaryAccount).Trim();
                            DateTime srcDate = srcAudit.TRANDATE == null ? DateTime.Today : Convert.ToDateTime(srcAudit.TRANDATE);
                            int srcPeriod = Convert.ToInt32(srcAudit.TRANPERIOD ?? 0);
                            string srcReason = srcAudit.REASON?.Trim() ?? "";
                            string srcFinCode = srcAudit.FINCODE?.Trim() ?? "";

                            // Each line becomes a new audittrans row posted to the source's own
                            // account, not the invoice's. It carries the source's FINCODE, and its
                            // reason is the source reason with the invoice number appended, or a
                            // default text when the source reason is blank.
                            foreach (var alloc in sourceLinesList)
                            {
                                var inv = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                                    SELECT AUTONO, TRANNO, ACCOUNT, TRANDATE, COALESCE(TRANPERIOD, 0) AS TRANPERIOD,
                                           COALESCE(SYSTEMTYPE, 0) AS SYSTEMTYPE, COALESCE(LOADDIESELORDER, 0) AS LOADDIESELORDER
                                    FROM audittrans
                                    WHERE AUTONO = @InvAutoNo AND ACCOUNT IN @Accounts
                                    LIMIT 1;", new { InvAutoNo = alloc.InvoiceAutoNo, Accounts = scope.Accs }, tran);

                                if (inv == null)
                                {
                                    tran.Rollback();
                                    return BadRequest(new { error = $"Target invoice #{alloc.InvoiceNo} was not found." });
                                }

                                string orderNo = Convert.ToString(inv.TRANNO ?? alloc.InvoiceNo).Trim();

                                int dstPeriod = Convert.ToInt32(inv.TRANPERIOD ?? 0);
                                if (dstPeriod <= 0 && inv.TRANDATE != null)
                                {
                                    var d = Convert.ToDateTime(inv.TRANDATE);
                                    dstPeriod = (d.Year * 100) + d.Month;
                                }
                                int dstSysType = Convert.ToInt32(inv.SYSTEMTYPE ?? srcAudit.SYSTEMTYPE ?? 0);
                                int linkedOrderNo = Convert.ToInt32(inv.LOADDIESELORDER ?? 0);

                                decimal applied = Math.Round(alloc.AppliedAmount, 2);
                                decimal srcDebit = isCustomer ? 0.00m : applied;
                                decimal srcCredit = isCustomer ? applied : 0.00m;

                                // This insert matches the unalltrans branch's insert except for
                                // the account, the reason text and the FINCODE.
                                await conn.ExecuteAsync(@"
                                    INSERT INTO audittrans (
                                        TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                                        DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                                        LINKEDINVNO, LOADDIESELORDER, REASON, SYSTEMTYPE, SYSTEMDATETIME,
                                        CACCOUNT_EXPORT, FULLPAID, REFPERIOD, FINCODE
                                    ) VALUES (
                                        @TranType, @TranNo, @Account, @TranDate, @TranPeriod, @TranUser,
                                        @DebitAmount, @CreditAmount, @SubTotal, 0.00, 1.000, @UnitPrice,
                                        @LinkedInvNo, @OrderNo, @Reason, @SystemType, NOW(),
                                        'Y', 'Y', @RefPeriod, @FinCode
                                    );", new
                                {
                                    TranType = srcTranType,
                                    TranNo = srcTranNo,
                                    Account = srcAccount,
                                    TranDate = srcDate.Date,
                                    TranPeriod = srcPeriod,
                                    TranUser = userCode,
                                    DebitAmount = srcDebit,
                                    CreditAmount = srcCredit,
                                    SubTotal = applied,
                                    UnitPrice = applied,
                                    LinkedInvNo = orderNo,
                                    OrderNo = linkedOrderNo,
                                    Reason = (!string.IsNullOrWhiteSpace(srcReason)) ? $"{srcReason} (Allocated to {orderNo})" : $"Allocated to Inv {orderNo}",
                                    SystemType = dstSysType,
                                    RefPeriod = dstPeriod,
                                    FinCode = srcFinCode
                                }, tran);

                                touchedInvoiceAutoNos.Add(alloc.InvoiceAutoNo);
                                processedCount++;
                                totalAllocated += applied;
                            }

                            // With nothing left, the source row is deleted, since its value now
                            // sits entirely in the new allocation rows. This also covers several
                            // lines that together use it up exactly.
                            if (remainingUnall <= 0.005m)
                            {
                                await conn.ExecuteAsync("DELETE FROM audittrans WHERE AUTONO = @SrcAutoNo;", new { SrcAutoNo = firstLine.SourceAutoNo }, tran);
                            }
                            else
                            {
                                // Otherwise the source row is shrunk to the remainder with VAT
                                // zeroed, so both balance formulas above give the same value next
                                // time. For example, a customer source with credit 500 and lines
                                // of 200 and 100 becomes credit 200.
                                decimal dr = isCustomer ? 0.00m : remainingUnall;
                                decimal cr = isCustomer ? remainingUnall : 0.00m;

                                await conn.ExecuteAsync(@"
                                    UPDATE audittrans
                                    SET DEBITAMOUNT = @DebitAmount,
                                        CREDITAMOUNT = @CreditAmount,
                                        SUBTOTAL = @SubTotal,
                                        VATAMOUNT = 0.00,
                                        UNITPRICE = @SubTotal
                                    WHERE AUTONO = @SrcAutoNo;", new
                                {
                                    DebitAmount = dr,
                                    CreditAmount = cr,
                                    SubTotal = remainingUnall,
                                    SrcAutoNo = firstLine.SourceAutoNo
                                }, tran);
                            }
                        }
                    }
                }

                // Runs after every group's inserts and deletes, still inside the transaction, so
                // each invoice's status reflects all allocations made in this request and is
                // undone with them on failure.
                foreach (int invAutoNo in touchedInvoiceAutoNos)
                {
                    await RecalculateInvoiceSettlementStatusAsync(conn, tran, invAutoNo, isCustomer, scope.Accs);
                }

                // The audit log is written only after commit, so it records allocations that were
                // actually posted.
                tran.Commit();

                await _auditService.LogAsync(
                    isCustomer ? "CustomerAllocation" : "SupplierAllocation",
                    scope.PrimaryAccount,
                    isCustomer ? "ALLOCATE_RECEIPTS" : "ALLOCATE_PAYMENTS",
                    HttpContext,
                    null,
                    request,
                    $"Allocated {processedCount} item(s) totalling R {totalAllocated:N2} for {(isCustomer ? "Customer" : "Supplier")} {scope.PrimaryAccount} ({scope.PrimaryName}).");

                // The response repeats the count and the total rounded to cents for the client to
                // display.
                return Ok(new
                {
                    success = true,
                    message = $"Successfully allocated R {totalAllocated:N2} across {processedCount} allocation(s).",
                    processedCount,
                    totalAllocated = Math.Round(totalAllocated, 2)
                });
            }
            catch (Exception ex)
            {
                // The rollback is wrapped in its own try, so a failure while rolling back is
                // swallowed and the original exception is what gets logged and reported. The
                // exception message is included in the 500 response body.
                try { tran.Rollback(); } catch { }
                _logger.LogError(ex, "Error allocating items for {LedgerType} {AccountCode}", request.LedgerType, request.AccountCode);
                return StatusCode(500, new { error = "Failed to post allocations: " + ex.Message });
            }
        }
    }
}
