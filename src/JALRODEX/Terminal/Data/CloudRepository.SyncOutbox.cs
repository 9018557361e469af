/*
 * Replays a batch of operations recorded offline by a terminal against the cloud database, one
 * item at a time and in batch order, and returns a result for each. Every item is first checked
 * against jalrodex_sync_log by its transaction GUID, so a resent item is reported as a duplicate
 * and not run again. The item is then dispatched on its normalised operation type to fuel, wash,
 * shift, yard or shop handling. A shared map from negative temporary order numbers to live ones
 * lets later items in the batch refer to orders created earlier while offline. Each new item that
 * succeeds is written to the sync log, and that log also seeds the map for later batches.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using JALRODEX.Terminal.Core.Engines;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data;

public partial class CloudRepository
{
    public async Task<SyncOutboxBatchResponse> ProcessSyncOutboxBatchAsync(SyncOutboxBatchRequest batch)
    {
        // One connection serves the sync log, the open-order matching and the yard and shop SQL,
        // and it is disposed when the method returns. The Authorize, Complete, Reverse, Update,
        // Cancel and Shift calls get only request objects, not this connection.
        using var conn = CreateConnection();
        
        // The tables must exist before the sync log is read below, because the pre-load and the
        // duplicate check both query it.
        await EnsureSyncAndYardShopTablesAsync(conn);

        // A positive depot code in the batch overrides the configured one, so zero or a negative
        // value falls back to _settings. The fuel depot code is handled the same way but is
        // resolved separately, and only the fuel non-order matching uses it.
        int depotCode = batch.DepotCode > 0 ? batch.DepotCode : _settings.DepotCode;
        int fuelDepotCode = batch.FuelDepotCode > 0 ? batch.FuelDepotCode : await ResolveFuelDepotCodeAsync();

        // ProcessedCount is the raw item count, duplicates and failures included. Success starts
        // true and is recomputed from FailedCount at the end.
        var response = new SyncOutboxBatchResponse { Success = true, ProcessedCount = batch.Items.Count };
        // Temporary order numbers are negative, and every lookup below is guarded by a check for
        // less than zero. Entries are added as orders are authorised, so an item can only be
        // remapped if its order was created earlier in this batch or is in the sync log.
        var tempToLiveOrderMap = new Dictionary<int, int>(); // Key: Temp Order No, Value: Live Order No

        // Pre-load any previously synced temp mappings for this terminal/depot to ensure foreign key links remain robust
        try
        {
            // Loads every temp-to-live pair ever logged for this depot. A completion sent in a
            // later batch can then still find the live number of an order authorised in an earlier
            // one.
            var previousMaps = await conn.QueryAsync<dynamic>(@"
                SELECT temp_order_no AS TempOrderNo, live_order_no AS LiveOrderNo
                FROM jalrodex_sync_log
                WHERE depotcode = @DepotCode
                  AND temp_order_no IS NOT NULL
                  AND live_order_no IS NOT NULL;", new { DepotCode = depotCode });

            foreach (var map in previousMaps)
            {
                int temp = Convert.ToInt32(map.TempOrderNo);
                int live = Convert.ToInt32(map.LiveOrderNo);
                // Rows with a zero temp number or a non-positive live number are ignored. A later
                // row for the same temp number overwrites an earlier one.
                if (temp != 0 && live > 0)
                {
                    tempToLiveOrderMap[temp] = live;
                }
            }
        }
        catch { /* Safe fallback in memory only */ }

        // Property names in payloads match case-insensitively when deserialised into the typed
        // request classes.
        var jsonOpts = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        foreach (var item in batch.Items)
        {
            // The result echoes the GUID and the temporary numbers so the terminal can match each
            // answer to its own record.
            var itemResult = new SyncItemResultDto
            {
                TransactionGuid = item.TransactionGuid,
                TempOrderNo = item.TempOrderNo,
                TempInvoiceNo = item.TempInvoiceNo
            };

            // Any exception inside this block fails only the current item. The loop then moves on
            // to the next one.
            try
            {
                // Idempotency check: Has this GUID already been synced?
                var existingLog = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT live_order_no AS LiveOrderNo, live_invoice_no AS LiveInvoiceNo, live_receipt_no AS LiveReceiptNo, matched_cloud_approval AS MatchedApproval
                    FROM jalrodex_sync_log
                    WHERE transaction_guid = @Guid
                    LIMIT 1;", new { Guid = item.TransactionGuid });

                // A duplicate is counted as a success and returns the live numbers stored on its
                // first sync. It is not logged again, and it is added to Results here because the
                // continue skips the add at the end of the loop.
                if (existingLog != null)
                {
                    itemResult.Success = true;
                    itemResult.DuplicateIgnored = true;
                    // live_order_no may be NULL in the log, for example for shop and yard items,
                    // so it is converted only when present.
                    itemResult.LiveOrderNo = existingLog.LiveOrderNo == null ? null : Convert.ToInt32(existingLog.LiveOrderNo);
                    itemResult.LiveInvoiceNo = (string)existingLog.LiveInvoiceNo;
                    itemResult.LiveReceiptNo = (string)existingLog.LiveReceiptNo;
                    // The stored flag is "Y" or "N", and it is compared case-insensitively.
                    itemResult.MatchedExistingCloudApproval = string.Equals((string)existingLog.MatchedApproval, "Y", StringComparison.OrdinalIgnoreCase);
                    itemResult.Message = "Already synced (idempotent duplicate skipped).";

                    // Even a duplicate refreshes the map, so items after it in the batch can still
                    // resolve its temporary order number.
                    if (item.TempOrderNo.HasValue && itemResult.LiveOrderNo.HasValue)
                    {
                        tempToLiveOrderMap[item.TempOrderNo.Value] = itemResult.LiveOrderNo.Value;
                    }
                    response.SucceededCount++;
                    response.Results.Add(itemResult);
                    continue;
                }

                // A null operation type becomes an empty string and falls through to the default
                // branch.
                var op = (item.OperationType ?? string.Empty).Trim().ToUpperInvariant();
                
                switch (op)
                {
                    case "FUEL_AUTH_ORDER":
                        var fAuthOrder = System.Text.Json.JsonSerializer.Deserialize<AuthorizeFuelOrderRequest>(item.PayloadJson, jsonOpts) ?? new AuthorizeFuelOrderRequest();
                        // Only a negative number that has a mapping is replaced. A positive number
                        // is taken as already live and passed through, as is a negative one with
                        // no mapping.
                        if (fAuthOrder.OrderNo < 0 && tempToLiveOrderMap.TryGetValue(fAuthOrder.OrderNo, out var mappedOrderNo))
                        {
                            fAuthOrder.OrderNo = mappedOrderNo;
                        }
                        var fOrder = await AuthorizeFuelPerOrderAsync(fAuthOrder);
                        itemResult.LiveOrderNo = fOrder.OrderNo;
                        itemResult.Message = $"Synced Fuel Order Authorization #{fOrder.OrderNo}.";
                        break;

                    case "FUEL_AUTH_NON_ORDER":
                        var fAuthNonOrder = System.Text.Json.JsonSerializer.Deserialize<AuthorizeFuelNonOrderRequest>(item.PayloadJson, jsonOpts) ?? new AuthorizeFuelNonOrderRequest();
                        // Before creating a new order, this looks for an open cloud order at the
                        // fuel depot matching the horse registration, sub code and docket
                        // reference.
                        var existingCloudOrderNo = await TryMatchExistingOpenFuelOrderAsync(conn, fuelDepotCode, fAuthNonOrder.HorseRegNo, fAuthNonOrder.SubCode, fAuthNonOrder.DocketRef);
                        
                        // When a match is found, the offline authorisation is applied to that
                        // order through the per-order path, carrying over the pump, driver and
                        // attendant. The flag set here is what the sync log stores as "Y".
                        if (existingCloudOrderNo.HasValue && existingCloudOrderNo.Value > 0)
                        {
                            var fOrderMatched = await AuthorizeFuelPerOrderAsync(new AuthorizeFuelOrderRequest
                            {
                                OrderNo = existingCloudOrderNo.Value,
                                PumpNumber = fAuthNonOrder.PumpNumber,
                                DriverName = fAuthNonOrder.DriverName,
                                AttendantName = fAuthNonOrder.AttendantName
                            });
                            itemResult.LiveOrderNo = fOrderMatched.OrderNo;
                            itemResult.MatchedExistingCloudApproval = true;
                            itemResult.Message = $"Matched & linked to existing Cloud-Approved Fuel Order #{fOrderMatched.OrderNo}.";
                        }
                        else
                        {
                            if (string.IsNullOrWhiteSpace(fAuthNonOrder.SupervisorPin))
                            {
                                // A non-order authorisation without a supervisor PIN is given one
                                // from SecurityEngine, based on the current local time.
                                fAuthNonOrder.SupervisorPin = JALRODEX.Terminal.Core.Engines.SecurityEngine.GenerateRollingDailyPin(DateTime.Now);
                            }
                            var fOrderSynced = await AuthorizeFuelPerNonOrderAsync(fAuthNonOrder);
                            itemResult.LiveOrderNo = fOrderSynced.OrderNo;
                            itemResult.Message = $"Synced Offline Fuel Non-Order -> Live Order #{fOrderSynced.OrderNo}.";
                        }
                        // The map key is the item's TempOrderNo, not an order number inside the
                        // payload. A later completion carrying that negative number then resolves
                        // to the order chosen above.
                        if (item.TempOrderNo.HasValue && itemResult.LiveOrderNo.HasValue) tempToLiveOrderMap[item.TempOrderNo.Value] = itemResult.LiveOrderNo.Value;
                        break;

                    case "FUEL_COMPLETE":
                        var fComplete = System.Text.Json.JsonSerializer.Deserialize<CompleteFuelOrderRequest>(item.PayloadJson, jsonOpts) ?? new CompleteFuelOrderRequest();
                        if (fComplete.OrderNo < 0 && tempToLiveOrderMap.TryGetValue(fComplete.OrderNo, out var mappedFuelOrder))
                        {
                            fComplete.OrderNo = mappedFuelOrder;
                        }
                        // The temporary invoice number is passed along with the request, and the
                        // returned tuple supplies the litres dispensed and the official invoice
                        // number.
                        var (litres, invoiceNo) = await CompleteFuelOrderDetailedAsync(fComplete, null, true, item.TempInvoiceNo);
                        // The live order number is the request's own number after any remapping,
                        // not a value returned by the completion call.
                        itemResult.LiveOrderNo = fComplete.OrderNo;
                        itemResult.LiveInvoiceNo = invoiceNo;
                        // Litres are shown to two decimals, so 123.456 prints as "123.46".
                        itemResult.Message = $"Synced Fuel Completion #{fComplete.OrderNo} ({litres:F2}L) -> Official Invoice {invoiceNo} (Ref: {item.TempInvoiceNo}).";
                        break;

                    case "FUEL_REVERSE":
                        // The payload must be a flat object of integer values, or deserialisation
                        // throws and the item fails. The lookup below uses the exact key orderNo.
                        var revData = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(item.PayloadJson, jsonOpts);
                        // Without an orderNo in the payload, the item's TempOrderNo is used, and 0
                        // if that is also null.
                        int oNo = revData != null && revData.TryGetValue("orderNo", out var o) ? o : item.TempOrderNo ?? 0;
                        if (oNo < 0 && tempToLiveOrderMap.TryGetValue(oNo, out var mo)) oNo = mo;
                        // The reversal runs only for a positive number. An unmapped negative
                        // number or zero skips the call, but the item is still marked synced and
                        // logged.
                        if (oNo > 0) await ReverseFuelOrderAsync(oNo);
                        itemResult.LiveOrderNo = oNo;
                        itemResult.Message = $"Synced Fuel Order Reversal #{oNo}.";
                        break;

                    case "WASH_AUTH_ORDER":
                        var wAuthOrder = System.Text.Json.JsonSerializer.Deserialize<AuthorizeWashOrderRequest>(item.PayloadJson, jsonOpts) ?? new AuthorizeWashOrderRequest();
                        // Same remapping rule as the fuel per-order case.
                        if (wAuthOrder.OrderNo < 0 && tempToLiveOrderMap.TryGetValue(wAuthOrder.OrderNo, out var mwo)) wAuthOrder.OrderNo = mwo;
                        var wOrder = await AuthorizeWashPerOrderAsync(wAuthOrder);
                        itemResult.LiveOrderNo = wOrder.OrderNo;
                        itemResult.Message = $"Synced Wash Order Authorization #{wOrder.OrderNo}.";
                        break;

                    case "WASH_AUTH_NON_ORDER":
                        var wAuthNonOrder = System.Text.Json.JsonSerializer.Deserialize<AuthorizeWashNonOrderRequest>(item.PayloadJson, jsonOpts) ?? new AuthorizeWashNonOrderRequest();
                        // Wash matching uses the main depot code, not the fuel depot code.
                        var existingWashOrderNo = await TryMatchExistingOpenWashOrderAsync(conn, depotCode, wAuthNonOrder.HorseRegNo, wAuthNonOrder.SubCode, wAuthNonOrder.DocketRef);
                        // Mirrors the fuel non-order flow: an existing open wash order is linked
                        // with the bay, attendant and driver. Otherwise a new non-order
                        // authorisation is created, with a generated supervisor PIN if none was
                        // given.
                        if (existingWashOrderNo.HasValue && existingWashOrderNo.Value > 0)
                        {
                            var wOrderMatched = await AuthorizeWashPerOrderAsync(new AuthorizeWashOrderRequest
                            {
                                OrderNo = existingWashOrderNo.Value,
                                BayNumber = wAuthNonOrder.BayNumber,
                                AttendantName = wAuthNonOrder.AttendantName,
                                DriverName = wAuthNonOrder.DriverName
                            });
                            itemResult.LiveOrderNo = wOrderMatched.OrderNo;
                            itemResult.MatchedExistingCloudApproval = true;
                            itemResult.Message = $"Matched & linked to existing Cloud-Approved Washbay Order #{wOrderMatched.OrderNo}.";
                        }
                        else
                        {
                            if (string.IsNullOrWhiteSpace(wAuthNonOrder.SupervisorPin))
                            {
                                wAuthNonOrder.SupervisorPin = JALRODEX.Terminal.Core.Engines.SecurityEngine.GenerateRollingDailyPin(DateTime.Now);
                            }
                            var wOrderSynced = await AuthorizeWashPerNonOrderAsync(wAuthNonOrder);
                            itemResult.LiveOrderNo = wOrderSynced.OrderNo;
                            itemResult.Message = $"Synced Offline Wash Non-Order -> Live Order #{wOrderSynced.OrderNo}.";
                        }
                        // Records the temp-to-live pair so that later stage, completion or
                        // cancellation items in the batch can resolve it.
                        if (item.TempOrderNo.HasValue && itemResult.LiveOrderNo.HasValue) tempToLiveOrderMap[item.TempOrderNo.Value] = itemResult.LiveOrderNo.Value;
                        break;

                    case "WASH_STAGE":
                        // Parsed as a raw JSON element, so the property names jobId, orderNo and
                        // Status must match exactly. GetInt32 throws on a non-numeric value, which
                        // fails the item.
                        var wStageData = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(item.PayloadJson, jsonOpts);
                        int jobId = wStageData.TryGetProperty("jobId", out var jid) ? jid.GetInt32() : 0;
                        int wOrderNo = wStageData.TryGetProperty("orderNo", out var jino) ? jino.GetInt32() : item.TempOrderNo ?? 0;
                        // A missing or null Status defaults to "IN_WASH".
                        string wStage = wStageData.TryGetProperty("Status", out var jst) ? (jst.GetString() ?? "IN_WASH") : "IN_WASH";
                        // The remapped number is passed to the stage update together with the
                        // jobId taken from the payload.
                        if (wOrderNo < 0 && tempToLiveOrderMap.TryGetValue(wOrderNo, out var mowo)) wOrderNo = mowo;
                        await UpdateWashbayStageAsync(jobId, wOrderNo, wStage);
                        itemResult.LiveOrderNo = wOrderNo;
                        itemResult.Message = $"Synced Washbay Stage ({wStage}) for Order #{wOrderNo}.";
                        break;

                    case "WASH_COMPLETE":
                        var wComplete = System.Text.Json.JsonSerializer.Deserialize<CompleteWashOrderRequest>(item.PayloadJson, jsonOpts) ?? new CompleteWashOrderRequest();
                        // JobId is set to 0 only when the temporary number is replaced by a live
                        // one. A payload that already has a live number keeps its JobId.
                        if (wComplete.OrderNo < 0 && tempToLiveOrderMap.TryGetValue(wComplete.OrderNo, out var mwoc)) { wComplete.OrderNo = mwoc; wComplete.JobId = 0; }
                        // Thermal printing is skipped during replay. The temporary invoice number
                        // goes in as the offline slip reference, and the result supplies the
                        // official invoice and receipt numbers.
                        var wResult = await CompleteWashOrderAsync(wComplete, skipThermalPrint: true, offlineSlipRef: item.TempInvoiceNo);
                        itemResult.LiveOrderNo = wResult.OrderNo;
                        itemResult.LiveInvoiceNo = wResult.InvoiceNo;
                        itemResult.LiveReceiptNo = wResult.ReceiptNo;
                        itemResult.Message = $"Synced Wash Completion #{wResult.OrderNo} -> Official Invoice {wResult.InvoiceNo} (Ref: {item.TempInvoiceNo}).";
                        break;

                    case "WASH_CANCEL":
                        var wCancel = System.Text.Json.JsonSerializer.Deserialize<CancelWashAuthRequest>(item.PayloadJson, jsonOpts) ?? new CancelWashAuthRequest();
                        // Same remapping and JobId clearing as the completion case. The
                        // cancellation call runs only for a positive order number.
                        if (wCancel.OrderNo < 0 && tempToLiveOrderMap.TryGetValue(wCancel.OrderNo, out var mowc)) { wCancel.OrderNo = mowc; wCancel.JobId = 0; }
                        if (wCancel.OrderNo > 0) await CancelWashAuthorizationAsync(wCancel);
                        itemResult.LiveOrderNo = wCancel.OrderNo;
                        itemResult.Message = $"Synced Wash Cancellation #{wCancel.OrderNo}.";
                        break;

                    case "YARD_CHECKOUT":
                    case "YARD_CHECKIN":
                        // Both yard operations share one payload type. A null payload breaks out
                        // early, and the item is then marked synced and logged with no message.
                        var visit = System.Text.Json.JsonSerializer.Deserialize<YardVisit>(item.PayloadJson, jsonOpts);
                        if (visit == null) break;
                        var receiptStr = visit.ReceiptNumber;
                        // A checkout with a blank receipt, or one starting with "OFF-", gets a new
                        // receipt number made of a timestamp plus the current result count. For
                        // example, if three items came before it in the batch, the suffix is "-3",
                        // which keeps receipts made in the same second apart.
                        if (op == "YARD_CHECKOUT" && (string.IsNullOrWhiteSpace(receiptStr) || receiptStr.StartsWith("OFF-", StringComparison.OrdinalIgnoreCase)))
                        {
                            receiptStr = $"REC{DateTime.Now:yyyyMMddHHmmss}-{response.Results.Count}";
                        }
                        // Check-out updates the row its check-in stored (same security token); only a
                        // visit whose check-in row is not in the cloud is inserted.
                        int yardUpdated = op != "YARD_CHECKOUT" ? 0 : await conn.ExecuteAsync(@"
                                UPDATE truckstop_yard_visits
                                SET departure_time = @DepartureTime, billable_hours = @BillableHours, applied_rate_tier = @RateTier,
                                    facility_fee = @Fee, payment_method = @PaymentMethod, is_cleared = @IsCleared, cleared_time = @ClearedTime,
                                    exit_valid_until = @ExitValidUntil, receipt_number = @ReceiptNo, offline_ref = @OfflineRef
                                WHERE depotcode = @DepotCode AND security_token = @Token;",
                            new { DepotCode = depotCode, visit.DepartureTime, visit.BillableHours, RateTier = visit.AppliedRateTier, Fee = visit.FacilityFee,
                                PaymentMethod = visit.PaymentMethod ?? "CASH", IsCleared = visit.IsCleared ? "Y" : "N", visit.ClearedTime, visit.ExitValidUntil,
                                ReceiptNo = receiptStr, OfflineRef = item.TempInvoiceNo ?? visit.ReceiptNumber ?? "", Token = visit.SecurityToken ?? "" });
                        // An insert runs for every check-in, and for a checkout whose update
                        // matched no row for this depot and security token. The offline reference
                        // prefers TempInvoiceNo, then the visit's receipt number as it was before
                        // any replacement, then an empty string.
                        if (yardUpdated == 0) await conn.ExecuteAsync(@"
                                INSERT INTO truckstop_yard_visits (
                                    depotcode, vehicle_reg, driver_name, transporter_name, purpose,
                                    arrival_time, departure_time, billable_hours, applied_rate_tier,
                                    facility_fee, payment_method, is_cleared, cleared_time,
                                    exit_valid_until, receipt_number, offline_ref, breakdown_target_reg, breakdown_nature, security_token
                                ) VALUES (
                                    @DepotCode, @VehicleReg, @DriverName, @TransporterName, @Purpose,
                                    @ArrivalTime, @DepartureTime, @BillableHours, @RateTier,
                                    @Fee, @PaymentMethod, @IsCleared, @ClearedTime,
                                    @ExitValidUntil, @ReceiptNo, @OfflineRef, @BreakdownTarget, @BreakdownNature, @Token
                                );",
                            new {
                                DepotCode = depotCode,
                                visit.VehicleReg,
                                visit.DriverName,
                                visit.TransporterName,
                                Purpose = visit.Purpose.ToString(),
                                visit.ArrivalTime,
                                visit.DepartureTime,
                                visit.BillableHours,
                                RateTier = visit.AppliedRateTier,
                                Fee = visit.FacilityFee,
                                PaymentMethod = visit.PaymentMethod ?? "CASH",
                                IsCleared = visit.IsCleared ? "Y" : "N",
                                visit.ClearedTime,
                                visit.ExitValidUntil,
                                ReceiptNo = receiptStr,
                                OfflineRef = item.TempInvoiceNo ?? visit.ReceiptNumber ?? "",
                                BreakdownTarget = visit.BreakdownTargetReg ?? "",
                                BreakdownNature = visit.BreakdownNature ?? "",
                                Token = visit.SecurityToken ?? ""
                            });
                        // The yard receipt is returned and logged in the invoice-number slot,
                        // because the result has no separate field for it.
                        itemResult.LiveInvoiceNo = receiptStr;
                        itemResult.Message = $"Synced Yard Visit ({op}) for {visit.VehicleReg}.";
                        break;

                    case "SHOP_CHECKOUT":
                        var sale = System.Text.Json.JsonSerializer.Deserialize<ShopSale>(item.PayloadJson, jsonOpts);
                        if (sale == null) break;
                        // Invoice numbers take the form SHP-, the date, then a random number from
                        // 1000 to 9998, since Random.Next excludes its upper bound. The loop draws
                        // again until no row in shop_sales_cloud already uses that number.
                        var shopInv = $"SHP-{DateTime.Now:yyyyMMdd}-{System.Random.Shared.Next(1000, 9999)}";
                        while (await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM shop_sales_cloud WHERE invoice_number = @Inv;", new { Inv = shopInv }) > 0)
                        {
                            shopInv = $"SHP-{DateTime.Now:yyyyMMdd}-{System.Random.Shared.Next(1000, 9999)}";
                        }
                        // The existence check and this insert are separate statements. The offline
                        // reference prefers TempInvoiceNo, then the sale's own invoice number.
                        await conn.ExecuteAsync(@"
                                INSERT INTO shop_sales_cloud (
                                    depotcode, invoice_number, offline_ref, sale_date, payment_mode,
                                    debtor_code, debtor_name, vehicle_reg, purchase_order,
                                    subtotal_excl, vat_amount, total_incl, cash_tendered, items_json
                                ) VALUES (
                                    @DepotCode, @InvoiceNo, @OfflineRef, @SaleDate, @PaymentMode,
                                    @DebtorCode, @DebtorName, @VehicleReg, @PurchaseOrder,
                                    @SubTotalExcl, @VatAmount, @TotalIncl, @CashTendered, @ItemsJson
                                );",
                            new {
                                DepotCode = depotCode,
                                InvoiceNo = shopInv,
                                OfflineRef = item.TempInvoiceNo ?? sale.InvoiceNumber ?? "",
                                sale.SaleDate,
                                sale.PaymentMode,
                                sale.DebtorCode,
                                sale.DebtorName,
                                sale.VehicleReg,
                                sale.PurchaseOrder,
                                sale.SubTotalExcl,
                                sale.VatAmount,
                                TotalIncl = sale.TotalAmountIncl,
                                sale.CashTendered,
                                ItemsJson = item.PayloadJson
                            });
                        itemResult.LiveInvoiceNo = shopInv;
                        itemResult.Message = $"Synced Shop POS Sale -> {shopInv} (Ref: {item.TempInvoiceNo}).";
                        break;

                    case "SHIFT_OPEN":
                        var reqOpen = System.Text.Json.JsonSerializer.Deserialize<OpenShiftRequest>(item.PayloadJson, jsonOpts) ?? new OpenShiftRequest();
                        // A shift is opened only when the depot has no current shift or that shift
                        // is not OPEN. Otherwise the existing shift number is returned, so
                        // replaying an open never starts a second shift.
                        var existingOpen = await GetCurrentShiftAsync(depotCode);
                        if (existingOpen == null || existingOpen.Status != "OPEN")
                        {
                            var openShift = await OpenShiftAsync(reqOpen, requireUserAuth: false);
                            // For shift items, the LiveOrderNo field carries the shift number.
                            itemResult.LiveOrderNo = openShift.ShiftNumber;
                        }
                        else
                        {
                            itemResult.LiveOrderNo = existingOpen.ShiftNumber;
                        }
                        itemResult.Message = $"Synced Shift Open #{itemResult.LiveOrderNo}.";
                        break;

                    case "SHIFT_CLOSE":
                        var reqClose = System.Text.Json.JsonSerializer.Deserialize<CloseShiftRequest>(item.PayloadJson, jsonOpts) ?? new CloseShiftRequest();
                        var existingClose = await GetCurrentShiftAsync(depotCode);
                        // The shift is closed only if one is currently OPEN. If not, LiveOrderNo
                        // stays null, but the item is still reported and logged as synced.
                        if (existingClose != null && existingClose.Status == "OPEN")
                        {
                            var closeShift = await CloseShiftAsync(reqClose, requireUserAuth: false);
                            itemResult.LiveOrderNo = closeShift.ShiftNumber;
                        }
                        itemResult.Message = "Synced Shift Close & 4-Way Reconciliation.";
                        break;

                    default:
                        // An unknown or empty operation type does nothing but is still marked
                        // successful and logged, so resending it is treated as a duplicate.
                        itemResult.Message = "Synced operation '" + op + "'.";
                        break;
                }

                // Reaching this point means the dispatch did not throw. An exception while logging
                // below does not undo this success.
                itemResult.Success = true;
                response.SucceededCount++;

                // Log to jalrodex_sync_log for idempotency
                try
                {
                // This row is what the duplicate check and the map pre-load read, so logging must
                // come after the operation succeeds. synced_at uses the database server's clock.
                await conn.ExecuteAsync(@"
                    INSERT INTO jalrodex_sync_log (
                        transaction_guid, depotcode, module, operation_type,
                        temp_order_no, live_order_no, temp_invoice_no, live_invoice_no,
                        live_receipt_no, matched_cloud_approval, terminal_id, synced_at
                    ) VALUES (
                        @Guid, @DepotCode, @Module, @OpType,
                        @TempOrderNo, @LiveOrderNo, @TempInvoiceNo, @LiveInvoiceNo,
                        @LiveReceiptNo, @MatchedApproval, @TerminalId, NOW()
                    );",
                    new {
                        Guid = item.TransactionGuid,
                        DepotCode = depotCode,
                        Module = item.Module ?? "",
                        OpType = op,
                        item.TempOrderNo,
                        itemResult.LiveOrderNo,
                        item.TempInvoiceNo,
                        itemResult.LiveInvoiceNo,
                        itemResult.LiveReceiptNo,
                        MatchedApproval = itemResult.MatchedExistingCloudApproval ? "Y" : "N",
                        TerminalId = batch.TerminalId ?? Environment.MachineName
                    });
                }
                catch (Exception logEx)
                {
                    // The item stays successful when logging fails, but with no log row a resend
                    // of the same GUID will be processed again.
                    itemResult.Message += $" (Sync log not recorded: {logEx.Message})";
                }
            }
            catch (Exception ex)
            {
                // A failed item writes no log row and no map entry, so the terminal can resend it
                // for a full retry.
                itemResult.Success = false;
                itemResult.Message = ex.Message;
                response.FailedCount++;
            }

            // Every item that is not a duplicate gets exactly one result here, whether it
            // succeeded or failed.
            response.Results.Add(itemResult);
        }

        // The batch succeeds only if no item failed. Duplicates and logging problems count as
        // successes.
        response.Success = response.FailedCount == 0;
        return response;
    }
}
