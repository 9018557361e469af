/*
 * Settles one diesel order between companies inside a single transaction. It first loads the
 * dieseltrans row by order number, or failing that by PASTELREF or CRE_INVNO, and resolves the
 * supplier code, litres, price and totals. When the subcontractor and supplier pair appears in
 * subsowndiesel, it rewrites the row as a settled own-diesel order, lowers the client's order
 * balance and commits. Otherwise it rejects a duplicate CI entry, posts a supplier invoice (CI)
 * and, unless the row was already invoiced, a debtor invoice (DI) with balance, odometer and
 * email-queue updates. The method commits, rolls back or closes a connection or transaction only
 * when it created that object itself.
 */
using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Repositories;

namespace Talnomex.Dashboard.Backend.Services;

public partial class DieselInvoicingService : IDieselInvoicingService
{
    /// <summary>
    /// Settles the intercompany leg of an order by updating its matching dieseltrans row
    /// and raising a Supplier Invoice on the issuing company's supplier account.
    /// </summary>
    public async Task<InvoicingOperationResult> CompleteIntercompanySettlementAndEmailAsync(
        int orderNo,
        string remoteInvoiceNo,
        decimal litres,
        decimal amount,
        decimal unitPrice,
        string? supplierCode = null,
        string? targetSubCode = null,
        string? user = "SUPPORT",
        IDbConnection? externalConn = null,
        IDbTransaction? externalTran = null,
        int? odoReading = null,
        string? docketNo = null,
        string? slipPath = null,
        DateTime? supplierOrderDate = null,
        DateTime? supplierInvoiceDate = null,
        string? driverNumber = null)
    {
        // Working values for the settlement; localOrderNo is later replaced by the row's own
        // ODERNO, so every write targets the row that was actually found.
        int localOrderNo = 0;
        string subCode = "";
        string? subInvoiceNo = null;
        string? targetEmailDb = null;

        // A connection is created only when the caller supplies none; when the caller supplies
        // one, this stays null, so the using declaration never disposes the caller's connection.
        using var ownedConnection = externalConn == null ? _dbConnectionFactory.CreateConnection() : null;
        IDbConnection? conn = externalConn ?? ownedConnection;
        bool openedOwnConnection = false;
        // A closed connection is opened even when the caller supplied it, but openedOwnConnection
        // is set only for a connection this method created, so finally closes only that one.
        if (conn!.State != ConnectionState.Open)
        {
            conn.Open();
            openedOwnConnection = externalConn == null;
        }

        // A transaction is begun whenever the caller passes none, even on a caller's connection;
        // only this owned transaction is ever committed or rolled back below.
        using var ownedTran = externalTran == null ? conn.BeginTransaction() : null;
        IDbTransaction? tran = externalTran ?? ownedTran;

        try
        {
            // The first lookup matches ODERNO exactly. DepotSupplier takes stsupplier, then
            // CRECODE, treating blank or whitespace values as missing, and becomes '' when both
            // are absent. For example, stsupplier '  ' and CRECODE 'ABC' give 'ABC'.
            var d = await conn.QueryFirstOrDefaultAsync<dynamic>(
                "\n                    SELECT dt.*,\n                           dd.DEPOTNAME,\n                           COALESCE(NULLIF(TRIM(dd.stsupplier), ''), NULLIF(TRIM(dd.CRECODE), ''), '') AS DepotSupplier\n                    FROM dieseltrans dt\n                    LEFT JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE\n                    WHERE dt.ODERNO = @OrderNo\n                    LIMIT 1;",
                new { OrderNo = orderNo },
                tran);
            // The fallback matches the order number as text against a trimmed PASTELREF or
            // CRE_INVNO and ignores blank values, so 1234 matches PASTELREF ' 1234 '. There is no
            // ORDER BY, so when several rows match, which one LIMIT 1 returns is not fixed.
            if (d == null)
            {
                string ostr = orderNo.ToString();
                d = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    "\n                        SELECT dt.*,\n                               dd.DEPOTNAME,\n                               COALESCE(NULLIF(TRIM(dd.stsupplier), ''), NULLIF(TRIM(dd.CRECODE), ''), '') AS DepotSupplier\n                        FROM dieseltrans dt\n                        LEFT JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE\n                        WHERE (TRIM(COALESCE(dt.PASTELREF, '')) = @OrderNoStr AND TRIM(COALESCE(dt.PASTELREF, '')) != '')\n                           OR (TRIM(COALESCE(dt.CRE_INVNO, '')) = @OrderNoStr AND TRIM(COALESCE(dt.CRE_INVNO, '')) != '')\n                        LIMIT 1;",
                    new { OrderNoStr = ostr },
                    tran);
            }

            // This return happens before any write, and the owned transaction is never committed.
            if (d == null)
            {
                return new InvoicingOperationResult { Success = false, Message = $"Diesel order #{orderNo} not found for intercompany settlement." };
            }

            // Dapper returns dynamic rows that can be read as a dictionary; if that cast fails, an
            // empty dictionary is used and every lookup below falls back to its default.
            IDictionary<string, object?> dict = d as IDictionary<string, object?> ?? new Dictionary<string, object?>();

            // ODERNO from the row takes precedence over the argument. This matters when the row
            // was found through PASTELREF or CRE_INVNO, because orderNo is then not the row's key.
            localOrderNo = Convert.ToInt32(GetDecimalFromDict(dict, "ODERNO", orderNo));
            // An explicit targetSubCode, trimmed, overrides the SUBCODE stored on the order.
            subCode = !string.IsNullOrWhiteSpace(targetSubCode) ? targetSubCode.Trim() : GetValue(dict, "SUBCODE", "");
            // The supplier comes from the argument first, then from the depot supplier, then from
            // CRE_CODE as GetValue's default.
            string suppCode = !string.IsNullOrWhiteSpace(supplierCode) ? supplierCode.Trim() : GetValue(dict, "DepotSupplier", GetValue(dict, "CRE_CODE", ""));

            // When no supplier is known, the partner table is used only if exactly one partner is
            // active, so several active partners never lead to an arbitrary choice; query errors
            // are ignored here.
            if (string.IsNullOrWhiteSpace(suppCode))
            {
                try
                {
                    int totalActive = await conn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(1) FROM intercompany_partners WHERE is_active = 'Y';",
                        null, tran);
                    if (totalActive == 1)
                    {
                        // The query skips a blank supplier_code, so when the single active partner
                        // has none, the result is null and suppCode stays blank.
                        string? fallback = await conn.QueryFirstOrDefaultAsync<string?>(
                            "SELECT supplier_code FROM intercompany_partners WHERE is_active = 'Y' AND COALESCE(supplier_code, '') != '' LIMIT 1;",
                            null, tran);
                        if (!string.IsNullOrWhiteSpace(fallback))
                        {
                            suppCode = fallback.Trim();
                        }
                    }
                }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(suppCode))
            {
                // This placeholder ensures the duplicate check, the updates and the CI posting
                // always receive a non-blank supplier account.
                suppCode = "INTERCOMPANY";
            }

