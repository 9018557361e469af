/*
 * Completes a queued wash job and invoices it. It checks the driver name and payment, finds the
 * job in the active wash queue and its washbaytrans row, adds 15% VAT and decides from the sub
 * code whether the account is own fleet or a trading customer. One MySQL transaction on a single
 * connection then draws the invoice number, marks washbaytrans invoiced, syncs and archives the
 * order, and posts either a balance increase for trading accounts or a debtors' receipt for cash
 * and card. The same transaction records a shift payment row and flags the authorization
 * completed. After the commit it queues an email for trading customers, builds a thermal tax
 * invoice slip, can print it, and returns the totals; all validation errors are thrown before the
 * transaction starts.
 */
using System;
using System.Data;
using System.Linq;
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
        /// Complete a Wash Order and finalize its sales invoice.
        /// Own fleet is invoiced through the OWASHBAY path; trading customers through WASHBAY.
        /// </summary>
        public async Task<CompleteWashOrderResult> CompleteWashOrderAsync(CompleteWashOrderRequest request, bool skipThermalPrint = false, string? offlineSlipRef = null)
        {
            // The driver name is checked first, before any connection is made, because the driver
            // is written to washbaytrans, the shift payment row and the authorization record.
            if (string.IsNullOrWhiteSpace(request.DriverName))
            {
                throw new InvalidOperationException("Driver Name is required to complete the wash order.");
            }

            // An empty attendant is allowed: washbayauthorized then gets an empty attendant, while
            // the shift payment row falls back to the STWASH user.
            string attendantName = (request.AttendantName ?? string.Empty).Trim();

            // The payment method is trimmed and upper-cased, and anything other than CASH or CARD,
            // null included, becomes ACCOUNT; for example " card " gives CARD and "EFT" gives
            // ACCOUNT.
            string paymentMethod = (request.PaymentMethod ?? "ACCOUNT").Trim().ToUpperInvariant();
            if (paymentMethod != "CASH" && paymentMethod != "CARD")
            {
                paymentMethod = "ACCOUNT";
            }

            using IDbConnection conn = CreateConnection();

            // The schema helper runs on this connection before the queue and washbaytrans reads
            // that depend on it.
            await EnsureWashbayAuthorizedSchemaAsync(conn);

            var queue = await GetActiveWashQueueAsync();
            // A positive JobId or a positive OrderNo is enough to match, and the first job in
            // queue order that fits either one wins; a request with JobId 0 and OrderNo 512
            // matches only on order number.
            var job = queue.FirstOrDefault(j => (request.JobId > 0 && j.JobId == request.JobId) || (request.OrderNo > 0 && j.OrderNo == request.OrderNo));
            if (job == null)
            {
                throw new InvalidOperationException("Washbay authorization record was not found.");
            }

            // The order number comes from the matched queue job, not the request, so a request
            // that gives only a JobId still reaches the right washbaytrans row.
            int orderNo = job.OrderNo;

            // 1. Fetch transaction from source (washbaytrans only)
            var transRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
            SELECT dt.*
            FROM washbaytrans dt
            WHERE dt.ORDERNO = @OrderNo
            LIMIT 1;", new { OrderNo = orderNo });

            // A missing washbaytrans row aborts here, before any invoice number is drawn.
            if (transRow == null)
            {
                throw new InvalidOperationException($"Washbay order #{orderNo} was not found in washbaytrans.");
            }

            // Get amount
            decimal amountExcl = Convert.ToDecimal(transRow.AMOUNT ?? transRow.DEPOTPRICE ?? job.Price);

            // A zero or negative amount on the row gives way to a positive queue price; with
            // AMOUNT 0 and job.Price 250 the order is invoiced at 250 excl.
            if (amountExcl <= 0 && job.Price > 0)
            {
                amountExcl = job.Price;
            }

            // The names are stored as given, up to 250 characters, and the ids are comma-joined;
            // ids 3 and 7 become "3,7".
            string wtNames = job.ServiceTypeName;
            string wtCodes = string.Join(",", job.WashTypeIds);

            // Resolve SubCode to identify Own Fleet vs Trading Customer
            string subCode = (job.SubCode ?? Convert.ToString(transRow.SUBCODE ?? "999999")).Trim();
            // The queue job's sub code takes precedence, then the row's SUBCODE, then "999999". A
            // blank code, "999999", "0" or "CASH" in any case marks own fleet and the OWASHBAY
            // path; any other code is a trading customer.
            bool isOwnFleet = string.IsNullOrWhiteSpace(subCode) ||
                              subCode == "999999" ||
                              subCode == "0" ||
                              string.Equals(subCode, "CASH", StringComparison.OrdinalIgnoreCase);

            // 2. Calculate VAT Breakdown
            decimal cVatPerc = 15.00m;
            // VAT is rounded to cents, half away from zero. For example, 100.10 excl gives 15.015,
            // rounded to 15.02, for a total of 115.12 incl.
            decimal vatAmount = Math.Round(amountExcl * (cVatPerc / 100.0m), 2, MidpointRounding.AwayFromZero);
            decimal amountIncl = amountExcl + vatAmount;

            // Calculate Invoice Period (YYYYMM)
            int invPeriod = DateTime.Today.Year * 100 + DateTime.Today.Month;
            // Tendered and change stay zero for ACCOUNT orders, and these zeros go into the shift
            // payment row and the result.
            decimal tenderedAmount = 0.00m;
            decimal changeGiven = 0.00m;
            string cardLast4 = (request.CardLast4Digits ?? string.Empty).Trim();

            // Only cash and card payments are checked against the total; account orders need no
            // amount.
            if (paymentMethod == "CASH" || paymentMethod == "CARD")
            {
                // AmountTendered is used when it is positive, otherwise CardPaymentAmount, so a
                // card sale can send its amount in either field.
                tenderedAmount = Math.Round(
                    request.AmountTendered > 0 ? request.AmountTendered : request.CardPaymentAmount,
                    2,
                    MidpointRounding.AwayFromZero);
                if (tenderedAmount <= 0)
                {
                    throw new InvalidOperationException($"Please enter the {paymentMethod.ToLowerInvariant()} amount paid (minimum R {amountIncl:F2}).");
                }
                // Paying less than the VAT-inclusive total is refused, so an order can't be part
                // paid at the till.
                if (tenderedAmount < amountIncl)
                {
                    throw new InvalidOperationException($"Amount paid (R {tenderedAmount:F2}) cannot be less than the invoice total (R {amountIncl:F2}).");
                }
                // Change is the surplus over the inclusive total; tendering 200.00 on 115.12 gives
                // 84.88. Because of the check above it can't be negative, and Math.Max keeps it at
                // zero or more regardless.
                changeGiven = Math.Max(0, Math.Round(tenderedAmount - amountIncl, 2, MidpointRounding.AwayFromZero));
                // The card check comes after the amount checks, so a card sale with a short amount
                // reports the amount error first; the digits must be exactly four digit
                // characters.
                if (paymentMethod == "CARD" &&
                    (cardLast4.Length != 4 || !cardLast4.All(char.IsDigit)))
                {
                    throw new InvalidOperationException("Please enter the last 4 digits of the payment card before finalizing.");
                }
            }

            // 3. Generate Invoice Number:
            //    Own fleet uses OWASHBAY / OWI.
            //    Trading customers use WASHBAY / AWI.
            string invPrefix = isOwnFleet ? "OWASHBAY" : "WASHBAY";
            // The category is passed to the number generator along with the prefix, so own fleet
            // and trading invoices draw from separate OWI and AWI sequences.
            string docCategory = isOwnFleet ? "OWI" : "AWI";
            // The invoice number is drawn inside one transaction with every write up to the
            // authorization update, so a failure in any of them rolls the order back to the active
            // queue with its number unused, and the completion can be retried.
            if (conn.State != ConnectionState.Open) conn.Open();
            // The transaction is opened with raw SQL on this already open connection, so every
            // later statement on conn belongs to it until COMMIT or ROLLBACK.
            await conn.ExecuteAsync("START TRANSACTION;");
            try
            {
                string invoiceNo = await GetNextDocumentNumberAsync(conn, invPrefix, docCategory, 6, orderNo);

                // 4. Update washbaytrans
                string userShort = "STWASH";

                // washbaytrans stores at most the first 20 characters of the trimmed driver name,
                // while the shift payment row allows 100 and washbayauthorized gets the full
                // trimmed name.
                string safeDriverName = request.DriverName.Trim().Length > 20
                    ? request.DriverName.Trim().Substring(0, 20)
                    : request.DriverName.Trim();

                // A long offline slip reference keeps its last 15 characters; an 18-character
                // "ABCDEFGHIJKLMNOPQR" becomes "DEFGHIJKLMNOPQR".
                string safeOfflineDocket = (offlineSlipRef ?? string.Empty).Trim();
                if (safeOfflineDocket.Length > 15)
                {
                    safeOfflineDocket = safeOfflineDocket.Substring(safeOfflineDocket.Length - 15);
                }

                // DEPOTPRICE and AMOUNT are overwritten with the invoiced excl amount so the row
                // agrees with the invoice. DOCKET takes the offline reference only when it is
                // empty and the reference is not, and busywash is cleared to 'N'.
                await conn.ExecuteAsync(@"
                UPDATE washbaytrans
                SET CINVOICED = 'Y',
                    CINVNO = @InvoiceNo,
                    CINVDATE = CURDATE(),
                    CINVPERIOD = @Period,
                    CINVOICEDBY = @UserBy,
                    CINVEXCL = @Excl,
                    CINVVAT = @Vat,
                    CINVINCL = @Incl,
                    CVATPERC = @CVatPerc,
                    DEPOTPRICE = @Excl,
                    AMOUNT = @Excl,
                    DRIVER = @DriverName,
                    DOCKET = CASE WHEN COALESCE(DOCKET, '') = '' AND @OfflineDocket <> '' THEN @OfflineDocket ELSE DOCKET END,
                    TIMEOUT = CURTIME(),
                    ORDERCOMP = 'Y',
                    busywash = 'N'
                WHERE ORDERNO = @OrderNo;", new
                {
                    InvoiceNo = invoiceNo,
                    Period = invPeriod,
                    UserBy = userShort,
                    Excl = amountExcl,
                    Vat = vatAmount,
                    Incl = amountIncl,
                    CVatPerc = cVatPerc,
                    DriverName = safeDriverName,
                    OfflineDocket = safeOfflineDocket,
                    OrderNo = orderNo
                });

                // This runs after the invoice fields are written and with the same STWASH user,
                // inside the same transaction, so its writes roll back with the rest.
                await SyncWashbayAuditTransAsync(conn, orderNo, userShort);

                // Hide the completed bay job from active screens, but keep it available for recalls/history.
                await ArchiveWashbayOrderToHistAsync(conn, orderNo);

                // 5. Record Ledger Postings (Account Balance for Trading, or Receipt for Ready Cash)
                string receiptNo = string.Empty;
                // For ACCOUNT orders paidAmount stays zero and receiptNo stays empty, and both
                // values go into the shift payment row and the authorization record.
                decimal paidAmount = 0.00m;

                // Own fleet orders on ACCOUNT post nothing to the ledger here; only trading
                // accounts get a balance change.
                if (paymentMethod == "ACCOUNT")
                {
                    // Trading Customer (WASHBAY): record on account; the balance update is best-effort.
                    if (!isOwnFleet)
                    {
                        // A failure in this balance update is swallowed, so the invoice and the
                        // rest of the transaction go ahead; no matching account after trimming
                        // just updates no rows.
                        try
                        {
                            await conn.ExecuteAsync(@"
                            UPDATE subgeneralinfo
                            SET CurrentBalance = COALESCE(CurrentBalance, 0) + @CInvIncl
                            WHERE TRIM(CRNUMBER) = @SubCode;",
                                new { CInvIncl = amountIncl, SubCode = subCode });
                        }
                        catch { }
                    }
                }
                else
                {
                    // Ready Cash / Card (WASHBAY): generate a debtor's receipt
                    paidAmount = amountIncl;

                    // Generate Receipt No
                    receiptNo = await GetNextDocumentNumberAsync(conn, "DR", "DR", 6, orderNo);

                    // Card receipts are tagged as card payments, carry "CARD ****" plus the last
                    // four digits in REASON2, and post to CARDBANK; cash receipts post to
                    // MAINBANK.
                    var reason = paymentMethod == "CARD" ? "WASHBAY CARD PAYMENT" : "WASHBAY CASH PAYMENT";
                    var reason2 = paymentMethod == "CARD" && !string.IsNullOrWhiteSpace(cardLast4)
                        ? "CARD ****" + cardLast4
                        : string.Empty;
                    string bankFinCode = paymentMethod == "CARD" ? "CARDBANK" : "MAINBANK";

                    // Insert into audittrans as Debtors Receipt (DE)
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
                        'DE', @ReceiptNo, @Account, CURDATE(), @Period, @UserBy,
                        0.00, @Incl, @Incl, 0.00, 1, @Incl,
                        @InvoiceNo, @OrderNo, @Reason, 7, NOW(),
                        'N', -1, 0, 0, 0,
                        0, 0, 0, 0, -1, 'N',
                        @Reason2, @Period, 0, 'N', 'N', '', @FinCode,
                        0, 0, 1, @Incl
                    );", new
                    {
                        ReceiptNo = receiptNo,
                        Account = subCode,
                        Period = invPeriod,
                        UserBy = userShort,
                        Incl = amountIncl,
                        InvoiceNo = invoiceNo,
                        OrderNo = orderNo,
                        Reason = reason,
                        Reason2 = reason2,
                        FinCode = bankFinCode
                    });

                    // Insert audittrans detail: debit bank, credit debtors control
                    await UpsertWashbayAuditTransDetailAsync(conn, "DE", receiptNo, "DEBCONTROL", 0.00m, amountIncl, 1.00m, 7);
                    // Both detail lines carry the full inclusive amount on opposite sides, so the
                    // receipt's debit and credit totals are equal.
                    await UpsertWashbayAuditTransDetailAsync(conn, "DE", receiptNo, bankFinCode, amountIncl, 0.00m, 1.00m, 7);

                    // Update original DI invoice: PAYAMOUNT
                    await conn.ExecuteAsync(@"
                    UPDATE audittrans
                    SET PAYAMOUNT = COALESCE(PAYAMOUNT, 0) + @Incl
                    WHERE TRANNO = @InvoiceNo
                      AND TRANTYPE = 'DI';", new { Incl = amountIncl, InvoiceNo = invoiceNo });
                }

                // A shift payment row is written for every payment method, ACCOUNT included, with
                // cashed_up 'N'. Sub name, registration, driver and capturer are cut to 100, 25,
                // 100 and 50 characters, and "Walk-In" is used only when the transporter name is
                // null.
                await conn.ExecuteAsync(@"
                INSERT INTO truckstop_shift_payments (
                    depotcode, system_module, orderno, invoiceno, receiptno,
                    subcode, subname, horseregno, drivername,
                    payment_type, amount_excl, vat_amount, amount_incl, paid_amount,
                    tendered_amount, change_amount, card_last4,
                    captured_by, captured_at, cashed_up
                ) VALUES (
                    @DepotCode, 'WASHBAY', @OrderNo, @InvoiceNo, @ReceiptNo,
                    @SubCode, @SubName, @HorseRegNo, @DriverName,
                    @PaymentType, @Excl, @Vat, @Incl, @PaidAmount,
                    @TenderedAmount, @ChangeAmount, @CardLast4,
                    @CapturedBy, NOW(), 'N'
                );",
                new
                {
                    DepotCode = _settings.DepotCode,
                    OrderNo = orderNo,
                    InvoiceNo = invoiceNo,
                    ReceiptNo = receiptNo,
                    SubCode = subCode,
                    SubName = job.TransporterName?.Length > 100 ? job.TransporterName.Substring(0, 100) : (job.TransporterName ?? "Walk-In"),
                    HorseRegNo = job.VehicleReg?.Length > 25 ? job.VehicleReg.Substring(0, 25) : (job.VehicleReg ?? ""),
                    DriverName = request.DriverName.Trim().Length > 100 ? request.DriverName.Trim().Substring(0, 100) : request.DriverName.Trim(),
                    PaymentType = paymentMethod,
                    Excl = amountExcl,
                    Vat = vatAmount,
                    Incl = amountIncl,
                    PaidAmount = paidAmount,
                    TenderedAmount = tenderedAmount,
                    ChangeAmount = changeGiven,
                    CardLast4 = cardLast4,
                    CapturedBy = string.IsNullOrWhiteSpace(attendantName)
                        ? userShort
                        : (attendantName.Length > 50 ? attendantName.Substring(0, 50) : attendantName)
                });

                // 6. Update washbayauthorized transaction to completed
                await conn.ExecuteAsync(@"
                UPDATE washbayauthorized
                SET completed = 'Y',
                    completeddatetime = NOW(),
                    completedattendant = @Attendant,
                    attendant = @Attendant,
                    drivername = @DriverName,
                    washtypes_codes = @WtCodes,
                    washtypes_names = @WtNames,
                    washstatus = 'COMPLETED',
                    invoicecompleted = 'Y',
                    invoicedate = NOW(),
                    invoiceno = @InvoiceNo,
                    receiptno = @ReceiptNo,
                    payment_type = @PaymentType,
                    invoiceamount = @Incl,
                    cardpayment = @CardAmount
                WHERE id = @JobId OR washorder = @OrderNo;", new
                {
                    Attendant = attendantName,
                    DriverName = request.DriverName.Trim(),
                    WtCodes = wtCodes,
                    WtNames = wtNames.Length > 250 ? wtNames.Substring(0, 250) : wtNames,
                    InvoiceNo = invoiceNo,
                    ReceiptNo = receiptNo,
                    PaymentType = paymentMethod,
                    Incl = amountIncl,
                    CardAmount = paymentMethod == "CARD" ? amountIncl : 0.00m,
                    JobId = job.JobId,
                    OrderNo = orderNo
                });
                // The commit comes after the washbayauthorized update, which matches on the job id
                // or the order number. Later steps run outside the transaction, so if they throw
                // the caller still gets the exception, but the invoice and payment records stay
                // written.
                await conn.ExecuteAsync("COMMIT;");

                // 7. Enqueue email notification to autoemailwashbay for trading customers.
                if (!isOwnFleet)
                {
                    try
                    {
                        // The email queue insert runs after the commit and any failure is
                        // swallowed, so a missed notification never undoes a completed order.
                        await conn.ExecuteAsync(@"
                    INSERT INTO autoemailwashbay (InvoiceNo, OrderNo, Subcode)
                    VALUES (@InvoiceNo, @OrderNo, @Subcode);",
                            new { InvoiceNo = invoiceNo, OrderNo = orderNo, Subcode = subCode });
                    }
                    catch { }
                }

                // 8. Fetch company info and generate the washbay tax invoice slip.
                var company = await GetCompanyInfoAsync();
                // Depot settings are read for this terminal's configured depot and drive the
                // gate-pass grace and the slip copy plan below.
                var depot = await GetDepotSettingsAsync(_settings.DepotCode);

                // Prep updated WashbayJob for thermal slip generation
                job.DriverName = request.DriverName.Trim();
                // The queue job object is changed in place so the slip shows the final driver,
                // attendant, documents and payment details.
                job.AttendantName = attendantName;
                job.InvoiceNo = invoiceNo;
                job.ReceiptNo = receiptNo;
                job.PaymentMethod = paymentMethod;
                job.AmountTendered = tenderedAmount;
                job.ChangeGiven = changeGiven;
                job.CardLast4Digits = cardLast4;
                // The price is reset to the invoiced excl amount, which can differ from the queue
                // price when washbaytrans held its own amount.
                job.Price = amountExcl;
                job.Status = "COMPLETED";

                // Cash and card slips always count as prepaid. For ACCOUNT the sub code's
                // fuelmanprintslipprice flag must be 'Y', in any case, and a missing account row
                // yields null and therefore not prepaid.
                bool isPrepaid = true;
                if (paymentMethod == "ACCOUNT")
                {
                    var prepaidVal = await conn.ExecuteScalarAsync<string?>(@"
                    SELECT COALESCE(fuelmanprintslipprice, 'N')
                    FROM subgeneralinfo
                    WHERE TRIM(CRNUMBER) = @SubCode
                    LIMIT 1;", new { SubCode = subCode });
                    isPrepaid = string.Equals(prepaidVal?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
                }

                // Gate-pass grace comes from the depot settings (default 20 minutes).
                var tradingExpiry = DateTime.Now.AddMinutes(depot.GateClearanceGraceMins > 0 ? depot.GateClearanceGraceMins : 20);

                var slipText = ThermalSlipGenerator.GenerateWashbayTaxInvoice(
                    company,
                    depot,
                    job,
                    invoiceNo,
                    amountExcl,
                    vatAmount,
                    amountIncl,
                    paymentMethod,
                    tradingExpiry,
                    isPrepaid);

                // The suffix names the receipt only when one exists: "(ACCOUNT)" for account
                // orders, otherwise the method followed by "Receipt" and the receipt number.
                string msgSuffix = string.IsNullOrWhiteSpace(receiptNo) ? $"({paymentMethod})" : $"({paymentMethod} Receipt {receiptNo})";

                // Resolve slip copy plan (default 1 copy)
                int slipCopies = depot.SlipPrintCount > 0 ? depot.SlipPrintCount : 1;
                // The configured copy labels are resolved against the copy count, which falls back
                // to one when the setting is zero or negative.
                var copyLabels = WashbayDepot.NormalizeSlipCopyLabels(depot.SlipCopyLabels, slipCopies);

                bool autoPrinted = false;
                // Skipping the print still builds and returns the slip text, so the caller can
                // show or print it itself; autoPrinted then stays false.
                if (!skipThermalPrint)
                {
                    // autoPrinted reports only what the printer service returns; a print failure
                    // that returns false does not change the completed order.
                    autoPrinted = await ThermalPrinterService.PrintSlipDirectlyAsync(
                        slipText,
                        company.LogoBytes,
                        copyLabels,
                        slipCopies,
                        null,
                        "Washbay Slip " + invoiceNo);
                }

                // The result repeats the totals, payment details, slip text and copy plan so the
                // caller can show or reprint the slip without another database read.
                return new CompleteWashOrderResult
                {
                    Success = true,
                    Message = $"Wash Order #{orderNo} completed and invoiced under {invoiceNo} {msgSuffix}.",
                    OrderNo = orderNo,
                    InvoiceNo = invoiceNo,
                    ReceiptNo = receiptNo,
                    PaymentMethod = paymentMethod,
                    AmountExcl = amountExcl,
                    VatAmount = vatAmount,
                    AmountIncl = amountIncl,
                    AmountTendered = tenderedAmount,
                    ChangeGiven = changeGiven,
                    CardLast4Digits = cardLast4,
                    SlipPrintCount = slipCopies,
                    SlipCopyLabels = copyLabels,
                    CompanyLogoDataUrl = company.LogoDataUrl,
                    AutoPrintedToSpooler = autoPrinted,
                    ThermalSlipText = slipText
                };
            }
            catch
            {
                // After the commit above this rolls nothing back.
                await conn.ExecuteAsync("ROLLBACK;");
                // The original exception is rethrown unchanged after the rollback, so callers see
                // the real cause, such as a failed insert or a number draw error.
                throw;
            }
        }
    }
}
