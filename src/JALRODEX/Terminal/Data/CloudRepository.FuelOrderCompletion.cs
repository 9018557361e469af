/*
 * Completes a fuel order and invoices it. It checks the request, picks a unit price from the
 * order, the subscriber's pricing and the depot price list, then takes invoice and receipt
 * numbers. The order invoice update and its audit entries are written in one transaction. After
 * commit, follow-up writes run on the same connection outside that transaction: the shift payment
 * record, the archive, the email queue, the fuel order completion row and the thermal slip. Most
 * follow-up failures are swallowed, but the archive and the fuel order update can still throw
 * after the invoice is committed.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using JALRODEX.Terminal.Core.Models;
using JALRODEX.Terminal.Core.Engines;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        /// <summary>
        /// Returns the rounded liters and the invoice number used. A non-blank
        /// preAllocatedInvoiceNo is used instead of drawing the next number. offlineSlipRef is the
        /// docket reference only when the request has none. skipThermalPrint still builds the slip
        /// but does not send it to the printer.
        /// </summary>
        public async Task<(decimal FinalLiters, string InvoiceNumber)> CompleteFuelOrderDetailedAsync(
            CompleteFuelOrderRequest req,
            string? preAllocatedInvoiceNo = null,
            bool skipThermalPrint = false,
            string? offlineSlipRef = null)
        {
            // Checks run in this order and stop at the first failure. Pump readings only have to
            // be positive and are stored as given. Liters come from req.Liters, not from closing
            // minus opening.
            if (req.OpeningReading <= 0) throw new InvalidOperationException("No Pump Starting Reading Was Supplied");
            if (req.ClosingReading <= 0) throw new InvalidOperationException("No Pump Ending Reading Was Supplied");
            if (req.OdoReading <= 0) throw new InvalidOperationException("No Odo Reading Was Supplied");
            if (string.IsNullOrWhiteSpace(req.DriverName)) throw new InvalidOperationException("No Driver Name Was Supplied");
            // The limit is a whole litre, so a request for 0.5 liters is rejected even though it
            // is positive.
            if (req.Liters < 1) throw new InvalidOperationException("The Liters Can Not Be Less Than One");

            // Null defaults to ACCOUNT. " card " becomes CARD, and any other value, such as "EFT",
            // falls through to ACCOUNT below.
            var paymentMethod = (req.PaymentMethod ?? "ACCOUNT").Trim().ToUpperInvariant();
            if (paymentMethod != "CARD" && paymentMethod != "CASH") paymentMethod = "ACCOUNT";

            // One connection serves every statement. It is opened explicitly further down because
            // the transaction needs an open connection.
            using var conn = CreateConnection();

            // This depot code drives pricing and the fallback dieselfuelorders insert. The shift
            // payment row uses _settings.DepotCode instead.
            int fuelDepot = await ResolveFuelDepotCodeAsync();

            // Precedence is attendant number, then attendant name, then the literal "1". The label
            // is later cut to 10 characters for DRCONFIRMBYCODE and 50 for captured_by.
            var attendantLabel = !string.IsNullOrWhiteSpace(req.AttendantNo)
                ? req.AttendantNo.Trim()
                : !string.IsNullOrWhiteSpace(req.AttendantName)
                    ? req.AttendantName.Trim()
                    : "1";

            // Verification runs only when both number and password are present. If either is
            // missing, completion continues without this call.
            if (!string.IsNullOrWhiteSpace(req.AttendantNo) && !string.IsNullOrWhiteSpace(req.AttendantPassword))
                await VerifyAttendantAsync(req.AttendantNo, req.AttendantPassword);

            // orderRow is null when no dieseltrans row matches. Completion still continues with
            // defaults. The LEFT JOIN lets SubNameClean fall back to the subcode when no
            // subscriber row exists.
            var orderRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
            SELECT d.*,
                   TRIM(COALESCE(d.HORSEREGNO, '')) AS HorseRegClean,
                   TRIM(COALESCE(d.FLEETNO, '')) AS FleetNoClean,
                   TRIM(COALESCE(d.SUBCODE, '999999')) AS SubCodeClean,
                   TRIM(COALESCE(s.CRNAME, d.SUBCODE, '')) AS SubNameClean,
                   COALESCE(s.fuelmanprintslipprice, 'N') AS PrintSlipPriceFlag,
                   COALESCE(s.dieselpricetype, 1) AS DieselPriceType,
                   COALESCE(d.stsuborderno, 0) AS StSubOrderNoClean,
                   COALESCE(d.DEPOTPRICE, 0) AS OrderDepotPrice
            FROM dieseltrans d
            LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(d.SUBCODE)
            WHERE d.ODERNO = @OrderNo
            LIMIT 1;", new { OrderNo = req.OrderNo });

            // A blank or missing subcode becomes "999999", which then counts as own fleet.
            string subCode = orderRow != null && !string.IsNullOrWhiteSpace((string)orderRow.SubCodeClean) ? (string)orderRow.SubCodeClean : "999999";
            // Own fleet selects the ODIESEL/ODI number series instead of DIESEL/DIE and skips the
            // autoemaildiesel queue.
            bool isOwnFleet = subCode == "999999" || subCode == "0";

            var tranDate = (req.InvoiceDate ?? DateTime.Today).Date;
            // Period is year times 100 plus month, so periods sort numerically.
            int invPeriod = tranDate.Year * 100 + tranDate.Month;

            // Starting price: a positive request price, else the order's DEPOTPRICE, else the
            // depot's active price. The price list below overrides it whenever it resolves a
            // positive price, even when the request supplied one.
            decimal cInvoicePrice = req.PricePerLiter > 0 ? req.PricePerLiter : (orderRow != null && Convert.ToDecimal(orderRow.OrderDepotPrice) > 0 ? Convert.ToDecimal(orderRow.OrderDepotPrice) : await GetActiveDepotDieselPriceAsync(fuelDepot));
            // Cost equals the invoice price unless the price list gives a positive cost.
            decimal cCostPrice = cInvoicePrice;

            try
            {
                // The subscriber's dieselpricetype is the default price type. A subsdepotprice row
                // for this subscriber and depot overrides it and also supplies the custom markup.
                int priceType = orderRow != null ? Convert.ToInt32(orderRow.DieselPriceType) : 1;
                decimal customPrice = 0m;
                try
                {
                    var subPriceRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT pricetype, customprice FROM subsdepotprice
                    WHERE TRIM(crnumber) = @SubCode AND depotcode = @DepotCode
                    LIMIT 1;", new { SubCode = subCode, DepotCode = fuelDepot });

                    if (subPriceRow != null)
                    {
                        priceType = Convert.ToInt32(subPriceRow.pricetype ?? priceType);
                        customPrice = Convert.ToDecimal(subPriceRow.customprice ?? 0m);
                    }
                }
                catch { }

                // Picks the row valid on the transaction date with the latest fromdate. MySQL
                // sorts NULLs last in DESC order, so a dated row beats an open-ended one.
                var priceListRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT costprice, stdprice, dedsubprice, debsubprice, specialprice, price
                FROM depot_price_list
                WHERE depotcode = @DepotCode
                  AND (fromdate IS NULL OR fromdate <= @TranDate)
                  AND (todate IS NULL OR todate >= @TranDate OR todate = '9999-12-31')
                ORDER BY fromdate DESC
                LIMIT 1;", new { DepotCode = fuelDepot, TranDate = tranDate });

                if (priceListRow != null)
                {
                    decimal plCostPrice = Convert.ToDecimal(priceListRow!.costprice ?? 0m);
                    // Fallback chains: standard falls back to price and then cost; deduction falls
                    // back to debsubprice and then standard; special falls back to standard.
                    decimal plStdPrice = Convert.ToDecimal(priceListRow!.stdprice ?? (priceListRow.price ?? plCostPrice));
                    decimal plDedPrice = Convert.ToDecimal(priceListRow!.dedsubprice ?? (priceListRow.debsubprice ?? plStdPrice));
                    decimal plSpecialPrice = Convert.ToDecimal(priceListRow!.specialprice ?? plStdPrice);

                    if (plCostPrice > 0) cCostPrice = plCostPrice;

                    // Type 4 adds the markup to cost, e.g. cost 20.00 plus custom 1.50 gives
                    // 21.50. Unknown types use the standard price.
                    decimal resolvedPrice = priceType switch
                    {
                        0 => plCostPrice,
                        1 => plStdPrice,
                        2 => plDedPrice,
                        3 => plSpecialPrice,
                        4 => plCostPrice + customPrice,
                        _ => plStdPrice
                    };

                    // A zero or negative resolved price keeps the earlier starting price.
                    if (resolvedPrice > 0) cInvoicePrice = resolvedPrice;
                }
            }
            catch { }

            decimal finalLiters = Math.Round(req.Liters, 2, MidpointRounding.AwayFromZero);
            // Both values round half away from zero. For example, 100.005 liters becomes 100.01,
            // and at 21.50 the amount is 2150.215, which becomes 2150.22.
            decimal totalAmount = Math.Round(finalLiters * cInvoicePrice, 2, MidpointRounding.AwayFromZero);

            // Holds the tendered amount for both card and cash, despite its name.
            decimal cardPaidAmount = 0m;
            string cardLast4 = (req.CardLast4Digits ?? string.Empty).Trim();
            if (paymentMethod == "CARD")
            {
                // Blank, "0" and "0000" are treated as no card digits entered.
                if (string.IsNullOrWhiteSpace(cardLast4) || cardLast4 == "0" || cardLast4 == "0000")
                    throw new InvalidOperationException("Please Enter Last 4 Numbers On The Card");
                // A positive CardAmount is used as tendered, otherwise the invoice total. Zero is
                // possible only when the total itself is zero.
                cardPaidAmount = req.CardAmount > 0 ? Math.Round(req.CardAmount, 2, MidpointRounding.AwayFromZero) : totalAmount;
                if (cardPaidAmount <= 0)
                    throw new InvalidOperationException("Please Enter The Amount For The Card Payment");
            }
            else if (paymentMethod == "CASH")
            {
                cardPaidAmount = req.CardAmount > 0 ? Math.Round(req.CardAmount, 2, MidpointRounding.AwayFromZero) : totalAmount;
                if (cardPaidAmount <= 0)
                    throw new InvalidOperationException("Please Enter The Amount For The Cash Payment");
            }

            // Numbers are drawn before the transaction opens.
            var invoiceNumber = !string.IsNullOrWhiteSpace(preAllocatedInvoiceNo)
                ? preAllocatedInvoiceNo.Trim()
                : await GetNextDocumentNumberAsync(conn, isOwnFleet ? "ODIESEL" : "DIESEL", isOwnFleet ? "ODI" : "DIE", 5, req.OrderNo);

            var docketNo = (req.DocketNo ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(docketNo) && !string.IsNullOrWhiteSpace(offlineSlipRef))
                docketNo = offlineSlipRef.Trim().ToUpperInvariant();
            // Keeps the last 15 characters. An 18-character reference "ABC123456789012345" becomes
            // "123456789012345".
            if (docketNo.Length > 15) docketNo = docketNo[^15..];

            // The name is upper-cased and capped at 50 characters. The driver number is only
            // trimmed.
            var driverName = req.DriverName.Trim().ToUpperInvariant();
            if (driverName.Length > 50) driverName = driverName.Substring(0, 50);
            var driverNo = (req.DriverNumber ?? string.Empty).Trim();

            string receiptNo = string.Empty;
            // A receipt number is drawn only for card or cash. By this point the amount is already
            // known to be positive.
            if (paymentMethod == "CARD" || paymentMethod == "CASH")
            {
                if (cardPaidAmount > 0)
                    receiptNo = await GetNextDocumentNumberAsync(conn, "DR", "DR", 6, req.OrderNo);
            }

            // All statements that pass tx run in the transaction. Disposing an uncommitted
            // transaction discards its changes, including when this UPDATE throws.
            if (conn.State != System.Data.ConnectionState.Open) conn.Open();
            using var tx = conn.BeginTransaction();

            // KWSORDER and DRIVERNUMBER are overwritten only by non-empty values. INVOICEBALANCE
            // starts at the full amount whatever the payment method. The affected row count is not
            // checked.
            await conn.ExecuteAsync(@"
            UPDATE dieseltrans 
            SET 
                ORDERDATE = @TranDate,
                INVOICED = 'Y',
                INVOICEDATE = @TranDate,
                INVOICETIME = CURTIME(),
                INVOICEBYCODE = 'STFMSFUEL',
                DRCONFIRM = 'Y',
                DRCONFIRMBYCODE = @UserCode,
                DRCONFIRMDATE = CURDATE(),
                SINVOICED = 'Y',
                KWSORDER = CASE WHEN @DocketNo <> '' THEN @DocketNo ELSE KWSORDER END,
                INVOICEPERIOD = @Period,
                INVOICELITERS = @Liters,
                INVOICEPRICE = @Price,
                INVOICEAMOUNT = @Amount,
                INVOICEBALANCE = @Amount,
                DRIVERNUMBER = CASE WHEN @DriverNo <> '' THEN @DriverNo ELSE DRIVERNUMBER END,
                INVOICENUMBER = @InvoiceNo,
                ODOREADING = @OdoReading,
                INVOICECOSTPRICE = @CostPrice,
                busydispense = 'N'
            WHERE ODERNO = @OrderNo;", new
            {
                OrderNo = req.OrderNo,
                TranDate = tranDate,
                UserCode = attendantLabel.Length > 10 ? attendantLabel.Substring(0, 10) : attendantLabel,
                DocketNo = docketNo,
                Period = invPeriod,
                Liters = finalLiters,
                Price = cInvoicePrice,
                Amount = totalAmount,
                DriverNo = driverNo,
                InvoiceNo = invoiceNumber,
                OdoReading = req.OdoReading,
                CostPrice = cCostPrice
            }, tx);

            try
            {
                // 'DI' entry debits the subscriber with the invoice total. PAYAMOUNT records the
                // total for card or cash and zero on account.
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
                    'DI', @TranNo, @Account, @TranDate, @Period, 'STFMSFUEL',
                    @Amount, 0.00, @Amount, 0.00, @Qty, @UnitPrice,
                    '', @OrderNo, '', 2, NOW(),
                    'N', -1, 0, @PayAmount, 0,
                    0, 0, 0, 0, -1, 'N',
                    '', 0, 0, 'N', 'N', '', 'DIESEL',
                    0, 0, @Qty, @UnitPrice
                );", new
                {
                    TranNo = invoiceNumber,
                    Account = subCode,
                    TranDate = tranDate,
                    Period = invPeriod,
                    Amount = totalAmount,
                    Qty = finalLiters,
                    UnitPrice = cInvoicePrice,
                    OrderNo = req.OrderNo,
                    PayAmount = (paymentMethod == "CARD" || paymentMethod == "CASH") ? totalAmount : 0m
                }, tx);

                if (paymentMethod == "CARD" || paymentMethod == "CASH")
                {
                    if (!string.IsNullOrWhiteSpace(receiptNo))
                    {
                        // REASON2 holds the masked card digits only for card payments.
                        var dReason = paymentMethod == "CARD" ? "FUEL CARD PAYMENT" : "FUEL CASH PAYMENT";
                        var dReason2 = paymentMethod == "CARD" && !string.IsNullOrWhiteSpace(cardLast4) ? "CARD ****" + cardLast4 : string.Empty;
                        var dFin = paymentMethod == "CARD" ? "CARDBANK" : "MAINBANK";

                        // 'DE' entry credits the account with the invoice total, not the tendered
                        // amount. It is dated CURDATE() rather than the invoice date and links
                        // back to the invoice number.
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
                        'DE', @ReceiptNo, @Account, CURDATE(), @Period, 'STFMSFUEL',
                        0.00, @PaidAmount, @PaidAmount, 0.00, 1, @PaidAmount,
                        @InvoiceNo, @OrderNo, @Reason, 2, NOW(),
                        'N', -1, 0, 0, 0,
                        0, 0, 0, 0, -1, 'N',
                        @Reason2, @Period, 0, 'N', 'N', '', @FinCode,
                        0, 0, 1, @PaidAmount
                    );", new
                        {
                            ReceiptNo = receiptNo,
                            Account = subCode,
                            Period = invPeriod,
                            PaidAmount = totalAmount,
                            InvoiceNo = invoiceNumber,
                            OrderNo = req.OrderNo,
                            Reason = dReason,
                            Reason2 = dReason2,
                            FinCode = dFin
                        }, tx);
                    }
                }

                // Commit follows both audit inserts, so the invoice update and its audit entries
                // persist together or not at all.
                tx.Commit();
            }
            catch
            {
                // Rolls back and rethrows, so no later step runs.
                tx.Rollback();
                throw;
            }

            // Runs after commit and without tx. Failures here, including the schema check, are
            // swallowed and leave the committed invoice intact.
            try
            {
                await EnsureWashbayAuthorizedSchemaAsync(conn);

                var horseRegNoClean = orderRow != null ? ((string)(orderRow.HorseRegClean ?? string.Empty)).Trim() : string.Empty;
                var subNameClean = orderRow != null ? ((string)(orderRow.SubNameClean ?? subCode)).Trim() : subCode;

                // Tendered is the card or cash amount. Account orders record zero for tendered,
                // paid and change.
                decimal paidAmtVal = (paymentMethod == "CARD" || paymentMethod == "CASH") ? ((cardPaidAmount > 0) ? cardPaidAmount : totalAmount) : 0m;
                // Change applies to cash only. For example, tendered 500.00 against 432.10 gives
                // 67.90. Underpayment gives 0, not a negative value.
                decimal changeAmtVal = paymentMethod == "CASH" ? Math.Max(0m, Math.Round(paidAmtVal - totalAmount, 2, MidpointRounding.AwayFromZero)) : 0m;
                decimal inclValVal = (paymentMethod == "CARD" || paymentMethod == "CASH") ? totalAmount : 0m;

                // VAT is fixed at 0.00 and excl equals incl. Text values are cut to the column
                // lengths given in the parameters.
                await conn.ExecuteAsync(@"
                INSERT INTO truckstop_shift_payments (
                    depotcode, system_module, orderno, invoiceno, receiptno,
                    subcode, subname, horseregno, drivername,
                    payment_type, liters, amount_excl, vat_amount, amount_incl, paid_amount,
                    tendered_amount, change_amount, card_last4,
                    captured_by, captured_at, cashed_up
                ) VALUES (
                    @DepotCode, 'DIESEL', @OrderNo, @InvoiceNo, @ReceiptNo,
                    @SubCode, @SubName, @HorseRegNo, @DriverName,
                    @PaymentType, @Liters, @Excl, 0.00, @Incl, @PaidAmount,
                    @TenderedAmount, @ChangeAmount, @CardLast4,
                    @CapturedBy, NOW(), 'N'
                );", new
                {
                    DepotCode = _settings.DepotCode,
                    OrderNo = req.OrderNo,
                    InvoiceNo = invoiceNumber,
                    ReceiptNo = receiptNo,
                    SubCode = subCode.Length > 25 ? subCode.Substring(0, 25) : subCode,
                    SubName = subNameClean.Length > 100 ? subNameClean.Substring(0, 100) : subNameClean,
                    HorseRegNo = horseRegNoClean.Length > 25 ? horseRegNoClean.Substring(0, 25) : horseRegNoClean,
                    DriverName = driverName.Length > 100 ? driverName.Substring(0, 100) : driverName,
                    PaymentType = paymentMethod,
                    Liters = finalLiters,
                    Excl = totalAmount,
                    Incl = totalAmount,
                    PaidAmount = inclValVal,
                    TenderedAmount = paidAmtVal,
                    ChangeAmount = changeAmtVal,
                    CardLast4 = cardLast4.Length > 10 ? cardLast4.Substring(0, 10) : cardLast4,
                    CapturedBy = attendantLabel.Length > 50 ? attendantLabel.Substring(0, 50) : attendantLabel
                });
            }
            catch { }

            // Not wrapped, so an archive failure reaches the caller after the invoice is
            // committed.
            await ArchiveDieselOrderToHistAsync(conn, req.OrderNo);

            if (!isOwnFleet)
            {
                try
                {
                    // Queues the invoice for emailing to the subscriber. An insert failure is
                    // ignored.
                    await conn.ExecuteAsync(@"
                    INSERT INTO autoemaildiesel (InvoiceNo, OrderNo, Subcode)
                    VALUES (@InvoiceNo, @OrderNo, @Subcode);", new
                    {
                        InvoiceNo = invoiceNumber,
                        OrderNo = req.OrderNo,
                        Subcode = subCode
                    });
                }
                catch { }
            }

            // Only ACCOUNT fills the account column and only CARD fills the card column. Cash
            // completions record zero in both.
            decimal accountPay = paymentMethod == "ACCOUNT" ? totalAmount : 0m;
            decimal cardPay = paymentMethod == "CARD" ? cardPaidAmount : 0m;

            // Marks the fuel order completed with the final figures. This update can throw to the
            // caller.
            var fuelOrderUpdateCount = await conn.ExecuteAsync(@"
            UPDATE dieselfuelorders
            SET completed = 'Y',
                completeddatetime = NOW(),
                completedattendant = @Attendant,
                invoicecompleted = 'Y',
                invoicedate = @TranDate,
                invoiceno = @InvoiceNo,
                pumpopening = @PumpOpen,
                pumpclosing = @PumpClose,
                completedliters = @Liters,
                attendant = @Attendant,
                drivername = @DriverName,
                invoiceamount = @Amount,
                accountpayment = @AccountPayment,
                cardpayment = @CardPayment
            WHERE dieselorder = @OrderNo;", new
            {
                OrderNo = req.OrderNo,
                Attendant = attendantLabel,
                TranDate = tranDate,
                InvoiceNo = invoiceNumber,
                PumpOpen = req.OpeningReading,
                PumpClose = req.ClosingReading,
                Liters = finalLiters,
                DriverName = driverName,
                Amount = totalAmount,
                AccountPayment = accountPay,
                CardPayment = cardPay
            });

            // No matching fuel order row means one is inserted with the same values. Failures of
            // that insert are swallowed.
            if (fuelOrderUpdateCount == 0)
            {
                try
                {
                    await conn.ExecuteAsync(@"
                    INSERT INTO dieselfuelorders (
                        dieselorder, depotcode, processdate, completed, completedliters, 
                        completeddatetime, completedattendant, invoicecompleted, invoicedate, invoiceno,
                        pumpopening, pumpclosing, attendant, drivername, invoiceamount, accountpayment, cardpayment
                    ) VALUES (
                        @OrderNo, @DepotCode, NOW(), 'Y', @Liters, 
                        NOW(), @Attendant, 'Y', @TranDate, @InvoiceNo,
                        @PumpOpen, @PumpClose, @Attendant, @DriverName, @Amount, @AccountPayment, @CardPayment
                    );", new
                    {
                        OrderNo = req.OrderNo,
                        DepotCode = fuelDepot,
                        Liters = finalLiters,
                        Attendant = attendantLabel,
                        TranDate = tranDate,
                        InvoiceNo = invoiceNumber,
                        PumpOpen = req.OpeningReading,
                        PumpClose = req.ClosingReading,
                        DriverName = driverName,
                        Amount = totalAmount,
                        AccountPayment = accountPay,
                        CardPayment = cardPay
                    });
                }
                catch { }
            }

            // Slip building and printing are best effort. Any failure, including loading company
            // or depot settings, is swallowed and does not change the return value.
            try
            {
                var company = await GetCompanyInfoAsync();
                var depotSettings = await GetDepotSettingsAsync(_settings.DepotCode);

                // Prices appear on the slip only when the subscriber's fuelmanprintslipprice flag
                // is "Y". Otherwise the price and amount fields are zero.
                bool isTaxInvoice = orderRow != null && string.Equals(((string)orderRow.PrintSlipPriceFlag)?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);

                // Without an order row the slip shows "TRUCK" and "Account" as placeholders. The
                // fuel type text is fixed.
                var orderDetails = new FuelOrder
                {
                    OrderNo = req.OrderNo,
                    InvoiceNumber = invoiceNumber,
                    HorseRegNo = orderRow != null ? (string)orderRow.HorseRegClean : "TRUCK",
                    FleetNo = orderRow != null ? (string)orderRow.FleetNoClean : "",
                    SubCode = subCode,
                    SubName = orderRow != null ? (string)orderRow.SubNameClean : "Account",
                    StSubOrderNo = orderRow != null ? Convert.ToInt32(orderRow.StSubOrderNoClean) : 0,
                    DocketRef = docketNo,
                    DriverName = driverName,
                    OdoReading = req.OdoReading,
                    CompletedLiters = finalLiters,
                    InvoiceLiters = finalLiters,
                    InvoicePrice = isTaxInvoice ? cInvoicePrice : 0,
                    DepotPrice = isTaxInvoice ? cInvoicePrice : 0,
                    InvoiceAmount = isTaxInvoice ? totalAmount : 0,
                    OrderAmount = isTaxInvoice ? totalAmount : 0,
                    CompletedAttendant = !string.IsNullOrWhiteSpace(req.AttendantName) ? req.AttendantName : attendantLabel,
                    FuelTypeDescription = "DIESEL 50PPM"
                };

                var now = DateTime.Now;
                // The gate deadline uses the depot's grace minutes, or 20 when that setting is
                // zero or negative. It is printed only when yard access is enabled.
                var gateLimit = now.AddMinutes(depotSettings.GateClearanceGraceMins > 0 ? depotSettings.GateClearanceGraceMins : 20);

                var slipText = ThermalSlipGenerator.GenerateFuelTaxInvoice(
                    company,
                    orderDetails,
                    depotSettings,
                    depotSettings.EnableYardAccess,
                    depotSettings.EnableYardAccess ? gateLimit : null
                );

                // At least one copy is printed. The copy labels are normalized to match the copy
                // count.
                int copies = depotSettings.SlipPrintCount > 0 ? depotSettings.SlipPrintCount : 1;
                var copyLabels = WashbayDepot.NormalizeSlipCopyLabels(depotSettings.SlipCopyLabels, copies);
                if (!skipThermalPrint)
                {
                    await ThermalPrinterService.PrintSlipDirectlyAsync(slipText, company.LogoBytes, copyLabels, copies, null, "Fuel Slip " + invoiceNumber);
                }
            }
            catch { }

            // The same rounded liters stored in every table are returned with the invoice number
            // used.
            return (finalLiters, invoiceNumber);
        }
    }
}
