/*
 * Keeps the audittrans rows for one washbay order in step with that order. It reads the order from
 * washbaytrans, joined to its depot's supplier fields. It then handles the customer side (DI) and
 * the supplier side (CI) in that order. For each side it updates the latest matching audittrans
 * row, inserts a new one, or deletes the order's rows of that type, and after an upsert it writes
 * the detail row through UpsertWashbayAuditTransDetailAsync. Every query shares the caller's
 * connection and optional transaction.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class WashbaysController : ControllerBase
{
    /// <summary>
    /// Writes userCode into TRANUSER on every upserted row. When tran is null each statement runs
    /// on its own, so a failure partway through leaves the earlier DI work in place.
    /// </summary>
    public static async Task SyncWashbayAuditTransAsync(IDbConnection connection, int orderNo, string userCode, IDbTransaction? tran = null)
    {
        // Any exception from a query or conversion jumps to the catch below, skipping every later
        // step, including the whole CI section if the DI step fails.
        try
        {
            // Not every database has the tfn_supplier column on washbay_depots, so the select only
            // reads it when the column set contains it; otherwise it selects an empty literal so
            // the query still runs.
            var colSet = await GetWashbayDepotsColumnsAsync(connection, tran);
            var tfnExpr = colSet.Contains("tfn_supplier") ? "COALESCE(d.tfn_supplier, '')" : "''";
            // The COALESCE chains give defaults before any C# logic runs. Customer ex-VAT falls
            // back to AMOUNT then DEPOTPRICE, supplier ex-VAT to ORDERCOSTPRICE then DEPOTPRICE,
            // and VAT percentages default to 15. The LEFT JOIN keeps orders whose depot row is
            // missing, with supplier fields as ''. Only the two fixed expressions are
            // interpolated; the order number is bound as a parameter.
            var order = await connection.QueryFirstOrDefaultAsync<dynamic>(
                $@"
                    SELECT 
                        dt.ORDERNO,
                        dt.ORDERDATE,
                        COALESCE(dt.CANCELORDER, 'N') AS CANCELORDER,
                        COALESCE(dt.CINVOICED, 'N') AS CINVOICED,
                        COALESCE(dt.CINVNO, '') AS CINVNO,
                        dt.CINVDATE,
                        dt.CINVPERIOD,
                        COALESCE(dt.CINVEXCL, dt.AMOUNT, dt.DEPOTPRICE, 0.00) AS CINVEXCL,
                        COALESCE(dt.CINVVAT, 0.00) AS CINVVAT,
                        COALESCE(dt.CINVINCL, 0.00) AS CINVINCL,
                        COALESCE(dt.CVATPERC, 15.00) AS CVATPERC,
                        COALESCE(dt.SUBCODE, '') AS SUBCODE,
                        COALESCE(dt.SINVOICED, 'N') AS SINVOICED,
                        COALESCE(dt.SINVNO, '') AS SINVNO,
                        dt.SINVDATE,
                        dt.SINVPERIOD,
                        COALESCE(dt.SINVEXCL, dt.ORDERCOSTPRICE, dt.DEPOTPRICE, 0.00) AS SINVEXCL,
                        COALESCE(dt.SINVVAT, 0.00) AS SINVVAT,
                        COALESCE(dt.SINVINCL, 0.00) AS SINVINCL,
                        COALESCE(dt.SVATPERC, 15.00) AS SVATPERC,
                        COALESCE(dt.SUPPLIERCODE, '') AS SUPPLIERCODE,
                        COALESCE(dt.COSTGROUP, 0) AS COSTGROUP,
                        COALESCE(dt.HORSEREGNO, '') AS HORSEREGNO,
                        {tfnExpr} AS tfn_supplier,
                        COALESCE(d.st_supplier, '') AS st_supplier
                    FROM washbaytrans dt
                    LEFT JOIN washbay_depots d ON d.DEPOTCODE = dt.DEPOTCODE
                    WHERE dt.ORDERNO = @OrderNo LIMIT 1;",
                new { OrderNo = orderNo }, tran);

            // An unknown order number returns without touching audittrans, so no stale DI or CI
            // rows are removed either.
            if (order == null) return;

            // Only "Y" in any case counts as cancelled; null was already turned into 'N' by the
            // query.
            bool isCancelled = string.Equals(Convert.ToString(order.CANCELORDER), "Y", StringComparison.OrdinalIgnoreCase);
            // The order date is only the fallback for a missing invoice date; a null one becomes
            // today.
            DateTime orderDate = order.ORDERDATE == null ? DateTime.Today : Convert.ToDateTime(order.ORDERDATE);
            int costGroup = order.COSTGROUP == null ? 0 : Convert.ToInt32(order.COSTGROUP);
            string horseRegNo = Convert.ToString(order.HORSEREGNO ?? "").Trim();

            // --- 1. Customer Invoice (DI) ---
            string until = Convert.ToString(order.CINVOICED).ToUpper().Trim();
            // An invoice number of "0" is treated as no number, which matters for the own-fleet
            // test and the invoice-number match below.
            string cinvNo = Convert.ToString(order.CINVNO).Trim();
            if (cinvNo == "0") cinvNo = "";

            string subCode = Convert.ToString(order.SUBCODE).Trim();
            // A blank, "999999" or "0" sub-account is treated as the own fleet (fleetType 1);
            // any other value is fleetType 2. The fleet type picks the GL code.
            bool isOwnFleet = string.IsNullOrWhiteSpace(subCode) || string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase) || string.Equals(subCode, "0", StringComparison.OrdinalIgnoreCase);
            int fleetType = isOwnFleet ? 1 : 2;

            // Own-fleet orders only get a DI once they carry a customer invoice number; other
            // fleets can post on the invoiced flag alone. A cancelled order always loses its DI.
            if (!isCancelled && (!isOwnFleet || !string.IsNullOrWhiteSpace(cinvNo)))
            {
                // Inside the eligible branch a DI still needs the invoiced flag (upper-cased, so
                // "y" counts) or an invoice number. For example, a non-own-fleet order with flag
                // 'N' and no number falls to the delete below.
                if (until == "Y" || !string.IsNullOrWhiteSpace(cinvNo))
                {
                    // A missing invoice date falls back to the order date, which affects both
                    // TRANDATE and the derived period.
                    DateTime cDate = order.CINVDATE != null ? Convert.ToDateTime(order.CINVDATE) : orderDate;
                    // A stored positive period wins. Otherwise the period is year times 100 plus
                    // month, so a date in month 3 gives a period ending in 03. A stored 0 or
                    // negative value is ignored the same way as null.
                    int cPeriod = (order.CINVPERIOD != null && Convert.ToInt32(order.CINVPERIOD) > 0) ? Convert.ToInt32(order.CINVPERIOD) : (cDate.Year * 100 + cDate.Month);
                    decimal cExcl = Convert.ToDecimal(order.CINVEXCL);
                    decimal cVat = Convert.ToDecimal(order.CINVVAT);
                    decimal cIncl = Convert.ToDecimal(order.CINVINCL);
                    decimal cPerc = Convert.ToDecimal(order.CVATPERC);

                    // VAT is only derived when the stored VAT is not positive. For example, ex-VAT
                    // 100.00 at 15 percent gives 15.00, rounded to two places.
                    if (cVat <= 0 && cPerc > 0 && cExcl > 0) cVat = Math.Round(cExcl * (cPerc / 100m), 2);
                    // A non-positive inclusive total is rebuilt from the parts; with the example
                    // above it becomes 115.00.
                    if (cIncl <= 0) cIncl = cExcl + cVat;

                    string diFinCode = await ResolveWashbayGlCodeAsync(connection, tran, 2, fleetType, costGroup, horseRegNo);
                    // A blank result from the resolver falls back to the fixed code "2000".
                    if (string.IsNullOrWhiteSpace(diFinCode)) diFinCode = "2000";

                    // Finds the newest DI row either linked to this order through LOADDIESELORDER
                    // or carrying the same invoice number and account. The '' guard stops a blank
                    // invoice number from matching unrelated rows. SYSTEMTYPE is compared as both
                    // number and string so either storage form matches, and no row gives 0.
                    int diAutoNo = (await connection.ExecuteScalarAsync<int?>(@"
                        SELECT AUTONO
                        FROM audittrans
                        WHERE (SYSTEMTYPE = 7 OR SYSTEMTYPE = '7')
                          AND TRANTYPE = 'DI'
                          AND (LOADDIESELORDER = @OrderNo OR (@TranNo <> '' AND TRANNO = @TranNo AND ACCOUNT = @Account))
                        ORDER BY AUTONO DESC
                        LIMIT 1;",
                        new { OrderNo = orderNo, TranNo = cinvNo, Account = subCode }, tran)) ?? 0;

                    if (diAutoNo > 0)
                    {
                        // Rewrites every amount field from the order. SYSTEMDATETIME is only
                        // refreshed when it was null or the invoice number changes, so re-syncing
                        // the same invoice keeps its first timestamp. LOADDIESELORDER is not set
                        // here, so a row found by invoice number keeps its existing order link.
                        await connection.ExecuteAsync(@"
                            UPDATE audittrans 
                            SET TRANNO = @TranNo,
                                ACCOUNT = @Account,
                                TRANDATE = @TranDate,
                                TRANPERIOD = @TranPeriod,
                                TRANUSER = @TranUser,
                                SUBTOTAL = @Subtotal,
                                VATAMOUNT = @VatAmount,
                                QTY = 1,
                                UNITPRICE = @UnitPrice,
                                DEBITAMOUNT = @DebitAmount,
                                CREDITAMOUNT = 0.00,
                                SYSTEMDATETIME = CASE
                                    WHEN SYSTEMDATETIME IS NULL OR COALESCE(TRANNO, '') != @TranNo THEN NOW()
                                    ELSE SYSTEMDATETIME
                                END,
                                FINCODE = @FinCode,
                                REASON = 'WASHBAY CUSTOMER INVOICE'
                            WHERE AUTONO = @AutoNo;",
                            new {
                                TranNo = cinvNo,
                                Account = subCode,
                                TranDate = cDate.ToString("yyyy-MM-dd"),
                                TranPeriod = cPeriod,
                                TranUser = userCode,
                                DebitAmount = cIncl,
                                Subtotal = cExcl,
                                VatAmount = cVat,
                                UnitPrice = cExcl,
                                FinCode = diFinCode,
                                AutoNo = diAutoNo
                            }, tran);
                    }
                    else
                    {
                        // A new DI starts with BALANCEDUE equal to the inclusive debit and
                        // FULLPAID 'N'. The trailing SELECT LAST_INSERT_ID() runs in the same
                        // command on the same connection, so it returns this insert's AUTONO.
                        diAutoNo = await connection.ExecuteScalarAsync<int>(@"
                            INSERT INTO audittrans (
                                SYSTEMTYPE, TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                                DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                                LINKEDINVNO, LOADDIESELORDER, SYSTEMDATETIME, CACCOUNT_EXPORT,
                                FULLPAID, REFPERIOD, REASON, FINCODE, BALANCEDUE
                            ) VALUES (
                                7, 'DI', @TranNo, @Account, @TranDate, @TranPeriod, @TranUser,
                                @DebitAmount, 0.00, @Subtotal, @VatAmount, 1, @UnitPrice,
                                '', @OrderNo, NOW(), 'N',
                                'N', 0, 'WASHBAY CUSTOMER INVOICE', @FinCode, @DebitAmount
                            );
                            SELECT LAST_INSERT_ID();",
                            new {
                                TranNo = cinvNo,
                                Account = subCode,
                                TranDate = cDate.ToString("yyyy-MM-dd"),
                                TranPeriod = cPeriod,
                                TranUser = userCode,
                                DebitAmount = cIncl,
                                Subtotal = cExcl,
                                VatAmount = cVat,
                                UnitPrice = cExcl,
                                FinCode = diFinCode,
                                OrderNo = orderNo
                            }, tran);
                    }

                    // The detail row is only written once the header has a usable AUTONO from
                    // either branch.
                    if (diAutoNo > 0)
                    {
                        await UpsertWashbayAuditTransDetailAsync(connection, tran, diAutoNo, true, cIncl, cExcl, cVat, diFinCode);
                    }
                }
                else
                {
                    // An eligible order that is neither flagged nor numbered drops its DI rows.
                    await DeleteWashbayAuditTransByTypeAsync(connection, tran, orderNo, "DI");
                }
            }
            else
            {
                // Cancelled orders, and own-fleet orders without an invoice number, end up here
                // and lose any DI rows for this order.
                await DeleteWashbayAuditTransByTypeAsync(connection, tran, orderNo, "DI");
            }

            // --- 2. Supplier Invoice (CI) - Washbay Depot or TFN Supplier ---
            string sUntil = Convert.ToString(order.SINVOICED).ToUpper().Trim();
            // Unlike the customer number, a supplier number of "0" is kept as given and counts as
            // present.
            string sinvNo = Convert.ToString(order.SINVNO).Trim();
            // The supplier account comes from the order's own supplier code, then the depot's
            // tfn_supplier, then st_supplier, and finally the literal "TFN", so ACCOUNT is never
            // blank.
            string supplierCode = Convert.ToString(order.SUPPLIERCODE).Trim();
            if (string.IsNullOrWhiteSpace(supplierCode)) supplierCode = Convert.ToString(order.tfn_supplier).Trim();
            if (string.IsNullOrWhiteSpace(supplierCode)) supplierCode = Convert.ToString(order.st_supplier).Trim();
            if (string.IsNullOrWhiteSpace(supplierCode)) supplierCode = "TFN";

            // Unlike the DI, the CI has no fleet condition: any uncancelled order with the flag or
            // a supplier invoice number is posted.
            if (!isCancelled && (sUntil == "Y" || !string.IsNullOrWhiteSpace(sinvNo)))
            {
                DateTime sDate = order.SINVDATE != null ? Convert.ToDateTime(order.SINVDATE) : orderDate;
                // The period uses the same rule as the customer side: a stored positive period,
                // otherwise year times 100 plus month of the supplier invoice date.
                int sPeriod = (order.SINVPERIOD != null && Convert.ToInt32(order.SINVPERIOD) > 0) ? Convert.ToInt32(order.SINVPERIOD) : (sDate.Year * 100 + sDate.Month);
                decimal sExcl = Convert.ToDecimal(order.SINVEXCL);
                decimal sVat = Convert.ToDecimal(order.SINVVAT);
                decimal sIncl = Convert.ToDecimal(order.SINVINCL);
                decimal sPerc = Convert.ToDecimal(order.SVATPERC);

                // Same VAT derivation as the DI, using the supplier percentage and ex-VAT amount.
                if (sVat <= 0 && sPerc > 0 && sExcl > 0) sVat = Math.Round(sExcl * (sPerc / 100m), 2);
                if (sIncl <= 0) sIncl = sExcl + sVat;

                string ciFinCode = await ResolveWashbayGlCodeAsync(connection, tran, 3, fleetType, costGroup, horseRegNo);
                // A blank result from the resolver falls back to the fixed code "3000".
                if (string.IsNullOrWhiteSpace(ciFinCode)) ciFinCode = "3000";

                // Same match as the DI lookup, but keyed on the supplier invoice number and the
                // resolved supplier account.
                int ciAutoNo = (await connection.ExecuteScalarAsync<int?>(@"
                    SELECT AUTONO
                    FROM audittrans
                    WHERE (SYSTEMTYPE = 7 OR SYSTEMTYPE = '7')
                      AND TRANTYPE = 'CI'
                      AND (LOADDIESELORDER = @OrderNo OR (@TranNo <> '' AND TRANNO = @TranNo AND ACCOUNT = @Account))
                    ORDER BY AUTONO DESC
                    LIMIT 1;",
                    new { OrderNo = orderNo, TranNo = sinvNo, Account = supplierCode }, tran)) ?? 0;

                if (ciAutoNo > 0)
                {
                    // The supplier side posts the inclusive total as a credit and zeroes the
                    // debit, mirroring the DI update. The timestamp is refreshed only when the
                    // invoice number changes.
                    await connection.ExecuteAsync(@"
                        UPDATE audittrans 
                        SET TRANNO = @TranNo,
                            ACCOUNT = @Account,
                            TRANDATE = @TranDate,
                            TRANPERIOD = @TranPeriod,
                            TRANUSER = @TranUser,
                            SUBTOTAL = @Subtotal,
                            VATAMOUNT = @VatAmount,
                            QTY = 1,
                            UNITPRICE = @UnitPrice,
                            DEBITAMOUNT = 0.00,
                            CREDITAMOUNT = @CreditAmount,
                            SYSTEMDATETIME = CASE
                                WHEN SYSTEMDATETIME IS NULL OR COALESCE(TRANNO, '') != @TranNo THEN NOW()
                                ELSE SYSTEMDATETIME
                            END,
                            FINCODE = @FinCode,
                            REASON = 'WASHBAY SUPPLIER INVOICE'
                        WHERE AUTONO = @AutoNo;",
                        new {
                            TranNo = sinvNo,
                            Account = supplierCode,
                            TranDate = sDate.ToString("yyyy-MM-dd"),
                            TranPeriod = sPeriod,
                            TranUser = userCode,
                            CreditAmount = sIncl,
                            Subtotal = sExcl,
                            VatAmount = sVat,
                            UnitPrice = sExcl,
                            FinCode = ciFinCode,
                            AutoNo = ciAutoNo
                        }, tran);
                }
                else
                {
                    // A new CI starts with BALANCEDUE equal to the inclusive credit and returns
                    // its AUTONO through LAST_INSERT_ID() on the same connection.
                    ciAutoNo = await connection.ExecuteScalarAsync<int>(@"
                        INSERT INTO audittrans (
                            SYSTEMTYPE, TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                            DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                            LINKEDINVNO, LOADDIESELORDER, SYSTEMDATETIME, CACCOUNT_EXPORT,
                            FULLPAID, REFPERIOD, REASON, FINCODE, BALANCEDUE
                        ) VALUES (
                            7, 'CI', @TranNo, @Account, @TranDate, @TranPeriod, @TranUser,
                            0.00, @CreditAmount, @Subtotal, @VatAmount, 1, @UnitPrice,
                            '', @OrderNo, NOW(), 'N',
                            'N', 0, 'WASHBAY SUPPLIER INVOICE', @FinCode, @CreditAmount
                        );
                        SELECT LAST_INSERT_ID();",
                        new {
                            TranNo = sinvNo,
                            Account = supplierCode,
                            TranDate = sDate.ToString("yyyy-MM-dd"),
                            TranPeriod = sPeriod,
                            TranUser = userCode,
                            CreditAmount = sIncl,
                            Subtotal = sExcl,
                            VatAmount = sVat,
                            UnitPrice = sExcl,
                            FinCode = ciFinCode,
                            OrderNo = orderNo
                        }, tran);
                }

                if (ciAutoNo > 0)
                {
                    // Same detail call as the DI, but with false in place of true and the supplier
                    // amounts and code.
                    await UpsertWashbayAuditTransDetailAsync(connection, tran, ciAutoNo, false, sIncl, sExcl, sVat, ciFinCode);
                }
            }
            else
            {
                // Cancelled orders, and orders with neither the supplier flag nor a supplier
                // invoice number, drop their CI rows.
                await DeleteWashbayAuditTransByTypeAsync(connection, tran, orderNo, "CI");
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged. With no transaction the method then returns normally, so
            // callers cannot tell that the sync failed.
            Console.WriteLine($"[Audittrans Washbay Sync Error]: Order #{orderNo}: {ex.Message}");
            if (tran != null) throw; // Re-throw if part of an atomic transaction so the caller can roll back
        }
    }
}
