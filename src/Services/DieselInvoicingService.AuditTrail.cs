/*
 * Writes diesel-order bookkeeping to the database. It raises a truck's stored odometer, appends
 * rows to a diesel audit log, and upserts one audit transaction per order and transaction type
 * together with its journal detail lines. It also maps a user string to a stored user code and
 * assembles the WHERE clause for order-management searches. Each database method runs on the
 * connection and transaction it is given, so its writes commit or roll back with the caller's
 * work. Odometer, audit-log and journal-detail failures are logged and swallowed, while errors
 * from the main audittrans update or insert propagate to the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselInvoicingService : IDieselInvoicingService
    {
        /// <summary>
        /// Sets truckinfo.CurrentKilos to the reading only when the stored value is NULL or lower,
        /// so an older reading never winds the odometer back; e.g. stored 120000 with a reading of
        /// 118500 leaves the row unchanged. The registration number is matched after trimming.
        /// </summary>
        public async Task UpdateCurrentKilosAsync(IDbConnection conn, IDbTransaction tran, string regNo, int odoRead)
        {
            // Zero or negative readings and blank registrations return at once without touching
            // the database.
            if (odoRead <= 0 || string.IsNullOrWhiteSpace(regNo)) return;
            try
            {
                await conn.ExecuteAsync(@"
                    UPDATE truckinfo 
                    SET CurrentKilos = @OdoRead 
                    WHERE Registrationo = @RegNo 
                      AND (CurrentKilos IS NULL OR CurrentKilos < @OdoRead)",
                    new { OdoRead = odoRead, RegNo = regNo.Trim() }, transaction: tran);
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the caller carries on without knowing the
                // update failed.
                _logger.LogWarning(ex, "Could not update truckinfo CurrentKilos for {RegNo}: {Message}", regNo, ex.Message);
            }
        }

        /// <summary>
        /// Appends one auditlogdiesel row per call, timestamped by the database's NOW(). Null
        /// arguments fall back to "I" for tranType, "Y" for tranSuccess and empty text otherwise.
        /// Every value except LogText is trimmed.
        /// </summary>
        public async Task LogDieselSystemAuditAsync(IDbConnection conn, IDbTransaction tran, string tranType, string processType, int orderNo, string userCode, string invoiceNo, string tranSuccess = "Y", string logText = "")
        {
            try
            {
                await conn.ExecuteAsync(@"
                    INSERT INTO auditlogdiesel (TRANTYPE, PROCESSTYPE, ORDERNO, PROCESSDATETIIME, USERCODE, INVNO, TRANSUC, LOG_TEXT)
                    VALUES (@TranType, @ProcessType, @OrderNo, NOW(), @UserCode, @InvNo, @TranSuc, @LogText);",
                    new
                    {
                        TranType = (tranType ?? "I").Trim(),
                        ProcessType = (processType ?? "").Trim(),
                        OrderNo = orderNo,
                        UserCode = (userCode ?? "").Trim(),
                        InvNo = (invoiceNo ?? "").Trim(),
                        TranSuc = (tranSuccess ?? "Y").Trim(),
                        LogText = logText ?? ""
                    }, transaction: tran);
            }
            catch (Exception ex)
            {
                // Logged only at debug level and not rethrown, so a failed audit insert never
                // stops the calling operation.
                _logger.LogDebug(ex, "Notice: could not insert into auditlogdiesel for order #{OrderNo}: {Message}", orderNo, ex.Message);
            }
        }

        /// <summary>
        /// Keeps the audittrans row for an order and transaction type current. It reuses the newest
        /// matching row when one exists and inserts otherwise, then rebuilds that row's journal
        /// lines for document types. When orderNo is zero or negative, no existing row is looked
        /// up, so a new row is always inserted.
        /// </summary>
        public async Task UpsertDieselAuditTrailAsync(
            IDbConnection conn, IDbTransaction tran,
            int orderNo, string tranType, string invoiceNo, string accountCode,
            DateTime tranDate, int tranPeriod, string userCode,
            decimal debitAmount, decimal creditAmount,
            decimal subTotal, decimal vatAmount, decimal qty, decimal unitPrice,
            string linkedInvNo = "", string finCodeOverride = "", string reason = "")
        {
            int loadDieselOrder = orderNo;
            // A null type defaults to "DI" and is upper-cased, because every later type comparison
            // uses upper-case literals.
            string cleanTranType = (tranType ?? "DI").Trim().ToUpperInvariant();
            string cleanTranNo = (invoiceNo ?? "").Trim();
            string cleanAccount = (accountCode ?? "").Trim();
            // A blank user is recorded as "SUPPORT".
            string cleanUser = string.IsNullOrWhiteSpace(userCode) ? "SUPPORT" : userCode.Trim();

            // Resolve valid period
            int resolvedPeriod = tranPeriod > 0 ? tranPeriod : await GetValidDieselPeriodAsync(conn, tran, tranDate);

            // Resolve total amounts
            decimal originalTotalAmount = debitAmount > 0 ? debitAmount : creditAmount;
            // The total is the debit when it is positive, otherwise the credit. Math.Round uses
            // banker's rounding by default, so 10.125 becomes 10.12 and 10.135 becomes 10.14.
            decimal roundedTotal = Math.Round(originalTotalAmount, 2);
            decimal roundedSubTotal = Math.Round(subTotal, 2);
            decimal roundedVat = Math.Round(vatAmount, 2);
            decimal roundedUnitPrice = Math.Round(unitPrice, 2);

            // This set decides which side gets the total when one amount is zero, and which side
            // each journal line posts to. It is not the same set as isDebitType further down. For
            // example, "CC" counts as a debit document here but selects CREDCONTROL and VATIN
            // there.
            bool isDebitDoc = cleanTranType == "DD" || cleanTranType == "DI" || cleanTranType == "CC" || cleanTranType == "CE" || cleanTranType == "CZ" || cleanTranType == "CR";

            // Worked case: type "DI", debit 0, credit 100. The total is 100, finalDebit becomes
            // 100 because DI is a debit document, and finalCredit stays 100 because the credit is
            // positive. For "CI" with the same inputs, finalDebit is 0 and finalCredit is 100.
            decimal finalDebitAmount = debitAmount > 0 ? Math.Round(debitAmount, 2) : (isDebitDoc ? roundedTotal : 0.00m);
            decimal finalCreditAmount = creditAmount > 0 ? Math.Round(creditAmount, 2) : (isDebitDoc ? 0.00m : roundedTotal);

            // Resolve finCode
            string resolvedFinCode = (finCodeOverride ?? "").Trim();
            // The GL code is looked up only when no override is given and there is a real order
            // number. Any failure in the lookup is swallowed, which leaves the code empty and
            // later drops the third journal line.
            if (string.IsNullOrWhiteSpace(resolvedFinCode) && loadDieselOrder > 0)
            {
                try
                {
                    var orderRow = await conn.QueryFirstOrDefaultAsync(@"SELECT SUBCODE, COSTGROUP, HORSEREGNO FROM dieseltrans WHERE ODERNO = @OrderNo LIMIT 1", new { OrderNo = loadDieselOrder }, transaction: tran);
                    if (orderRow != null)
                    {
                        string supCode = Convert.ToString(orderRow.SUBCODE ?? "").Trim();
                        int costGroup = Convert.ToInt32(orderRow.COSTGROUP ?? 0);
                        string regNo = Convert.ToString(orderRow.HORSEREGNO ?? "").Trim();
                        // Supplier type is 1 when SUBCODE equals the literal "999999" and 2
                        // otherwise. Transaction type is 3 for CI, CD and CC, and 2 for every
                        // other type.
                        int suppType = string.Equals(supCode, "999999", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
                        int transType = cleanTranType == "CI" || cleanTranType == "CD" || cleanTranType == "CC" ? 3 : 2;
                        // A zero or negative cost group is passed as 0.
                        resolvedFinCode = await GetGLCodeAsync(conn, tran, transType, 2, suppType, costGroup > 0 ? costGroup : 0, regNo);
                    }
                }
                catch { }
            }

            // Zero means no existing row was found, which selects the insert branch below.
            int auditTransNo = 0;

            // Check existing record if orderNo > 0
            if (loadDieselOrder > 0)
            {
                try
                {
                    // Picks the newest AUTONO for system type 2 with the same type and order. If
                    // this query throws, the error is swallowed and the method falls through to
                    // inserting a new row.
                    var existingIdRaw = await conn.ExecuteScalarAsync<int?>(@"
                        SELECT AUTONO
                        FROM audittrans
                        WHERE SYSTEMTYPE = 2
                          AND TRANTYPE = @TranType
                          AND LOADDIESELORDER = @OrderNo
                        ORDER BY AUTONO DESC
                        LIMIT 1;", new { TranType = cleanTranType, OrderNo = loadDieselOrder }, transaction: tran);

                    if (existingIdRaw.HasValue && existingIdRaw.Value > 0)
                    {
                        auditTransNo = existingIdRaw.Value;
                    }
                }
                catch { }
            }

            // Update or Insert
            if (auditTransNo > 0)
            {
                // Overwrites the number, account, date, period, user and all amounts, and sets
                // CACCOUNT_EXPORT back to 'N'. TRANTYPE and LOADDIESELORDER stay as they were
                // because they are the match keys. FULLPAID, REFPERIOD and BALANCEDUE are not
                // changed by an update.
                await conn.ExecuteAsync(@"
                    UPDATE audittrans
                    SET TRANNO = @TranNo,
                        ACCOUNT = @Account,
                        TRANDATE = @TranDate,
                        TRANPERIOD = @TranPeriod,
                        TRANUSER = @TranUser,
                        DEBITAMOUNT = @DebitAmount,
                        CREDITAMOUNT = @CreditAmount,
                        SUBTOTAL = @SubTotal,
                        VATAMOUNT = @VatAmount,
                        QTY = @Qty,
                        UNITPRICE = @UnitPrice,
                        LINKEDINVNO = @LinkedInvNo,
                        REASON = @Reason,
                        SYSTEMDATETIME = NOW(),
                        CACCOUNT_EXPORT = 'N',
                        FINCODE = @FinCode
                    WHERE AUTONO = @AutoNo;",
                    new
                    {
                        TranNo = cleanTranNo,
                        Account = cleanAccount,
                        TranDate = tranDate.Date,
                        TranPeriod = resolvedPeriod,
                        TranUser = cleanUser,
                        DebitAmount = finalDebitAmount,
                        CreditAmount = finalCreditAmount,
                        SubTotal = roundedSubTotal,
                        VatAmount = roundedVat,
                        Qty = qty,
                        UnitPrice = roundedUnitPrice,
                        LinkedInvNo = linkedInvNo ?? "",
                        Reason = reason ?? "",
                        FinCode = resolvedFinCode,
                        AutoNo = auditTransNo
                    }, transaction: tran);
            }
            else
            {
                // Inserts with SYSTEMTYPE 2, FULLPAID 'N' and REFPERIOD 0. BALANCEDUE is debit
                // plus credit only for DI, DD, CI and CD; the CASE has no ELSE, so other types get
                // NULL. A DI with debit 100 and credit 0 gets a balance of 100. LAST_INSERT_ID()
                // returns the new AUTONO on this connection.
                auditTransNo = await conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO audittrans (
                        TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                        DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                        LINKEDINVNO, LOADDIESELORDER, REASON, SYSTEMTYPE, SYSTEMDATETIME,
                        CACCOUNT_EXPORT, FULLPAID, REFPERIOD, FINCODE, BALANCEDUE
                    )
                    VALUES (
                        @TranType, @TranNo, @Account, @TranDate, @TranPeriod, @TranUser,
                        @DebitAmount, @CreditAmount, @SubTotal, @VatAmount, @Qty, @UnitPrice,
                        @LinkedInvNo, @OrderNo, @Reason, 2, NOW(),
                        'N', 'N', 0, @FinCode, CASE WHEN @TranType IN ('DI', 'DD', 'CI', 'CD') THEN @DebitAmount + @CreditAmount END
                    );
                    SELECT LAST_INSERT_ID();",
                    new
                    {
                        TranType = cleanTranType,
                        TranNo = cleanTranNo,
                        Account = cleanAccount,
                        TranDate = tranDate.Date,
                        TranPeriod = resolvedPeriod,
                        TranUser = cleanUser,
                        DebitAmount = finalDebitAmount,
                        CreditAmount = finalCreditAmount,
                        SubTotal = roundedSubTotal,
                        VatAmount = roundedVat,
                        Qty = qty,
                        UnitPrice = roundedUnitPrice,
                        LinkedInvNo = linkedInvNo ?? "",
                        OrderNo = loadDieselOrder,
                        Reason = reason ?? "",
                        FinCode = resolvedFinCode
                    }, transaction: tran);
            }

            // If the insert returned 0, no journal lines are written.
            if (auditTransNo > 0)
            {
                // Journal entries for documents
                if (cleanTranType == "DD" || cleanTranType == "DI" || cleanTranType == "DC" || cleanTranType == "CD" || cleanTranType == "CI" || cleanTranType == "CC")
                {
                    try
                    {
                        // Removes the row's previous detail lines first, so repeated upserts
                        // replace the journal instead of adding to it.
                        await conn.ExecuteAsync("DELETE FROM audittransdetail WHERE audittransno = @AuditNo;", new { AuditNo = auditTransNo }, transaction: tran);

                        // DD, DI and DC post to the debtor control and output VAT accounts; CD, CI
                        // and CC post to the creditor control and input VAT accounts.
                        bool isDebitType = (cleanTranType == "DD" || cleanTranType == "DI" || cleanTranType == "DC");
                        string ctrlGlCode = isDebitType ? "DEBCONTROL" : "CREDCONTROL";
                        string vatGlCode = isDebitType ? "VATOUT" : "VATIN";

                        // The control line carries the full rounded total on the isDebitDoc side,
                        // and the VAT and finance lines below go on the opposite side. Example for
                        // DI with total 115, VAT 15 and subtotal 100: control debit 115, VATOUT
                        // credit 15, finance code credit 100. This balances only when subtotal
                        // plus VAT equals the total.
                        await conn.ExecuteAsync(@"
                            INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                            VALUES (@AuditNo, @GlCode, @Debit, @Credit);",
                            new { AuditNo = auditTransNo, GlCode = ctrlGlCode,
                                  Debit = isDebitDoc ? roundedTotal : 0.00m,
                                  Credit = isDebitDoc ? 0.00m : roundedTotal }, transaction: tran);

                        await conn.ExecuteAsync(@"
                            INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                            VALUES (@AuditNo, @GlCode, @Debit, @Credit);",
                            new { AuditNo = auditTransNo, GlCode = vatGlCode,
                                  Debit = isDebitDoc ? 0.00m : roundedVat,
                                  Credit = isDebitDoc ? roundedVat : 0.00m }, transaction: tran);

                        // With no resolved finance code, only the control and VAT lines are
                        // written.
                        if (!string.IsNullOrWhiteSpace(resolvedFinCode))
                        {
                            await conn.ExecuteAsync(@"
                                INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                VALUES (@AuditNo, @GlCode, @Debit, @Credit);",
                                new { AuditNo = auditTransNo, GlCode = resolvedFinCode,
                                      Debit = isDebitDoc ? 0.00m : roundedSubTotal,
                                      Credit = isDebitDoc ? roundedSubTotal : 0.00m }, transaction: tran);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Detail failures are logged at debug level only; the audittrans row
                        // written above stays in place.
                        _logger.LogDebug(ex, "Notice: could not write audittransdetail for audittrans #{AuditNo}: {Message}", auditTransNo, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a user string to a stored SLNCODE. Blank input and "SYSTEM" (in any case) become
        /// "SUPPORT". Otherwise the method tries an exact code match, then an email or name match,
        /// and returns the stored code upper-cased. With no match it returns the trimmed input
        /// upper-cased, e.g. "abc" becomes "ABC".
        /// </summary>
        private async Task<string> ResolveActualUserCodeAsync(IDbConnection connection, string candidateUser, IDbTransaction transaction = null)
        {
            var trimmed = (candidateUser ?? "").Trim();
            if (string.IsNullOrWhiteSpace(trimmed) || string.Equals(trimmed, "SYSTEM", StringComparison.OrdinalIgnoreCase))
                return "SUPPORT";

            try
            {
                var code = await connection.ExecuteScalarAsync<string>(
                    "SELECT SLNCODE FROM workemail WHERE SLNCODE = @Code LIMIT 1", new { Code = trimmed }, transaction: transaction);
                if (!string.IsNullOrWhiteSpace(code))
                    return code.Trim().ToUpper();

                // This second query runs only when the exact code lookup found nothing.
                var codeByEmail = await connection.ExecuteScalarAsync<string>(
                    "SELECT SLNCODE FROM workemail WHERE EMAIL = @Code OR SLNNAME = @Code LIMIT 1", new { Code = trimmed }, transaction: transaction);
                if (!string.IsNullOrWhiteSpace(codeByEmail))
                    return codeByEmail.Trim().ToUpper();
            }
            catch (Exception ex)
            {
                // A lookup error falls through to returning the upper-cased input instead of
                // failing the caller.
                _logger.LogWarning(ex, "Could not resolve user code for candidate '{Candidate}': {Message}", trimmed, ex.Message);
            }

            return trimmed.ToUpper();
        }

        private static string BuildOrderManagementFilterSql(string supplierCode, string subCode, string search, out int parsedOrderNo, out string searchPattern)
        {
            string filterSql = " WHERE COALESCE(dt.CANCELORDER, 'N') != 'Y'"; // exclude cancelled by default
            parsedOrderNo = 0;
            var hasSearch = !string.IsNullOrWhiteSpace(search);
            // Wraps the trimmed search in % for a contains match. Any % or _ the user types is not
            // escaped, so it also acts as a wildcard.
            searchPattern = hasSearch ? $"%{search.Trim()}%" : "";

            if (hasSearch)
            {
                // A numeric search such as "1234" matches order 1234 exactly, or any order whose
                // number contains those digits, such as 51234. A non-numeric search leaves
                // parsedOrderNo at 0 and adds no exact-match test.
                var isOrderNo = int.TryParse(search.Trim(), out parsedOrderNo);
                var orderPredicate = isOrderNo ? "(dt.ODERNO = @SearchOrderNo OR CAST(dt.ODERNO AS CHAR) LIKE @SearchPattern)" : "CAST(dt.ODERNO AS CHAR) LIKE @SearchPattern";

                filterSql += $@" AND (
                    {orderPredicate}
                    OR dt.HORSEREGNO LIKE @SearchPattern
                    OR dt.FLEETNO LIKE @SearchPattern
                    OR dt.tfnorderno LIKE @SearchPattern
                    OR dt.CRE_INVNO LIKE @SearchPattern
                    OR dt.invoicenumber LIKE @SearchPattern
                    OR dt.PASTELREF LIKE @SearchPattern
                    OR dt.tfnvirtualcardnumber LIKE @SearchPattern
                    OR dd.depotname LIKE @SearchPattern
                    OR s.CRNAME LIKE @SearchPattern
                    OR dt.SUBCODE LIKE @SearchPattern
                    OR dt.KWSORDER LIKE @SearchPattern
                    OR dt.CRE_CODE LIKE @SearchPattern
                    OR dd.CRECODE LIKE @SearchPattern
                    OR dd.stsupplier LIKE @SearchPattern
                    OR dd.tfnsuppliercode LIKE @SearchPattern
                    OR dd.fmssupplier LIKE @SearchPattern
                    OR dd.fuelu2Supplier LIKE @SearchPattern
                )";
            }

            if (!string.IsNullOrWhiteSpace(supplierCode))
            {
                // The supplier code must equal at least one of the six supplier columns across the
                // order and depot tables.
                filterSql += " AND (dt.CRE_CODE = @SupplierCode OR dd.CRECODE = @SupplierCode OR dd.stsupplier = @SupplierCode OR dd.tfnsuppliercode = @SupplierCode OR dd.fmssupplier = @SupplierCode OR dd.fuelu2Supplier = @SupplierCode)";
            }

            if (!string.IsNullOrWhiteSpace(subCode))
            {
                // Matches either the order's sub-account code or the joined supplier's CRNUMBER.
                filterSql += " AND (dt.SUBCODE = @SubCode OR s.CRNUMBER = @SubCode)";
            }

            return filterSql;
        }
    }
}
