/*
 * Posts the allocations of a customer or creditor receipt against existing invoices, inside a
 * transaction the caller has already opened on the connection. For each draft line it locks the
 * invoice row in audittrans and works out the invoice's type, account, period and original total.
 * It then writes an audittrans entry and a matching recpayaudit row for each of payment,
 * settlement discount and write-off that is at least one cent. Finally it rolls the amounts into
 * the invoice's cumulative columns and balance, and mirrors the new balance into
 * loadcons/multiloadinvoices or dieseltrans according to the invoice's system type.
 */
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Repositories;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class CustomerReceiptsController : ControllerBase
{
    /// <summary>
    /// Returns postedLinesCount plus the number of lines that produced a payment entry. Every
    /// statement runs on tran, so the caller decides whether all the lines commit or roll back
    /// together. An empty list writes nothing and returns the incoming count unchanged.
    /// </summary>
    private async Task<int> SaveDraftLinesAsync(
        MySqlConnection conn, MySqlTransaction tran,
        List<SaveDraftLineDto> lines,
        string receiptNo, DateTime receiptDate, int period,
        string userCode, string bankCode,
        int defaultSysType, string fallbackAccount, int postedLinesCount)
    {
        foreach (var line in lines)
        {
            // FOR UPDATE locks the invoice row until the transaction ends, so another receipt for
            // the same invoice waits instead of reading a balance that is about to change.
            // COALESCE turns null amounts into 0 and a null system type into defaultSysType, so
            // the C# fallbacks below mostly apply only when the SQL itself yields null.
            var inv = await conn.QueryFirstOrDefaultAsync<dynamic>("""
                        SELECT AUTONO, TRIM(TRANNO) AS TranNo, UPPER(TRIM(TRANTYPE)) AS TranType,
                               TRIM(ACCOUNT) AS Account, TRANDATE AS TranDate,
                               COALESCE(TRANPERIOD, 0) AS TranPeriod, COALESCE(SYSTEMTYPE, @DefSys) AS SystemType,
                               COALESCE(LOADDIESELORDER, 0) AS LoadDieselOrder,
                               COALESCE(DEBITAMOUNT, 0) AS DebitAmount, COALESCE(CREDITAMOUNT, 0) AS CreditAmount,
                               COALESCE(SUBTOTAL, 0) AS Subtotal, COALESCE(VATAMOUNT, 0) AS VatAmount,
                               COALESCE(PAYAMOUNT, 0) AS PayAmount, COALESCE(DISCAMOUNT, 0) AS DiscAmount,
                               COALESCE(WRITEOFF, 0) AS WriteOff, COALESCE(CNAMOUNT, 0) AS CnAmount,
                               BALANCEDUE AS BalanceDue
                        FROM audittrans
                        WHERE AUTONO = @AutoNo
                        FOR UPDATE;
                        """, new { line.AutoNo, DefSys = defaultSysType }, tran);

            // An AutoNo with no matching row is skipped silently: it gets no entries, no balance
            // update and no count.
            if (inv is null) continue;

            // The invoice's own values win over the draft line and the caller's fallbacks, which
            // are used only when a column comes back null.
            string invNo = Convert.ToString(inv.TranNo ?? line.InvoiceNo).Trim();
            string invTranType = Convert.ToString(inv.TranType ?? "DI").Trim().ToUpperInvariant();
            string invAccount = Convert.ToString(inv.Account ?? fallbackAccount).Trim();
            int invSysType = Convert.ToInt32((object?)inv.SystemType ?? defaultSysType);
            int invOrderNo = Convert.ToInt32((object?)inv.LoadDieselOrder ?? 0);
            int invRefPeriod = Convert.ToInt32((object?)inv.TranPeriod ?? 0);
            // With no stored period, one is derived from the transaction date as year times 100
            // plus month, so month 7 gives a value ending in 07. If the date is also null,
            // RefPeriod stays 0.
            if (invRefPeriod <= 0 && inv.TranDate != null)
            {
                DateTime d = Convert.ToDateTime(inv.TranDate);
                invRefPeriod = d.Year * 100 + d.Month;
            }

            // CI and CD are creditor invoices; every other type, including the "DI" fallback, is
            // handled on the debtor side.
            bool isCreditorInvoice = invTranType == "CI" || invTranType == "CD";
            decimal invDebit    = Convert.ToDecimal((object?)inv.DebitAmount  ?? 0);
            decimal invCredit   = Convert.ToDecimal((object?)inv.CreditAmount ?? 0);
            decimal invSubtotal = Convert.ToDecimal((object?)inv.Subtotal     ?? 0);
            decimal invVat      = Convert.ToDecimal((object?)inv.VatAmount    ?? 0);
            // The original total is the net of the invoice's natural side, or subtotal plus VAT
            // when that side is zero. A debtor invoice with debit 1150 and credit 0 gives 1150.
            // With debit 0, subtotal 1000 and VAT 150, it also gives 1150.
            decimal origTotal = isCreditorInvoice
                ? (invCredit != 0 ? invCredit - invDebit : invSubtotal + invVat)
                : (invDebit != 0 ? invDebit - invCredit : invSubtotal + invVat);

            decimal oldPay  = Convert.ToDecimal((object?)inv.PayAmount  ?? 0);
            decimal oldDisc = Convert.ToDecimal((object?)inv.DiscAmount ?? 0);
            decimal oldWo   = Convert.ToDecimal((object?)inv.WriteOff   ?? 0);
            decimal oldCn   = Convert.ToDecimal((object?)inv.CnAmount   ?? 0);

            // Negative amounts are clamped to 0 before rounding to two places. Math.Round uses
            // banker's rounding here, so 0.125 becomes 0.12.
            decimal pay  = Math.Round(Math.Max(0, line.PayAmount),      2);
            decimal disc = Math.Round(Math.Max(0, line.DiscountAmount), 2);
            decimal wo   = Math.Round(Math.Max(0, line.WriteOffAmount), 2);

            // After rounding, the 0.005 threshold means "at least one cent". A zero payment skips
            // both inserts and the counter.
            if (pay > 0.005m)
            {
                // A creditor payment is booked as a CE debit with the fixed "*CL*" fin code. A
                // debtor payment is booked as a DE credit carrying the receipt's bank code.
                string entryTranType = isCreditorInvoice ? "CE" : "DE";
                decimal entryDebit = isCreditorInvoice ? pay : 0.00m;
                decimal entryCredit = isCreditorInvoice ? 0.00m : pay;
                string entryBankCode = isCreditorInvoice ? "*CL*" : bankCode;

                // Links the payment to the invoice through LINKEDINVNO, order number and
                // RefPeriod. SUBTOTAL and UNITPRICE both hold the payment amount, with QTY 1 and
                // no VAT.
                await conn.ExecuteAsync("""
                            INSERT INTO audittrans (
                                TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                                DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                                LINKEDINVNO, LOADDIESELORDER, REASON, SYSTEMTYPE, SYSTEMDATETIME,
                                CACCOUNT_EXPORT, FULLPAID, REFPERIOD, FINCODE
                            ) VALUES (
                                @TranType, @TranNo, @Account, @TranDate, @TranPeriod, @TranUser,
                                @DebitAmount, @CreditAmount, @SubTotal, 0.00, 1.0000, @UnitPrice,
                                @LinkedInvNo, @OrderNo, '', @SystemType, NOW(),
                                'N', 'N', @RefPeriod, @FinCode
                            );
                            """, new
                {
                    TranType = entryTranType, TranNo = receiptNo, Account = invAccount,
                    TranDate = receiptDate, TranPeriod = period, TranUser = userCode,
                    DebitAmount = entryDebit, CreditAmount = entryCredit,
                    SubTotal = pay, UnitPrice = pay, LinkedInvNo = invNo,
                    OrderNo = invOrderNo, SystemType = invSysType, RefPeriod = invRefPeriod, FinCode = entryBankCode,
                }, tran);

                // The recpayaudit row carries the amount on the side opposite to the audittrans
                // entry: a debtor payment is credited in audittrans but debited here, and a
                // creditor payment the reverse. allocatetype 'A' is fixed for every row this
                // method writes.
                await conn.ExecuteAsync("""
                            INSERT INTO recpayaudit (
                                receiptno, accountno, invoiceno, systemtype,
                                debitamount, creditamount, caccount_Export,
                                trantype, trandate, tranperiod, refperiod, allocatetype
                            ) VALUES (
                                @ReceiptNo, @AccountNo, @InvoiceNo, @SystemType,
                                @DebitAmount, @CreditAmount, 'N',
                                @TranType, @TranDate, @TranPeriod, @RefPeriod, 'A'
                            );
                            """, new
                {
                    ReceiptNo = receiptNo, AccountNo = invAccount, InvoiceNo = invNo,
                    SystemType = invSysType,
                    DebitAmount = isCreditorInvoice ? 0.00m : pay,
                    CreditAmount = isCreditorInvoice ? pay : 0.00m,
                    TranType = entryTranType, TranDate = receiptDate,
                    TranPeriod = period, RefPeriod = invRefPeriod,
                }, tran);

                // Only payment allocations are counted. Discounts and write-offs add rows without
                // changing the returned number.
                postedLinesCount++;
            }

            // A settlement discount is always booked as a DZ credit with the bank code, whatever
            // the invoice side, and its recpayaudit row puts the amount in the debit column.
            if (disc > 0.005m)
            {
                await conn.ExecuteAsync("""
                            INSERT INTO audittrans (
                                TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                                DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                                LINKEDINVNO, LOADDIESELORDER, REASON, SYSTEMTYPE, SYSTEMDATETIME,
                                CACCOUNT_EXPORT, FULLPAID, REFPERIOD, FINCODE
                            ) VALUES (
                                'DZ', @TranNo, @Account, @TranDate, @TranPeriod, @TranUser,
                                0.00, @Disc, @Disc, 0.00, 1.0000, @Disc,
                                @LinkedInvNo, @OrderNo, 'Settlement Discount', @SystemType, NOW(),
                                'N', 'N', @RefPeriod, @FinCode
                            );
                            """, new
                {
                    TranNo = receiptNo, Account = invAccount, TranDate = receiptDate,
                    TranPeriod = period, TranUser = userCode, Disc = disc,
                    LinkedInvNo = invNo, OrderNo = invOrderNo,
                    SystemType = invSysType, RefPeriod = invRefPeriod,
                    FinCode = bankCode,
                }, tran);

                await conn.ExecuteAsync("""
                            INSERT INTO recpayaudit (
                                receiptno, accountno, invoiceno, systemtype,
                                debitamount, creditamount, caccount_Export,
                                trantype, trandate, tranperiod, refperiod, allocatetype
                            ) VALUES (
                                @ReceiptNo, @AccountNo, @InvoiceNo, @SystemType,
                                @Disc, 0.00, 'N',
                                'DZ', @TranDate, @TranPeriod, @RefPeriod, 'A'
                            );
                            """, new
                {
                    ReceiptNo = receiptNo, AccountNo = invAccount, InvoiceNo = invNo,
                    SystemType = invSysType, Disc = disc,
                    TranDate = receiptDate, TranPeriod = period, RefPeriod = invRefPeriod,
                }, tran);
            }

            // A write-off follows the same pattern as the discount but uses type DB and the reason
            // 'Write-Off'.
            if (wo > 0.005m)
            {
                await conn.ExecuteAsync("""
                            INSERT INTO audittrans (
                                TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                                DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                                LINKEDINVNO, LOADDIESELORDER, REASON, SYSTEMTYPE, SYSTEMDATETIME,
                                CACCOUNT_EXPORT, FULLPAID, REFPERIOD, FINCODE
                            ) VALUES (
                                'DB', @TranNo, @Account, @TranDate, @TranPeriod, @TranUser,
                                0.00, @Wo, @Wo, 0.00, 1.0000, @Wo,
                                @LinkedInvNo, @OrderNo, 'Write-Off', @SystemType, NOW(),
                                'N', 'N', @RefPeriod, @FinCode
                            );
                            """, new
                {
                    TranNo = receiptNo, Account = invAccount, TranDate = receiptDate,
                    TranPeriod = period, TranUser = userCode, Wo = wo,
                    LinkedInvNo = invNo, OrderNo = invOrderNo,
                    SystemType = invSysType, RefPeriod = invRefPeriod,
                    FinCode = bankCode,
                }, tran);

                await conn.ExecuteAsync("""
                            INSERT INTO recpayaudit (
                                receiptno, accountno, invoiceno, systemtype,
                                debitamount, creditamount, caccount_Export,
                                trantype, trandate, tranperiod, refperiod, allocatetype
                            ) VALUES (
                                @ReceiptNo, @AccountNo, @InvoiceNo, @SystemType,
                                @Wo, 0.00, 'N',
                                'DB', @TranDate, @TranPeriod, @RefPeriod, 'A'
                            );
                            """, new
                {
                    ReceiptNo = receiptNo, AccountNo = invAccount, InvoiceNo = invNo,
                    SystemType = invSysType, Wo = wo,
                    TranDate = receiptDate, TranPeriod = period, RefPeriod = invRefPeriod,
                }, tran);
            }

            // The new cumulative figures add this receipt's amounts to those already on the
            // invoice. Credit-note amounts are read but never changed.
            decimal newPay  = Math.Round(oldPay  + pay,  2);
            decimal newDisc = Math.Round(oldDisc + disc, 2);
            decimal newWo   = Math.Round(oldWo   + wo,   2);
            // A stored balance above half a cent is trusted as it stands. Otherwise, including
            // when it is stored as 0, the balance is rebuilt from the original total less all
            // earlier allocations and credit notes, floored at 0.
            decimal oldBalForCalc = (inv.BalanceDue != null && Convert.ToDecimal(inv.BalanceDue) > 0.005m)
                ? Convert.ToDecimal(inv.BalanceDue)
                : Math.Max(0, origTotal - oldPay - oldDisc - oldWo - oldCn);
            // For example, a balance of 500 with pay 300, discount 20 and write-off 0 gives 180,
            // so FullPaid is "N". Paying 500 gives 0 and "Y". Overpaying is floored at 0 rather
            // than going negative.
            decimal newBal    = Math.Max(0, Math.Round(oldBalForCalc - pay - disc - wo, 2));
            string  fullPaid  = newBal <= 0.005m ? "Y" : "N";

            // The T-prefixed working columns are reset to 0, except TBALANCEDUE, which is kept
            // equal to the new balance.
            await conn.ExecuteAsync("""
                        UPDATE audittrans
                        SET PAYAMOUNT = @NewPay,
                            DISCAMOUNT = @NewDisc,
                            WRITEOFF = @NewWo,
                            BALANCEDUE = @NewBal,
                            TPAYAMOUNT = 0.00,
                            TDISCAMOUNT = 0.00,
                            TWRITEOFF = 0.00,
                            TBALANCEDUE = @NewBal,
                            FULLPAID = @FullPaid
                        WHERE AUTONO = @AutoNo;
                        """, new { NewPay = newPay, NewDisc = newDisc, NewWo = newWo, NewBal = newBal,
                                   FullPaid = fullPaid, AutoNo = line.AutoNo }, tran);

            // The related tables are matched by trimmed invoice number, so this step is skipped
            // when the invoice number is empty. System types other than 1 and 2 update only
            // audittrans.
            if (invSysType == 1 && !string.IsNullOrEmpty(invNo))
            {
                // System 1: Load order invoices relate to loadcons and multiloadinvoices (no BALANCEDUE on loadcons).
                await conn.ExecuteAsync("""
                            UPDATE loadcons
                            SET CPAYMENT = CASE WHEN @FullPaid = 'Y' THEN CINVTOTAL ELSE COALESCE(CPAYMENT, 0) + @Pay END,
                                CTPAYMENT = 0.00,
                                CAMOUNTDUE = CASE WHEN @FullPaid = 'Y' THEN 0.00 ELSE GREATEST(0, COALESCE(CAMOUNTDUE, CINVTOTAL) - @Pay - @Disc - @Wo) END,
                                CTPAYMENTDUE = CASE WHEN @FullPaid = 'Y' THEN 0.00 ELSE GREATEST(0, COALESCE(CAMOUNTDUE, CINVTOTAL) - @Pay - @Disc - @Wo) END,
                                CINVDISCOUNT = COALESCE(CINVDISCOUNT, 0) + @Disc,
                                CPAYED = @FullPaid,
                                FULLPAID = @FullPaid,
                                CPAYDATE = @PayDate
                            WHERE TRIM(CINVOICENO) = @InvNo;
                            """, new { FullPaid = fullPaid, Pay = pay, Disc = disc, Wo = wo, PayDate = receiptDate, InvNo = invNo }, tran);

                // Here the balance is copied from the audittrans calculation. In the loadcons
                // update above, the balance is instead worked out from loadcons' own amount due,
                // or its invoice total when that is null, minus pay, discount and write-off. When
                // the invoice is fully paid, loadcons payment is set to the full invoice total.
                await conn.ExecuteAsync("""
                            UPDATE multiloadinvoices
                            SET PAYEDAMOUNT = COALESCE(PAYEDAMOUNT, 0) + @Pay,
                                CTPAYMENT = 0.00,
                                BALANCEDUE = @NewBal,
                                CTPAYBALANCE = @NewBal,
                                CPAYED = @FullPaid,
                                PAYEDDATE = @PayDate
                            WHERE TRIM(INVOICENO) = @InvNo;
                            """, new { Pay = pay, NewBal = newBal, FullPaid = fullPaid, PayDate = receiptDate, InvNo = invNo }, tran);
            }
            else if (invSysType == 2 && !string.IsNullOrEmpty(invNo))
            {
                // System 2: Diesel invoices relate to dieseltrans. Creditor invoices (CI/CD) use S* columns.
                if (isCreditorInvoice)
                {
                    // Creditor rows are matched on CRE_INVNO, or on the order number when it is
                    // positive. The @OrdNo > 0 guard stops an order number of 0 from matching
                    // every row that has no order.
                    await conn.ExecuteAsync("""
                                UPDATE dieseltrans
                                SET SPAIDAMOUNT = COALESCE(SPAIDAMOUNT, 0) + @Pay,
                                    STPAIDAMOUNT = 0.00,
                                    SINVOICEBALANCE = @NewBal,
                                    STINVOICEBALANCE = @NewBal
                                WHERE TRIM(CRE_INVNO) = @InvNo OR (ODERNO = @OrdNo AND @OrdNo > 0);
                                """, new { Pay = pay, NewBal = newBal, InvNo = invNo, OrdNo = invOrderNo }, tran);
                }
                else
                {
                    // Debtor rows are matched on INVOICENUMBER, with the same order-number
                    // alternative, and the C-prefixed paid and balance columns are updated.
                    await conn.ExecuteAsync("""
                                UPDATE dieseltrans
                                SET CPAIDAMOUNT = COALESCE(CPAIDAMOUNT, 0) + @Pay,
                                    CTPAIDAMOUNT = 0.00,
                                    CINVOICEBALANCE = @NewBal,
                                    CTINVOICEBALANCE = @NewBal
                                WHERE TRIM(INVOICENUMBER) = @InvNo OR (ODERNO = @OrdNo AND @OrdNo > 0);
                                """, new { Pay = pay, NewBal = newBal, InvNo = invNo, OrdNo = invOrderNo }, tran);
                }
            }
        }

        // The count is returned to the caller; the transaction is not committed here.
        return postedLinesCount;
    }
}
