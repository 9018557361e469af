/*
 * Posts debtor invoices for a batch of diesel orders inside one database transaction, then starts
 * invoice emails once the batch has committed. For each order not yet invoiced, it reads the
 * dieseltrans row joined to its depot and works out the sell liters, unit price and totals. It
 * reuses the order's invoice number or draws a new one, marks the row invoiced, archives it,
 * debits the subcontractor balance, writes two audit trails and queues an email record. An
 * exception inside the try block rolls back the whole batch. Emails are sent afterwards on
 * background tasks with their own connections, so their failures cannot undo posted invoices.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using FluentFTP;
using Talnomex.Dashboard.Backend.DTOs;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselInvoicingService : IDieselInvoicingService
    {
        // -------------------------------------------------------------------------
        // Subcontractor Batch Invoice Posting
        // -------------------------------------------------------------------------
        public async Task<InvoicingOperationResult> SubcontractorBatchInvoiceAsync(SubcontractorBatchInvoiceRequestDto request)
        {
            // A null request, a null list or an empty list returns a failed result before any
            // connection is opened.
            if (request == null || request.OrderNumbers == null || request.OrderNumbers.Count == 0)
                return new InvoicingOperationResult
                {
                    Success = false,
                    Message = "Order numbers are required for subcontractor invoicing."
                };

            // The connection and transaction are disposed when the method returns, and every read
            // and write in the loop runs in this one transaction.
            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();

            try
            {
                var generatedInvoices = new List<string>();
                var processedItems = new List<(int OrderNo, string InvoiceNo, string SubCode, int StsubOrderNo, decimal Liters, decimal Balance, decimal UnitPrice)>();
                int processed = 0;

                // The user code is resolved once per batch and stamped as the invoicing user, the
                // DR confirmer and the audit user on every order.
                string resolvedUser = await ResolveActualUserCodeAsync(connection, request.InvoicedByUser, transaction);

                foreach (int orderNo in request.OrderNumbers)
                {
                    // Reading inside the transaction lets the query see rows already changed
                    // earlier in this batch; an order number with no row gives null and is
                    // skipped.
                    var order = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT dt.ODERNO, dt.SUBCODE, dt.ORDERLITER, dt.ORDERAMOUNT, dt.INVOICELITERS, dt.INVOICEPRICE, dt.INVOICEAMOUNT,
                               dt.OILEXCL, dt.OILVAT, dt.OILAMOUNT, dt.HANDELINGFEESUB, dt.HANDELINGFEEVAT, dt.HANDELINGFEETOTAL,
                               dt.invoicenumber, dt.INVOICED, dt.DEPOTPRICE, dt.stsuborderno,
                               COALESCE(dd.CONTROLSTOCK, 'N') AS StockControl
                        FROM dieseltrans dt
                        LEFT JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                        WHERE dt.ODERNO = @OrderNo", new { OrderNo = orderNo }, transaction);

                    // Orders with no row or already marked INVOICED = 'Y' are skipped without
                    // error and are not counted, so sending the same order numbers again does not
                    // post twice; a null flag counts as not invoiced.
                    if (order != null && Convert.ToString(order.INVOICED ?? "N") != "Y")
                    {
                        string subCode = Convert.ToString(order.SUBCODE ?? "").Trim();
                        // A subcode of 999999, "0" or blank marks own fleet, which selects the
                        // ODIESEL sequence, sets a zero invoice balance and skips the
                        // subcontractor balance debit and email.
                        bool isOwnFleet = string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase) || string.Equals(subCode, "0") || string.IsNullOrWhiteSpace(subCode);
                        
                        // With no depot match the left join yields null, which defaults to 'N', so
                        // SINVOICED is only set for depots with stock control 'Y'.
                        bool isStockDepot = string.Equals(Convert.ToString(order.StockControl ?? "N").Trim().ToString(), "Y", StringComparison.OrdinalIgnoreCase);

                        decimal origOrderAmount = Convert.ToDecimal(order.ORDERAMOUNT ?? 0);
                        decimal buyLiters = Convert.ToDecimal(order.ORDERLITER ?? 0);
                        decimal invLiters = 0;
                        // Each of these guarded conversions falls back to 0 when the stored value
                        // cannot be converted, instead of aborting the batch.
                        try { invLiters = Convert.ToDecimal(order.INVOICELITERS ?? 0); } catch {}
                        decimal invPrice = 0;
                        try { invPrice = Convert.ToDecimal(order.INVOICEPRICE ?? 0); } catch {}
                        decimal invAmount = 0;
                        try { invAmount = Convert.ToDecimal(order.INVOICEAMOUNT ?? 0); } catch {}
                        decimal depotPrice = 0;
                        try { depotPrice = Convert.ToDecimal(order.DEPOTPRICE ?? 0); } catch {}

                        // Determine sell liters and unit price with fail-safes
                        decimal sellLiters = invLiters > 0 ? invLiters : buyLiters;
                        // Unit price tries the invoice price, then the depot price, then order
                        // amount divided by liters rounded to 4 places; for example ORDERAMOUNT
                        // 1500 over 1000 liters with no stored prices gives 1.5000.
                        decimal unitPrice = invPrice > 0 ? invPrice : (depotPrice > 0 ? depotPrice : (sellLiters > 0 && origOrderAmount > 0 ? Math.Round(origOrderAmount / sellLiters, 4) : 0));
                        // With liters and price both positive, the amount is their product rounded
                        // to 2 places (1000 × 1.5 = 1500.00); otherwise it falls back to the
                        // stored invoice amount, then the original order amount.
                        decimal sellAmount = (sellLiters > 0 && unitPrice > 0) ? Math.Round(sellLiters * unitPrice, 2) : (invAmount > 0 ? invAmount : origOrderAmount);

                        // VAT Breakdown
                        decimal oilExcl = 0;
                        try { oilExcl = Convert.ToDecimal(order.OILEXCL ?? 0); } catch {}
                        decimal oilVat = 0;
                        try { oilVat = Convert.ToDecimal(order.OILVAT ?? 0); } catch {}
                        decimal oilAmount = 0;
                        try { oilAmount = Convert.ToDecimal(order.OILAMOUNT ?? 0); } catch {}
        
                        // When only the gross oil amount is stored, the whole amount is treated as
                        // excluding VAT.
                        if (oilAmount > 0 && oilExcl == 0 && oilVat == 0)
                            oilExcl = oilAmount;

                        decimal feeExcl = 0;
                        try { feeExcl = Convert.ToDecimal(order.HANDELINGFEESUB ?? 0); } catch {}
                        decimal feeVat = 0;
                        try { feeVat = Convert.ToDecimal(order.HANDELINGFEEVAT ?? 0); } catch {}
                        decimal feeTotal = 0;
                        try { feeTotal = Convert.ToDecimal(order.HANDELINGFEETOTAL ?? 0); } catch {}
        
                        // The same fallback applies to the handling fee: a stored total with no
                        // split becomes the exclusive value.
                        if (feeTotal > 0 && feeExcl == 0 && feeVat == 0)
                            feeExcl = feeTotal;

                        // VAT comes only from oil and fee, so the diesel amount counts fully in
                        // the exclusive subtotal; for example sell 1500.00, oil 115.00 with 15.00
                        // VAT and fee 57.50 with 7.50 VAT give balance 1672.50, VAT 22.50 and
                        // subtotal 1650.00.
                        decimal totalBalance = Math.Round(sellAmount + oilAmount + feeTotal, 2);
                        decimal totalVat = Math.Round(oilVat + feeVat, 2);
                        decimal totalSub = Math.Round(totalBalance - totalVat, 2);

                        // An existing invoice number on the row is kept, so only blank or "0"
                        // values draw from the sequence.
                        string invoiceNo = Convert.ToString(order.invoicenumber ?? "").Trim();

                        // Generate sequential doc number if needed
                        if (string.IsNullOrWhiteSpace(invoiceNo) || invoiceNo == "0")
                        {
                            // Own fleet and subcontractor invoices are numbered from separate
                            // document types and departments.
                            var docType = isOwnFleet ? "ODIESEL" : "DIESEL";
                            var department = isOwnFleet ? "ODI" : "DIE";
                            invoiceNo = await _documentSequenceService.GetNextDocumentNumberAsync(connection, transaction, docType, department, 1, 6, "Fuel");
                        }

                        // Reused and newly drawn numbers both go into the list returned to the
                        // caller.
                        generatedInvoices.Add(invoiceNo);

                        // Fetch valid period
                        int period = await GetValidDieselPeriodAsync(connection, transaction, DateTime.Today);

                        // Fetch account
                        string account = await GetDieselAccountAsync(connection, transaction, subCode);

                        // Update DB row
                        await connection.ExecuteAsync(@"
                            UPDATE dieseltrans 
                            SET INVOICED = 'Y', 
                                SINVOICED = CASE WHEN @IsStockDepot = 1 THEN 'Y' ELSE SINVOICED END,
                                invoicenumber = @InvoiceNo,
                                INVOICEDATE = CURDATE(),
                                INVOICETIME = CURTIME(),
                                INVOICEPRICE = @UnitPrice,
                                INVOICELITERS = @Liters,
                                INVOICEAMOUNT = @Amount,
                                INVOICEBALANCE = @InvoiceBalance,
                                INVOICEPERIOD = @Period,
                                INVOICEBYCODE = @InvoiceByUser,
                                DRCONFIRM = 'Y',
                                DRCONFIRMBYCODE = @InvoiceByUser,
                                DRCONFIRMDATE = CURDATE(),
                                DIESELCODE = @DieselCode
                            WHERE ODERNO = @OrderNo",
                            new
                            {
                                IsStockDepot = isStockDepot ? 1 : 0,
                                InvoiceNo = invoiceNo,
                                UnitPrice = unitPrice,
                                Liters = sellLiters,
                                Amount = sellAmount,
                                InvoiceBalance = isOwnFleet ? 0 : totalBalance,
                                Period = period,
                                InvoiceByUser = resolvedUser,
                                DieselCode = account,
                                OrderNo = orderNo
                            },
                            transaction);

                        // Archive to Hist
                        await ArchiveDieselOrderToHistAsync(connection, transaction, orderNo, 1);

                        // Balance debit for subcontractor
                        if (!isOwnFleet && !string.IsNullOrWhiteSpace(subCode))
                        {
                            // OrderBalance drops by the original order amount but GREATEST keeps
                            // it at 0 or above (1000 less 1500 becomes 0), while CurrentBalance
                            // grows by the full invoice balance including oil and fee.
                            await connection.ExecuteAsync(@"
                                UPDATE subgeneralinfo 
                                SET OrderBalance = GREATEST(0, OrderBalance - @OrigAmount), 
                                    CurrentBalance = CurrentBalance + @InvAmount 
                                WHERE CRNUMBER = @SubCode",
                                new
                                {
                                    OrigAmount = origOrderAmount,
                                    InvAmount = totalBalance,
                                    SubCode = subCode
                                },
                                transaction);
                        }

                        // Audit Trail
                        await UpsertDieselAuditTrailAsync(
                            connection,
                            transaction,
                            orderNo,
                            "DI",
                            invoiceNo,
                            subCode,
                            DateTime.Today,
                            period,
                            resolvedUser,
                            totalBalance,
                            0m,
                            totalSub,
                            totalVat,
                            sellLiters,
                            unitPrice,
                            "",
                            "",
                            ""
                        );

                        // System audit trail
                        await LogDieselSystemAuditAsync(connection, transaction, "I", "C", orderNo, resolvedUser, invoiceNo, "Y", $"Batch Debtor Invoice {invoiceNo} posted for Order #{orderNo}");

                        // Enqueue subcontractor email for automated background dispatch
                        if (!isOwnFleet && !string.IsNullOrWhiteSpace(subCode))
                        {
                            // The PENDING email row is written in the transaction, so it exists
                            // only if the invoice commits.
                            await connection.ExecuteAsync(@"
                                INSERT INTO autoemaildiesel (InvoiceNo, OrderNo, Subcode, SentStatus, SentAt)
                                VALUES (@InvoiceNo, @OrderNo, @Subcode, 'PENDING', NULL)",
                                new { InvoiceNo = invoiceNo, OrderNo = orderNo, Subcode = subCode },
                                transaction);
                        }

                        // A missing or unconvertible stsuborderno becomes 0 rather than failing
                        // the order.
                        int stsubOrderNo = 0;
                        try { stsubOrderNo = Convert.ToInt32(order.stsuborderno ?? 0); } catch {}

                        // Only orders whose writes all ran are recorded here, and this list drives
                        // the email dispatch after commit.
                        processedItems.Add((orderNo, invoiceNo, subCode, stsubOrderNo, sellLiters, totalBalance, unitPrice));
                        processed++;
                    }
                }

                // Committing before dispatch makes the invoice rows visible to the email tasks,
                // which read through separate connections.
                transaction.Commit();

                // Dispatch subcontractor invoice emails in background
                foreach (var item in processedItems)
                {
                    // The own-fleet test is repeated on the stored subcode, which was already
                    // trimmed, so the same orders are excluded from emailing.
                    if (!string.IsNullOrWhiteSpace(item.SubCode) && item.SubCode != "999999" && item.SubCode != "0")
                    {
                        // Copying tuple fields into locals gives each background lambda its own
                        // values.
                        var oNo = item.OrderNo;
                        var invNo = item.InvoiceNo;
                        var sCode = item.SubCode;
                        var stsubNo = item.StsubOrderNo;
                        var ltrs = item.Liters;
                        var amt = item.Balance;
                        var prc = item.UnitPrice;

                        // The emails use the database the posting connection is on, falling back
                        // to the factory's default name when that is blank.
                        var targetEmailDb = !string.IsNullOrWhiteSpace(connection.Database)
                            ? connection.Database
                            : _dbConnectionFactory.DatabaseName;

                        // The task is not awaited, so the method returns before emails finish and
                        // the caller learns nothing of their outcome.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // The task opens its own connection because the outer connection
                                // is disposed once this method returns.
                                using var emailConn = _dbConnectionFactory.CreateConnectionForDatabase(targetEmailDb);
                                // The empty catch swallows any send failure; nothing is logged or
                                // retried here.
                                await SendDieselSubcontractorInvoiceEmailAsync(oNo, invNo, sCode, emailConn);
                            }
                            catch { }
                        });
                    }
                }

                // ProcessedCount leaves out skipped orders, and the message reports that dispatch
                // has started, not that emails were sent.
                return new InvoicingOperationResult
                {
                    Success = true,
                    Message = $"Successfully generated {processed} subcontractor diesel invoices. Automated email dispatch initiated.",
                    ProcessedCount = processed,
                    GeneratedInvoiceNumbers = generatedInvoices
                };
            }
            catch (Exception ex)
            {
                // Rolling back undoes the database writes for every order in the batch, not just
                // the failing one.
                transaction.Rollback();
                _logger.LogError(ex, "Error processing subcontractor batch invoice");
                // The exception text is returned to the caller in the failure message.
                return new InvoicingOperationResult
                {
                    Success = false,
                    Message = "Failed to process subcontractor invoices: " + ex.Message
                };
            }
        }
    }
}