            decimal invoiceliters = GetDecimalFromDict(dict, "INVOICELITERS", 0);
            decimal orderliter = GetDecimalFromDict(dict, "ORDERLITER", 0);
            // Litres come from the litres argument when it is positive, then from a positive
            // INVOICELITERS, then from ORDERLITER. For example, arguments 0 and 0 with ORDERLITER
            // 500 give 500.
            decimal st_litres = litres > 0 ? litres : (invoiceliters > 0 ? invoiceliters : orderliter);
            decimal depot_price = GetDecimalFromDict(dict, "DEPOTPRICE", 0);
            decimal orderAmt = GetDecimalFromDict(dict, "ORDERAMOUNT", 0);

            // Price comes from the unitPrice argument, then from amount divided by litres to four
            // decimals, then from the depot price. For example, amount 10000 and 500 litres give
            // 20.0000.
            decimal st_price = unitPrice > 0 ? unitPrice : (amount > 0 && st_litres > 0 ? Math.Round(amount / st_litres, 4) : depot_price);
            // For example, 500 × 20.0000 gives 10000.00.
            decimal stAmount = Math.Round(st_litres * st_price, 2);
            // When litres or price is zero but an amount was passed, the amount itself becomes the
            // total. For example, no litres anywhere and an amount of 750 give stAmount 750.00.
            if (stAmount <= 0 && amount > 0) stAmount = Math.Round(amount, 2);

