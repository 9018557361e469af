/*
 * Mirrors a washbay order's customer invoice into the audit ledger. It reads the order together
 * with its truck's cost group and stops if the order is missing or cancelled. Only when the order
 * is marked invoiced and has an invoice number does it write or refresh one 'DI' header row in
 * audittrans, keyed by order number and system type 7. It then upserts detail lines for debtor
 * control, output VAT and, when a GL code resolves, that code. ResolveWashbayGlCodeAsync and
 * UpsertWashbayAuditTransDetailAsync come from the same partial class.
 */
using Dapper;
using System.Data;

namespace JALRODEX.Terminal.Data;

public partial class CloudRepository
{
    /// <summary>
    /// orderNo selects the washbaytrans row, and userCode becomes TRANUSER on the header row.
    /// </summary>
    private static async Task SyncWashbayAuditTransAsync(IDbConnection conn, int orderNo, string userCode)
    {
        // Any exception ends the sync silently, so the caller never learns of it, and rows written
        // before the failure stay in place.
        try
        {
            // The LEFT JOIN keeps an order whose HORSEREGNO matches no truck; costgroup is then
            // null. LIMIT 1 takes a single row if the order number repeats.
            var order = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT dt.*, ti.costgroup
                FROM washbaytrans dt
                LEFT JOIN truckinfo ti ON ti.registrationo = dt.HORSEREGNO
                WHERE dt.ORDERNO = @OrderNo
                LIMIT 1;", new { OrderNo = orderNo });

            if (order == null) return;

            // A null flag counts as "N". Trimming and upper-casing mean " y" also counts as
            // cancelled.
            string cancelOrder = Convert.ToString(order.CANCELORDER ?? "N").Trim().ToUpperInvariant();
            if (cancelOrder == "Y") return;

            string subcode = Convert.ToString(order.SUBCODE ?? "").Trim();
            // A blank, "999999" or "0" subcode books the invoice to account 999999 with contType
            // 1. Any other subcode is used as the account, with contType 2.
            bool overrideAcct = string.IsNullOrWhiteSpace(subcode) || subcode == "999999" || subcode == "0";
            int contType = (overrideAcct) ? 1 : 2;

            // An order with no matching truck or no cost group gets costId 0.
            int costId = order.costgroup != null ? Convert.ToInt32(order.costgroup) : 0;
            string horseRegNo = Convert.ToString(order.HORSEREGNO ?? "").Trim();

            // A blank user becomes STWASH, and a 20-character code keeps only its first 15
            // characters.
            string shortUser = string.IsNullOrWhiteSpace(userCode) ? "STWASH" : (userCode.Length > 15 ? userCode.Substring(0, 15) : userCode);

            string cInvoiced = Convert.ToString(order.CINVOICED ?? "N").Trim().ToUpperInvariant();
            string cinvNo = Convert.ToString(order.CINVNO ?? "").Trim();

            // Both conditions must hold; an uninvoiced order, or one with a blank invoice number,
            // writes nothing.
            if (cInvoiced == "Y" && !string.IsNullOrWhiteSpace(cinvNo))
            {
                DateTime cDate = order.CINVDATE != null ? Convert.ToDateTime(order.CINVDATE) : DateTime.Today;
                // A missing or non-positive period is built as year*100+month, so year 2024 and
                // month 3 give 202403.
                int cPeriod = order.CINVPERIOD != null && Convert.ToInt32(order.CINVPERIOD) > 0
                    ? Convert.ToInt32(order.CINVPERIOD)
                    : cDate.Year * 100 + cDate.Month;

                // The exclusive amount falls back through AMOUNT, then DEPOTPRICE, then 0.
                decimal cExcl = Convert.ToDecimal(order.CINVEXCL ?? order.AMOUNT ?? order.DEPOTPRICE ?? 0m);
                decimal cVat = Convert.ToDecimal(order.CINVVAT ?? 0m);
                // Without CINVINCL the inclusive amount is derived, e.g. 100 + 15 = 115.
                decimal cIncl = Convert.ToDecimal(order.CINVINCL ?? (cExcl + cVat));

                string cAccount = overrideAcct ? "999999" : subcode;
                // The result may be empty. It then neither overwrites FINCODE nor produces a GL
                // detail line.
                string diFinCode = await ResolveWashbayGlCodeAsync(conn, 1, contType, costId, horseRegNo);

                // Finding the newest DI row for this order lets a re-run update it instead of
                // inserting a duplicate. If several rows exist, only the highest AUTONO is
                // touched.
                dynamic existingDitrans = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT AUTONO
                    FROM audittrans
                    WHERE LOADDIESELORDER = @OrderNo
                      AND SYSTEMTYPE = 7
                      AND TRANTYPE = 'DI'
                    ORDER BY AUTONO DESC
                    LIMIT 1;", new { OrderNo = orderNo });

                // On update, the CASE keeps the stored FINCODE whenever the resolved code is
                // empty. On insert, the many fixed columns get their zero, 'N', -1 or empty
                // defaults.
                if (existingDitrans != null)
                    await conn.ExecuteAsync(@"
                        UPDATE audittrans SET
                            TRANNO = @TranNo,
                            ACCOUNT = @Account,
                            TRANDATE = @TranDate,
                            TRANPERIOD = @TranPeriod,
                            TRANUSER = @TranUser,
                            DEBITAMOUNT = @DebitAmount,
                            CREDITAMOUNT = 0.00,
                            SUBTOTAL = @SubTotal,
                            VATAMOUNT = @VatAmount,
                            QTY = 1,
                            UNITPRICE = @UnitPrice,
                            TQTY = 1,
                            TUNITPRICE = @UnitPrice,
                            FINCODE = CASE WHEN @FinCode <> '' THEN @FinCode ELSE FINCODE END
                        WHERE AUTONO = @AutoNo;",
                        new
                        {
                            AutoNo = (long)existingDitrans.AUTONO,
                            TranNo = cinvNo,
                            Account = cAccount,
                            TranDate = cDate,
                            TranPeriod = cPeriod,
                            TranUser = shortUser,
                            DebitAmount = cIncl,
                            SubTotal = cExcl,
                            VatAmount = cVat,
                            UnitPrice = cExcl,
                            FinCode = diFinCode
                        });
                else
                    await conn.ExecuteAsync(@"
                        INSERT INTO audittrans (
                            TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                            DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                            LINKEDINVNO, LOADDIESELORDER, REASON, SYSTEMTYPE, SYSTEMDATETIME,
                            CACCOUNT_EXPORT, BATCHNO_EXPORT, CNAMOUNT, PAYAMOUNT, DISCAMOUNT,
                            TPAYAMOUNT, TDISCAMOUNT, WRITEOFF, TWRITEOFF, REMITTANCENO, FULLPAID,
                            REASON2, REFPERIOD, DNAMOUNT, SENDTOCLIENT, EXPORTERROR, PEREF, FINCODE,
                            TCNAMOUNT, TDNAMOUNT, TQTY, TUNITPRICE
                        ) VALUES (
                            'DI', @TranNo, @Account, @TranDate, @TranPeriod, @TranUser,
                            @DebitAmount, 0.00, @SubTotal, @VatAmount, 1, @UnitPrice,
                            '', @OrderNo, 'WASHBAY CUSTOMER INVOICE', 7, NOW(),
                            'N', -1, 0, 0, 0,
                            0, 0, 0, 0, -1, 'N',
                            '', 0, 0, 'N', 'N', '', @FinCode,
                            0, 0, 1, @UnitPrice
                        );",
                        new
                        {
                            TranNo = cinvNo,
                            Account = cAccount,
                            TranDate = cDate,
                            TranPeriod = cPeriod,
                            TranUser = shortUser,
                            DebitAmount = cIncl,
                            SubTotal = cExcl,
                            VatAmount = cVat,
                            UnitPrice = cExcl,
                            OrderNo = orderNo,
                            FinCode = diFinCode
                        });

                // DEBCONTROL gets the inclusive amount in the first amount slot, while VATOUT and
                // the GL code get VAT and the exclusive amount in the second slot. The slots
                // balance: 115 against 15 + 100.
                await UpsertWashbayAuditTransDetailAsync(conn, "DI", cinvNo, "DEBCONTROL", cIncl, 0m, 1m, 7);
                await UpsertWashbayAuditTransDetailAsync(conn, "DI", cinvNo, "VATOUT", 0m, cVat, 1m, 7);
                // When no GL code resolves, the exclusive amount gets no detail line.
                if (!string.IsNullOrWhiteSpace(diFinCode))
                    await UpsertWashbayAuditTransDetailAsync(conn, "DI", cinvNo, diFinCode, 0m, cExcl, 1m, 7);
            }
        }
        catch
        {
        }
    }
}
