/*
 * Runs the forecourt fuel workflow offline against the local SQLite cache. Each order is stored as
 * JSON in local_fuel_orders, alongside the flag columns the queries filter on. An order moves from
 * pending (cancel_order, invoiced and busy_dispense all 'N'), to in progress (busy_dispense 'Y')
 * once authorized, to invoiced once completed. Completion also writes a depot payment row. Each
 * authorize and complete method writes SQLite first and then, unless told not to, enqueues an
 * outbox item carrying the original request. All methods share _sqliteDb for connections and
 * _jsonOpts for every JSON read and write.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using JALRODEX.Terminal.Core;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public partial class LocalSqliteRepository
    {
        /// <summary>
        /// Thin aliases that forward to other members of this class under offline-named signatures,
        /// adding no logic of their own.
        /// </summary>
        public Task<System.Collections.Generic.List<FuelDriverLookup>> GetFuelDebtorDriversOfflineAsync(string subCode) => GetDebtorDriversAsync(subCode);
        public Task<System.Collections.Generic.List<WashTypeTariff>> GetActiveWashTypesOfflineAsync() => GetWashTariffsAsync();
        /// <summary>
        /// Only the listed fields of the visit are forwarded, along with the outbox flag; any other
        /// properties of v are not passed on.
        /// </summary>
        public Task<YardVisit> CheckInYardVisitAsync(YardVisit v, bool enqueueOutbox = true) => CheckInVehicleAsync(v.VehicleReg, v.DriverName, v.TransporterName, v.Purpose, v.BreakdownTargetReg, v.BreakdownNature, enqueueOutbox);
        public Task<BreakdownLog> AddBreakdownLogAsync(BreakdownLog b) => LogBreakdownAsync(b);

        /// <summary>
        /// Returns up to the 100 newest payments by id. When uncashedOnly is set, rows with
        /// cashed_up = 'N' are filtered before the limit applies. Rows whose JSON deserializes to
        /// null are dropped, so fewer than 100 can come back.
        /// </summary>
        public async Task<System.Collections.Generic.List<WashbayDepotPayment>> GetWashbayDepotPaymentsOfflineAsync(bool uncashedOnly = false)
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();
            string cmd = uncashedOnly 
                ? "SELECT json_data FROM local_depot_payments WHERE cashed_up = 'N' ORDER BY id DESC LIMIT 100;"
                : "SELECT json_data FROM local_depot_payments ORDER BY id DESC LIMIT 100;";
            var rows = await conn.QueryAsync<string>(cmd);
            return rows.Select(j => System.Text.Json.JsonSerializer.Deserialize<WashbayDepotPayment>(j, _jsonOpts))
                       .Where(p => p != null)
                       .ToList()!;
        }

        /// <summary>
        /// A shiftNumber of zero or less picks the highest-numbered shift that has saved
        /// reconciliation JSON; a positive number picks that shift only.
        /// </summary>
        public async Task<ShiftReconciliation> ReprintShiftCashUpOfflineAsync(int shiftNumber)
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();
            // The @ShiftNo <= 0 test lets one statement cover both cases: for 0 the shift filter
            // is ignored and ORDER BY with LIMIT 1 yields the newest shift.
            var cmd = "SELECT recon_json FROM local_shifts WHERE (@ShiftNo <= 0 OR shift_number = @ShiftNo) AND recon_json IS NOT NULL ORDER BY shift_number DESC LIMIT 1;";
            var json = await conn.ExecuteScalarAsync<string>(cmd, new { ShiftNo = shiftNumber });
            if (!string.IsNullOrWhiteSpace(json))
            {
                var rec = System.Text.Json.JsonSerializer.Deserialize<ShiftReconciliation>(json, _jsonOpts);
                if (rec != null) return rec;
            }
            // Reached when no saved JSON exists or it deserializes to null; the fallback takes no
            // shift number.
            return await GetShiftReconciliationOfflineAsync();
        }

        /// <summary>
        /// Loads the 100 highest-numbered pending orders, then filters them in memory. A pending
        /// order outside those 100 cannot be found by any search. At most 30 matches come back,
        /// still in descending order number.
        /// </summary>
        public async Task<System.Collections.Generic.List<FuelOrder>> SearchPendingFuelOrdersOfflineAsync(string? searchRef = null, string? vehicleReg = null)
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();
            var rows = await conn.QueryAsync<string>(@"
            SELECT json_data
            FROM local_fuel_orders
            WHERE cancel_order = 'N'
              AND invoiced = 'N'
              AND busy_dispense = 'N'
            ORDER BY order_no DESC
            LIMIT 100;");

            string search = (searchRef ?? string.Empty).Trim();
            // Strips an optional word prefix only when the rest is all digits, so "Fuel Voucher
            // #1234" becomes "1234" and "#55" becomes "55". "ORDER 12A" stays unchanged, because
            // the lookahead needs digits through to the end.
            string searchNoPrefix = System.Text.RegularExpressions.Regex.Replace(search, @"^(?:(?:WASHBAY|FUEL|DIESEL)\s+)?(?:VOUCHER|ORDER)?\s*#?\s*(?=\d+$)", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
            // Spaces and hyphens are removed so "AB 12-CD" can match a stored "AB12CD" through
            // orderReg, which is normalized the same way.
            string strippedSearch = search.Replace(" ", "").Replace("-", "");

            string veh = (vehicleReg ?? string.Empty).Trim();
            string vehNorm = veh.Replace(" ", "").Replace("-", "");

            var list = new System.Collections.Generic.List<FuelOrder>();
            foreach (var j in rows)
            {
                var order = System.Text.Json.JsonSerializer.Deserialize<FuelOrder>(j, _jsonOpts);
                if (order == null) continue;

                string orderReg = (order.HorseRegNo ?? string.Empty).Replace(" ", "").Replace("-", "");

                // An empty search matches everything. Order and sub-order numbers must equal the
                // raw or prefix-stripped text exactly, so "12" does not match order 123.
                // Registration, docket, online and external references use case-insensitive
                // substring matching. A sub-order number is compared only when it is positive.
                bool matchesSearch = string.IsNullOrWhiteSpace(search) || 
                                     order.OrderNo.ToString() == search ||
                                     order.OrderNo.ToString() == searchNoPrefix ||
                                     (order.StSubOrderNo > 0 && (order.StSubOrderNo.ToString() == search || order.StSubOrderNo.ToString() == searchNoPrefix)) ||
                                     (order.HorseRegNo ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase) ||
                                     (!string.IsNullOrWhiteSpace(strippedSearch) && orderReg.Contains(strippedSearch, StringComparison.OrdinalIgnoreCase)) ||
                                     (order.DocketRef ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase) ||
                                     (order.OnlineOrderNo ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase) ||
                                     (order.ExternalOrderNo ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase);
                                     
                // The vehicle filter checks both the raw text and the space/hyphen-free form; an
                // order is kept only when it passes both this filter and the search filter.
                bool matchesVehicle = string.IsNullOrWhiteSpace(veh) || 
                                      (order.HorseRegNo ?? string.Empty).Contains(veh, StringComparison.OrdinalIgnoreCase) || 
                                      (!string.IsNullOrWhiteSpace(vehNorm) && orderReg.Contains(vehNorm, StringComparison.OrdinalIgnoreCase));

                if (matchesSearch && matchesVehicle)
                {
                    list.Add(order);
                }
            }
            return list.Take(30).ToList();
        }

        /// <summary>
        /// Lists every order currently dispensing, with no row limit. Because updated_at is written
        /// as "yyyy-MM-dd HH:mm:ss" text, ordering it as a string gives newest first.
        /// </summary>
        public async Task<System.Collections.Generic.List<FuelOrder>> GetActiveFuelOrdersInProgressOfflineAsync()
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();
            var rows = await conn.QueryAsync<string>(@"
            SELECT json_data
            FROM local_fuel_orders
            WHERE cancel_order = 'N'
              AND invoiced = 'N'
              AND busy_dispense = 'Y'
            ORDER BY updated_at DESC;");

            var list = new System.Collections.Generic.List<FuelOrder>();
            foreach (var j in rows)
            {
                var order = System.Text.Json.JsonSerializer.Deserialize<FuelOrder>(j, _jsonOpts);
                if (order != null) list.Add(order);
            }
            return list;
        }

        /// <summary>
        /// Authorizes a cached order for dispensing. It throws when the order number is not in
        /// local_fuel_orders.
        /// </summary>
        public async Task<FuelOrder> AuthorizeFuelPerOrderOfflineAsync(AuthorizeFuelOrderRequest req, bool enqueueOutbox = true)
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();
            var jsonStr = await conn.ExecuteScalarAsync<string>("SELECT json_data FROM local_fuel_orders WHERE order_no = @OrderNo LIMIT 1;", new { OrderNo = req.OrderNo });
            if (string.IsNullOrWhiteSpace(jsonStr)) throw new InvalidOperationException($"Fuel Order #{req.OrderNo} was not found in local cache.");
            var order = System.Text.Json.JsonSerializer.Deserialize<FuelOrder>(jsonStr, _jsonOpts);

            // A pump number of zero or less defaults to pump 1.
            int pumpNo = req.PumpNumber > 0 ? req.PumpNumber : 1;
            decimal depotPrice = order.DepotPrice > 0 ? order.DepotPrice : await GetActiveDepotDieselPriceAsync();
            // The order's own DepotPrice is used when it is positive; otherwise the active depot
            // diesel price is used. Math.Round without a mode rounds half to even, so 100.5 L at
            // 18.25 gives 1834.125, which becomes 1834.12.
            decimal totalAmount = Math.Round(order.OrderLiters * depotPrice, 2);

            order.DepotPrice = depotPrice;
            order.OrderAmount = totalAmount;
            order.PreAuthPump = pumpNo;
            order.BusyDispense = "Y";
            if (!string.IsNullOrWhiteSpace(req.DriverName)) order.DriverName = req.DriverName.Trim();

            // Both the busy_dispense column and the JSON are updated. That moves the order out of
            // SearchPendingFuelOrdersOfflineAsync results and into
            // GetActiveFuelOrdersInProgressOfflineAsync.
            await conn.ExecuteAsync(@"
            UPDATE local_fuel_orders
            SET busy_dispense = 'Y',
                json_data = @Json,
                updated_at = @Now
            WHERE order_no = @OrderNo;",
                new { OrderNo = order.OrderNo, Json = System.Text.Json.JsonSerializer.Serialize(order, _jsonOpts), Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });

            // The outbox item carries the original request keyed by the order number, not the
            // repriced order.
            if (enqueueOutbox) await EnqueueOutboxItemInternalAsync(conn, "FORECOURT", "FUEL_AUTH_ORDER", order.OrderNo, null, req);

            return order;
        }

        /// <summary>
        /// Creates a local order on the spot for a vehicle with no existing order. A blank SubCode
        /// means "999999". Either "999999" or "CASH" (any case) counts as own fleet or walk-in,
        /// which skips the credit check and the pending-amount update.
        /// </summary>
        public async Task<FuelOrder> AuthorizeFuelPerNonOrderOfflineAsync(AuthorizeFuelNonOrderRequest req, bool enqueueOutbox = true)
        {
            if (string.IsNullOrWhiteSpace(req.HorseRegNo)) throw new InvalidOperationException("Vehicle registration number is required.");
            if (req.OrderLiters <= 0m) throw new InvalidOperationException("Please enter valid Order Litres greater than 0.");

            string subCode = string.IsNullOrWhiteSpace(req.SubCode) ? "999999" : req.SubCode.Trim();
            bool isOwnOrWalkIn = subCode == "999999" || string.Equals(subCode, "CASH", StringComparison.OrdinalIgnoreCase);

            using var conn = await _sqliteDb.OpenConnectionAsync();

            // 1. Price & Credit Check
            var depot = await GetDepotSettingsAsync();
            // The fuel depot code from depot settings wins when positive; otherwise the cloud
            // settings depot code is used.
            int fuelDepot = depot.FuelDepotCode > 0 ? depot.FuelDepotCode : _cloudSettings.DepotCode;
            decimal depotPrice = req.DepotPrice > 0 ? req.DepotPrice : await GetActiveDepotDieselPriceAsync();
            // Here ties round away from zero, so 100.5 L at 18.25 gives 1834.13, one cent more
            // than the per-order path's half-to-even rounding.
            decimal totalAmount = Math.Round(req.OrderLiters * depotPrice, 2, MidpointRounding.AwayFromZero);

            // The name passed in the request is preferred, but a matching debtor's non-blank name
            // replaces it below.
            string subName = req.SubName ?? (isOwnOrWalkIn ? "Own Fleet (999999)" : subCode);
            string printSlipPriceFlag = "N";

            var debtors = await GetDebtorsAsync();
            // Debtors are matched on trimmed subcode, ignoring case. With no match, the order is
            // still created, with no credit check and no pending amount recorded.
            var debtor = debtors.FirstOrDefault(d => string.Equals(d.SubCode.Trim(), subCode, StringComparison.OrdinalIgnoreCase));
            if (debtor != null)
            {
                if (!string.IsNullOrWhiteSpace(debtor.SubName)) subName = debtor.SubName;
                printSlipPriceFlag = debtor.FuelmanPrintSlipPrice;

                if (!isOwnOrWalkIn)
                {
                    decimal avail = debtor.AvailableCredit;
                    decimal availSup = debtor.AvailableCreditWithSupervisor;
                    // A limit is enforced only for debtors with a cached Sage position: a positive
                    // base or extra limit, or a non-zero balance. Other debtors pass with any
                    // amount.
                    bool hasSagePos = debtor.CalculatedBaseCreditLimit > 0 || debtor.ExtraLimit > 0 || debtor.SageOnlineBalance != 0;
                    // With AvailableCredit 1000, AvailableCreditWithSupervisor 1500 and a positive
                    // ExtraLimit, an amount of 1200 needs a valid supervisor PIN and then passes,
                    // while 1600 is refused even with the PIN. Without a positive ExtraLimit, a
                    // valid PIN allows any amount.
                    if (hasSagePos && totalAmount > avail)
                    {
                        if (string.IsNullOrWhiteSpace(req.SupervisorPin))
                            throw new InvalidOperationException($"Offline Credit Check: Client limit exceeded (Available: R {avail:F2}, Cached Sage Bal: R {debtor.SageOnlineBalance:F2}, Required: R {totalAmount:F2}). Enter Supervisor Override Password to authorize.");
                        
                        bool pinOk = await VerifySupportOrSupervisorPinOfflineAsync(req.SupervisorPin);
                        if (!pinOk) throw new InvalidOperationException("Invalid Supervisor Override Password.");
                        if (debtor.ExtraLimit > 0 && totalAmount > availSup)
                            throw new InvalidOperationException($"Order amount (R {totalAmount:F2}) exceeds even the Supervisor Extra Credit Limit (Max Available: R {availSup:F2}).");
                    }
                    // Update pending queue amount in SQLite
                    await conn.ExecuteAsync("UPDATE cache_debtors SET offline_pending_amount = COALESCE(offline_pending_amount, 0) + @Amt WHERE UPPER(TRIM(subcode)) = UPPER(@Sub);", new { Amt = (double)totalAmount, Sub = subCode });
                }
            }

            // 2. Add Vehicle & Create Order
            int tempOrderNo = await GetNextNegativeTempOrderNoAsync(conn);
            // The registration is trimmed and upper-cased before it is stored in the vehicle
            // cache, the order columns and the JSON.
            string horseReg = req.HorseRegNo.Trim().ToUpperInvariant();
            string fleetNo = (req.FleetNo ?? string.Empty).Trim().ToUpperInvariant();
            // Without a docket reference, one is built from the negative temporary order number,
            // e.g. -7 gives "OFF-ORD-7".
            string docketRef = !string.IsNullOrWhiteSpace(req.DocketRef) ? req.DocketRef.Trim() : $"OFF-ORD-{Math.Abs(tempOrderNo)}";

            // A pump number of zero or less defaults to pump 1, as in the per-order path.
            int pumpNo = req.PumpNumber > 0 ? req.PumpNumber : 1;
            // INSERT OR IGNORE skips silently, rather than throwing, when the row would violate a
            // table constraint.
            await conn.ExecuteAsync("INSERT OR IGNORE INTO cache_vehicles (regno, fleetno, subcode) VALUES (@Reg, @Fleet, @Sub);", new { Reg = horseReg, Fleet = fleetNo, Sub = subCode });

            // The new order starts already dispensing with ManualTran "Y", so it skips the pending
            // stage and appears at once among orders in progress.
            var order = new FuelOrder
            {
                OrderNo = tempOrderNo,
                HorseRegNo = horseReg,
                FleetNo = fleetNo,
                DriverName = (req.DriverName ?? string.Empty).Trim(),
                SubCode = subCode,
                SubName = subName,
                OrderDate = DateTime.Today,
                OrderLiters = req.OrderLiters,
                DepotPrice = depotPrice,
                OrderAmount = totalAmount,
                DocketRef = docketRef,
                ManualTran = "Y",
                BusyDispense = "Y",
                PreAuthPump = pumpNo,
                FuelmanPrintSlipPrice = printSlipPriceFlag,
                DepotCode = fuelDepot
            };

            // is_offline_created = 1 marks rows that exist only because this terminal created
            // them.
            await conn.ExecuteAsync(@"
            INSERT INTO local_fuel_orders (
                order_no, horse_reg, subcode, busy_dispense, invoiced, cancel_order,
                is_offline_created, json_data, updated_at
            ) VALUES (
                @OrderNo, @HorseReg, @SubCode, 'Y', 'N', 'N',
                1, @Json, @Now
            );",
                new {
                    OrderNo = order.OrderNo, HorseReg = order.HorseRegNo, SubCode = order.SubCode,
                    Json = System.Text.Json.JsonSerializer.Serialize(order, _jsonOpts), Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                });

            // Queued under the temporary negative order number, with the original request as
            // payload.
            if (enqueueOutbox) await EnqueueOutboxItemInternalAsync(conn, "FORECOURT", "FUEL_AUTH_NON_ORDER", order.OrderNo, null, req);

            return order;
        }

        /// <summary>
        /// Finishes a dispense. The invoiced liters come from req.Liters; the pump readings are
        /// only checked for being positive. The attendant is verified only when both number and
        /// password are supplied. Returns the rounded liters and a temporary invoice number.
        /// </summary>
        public async Task<(decimal ActualLiters, string TempInvoiceNo)> CompleteFuelOrderOfflineAsync(CompleteFuelOrderRequest req, bool enqueueOutbox = true)
        {
            if (req.OpeningReading <= 0m) throw new InvalidOperationException("No Pump Starting Reading Was Supplied");
            if (req.ClosingReading <= 0m) throw new InvalidOperationException("No Pump Ending Reading Was Supplied");
            if (req.OdoReading <= 0) throw new InvalidOperationException("No Odo Reading Was Supplied");
            if (string.IsNullOrWhiteSpace(req.DriverName)) throw new InvalidOperationException("No Driver Name Was Supplied");
            if (req.Liters < 1m) throw new InvalidOperationException("The Liters Can Not Be Less Than One");

            if (!string.IsNullOrWhiteSpace(req.AttendantNo) && !string.IsNullOrWhiteSpace(req.AttendantPassword))
            {
                await VerifyAttendantOfflineAsync(req.AttendantNo, req.AttendantPassword);
            }

            using var conn = await _sqliteDb.OpenConnectionAsync();

            string activeJson = await conn.ExecuteScalarAsync<string>("SELECT json_data FROM local_fuel_orders WHERE order_no = @OrderNo LIMIT 1;", new { OrderNo = req.OrderNo });
            // When the order is not cached, a placeholder own-fleet order is used so completion
            // still goes ahead. The UPDATE below then matches no row, and only the payment row and
            // outbox item record the sale.
            var order = string.IsNullOrWhiteSpace(activeJson) 
                ? new FuelOrder { OrderNo = req.OrderNo, HorseRegNo = "TRUCK", SubCode = "999999", SubName = "Own Fleet" } 
                : System.Text.Json.JsonSerializer.Deserialize<FuelOrder>(activeJson, _jsonOpts);

            string subCode = string.IsNullOrWhiteSpace(order.SubCode) ? "999999" : order.SubCode.Trim();
            // Only "999999" and "0" count as own fleet here; a "CASH" subcode is not, so it
            // receives the "DIE" invoice prefix.
            bool isOwnFleet = subCode == "999999" || subCode == "0";
            // Price precedence: the request price, then the order's depot price, then the active
            // depot diesel price, each used only when positive.
            decimal pricePerLiter = req.PricePerLiter > 0 ? req.PricePerLiter : (order.DepotPrice > 0 ? order.DepotPrice : await GetActiveDepotDieselPriceAsync());
            decimal finalLiters = Math.Round(req.Liters, 2, MidpointRounding.AwayFromZero);
            // Liters are rounded before pricing: 50.005 L becomes 50.01 L, and at 20.00 per liter
            // the total is 1000.20.
            decimal totalAmount = Math.Round(finalLiters * pricePerLiter, 2, MidpointRounding.AwayFromZero);

            string paymentMethod = (req.PaymentMethod ?? "ACCOUNT").Trim().ToUpperInvariant();
            // Any method other than CARD or CASH, including a blank one, is treated as ACCOUNT.
            if (paymentMethod != "CARD" && paymentMethod != "CASH") paymentMethod = "ACCOUNT";

            // Own-fleet sales draw invoice numbers with the "ODI" prefix; all others use "DIE".
            string tempInvoiceNo = await AllocateTempDocumentNoAsync(conn, isOwnFleet ? "ODI" : "DIE", _cloudSettings.DepotCode);
            // The attendant label falls back from number to name to "1".
            string attendantLabel = !string.IsNullOrWhiteSpace(req.AttendantNo) ? req.AttendantNo.Trim() : (!string.IsNullOrWhiteSpace(req.AttendantName) ? req.AttendantName.Trim() : "1");

            order.Invoiced = "Y";
            order.BusyDispense = "N";
            order.InvoiceNumber = tempInvoiceNo;
            order.InvoiceLiters = finalLiters;
            order.CompletedLiters = finalLiters;
            order.InvoicePrice = pricePerLiter;
            order.InvoiceAmount = totalAmount;
            order.OdoReading = req.OdoReading;
            order.DriverName = req.DriverName.Trim().ToUpperInvariant();
            order.CompletedAttendant = attendantLabel;

            await conn.ExecuteAsync(@"
            UPDATE local_fuel_orders
            SET busy_dispense = 'N',
                invoiced = 'Y',
                temp_invoice_no = @TempInv,
                json_data = @Json,
                updated_at = @Now
            WHERE order_no = @OrderNo;",
                new { OrderNo = req.OrderNo, TempInv = tempInvoiceNo, Json = System.Text.Json.JsonSerializer.Serialize(order, _jsonOpts), Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });

            // Account sales tender nothing. Cash and card tender CardAmount when it is positive,
            // otherwise the exact total. Change applies to cash only: a 1000.20 total with 1100
            // tendered gives 99.80, while card change is always zero.
            decimal tendered = (paymentMethod == "CASH" || paymentMethod == "CARD") ? (req.CardAmount > 0 ? req.CardAmount : totalAmount) : 0m;
            decimal change = paymentMethod == "CASH" ? Math.Max(0m, tendered - totalAmount) : 0m;

            // Only cash and card payments get a receipt number, "OFF-DR-" plus the absolute order
            // number. VAT is recorded as zero, so the exclusive and inclusive amounts are equal.
            var depotPay = new WashbayDepotPayment
            {
                DepotCode = _cloudSettings.DepotCode, SystemModule = "DIESEL", OrderNo = req.OrderNo, InvoiceNo = tempInvoiceNo, ReceiptNo = (paymentMethod == "CASH" || paymentMethod == "CARD") ? $"OFF-DR-{Math.Abs(req.OrderNo)}" : "",
                SubCode = subCode, SubName = order.SubName, HorseRegNo = order.HorseRegNo, DriverName = order.DriverName, PaymentType = paymentMethod, Liters = finalLiters,
                AmountExcl = totalAmount, VatAmount = 0m, AmountIncl = totalAmount, PaidAmount = (paymentMethod == "CASH" || paymentMethod == "CARD") ? totalAmount : 0m,
                TenderedAmount = tendered, ChangeAmount = change, CardLast4 = req.CardLast4Digits ?? "", CapturedBy = attendantLabel, CapturedAt = DateTime.Now, CashedUp = "N"
            };

            // The row is inserted with cashed_up 'N', so it is returned by
            // GetWashbayDepotPaymentsOfflineAsync when uncashedOnly is set.
            await conn.ExecuteAsync(@"
            INSERT INTO local_depot_payments (
                depotcode, system_module, order_no, invoice_no, payment_type,
                amount_incl, cashed_up, json_data, captured_at
            ) VALUES (
                @Depot, 'DIESEL', @OrderNo, @InvNo, @PayType,
                @Incl, 'N', @Json, @Now
            );",
                new { Depot = _cloudSettings.DepotCode, OrderNo = req.OrderNo, InvNo = tempInvoiceNo, PayType = paymentMethod, Incl = (double)totalAmount, Json = System.Text.Json.JsonSerializer.Serialize(depotPay, _jsonOpts), Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });

            // Queued after both local writes and carrying the temporary invoice number, so the
            // outbox item refers to the same invoice the payment row uses.
            if (enqueueOutbox) await EnqueueOutboxItemInternalAsync(conn, "FORECOURT", "FUEL_COMPLETE", req.OrderNo, tempInvoiceNo, req);

            // Printing is best effort: any exception from lookup, slip building or printing is
            // swallowed, and the completion result is returned anyway.
            try
            {
                Core.Models.CompanyInfo? company = await GetCompanyInfoAsync();
                var depotSet = await GetDepotSettingsAsync();
                // The slip copy shows the price per liter and amounts only when the order's
                // PrintSlipPrice is set; otherwise they print as zero. A docket number in the
                // request overrides the order's docket reference.
                var dispOrder = new FuelOrder { OrderNo = req.OrderNo, InvoiceNumber = tempInvoiceNo, HorseRegNo = order.HorseRegNo, FleetNo = order.FleetNo, SubCode = order.SubCode, SubName = order.SubName, StSubOrderNo = order.StSubOrderNo, DocketRef = !string.IsNullOrWhiteSpace(req.DocketNo) ? req.DocketNo : order.DocketRef, DriverName = order.DriverName, OdoReading = req.OdoReading, CompletedLiters = finalLiters, InvoiceLiters = finalLiters, InvoicePrice = order.PrintSlipPrice ? pricePerLiter : 0m, DepotPrice = order.PrintSlipPrice ? pricePerLiter : 0m, InvoiceAmount = order.PrintSlipPrice ? totalAmount : 0m, OrderAmount = order.PrintSlipPrice ? totalAmount : 0m, CompletedAttendant = attendantLabel, FuelTypeDescription = "DIESEL 50PPM" };
                // The yard clearance window defaults to 20 minutes when no positive grace period
                // is configured. It is passed to the slip only when yard access is enabled.
                var yardExpiry = DateTime.Now.AddMinutes(depotSet.GateClearanceGraceMins > 0 ? depotSet.GateClearanceGraceMins : 20);
                string slipText = Core.Engines.ThermalSlipGenerator.GenerateFuelTaxInvoice(company, dispOrder, depotSet, depotSet.EnableYardAccess, depotSet.EnableYardAccess ? yardExpiry : null);
                // At least one copy is printed, and the copy labels are normalized to that count.
                int copies = depotSet.SlipPrintCount > 0 ? depotSet.SlipPrintCount : 1;
                var cLabels = Core.Models.WashbayDepot.NormalizeSlipCopyLabels(depotSet.SlipCopyLabels, copies);
                await Core.Engines.ThermalPrinterService.PrintSlipDirectlyAsync(slipText, company.LogoBytes, cLabels, copies, null, "Offline Fuel Slip " + tempInvoiceNo);
            }
            catch { }

            // The liters returned are the rounded figure that was invoiced, not the raw request
            // value.
            return (finalLiters, tempInvoiceNo);
        }
    }
}