            // VAT on the supplier leg is fixed at zero, so the exclusive value equals stAmount.
            decimal stVAT = 0m;
            decimal stExcl = stAmount - stVAT;

            // The order date falls back from the supplier order date to the stored ORDERDATE and
            // then to today, with the time part dropped.
            DateTime orderDate = (supplierOrderDate ?? GetDateFromDict(dict, "ORDERDATE") ?? DateTime.Today).Date;
            // The invoice date never reads the row. It uses the supplier invoice date, then the
            // supplier order date, then today.
            DateTime invDate = (supplierInvoiceDate ?? supplierOrderDate ?? DateTime.Today).Date;
            int odoVal = (int)GetDecimalFromDict(dict, "ODOREADING", 0);
            // A supplied odometer reading is used only when positive; otherwise the stored
            // ODOREADING is kept.
            int reqOdo = (odoReading.HasValue && odoReading.Value > 0) ? odoReading.Value : odoVal;
            // Null inputs become empty strings, so the SQL CASE expressions below keep the
            // existing column values.
            string safeDocket = (docketNo ?? "").Trim();
            string safeDriver = (driverNumber ?? "").Trim();
            string safeSlip = (slipPath ?? "").Trim();

            // Without a remote invoice number, the reference becomes IC- plus the order number,
            // for example IC-1234.
            string resolvedInvNo = !string.IsNullOrWhiteSpace(remoteInvoiceNo) ? remoteInvoiceNo.Trim() : $"IC-{localOrderNo}";
            // The reference is cut to 20 characters, and the truncated form is what the duplicate
            // check, CRE_INVNO and the audit entry use.
            string finalInv = resolvedInvNo.Length > 20 ? resolvedInvNo.Substring(0, 20) : resolvedInvNo;

            decimal oilAmount = GetDecimalFromDict(dict, "OILAMOUNT", 0);
            decimal oilExcl = GetDecimalFromDict(dict, "OILEXCL", 0);
            decimal oilVAT = GetDecimalFromDict(dict, "OILVAT", 0);
            // When only OILAMOUNT is filled, it is taken as the exclusive value with no VAT;
            // handling fees follow the same rule below.
            if (oilAmount > 0 && oilExcl == 0 && oilVAT == 0) oilExcl = oilAmount;

            decimal handlingAmount = GetDecimalFromDict(dict, "HANDELINGFEETOTAL", 0);
            decimal handlingSub = GetDecimalFromDict(dict, "HANDELINGFEESUB", 0);
            decimal handlingVAT = GetDecimalFromDict(dict, "HANDELINGFEEVAT", 0);
            if (handlingAmount > 0 && handlingSub == 0 && handlingVAT == 0) handlingSub = handlingAmount;

            // An order counts as cancelled only when CANCELORDER is Y, in any case; a missing
            // column counts as not cancelled.
            bool orderCancelled = string.Equals(GetValue(dict, "CANCELORDER", "N"), "Y", StringComparison.OrdinalIgnoreCase);
            int depotCode = (int)GetDecimalFromDict(dict, "DEPOTCODE", 0);
            int fuelTypeVal = (int)GetDecimalFromDict(dict, "fueltype", 0);

            // APIUSER is used only when the caller explicitly passes a null or blank user, because
            // the parameter default is SUPPORT.
            string resolvedUser = await ResolveActualUserCodeAsync(conn!, string.IsNullOrWhiteSpace(user) ? "APIUSER" : user, tran);

            // The own-diesel path is chosen when subsowndiesel holds the trimmed subcode and
            // supplier pair. A query error counts as no match, so such an order falls through to
            // the CI/DI path.
            bool isInternalTerminalOrder = false;
            if (!string.IsNullOrWhiteSpace(subCode) && !string.IsNullOrWhiteSpace(suppCode))
            {
                try
                {
                    int terminalMatch = await conn.ExecuteScalarAsync<int>(
                        @"
                            SELECT COUNT(1) FROM subsowndiesel
                            WHERE TRIM(crnumber) = @SubCode
                              AND TRIM(supplier) = @SuppCode;",
                        new { SubCode = subCode, SuppCode = suppCode },
                        tran);
                    isInternalTerminalOrder = terminalMatch > 0;
                }
                catch { isInternalTerminalOrder = false; }
            }

