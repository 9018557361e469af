/*
 * Posts a supplier invoice against a delivered bulk fuel order in one MySQL transaction. It
 * validates the request, locks the order row, and rejects cancelled, undelivered, already invoiced
 * or supplier-less orders. It also rejects invoice numbers already used for the supplier. It then
 * stamps the order as invoiced and splits the invoiced liters across the order's tank lines,
 * adding each share to depot purchase stock. Finally it writes a 'CI' credit row with its ledger
 * detail lines to the creditors audit trail and a diesel system audit entry. After commit it
 * re-reads the order, logs an application audit event when a request context exists, and returns
 * the refreshed order.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Helpers;
using Talnomex.Dashboard.Backend.Models;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class BulkFuelService : IBulkFuelService
    {
        // =====================================================================
        // CAPTURE SUPPLIER INVOICE (Posting to Audit Trail)
        // =====================================================================
        public async Task<BulkFuelOperationResult> CaptureInvoiceAsync(int bulkOrderNo, CaptureBulkInvoiceRequest request, HttpContext? httpContext)
        {
            // Request checks run before any connection is opened, so bad input costs no database
            // work; note that a zero price passes but zero liters does not.
            if (string.IsNullOrWhiteSpace(request.InvoiceNumber))
            {
                return new BulkFuelOperationResult { Success = false, Message = "Supplier Invoice Number is required." };
            }

            if (request.InvoicedLiters <= 0)
            {
                return new BulkFuelOperationResult { Success = false, Message = "Invoiced Liters must be greater than zero." };
            }

            if (request.InvoicePrice < 0)
            {
                return new BulkFuelOperationResult { Success = false, Message = "Invoice Cost Price cannot be negative." };
            }

            // The cast to MySqlConnection exposes the async open and begin-transaction calls; each
            // query up to the commit passes tran so all writes succeed or roll back together.
            using var conn = (MySqlConnection)_dbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var tran = await conn.BeginTransactionAsync();

            try
            {
                // 1. Verify and lock the bulk order
                var existing = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT * FROM dieselbulkorders WHERE BULKORDERNO = @BulkOrderNo FOR UPDATE;", new { BulkOrderNo = bulkOrderNo }, tran);

                // Early returns here leave without committing, so nothing written inside the
                // transaction is kept.
                if (existing == null)
                {
                    return new BulkFuelOperationResult { Success = false, Message = $"Bulk Fuel Order #{bulkOrderNo} not found." };
                }

                // Status flags are compared case-insensitively and a NULL flag counts as "N", so
                // only an explicit Y/y blocks or allows the step.
                if (Convert.ToString(existing.CANCELED ?? "N")!.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    return new BulkFuelOperationResult { Success = false, Message = "Cannot invoice a cancelled Bulk Fuel Order." };
                }

                if (!Convert.ToString(existing.DELIVERED ?? "N")!.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    return new BulkFuelOperationResult { Success = false, Message = "Please capture the Delivery Note (liters delivered and delivery date) before capturing the Supplier Invoice." };
                }

                // Because the row is locked FOR UPDATE, a second concurrent capture on the same
                // order waits for the first to finish and then fails here on INVOICED = 'Y'.
                if (Convert.ToString(existing.INVOICED ?? "N")!.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    return new BulkFuelOperationResult { Success = false, Message = $"Bulk Fuel Order #{bulkOrderNo} has already been invoiced under Invoice #{existing.INVOICENUMBER}." };
                }

                // Resolve supplier account code from bulk order
                string supplierCode = Convert.ToString(existing.CRNUMBER ?? "")!.Trim();
                // The supplier account code keys both duplicate checks and the audit trail
                // ACCOUNT, so an order without one cannot be posted.
                if (string.IsNullOrWhiteSpace(supplierCode))
                {
                    return new BulkFuelOperationResult { Success = false, Message = "Bulk Fuel Order does not have a valid Supplier Account Code (CRNUMBER)." };
                }

                // 2. Check for Supplier Invoice Number duplication
                string cleanInvoiceNo = request.InvoiceNumber.Trim();
                // Truncating to 25 characters before the duplicate checks makes them compare the
                // same value that is later stored.
                if (cleanInvoiceNo.Length > 25) cleanInvoiceNo = cleanInvoiceNo.Substring(0, 25);

                // The validator is given the open connection and transaction, so its lookup runs
                // inside this transaction; the three null arguments are passed unset.
                var duplicateResult = await _supplierInvoiceValidator.CheckDuplicateSupplierInvoiceAsync(supplierCode, cleanInvoiceNo, null, null, null, conn, tran);
                // A null result from the validator is treated the same as "not a duplicate".
                if (duplicateResult != null && duplicateResult.IsDuplicate)
                {
                    return new BulkFuelOperationResult 
                    { 
                        Success = false, 
                        Message = duplicateResult.ErrorMessage ?? $"Supplier Invoice #{cleanInvoiceNo} already exists for supplier {supplierCode}."
                    };
                }

                // 3. Verify Invoice Number uniqueness in dieselbulkorders
                var existingDuplicate = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT BULKORDERNO, INVOICEDATE
                    FROM dieselbulkorders
                    WHERE TRIM(CRNUMBER) = @SupplierCode
                      AND TRIM(INVOICENUMBER) = @InvoiceNo
                      AND COALESCE(INVOICED, 'N') = 'Y'
                      AND COALESCE(CANCELED, 'N') != 'Y'
                      AND BULKORDERNO != @BulkOrderNo
                    LIMIT 1;", new { SupplierCode = supplierCode, InvoiceNo = cleanInvoiceNo, BulkOrderNo = bulkOrderNo }, tran);

                // This second check compares trimmed supplier and invoice numbers against other
                // live, invoiced orders only; the current order is excluded, and cancelled or
                // uninvoiced orders may reuse the number.
                if (existingDuplicate != null)
                {
                    return new BulkFuelOperationResult 
                    { 
                        Success = false, 
                        Message = $"Supplier Invoice #{cleanInvoiceNo} is already captured on Bulk Fuel Order #{existingDuplicate.BULKORDERNO} for supplier {supplierCode}." 
                    };
                }

                // 4. Calculate sequence for orderRef (e.g. B00046) and depot name
                int depotCode = Convert.ToInt32(existing.DIESELDEPOT ?? 0);
                // The SQL turns NULL GL columns into empty strings and a NULL or blank
                // BULKORDERPREFIX into 'B', so the C# fallbacks below only fire when no depot row
                // is found.
                var depotRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT DEPOTNAME, COALESCE(INVENTORYGL, '') AS InventoryGl, COALESCE(COSTGL, '') AS CostGl, COALESCE(NULLIF(TRIM(BULKORDERPREFIX), ''), 'B') AS BulkPrefix
                    FROM diesel_depots
                    WHERE DEPOTCODE = @DepotCode
                    LIMIT 1;", new { DepotCode = depotCode }, tran);

                // Without a depot row the name falls back to the code, e.g. depot 7 gives "Depot
                // #7" in the narration.
                string depotName = Convert.ToString(depotRow?.DEPOTNAME ?? $"Depot #{depotCode}")?.Trim() ?? "";
                // The order's own prefix wins over the depot's; D5 pads to at least five digits,
                // so prefix "B" and order 46 give "B00046", while 123456 stays six digits.
                string prefix = Convert.ToString(existing.BULKPREFIX ?? depotRow?.BulkPrefix ?? "B")?.Trim() ?? "B";
                string orderRef = $"{prefix}{bulkOrderNo:D5}";

                // 5. Determine delivery number
                string deliveryNumber;
                // A delivery number in the request replaces the one stored on the order, and
                // either is cut to 25 characters.
                if (!string.IsNullOrWhiteSpace(request.DeliveryNumber))
                {
                    deliveryNumber = request.DeliveryNumber.Trim();
                }
                else
                {
                    deliveryNumber = Convert.ToString(existing.DELIVERYNUMBER ?? "")!.Trim();
                }
                if (deliveryNumber.Length > 25) deliveryNumber = deliveryNumber.Substring(0, 25);

                // 6. Determine user and amounts
                string userCode = await ResolveDbUserCodeAsync(conn, httpContext, tran);
                // Only the date part is kept, so any time of day sent by the client is dropped.
                DateTime invoiceDate = request.InvoiceDate.Date;
                // Liters and price keep 3 decimals and money 2: 1000.1234 L at 21.4567 gives
                // 1000.123 × 21.457 = 21459.639211, subtotal 21459.64; with VAT 3218.95 the credit
                // total is 24678.59. A missing VAT amount counts as zero.
                decimal invoicedLiters = Math.Round(request.InvoicedLiters, 3);
                decimal invoicePrice = Math.Round(request.InvoicePrice, 3);
                decimal subTotal = Math.Round(invoicedLiters * invoicePrice, 2);
                decimal vatAmount = Math.Round(request.VatAmount ?? 0m, 2);
                decimal totalCreditAmount = Math.Round(subTotal + vatAmount, 2);

                // A positive period from the request is used as is; zero, negative or missing lets
                // the invoicing service derive a period from the invoice date.
                int resolvedPeriod = request.TranPeriod.HasValue && request.TranPeriod.Value > 0
                    ? request.TranPeriod.Value
                    : await _dieselInvoicingService.GetValidDieselPeriodAsync(conn, tran, invoiceDate);

                // --- OVERRIDE FOR BULK SUPPLIER INVOICE FIN CODE TO FOLLOW REVERSE GL LOGIC FROM INVENTORY GL CODE ---
                // Accounting ledger debit triggers reverse-GL from INVENTORYGL:
                string resolvedFinCode = (request.FinCodeOverride ?? string.Empty).Trim();
                // The fin code is chosen in order: request override, depot inventory GL, depot
                // cost GL, then the invoicing service lookup below.
                if (string.IsNullOrWhiteSpace(resolvedFinCode))
                {
                    string directInvGl = Convert.ToString(depotRow?.InventoryGl ?? "")!.Trim();
                    string directCostGl = Convert.ToString(depotRow?.CostGl ?? "")!.Trim();
                    resolvedFinCode = !string.IsNullOrWhiteSpace(directInvGl) ? directInvGl : directCostGl;
                }

                if (string.IsNullOrWhiteSpace(resolvedFinCode))
                {
                    // Last-resort GL lookup with fixed arguments, used only when the override and
                    // both depot GL codes are blank.
                    resolvedFinCode = await _dieselInvoicingService.GetGLCodeAsync(conn, tran, 3, 2, 1, 0, "");
                }

                // 7. Update dieselbulkorders parent record
                await conn.ExecuteAsync(@"
                    UPDATE dieselbulkorders
                    SET INVOICED = 'Y',
                        INVOICENUMBER = @InvoiceNumber,
                        INVOICEDATE = @InvoiceDate,
                        INVOICEUSER = @InvoiceUser,
                        TOTALLITERSINVOICED = @InvoicedLiters,
                        INVOICEPRICE = @InvoicePrice,
                        DELIVERYNUMBER = @DeliveryNumber,
                        REMARKS = CASE WHEN @Remarks != '' THEN @Remarks ELSE REMARKS END
                    WHERE BULKORDERNO = @BulkOrderNo;", new
                {
                    InvoiceNumber = cleanInvoiceNo,
                    InvoiceDate = invoiceDate,
                    InvoiceUser = userCode,
                    InvoicedLiters = invoicedLiters,
                    InvoicePrice = invoicePrice,
                    DeliveryNumber = deliveryNumber,
                    Remarks = (request.Remarks ?? string.Empty).Trim(),
                    BulkOrderNo = bulkOrderNo
                }, tran);

                // 8. Update individual tank lines (allocate invoiced liters can update INVOICEDLITERS and DIESELSTOCK)
                var tankRows = (await conn.QueryAsync<dynamic>(@"
                    SELECT TANKNO, COALESCE(DELIVEREDLITERS, 0) AS DeliveredLiters
                    FROM dieselbulkorderstanks
                    WHERE BULKDIESELORDER = @BulkOrderNo
                    ORDER BY TANKNO ASC;", new { BulkOrderNo = bulkOrderNo }, tran)).ToList();

                // Invoiced liters are split in proportion to each tank's delivered liters, in
                // TANKNO order. The last tank takes whatever is left, so the shares always add up
                // to the invoiced total despite rounding.
                if (tankRows.Count > 0)
                {
                    decimal totalTankDelv = tankRows.Sum(t => (decimal)Convert.ToDecimal(t.DeliveredLiters));
                    decimal remainingToAllocate = invoicedLiters;

                    for (int i = 0; i < tankRows.Count; i++)
                    {
                        int tankNo = Convert.ToInt32(tankRows[i].TANKNO);
                        decimal tankDelv = Convert.ToDecimal(tankRows[i].DeliveredLiters);

                        decimal tankInvLiters;
                        // When no tank has delivered liters, the first tank takes the whole
                        // remainder and every later tank gets zero.
                        if (i == tankRows.Count - 1 || totalTankDelv <= 0)
                        {
                            tankInvLiters = remainingToAllocate;
                        }
                        else
                        {
                            // Example: 1000 L over three tanks that each delivered 1 L gives
                            // 333.333, 333.333, and then 333.334 for the last tank.
                            tankInvLiters = Math.Round(invoicedLiters * (tankDelv / totalTankDelv), 3);
                        }

                        // The running remainder is what the last tank receives, which keeps the
                        // total at exactly invoicedLiters.
                        remainingToAllocate -= tankInvLiters;

                        await conn.ExecuteAsync(@"
                            UPDATE dieselbulkorderstanks
                            SET INVOICEDLITERS = @InvoicedLiters
                            WHERE BULKDIESELORDER = @BulkOrderNo AND TANKNO = @TankNo;", new
                        {
                            InvoicedLiters = tankInvLiters,
                            BulkOrderNo = bulkOrderNo,
                            TankNo = tankNo
                        }, tran);

                        // Purchase stock grows by the tank's invoiced share, with a NULL starting
                        // value counted as 0; if no stock row exists for the depot and tank, no
                        // row changes.
                        await conn.ExecuteAsync(@"
                            UPDATE dieselstock
                            SET PURCHASESTOCK = COALESCE(PURCHASESTOCK, 0) + @InvoicedLiters
                            WHERE DEPOTCODE = @DepotCode AND TANKNO = @TankNo;", new
                        {
                            InvoicedLiters = tankInvLiters,
                            DepotCode = depotCode,
                            TankNo = tankNo
                        }, tran);
                    }
                }
                else
                {
                    // With no tank lines, a tank 1 line is created whose delivered liters come
                    // from the order total, or from the invoiced liters when that is NULL; if the
                    // row already exists, only INVOICEDLITERS is overwritten.
                    await conn.ExecuteAsync(@"
                        INSERT INTO dieselbulkorderstanks (BULKDIESELORDER, TANKNO, DELIVEREDLITERS, INVOICEDLITERS)
                        VALUES (@BulkOrderNo, 1, @DeliveredLiters, @InvoicedLiters)
                        ON DUPLICATE KEY UPDATE INVOICEDLITERS = @InvoicedLiters;", new
                    {
                        BulkOrderNo = bulkOrderNo,
                        DeliveredLiters = Convert.ToDecimal(existing.TOTALLITERSDELV ?? invoicedLiters),
                        InvoicedLiters = invoicedLiters
                    }, tran);

                    // Directly update main depot tank 1 (or first available tank for depot)
                    await conn.ExecuteAsync(@"
                        UPDATE dieselstock
                        SET PURCHASESTOCK = COALESCE(PURCHASESTOCK, 0) + @InvoicedLiters
                        WHERE DEPOTCODE = @DepotCode
                        ORDER BY TANKNO ASC
                        LIMIT 1;", new
                    {
                        InvoicedLiters = invoicedLiters,
                        DepotCode = depotCode
                    }, tran);
                }

                // 9. Post to audit trail (using narration format identical to legacy)
                string transRemarks = !string.IsNullOrWhiteSpace(deliveryNumber)
                    ? $"Bulk Fuel {orderRef} / Delv #{deliveryNumber} ({depotName})"
                    : $"Bulk Fuel {orderRef} ({depotName})";
                // The narration is cut to 100 characters, e.g. "Bulk Fuel B00046 / Delv #D123
                // (North Depot)", and the delivery part is left out when there is no delivery
                // number.
                if (transRemarks.Length > 100) transRemarks = transRemarks.Substring(0, 100);

                // Inserts the credit with DEBITAMOUNT 0 and BALANCEDUE equal to the full credit;
                // UNITPRICE is rounded to 2 decimals here while the order keeps 3. LAST_INSERT_ID
                // returns the new row's auto-increment key on this same connection.
                var auditTransNo = await conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO audittrans (
                        TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                        DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                        LINKEDINVNO, LOADDIESELORDER, REASON, SYSTEMTYPE, SYSTEMDATETIME,
                        CACCOUNT_EXPORT, FULLPAID, REFPERIOD, FINCODE, bulkdiesel, BALANCEDUE
                    ) VALUES (
                        'CI', @TranNo, @Account, @TranDate, @TranPeriod, @TranUser,
                        0.00, @CreditAmount, @SubTotal, @VatAmount, @Qty, @UnitPrice,
                        @LinkedInvNo, @BulkOrderNo, @Reason, 2, NOW(),
                        'N', 'N', 0, @FinCode, 'Y', @CreditAmount
                    );
                    SELECT LAST_INSERT_ID();", new
                {
                    TranNo = cleanInvoiceNo,
                    Account = supplierCode,
                    TranDate = invoiceDate,
                    TranPeriod = resolvedPeriod,
                    TranUser = userCode,
                    CreditAmount = totalCreditAmount,
                    SubTotal = subTotal,
                    VatAmount = vatAmount,
                    Qty = invoicedLiters,
                    UnitPrice = Math.Round(invoicePrice, 2),
                    LinkedInvNo = deliveryNumber,
                    BulkOrderNo = bulkOrderNo,
                    Reason = transRemarks,
                    FinCode = resolvedFinCode
                }, tran);

                // Insert audittransdetail if it exists (matching legacy)
                if (auditTransNo > 0)
                {
                    // Any failure in the detail inserts is only logged at debug level. The header
                    // row and everything else still commit, so the detail lines may be partial or
                    // missing.
                    try
                    {
                        // The credit to CREDCONTROL equals the VAT debit plus the subtotal debit
                        // below: both are already at 2 decimals, so their rounded sum is exact and
                        // the lines balance when a fin code exists.
                        await conn.ExecuteAsync(@"
                            INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                            VALUES (@AuditNo, 'CREDCONTROL', 0.00, @Credit);", new { AuditNo = auditTransNo, Credit = totalCreditAmount }, tran);

                        await conn.ExecuteAsync(@"
                            INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                            VALUES (@AuditNo, 'VATIN', @Debit, 0.00);", new { AuditNo = auditTransNo, Debit = vatAmount }, tran);

                        // If every fin code source came back blank, no subtotal debit line is
                        // written.
                        if (!string.IsNullOrWhiteSpace(resolvedFinCode))
                        {
                            await conn.ExecuteAsync(@"
                                INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                VALUES (@AuditNo, @GlCode, @Debit, 0.00);", new
                            {
                                AuditNo = auditTransNo,
                                GlCode = resolvedFinCode,
                                Debit = subTotal
                            }, tran);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Notice: could not insert audittransdetail for Bulk Fuel audittrans #{AuditNo}", auditTransNo);
                    }
                }

                // 10. Log system audit
                await _dieselInvoicingService.LogDieselSystemAuditAsync(
                    conn, tran, "I", "S", bulkOrderNo, userCode, cleanInvoiceNo, "Y",
                    $"Posted Bulk Fuel Supplier Invoice #{cleanInvoiceNo} to audittrans (#{auditTransNo}): {invoicedLiters:N3} L @ R {invoicePrice:N3}/L = R {totalCreditAmount:N2}");

                // After this commit the posting is final; the steps below only read data or log
                // and do not undo it.
                await tran.CommitAsync();

                // A null transaction is passed because the transaction is finished, and the read
                // returns the committed invoice fields.
                var updatedOrder = await GetOrderByIdInternalAsync(conn, null, bulkOrderNo);

                if (httpContext != null)
                {
                    // The call is not awaited, so the response is returned without waiting for the
                    // application audit write; it only runs when a request context is present.
                    _auditService.LogAsync(
                        "BulkFuelOrder",
                        bulkOrderNo.ToString(),
                        "CAPTURE_INVOICE",
                        httpContext,
                        null,
                        null,
                        $"Posted Bulk Fuel Supplier Invoice #{cleanInvoiceNo} for Order {orderRef} ({supplierCode}): {invoicedLiters:N3} L @ R {invoicePrice:N3}/L = R {totalCreditAmount:N2} (audittrans #{auditTransNo})",
                        userCode,
                        userCode);
                }

                // The returned order is the re-read copy, so callers see the stored invoice
                // number, date and liters, not the raw request values.
                return new BulkFuelOperationResult
                {
                    Success = true,
                    Message = $"Supplier Invoice #{cleanInvoiceNo} (R {totalCreditAmount:N2}) posted to Creditors Audit Trail (audittrans #{auditTransNo}).",
                    BulkOrderNo = bulkOrderNo,
                    Order = updatedOrder
                };
            }
            catch (Exception ex)
            {
                // Rollback undoes the order stamp, tank lines, stock increments and audit rows,
                // and the exception text is passed back in the message.
                await tran.RollbackAsync();
                _logger.LogError(ex, "Error capturing supplier invoice for Bulk Fuel Order #{BulkOrderNo}", bulkOrderNo);
                return new BulkFuelOperationResult { Success = false, Message = "Failed to capture supplier invoice: " + ex.Message };
            }
        }
    }
}
