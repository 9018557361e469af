/*
 * Reverses selected allocations on a customer or supplier ledger as one database transaction. It
 * checks the request, resolves the account scope, then handles each chosen audittrans row in turn.
 * A settlement row moves its amount back into an unalltrans balance. Any other row either merges
 * into a matching unlinked line of the same transaction or just loses its invoice link. The
 * invoice numbers met along the way are then used to recalculate those invoices' settlement
 * status. The audit log is written only after commit, and an exception before commit rolls back
 * every row already processed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class AccountAllocationController : ControllerBase
{
    [HttpPost("unallocate")]
    public async Task<IActionResult> Unallocate([FromBody] UnallocateRequestDto request)
    {
        // A null body or a blank account code is rejected before any connection is opened.
        if (request == null || string.IsNullOrWhiteSpace(request.AccountCode))
        {
            return BadRequest(new { message = "Account code is required." });
        }

        // Non-positive ids are dropped and duplicates removed, so each row is handled once. For
        // example, [5, 0, 5, -1, 7] becomes [5, 7]. A null list ends up empty and gets the 400
        // below.
        var autoNos = (request.AllocationAutoNos ?? new List<int>()).Where(id => id > 0).Distinct().ToList();
        if (autoNos.Count == 0)
        {
            return BadRequest(new { message = "Please select at least one allocation to unallocate." });
        }

        // The customer or supplier flag picks the sign convention, the tran types written and the
        // invoice types recalculated for the whole request.
        var isCustomer = IsCustomerLedger(request.LedgerType);
        var userCode = GetCurrentUserCode();

        // The connection is opened only if the factory hands it back in another state.
        using var conn = _dbConnectionFactory.CreateConnection();
        if (conn.State != ConnectionState.Open)
        {
            conn.Open();
        }

        // All reads and writes share this transaction, so no partial unallocation is left if a
        // later row fails.
        using var tran = conn.BeginTransaction();
        try
        {
            // Resolve the account scope (primary code and related account codes)
            var resolvedScope = await ResolveAccountScopeAsync(conn, tran, request.AccountCode, isCustomer);
            // Renames the resolved fields; Accounts is the list every scoped query filters on.
            var scope = (Accounts: resolvedScope.Links, PrimaryCode: resolvedScope.Code, ResolvedName: resolvedScope.Name);

            int unallocatedCount = 0;
            decimal totalUnallocated = 0;
            // Case-insensitive, so invoice numbers that differ only in case are recalculated once.
            var affectedInvoiceNos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Process each allocation
            foreach (var allocAutoNo in autoNos)
            {
                // Load allocation from audittrans
                var allocation = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT AUTONO, TRANTYPE, TRANNO, ACCOUNT, TRANDATE, COALESCE(TRANPERIOD, 0) AS TRANPERIOD,
                               COALESCE(DEBITAMOUNT, 0) AS DEBITAMOUNT, COALESCE(CREDITAMOUNT, 0) AS CREDITAMOUNT,
                               COALESCE(SUBTOTAL, 0) AS SUBTOTAL, COALESCE(VATAMOUNT, 0) AS VATAMOUNT,
                               COALESCE(LINKEDINVNO, '') AS LINKEDINVNO, COALESCE(SYSTEMTYPE, 0) AS SYSTEMTYPE,
                               COALESCE(REASON, '') AS REASON, COALESCE(TRANUSER, '') AS TRANUSER
                        FROM audittrans
                        WHERE AUTONO = @AutoNo AND ACCOUNT IN @Accounts
                        LIMIT 1;", new { AutoNo = allocAutoNo, Accounts = scope.Accounts }, transaction: tran);

                // Ids that don't exist or whose account is outside the scope are skipped without
                // being counted.
                if (allocation == null) continue;

                string tranType = allocation.TRANTYPE?.ToString().Trim().ToUpperInvariant() ?? "";
                string tranNo = allocation.TRANNO?.ToString().Trim() ?? "";
                // A null account falls back to the resolved primary code.
                string acc = Convert.ToString(allocation.ACCOUNT ?? scope.PrimaryCode).Trim();
                DateTime tDate = allocation.TRANDATE != null ? Convert.ToDateTime(allocation.TRANDATE) : DateTime.Today;
                int tPeriod = Convert.ToInt32(allocation.TRANPERIOD ?? 0);
                string linkedInv = allocation.LINKEDINVNO?.ToString().Trim() ?? "";
                // A null system type defaults to 1 for customers and 2 for suppliers.
                int sysType = Convert.ToInt32(allocation.SYSTEMTYPE ?? (isCustomer ? 1 : 2));
                string reason = allocation.REASON?.ToString().Trim() ?? "";

                decimal dAmount = Convert.ToDecimal(allocation.DEBITAMOUNT ?? 0);
                decimal cAmount = Convert.ToDecimal(allocation.CREDITAMOUNT ?? 0);
                decimal sub = Convert.ToDecimal(allocation.SUBTOTAL ?? 0);
                decimal vat = Convert.ToDecimal(allocation.VATAMOUNT ?? 0);

                // Determine reverse allocation amount sign correctly
                decimal amount = isCustomer ? (cAmount != 0 || dAmount != 0 ? cAmount - dAmount : (sub + vat)) 
                                            : (dAmount != 0 || cAmount != 0 ? dAmount - cAmount : (sub + vat));
                
                // Amount is credit minus debit for customers and debit minus credit for suppliers.
                // Subtotal plus VAT is used only when both are zero. A customer row with credit
                // 150 and debit 0 gives 150. Rows netting 0.005 or less are skipped: not counted
                // and not tracked for recalculation.
                if (amount <= 0.005m) continue;

                // Track linked invoice to recalculate later
                if (!string.IsNullOrWhiteSpace(linkedInv))
                {
                    // Recorded only after the amount check, so skipped rows never trigger an
                    // invoice recalculation.
                    affectedInvoiceNos.Add(linkedInv);
                }

                // These six types take the unalltrans path; every other type is handled inside
                // audittrans.
                bool isSettlement = tranType == "DE" || tranType == "DP" || tranType == "DR" ||
                                    tranType == "CE" || tranType == "CP" || tranType == "CR";

                if (isSettlement)
                {
                    // Reverse settlement in unalltrans
                    var unallocRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT AUTONO, COALESCE(DEBITAMOUNT, 0) AS DEBITAMOUNT, COALESCE(CREDITAMOUNT, 0) AS CREDITAMOUNT
                            FROM unalltrans
                            WHERE TRIM(ACCOUNT) = @Account AND TRIM(TRANNO) = @TranNo AND @TranNo != ''
                            ORDER BY AUTONO DESC
                            LIMIT 1;", new { Account = acc, TranNo = tranNo }, transaction: tran);

                    // The query picks the newest unalltrans row (highest AUTONO) for this trimmed
                    // account and tran number. A blank tran number never matches because of the
                    // @TranNo != '' guard.
                    if (unallocRow != null)
                    {
                        int unallocAuto = Convert.ToInt32(unallocRow.AUTONO);
                        decimal uD = Convert.ToDecimal(unallocRow.DEBITAMOUNT ?? 0);
                        decimal uC = Convert.ToDecimal(unallocRow.CREDITAMOUNT ?? 0);

                        // The existing net in this ledger's sign is increased by the reversed
                        // amount. For a customer with uC 40, uD 0 and amount 60, that gives 100.
                        // It is written as credit 100 and debit 0, with the opposite side zeroed.
                        decimal newAmount = (isCustomer ? (uC - uD) : (uD - uC)) + amount;

                        await conn.ExecuteAsync(@"
                                UPDATE unalltrans
                                SET DEBITAMOUNT = @DebitAmount,
                                    CREDITAMOUNT = @CreditAmount,
                                    SUBTOTAL = @SubTotal,
                                    UNITPRICE = @SubTotal
                                WHERE AUTONO = @AutoNo;", new
                        {
                            DebitAmount = isCustomer ? 0m : Math.Round(newAmount, 2),
                            CreditAmount = isCustomer ? Math.Round(newAmount, 2) : 0m,
                            SubTotal = Math.Round(newAmount, 2),
                            AutoNo = unallocAuto
                        }, transaction: tran);
                    }
                    else
                    {
                        // Insert row in unalltrans
                        string unTranType = isCustomer ? "DE" : "CE";
                        // With no existing row, a new one is inserted as DE for customers or CE
                        // for suppliers. A missing period is derived as year times 100 plus month
                        // of the transaction date. VAT is zero and quantity is 1, with the unit
                        // price equal to the subtotal.
                        await conn.ExecuteAsync(@"
                                INSERT INTO unalltrans (
                                    TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD,
                                    DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT,
                                    QTY, UNITPRICE, SYSTEMTYPE, TRANUSER,
                                    SYSTEMDATE, CACCOUNT_EXPORT, BATCHNO_EXPORT, bankaccount
                                ) VALUES (
                                    @TranType, @TranNo, @Account, @TranDate, @TranPeriod,
                                    @DebitAmount, @CreditAmount, @SubTotal, 0.00,
                                    1.000, @SubTotal, @SystemType, @TranUser,
                                    CURRENT_DATE(), 'Y', 0, ''
                                );", new
                        {
                            TranType = unTranType,
                            TranNo = tranNo,
                            Account = acc,
                            TranDate = tDate.Date,
                            TranPeriod = tPeriod > 0 ? tPeriod : (tDate.Year * 100 + tDate.Month),
                            DebitAmount = isCustomer ? 0m : Math.Round(amount, 2),
                            CreditAmount = isCustomer ? Math.Round(amount, 2) : 0m,
                            SubTotal = Math.Round(amount, 2),
                            SystemType = sysType > 0 ? sysType : (isCustomer ? 1 : 2),
                            TranUser = userCode
                        }, transaction: tran);
                    }

                    // Delete original allocation in audittrans
                    await conn.ExecuteAsync(@"DELETE FROM audittrans WHERE AUTONO = @AutoNo;", new { AutoNo = allocAutoNo }, transaction: tran);
                }
                else
                {
                    // Credit note or direct allocation (CN/DN or other tranType with LINKEDINVNO populated)
                    // First, check if there is another CN/DN line in audittrans to collapse into!
                    var pairRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT AUTONO, COALESCE(DEBITAMOUNT, 0) AS DEBITAMOUNT, COALESCE(CREDITAMOUNT, 0) AS CREDITAMOUNT
                            FROM audittrans
                            WHERE TRIM(ACCOUNT) = @Account
                              AND TRIM(TRANNO) = @TranNo AND @TranNo != ''
                              AND TRANTYPE = @TranType
                              AND COALESCE(TRIM(LINKEDINVNO), '') = ''
                              AND AUTONO != @CurrentAutoNo
                            LIMIT 1;", new
                    {
                        Account = acc,
                        TranNo = tranNo,
                        TranType = tranType,
                        CurrentAutoNo = allocAutoNo
                    }, transaction: tran);

                    // The match is another line with the same account, tran number and type, no
                    // linked invoice, and a different AUTONO. If one exists, this row's amount
                    // folds into it and this row is deleted.
                    if (pairRow != null)
                    {
                        // Collapse both lines back into 1! Add the amount back to the other row's balance.
                        int pairAuto = Convert.ToInt32(pairRow.AUTONO);
                        decimal pairDAmt = Convert.ToDecimal(pairRow.DEBITAMOUNT ?? 0);
                        decimal pairCAmt = Convert.ToDecimal(pairRow.CREDITAMOUNT ?? 0);

                        // Applies the same ledger sign rule as the amount. A supplier pair with
                        // debit 30 and credit 0, plus an amount of 70, collapses to debit 100.
                        decimal pairNetBalance = isCustomer ? (pairCAmt - pairDAmt) : (pairDAmt - pairCAmt);
                        decimal collapsedNet = pairNetBalance + amount;

                        await conn.ExecuteAsync(@"
                                UPDATE audittrans
                                SET DEBITAMOUNT = @DebitAmount,
                                    CREDITAMOUNT = @CreditAmount,
                                    SUBTOTAL = @SubTotal,
                                    UNITPRICE = @SubTotal
                                WHERE AUTONO = @AutoNo;", new
                        {
                            DebitAmount = isCustomer ? 0m : Math.Round(collapsedNet, 2),
                            CreditAmount = isCustomer ? Math.Round(collapsedNet, 2) : 0m,
                            SubTotal = Math.Round(collapsedNet, 2),
                            AutoNo = pairAuto
                        }, transaction: tran);

                        // Remove this separate unallocation line entirely
                        await conn.ExecuteAsync(@"DELETE FROM audittrans WHERE AUTONO = @AutoNo;", new { AutoNo = allocAutoNo }, transaction: tran);
                    }
                    else
                    {
                        // Normal scenario: Clear the link/reference attributes from audittrans
                        string cleanedReason = string.IsNullOrWhiteSpace(request.Reason)
                            ? "Unallocated Credit Note"
                            : request.Reason.Trim();

                        // With no pair, the row stays but its invoice link is cleared. REFPERIOD
                        // is reset and FULLPAID set to 'N', and the request's trimmed reason, or a
                        // default text, is stored.
                        await conn.ExecuteAsync(@"
                                UPDATE audittrans
                                SET LINKEDINVNO = '',
                                    REFPERIOD = 0,
                                    FULLPAID = 'N',
                                    REASON = @Reason
                                WHERE AUTONO = @AutoNo;", new { Reason = cleanedReason, AutoNo = allocAutoNo }, transaction: tran);
                    }
                }

                // Reached only by rows that went through one of the paths above. The total adds
                // each amount after rounding to two places.
                unallocatedCount++;
                totalUnallocated += Math.Round(amount, 2);
            }

            // Recalculate balances for affected invoices
            if (affectedInvoiceNos.Count > 0)
            {
                // Load all invoice headers matching affected links
                var invTranTypes = isCustomer ? "'DI', 'DD'" : "'CI', 'CD'";
                // Invoice headers are DI/DD for customers or CI/CD for suppliers, matched on
                // trimmed TRANNO within the scope accounts. The concatenated type list comes only
                // from these two fixed literals.
                var invoiceAutoNos = await conn.QueryAsync<int>(@"
                        SELECT AUTONO
                        FROM audittrans
                        WHERE ACCOUNT IN @Accounts
                          AND TRANTYPE IN (" + invTranTypes + @")
                          AND TRIM(TRANNO) IN @InvNos;", new { Accounts = scope.Accounts, InvNos = affectedInvoiceNos.ToList() }, transaction: tran);

                // The ids are materialized first so the query reader is finished before the
                // per-invoice recalculation runs further commands.
                var invIds = invoiceAutoNos.ToList();
                foreach (var invAutoId in invIds)
                {
                    // The recalculation runs on the same transaction, so it sees the deletes and
                    // updates made above.
                    await RecalculateInvoiceSettlementStatusAsync(conn, tran, invAutoId, isCustomer, scope.Accounts);
                }
            }

            // Committed only after every row and every invoice recalculation has succeeded.
            tran.Commit();

            // Log Audit Trail
            await _auditService.LogAsync(
                isCustomer ? "CustomerAllocation" : "SupplierAllocation",
                scope.PrimaryCode,
                isCustomer ? "UNALLOCATE_RECEIPTS" : "UNALLOCATE_PAYMENTS",
                HttpContext,
                null,
                request,
                $"Unallocated {unallocatedCount} item(s) totalling R {totalUnallocated:N2} for {(isCustomer ? "Customer" : "Supplier")} {scope.PrimaryCode} ({scope.ResolvedName}).");

            // The count and total reflect only rows actually processed, which may be fewer than
            // the ids requested.
            return Ok(new
            {
                success = true,
                message = $"Successfully unallocated {unallocatedCount} item(s) totalling R {totalUnallocated:N2}.",
                unallocatedCount,
                totalUnallocated = Math.Round(totalUnallocated, 2)
            });
        }
        catch (Exception ex)
        {
            // Rollback errors are swallowed so the original exception is the one logged and
            // returned. Its message is appended to the 500 response text.
            try { tran.Rollback(); } catch { }
            _logger.LogError(ex, "Error unallocating items for {LedgerType} {AccountCode}", request.LedgerType, request.AccountCode);
            return StatusCode(500, new { message = "Failed to unallocate items: " + ex.Message });
        }
    }
}