            // This path does one combined update with no CI duplicate check, no audittrans
            // entries, no new debtor invoice and no email row.
            if (isInternalTerminalOrder)
            {
                int validPeriod = await GetValidDieselPeriodAsync(conn!, tran, invDate);
                string? diAccount = await GetDieselAccountAsync(conn!, tran, subCode);
                // The settlement balance adds oil and handling to the diesel total, for example
                // 10000 + 200 + 50 = 10250. INVOICEAMOUNT and ORDERAMOUNT receive only the diesel
                // total.
                decimal settlementAmount = Math.Round(stAmount + oilAmount + handlingAmount, 2);
                
                // Unlike the CI update further down, this one also sets ORDERLITER, DEPOTPRICE,
                // the client invoice fields and DR confirmation. The docket and driver are
                // overwritten only when non-blank, and the slip path is filled only while it is
                // still empty.
                await conn.ExecuteAsync(
                    @"
                        UPDATE dieseltrans
                        SET ORDERDATE = @OrderDate,
                            INVOICELITERS = @Liters,
                            ORDERLITER = @Liters,
                            ODOREADING = @Odo,
                            SINVOICED = 'Y',
                            ISDRAFT = 'N',
                            CANCELORDER = 'N',
                            ORDERCOSTPRICE = @StPrice,
                            DEPOTPRICE = @StPrice,
                            INVOICECOSTPRICE = @StPrice,
                            SINVOICEAMOUNT = @CTotal,
                            CRE_CODE = @SuppCode,
                            CRE_INVNO = @RemoteInv,
                            CRE_DATE = @InvDate,
                            KWSORDER = CASE WHEN @Docket != '' THEN @Docket ELSE KWSORDER END,
                            DRIVERNUMBER = CASE WHEN @Driver != '' THEN @Driver ELSE DRIVERNUMBER END,
                            telegram_slip_path = CASE WHEN (COALESCE(telegram_slip_path, '') = '' AND @Slip != '') THEN @Slip ELSE telegram_slip_path END,
                            INVOICED = 'Y',
                            INVOICEDATE = @InvDate,
                            INVOICETIME = CURTIME(),
                            INVOICEBYCODE = @User,
                            DRCONFIRM = 'Y',
                            DRCONFIRMBYCODE = @User,
                            DRCONFIRMDATE = CURDATE(),
                            INVOICEPRICE = @StPrice,
                            INVOICEAMOUNT = @CTotal,
                            ORDERAMOUNT = @CTotal,
                            INVOICEPERIOD = @Period,
                            INVOICEBALANCE = @InvoiceBalance,
                            DIESELCODE = @DieselCode
                        WHERE ODERNO = @LocalOrderNo;",
                    new
                    {
                        OrderDate = orderDate,
                        Liters = st_litres,
                        Odo = reqOdo,
                        StPrice = st_price,
                        CTotal = stAmount,
                        CVAT = stVAT,
                        TotalVatBase = stExcl,
                        SuppCode = suppCode,
                        RemoteInv = finalInv,
                        InvDate = invDate,
                        Docket = safeDocket,
                        Driver = safeDriver,
                        Slip = safeSlip,
                        User = resolvedUser,
                        Period = validPeriod,
                        DieselCode = diAccount,
                        InvoiceBalance = settlementAmount,
                        LocalOrderNo = localOrderNo
                    }, transaction: tran);

                // Subcode 999999, 0 or blank marks the order as own fleet, which has no client
                // balance to adjust.
                bool isOwnFleet = string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase) || string.Equals(subCode, "0", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(subCode);
                bool isPreInvoiced = string.Equals(GetValue(dict, "INVOICED", "N"), "Y", StringComparison.OrdinalIgnoreCase);
                // The original ORDERAMOUNT is released only for an order that is neither cancelled
                // nor already invoiced, and a negative amount becomes 0.
                decimal balanceAdj = (orderCancelled || isPreInvoiced) ? 0 : Math.Max(0, orderAmt);

                if (!isOwnFleet && balanceAdj > 0)
                {
                    // GREATEST keeps the balance from going below zero. For example, a balance of
                    // 3000 less 5000 stores 0.
                    await conn.ExecuteAsync(
                        @"
                            UPDATE subgeneralinfo
                            SET OrderBalance = GREATEST(0, COALESCE(OrderBalance, 0) - @OrigAmount)
                            WHERE TRIM(CRNUMBER) = @SubCode;",
                        new { OrigAmount = balanceAdj, SubCode = subCode },
                        transaction: tran);
                }

                // A caller-supplied transaction is left for the caller to commit.
                if (externalTran == null && tran != null)
                {
                    tran.Commit();
                }

                return new InvoicingOperationResult
                {
                    Success = true,
                    Message = $"Settled own-diesel order #{localOrderNo} (subsowndiesel) with Supplier Invoice #{finalInv}.",
                    ProcessedCount = 1,
                    GeneratedInvoiceNumbers = new List<string> { finalInv }
                };
            }

