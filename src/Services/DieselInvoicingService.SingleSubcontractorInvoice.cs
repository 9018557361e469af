/*
 * Posts the invoice for one diesel order inside a single database transaction. It validates the
 * request, then locks the order row and rejects orders that are missing or already invoiced. Next
 * it assigns an invoice number if the order has none and works out the totals, user, period and
 * account code. It then marks the order invoiced, archives it, updates the odometer, subcontractor
 * balances, audit trails and the email queue, and commits. After the commit, for subcontractor
 * orders only, an unawaited background task opens a fresh connection to send the invoice email.
 * Exceptions inside the try roll back and come back as a failed result instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselInvoicingService : IDieselInvoicingService
    {
        /// <summary>
        /// Returns a result object rather than throwing. On success it carries exactly one invoice
        /// number and a processed count of 1.
        /// </summary>
        public async Task<InvoicingOperationResult> PostSingleSubcontractorInvoiceAsync(SingleSubcontractorInvoiceRequestDto request)
        {
            // This check runs before any connection is opened, so a null request or a non-positive
            // order number costs no database work.
            if (request == null || request.OrderNo <= 0)
            {
                return new InvoicingOperationResult { Success = false, Message = "Valid order number is required." };
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();
            // Every write below joins this transaction, so they commit together. The early returns
            // inside the try never commit, and disposing the uncommitted transaction discards it.
            using var transaction = connection.BeginTransaction();

            try
            {
                // FOR UPDATE locks the order row until commit or rollback, so two concurrent posts
                // for one order run one after the other and the second sees INVOICED = 'Y'. The
                // LEFT JOIN still loads orders whose depot is unknown, and COALESCE then treats
                // them as not stock-controlled.
                var order = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT dt.ODERNO, dt.SUBCODE, dt.HORSEREGNO, dt.ORDERLITER, dt.ORDERAMOUNT,
                           dt.INVOICED, dt.invoicenumber, dt.ORDERBYCODE, dt.stsuborderno,
                           dt.DEPOTCODE, dt.OILORDER, COALESCE(dd.CONTROLSTOCK, 'N') AS StockControl
                    FROM dieseltrans dt
                    LEFT JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                    WHERE dt.ODERNO = @OrderNo
                    FOR UPDATE",
                    new { OrderNo = request.OrderNo },
                    transaction: transaction);

                if (order == null)
                {
                    return new InvoicingOperationResult { Success = false, Message = $"Diesel order #{request.OrderNo} not found." };
                }

                // The match is case-insensitive, and a null INVOICED value counts as not yet
                // invoiced.
                if (Convert.ToString(order.INVOICED)?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true)
                {
                    return new InvoicingOperationResult { Success = false, Message = $"Order #{request.OrderNo} has already been invoiced (#{Convert.ToString(order.invoicenumber)})." };
                }

                string subCode = Convert.ToString(order.SUBCODE)?.Trim() ?? "";
                string regNo = Convert.ToString(order.HORSEREGNO)?.Trim() ?? "";
                string invoiceNo = Convert.ToString(order.invoicenumber)?.Trim() ?? "";
                bool isStockDepot = Convert.ToString(order.StockControl)?.Trim().Equals("Y", StringComparison.OrdinalIgnoreCase) == true;
                // An order counts as own fleet when its subcontractor code is "999999", "0" or
                // blank; every other code is treated as a subcontractor.
                bool isOwnFleet = string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase) || string.Equals(subCode, "0") || string.IsNullOrWhiteSpace(subCode);

                // A number already stored on the order is reused. A new number is drawn from the
                // sequence only when the stored one is blank or "0".
                if (string.IsNullOrWhiteSpace(invoiceNo) || invoiceNo == "0")
                {
                    // Own-fleet orders draw from the ODIESEL sequence with prefix ODI, and
                    // subcontractor orders draw from DIESEL with prefix DIE.
                    string sequenceName = isOwnFleet ? "ODIESEL" : "DIESEL";
                    string prefix = isOwnFleet ? "ODI" : "DIE";
                    invoiceNo = await _documentSequenceService.GetNextDocumentNumberAsync(connection, transaction, sequenceName, prefix, 1, 6, "Fuel");
                }

                // Example: InvoiceAmount 1000, OilExcl 50 and HandlingFeeSub 20 give a subtotal of
                // 1070. OilVat 7.5 and HandlingFeeVat 3 give VAT of 10.5, so the total is 1080.5.
                // No VAT is added on InvoiceAmount itself.
                decimal subtotal = request.InvoiceAmount + request.OilExcl + request.HandlingFeeSub;
                decimal vatAmount = request.OilVat + request.HandlingFeeVat;
                decimal totalInvoiceAmount = subtotal + vatAmount;
                // A positive InvoicePrice wins. Otherwise the price is amount over liters, for
                // example 1000 / 50 = 20, and zero liters gives 0 instead of dividing by zero.
                decimal unitPrice = request.InvoicePrice > 0m ? request.InvoicePrice : (request.InvoiceLiters > 0m ? request.InvoiceAmount / request.InvoiceLiters : 0m);

                string resolvedUser = await ResolveActualUserCodeAsync(connection, request.InvoiceByUser, transaction);
                // When the user resolves to SYSTEM, the order's own ORDERBYCODE is used in upper
                // case. If that is blank or also SYSTEM, the user becomes SUPPORT.
                if (string.Equals(resolvedUser, "SYSTEM", StringComparison.OrdinalIgnoreCase))
                {
                    string orderByCode = Convert.ToString(order.ORDERBYCODE)?.Trim() ?? "";
                    if (!string.IsNullOrWhiteSpace(orderByCode) && !string.Equals(orderByCode, "SYSTEM", StringComparison.OrdinalIgnoreCase))
                    {
                        resolvedUser = orderByCode.ToUpper();
                    }
                    else
                    {
                        resolvedUser = "SUPPORT";
                    }
                }

                // A period of zero or less in the request is replaced by one looked up from the
                // invoice date.
                int invoicePeriod = request.InvoicePeriod > 0
                    ? request.InvoicePeriod
                    : await GetValidDieselPeriodAsync(connection, transaction, request.InvoiceDate);

                string dieselDebCode = await GetDieselAccountAsync(connection, transaction, subCode);

                // A blank or non-numeric site code or vehicle type is stored as 0.
                int siteCode = int.TryParse(request.SiteCode?.Trim(), out var sc) ? sc : 0;
                int vehTypes = int.TryParse(request.VehTypes?.Trim(), out var vt) ? vt : 0;

                // SINVOICED changes only for stock-controlled depots, and fuelfulltype keeps its
                // stored value when the request gives none. The invoicing user is also recorded as
                // the confirming user with today's date. InvoiceBalance is 0 for own-fleet orders
                // and the full total for subcontractors. FuelFullType maps 1 to 1 and any other
                // value to 0.
                await connection.ExecuteAsync(@"
                    UPDATE dieseltrans 
                    SET INVOICED = 'Y',
                        SINVOICED = CASE WHEN @IsStockDepot = 1 THEN 'Y' ELSE SINVOICED END,
                        invoicenumber = @InvoiceNo,
                        INVOICEDATE = @InvoiceDate,
                        INVOICETIME = CURTIME(),
                        INVOICEPRICE = @InvoicePrice,
                        INVOICELITERS = @InvoiceLiters,
                        INVOICEAMOUNT = @InvoiceAmount,
                        INVOICEBALANCE = @InvoiceBalance,
                        INVOICEPERIOD = @InvoicePeriod,
                        INVOICEBYCODE = @InvoiceByUser,
                        DRCONFIRM = 'Y',
                        DRCONFIRMBYCODE = @InvoiceByUser,
                        DRCONFIRMDATE = CURDATE(),
                        DIESELCODE = @DieselCode,
                        ODOREADING = @OdoReading,
                        fuelfulltype = COALESCE(@FuelFullType, fuelfulltype),
                        DRIVERNUMBER = @DriverNumber,
                        KWSORDER = @DocketNo,
                        PASTELREF = @AdditionalRef,
                        sites = @SiteCode,
                        COSTGROUP = @CostGroup,
                        VEHTYPES = @VehTypes,
                        VEHGROUP = @VehGroup,
                        PUMPOPENING = @PumpOpening,
                        PUMPCLOSING = @PumpClosing,
                        HANDELINGFEESUB = @HandlingFeeSub,
                        HANDELINGFEEVAT = @HandlingFeeVat,
                        HANDELINGFEETOTAL = @HandlingFeeTotal,
                        OILPRICE = @OilPrice,
                        OILQTY = @OilQty,
                        OILEXCL = @OilExcl,
                        OILVAT = @OilVat,
                        OILAMOUNT = @OilAmount
                    WHERE ODERNO = @OrderNo",
                    new
                    {
                        IsStockDepot = isStockDepot ? 1 : 0,
                        InvoiceNo = invoiceNo,
                        InvoiceDate = request.InvoiceDate,
                        InvoicePrice = request.InvoicePrice,
                        InvoiceLiters = request.InvoiceLiters,
                        InvoiceAmount = request.InvoiceAmount,
                        InvoiceBalance = isOwnFleet ? 0.00m : totalInvoiceAmount,
                        Subtotal = subtotal,
                        VatAmount = vatAmount,
                        TotalAmount = totalInvoiceAmount,
                        InvoicePeriod = invoicePeriod,
                        InvoiceByUser = resolvedUser,
                        DieselCode = dieselDebCode,
                        OdoReading = request.OdoReading,
                        FuelFullType = request.FuelFullType.HasValue ? ((int?)(request.FuelFullType.Value == 1 ? 1 : 0)) : null,
                        DriverNumber = request.DriverNumber ?? string.Empty,
                        DocketNo = request.DocketNo ?? string.Empty,
                        AdditionalRef = request.AdditionalRef ?? string.Empty,
                        SiteCode = siteCode,
                        CostGroup = request.CostGroup,
                        VehTypes = vehTypes,
                        VehGroup = request.VehGroup,
                        PumpOpening = request.PumpOpening,
                        PumpClosing = request.PumpClosing,
                        request.HandlingFeeSub,
                        request.HandlingFeeVat,
                        request.HandlingFeeTotal,
                        request.OilPrice,
                        request.OilQty,
                        request.OilExcl,
                        request.OilVat,
                        request.OilAmount,
                        request.OrderNo
                    },
                    transaction: transaction);

                // Archive the order to the history table
                await ArchiveDieselOrderToHistAsync(connection, transaction, request.OrderNo, 1);

                // Update current kilometers for the vehicle (only if non-zero)
                if (request.OdoReading > 0 && !string.IsNullOrWhiteSpace(regNo))
                {
                    // This update is skipped when the reading is zero or negative, or when the
                    // order has no registration number.
                    await UpdateCurrentKilosAsync(connection, transaction, regNo, request.OdoReading);
                }



                // Adjust supplier payable account for Subcontractors
                if (!isOwnFleet && !string.IsNullOrWhiteSpace(subCode))
                {
                    // Revert the estimated booking amount from order entry and add true invoice amount
                    decimal origOrderAmount = Convert.ToDecimal(order.ORDERAMOUNT ?? 0);
                    // The amount booked at order entry is reversed if positive, otherwise the
                    // invoice total. Example: ORDERAMOUNT 1200 and total 1080.5 lower OrderBalance
                    // by 1200 and raise CurrentBalance by 1080.5. With ORDERAMOUNT 0, both move by
                    // 1080.5.
                    decimal revertAmount = origOrderAmount > 0m ? origOrderAmount : totalInvoiceAmount;

                    // GREATEST keeps OrderBalance from going below zero when the reversed amount
                    // exceeds the outstanding balance.
                    await connection.ExecuteAsync(@"
                        UPDATE subgeneralinfo 
                        SET OrderBalance = GREATEST(0, OrderBalance - @OrderAmt), 
                            CurrentBalance = CurrentBalance + @InvAmt 
                        WHERE CRNUMBER = @SubCode",
                        new { OrderAmt = revertAmount, InvAmt = totalInvoiceAmount, SubCode = subCode },
                        transaction);
                }

                // Update/Create DieselAudittrail entry
                await UpsertDieselAuditTrailAsync(connection, transaction, request.OrderNo, "DI", 
                    invoiceNo, subCode, request.InvoiceDate, invoicePeriod, resolvedUser, totalInvoiceAmount, 0m, 
                    subtotal, vatAmount, request.InvoiceLiters, unitPrice, "", "", "");

                // Log system audit immediately
                await LogDieselSystemAuditAsync(connection, transaction, "I", "C", request.OrderNo, resolvedUser, invoiceNo, "Y", 
                    $"Manual Debtor Invoice {invoiceNo} posted for Order #{request.OrderNo}");

                // Queue email for debtor
                if (!isOwnFleet && !string.IsNullOrWhiteSpace(subCode))
                {
                    // An error from the queue insert is caught and ignored, so the invoice posting
                    // carries on to the commit.
                    try
                    {
                        await connection.ExecuteAsync(@"
                            INSERT INTO autoemaildiesel (InvoiceNo, OrderNo, Subcode, SentStatus, SentAt)
                            VALUES (@InvoiceNo, @OrderNo, @Subcode, 'PENDING', NULL)",
                            new { InvoiceNo = invoiceNo, OrderNo = request.OrderNo, Subcode = subCode },
                            transaction);
                    }
                    catch
                    {
                        // Silently skip if table could not be accessed
                    }
                }

                // The commit comes before the background email so that its separate connection can
                // read the committed invoice.
                transaction.Commit();

                // Captured variables for background thread
                var finalInvNo = invoiceNo;
                // Copies are taken here so the background closure captures fixed values.
                var finalSub = subCode;

                // Trigger background task to generate PDF & send email without blocking frontend response
                if (!string.IsNullOrWhiteSpace(finalSub) && finalSub != "999999" && finalSub != "0")
                {
                    // The database name is read now because the method returns, and the using
                    // disposes the connection, before the background task runs. The factory's
                    // default name is used when the connection reports none.
                    string targetEmailDb = !string.IsNullOrWhiteSpace(connection.Database) ? connection.Database : _dbConnectionFactory.DatabaseName;
                    // The task is not awaited, so the response returns at once. Any failure in it
                    // is swallowed and never reaches the caller or the log.
                    Task.Run(async () =>
                    {
                        try
                        {
                            using (var emailConn = _dbConnectionFactory.CreateConnectionForDatabase(targetEmailDb))
                            {
                                await SendDieselSubcontractorInvoiceEmailAsync(request.OrderNo, finalInvNo, finalSub, emailConn);
                            }
                        }
                        catch
                        {
                            // Silently fail in background to protect primary response
                        }
                    });
                }

                return new InvoicingOperationResult 
                { 
                    Success = true, 
                    Message = $"Subcontractor Invoice #{invoiceNo} successfully posted for Order #{request.OrderNo}. Automated email dispatch initiated.",
                    ProcessedCount = 1,
                    GeneratedInvoiceNumbers = new List<string> { invoiceNo }
                };
            }
            catch (Exception ex)
            {
                // The rollback undoes every write made so far, including a newly drawn invoice
                // number if the sequence update ran on this transaction.
                transaction.Rollback();
                _logger.LogError(ex, "Error posting single subcontractor invoice for order #{OrderNo}", request.OrderNo);
                // The exception message is passed back to the caller inside the failure text.
                return new InvoicingOperationResult { Success = false, Message = "Failed to post subcontractor invoice: " + ex.Message };
            }
        }
    }
}
