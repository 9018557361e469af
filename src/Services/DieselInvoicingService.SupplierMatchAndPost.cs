/*
 * Posts one supplier invoice against a batch of diesel orders and lists subcontractor orders not
 * yet invoiced. SupplierMatchAndPostAsync checks the request, rejects a duplicate invoice number
 * and any order from a stock-controlled depot, then handles each order in turn. An order whose
 * cost per liter is above the request's API price is saved as a draft with a notification. Any
 * other found order is marked supplier-invoiced, archived and written to the audit tables. Every
 * write shares one connection and transaction, so any exception rolls back the whole batch.
 * GetUninvoicedSubcontractorOrdersAsync is a separate read-only query that returns at most 100
 * rows, newest first.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselInvoicingService : IDieselInvoicingService
    {
        /// <summary>
        /// Validation failures and caught exceptions come back as a result with Success false
        /// rather than as thrown errors. Drafted and posted orders are counted separately in the
        /// result.
        /// </summary>
        public async Task<InvoicingOperationResult> SupplierMatchAndPostAsync(SupplierInvoicePostRequestDto request)
        {
            // Rejects a null request, a blank invoice number or a null or empty order list before
            // any connection is opened. SupplierCode is not checked here and may be blank.
            if (request == null || string.IsNullOrWhiteSpace(request.SupplierInvoiceNo) || request.OrderNumbers == null || request.OrderNumbers.Count == 0)
            {
                return new InvoicingOperationResult { Success = false, Message = "Supplier invoice number and order numbers are required." };
            }

            // This connection and transaction are passed to every query and helper below, so
            // drafts, postings and audit rows commit or roll back together.
            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();
            try
            {
                // 🛡️ Duplicate check using centralized validator
                if (_supplierInvoiceValidator != null)
                {
                    // The validator gets the open connection and transaction so that its lookup
                    // runs inside the same unit of work as the postings.
                    var duplicateCheck = await _supplierInvoiceValidator.CheckDuplicateSupplierInvoiceAsync(
                        supplierCode: request.SupplierCode,
                        invoiceNo: request.SupplierInvoiceNo,
                        existingConn: connection,
                        existingTran: transaction);
                        
                    // A null result from the validator is treated as "not a duplicate".
                    if (duplicateCheck != null && duplicateCheck.IsDuplicate)
                    {
                        // This method has written nothing yet, so returning here without Commit
                        // leaves no postings behind.
                        return new InvoicingOperationResult { Success = false, Message = duplicateCheck.ErrorMessage };
                    }
                }
                else
                {
                    // Legacy check fallback
                    const string checkCreditSql = "SELECT COUNT(*) FROM audittrans WHERE TRANTYPE = 'CI' AND TRANNO = @InvoiceNo AND ACCOUNT = @SupplierCode";
                    // Counts earlier CI audit rows with the same invoice number and account. CI is
                    // also the tranType written for each posted order below, so an invoice posted
                    // by this method blocks a repost to the same supplier.
                    var exists = await connection.ExecuteScalarAsync<int>(checkCreditSql, new { InvoiceNo = request.SupplierInvoiceNo, SupplierCode = request.SupplierCode }, transaction);
                    if (exists > 0)
                    {
                        return new InvoicingOperationResult { Success = false, Message = $"Supplier invoice #{request.SupplierInvoiceNo} has already been posted for account {request.SupplierCode}." };
                    }
                }

                // 1. Validate no stock-controlled depot orders are being posted via supplier invoice
                const string depotCheckSql = @"
                    SELECT dt.ODERNO 
                    FROM dieseltrans dt
                    JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                    WHERE dt.ODERNO IN @OrderNos AND COALESCE(dd.CONTROLSTOCK, 'N') = 'Y'";
                // Dapper expands the list parameter into one SQL parameter per order number. The
                // inner join means only orders whose depot has a diesel_depots row can be caught
                // here.
                var stockOrders = (await connection.QueryAsync<int>(depotCheckSql, new { OrderNos = request.OrderNumbers }, transaction)).ToList();
                if (stockOrders.Count > 0)
                {
                    // A single stock-controlled order rejects the whole batch, and the message
                    // names every offending order.
                    return new InvoicingOperationResult { Success = false, Message = $"Orders ({string.Join(", ", stockOrders)}) belong to stock-controlled depots. Supplier invoices are not applicable for stock depots." };
                }

                int postedCount = 0;
                int draftCount = 0;
                var generatedInvoices = new List<string>();

                // Resolve the actual posting user code from the username
                string resolvedUser = await ResolveActualUserCodeAsync(connection, request.PostUser, transaction);

                // Orders are handled in request order. A number repeated in the list is handled
                // again.
                foreach (var orderNo in request.OrderNumbers)
                {
                    // An order number with no dieseltrans row gives null and is skipped silently,
                    // without being counted as posted or drafted.
                    var orderData = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT ORDERLITER, ORDERAMOUNT FROM dieseltrans WHERE ODERNO = @OrderNo", new { OrderNo = orderNo }, transaction);

                    if (orderData != null)
                    {
                        // Null liters or amounts become 0.
                        decimal liters = Convert.ToDecimal(orderData.ORDERLITER ?? 0);
                        decimal amount = Convert.ToDecimal(orderData.ORDERAMOUNT ?? 0);
                        
                        // For example, amount 5000 over 250 liters gives 20 per liter. Zero liters
                        // gives 0, which never exceeds a positive API price, so such an order goes
                        // down the normal posting path.
                        decimal costPerLiter = liters > 0 ? (amount / liters) : 0;

                        // 🚨 STRICT ENFORCEMENT (User Requirement): 
                        // If actual cost per liter (from supplier) EXCEEDS the API price, 
                        // the invoice NEEDS TO BE DRAFTED (not posted) and present in notifications.
                        if (request.ApiPricePerLiter.HasValue && request.ApiPricePerLiter.Value > 0 && costPerLiter > request.ApiPricePerLiter.Value)
                        {
                            // A draft is made only when an API price is given, it is above zero,
                            // and the cost is strictly greater. For example, a cost of 20.00
                            // against an API price of 19.50 is drafted with a difference of +0.50.
                            string draftReason = $"Cost per liter (R{FormatDieselDecimal(costPerLiter)}/L) exceeds API returned price (R{FormatDieselDecimal(request.ApiPricePerLiter.Value)}/L). Difference: +R{FormatDieselDecimal(costPerLiter - request.ApiPricePerLiter.Value)}/L.";

                            // 1. Mark the dieseltrans order as DRAFT (ISDRAFT = 'Y')
                            await connection.ExecuteAsync(@"
                                UPDATE dieseltrans 
                                SET ISDRAFT = 'Y', 
                                    DRAFTREASON = @Reason,
                                    CRE_INVNO = @InvoiceNo 
                                WHERE ODERNO = @OrderNo",
                                new { Reason = draftReason, InvoiceNo = request.SupplierInvoiceNo, OrderNo = orderNo }, transaction);

                            // 2. Insert into dedicated draft invoices table
                            var draftId = await connection.ExecuteScalarAsync<int>(@"
                                INSERT INTO diesel_draft_invoices (orderno, suppliercode, invoiceno, invoicedate, orderliters, orderamount, costperliter, apipriceperliter, status, draftreason, createdat)
                                VALUES (@OrderNo, @SupplierCode, @InvoiceNo, @InvoiceDate, @Liters, @Amount, @CostPerLiter, @ApiPrice, 'DRAFT', @Reason, NOW());
                                SELECT LAST_INSERT_ID();",
                                new
                                {
                                    OrderNo = orderNo,
                                    SupplierCode = string.IsNullOrWhiteSpace(request.SupplierCode) ? "SUPPLIER" : request.SupplierCode,
                                    InvoiceNo = request.SupplierInvoiceNo,
                                    InvoiceDate = request.InvoiceDate,
                                    Liters = liters,
                                    Amount = amount,
                                    CostPerLiter = costPerLiter,
                                    ApiPrice = request.ApiPricePerLiter.Value,
                                    Reason = draftReason
                                }, transaction);

                            // 3. Insert notification in message center
                            string notificationMsg = $"Draft Invoice created for Order #{orderNo} ({request.SupplierCode}). Actual Cost R{costPerLiter:F2}/L exceeds API price R{request.ApiPricePerLiter.Value:F2}/L. Review required before posting.";
                            // LAST_INSERT_ID from the draft insert links this notification to its
                            // draft row. An isread of 0 marks the notification as unread.
                            await connection.ExecuteAsync(@"
                                INSERT INTO draft_invoice_notifications (draftinvoiceid, orderno, message, isread, createdat)
                                VALUES (@DraftId, @OrderNo, @Message, 0, NOW())",
                                new { DraftId = draftId, OrderNo = orderNo, Message = notificationMsg }, transaction);

                            // The order is counted as drafted, and continue skips the SINVOICED
                            // update, the archive and the audit rows for it.
                            draftCount++;
                            continue; // Skip official supplier invoice posting for this specific order
                        }

                        // --- Otherwise, post normally ---
                        decimal unitPrice = liters > 0 ? (amount / liters) : 0;
                        // On the posting path the code falls back to "SUPPLIER" when blank and is
                        // trimmed. The draft path stores the untrimmed value.
                        string supplierCode = string.IsNullOrWhiteSpace(request.SupplierCode) ? "SUPPLIER" : request.SupplierCode.Trim();
                        // The period is worked out from the request's invoice date once for each
                        // posted order.
                        int period = await GetValidDieselPeriodAsync(connection, transaction, request.InvoiceDate);

                        // 1. Update dieseltrans (supplier fields + SINVOICED='Y')
                        const string updateSql = @"
                            UPDATE dieseltrans 
                            SET SINVOICED = 'Y', 
                                ISDRAFT = 'N',
                                CRE_CODE = @SupplierCode,
                                CRE_INVNO = @InvoiceNo,
                                CRE_DATE = @InvoiceDate,
                                ORDERCOSTPRICE = CASE WHEN COALESCE(ORDERCOSTPRICE, 0) = 0 THEN @UnitPrice ELSE ORDERCOSTPRICE END,
                                INVOICECOSTPRICE = @UnitPrice,
                                SINVOICEAMOUNT = @Amount,
                                CRCONFIRM = 'Y',
                                CRCONFIRMBYCODE = @PostUser,
                                CRCONFIRMDATE = CURDATE()
                            WHERE ODERNO = @OrderNo";
                            
                        // Sets the supplier fields and confirmation fields. ORDERCOSTPRICE is
                        // overwritten only when it is null or zero, while INVOICECOSTPRICE always
                        // takes the new unit price. The invoice number is stored trimmed.
                        await connection.ExecuteAsync(updateSql, new { InvoiceNo = request.SupplierInvoiceNo.Trim(), SupplierCode = supplierCode, InvoiceDate = request.InvoiceDate, Amount = amount, UnitPrice = unitPrice, PostUser = resolvedUser, OrderNo = orderNo }, transaction);

                        // 2. Archive checked/verified order into dieselhist before removing from live trans
                        await ArchiveDieselOrderToHistAsync(connection, transaction, orderNo, histType: 2);

                        // 3. Update AUDIT TRANS
                        await UpsertDieselAuditTrailAsync(
                            conn: connection,
                            tran: transaction,
                            orderNo: orderNo,
                            tranType: "CI",
                            invoiceNo: request.SupplierInvoiceNo.Trim(),
                            accountCode: supplierCode,
                            tranDate: request.InvoiceDate,
                            tranPeriod: period,
                            userCode: resolvedUser,
                            debitAmount: 0,
                            creditAmount: amount,
                            subTotal: amount,
                            vatAmount: 0,
                            qty: liters,
                            unitPrice: unitPrice
                        );

                        // 4. System Audit log
                        await LogDieselSystemAuditAsync(
                            connection,
                            transaction,
                            "I",
                            "S", // S = Supplier Invoice
                            orderNo,
                            resolvedUser,
                            request.SupplierInvoiceNo.Trim(),
                            "Y",
                            $"Batch Supplier Invoice {request.SupplierInvoiceNo.Trim()} posted for Order #{orderNo}"
                        );

                        // The untrimmed invoice number is added once for each posted order, so the
                        // list repeats it when several orders are posted.
                        postedCount++;
                        generatedInvoices.Add(request.SupplierInvoiceNo);
                    }
                }
                // Commits only after every order is handled, so drafts and postings from the same
                // batch land together.
                transaction.Commit();

                // When every found order was drafted, the result flags IsDraft and leaves
                // GeneratedInvoiceNumbers unset. When no order was found at all, both counts are
                // zero and the general success result below is returned with ProcessedCount 0.
                if (draftCount > 0 && postedCount == 0)
                {
                    return new InvoicingOperationResult
                    {
                        Success = true,
                        IsDraft = true,
                        DraftCount = draftCount,
                        Message = $"Invoice created as DRAFT for {draftCount} order(s) because cost per liter exceeds API returned price. Notification sent for review.",
                        ProcessedCount = draftCount
                    };
                }

                // A mixed batch still reports success, with IsDraft true whenever at least one
                // order was drafted.
                return new InvoicingOperationResult
                {
                    Success = true,
                    IsDraft = draftCount > 0,
                    DraftCount = draftCount,
                    Message = $"Supplier invoice #{request.SupplierInvoiceNo} posted ({postedCount} posted, {draftCount} saved as draft due to API price comparison).",
                    ProcessedCount = postedCount + draftCount,
                    GeneratedInvoiceNumbers = generatedInvoices
                };
            }
            catch (Exception ex)
            {
                // Rolling back undoes drafts and postings from earlier loop iterations as well as
                // the failing one. The exception text is passed through in the returned message.
                transaction.Rollback();
                _logger.LogError(ex, "Error posting supplier invoice #{InvoiceNo}", request.SupplierInvoiceNo);
                return new InvoicingOperationResult { Success = false, Message = "Failed to post supplier invoice: " + ex.Message };
            }
        }

        /// <summary>
        /// Lists orders from all subcontractors, or from one when subCode is given, that are
        /// neither cancelled nor invoiced.
        /// </summary>
        public async Task<IEnumerable<SubcontractorUninvoicedOrderDto>> GetUninvoicedSubcontractorOrdersAsync(string? subCode = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Dates with a year of 1900 or earlier come back as null. Amount is invoiced liters
            // times price, rounded to 2 places, plus oil and handling fees, when both are
            // positive. Price is INVOICEPRICE, or DEPOTPRICE when that is zero. For example, 100
            // liters with INVOICEPRICE 0 and DEPOTPRICE 21.50 gives 2150.00 plus fees. Otherwise
            // Amount takes the first non-zero of balance, invoice amount and order amount.
            // Subcontractor 999999 is always excluded.
            var sql = @"
                SELECT 
                    dt.ODERNO AS OrderNo,
                    s.CRNUMBER AS SubCode,
                    s.CRNAME AS SubName,
                    COALESCE(dt.DEPOTCODE, 0) AS DepotCode,
                    COALESCE(dt.ORDERDATE, CURDATE()) AS OrderDate,
                    CASE WHEN dt.INVOICEDATE IS NOT NULL AND YEAR(dt.INVOICEDATE) > 1900 THEN dt.INVOICEDATE ELSE NULL END AS InvoiceDate,
                    CASE WHEN dt.CRE_DATE IS NOT NULL AND YEAR(dt.CRE_DATE) > 1900 THEN dt.CRE_DATE ELSE NULL END AS SupplierInvoiceDate,
                    COALESCE(NULLIF(dt.INVOICELITERS, 0), dt.ORDERLITER, 0) AS Liters,
                    CASE
                        WHEN COALESCE(dt.INVOICELITERS, 0) > 0 AND COALESCE(NULLIF(dt.INVOICEPRICE, 0), dt.DEPOTPRICE, 0) > 0
                            THEN ROUND(dt.INVOICELITERS * COALESCE(NULLIF(dt.INVOICEPRICE, 0), dt.DEPOTPRICE, 0), 2) + COALESCE(dt.OILAMOUNT, 0) + COALESCE(dt.HANDELINGFEETOTAL, 0)
                        ELSE COALESCE(NULLIF(dt.INVOICEBALANCE, 0), NULLIF(dt.INVOICEAMOUNT, 0), dt.ORDERAMOUNT, 0)
                    END AS Amount,
                    COALESCE(NULLIF(dt.INVOICEPRICE, 0), dt.DEPOTPRICE, 0) AS DepotPrice,
                    COALESCE(dt.fueltype, 0) AS FuelType,
                    COALESCE(dt.fuelfulltype, 0) AS FuelFullType,
                    COALESCE(dt.HORSEREGNO, '') AS RegNo,
                    COALESCE(dt.FLEETNO, '') AS FleetNo,
                    COALESCE(dt.DRIVERNUMBER, '') AS DriverNumber,
                    COALESCE(dt.tfnorderno, '') AS TfnOrderNo,
                    COALESCE(TRIM(dt.tfnvirtualcardnumber), '') AS TfnVirtualCardNumber
                FROM dieseltrans dt
                INNER JOIN subgeneralinfo s ON dt.SUBCODE = s.CRNUMBER
                WHERE dt.CANCELORDER != 'Y'
                  AND COALESCE(dt.INVOICED, 'N') != 'Y'
                  AND s.CRNUMBER != '999999'";

            // The SubCode parameter is always sent but only used when this filter is appended.
            if (!string.IsNullOrWhiteSpace(subCode))
            {
                sql += " AND s.CRNUMBER = @SubCode";
            }

            // The 100-row limit is applied after the optional subcontractor filter, newest order
            // date first and then highest order number.
            sql += " ORDER BY dt.ORDERDATE DESC, dt.ODERNO DESC LIMIT 100";

            // The connection is not opened here, because Dapper opens a closed connection for the
            // query and closes it again afterwards.
            return await connection.QueryAsync<SubcontractorUninvoicedOrderDto>(sql, new { SubCode = subCode });
        }
    }
}