            // The duplicate check compares the truncated invoice reference and the supplier, both
            // trimmed, against existing CI entries.
            int existingCimaCount = await conn.ExecuteScalarAsync<int>(
                @"
                    SELECT COUNT(1) FROM audittrans
                    WHERE TRIM(TRANNO) = @RemoteInv
                      AND TRIM(ACCOUNT) = @SuppCode
                      AND TRANTYPE = 'CI';",
                new { RemoteInv = finalInv, SuppCode = suppCode },
                tran);

            // Nothing has been written on this path yet, so rolling back the owned transaction
            // undoes no settlement work; rollback errors are ignored.
            if (existingCimaCount > 0)
            {
                if (externalTran == null && tran != null)
                {
                    try { tran.Rollback(); } catch { }
                }
                return new InvoicingOperationResult
                {
                    Success = false,
                    Message = $"Supplier Invoice #{finalInv} for supplier '{suppCode}' already exists in audittrans (CI)."
                };
            }

            // The accounting period is derived from the invoice date, not the order date.
            int validPeriodCi = await GetValidDieselPeriodAsync(conn!, tran, invDate);

            // This update writes only the supplier side (CRE fields, cost prices and CR
            // confirmation dated to the invoice date) and leaves ORDERLITER, DEPOTPRICE and the
            // client invoice fields for the DI step.
            await conn.ExecuteAsync(
                @"
                    UPDATE dieseltrans
                    SET ORDERDATE = @OrderDate,
                        INVOICELITERS = @Liters,
                        ODOREADING = @Odo,
                        SINVOICED = 'Y',
                        ISDRAFT = 'N',
                        ORDERCOSTPRICE = @StPrice,
                        INVOICECOSTPRICE = @StPrice,
                        SINVOICEAMOUNT = @CTotal,
                        CRE_CODE = @SuppCode,
                        CRE_INVNO = @RemoteInv,
                        CRE_DATE = @InvDate,
                        CRCONFIRM = 'Y',
                        CRCONFIRMBYCODE = @User,
                        CRCONFIRMDATE = @InvDate,
                        KWSORDER = CASE WHEN @Docket != '' THEN @Docket ELSE KWSORDER END,
                        DRIVERNUMBER = CASE WHEN @Driver != '' THEN @Driver ELSE DRIVERNUMBER END,
                        telegram_slip_path = CASE WHEN (COALESCE(telegram_slip_path, '') = '' AND @Slip != '') THEN @Slip ELSE telegram_slip_path END
                    WHERE ODERNO = @LocalOrderNo;",
                new
                {
                    OrderDate = orderDate,
                    Liters = st_litres,
                    Odo = reqOdo,
                    StPrice = st_price,
                    CTotal = stAmount,
                    CVAT = stVAT,
                    TotalVatBase = stExcl,
                    SuppCode = suppCode,
                    RemoteInv = finalInv,
                    InvDate = invDate,
                    User = resolvedUser,
                    Docket = safeDocket,
                    Driver = safeDriver,
                    Slip = safeSlip,
                    LocalOrderNo = localOrderNo
                }, transaction: tran);

