/*
 * Turns a set of allocated invoice lines for one account into a single credit note, all inside one
 * database transaction. It posts one credit-note row per line and adds each line's amount to the
 * original invoice's credited total. The request is checked first. Then every line is re-read from
 * audittrans and checked against the account, any remittance allocation and the remaining
 * creditable amount, and any failure rolls back and returns a 400. A credit-note number is then
 * taken from the supplier or from the locked invoicenumber counter, after which lines are posted,
 * invoices updated and linked washbaytrans rows reset when an invoice becomes fully credited. The
 * audit log is written and the totals returned only after the commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbayCreditNotesController : ControllerBase
    {
        /// <summary>
        /// Processes multiple Washbay invoices into one single credit note.
        /// SelectionType: 0 = client (debtor) invoices, 1 = supplier (creditor) invoices
        /// </summary>
        [HttpPost("process")]
        [Authorize(Roles = "staff")]
        public async Task<IActionResult> ProcessCreditNote([FromBody] ProcessCreditNoteRequest request)
        {
            // Each of these checks returns 400 before any connection is opened, so a rejected
            // request touches no data.
            if (request == null)
                return BadRequest(new { message = "Credit note payload is required." });

            if (string.IsNullOrWhiteSpace(request.Account))
                return BadRequest(new { message = "Please select an account." });

            if (request.TranDate == default)
                return BadRequest(new { message = "Please select a valid transaction date." });

            // Zero and negative periods are both rejected.
            if (request.TranPeriod <= 0)
                return BadRequest(new { message = "Please select a valid financial period." });

            if (string.IsNullOrWhiteSpace(request.Reason1))
                return BadRequest(new { message = "Please supply a Reason in Field 1." });

            // Lines with a CnAmount of zero or below are dropped rather than rejected, and a null
            // Lines list becomes empty, so a request whose lines are all zero fails here.
            var allocatedLines = request.Lines?.Where(l => l.CnAmount > 0).ToList() ?? new List<CreditNoteLineDto>();
            if (allocatedLines.Count == 0)
                return BadRequest(new { message = "Please allocate at least one invoice for credit note processing." });

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // The factory's connection may already be open, so it is opened only when it is
                // not; BeginTransaction needs an open connection.
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                // Every read and write below passes this transaction, so the validation reads, the
                // counter lock and all inserts and updates commit or roll back together.
                using var transaction = connection.BeginTransaction();

                // Only userCode is written, as TRANUSER on each credit-note row.
                var (userCode, userDisplayName) = GetCurrentUserInfo();

                // 1. Validate all allocated lines
                foreach (var line in allocatedLines)
                {
                    // The row is read as dynamic, so null columns are defaulted with ?? 0 before
                    // conversion.
                    var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        @"SELECT autono, account, remittanceno, balancedue, debitamount, creditamount, cnamount FROM audittrans WHERE autono = @AutoNo;",
                        new { AutoNo = line.AutoNo },
                        transaction: transaction
                    );

                    if (existing == null)
                    {
                        // Each early return rolls back explicitly before leaving, so nothing
                        // written or locked in this transaction is kept.
                        transaction.Rollback();
                        return BadRequest(new { message = $"Invoice #{line.TranNo} was not found." });
                    }

                    // Guard: already allocated to a bank remittance
                    if (Convert.ToInt32(existing.remittanceno ?? 0) > 0)
                    {
                        transaction.Rollback();
                        return BadRequest(new { message = $"Invoice #{line.TranNo} is already allocated to a remittance and cannot be credited." });
                    }

                    // Guard: invoice must belong to the selected account
                    string invoiceAccount = Convert.ToString(existing.account) ?? string.Empty;
                    // Both sides are trimmed and compared without regard to case, so " acc01"
                    // matches "ACC01".
                    if (!string.Equals(invoiceAccount.Trim(), request.Account.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        transaction.Rollback();
                        return BadRequest(new { message = $"Invoice #{line.TranNo} does not belong to the selected account." });
                    }

                    // Guard: credited amount may not exceed the invoice's remaining creditable amount
                    decimal invoiceAmount = request.SelectionType == 0
                        ? Convert.ToDecimal(existing.debitamount ?? 0)
                        : Convert.ToDecimal(existing.creditamount ?? 0);
                    // cnamount holds what earlier credit notes already took off this invoice, and
                    // a null counts as nothing credited.
                    decimal alreadyCredited = Convert.ToDecimal(existing.cnamount ?? 0);
                    // A negative result means earlier credits already exceed the invoice amount,
                    // so any positive request for it fails.
                    decimal remainingCreditable = invoiceAmount - alreadyCredited;
                    // Requested amounts are summed over every line with the same AutoNo, so split
                    // allocations are checked together. With 1,000.00 remaining, two lines of
                    // 600.00 total 1,200.00 and are rejected even though each fits alone.
                    decimal requestedForInvoice = allocatedLines
                        .Where(l => Equals(l.AutoNo, line.AutoNo))
                        .Sum(l => l.CnAmount);

                    if (requestedForInvoice > remainingCreditable)
                    {
                        transaction.Rollback();
                        // Math.Max shows 0.00 instead of a negative figure when an invoice is
                        // already credited past its amount.
                        return BadRequest(new { message = $"Credit amount for invoice #{line.TranNo} exceeds the remaining creditable amount of R {Math.Max(remainingCreditable, 0m):F2}." });
                    }
                }

                // 2. Resolve prefix & suffix
                string tranType = request.SelectionType == 1 ? "CC" : "DC";
                // invNumberKey selects the counter row in invoicenumber, while tranType is what
                // the credit-note rows and the duplicate check use.
                string invNumberKey = request.SelectionType == 1 ? "CCN" : "DCN";

                string creditNoteNo = string.Empty;

                // Prioritize supplier's credit note number if processing a Credit Note (CC)
                if (request.SelectionType == 1 && !string.IsNullOrWhiteSpace(request.SupplierCreditNoteNo))
                {
                    // When a supplier number is given, the counter is neither read nor advanced,
                    // and the number is used as given after trimming.
                    creditNoteNo = request.SupplierCreditNoteNo.Trim();
                }
                else
                {
                    // FOR UPDATE locks the counter row until commit or rollback, so concurrent
                    // requests for the same key wait rather than read the same suffix.
                    var invNum = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        @"SELECT PREFIX, SUFFIX FROM invoicenumber WHERE TRANTYPE = @Key LIMIT 1 FOR UPDATE;",
                        new { Key = invNumberKey },
                        transaction: transaction
                    );

                    string prefix = invNum?.PREFIX ?? (request.SelectionType == 1 ? "CCN" : "DCN");
                    // A missing row or a null SUFFIX starts at 0, so the first number gets suffix
                    // 1. With prefix DCN and SUFFIX 41, the candidate is DCN42.
                    int suffix = Convert.ToInt32(invNum?.SUFFIX ?? 0) + 1;
                    creditNoteNo = $"{prefix}{suffix}";

                    // Duplicate invoice number guard
                    while (await connection.ExecuteScalarAsync<int>(
                        @"SELECT COUNT(*) FROM audittrans WHERE tranno = @No AND trantype = @Type AND systemtype = 7;",
                        new { No = creditNoteNo, Type = tranType },
                        transaction: transaction) > 0)
                    {
                        // The suffix is stepped past numbers already used by system-type-7 rows of
                        // this tranType. If DCN42 exists the result is DCN43, and the counter is
                        // then stored as 43.
                        suffix++;
                        creditNoteNo = $"{prefix}{suffix}";
                    }

                    // Update invoice number suffix counter sequence
                    await connection.ExecuteAsync(
                        @"UPDATE invoicenumber SET SUFFIX = @Suffix WHERE TRANTYPE = @Key;",
                        new { Suffix = suffix, Key = invNumberKey },
                        transaction: transaction
                    );
                }

                // 3. Insert Credit Note Audit Entry & allocate amounts
                decimal totalCreditIncl = 0m;
                decimal totalCreditVat = 0m;
                decimal totalCreditExcl = 0m;

                foreach (var line in allocatedLines)
                {
                    // Determine VAT rates
                    decimal vatRate = line.VatPerc > 0 ? line.VatPerc : 15.00m; // Default 15.00% if missing
                    // A VatPerc of zero or below falls back to 15 percent, and the credited amount
                    // itself is treated as VAT-inclusive.
                    decimal incl = line.CnAmount;
                    // When the supplied subtotal and VAT do not add up to the credited amount,
                    // the exclusive amount is backed out of the
                    // inclusive one and rounded to cents. At 15%, 1,150.00 becomes 1,150.00 / 1.15
                    // = 1,000.00, and the VAT below is the 150.00 difference, so excl + vat always
                    // equals incl.
                    decimal excl = line.Subtotal > 0 && line.Subtotal + line.VatAmount == incl ? line.Subtotal : Math.Round(incl / (1m + vatRate / 100m), 2);
                    // The supplied VatAmount is kept only when it is positive and completes excl
                    // to incl; otherwise VAT is the remainder. For 100.00 at 15%, excl is 86.96
                    // and vat is 13.04.
                    decimal vat = line.VatAmount > 0 && excl + line.VatAmount == incl ? line.VatAmount : (incl - excl);

                    // These running totals are only reported in the response and the audit log;
                    // nothing writes their sums to the database.
                    totalCreditIncl += incl;
                    totalCreditVat += vat;
                    totalCreditExcl += excl;

                    // Resolve GL code: request first, then companygldetail when the order is linked to washbaytrans
                    string glCode = request.GlCode?.Trim() ?? string.Empty;
                    // A GL code in the request applies to every line. The lookup runs per line
                    // only when that code is blank and the line carries a positive order number.
                    if (string.IsNullOrWhiteSpace(glCode) && line.LoadDieselOrder != null && line.LoadDieselOrder > 0)
                    {
                        var wbLink = await connection.QueryFirstOrDefaultAsync<dynamic>(
                            @"SELECT subcode, horseregno, costgroup FROM washbaytrans WHERE orderno = @OrderNo LIMIT 1;",
                            new { OrderNo = line.LoadDieselOrder.Value },
                            transaction: transaction
                        );

                        // The washbaytrans row only gates this lookup. The code taken comes from a
                        // single companygldetail row with systemtype 7, whatever order the line
                        // belongs to.
                        if (wbLink != null)
                        {
                            // Lookup glcode mapping from companygldetail
                            var glDetail = await connection.QueryFirstOrDefaultAsync<dynamic>(
                                @"SELECT glcode FROM companygldetail WHERE systemtype = 7 LIMIT 1;",
                                transaction: transaction
                            );
                            if (glDetail != null && !string.IsNullOrWhiteSpace(Convert.ToString(glDetail.glcode)))
                            {
                                glCode = Convert.ToString(glDetail.glcode);
                            }
                        }
                    }

                    // Final fallback to the control account if still empty
                    if (string.IsNullOrWhiteSpace(glCode))
                    {
                        // A line that gets no GL code from either source posts to the creditor or
                        // debtor control code, chosen by SelectionType.
                        glCode = request.SelectionType == 1 ? "CRECNTRL" : "DEBCNTRL";
                    }

                    // Record transaction mapping credits & debits
                    decimal crTotal = request.SelectionType == 0 ? incl : 0m; // Credit
                    // Client credit notes carry the amount as a credit and supplier ones as a
                    // debit, the side opposite the invoice amount that was checked, and the other
                    // column is zero.
                    decimal dbTotal = request.SelectionType == 1 ? incl : 0m; // Debit
                    decimal vatTotal = 0m;

                    // One row is written per allocated line, and all of them share creditNoteNo.
                    // LINKEDINVNO and REFPERIOD tie each row to its original invoice. A null
                    // TranNo on a line throws at Trim and ends in the 500 response.
                    await connection.ExecuteAsync(
                        @"
                        INSERT INTO audittrans (
                            TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                            QTY, TOTAL, SUBTOTAL, VATAMOUNT, UNITPRICE,
                            LINKEDINVNO, LOADDIESELORDER, REASON, REASON2,
                            SYSTEMTYPE, ACCOUNTEXPORT, REFPERIOD, FINCODE,
                            CREDITAMOUNT, DEBITAMOUNT
                        ) VALUES (
                            @TranType, @TranNo, @Account, @TranDate, @TranPeriod, @TranUser,
                            @Qty, @Total, @Subtotal, @VatAmount, @UnitPrice,
                            @LinkedInvNo, @LoadDieselOrder, @Reason, @Reason2,
                            7, 'N', @RefPeriod, @FinCode,
                            @CreditAmount, @DebitAmount
                        );",
                        new
                        {
                            TranType = tranType,
                            TranNo = creditNoteNo,
                            Account = request.Account.Trim(),
                            TranDate = request.TranDate,
                            TranPeriod = request.TranPeriod,
                            TranUser = userCode,
                            Qty = line.Qty,
                            Total = incl,
                            Subtotal = excl,
                            VatAmount = vat,
                            UnitPrice = line.UnitPrice,
                            LinkedInvNo = line.TranNo.Trim(),
                            LoadDieselOrder = line.LoadDieselOrder ?? 0,
                            Reason = request.Reason1.Trim(),
                            Reason2 = request.Reason2?.Trim() ?? string.Empty,
                            RefPeriod = line.TranPeriod,
                            FinCode = glCode,
                            CreditAmount = crTotal,
                            DebitAmount = dbTotal,
                            VatTotal = vatTotal
                        },
                        transaction: transaction
                    );

                    // Update original invoice's CNAMOUNT
                    await connection.ExecuteAsync(
                        @"
                        UPDATE audittrans SET
                            CNAMOUNT = COALESCE(CNAMOUNT, 0) + @AllocatedAmount
                        WHERE autono = @AutoNo;",
                        new
                        {
                            AllocatedAmount = incl,
                            AutoNo = line.AutoNo
                        },
                        transaction: transaction
                    );

                    // Invoicing sync: if fully credited, mark washbaytrans as uninvoiced
                    var updatedInv = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        @"SELECT debitamount, creditamount, cnamount FROM audittrans WHERE autono = @AutoNo;",
                        new { AutoNo = line.AutoNo },
                        transaction: transaction
                    );

                    // The invoice is re-read after its CNAMOUNT update, so the comparison uses the
                    // stored total including earlier credit notes. Lines without a positive order
                    // number skip the washbaytrans reset.
                    if (updatedInv != null && line.LoadDieselOrder.HasValue && line.LoadDieselOrder.Value > 0)
                    {
                        decimal origAmount = request.SelectionType == 0
                            ? Convert.ToDecimal(updatedInv.debitamount ?? 0)
                            : Convert.ToDecimal(updatedInv.creditamount ?? 0);
                        decimal currentCn = Convert.ToDecimal(updatedInv.cnamount ?? 0);

                        decimal newBalance = currentCn;

                        // An invoice counts as fully credited once its credited total reaches its
                        // amount. With a debit of 500.00, a cnamount of 500.00 resets the row,
                        // 499.99 does not, and a zero amount never does.
                        if (newBalance >= origAmount && origAmount > 0)
                        {
                            // Fully settled by credit note! Reset washbaytrans invoiced columns
                            if (request.SelectionType == 0)
                            {
                                // Client credits clear the client invoiced flag and number, and
                                // supplier credits clear the supplier ones, on every washbaytrans
                                // row with that order number.
                                await connection.ExecuteAsync(
                                    @"UPDATE washbaytrans SET CINVOICED = 'N', CINVNO = '' WHERE ORDERNO = @OrderNo;",
                                    new { OrderNo = line.LoadDieselOrder!.Value },
                                    transaction: transaction
                                );
                            }
                            else
                            {
                                await connection.ExecuteAsync(
                                    @"UPDATE washbaytrans SET SINVOICED = 'N', SINVNO = '' WHERE ORDERNO = @OrderNo;",
                                    new { OrderNo = line.LoadDieselOrder!.Value },
                                    transaction: transaction
                                );
                            }
                        }
                    }
                }

                // 4. Commit Database Transaction
                transaction.Commit();

                // 5. Write System Audit Log
                await _auditService.LogAsync(
                    entityName: "washbay_credit_note",
                    entityId: creditNoteNo,
                    action: "CREATE_WASHBAY_CREDIT_NOTE",
                    httpContext: HttpContext,
                    preChangeValues: null,
                    postChangeValues: null,
                    details: $"Created Washbay Credit Note #{creditNoteNo} for account {request.Account} totaling R {totalCreditIncl:F2} across {allocatedLines.Count} line(s)"
                );

                // subtotal and vatAmount are sums of each line's own rounded figures, so together
                // they equal totalAmount.
                return Ok(new
                {
                    success = true,
                    creditNoteNo,
                    totalAmount = totalCreditIncl,
                    vatAmount = totalCreditVat,
                    subtotal = totalCreditExcl,
                    linesCount = allocatedLines.Count,
                    message = $"Credit Note {creditNoteNo} processed successfully."
                });
            }
            catch (Exception ex)
            {
                // Any exception in the try block, whether from SQL or from converting the dynamic
                // columns, returns 500 with its message. Leaving the using scopes disposes the
                // uncommitted transaction and the connection.
                return StatusCode(500, new
                {
                    message = "Failed to process credit note",
                    details = ex.Message
                });
            }
        }
    }
}
