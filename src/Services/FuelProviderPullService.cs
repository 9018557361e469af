/*
 * Settles one matched diesel order once a fuel provider reports a dispense. It reads the order row
 * and works out the fill date, litres, odometer, unit cost and supplier amount from the provider
 * values, with fallbacks when a value is missing. Then, inside one transaction, it posts the
 * supplier 'CI' side and the debtor 'DI' side to dieseltrans and audittrans, adjusts subscriber
 * balances and records kilometres. Each side is skipped when the order already carries that side's
 * invoiced flag. The helper services receive the same connection and transaction, so their writes
 * commit or roll back with the rest. Outcomes go into the caller's result DTO and a provider pull
 * log written outside the transaction.
 */
using System.Globalization;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Retry;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class FuelProviderPullService : IFuelProviderPullService
    {
        /// <summary>
        /// Needs an open connection, because it calls BeginTransaction on it. When strictApiFields
        /// is true, apiFillDate, apiOdo, apiUnitCost and apiTotalCost are read through .Value with
        /// no checks, so all four must be set. When it is false, each missing or non-positive value
        /// falls back as shown below. Returns null on a duplicate supplier invoice or on any
        /// exception. Otherwise it returns the debtor invoice number or, when that is blank,
        /// creInvNo.
        /// </summary>
        private async System.Threading.Tasks.Task<string?> SettleDispensedOrderAsync(System.Data.IDbConnection connection, dynamic matchedOrder, FuelProviderPullResultDto result, string providerKey, int apiNo, string providerDisplayName, string remoteRef, string? supplierCode, string creInvNoRaw, string? pastelRefOverride, decimal dispensedLitres, decimal? apiUnitCost, decimal? apiTotalCost, int? apiOdo, DateTime? apiFillDate, bool strictApiFields = false)
        {
            // matchedOrder is a dynamic row, so each column is converted on its own. Null columns
            // default to 0, an empty string or "N", and text values are trimmed.
            int matchedOrderNo = Convert.ToInt32(matchedOrder.ODERNO);
            int orderDepotCode = Convert.ToInt32(matchedOrder.DEPOTCODE ?? 0);
            decimal depotPrice = Convert.ToDecimal(matchedOrder.DEPOTPRICE ?? 0m);
            decimal existingOrderCostPrice = Convert.ToDecimal(matchedOrder.ORDERCOSTPRICE ?? 0m);
            decimal originalOrderAmount = Convert.ToDecimal(matchedOrder.ORDERAMOUNT ?? 0m);
            string subCode = Convert.ToString(matchedOrder.SUBCODE ?? "")?.Trim() ?? "";
            string horseRegNo = Convert.ToString(matchedOrder.HORSEREGNO ?? "")?.Trim() ?? "";
            int odoFromOrder = 0;
            // A failed conversion of ODOREADING is swallowed and leaves 0, which later makes the
            // API odometer the only source.
            try { odoFromOrder = Convert.ToInt32(matchedOrder.ODOREADING ?? 0); } catch { }
            // Both invoiced flags are upper-cased, so "y" also counts as already posted and skips
            // that side.
            string existingSinvoiced = Convert.ToString(matchedOrder.SINVOICED ?? "N")?.Trim().ToUpperInvariant() ?? "N";
            string existingInvoiced = Convert.ToString(matchedOrder.INVOICED ?? "N")?.Trim().ToUpperInvariant() ?? "N";
            // Read before any update clears CANCELORDER; used later to decide whether the order's
            // amount still has to come off the customer's OrderBalance.
            bool wasAlreadyCancelled = string.Equals(Convert.ToString(matchedOrder.CANCELORDER ?? "N")?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);

            // Oil and handling-fee figures are not recalculated here. They are added onto the
            // debtor invoice totals further down.
            decimal oilAmount = Convert.ToDecimal(matchedOrder.OILAMOUNT ?? 0m);
            decimal oilExcl = Convert.ToDecimal(matchedOrder.OILEXCL ?? 0m);
            decimal oilVat = Convert.ToDecimal(matchedOrder.OILVAT ?? 0m);
            decimal handlingFeeSub = Convert.ToDecimal(matchedOrder.HANDELINGFEESUB ?? 0m);
            decimal handlingFeeVat = Convert.ToDecimal(matchedOrder.HANDELINGFEEVAT ?? 0m);
            decimal handlingFeeTotal = Convert.ToDecimal(matchedOrder.HANDELINGFEETOTAL ?? 0m);

            int costGroup = Convert.ToInt32(matchedOrder.COSTGROUP ?? 0);

            // In non-strict mode, a missing date or one in the year 2000 or earlier is replaced by
            // the current time. For example, a provider default of 0001-01-01 becomes
            // DateTime.Now.
            DateTime effectiveFillDate = strictApiFields
                ? apiFillDate!.Value
                : ((!apiFillDate.HasValue || apiFillDate.Value.Year <= 2000)
                   ? DateTime.Now
                   : apiFillDate.Value);

            // Litres are rounded to 3 decimals once, and every amount below uses this rounded
            // figure.
            decimal fLiters = Math.Round(dispensedLitres, 3);
            // Outside strict mode the API odometer is used only when positive; otherwise the
            // order's stored reading applies, which may be 0.
            int odoInt = strictApiFields
                ? apiOdo!.Value
                : (apiOdo.HasValue && apiOdo.Value > 0 ? apiOdo.Value : odoFromOrder);

            // A blank provider invoice number falls back to the order number only outside strict
            // mode. In strict mode it may stay empty, which turns off the duplicate check below.
            string creInvNo = strictApiFields
                ? creInvNoRaw.Trim()
                : (string.IsNullOrWhiteSpace(creInvNoRaw) ? matchedOrderNo.ToString(CultureInfo.InvariantCulture) : creInvNoRaw.Trim());
            // Cut to 20 characters, so two longer references that share their first 20 characters
            // match in the duplicate check.
            if (creInvNo.Length > 20) creInvNo = creInvNo.Substring(0, 20);

            // A blank override becomes null, so the COALESCE in the update keeps the stored
            // PASTELREF. Non-blank overrides are capped at 100 characters.
            string? safePastelRef = string.IsNullOrWhiteSpace(pastelRefOverride) ? null : pastelRefOverride.Trim();
            if (safePastelRef != null && safePastelRef.Length > 100) safePastelRef = safePastelRef.Substring(0, 100);

            bool hasSupplierCode = !string.IsNullOrWhiteSpace(supplierCode);

            // Every ledger write and service call below takes dbTran, so a failure anywhere undoes
            // the supplier and debtor postings together.
            using var dbTran = connection.BeginTransaction();
            try
            {
                decimal unitCostPrice;
                decimal sInvoiceAmount;

                if (strictApiFields)
                {
                    unitCostPrice = Math.Round(apiUnitCost!.Value, 4);
                    sInvoiceAmount = Math.Round(apiTotalCost!.Value, 2);
                }
                else
                {
                    // Unit cost is taken in this order: API unit cost, then API total divided by
                    // litres, then the depot cost service. For example, a total of 1500.00 over
                    // 100.000 L gives 15.0000.
                    if (apiUnitCost.HasValue && apiUnitCost.Value > 0m)
                    {
                        unitCostPrice = Math.Round(apiUnitCost.Value, 4);
                    }
                    else if (apiTotalCost.HasValue && apiTotalCost.Value > 0m && fLiters > 0m)
                    {
                        unitCostPrice = Math.Round(apiTotalCost.Value / fLiters, 4);
                    }
                    else
                    {
                        decimal dynamicDepotCostPrice = await _dieselInvoicingService.GetCostPriceAsync(connection, dbTran, orderDepotCode, effectiveFillDate);
                        // A zero or negative service price falls back to the order's existing cost
                        // price, then to the depot price, and may still end at 0.
                        if (dynamicDepotCostPrice <= 0m) dynamicDepotCostPrice = existingOrderCostPrice > 0m ? existingOrderCostPrice : depotPrice;
                        unitCostPrice = Math.Round(dynamicDepotCostPrice, 4);
                    }

                    // The supplier amount prefers the API total. Otherwise it is litres times unit
                    // cost, e.g. 100.000 × 15.0000 = 1500.00.
                    sInvoiceAmount = (apiTotalCost.HasValue && apiTotalCost.Value > 0m)
                        ? Math.Round(apiTotalCost.Value, 2)
                        : Math.Round(fLiters * unitCostPrice, 2);
                }

                // Depot price is the selling rate and falls back to unit cost when unset.
                // newOrderAmount is the dispensed litres at that rate, not the amount originally
                // ordered.
                decimal effectiveDepotPrice = depotPrice > 0m ? depotPrice : unitCostPrice;
                decimal newOrderAmount = Math.Round(fLiters * effectiveDepotPrice, 2);

                // fleetType is 1 only for sub-code 999999, so "0" or blank sub-codes get 2 here
                // even though they count as own fleet below.
                int fleetType = string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase) ? 1 : 2;

                // ---- SUPPLIER INVOICE ('CI') POSTING ----
                if (existingSinvoiced != "Y")
                {
                    // The duplicate check needs both a supplier code and an invoice number;
                    // without either it is skipped.
                    if (hasSupplierCode && !string.IsNullOrWhiteSpace(creInvNo))
                    {
                        // Only CI rows tied to a different order count, so re-settling this same
                        // order does not block itself.
                        int duplicateSupplierCount = await connection.ExecuteScalarAsync<int>(@"
                            SELECT COUNT(1)
                            FROM audittrans
                            WHERE TRANTYPE = 'CI'
                              AND TRIM(TRANNO) = @CreInvNo
                              AND TRIM(ACCOUNT) = @SupplierCode
                              AND COALESCE(LOADDIESELORDER, 0) != @OrderNo;",
                            new { CreInvNo = creInvNo, SupplierCode = supplierCode!.Trim(), OrderNo = matchedOrderNo },
                            dbTran);

                        // A duplicate rolls back and returns at once, so the debtor side is never
                        // attempted. The log call runs without the transaction so the record
                        // survives.
                        if (duplicateSupplierCount > 0)
                        {
                            dbTran.Rollback();
                            string dupMsg = $"Order #{matchedOrderNo} ({providerDisplayName}): Duplicate supplier invoice '{creInvNo}' already posted in audittrans for supplier '{supplierCode!.Trim()}'.";
                            result.Errors.Add(dupMsg);
                            await LogProviderPullOutcomeSafeAsync(connection, providerKey, apiNo, matchedOrderNo, remoteRef, supplierCode, "DUPLICATE_CI", fLiters, null, null, null, "DUPLICATE_CI", dupMsg);
                            return null;
                        }
                    }

                    // Overwrites the order with the dispensed figures and clears any cancellation.
                    // SINVOICED becomes Y only with a supplier code, so without one the row is
                    // updated but the supplier side stays open for a later run.
                    await connection.ExecuteAsync(@"
                        UPDATE dieseltrans
                        SET ORDERDATE = @OrderDate,
                            ORDERLITER = @OrderLiter,
                            ORDERAMOUNT = @OrderAmount,
                            INVOICELITERS = @InvoiceLiters,
                            ODOREADING = @OdoReading,
                            SINVOICED = @Sinvoiced,
                            ORDERCOSTPRICE = @OrderCostPrice,
                            INVOICECOSTPRICE = @InvoiceCostPrice,
                            SINVOICEAMOUNT = @SInvoiceAmount,
                            CRE_CODE = @CreCode,
                            CRE_INVNO = @CreInvNo,
                            CRE_DATE = @CreDate,
                            PASTELREF = COALESCE(@PastelRefOverride, PASTELREF),
                            CANCELORDER = 'N',
                            CANCELBY = '',
                            CANCELDATE = NULL,
                            CANCELTIME = '00:00:00'
                        WHERE ODERNO = @OrderNo;",
                        new
                        {
                            OrderDate = effectiveFillDate.Date,
                            OrderLiter = fLiters,
                            OrderAmount = newOrderAmount,
                            InvoiceLiters = fLiters,
                            OdoReading = odoInt,
                            Sinvoiced = hasSupplierCode ? "Y" : "N",
                            OrderCostPrice = unitCostPrice,
                            InvoiceCostPrice = unitCostPrice,
                            SInvoiceAmount = sInvoiceAmount,
                            CreCode = supplierCode ?? string.Empty,
                            CreInvNo = creInvNo,
                            CreDate = effectiveFillDate.Date,
                            PastelRefOverride = safePastelRef,
                            OrderNo = matchedOrderNo
                        }, dbTran);

                    // The audit trail, period and GL lookup run only when there is a supplier
                    // account to post against.
                    if (hasSupplierCode)
                    {
                        int sPeriod = await _dieselInvoicingService.GetValidDieselPeriodAsync(connection, dbTran, effectiveFillDate);
                        // Negative cost groups are passed as 0.
                        string sGlCode = await _dieselInvoicingService.GetGLCodeAsync(connection, dbTran, 3, 2, fleetType, costGroup > 0 ? costGroup : 0, horseRegNo);

                        // The CI entry puts the supplier amount in the second and third amount
                        // slots with zero in the first and last, the reverse of the DI call below,
                        // which puts its total first. The unit price is rounded to 2 decimals here
                        // although the order stores 4.
                        await _dieselInvoicingService.UpsertDieselAuditTrailAsync(
                            connection, dbTran, matchedOrderNo, "CI", creInvNo, supplierCode!, effectiveFillDate.Date, sPeriod, "APIUSER",
                            0m, Math.Round(sInvoiceAmount, 2), Math.Round(sInvoiceAmount, 2), 0m,
                            fLiters, Math.Round(unitCostPrice, 2), string.Empty, sGlCode, string.Empty);

                        await _dieselInvoicingService.LogDieselSystemAuditAsync(
                            connection, dbTran, "I", "S", matchedOrderNo, "APIUSER", creInvNo, "Y",
                            $"{providerDisplayName} Supplier Invoice {creInvNo} posted for Order #{matchedOrderNo}");

                        // An archive failure is swallowed so the posted invoice is not rolled back
                        // because of it.
                        try
                        {
                            await _dieselInvoicingService.ArchiveDieselOrderToHistAsync(connection, dbTran, matchedOrderNo, 2);
                        }
                        catch { }
                    }
                    else
                    {
                        // A missing supplier code is reported as an error but does not stop the
                        // debtor side or the commit.
                        result.Errors.Add($"Order #{matchedOrderNo} ({providerDisplayName}): Depot #{orderDepotCode} has no supplier code configured; supplier 'CI' side left open.");
                    }
                }

                // ---- DEBTOR INVOICE ('DI' / 'ODIESEL') POSTING ----
                string generatedInvNo = (Convert.ToString(matchedOrder.invoicenumber ?? matchedOrder.INVOICENUMBER ?? "") ?? "").Trim();
                // The value comes from either casing of the invoicenumber column, and "0" is
                // treated as no number, so a fresh one is drawn below.
                if (generatedInvNo == "0") generatedInvNo = string.Empty;

                // When already invoiced, nothing is posted, and generatedInvNo keeps the stored
                // number for the result and return value.
                if (existingInvoiced != "Y")
                {
                    // Own fleet covers sub-codes 999999, "0" and blank. These post under 999999
                    // with ODIESEL documents and the ODI prefix; other customers use DIESEL and
                    // DIE.
                    bool isOwnFleet = string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase) || 
                                      string.Equals(subCode, "0", StringComparison.OrdinalIgnoreCase) || 
                                      string.IsNullOrWhiteSpace(subCode);

                    string effectiveSubCode = isOwnFleet ? "999999" : subCode;
                    int iPeriod = await _dieselInvoicingService.GetValidDieselPeriodAsync(connection, dbTran, effectiveFillDate);
                    string dieselCode = await _dieselInvoicingService.GetDieselAccountAsync(connection, dbTran, effectiveSubCode);

                    string docType = isOwnFleet ? "ODIESEL" : "DIESEL";
                    string defaultPrefix = isOwnFleet ? "ODI" : "DIE";

                    string invNo = generatedInvNo;
                    // The stored number is reused unless a DI row for another order already holds
                    // it.
                    if (!string.IsNullOrWhiteSpace(invNo))
                    {
                        int foundDuplicate = await connection.ExecuteScalarAsync<int>(@"SELECT COUNT(1) FROM audittrans WHERE TRIM(TRANNO) = @InvNo AND TRANTYPE = 'DI' AND COALESCE(LOADDIESELORDER, 0) != @OrderNo;", new { InvNo = invNo, OrderNo = matchedOrderNo }, dbTran);
                        if (foundDuplicate > 0) invNo = string.Empty;
                    }

                    if (string.IsNullOrWhiteSpace(invNo))
                    {
                        // Up to 25 numbers are drawn from the sequence, stopping at the first one
                        // no other order uses. If all 25 collide, the last one drawn is still
                        // used.
                        for (int attempt = 0; attempt < 25; attempt++)
                        {
                            invNo = await _documentSequenceService.GetNextDocumentNumberAsync(connection, dbTran, docType, defaultPrefix, 1, 6, "Fuel");
                            int foundExisting = await connection.ExecuteScalarAsync<int>(@"SELECT COUNT(1) FROM audittrans WHERE TRIM(TRANNO) = @InvNo AND TRANTYPE = 'DI' AND COALESCE(LOADDIESELORDER, 0) != @OrderNo;", new { InvNo = invNo, OrderNo = matchedOrderNo }, dbTran);
                            if (foundExisting == 0) break;
                        }
                    }

                    // Own fleet is charged at cost, using the supplier amount; other customers pay
                    // the depot price. For example, 100.000 L at 16.50 gives 1650.00, and with oil
                    // 50.00 and a handling fee of 23.00 the total is 1723.00.
                    decimal diUnitPrice = isOwnFleet ? unitCostPrice : effectiveDepotPrice;
                    decimal diSubTotalRaw = Math.Round(isOwnFleet ? sInvoiceAmount : (effectiveDepotPrice * fLiters), 2);
                    decimal diTotal = Math.Round(diSubTotalRaw + oilAmount + handlingFeeTotal, 2);

                    // The diesel amount carries no VAT of its own; only oil and handling
                    // contribute VAT. In the example, oil excl 43.48 and handling 20.00 give a
                    // subtotal of 1713.48, and VAT 6.52 + 3.00 gives 9.52, which adds up to the
                    // 1723.00 total.
                    decimal diSubTotal = Math.Round(diSubTotalRaw + oilExcl + handlingFeeSub, 2);
                    decimal diVat = Math.Round(oilVat + handlingFeeVat, 2);

                    // Marks the order invoiced and debtor-confirmed as of the fill date, clears
                    // cancellation, and sets the balance to the full total.
                    await connection.ExecuteAsync(@"
                        UPDATE dieseltrans
                        SET INVOICED = 'Y',
                            CANCELORDER = 'N',
                            CANCELBY = '',
                            CANCELDATE = NULL,
                            CANCELTIME = '00:00:00',
                            INVOICEDATE = @InvoiceDate,
                            INVOICETIME = CURTIME(),
                            INVOICEBYCODE = 'APIUSER',
                            DRCONFIRM = 'Y',
                            DRCONFIRMBYCODE = 'APIUSER',
                            DRCONFIRMDATE = @ConfirmDate,
                            INVOICELITERS = @InvoiceLiters,
                            INVOICEPRICE = @InvoicePrice,
                            INVOICEAMOUNT = @InvoiceAmount,
                            INVOICEBALANCE = @InvoiceBalance,
                            SUBTOTAL = @DiSubTotal,
                            VATAMOUNT = @DiVat,
                            TOTAL = @DiTotal,
                            ODOREADING = @OdoReading,
                            INVOICEPERIOD = @InvoicePeriod,
                            invoicenumber = @InvoiceNo,
                            DIESELCODE = @DieselCode
                        WHERE ODERNO = @OrderNo;",
                        new
                        {
                            InvoiceDate = effectiveFillDate.Date,
                            ConfirmDate = effectiveFillDate.Date,
                            InvoiceLiters = fLiters,
                            InvoicePrice = diUnitPrice,
                            InvoiceAmount = Math.Round(diSubTotalRaw, 2),
                            InvoiceBalance = diTotal,
                            DiSubTotal = diSubTotal,
                            DiVat = diVat,
                            DiTotal = diTotal,
                            OdoReading = odoInt,
                            InvoicePeriod = iPeriod,
                            InvoiceNo = invNo,
                            DieselCode = dieselCode,
                            OrderNo = matchedOrderNo
                        }, dbTran);

                    // Uses 2 as the first GL argument where the supplier side uses 3, with the
                    // same fleet type, cost group and horse registration.
                    string iGlCode = await _dieselInvoicingService.GetGLCodeAsync(connection, dbTran, 2, 2, fleetType, costGroup > 0 ? costGroup : 0, horseRegNo);

                    await _dieselInvoicingService.UpsertDieselAuditTrailAsync(
                        connection, dbTran, matchedOrderNo, "DI", invNo, effectiveSubCode, effectiveFillDate.Date, iPeriod, "APIUSER",
                        diTotal, 0m, diSubTotal, diVat,
                        fLiters, Math.Round(diUnitPrice, 2), string.Empty, iGlCode, string.Empty);

                    await _dieselInvoicingService.LogDieselSystemAuditAsync(
                        connection, dbTran, "I", "C", matchedOrderNo, "APIUSER", invNo, "Y",
                        $"{providerDisplayName} Debtor Invoice {invNo} posted for Order #{matchedOrderNo}");

                    // Archive type 1 is the debtor counterpart of type 2 above. Its failure is
                    // also swallowed.
                    try
                    {
                        await _dieselInvoicingService.ArchiveDieselOrderToHistAsync(connection, dbTran, matchedOrderNo, 1);
                    }
                    catch { }

                    // Main Fleet Currentbalance & OrderBalance update + send automated email
                    if (!isOwnFleet && !string.IsNullOrWhiteSpace(effectiveSubCode))
                    {
                        // Only outside customers are adjusted. OrderBalance drops by the original
                        // order amount unless the order was cancelled, floored at zero by
                        // GREATEST, and CurrentBalance rises by the invoice total. For example, a
                        // 2000.00 order against an OrderBalance of 1500.00 leaves 0.
                        decimal balanceDeduct = wasAlreadyCancelled ? 0m : Math.Max(0m, originalOrderAmount);
                        
                        await connection.ExecuteAsync(@"
                            UPDATE subgeneralinfo
                            SET OrderBalance = GREATEST(0, COALESCE(OrderBalance, 0) - @OrderAmount),
                                CurrentBalance = COALESCE(CurrentBalance, 0) + @Total
                            WHERE CRNumber = @SubCode;",
                            new
                            {
                                OrderAmount = balanceDeduct,
                                Total = diTotal,
                                SubCode = effectiveSubCode
                            }, dbTran);

                        // The email is queued inside the transaction, so it is dropped if the
                        // settlement rolls back.
                        await EnqueueAutoEmailDieselSafeAsync(connection, dbTran, invNo, matchedOrderNo, effectiveSubCode);
                    }

                    // Carries the newly assigned number out of the block for the counters, the log
                    // and the return value.
                    generatedInvNo = invNo;
                }

                // ---- KILOMETERS LOGGING ----
                if (odoInt > 0 && !string.IsNullOrWhiteSpace(horseRegNo))
                {
                    // Kilometres are recorded only with a positive reading and a horse
                    // registration; they are written in the same transaction.
                    await _dieselInvoicingService.UpdateCurrentKilosAsync(connection, dbTran, horseRegNo, odoInt);
                }

                // Counters and the COMPLETED log come after the commit, so they reflect only
                // settlements that persisted.
                dbTran.Commit();

                result.ProcessedCount++;
                result.MatchedOrdersCount++;
                if (!string.IsNullOrWhiteSpace(generatedInvNo))
                    result.GeneratedInvoiceNumbers.Add(generatedInvNo);

                // Logged without the transaction, so a failure here cannot undo the committed
                // posting.
                await LogProviderPullOutcomeSafeAsync(
                    connection, providerKey, apiNo, matchedOrderNo, remoteRef, supplierCode,
                    "COMPLETED", fLiters, unitCostPrice, sInvoiceAmount,
                    generatedInvNo, "FINALIZED", $"Finalized {fLiters:F2}L @ R{unitCostPrice:F4}/L (Invoice {generatedInvNo})");

                // Falls back to the supplier invoice number when no debtor number exists, for
                // example when the debtor side was already invoiced under a blank number.
                return string.IsNullOrWhiteSpace(generatedInvNo) ? creInvNo : generatedInvNo;
            }
            catch (Exception ex)
            {
                // The rollback is wrapped because the transaction may already be unusable after
                // the failure. The error is still recorded either way.
                try { dbTran.Rollback(); } catch { }
                // The message includes the remote reference, so the failed provider record can be
                // traced from the result errors and the pull log.
                string msg = $"Order #{matchedOrderNo} ({providerDisplayName} '{remoteRef}'): {ex.Message}";
                result.Errors.Add(msg);
                _logger.LogError(ex, "Failed settling {Provider} order #{OrderNo}", providerDisplayName, matchedOrderNo);
                await LogProviderPullOutcomeSafeAsync(
                    connection, providerKey, apiNo, matchedOrderNo, remoteRef, supplierCode,
                    "ERROR", fLiters, null, null, null, "ERROR", msg);
                return null;
            }
        }
    }
}
