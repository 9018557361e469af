/*
 * Settles one washbay order in a single database transaction, recording a supplier invoice (CI)
 * and, for subcontractor orders, a customer invoice (DI). The method reads the order with its
 * depot and subcontractor details, rejects it on the failing guards, then works out the invoice
 * numbers, supplier code and VAT amounts. It writes the washbaytrans row only if it is not yet
 * supplier-invoiced, then calls the WashbaysController helpers to sync audittrans and archive the
 * order. It uses the caller's connection and transaction when given, so commit, rollback and close
 * stay with the owner. A subcontractor invoice email is sent in the background only after commit.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class WashbayInvoicingService : IWashbayInvoicingService
    {
        public async Task<WashbayInvoicingOperationResult> CompleteIntercompanySettlementAndEmailAsync(
            int orderNo,
            string remoteInvoiceNo,
            decimal amount,
            string supplierCode = null,
            string user = null,
            IDbConnection externalConn = null,
            DateTime? remoteInvoiceDate = null,
            decimal? remoteVatAmount = null,
            decimal? remoteInclAmount = null,
            IDbTransaction externalTran = null)
        {
            var result = new WashbayInvoicingOperationResult { OrderNo = orderNo };
            // A connection is created here only when the caller gave none; the outer finally
            // disposes it, while a caller's connection is never disposed by this method.
            IDbConnection localConn = externalConn == null ? _dbConnectionFactory.CreateConnection() : null;
            try
            {
                // shouldClose is true only when this method both owns the connection and opened
                // it, so a caller's connection that arrives closed is opened here but left open.
                var conn = externalConn ?? localConn!;
                var shouldClose = false;
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                    shouldClose = externalConn == null;
                }
                
                // A transaction is begun only when the caller supplied none, and every rollback or
                // commit below is guarded by the same test, so a caller's transaction is never
                // ended here.
                using var tran = externalTran == null ? conn.BeginTransaction() : null;

                try
                {
                    // Every query and helper call below runs on activeTran, so all reads and
                    // writes share one transaction whichever side owns it.
                    var activeTran = externalTran ?? tran;

                    // 1. Fetch current order state
                    var order = await conn.QueryFirstOrDefaultAsync<dynamic>(
                        @"
                    SELECT 
                        dt.*, 
                        d.DEPOTNAME,
                        COALESCE(d.st_supplier, '') AS st_supplier,
                        s.CRNAME AS CustomerName,
                        COALESCE(s.CRE_VAT_NO, '') AS CustomerVatNo
                    FROM washbaytrans dt
                    LEFT JOIN washbay_depots d ON d.DEPOTCODE = dt.DEPOTCODE
                    LEFT JOIN subgeneralinfo s ON s.CRNUMBER = dt.SUBCODE
                    WHERE dt.ORDERNO = @OrderNo LIMIT 1;",
                        new { OrderNo = orderNo },
                        transaction: activeTran
                    );

                    // An unknown order number ends the call with Success false after rolling back
                    // the transaction this method began.
                    if (order == null)
                    {
                        if (externalTran == null && tran != null)
                        {
                            try { tran.Rollback(); } catch { }
                        }
                        result.Success = false;
                        result.Message = $"Washbay order #{orderNo} not found for reciprocal settlement.";
                        return result;
                    }

                    // The row is dynamic, so column reads such as CANCELORDER or SINVOICED come
                    // back null when the column is absent or NULL, and each read below supplies
                    // its own default.
                    dynamic orderDyn = order;

                    // 1.5 Guard: Check for Cancelled Status & Age (14 Days)
                    if (string.Equals(Convert.ToString(orderDyn.CANCELORDER ?? "N"), "Y", StringComparison.OrdinalIgnoreCase))
                    {
                        // A cancel time that cannot be converted is swallowed and left null, and
                        // the test below treats a null date as too old.
                        var cancelledDate = (DateTime?)null;
                        try 
                        {
                            if (orderDyn.CANCELDATETIME != null)
                            {
                                cancelledDate = Convert.ToDateTime(orderDyn.CANCELDATETIME);
                            }
                        }
                        catch { }

                        // A cancelled order passes only if its cancel date is within the last 14
                        // days; for example, one cancelled 10 days ago proceeds, and the update
                        // later sets CANCELORDER back to 'N'.
                        if (!cancelledDate.HasValue || cancelledDate.Value.Date < DateTime.Today.AddDays(-14))
                        {
                            if (externalTran == null && tran != null)
                            {
                                try { tran.Rollback(); } catch { }
                            }
                            result.Success = false;
                            result.Message = $"Washbay order #{orderNo} is cancelled (older than 14 days) and cannot be settled.";
                            return result;
                        }
                    }

                    // 2. Determine effective dates & periods
                    var effectiveInvDate = (remoteInvoiceDate.HasValue && remoteInvoiceDate.Value.Year >= 2000) ? remoteInvoiceDate.Value.Date : DateTime.Today;
                    // The invoice date comes from remoteInvoiceDate when it has a year of 2000 or
                    // later, else today; the period is year times 100 plus month, so month 7 of
                    // year YYYY becomes YYYY07.
                    int effectivePeriod = (effectiveInvDate.Year * 100) + effectiveInvDate.Month;
                    // The user name falls back to APIUSER when blank, and it is written to both
                    // SINVOICEDBY and CINVOICEDBY.
                    string resolvedUser = !string.IsNullOrWhiteSpace(user) ? user : "APIUSER";

                    // 3. Generate (or Reuse) CI number for corresponding washbay order
                    string? sinvNo;
                    // A remote invoice number is used as the CI number after trimming and cutting
                    // to 15 characters, so a 20-character value keeps only its first 15.
                    if (!string.IsNullOrWhiteSpace(remoteInvoiceNo))
                    {
                        var trimmedRemote = remoteInvoiceNo.Trim();
                        sinvNo = trimmedRemote.Length > 15 ? trimmedRemote.Substring(0, 15) : trimmedRemote;
                    }
                    else
                    {
                        // Default local generation
                        var sPrefix = await GetInvoicePrefixAsync(conn, "CIN", "ASI", activeTran);
                        // Without the sequence service, or when it throws, the CI number becomes
                        // the prefix plus the order number padded to six digits, so order 42 gives
                        // the prefix followed by 000042.
                        if (_documentSequenceService != null)
                        {
                            try
                            {
                                sinvNo = activeTran != null 
                                    ? await _documentSequenceService.GetNextDocumentNumberAsync(conn, activeTran, "CIN", sPrefix, 1, 6, "Creditors")
                                    : await _documentSequenceService.GetNextDocumentNumberAsync("CIN", sPrefix, 1, 6, "Creditors");
                            }
                            catch
                            {
                                sinvNo = $"{sPrefix}{orderNo:D6}";
                            }
                        }
                        else
                        {
                            sinvNo = $"{sPrefix}{orderNo:D6}";
                        }

                        // Locally built numbers are also held to 15 characters, matching the
                        // remote branch.
                        if (sinvNo.Length > 15)
                        {
                            sinvNo = sinvNo.Substring(0, 15);
                        }
                    }

                    // 4. Determine order excl amount
                    decimal sExcl = amount > 0
                        ? Math.Round(amount, 2)
                        : Math.Round(Convert.ToDecimal(orderDyn.ORDERCOSTPRICE ?? orderDyn.DEPOTPRICE ?? orderDyn.AMOUNT ?? 0m), 2);

                    // 5. Resolve Forwarding Supplier Code
                    string resolvedSuppCode = supplierCode?.Trim() ?? "";
                    // The supplier code is chosen in order from the argument, the order's
                    // SUPPLIERCODE, then the depot's st_supplier, trimming each and skipping
                    // blanks, with INTERCOMPANY as the last fallback.
                    if (string.IsNullOrWhiteSpace(resolvedSuppCode))
                    {
                        resolvedSuppCode = Convert.ToString(orderDyn.SUPPLIERCODE ?? "")!.Trim();
                    }
                    if (string.IsNullOrWhiteSpace(resolvedSuppCode))
                    {
                        resolvedSuppCode = Convert.ToString(orderDyn.st_supplier ?? "")!.Trim();
                    }
                    if (string.IsNullOrWhiteSpace(resolvedSuppCode))
                    {
                        resolvedSuppCode = "INTERCOMPANY";
                    }

                    // 6. Resolve standard VAT rate
                    decimal stdVatRate = await ResolveStandardVatRateAsync(conn, effectiveInvDate, activeTran);
                    // The rate is held as a percentage and turned into a fraction here, so 15
                    // becomes 0.15.
                    decimal stdVatFraction = stdVatRate / 100.0m;

                    // 6.5 Look up the supplier's VAT number
                    string supplierVatNo = (await conn.ExecuteScalarAsync<string>(
                        "\n                    SELECT TRIM(COALESCE(CRE_VAT_NO, ''))\n                    FROM subgeneralinfo\n                    WHERE TRIM(CRNUMBER) = @SupplierCode\n                    LIMIT 1;",
                        new { SupplierCode = resolvedSuppCode },
                        transaction: activeTran
                    )) ?? "";

                    // The company name and VAT number stay empty if the read fails or finds no
                    // row; an empty company VAT number later makes the customer VAT rate zero.
                    string rawCompanyName = "";
                    string companyVatNo = "";
                    try
                    {
                        var compRow = await conn.QueryFirstOrDefaultAsync<dynamic>(
                            "SELECT TRIM(COALESCE(COMPANYNAME, '')) AS CompanyName, TRIM(COALESCE(COMPANYVAT, '')) AS CompanyVat FROM companyinfo LIMIT 1;", 
                            null, activeTran);
                        if (compRow != null)
                        {
                            rawCompanyName = (compRow.CompanyName ?? "").ToString().Trim();
                            companyVatNo = (compRow.CompanyVat ?? "").ToString().Trim();
                        }
                    }
                    catch { }

                    // 7. Resolve SVAT and re-align inclusive with remote total exactly
                    decimal sVat;
                    // sExcl is amount rounded to two places when positive, otherwise the first
                    // non-null of ORDERCOSTPRICE, DEPOTPRICE and AMOUNT. This first VAT figure
                    // prefers the remote VAT, then remote inclusive minus exclusive, then the
                    // standard rate, and it decides only whether the no-VAT-number check below
                    // rejects the invoice.
                    if (remoteVatAmount.HasValue)
                    {
                        sVat = Math.Round(remoteVatAmount.Value, 2);
                    }
                    else if (remoteInclAmount.HasValue && remoteInclAmount.Value > sExcl)
                    {
                        sVat = Math.Round(remoteInclAmount.Value - sExcl, 2);
                    }
                    else
                    {
                        sVat = Math.Round(sExcl * stdVatFraction, 2);
                    }

                    decimal sVatPerc;
                    decimal sIncl;
                    // With no supplier VAT number, any positive VAT rejects the settlement with a
                    // message naming the supplier, company and amount; otherwise the invoice is
                    // recorded with zero VAT and inclusive equal to exclusive.
                    if (string.IsNullOrWhiteSpace(supplierVatNo))
                    {
                        if (sVat > 0m)
                        {
                            if (externalTran == null && tran != null)
                            {
                                try { tran.Rollback(); } catch { }
                            }
                            var compDisplay = FormatCompanyDisplayName(rawCompanyName);
                            result.Success = false;
                            result.Message = $"Supplier {resolvedSuppCode} has no VAT number on {compDisplay}, but invoice {sinvNo} includes R {sVat:0.00} VAT. Please capture the supplier's VAT number first.";
                            return result;
                        }
                        sVatPerc = 0m;
                        sVat = 0m;
                        sIncl = sExcl;
                    }
                    else
                    {
                        // A remote VAT of zero or less counts as explicit zero VAT only if the
                        // remote inclusive is absent or within 0.02 of the exclusive amount.
                        bool hasExplicitZeroVat = remoteVatAmount.HasValue && remoteVatAmount.Value <= 0m
                            && (!remoteInclAmount.HasValue || Math.Abs(remoteInclAmount.Value - sExcl) <= 0.02m);

                        if (hasExplicitZeroVat)
                        {
                            sVatPerc = 0m;
                            sVat = 0m;
                            sIncl = sExcl;
                        }
                        else
                        {
                            // In this branch the VAT is recalculated: a positive remote VAT is
                            // kept, else exclusive times the standard rate, so the
                            // remote-inclusive fallback from above is not carried over.
                            sVatPerc = stdVatRate;
                            sVat = remoteVatAmount.HasValue && remoteVatAmount.Value > 0m
                                ? Math.Round(remoteVatAmount.Value, 2)
                                : Math.Round(sExcl * stdVatFraction, 2);
                            // The remote inclusive is kept when within 0.05 of exclusive plus VAT;
                            // for example, with 100.00 exclusive at a rate of 15, VAT is 15.00 and
                            // a remote inclusive of 115.04 is kept, while 115.10 gives 115.00.
                            sIncl = (remoteInclAmount.HasValue && Math.Abs(remoteInclAmount.Value - (sExcl + sVat)) <= 0.05m)
                                ? Math.Round(remoteInclAmount.Value, 2)
                                : sExcl + sVat;
                        }
                    }

                    // 8. Idempotency check: Already settled?
                    if (string.Equals(Convert.ToString(orderDyn.SINVOICED ?? "N").Trim(), "Y", StringComparison.OrdinalIgnoreCase))
                    {
                        // Because this check runs after the VAT checks, an already
                        // supplier-invoiced order whose supplier lacks a VAT number gets the VAT
                        // message instead of this one.
                        if (externalTran == null && tran != null)
                        {
                            try { tran.Rollback(); } catch { }
                        }
                        result.Success = false;
                        result.Message = $"Washbay order #{orderNo} is already supplier-invoiced ({orderDyn.SINVNO?.ToString()?.Trim() ?? ""}).";
                        return result;
                    }

                    // 9. Verify SI number does not already exist in audittrans
                    var siExists = await conn.ExecuteScalarAsync<int>(
                        @"
                    SELECT COUNT(1) FROM audittrans
                    WHERE TRIM(TRANNO) = @SInvNo
                      AND TRIM(ACCOUNT) = @SupplierCode
                      AND TRANTYPE = 'CI';",
                        new { SInvNo = sinvNo, SupplierCode = resolvedSuppCode },
                        transaction: activeTran
                    );

                    // A CI with the same trimmed number already posted against the same supplier
                    // in audittrans stops the settlement, so one supplier never gets the number
                    // twice.
                    if (siExists > 0)
                    {
                        if (externalTran == null && tran != null)
                        {
                            try { tran.Rollback(); } catch { }
                        }
                        result.Success = false;
                        result.Message = $"Supplier Invoice #{sinvNo} for supplier '{resolvedSuppCode}' already exists in audittrans (CI).";
                        return result;
                    }

                    // 10. Determine if order is Own-Fleet or Subcontractor
                    string subCode = (orderDyn.SUBCODE?.ToString() ?? "")!.Trim();
                    // A blank sub code, "999999" or "0" marks the order as own-fleet, which writes
                    // both sides from the supplier figures and sends no email.
                    bool isOwnFleet = string.IsNullOrWhiteSpace(subCode)
                                   || subCode.Equals("999999", StringComparison.OrdinalIgnoreCase)
                                   || subCode.Equals("0", StringComparison.OrdinalIgnoreCase);

                    // 11. Check existing Customer DI number
                    string cinvNo = (orderDyn.CINVNO?.ToString()?.Trim() ?? "");
                    // A stored customer invoice number of "0" is handled the same as no number.
                    if (cinvNo == "0")
                    {
                        cinvNo = "";
                    }

                    if (isOwnFleet)
                    {
                        // A blank customer invoice number is passed as null, so CINVNO is written
                        // as NULL instead of an empty string.
                        string? cinvNoArg = !string.IsNullOrWhiteSpace(cinvNo) ? cinvNo : null;

                        // The customer side copies the supplier exclusive, VAT, inclusive and
                        // rate. The SINVOICED condition makes the update write nothing when
                        // another settlement got there after the read above.
                        var orFF = await conn.ExecuteAsync(
                            @"
                        UPDATE washbaytrans SET
                            CANCELORDER = 'N',
                            SINVOICED = 'Y',
                            SINVNO = @SInvNo,
                            SINVDATE = @SInvDate,
                            SINVPERIOD = @SInvPeriod,
                            SINVOICEDBY = @User,
                            SINVEXCL = @SExcl,
                            SINVVAT = @SVat,
                            SINVINCL = @SIncl,
                            SVATPERC = @SVatPerc,
                            SUPPLIERCODE = @SupplierCode,
                            ORDERCOSTPRICE = @SExcl,
                            INVOICECOSTPRICE = @SExcl,
                            CINVOICED = 'Y',
                            CINVNO = @CInvNo,
                            CINVDATE = @CInvDate,
                            CINVPERIOD = @CInvPeriod,
                            CINVOICEDBY = @User,
                            CINVEXCL = @SExcl,
                            CINVVAT = @SVat,
                            CINVINCL = @SIncl,
                            CVATPERC = @SVatPerc,
                            ORDERCOMP = 'Y'
                        WHERE ORDERNO = @OrderNo
                          AND COALESCE(SINVOICED, 'N') != 'Y';",
                            new
                            {
                                SInvNo = sinvNo,
                                SInvDate = effectiveInvDate.ToString("yyyy-MM-dd"),
                                SInvPeriod = effectivePeriod,
                                User = resolvedUser,
                                SExcl = sExcl,
                                SVat = sVat,
                                SIncl = sIncl,
                                SVatPerc = sVatPerc,
                                SupplierCode = resolvedSuppCode,
                                CInvNo = cinvNoArg,
                                CInvDate = effectiveInvDate.ToString("yyyy-MM-dd"),
                                CInvPeriod = effectivePeriod,
                                OrderNo = orderNo
                            },
                            transaction: activeTran
                        );

                        // No rows updated means the order was supplier-invoiced between the read
                        // and the write, so the settlement is rolled back and reported as
                        // concurrent.
                        if (orFF == 0)
                        {
                            if (externalTran == null && tran != null)
                            {
                                try { tran.Rollback(); } catch { }
                            }
                            result.Success = false;
                            result.Message = $"Washbay order #{orderNo} was already settled concurrently.";
                            return result;
                        }

                        // audittrans is synced from the updated row before the row is archived,
                        // and both run inside the transaction so that a failure in either rolls
                        // back the update through the catch below.
                        await Talnomex.Dashboard.Backend.Controllers.WashbaysController.SyncWashbayAuditTransAsync(conn, orderNo, resolvedUser, activeTran);
                        await Talnomex.Dashboard.Backend.Controllers.WashbaysController.ArchiveWashbayOrderToHistAsync(conn, activeTran, orderNo, _logger);

                        // Commit happens only for a transaction begun here; with a caller's
                        // transaction the written rows stay uncommitted until the caller commits.
                        if (externalTran == null && tran != null)
                        {
                            tran.Commit();
                        }

                        // For own-fleet orders both inclusive totals are the supplier inclusive,
                        // and only the CI number goes into GeneratedInvoiceNumbers.
                        result.Success = true;
                        result.CInvNo = cinvNoArg;
                        result.SInvNo = sinvNo;
                        result.CInvIncl = sIncl;
                        result.SInvIncl = sIncl;
                        result.ProcessedCount = 1;
                        result.GeneratedInvoiceNumbers.Add(sinvNo);
                        result.Message = $"Own-Fleet Order #{orderNo} settled successfully. CI: {sinvNo} (R {sIncl:0.00}).";
                        return result;
                    }

                    // 12. Subcontractor Order handling
                    // Check if the customer DI is already applied
                    bool alreadyCustomerInvoiced = string.Equals(Convert.ToString(orderDyn.CINVOICED ?? "N").Trim(), "Y", StringComparison.OrdinalIgnoreCase)
                                                   && !string.IsNullOrWhiteSpace(cinvNo);
                    // A DI number is generated only when the order has none; an existing number is
                    // reused even when CINVOICED is not 'Y'.
                    if (!alreadyCustomerInvoiced && string.IsNullOrWhiteSpace(cinvNo))
                    {
                        var prefix = await GetInvoicePrefixAsync(conn, "WASHBAY", "AWI", activeTran);
                        // Each attempt draws the next sequence number and stops at the first with
                        // no DI in audittrans; if all 25 are found in use, the loop ends with the
                        // last number drawn.
                        for (int attempt = 0; attempt < 25; attempt++)
                        {
                            if (_documentSequenceService != null)
                            {
                                try
                                {
                                    cinvNo = activeTran != null 
                                        ? await _documentSequenceService.GetNextDocumentNumberAsync(conn, activeTran, "WASHBAY", prefix, 1, 6, "Depot & Toll")
                                        : await _documentSequenceService.GetNextDocumentNumberAsync("WASHBAY", prefix, 1, 6, "Depot & Toll");
                                }
                                catch
                                {
                                    // The fallback number skips the audittrans check because the
                                    // loop breaks at once.
                                    cinvNo = $"{prefix}{orderNo:D6}";
                                    break;
                                }
                            }
                            else
                            {
                                cinvNo = $"{prefix}{orderNo:D6}";
                                break;
                            }

                            var docExists = await conn.ExecuteScalarAsync<int>(
                                "SELECT COUNT(1) FROM audittrans WHERE TRIM(TRANNO) = @InvNo AND TRANTYPE = 'DI';",
                                new { InvNo = cinvNo }, activeTran);
                            if (docExists == 0) break;
                        }

                        // The DI number is held to 15 characters after the loop, so the existence
                        // check above ran on the untruncated value.
                        if (cinvNo.Length > 15)
                        {
                            cinvNo = cinvNo.Substring(0, 15);
                        }
                    }

                    // Customer VAT is charged at the standard rate only when the company has a VAT
                    // number, regardless of the supplier's VAT status.
                    decimal cVatPerc = !string.IsNullOrWhiteSpace(companyVatNo) ? stdVatRate : 0m;
                    decimal baseCostPrice;
                    // The customer exclusive amount prefers the order's AMOUNT, then its CINVEXCL,
                    // taking each only when positive, and falls back to the supplier exclusive.
                    if (orderDyn.AMOUNT != null && Convert.ToDecimal(orderDyn.AMOUNT) > 0)
                    {
                        baseCostPrice = Math.Round(Convert.ToDecimal(orderDyn.AMOUNT), 2);
                    }
                    else if (orderDyn.CINVEXCL != null && Convert.ToDecimal(orderDyn.CINVEXCL) > 0)
                    {
                        baseCostPrice = Math.Round(Convert.ToDecimal(orderDyn.CINVEXCL), 2);
                    }
                    else
                    {
                        baseCostPrice = sExcl;
                    }

                    decimal cExcl = Convert.ToDecimal(baseCostPrice);
                    // For example, 200.00 exclusive at a rate of 15 gives VAT 30.00 and inclusive
                    // 230.00; with no company VAT number it gives VAT 0.00 and inclusive 200.00.
                    decimal cVat = Math.Round(cExcl * (cVatPerc / 100.0m), 2);
                    decimal cIncl = cExcl + cVat;

                    // Update washbaytrans
                    int rowsAffected;
                    // When the customer invoice already exists, only the supplier columns are
                    // written so the customer invoice figures are left untouched.
                    if (alreadyCustomerInvoiced)
                    {
                        rowsAffected = await conn.ExecuteAsync(
                            @"
                        UPDATE washbaytrans SET
                            CANCELORDER = 'N',
                            SINVOICED = 'Y',
                            SINVNO = @SInvNo,
                            SINVDATE = @SInvDate,
                            SINVPERIOD = @SInvPeriod,
                            SINVOICEDBY = @User,
                            SINVEXCL = @SExcl,
                            SINVVAT = @SVat,
                            SINVINCL = @SIncl,
                            SVATPERC = @SVatPerc,
                            SUPPLIERCODE = @SupplierCode,
                            ORDERCOSTPRICE = @SExcl,
                            INVOICECOSTPRICE = @SExcl,
                            ORDERCOMP = 'Y'
                        WHERE ORDERNO = @OrderNo
                          AND COALESCE(SINVOICED, 'N') != 'Y';",
                            new
                            {
                                SInvNo = sinvNo,
                                SInvDate = effectiveInvDate.ToString("yyyy-MM-dd"),
                                SInvPeriod = effectivePeriod,
                                User = resolvedUser,
                                SExcl = sExcl,
                                SVat = sVat,
                                SIncl = sIncl,
                                SVatPerc = sVatPerc,
                                SupplierCode = resolvedSuppCode,
                                OrderNo = orderNo
                            },
                            transaction: activeTran
                        );
                    }
                    else
                    {
                        rowsAffected = await conn.ExecuteAsync(
                            @"
                        UPDATE washbaytrans SET
                            CANCELORDER = 'N',
                            SINVOICED = 'Y',
                            SINVNO = @SInvNo,
                            SINVDATE = @SInvDate,
                            SINVPERIOD = @SInvPeriod,
                            SINVOICEDBY = @User,
                            SINVEXCL = @SExcl,
                            SINVVAT = @SVat,
                            SINVINCL = @SIncl,
                            SVATPERC = @SVatPerc,
                            SUPPLIERCODE = @SupplierCode,
                            ORDERCOSTPRICE = @SExcl,
                            INVOICECOSTPRICE = @SExcl,
                            CINVOICED = 'Y',
                            CINVNO = @CInvNo,
                            CINVDATE = @CInvDate,
                            CINVPERIOD = @CInvPeriod,
                            CINVOICEDBY = @User,
                            CINVEXCL = @CExcl,
                            CINVVAT = @CVat,
                            CINVINCL = @CIncl,
                            CVATPERC = @CVatPerc,
                            ORDERCOMP = 'Y'
                        WHERE ORDERNO = @OrderNo
                          AND COALESCE(SINVOICED, 'N') != 'Y';",
                            new
                            {
                                SInvNo = sinvNo,
                                SInvDate = effectiveInvDate.ToString("yyyy-MM-dd"),
                                SInvPeriod = effectivePeriod,
                                User = resolvedUser,
                                SExcl = sExcl,
                                SVat = sVat,
                                SIncl = sIncl,
                                SVatPerc = sVatPerc,
                                SupplierCode = resolvedSuppCode,
                                CInvNo = cinvNo,
                                CInvDate = effectiveInvDate.ToString("yyyy-MM-dd"),
                                CInvPeriod = effectivePeriod,
                                CExcl = cExcl,
                                CVat = cVat,
                                CIncl = cIncl,
                                CVatPerc = cVatPerc,
                                OrderNo = orderNo
                            },
                            transaction: activeTran
                        );
                    }
                    // As in the own-fleet branch, zero rows means another settlement wrote
                    // SINVOICED first, so nothing from this call is kept.
                    if (rowsAffected == 0)
                    {
                        if (externalTran == null && tran != null)
                        {
                            try { tran.Rollback(); } catch { }
                        }
                        result.Success = false;
                        result.Message = $"Washbay order #{orderNo} was already settled concurrently.";
                        return result;
                    }

                    // Synchronize audittrans statements
                    await Talnomex.Dashboard.Backend.Controllers.WashbaysController.SyncWashbayAuditTransAsync(conn, orderNo, resolvedUser, activeTran);
                    // Sync and archive run after the update and before the balance change and
                    // email queue row, all in the same transaction.
                    await Talnomex.Dashboard.Backend.Controllers.WashbaysController.ArchiveWashbayOrderToHistAsync(conn, activeTran, orderNo, _logger);

                    // The email goes out only for a newly invoiced subcontractor order; isOwnFleet
                    // is always false at this point, so the test depends on the other two
                    // conditions.
                    bool shouldDispatchSubEmail = !alreadyCustomerInvoiced
                                               && !isOwnFleet
                                               && !string.IsNullOrWhiteSpace(subCode);

                    if (shouldDispatchSubEmail)
                    {
                        // The subcontractor's running balance rises by the customer inclusive
                        // amount; the match uses the trimmed code, and no matching row leaves
                        // nothing changed.
                        await conn.ExecuteAsync(
                            @"
                        UPDATE subgeneralinfo 
                        SET CurrentBalance = COALESCE(CurrentBalance, 0) + @Amount 
                        WHERE TRIM(CRNUMBER) = @SubCode;",
                            new { Amount = cIncl, SubCode = subCode },
                            transaction: activeTran
                        );

                        // The queue insert skips a pair of order and invoice number that is
                        // already queued, and a failure here is only logged so the settlement
                        // still commits.
                        try
                        {
                            await conn.ExecuteAsync(
                                @"
                            INSERT INTO autoemailwashbay (InvoiceNo, OrderNo, Subcode)
                            SELECT @InvoiceNo, @OrderNo, @Subcode
                            WHERE NOT EXISTS (
                                SELECT 1 FROM autoemailwashbay
                                WHERE OrderNo = @OrderNo AND InvoiceNo = @InvoiceNo
                            );",
                                new
                                {
                                    InvoiceNo = cinvNo,
                                    OrderNo = orderNo,
                                    Subcode = subCode
                                },
                                transaction: activeTran
                            );
                        }
                        catch (Exception exAuto)
                        {
                            _logger.LogWarning(exAuto, "Could not enqueue autoemailwashbay row for washbay order #{OrderNo}", orderNo);
                        }
                    }

                    // The commit comes before the email is started, so the email never refers to
                    // an uncommitted invoice when this method owns the transaction.
                    if (externalTran == null && tran != null)
                    {
                        tran.Commit();
                    }

                    if (shouldDispatchSubEmail)
                    {
                        // Capture connection parameters before async dispatch
                        var targetEmailDb = !string.IsNullOrWhiteSpace(conn.Database) ? conn.Database : _dbConnectionFactory.DatabaseName;
                        // The email task is not awaited, so the result returns without waiting for
                        // it and its errors reach only the log.
                        _ = System.Threading.Tasks.Task.Run(async () =>
                        {
                            try
                            {
                                // The background task opens its own connection to the captured
                                // database name, so it does not use conn, which the finally below
                                // may close.
                                using var emailConn = _dbConnectionFactory.CreateConnectionForDatabase(targetEmailDb);
                                await SendWashbaySubcontractorInvoiceEmailAsync(orderNo, cinvNo, subCode, emailConn);
                            }
                            catch (Exception exBg)
                            {
                                _logger.LogError(exBg, "Background dispatch of subcontractor washbay invoice email failed for order #{OrderNo}", orderNo);
                            }
                        });
                    }

                    result.Success = true;
                    result.CInvNo = cinvNo;
                    result.SInvNo = sinvNo;
                    // GeneratedInvoiceNumbers always holds the CI number and adds the DI number
                    // only when it is not blank.
                    result.CInvIncl = Convert.ToDecimal(cIncl);
                    result.SInvIncl = Convert.ToDecimal(sIncl);
                    result.ProcessedCount = 1;
                    result.GeneratedInvoiceNumbers.Add(sinvNo);
                    if (!string.IsNullOrWhiteSpace(cinvNo)) result.GeneratedInvoiceNumbers.Add(cinvNo);
                    result.Message = $"Order #{orderNo} settled successfully. CI: {sinvNo} (R {sIncl:0.00}), DI: {cinvNo} (R {cIncl:0.00}).";
                    return result;
                }
                catch (Exception ex)
                {
                    // Any exception rolls back a transaction begun here and is turned into a
                    // failed result carrying the exception message instead of being rethrown.
                    if (externalTran == null && tran != null)
                    {
                        try { tran.Rollback(); } catch { }
                    }
                    _logger.LogError(ex, "Error completing intercompany settlement for washbay order #{OrderNo}", orderNo);
                    result.Success = false;
                    result.Message = $"Settlement failed for order #{orderNo}: {ex.Message}";
                    return result;
                }
                finally
                {
                    // The connection is closed only when this method opened its own, and an error
                    // while closing is ignored.
                    if (shouldClose && conn.State == ConnectionState.Open)
                    {
                        try { conn.Close(); } catch { }
                    }
                }
            }
            finally
            {
                // Disposal covers every exit path, including the early returns and any error from
                // opening the connection.
                localConn?.Dispose();
            }
        }
    }
}