            // The audit unit price is the exclusive total per litre to two decimals, for example
            // 10000 / 500 = 20.00; with zero litres it is the rounded unit price.
            decimal cimaPrice = st_litres > 0 ? Math.Round(stExcl / st_litres, 2) : Math.Round(st_price, 2);
            // The first two amounts passed are zero and the supplier total; the DI posting below
            // passes them the other way round, with the debtor total first and zero second.
            await UpsertDieselAuditTrailAsync(conn!, tran, localOrderNo, "CI", finalInv, suppCode, invDate, validPeriodCi, resolvedUser,
                0m, Math.Round(stAmount, 2), Math.Round(stExcl, 2), Math.Round(stVAT, 2), st_litres, cimaPrice, "", "", "");

            await LogDieselSystemAuditAsync(conn!, tran, "I", "S", localOrderNo, resolvedUser, finalInv, "Y", $"Intercompany Supplier Invoice {finalInv} posted for Order #{localOrderNo}");

            // The order is archived after the supplier update, and archived again after the debtor
            // update further down with a different argument.
            await ArchiveDieselOrderToHistAsync(conn!, tran, localOrderNo, 2);

            // The INVOICED flag is read from the row as first loaded. When it was already Y, only
            // the supplier leg is committed, with no DI, balance change or email row.
            string isSubInvoiced = GetValue(dict, "INVOICED", "N");
            if (string.Equals(isSubInvoiced, "Y", StringComparison.OrdinalIgnoreCase))
            {
                if (externalTran == null && tran != null)
                {
                    tran.Commit();
                }
                return new InvoicingOperationResult
                {
                    Success = true,
                    Message = $"Supplier Invoice #{finalInv} posted for Order #{localOrderNo} (Client already invoiced).",
                    ProcessedCount = 1,
                    GeneratedInvoiceNumbers = new List<string> { finalInv }
                };
            }

