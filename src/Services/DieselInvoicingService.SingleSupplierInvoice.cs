/*
 * Posts a supplier's invoice against one diesel order, with all reads and writes done in a single
 * database transaction. The request is checked first. Duplicates for the same supplier account and
 * invoice number are then rejected, using the injected validator or, if there is none, a direct
 * count in audittrans. Next the order and its depot are loaded, and orders from stock-controlled
 * depots are refused. After the cost figures are computed, the method updates the order row,
 * archives it, updates the vehicle's kilos, writes a 'CI' audit entry and a system log, and then
 * commits.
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
        /// Problems are reported through a failed InvoicingOperationResult instead of a thrown
        /// exception. Input checks happen before any connection is opened, and exceptions raised
        /// later are caught, rolled back and turned into a failure message.
        /// </summary>
        public async Task<InvoicingOperationResult> PostSingleSupplierInvoiceAsync(SingleSupplierInvoiceRequestDto request)
        {
            // A zero or negative order number is rejected together with a null request, so later
            // code can use request.OrderNo without further checks.
            if (request == null || request.OrderNo <= 0)
                return new InvoicingOperationResult { Success = false, Message = "Valid order number is required." };

            if (string.IsNullOrWhiteSpace(request.SupplierInvoiceNo))
                return new InvoicingOperationResult { Success = false, Message = "Supplier Invoice Number is required." };

            if (string.IsNullOrWhiteSpace(request.SupplierCode))
                return new InvoicingOperationResult { Success = false, Message = "Creditors Account / Supplier is required." };

            // The connection and transaction are created here and passed to every helper and query
            // below, so the duplicate check, the order read and all writes share one transaction.
            // The early returns below leave without calling Commit.
            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();

            try
            {
                // 1. UNIQUENESS VALIDATION: Strict check for duplicate created in the same transaction context
                if (_supplierInvoiceValidator != null)
                {
                    // Supplier code and invoice number are trimmed before the check, matching the
                    // trimmed values that are stored later. The current order number is passed as
                    // the one to exclude.
                    var duplicateCheck = await _supplierInvoiceValidator.CheckDuplicateSupplierInvoiceAsync(
                        supplierCode: request.SupplierCode.Trim(),
                        invoiceNo: request.SupplierInvoiceNo.Trim(),
                        excludeDieselOrderNo: request.OrderNo,
                        existingConn: connection,
                        existingTran: transaction
                    );

                    // A null result from the validator counts as not a duplicate.
                    if (duplicateCheck != null && duplicateCheck.IsDuplicate)
                    {
                        return new InvoicingOperationResult
                        {
                            Success = false,
                            Message = duplicateCheck.ErrorMessage
                        };
                    }
                }
                else
                {
                    // Fallback manual duplicate check
                    var duplicateCountSql = @"
                        SELECT COUNT(*) 
                        FROM audittrans 
                        WHERE TRANTYPE = 'CI' 
                          AND TRANNO = @InvoiceNo 
                          AND ACCOUNT = @SupplierCode";

                    // This count covers every existing 'CI' row in audittrans with the same
                    // trimmed invoice number and account. No order is excluded here, so posting
                    // the same invoice again on the same order is also rejected on this path.
                    var existingCount = await connection.ExecuteScalarAsync<int>(
                        duplicateCountSql,
                        new { InvoiceNo = request.SupplierInvoiceNo.Trim(), SupplierCode = request.SupplierCode.Trim() },
                        transaction
                    );

                    if (existingCount > 0)
                    {
                        return new InvoicingOperationResult
                        {
                            Success = false,
                            Message = $"Supplier invoice #{request.SupplierInvoiceNo.Trim()} has already been posted for supplier account {request.SupplierCode.Trim()}."
                        };
                    }
                }

                // 2. RETRIEVE TARGET DIESEL ORDER AND DEPOT STOCK CONTROL STATUS
                var orderSql = @"
                    SELECT dt.ODERNO, dt.ORDERLITER, dt.ORDERAMOUNT, dt.INVOICELITERS, dt.HORSEREGNO, dt.ODOREADING,
                           COALESCE(dd.depotname, 'Unknown Depot') AS DepotName,
                           COALESCE(dd.CONTROLSTOCK, 'N') AS StockControl
                    FROM dieseltrans dt
                    LEFT JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                    WHERE dt.ODERNO = @OrderNo";

                // The LEFT JOIN still returns orders whose depot code has no match in
                // diesel_depots. For these, DepotName becomes 'Unknown Depot' and StockControl
                // becomes 'N', so the order is allowed.
                dynamic? order = await connection.QueryFirstOrDefaultAsync(orderSql, new { OrderNo = request.OrderNo }, transaction);

                if (order == null)
                {
                    return new InvoicingOperationResult { Success = false, Message = $"Diesel order #{request.OrderNo} not found." };
                }

                // The flag is trimmed and upper-cased, and a null becomes "N", so values such as "
                // y" are also treated as stock-controlled.
                string stockControl = (order.StockControl?.ToString() ?? "N").Trim().ToUpper();
                if (stockControl == "Y")
                {
                    return new InvoicingOperationResult 
                    { 
                        Success = false, 
                        Message = $"Order #{request.OrderNo} was dispensed from '{order.DepotName}' which operates under Stock Control. Supplier invoices are not applicable for stock-controlled depots." 
                    };
                }

                // 3. CALCULATE PURE COST EXCL AND TOTAL COST INCL (including optional coils)
                decimal liters = Convert.ToDecimal(order.INVOICELITERS ?? order.ORDERLITER ?? 0);
                // A positive CostAmount is taken as given. Otherwise the cost is CostPrice times
                // the litres, using invoice litres and falling back to order litres. For example,
                // no CostAmount, CostPrice 20 and 500 litres give 10,000.
                decimal totalCostExcl = request.CostAmount > 0 ? request.CostAmount : (request.CostPrice * liters);
                // Coil charges are added on top of the diesel cost. Continuing the example,
                // CoilExcl 300 gives totalExcl 10,300.
                decimal totalExcl = totalCostExcl + request.CoilExcl;
                // VAT is taken only from the coil VAT, so the diesel part adds nothing to
                // totalVat.
                decimal totalVat = request.CoilVat;
                // Continuing the example, CoilVat 45 gives a credit total of 10,345, which is
                // posted to audittrans below.
                decimal totalCostIncl = totalExcl + totalVat;
                // The unit price is CostPrice when given. Otherwise it comes from the cost, for
                // example 9,000 / 450 litres = 20. When there are zero litres it is 0, which
                // avoids dividing by zero.
                decimal headerCostPrice = request.CostPrice > 0 ? request.CostPrice : (liters > 0 ? (totalCostExcl / liters) : 0);

                // 4. RESOLVE ACTUAL USER CODE
                string userCode = await ResolveActualUserCodeAsync(connection, request.User, transaction);

                // 5. RESOLVE VALID DIESEL PERIOD
                int resolvedPeriod = request.Period > 0 ? request.Period : await GetValidDieselPeriodAsync(connection, transaction, request.SupplierInvoiceDate);

                // 6. UPDATE dieseltrans (mark order as supplier invoiced)
                var updateHistSql = @"
                    UPDATE dieseltrans 
                    SET SINVOICED = 'Y',
                        ISDRAFT = 'N',
                        CRE_CODE = @SupplierCode,
                        CRE_INVNO = @SupplierInvoiceNo,
                        CRE_DATE = @SupplierInvoiceDate,
                        ORDERCOSTPRICE = CASE WHEN COALESCE(ORDERCOSTPRICE, 0) = 0 THEN @CostPrice ELSE ORDERCOSTPRICE END,
                        INVOICECOSTPRICE = @CostPrice,
                        SINVOICEAMOUNT = @CostAmount,
                        CRCONFIRM = 'Y',
                        CRCONFIRMBYCODE = @User,
                        CRCONFIRMDATE = CURDATE(),
                        COILQTY = @CoilQty,
                        COILCOST = @CoilCost,
                        COILEXCL = @CoilExcl,
                        COILVAT = @CoilVat,
                        COILINCL = @CoilIncl
                    WHERE ODERNO = @OrderNo";

                // ORDERCOSTPRICE is only filled in when it is null or zero, while INVOICECOSTPRICE
                // is always overwritten. SINVOICEAMOUNT stores the diesel cost without coils, and
                // the coil figures are saved as they arrived in the request.
                await connection.ExecuteAsync(updateHistSql, new
                {
                    SupplierCode = request.SupplierCode.Trim(),
                    SupplierInvoiceNo = request.SupplierInvoiceNo.Trim(),
                    SupplierInvoiceDate = request.SupplierInvoiceDate,
                    CostPrice = headerCostPrice,
                    CostAmount = totalCostExcl,
                    TotalExcl = totalExcl,
                    TotalVat = totalVat,
                    TotalIncl = totalCostIncl,
                    User = userCode,
                    request.CoilQty,
                    request.CoilCost,
                    request.CoilExcl,
                    request.CoilVat,
                    request.CoilIncl,
                    request.OrderNo
                }, transaction);

                // 7. ARCHIVE CURRENT TABLE ROW TO HIST TABLE
                await ArchiveDieselOrderToHistAsync(connection, transaction, request.OrderNo, 2);

                    // 8. UPDATE CURRENT KILOS
                    string horseReg = Convert.ToString(order.HORSEREGNO ?? "").Trim();
                    // If the odometer value cannot be converted, the error is swallowed and the
                    // reading stays 0, which skips the kilos update instead of failing the
                    // posting.
                    int odoReading = 0;
                    try { odoReading = Convert.ToInt32(order.ODOREADING ?? 0); } catch {}
                    // Kilos are updated only when there is both a positive reading and a non-blank
                    // horse registration.
                    if (odoReading > 0 && !string.IsNullOrWhiteSpace(horseReg))
                    {
                        // This runs after the archive step in the same transaction, so a failure
                        // here also undoes the invoice update.
                        await UpdateCurrentKilosAsync(connection, transaction, horseReg, odoReading);
                    }

                    // 9. LOG FINANCIAL AUDIT TRAIL ENTRY INTO audittrans
                    await UpsertDieselAuditTrailAsync(
                        conn: connection,
                        tran: transaction,
                        orderNo: request.OrderNo,
                        tranType: "CI",
                        invoiceNo: request.SupplierInvoiceNo.Trim(),
                        accountCode: request.SupplierCode.Trim(),
                        tranDate: request.SupplierInvoiceDate,
                        tranPeriod: resolvedPeriod,
                        userCode: userCode,
                        debitAmount: 0M,
                        creditAmount: totalCostIncl,
                        subTotal: totalExcl,
                        vatAmount: totalVat,
                        qty: liters,
                        unitPrice: headerCostPrice,
                        linkedInvNo: "",
                        finCodeOverride: "",
                        reason: ""
                    );

                    // 10. LOG SYSTEM AUDIT TRACE
                    await LogDieselSystemAuditAsync(
                        conn: connection,
                        tran: transaction,
                        tranType: "I",
                        processType: "S",
                        orderNo: request.OrderNo,
                        userCode: userCode,
                        invoiceNo: request.SupplierInvoiceNo.Trim(),
                        tranSuccess: "Y",
                        logText: $"Manual Supplier Invoice {request.SupplierInvoiceNo.Trim()} posted for Order #{request.OrderNo}"
                    );

                    // Commit happens only after every write has succeeded. Any exception thrown
                    // before this point goes to the catch block, which rolls back the whole
                    // posting.
                    transaction.Commit();

                // The supplier's own invoice number is returned as the generated number, because
                // this path creates no new number. The processed count is fixed at 1.
                return new InvoicingOperationResult
                {
                    Success = true,
                    Message = $"Supplier Invoice #{request.SupplierInvoiceNo.Trim()} successfully posted for Order #{request.OrderNo}.",
                    ProcessedCount = 1,
                    GeneratedInvoiceNumbers = new List<string> { request.SupplierInvoiceNo.Trim() }
                };
            }
            catch (Exception ex)
            {
                // Rolling back undoes the order update, the archive, the kilos and both audit
                // writes together.
                transaction.Rollback();
                // The invoice number is logged as received, without trimming.
                _logger.LogError(ex, "Error posting single supplier invoice #{InvoiceNo}", request.SupplierInvoiceNo);
                // The exception message is passed to the caller inside the failure message.
                return new InvoicingOperationResult { Success = false, Message = "Failed to post supplier invoice: " + ex.Message };
            }
        }
    }
}
