/*
 * Records an upfront amount on a receipt as two rows written inside the caller's open transaction:
 * a ledger row in unalltrans and an audit row in recpayaudit. The nested scope class holds the
 * receipt number, date, period, user and bank code, so each call supplies only the amount,
 * account, system type and ledger side. Commit or rollback stays with whoever owns the
 * transaction.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class CustomerReceiptsController : ControllerBase
    {
        private sealed partial class UpfrontPostingScope(IDbConnection conn, IDbTransaction tran, string receiptNo, DateTime receiptDate, int period, string userCode, string bankCode)
        {
            /// <summary>
            /// Writes nothing when the rounded amount or the account is unusable; otherwise writes
            /// both rows in a fixed order on the same transaction.
            /// </summary>
            internal async Task PostUpfrontEntryAsync(decimal upfrontAmt, string accountCode, int sysType, string ledgerSide)
            {
                // Rounding happens before the threshold test, so 0.004 becomes 0.00 and is
                // skipped, while 150.456 is posted as 150.46.
                decimal amt = Math.Round(upfrontAmt, 2);
                string acc = (accountCode ?? "").Trim();
                // Zero, negative and sub-cent amounts, and null or blank accounts, return without
                // touching the database.
                if (amt <= 0.005m || string.IsNullOrEmpty(acc))
                {
                    return;
                }

                // Any ledger side other than a case-insensitive "CREDITOR", including null, is
                // treated as the "DE" side.
                bool isCred = string.Equals(ledgerSide, "CREDITOR", StringComparison.OrdinalIgnoreCase);
                string uTranType = isCred ? "CE" : "DE";
                // For "creditor" with 150.46, the unalltrans row gets debit 150.46 and credit
                // 0.00; a "DE" post is the reverse.
                decimal debitAmount = isCred ? amt : 0.00m;
                decimal creditAmount = isCred ? 0.00m : amt;

                // SUBTOTAL and UNITPRICE both carry the full amount, with quantity 1 and zero VAT.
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
                            CURRENT_DATE(), 'N', 0, @BankAccount
                        );", new
                {
                    TranType = uTranType,
                    TranNo = receiptNo,
                    Account = acc,
                    TranDate = receiptDate,
                    TranPeriod = period,
                    DebitAmount = debitAmount,
                    CreditAmount = creditAmount,
                    SubTotal = amt,
                    SystemType = sysType,
                    TranUser = userCode,
                    BankAccount = bankCode
                }, tran);

                // The audit row puts the amount on the opposite side from the ledger row, so the
                // creditor example logs credit 150.46 here. It has an empty invoice number,
                // allocate type 'U', and the same period as both period and reference period.
                await conn.ExecuteAsync(@"
                        INSERT INTO recpayaudit (
                            receiptno, accountno, invoiceno, systemtype,
                            debitamount, creditamount, caccount_Export,
                            trantype, trandate, tranperiod, refperiod, allocatetype
                        ) VALUES (
                            @ReceiptNo, @AccountNo, '', @SystemType,
                            @DebitAmount, @CreditAmount, 'N',
                            @TranType, @TranDate, @TranPeriod, @TranPeriod, 'U'
                        );", new
                {
                    ReceiptNo = receiptNo,
                    AccountNo = acc,
                    SystemType = sysType,
                    DebitAmount = isCred ? 0.00m : amt,
                    CreditAmount = isCred ? amt : 0.00m,
                    TranType = uTranType,
                    TranDate = receiptDate,
                    TranPeriod = period
                }, tran);
            }
        }
    }
}