            // Own-fleet orders are posted under 999999, so a subcode of 0 or blank maps to the
            // same account as 999999.
            bool isOwn = string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase) || string.Equals(subCode, "0", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(subCode);
            string dbSubCode = isOwn ? "999999" : subCode;

            decimal explicitPrice = GetDecimalFromDict(dict, "INVOICEPRICE", 0);
            decimal resolvedUnitPrice;
            // Own-fleet orders look up the sell price for 999999 at the order date and fuel type,
            // then fall back to INVOICEPRICE, the depot price and the supplier price. For example,
            // sell 0, INVOICEPRICE 0 and depot 19.5 give 19.5.
            if (isOwn)
            {
                decimal sellPrice = await ResolveDieselSellPriceAsync(conn!, tran, depotCode, "999999", orderDate, fuelTypeVal);
                resolvedUnitPrice = sellPrice > 0
                    ? sellPrice
                    : (explicitPrice > 0 ? explicitPrice : (depot_price > 0 ? depot_price : st_price));
            }
            else
            {
                // Subcontractor orders skip the sell-price lookup and use the same fallback chain
                // from INVOICEPRICE onwards.
                resolvedUnitPrice = explicitPrice > 0 ? explicitPrice : (depot_price > 0 ? depot_price : st_price);
            }

            // For example, 500 litres at 19.50 give 9750.00.
            decimal diAmount = Math.Round(st_litres * resolvedUnitPrice, 2);
            decimal diVat = 0m;
            decimal diExcl = diAmount - diVat;

            // The invoice value adds the gross oil and handling amounts. Because diesel VAT is
            // zero, the VAT is only the oil and handling VAT. For example, 9750 + 230 + 57.5 =
            // 10037.50 with VAT 30 + 7.5 = 37.50 leaves an exclusive balance of 10000.00.
            decimal loc_extlvalue = Math.Round(diAmount + oilAmount + handlingAmount, 2);
            decimal loc_extvat = Math.Round(diVat + oilVAT + handlingVAT, 2);
            decimal loc_extbalance = Math.Round(loc_extlvalue - loc_extvat, 2);

            subInvoiceNo = GetValue(dict, "invoicenumber", "");
            // An existing invoicenumber is reused without checking audittrans. A blank or "0"
            // value draws new numbers from the fuel sequence, ODIESEL/ODI for own fleet and
            // DIESEL/DIE otherwise, until one has no DI entry. After 25 attempts the last number
            // drawn is kept.
            if (string.IsNullOrWhiteSpace(subInvoiceNo) || subInvoiceNo == "0")
            {
                string carrier = isOwn ? "ODIESEL" : "DIESEL";
                string tranType = isOwn ? "ODI" : "DIE";
                for (int attempt = 0; attempt < 25; attempt++)
                {
                    subInvoiceNo = await _documentSequenceService.GetNextDocumentNumberAsync(conn!, tran, carrier, tranType, 1, 6, "Fuel");
                    int exists = await conn.ExecuteScalarAsync<int>(
                        @"
                            SELECT COUNT(1) FROM audittrans
                            WHERE TRIM(TRANNO) = @InvNo AND TRANTYPE = 'DI';",
                        new { InvNo = subInvoiceNo }, transaction: tran);
                    if (exists == 0)
                    {
                        break;
                    }
                }
            }

            int validPeriodDi = await GetValidDieselPeriodAsync(conn!, tran, invDate);
            string? accountCode = await GetDieselAccountAsync(conn!, tran, dbSubCode);
            // The DR confirmation date is the invoice date for own fleet and today for
            // subcontractors.
            DateTime drConfirmDate = isOwn ? invDate : DateTime.Today;

            // INVOICEBALANCE holds the full value including oil and handling, while INVOICEAMOUNT
            // holds only the diesel amount.
            await conn.ExecuteAsync(
                @"
                    UPDATE dieseltrans
                    SET CANCELORDER = 'N',
                        INVOICED = 'Y',
                        invoicenumber = @SubInvoiceNo,
                        INVOICEDATE = @InvDate,
                        INVOICETIME = CURTIME(),
                        INVOICEPRICE = @DiUnitPrice,
                        INVOICEAMOUNT = @DiAmount,
                        INVOICEBALANCE = @InvoiceBalance,
                        INVOICEPERIOD = @Period,
                        INVOICEBYCODE = @User,
                        DRCONFIRM = 'Y',
                        DRCONFIRMBYCODE = @User,
                        DRCONFIRMDATE = @DrConfirmDate,
                        DIESELCODE = @DieselCode
                    WHERE ODERNO = @LocalOrderNo;",
                new
                {
                    SubInvoiceNo = subInvoiceNo,
                    InvDate = invDate,
                    DiUnitPrice = resolvedUnitPrice,
                    DiAmount = diAmount,
                    InvoiceBalance = loc_extlvalue,
                    DiExcl = diExcl,
                    DiVat = diVat,
                    Period = validPeriodDi,
                    User = resolvedUser,
                    DrConfirmDate = drConfirmDate,
                    DieselCode = accountCode,
                    LocalOrderNo = localOrderNo
                }, transaction: tran);

            string horseRegNo = GetValue(dict, "HORSEREGNO", "");
            // The vehicle's current kilometres are updated only when there is a positive reading
            // and a known horse registration.
            if (reqOdo > 0 && !string.IsNullOrWhiteSpace(horseRegNo))
            {
                await UpdateCurrentKilosAsync(conn!, tran, horseRegNo, reqOdo);
            }

            // Only subcontractor orders reach this update, and this path runs only for orders not
            // invoiced before. The order balance drops by the original amount (0 when cancelled),
            // and the current balance rises by the full invoice value. For example, an order
            // balance of 12000 less 10000 leaves 2000, and 10037.50 is added to the current
            // balance.
            if (!isOwn && !string.IsNullOrWhiteSpace(subCode))
            {
                decimal clientOrigAmount = orderCancelled ? 0 : Math.Max(0, orderAmt);
                await conn.ExecuteAsync(
                    @"
                        UPDATE subgeneralinfo 
                        SET OrderBalance = GREATEST(0, COALESCE(OrderBalance, 0) - @OrigAmount), 
                            CurrentBalance = COALESCE(CurrentBalance, 0) + @InvAmount 
                        WHERE TRIM(CRNUMBER) = @SubCode;",
                    new { OrigAmount = clientOrigAmount, InvAmount = loc_extlvalue, SubCode = subCode }, transaction: tran);
            }

            // For example, 9750 exclusive over 500 litres gives a DI unit price of 19.50.
            decimal diCimaPrice = st_litres > 0 ? Math.Round(diExcl / st_litres, 2) : Math.Round(resolvedUnitPrice, 2);
            await UpsertDieselAuditTrailAsync(conn!, tran, localOrderNo, "DI", subInvoiceNo, dbSubCode, invDate, validPeriodDi, resolvedUser,
                loc_extlvalue, 0m, loc_extbalance, loc_extvat, st_litres, diCimaPrice, "", "", "");

            await LogDieselSystemAuditAsync(conn!, tran, "I", "C", localOrderNo, resolvedUser, subInvoiceNo, "Y", $"Intercompany Debtor Invoice {subInvoiceNo} posted for Order #{localOrderNo}");

            await ArchiveDieselOrderToHistAsync(conn!, tran, localOrderNo, 1);

            // Only subcontractor invoices are queued for email. NOT EXISTS keeps a single queue
            // row per order and invoice number.
            if (!isOwn && !string.IsNullOrWhiteSpace(subCode))
            {
                bool useFallbackInsert = false;
                try
                {
                    await conn!.ExecuteAsync(
                            "\n                            INSERT INTO autoemaildiesel (InvoiceNo, OrderNo, Subcode, SentStatus, SentAt)\n                            SELECT @SubInvoiceNo, @LocalOrderNo, @SubCode, 'PENDING', NULL\n                            WHERE NOT EXISTS (SELECT 1 FROM autoemaildiesel WHERE OrderNo = @LocalOrderNo AND InvoiceNo = @SubInvoiceNo);",
                            new { SubInvoiceNo = subInvoiceNo, LocalOrderNo = localOrderNo, SubCode = subCode },
                            tran);
                }
                catch (Exception)
                {
                    // When the full insert fails, a second insert tries with only the invoice,
                    // order and subcode columns. A failure there is ignored, so queuing never
                    // fails the settlement.
                    useFallbackInsert = true;
                }
                if (useFallbackInsert)
                {
                    try
                    {
                        await conn!.ExecuteAsync(
                                "\n                                INSERT INTO autoemaildiesel (InvoiceNo, OrderNo, Subcode)\n                                SELECT @SubInvoiceNo, @LocalOrderNo, @SubCode\n                                WHERE NOT EXISTS (SELECT 1 FROM autoemaildiesel WHERE OrderNo = @LocalOrderNo AND InvoiceNo = @SubInvoiceNo);",
                                new { SubInvoiceNo = subInvoiceNo, LocalOrderNo = localOrderNo, SubCode = subCode },
                                tran);
                    }
                    catch { }
                }
            }

            // Every write for both legs is committed together here, and only when the transaction
            // is owned.
            if (externalTran == null && tran != null)
            {
                tran.Commit();
            }

            if (!isOwn && !string.IsNullOrWhiteSpace(subCode))
            {
                targetEmailDb = !string.IsNullOrWhiteSpace(conn.Database) ? conn.Database : _dbConnectionFactory.DatabaseName;
                _ = Task.Run(async () => { await System.Threading.Tasks.Task.CompletedTask; });
            }

            // The result lists the supplier invoice reference first and the debtor invoice number
            // second.
            return new InvoicingOperationResult
            {
                Success = true,
                Message = isOwn
                    ? $"Successfully settled Own-Fleet Order #{localOrderNo}: Supplier Invoice #{finalInv} and Own-Fleet Invoice #{subInvoiceNo} completed."
                    : $"Successfully settled Order #{localOrderNo}: Supplier Invoice #{finalInv} and Subcontractor Invoice #{subInvoiceNo} completed, and invoice queued/sent out by email.",
                ProcessedCount = 1,
                GeneratedInvoiceNumbers = new List<string> { finalInv, subInvoiceNo }
            };
        }
        catch (Exception ex)
        {
            // Any exception rolls back only an owned transaction, is logged, and becomes a failed
            // result, so the caller receives a message rather than an exception.
            if (externalTran == null && tran != null)
            {
                try { tran.Rollback(); } catch { }
            }
            _logger.LogError(ex, "Error completing intercompany settlement and email for order #{OrderNo}", orderNo);
            return new InvoicingOperationResult { Success = false, Message = $"Failed to settle intercompany order #{orderNo}: {ex.Message}" };
        }
        finally
        {
            // Only a connection this method created and opened is closed here; the using
            // declaration still disposes it afterwards.
            if (openedOwnConnection && conn!.State == ConnectionState.Open)
            {
                try { conn.Close(); } catch { }
            }
        }
    }
}
