/*
 * Backs fuel dispensing at the terminal against a MySQL database through Dapper. It resolves the
 * diesel price per litre for a depot and checks a debtor's credit before a litre-based
 * authorization. It also lists drivers and open orders, and creates, flags or reverses
 * pre-authorized orders. An authorization sets busydispense 'Y' on the dieseltrans row and adds a
 * queue row in dieselfuelorders; GetActiveFuelOrdersInProgressAsync reads flagged rows back joined
 * to that queue, and ReverseFuelOrderAsync clears the flag and removes unfinished queue rows.
 * Every public method except GetSingleDebtorCreditCheckAsync opens its own connection; that one
 * works on the caller's connection so the non-order authorization can reuse its own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using JALRODEX.Terminal.Core.Engines;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        // =====================================================
        // SUB CHECK AND COMPUTE LIVE CREDIT LIMIT / AVAILABLE CREDIT
        // =====================================================
        public async Task<WashbayDebtorLookup?> GetSingleDebtorCreditCheckAsync(IDbConnection conn, string subCode, bool refreshSageOnline = true)
        {
            // Null or whitespace-only codes return null without touching the database. The trimmed
            // code is what the SQL compares against TRIM(crnumber), so stray spaces on either side
            // do not block a match.
            string cleanSub = (subCode ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(cleanSub)) return null;

            // Refresh the cached Sage online balance before the credit check
            if (refreshSageOnline && cleanSub != "999999")
            {
                // The refresh is awaited, so it finishes before sageonlinebalance is read below.
                // The 999999 code never triggers it, even when the caller passes true.
                await SageOnlineService.RefreshAndGetSageOnlineBalanceAsync(conn, cleanSub, true);
            }

            WashbayDebtorLookup? debtor = null;
            try
            {
                // COALESCE keeps nulls out of a found row: fuelmanprocess defaults to 2,
                // dieselpricetype to 1, the flags to 'N' and the amounts to 0. Any exception from
                // this query, not only a missing column, drops to the reduced query in the catch.
                debtor = await conn.QueryFirstOrDefaultAsync<WashbayDebtorLookup>(@"
                SELECT 
                    TRIM(crnumber) AS SubCode,
                    TRIM(COALESCE(crname, '')) AS SubName,
                    COALESCE(fuelmanprocess, 2) AS FuelmanProcess,
                    COALESCE(UpfrontCL, 0) AS UpfrontCreditLimit,
                    COALESCE(extralimit, 0) AS ExtraLimit,
                    COALESCE(CurrentBalance, 0) AS CurrentBalance,
                    COALESCE(sageonlinebalance, 0) AS SageOnlineBalance,
                    COALESCE(DCLperc, 0) AS DclPerc,
                    TRIM(COALESCE(dclarrangement, 'N')) AS DclArrangement,
                    TRIM(COALESCE(diesellinkaccount, '')) AS DieselLinkAccount,
                    COALESCE(dieselpricetype, 1) AS DieselPriceType,
                    COALESCE(fuelmanprintslipprice, 'N') AS FuelmanPrintSlipPrice
                FROM subgeneralinfo
                WHERE TRIM(crnumber) = @SubCode
                LIMIT 1;", new { SubCode = cleanSub });
            }
            catch
            {
                // Fallback if columns like sageonlinebalance or diesellinkaccount don't exist
                debtor = await conn.QueryFirstOrDefaultAsync<WashbayDebtorLookup>(@"
                SELECT 
                    TRIM(crnumber) AS SubCode,
                    TRIM(COALESCE(crname, '')) AS SubName,
                    COALESCE(fuelmanprocess, 2) AS FuelmanProcess,
                    COALESCE(UpfrontCL, 0) AS UpfrontCreditLimit,
                    COALESCE(extralimit, 0) AS ExtraLimit,
                    COALESCE(CurrentBalance, 0) AS CurrentBalance,
                    COALESCE(fuelmanprintslipprice, 'N') AS FuelmanPrintSlipPrice
                FROM subgeneralinfo
                WHERE TRIM(crnumber) = @SubCode
                LIMIT 1;", new { SubCode = cleanSub });
            }

            // After the reduced query, SageOnlineBalance, DclPerc, DclArrangement,
            // DieselLinkAccount and DieselPriceType are not filled by SQL. An exception from that
            // second query is not caught and reaches the caller.
            if (debtor != null)
            {
                // The single row is wrapped in a one-item list so it goes through the same
                // list-based enrichment. A debtor that was not found is returned as null without
                // it.
                await EnrichDebtorsWithCheckBalanceAsync(conn, new List<WashbayDebtorLookup> { debtor });
            }
            return debtor;
        }

        // =====================================================
        // ACTIVE DEPOT DIESEL PRICE LOOKUP
        // =====================================================
        public async Task<decimal> GetActiveDepotDieselPriceAsync(int? depotCode = null)
        {
            // An explicit depot code skips ResolveFuelDepotCodeAsync. The connection is only
            // created once the depot is known.
            int targetDepot = depotCode ?? await ResolveFuelDepotCodeAsync();
            using var conn = CreateConnection();
            try
            {
                // Keeps price-list rows valid today, where a null fromdate or todate counts as
                // open, and takes the newest fromdate first. It uses price, then stdprice, then
                // debsubprice, then 0. Under DESC, MySQL puts rows with a null fromdate after
                // dated ones.
                var itemPrice = await conn.ExecuteScalarAsync<decimal?>(@"
                SELECT COALESCE(dpl.price, dpl.stdprice, dpl.debsubprice, 0)
                FROM depot_price_list dpl
                WHERE dpl.depotcode = @DepotCode
                  AND (dpl.fromdate IS NULL OR dpl.fromdate <= CURDATE())
                  AND (dpl.todate IS NULL OR dpl.todate >= CURDATE() OR dpl.todate = '9999-12-31')
                ORDER BY dpl.fromdate DESC
                LIMIT 1;", new { DepotCode = targetDepot });

                // A zero or negative price, or a query error, falls through to the dieseltrans
                // lookup instead of returning 0.
                if (itemPrice.HasValue && itemPrice.Value > 0) return itemPrice.Value;
            }
            catch { }

            try
            {
                // Second source: the positive DEPOTPRICE on the highest ODERNO for this depot,
                // which is the price of the latest order that recorded one.
                var last = await conn.ExecuteScalarAsync<decimal?>(@"
                SELECT DEPOTPRICE FROM dieseltrans
                WHERE DEPOTCODE = @DepotCode AND DEPOTPRICE > 0
                ORDER BY ODERNO DESC LIMIT 1;", new { DepotCode = targetDepot });
                // Errors here are also swallowed, so the exception below is the only failure a
                // caller sees.
                if (last.HasValue && last.Value > 0) return last.Value;
            }
            catch { }

            // Callers get an exception rather than a zero price, so no amount is worked out at 0
            // per litre from this method.
            throw new InvalidOperationException($"No active diesel price could be resolved for depot {targetDepot}.");
        }

        // =====================================================
        // FUEL DEBTOR DRIVERS LOOKUP (driverno & firstnames only, no license)
        // =====================================================
        public async Task<List<FuelDriverLookup>> GetFuelDebtorDriversAsync(string subCode)
        {
            using var conn = CreateConnection();
            try
            {
                // A null code becomes an empty string and matches drivers whose crnumber is blank
                // or null after COALESCE.
                string cleanSub = (subCode ?? string.Empty).Trim();
                try
                {
                    // Only unsuspended drivers with a non-blank first name are returned, sorted by
                    // firstnames and capped at 500. For 999999, drivers with a blank account also
                    // match as well as those on 999999 itself.
                    var rows = await conn.QueryAsync<FuelDriverLookup>(@"
                SELECT 
                    TRIM(COALESCE(driverno, '')) AS DriverNo,
                    TRIM(COALESCE(firstnames, '')) AS FirstNames
                FROM drivers
                WHERE COALESCE(DRIVERSUSPENDED, 'N') = 'N'
                  AND (TRIM(COALESCE(crnumber, '')) = @SubCode OR (@SubCode = '999999' AND TRIM(COALESCE(crnumber, '')) IN ('', '999999')))
                  AND TRIM(COALESCE(firstnames, '')) <> ''
                ORDER BY firstnames
                LIMIT 500;", new { SubCode = cleanSub });
                    return rows.ToList();
                }
                catch
                {
                    // Any query error gives an empty list, so a caller cannot tell a failure from
                    // a debtor with no drivers.
                    return new List<FuelDriverLookup>();
                }
            }
            finally
            {
                conn.Dispose();
            }
        }

        // =====================================================
        // FUEL MANAGEMENT SYSTEM (FMS) / FUELMAN CONTROLLER SPECS
        // Lists open pre-authorized orders (busydispense = 'Y')
        // =====================================================
        public async Task<List<FuelOrder>> GetActiveFuelOrdersInProgressAsync()
        {
            using var conn = CreateConnection();
            try
            {
                // When the resolved depot is 0, the (DEPOTCODE = @DepotCode OR @DepotCode = 0)
                // clause lets orders from every depot through.
                int fuelDepot = await ResolveFuelDepotCodeAsync();
                try
                {
                    // Lists open, uncancelled, uninvoiced orders that are flagged busydispense
                    // 'Y', newest 50 first. GROUP BY ODERNO folds several queue rows into one
                    // order: CompletedLiters sums them, and pump and driver name come from MAX.
                    // For example, queue rows for order 501 with 40 and 60 completed litres give
                    // CompletedLiters 100.
                    var rows = await conn.QueryAsync<FuelOrder>(@"
                SELECT 
                    d.ODERNO AS OrderNo,
                    TRIM(COALESCE(d.HORSEREGNO, '')) AS HorseRegNo,
                    TRIM(COALESCE(d.FLEETNO, '')) AS FleetNo,
                    d.ORDERDATE AS OrderDate,
                    COALESCE(d.ORDERLITER, 0) AS OrderLiters,
                    COALESCE(d.DEPOTPRICE, 0) AS DepotPrice,
                    COALESCE(d.ORDERAMOUNT, 0) AS OrderAmount,
                    COALESCE(d.ODOREADING, 0) AS OdoReading,
                    TRIM(COALESCE(d.DRIVERNUMBER, '')) AS DriverNumber,
                    TRIM(COALESCE(MAX(dfo.drivername), '')) AS DriverName,
                    TRIM(COALESCE(d.SUBCODE, '')) AS SubCode,
                    TRIM(COALESCE(s.CRNAME, d.SUBCODE, '')) AS SubName,
                    COALESCE(d.stsuborderno, 0) AS StSubOrderNo,
                    TRIM(COALESCE(d.KWSORDER, '')) AS DocketRef,
                    COALESCE(d.MANUALTRAN, 'N') AS ManualTran,
                    COALESCE(d.busydispense, 'Y') AS BusyDispense,
                    COALESCE(s.fuelmanprintslipprice, 'N') AS FuelmanPrintSlipPrice,
                    COALESCE(MAX(dfo.pumpno), 1) AS PreAuthPump,
                    COALESCE(SUM(dfo.completedliters), 0) AS CompletedLiters
                FROM dieseltrans d
                LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(d.SUBCODE)
                LEFT JOIN dieselfuelorders dfo ON dfo.dieselorder = d.ODERNO
                WHERE COALESCE(d.busydispense, 'N') = 'Y'
                  AND COALESCE(d.CANCELORDER, 'N') = 'N'
                  AND COALESCE(d.INVOICED, 'N') = 'N'
                  AND (d.DEPOTCODE = @DepotCode OR @DepotCode = 0)
                GROUP BY d.ODERNO
                ORDER BY d.ODERNO DESC
                LIMIT 50;", new { DepotCode = fuelDepot });
                    return rows.ToList();
                }
                catch
                {
                    // Used when the queue join fails. It returns the same orders without queue
                    // data, fixing PreAuthPump at 1 and CompletedLiters at 0.
                    var rows = await conn.QueryAsync<FuelOrder>(@"
                SELECT 
                    d.ODERNO AS OrderNo,
                    TRIM(COALESCE(d.HORSEREGNO, '')) AS HorseRegNo,
                    TRIM(COALESCE(d.FLEETNO, '')) AS FleetNo,
                    d.ORDERDATE AS OrderDate,
                    COALESCE(d.ORDERLITER, 0) AS OrderLiters,
                    COALESCE(d.DEPOTPRICE, 0) AS DepotPrice,
                    COALESCE(d.ORDERAMOUNT, 0) AS OrderAmount,
                    COALESCE(d.ODOREADING, 0) AS OdoReading,
                    TRIM(COALESCE(d.DRIVERNUMBER, '')) AS DriverNumber,
                    TRIM(COALESCE(d.SUBCODE, '')) AS SubCode,
                    TRIM(COALESCE(s.CRNAME, d.SUBCODE, '')) AS SubName,
                    COALESCE(d.stsuborderno, 0) AS StSubOrderNo,
                    TRIM(COALESCE(d.KWSORDER, '')) AS DocketRef,
                    COALESCE(d.MANUALTRAN, 'N') AS ManualTran,
                    COALESCE(d.busydispense, 'Y') AS BusyDispense,
                    COALESCE(s.fuelmanprintslipprice, 'N') AS FuelmanPrintSlipPrice,
                    1 AS PreAuthPump,
                    0 AS CompletedLiters
                FROM dieseltrans d
                LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(d.SUBCODE)
                WHERE COALESCE(d.busydispense, 'N') = 'Y'
                  AND COALESCE(d.CANCELORDER, 'N') = 'N'
                  AND COALESCE(d.INVOICED, 'N') = 'N'
                  AND (d.DEPOTCODE = @DepotCode OR @DepotCode = 0)
                ORDER BY d.ODERNO DESC
                LIMIT 50;", new { DepotCode = fuelDepot });
                    return rows.ToList();
                }
            }
            finally
            {
                conn.Dispose();
            }
        }

        // =====================================================
        // AUTHORIZE PRE-WASHBAY FUEL (PER ORDER)
        // =====================================================
        public async Task<FuelOrder> AuthorizeFuelPerOrderAsync(AuthorizeFuelOrderRequest req)
        {
            using var conn = CreateConnection();
            try
            {
                // The resolved depot is used for the queue row and as the price source when the
                // order carries no price.
                int fuelDepot = await ResolveFuelDepotCodeAsync();
                // Searches by the order number as text and then keeps only the order whose number
                // matches exactly.
                var orders = await FindOrdersAsync(req.OrderNo.ToString(), null);
                var order = orders.FirstOrDefault(o => o.OrderNo == req.OrderNo);

                if (order == null)
                {
                    throw new InvalidOperationException($"Fuel Order #{req.OrderNo} was not found or is already authorized/completed.");
                }

                // A pump number of 0 or less falls back to pump 1.
                int pumpNo = req.PumpNumber > 0 ? req.PumpNumber : 1;
                // A positive price already stored on the order wins; otherwise the active depot
                // price is fetched, which throws if none can be found.
                decimal depotPrice = order.DepotPrice > 0 ? order.DepotPrice : await GetActiveDepotDieselPriceAsync(fuelDepot);
                
                order.DepotPrice = depotPrice;
                // This uses default banker's rounding, unlike the non-order path. For example,
                // 10.5 L at 20.01 is 210.105, which rounds to 210.10 here but to 210.11 with
                // AwayFromZero.
                order.OrderAmount = Math.Round(order.OrderLiters * depotPrice, 2);
                order.PreAuthPump = pumpNo;
                // A driver name in the request replaces the one found on the order.
                order.DriverName = !string.IsNullOrWhiteSpace(req.DriverName) ? req.DriverName.Trim() : order.DriverName;

                // 1. Mark dieseltrans as busy dispensing
                await conn.ExecuteAsync(@"
            UPDATE dieseltrans
            SET busydispense = 'Y'
            WHERE ODERNO = @OrderNo;", new { OrderNo = order.OrderNo });

                // 2. Insert into dieselfuelorders
                try
                {
                    // Only busydispense is written back to dieseltrans; the recalculated price,
                    // amount and pump exist only on the returned object and the queue row. A
                    // failed queue insert is ignored, which leaves the order flagged with no queue
                    // row.
                    await conn.ExecuteAsync(@"
                INSERT INTO dieselfuelorders (
                    dieselorder, depotcode, pumpno, processdate, drivername, completed, invoicecompleted
                ) VALUES (
                    @OrderNo, @DepotCode, @PumpNo, NOW(), @DriverName, 'N', 'N'
                );", new
                    {
                        OrderNo = order.OrderNo,
                        DepotCode = fuelDepot,
                        PumpNo = pumpNo,
                        DriverName = order.DriverName ?? string.Empty
                    });
                }
                catch { }

                // The returned order carries the values computed above, not a fresh read of the
                // tables.
                return order;
            }
            finally
            {
                conn.Dispose();
            }
        }

        // =====================================================
        // AUTHORIZE PRE-WASHBAY FUEL (PER NON-ORDER / LITRES)
        // =====================================================
        public async Task<FuelOrder> AuthorizeFuelPerNonOrderAsync(AuthorizeFuelNonOrderRequest req)
        {
            // Both checks run before any connection is opened or depot resolved.
            if (string.IsNullOrWhiteSpace(req.HorseRegNo))
            {
                throw new InvalidOperationException("Vehicle registration number is required.");
            }
            if (req.OrderLiters <= 0)
            {
                throw new InvalidOperationException("Please enter valid Order Litres greater than 0.");
            }

            using var conn = CreateConnection();
            try
            {
                int fuelDepot = await ResolveFuelDepotCodeAsync();
                // A blank sub code is treated as 999999, which the code labels Own Fleet.
                string subCode = string.IsNullOrWhiteSpace(req.SubCode) ? "999999" : req.SubCode.Trim();
                // CASH in any letter case joins 999999 as an own-or-walk-in code that skips the
                // credit limit check below.
                bool isOwnOrWalkIn = subCode == "999999" || string.Equals(subCode, "CASH", StringComparison.OrdinalIgnoreCase);

                // Resolve price first
                decimal depotPrice = await GetActiveDepotDieselPriceAsync(fuelDepot);
                // Midpoints round away from zero. For example, 150.5 L at 21.35 is 3213.175, which
                // becomes 3213.18.
                decimal totalAmount = Math.Round(req.OrderLiters * depotPrice, 2, MidpointRounding.AwayFromZero);

                // ================= Std Single Debtor Sub Check =================
                string subName = req.SubName ?? (isOwnOrWalkIn ? "Own Fleet (999999)" : subCode);
                // These stay blank or 'N' when no debtor row is found, and that is what gets
                // stored and returned.
                string dieselLinkAccount = string.Empty;
                string printSlipPriceFlag = "N";
                int usedSupervisor = 0;

                // The online balance refresh is skipped for own-or-walk-in codes. CASH is still
                // looked up as a debtor code, so its name and flags can still come from
                // subgeneralinfo.
                var creditDebtor = await GetSingleDebtorCreditCheckAsync(conn, subCode, refreshSageOnline: !isOwnOrWalkIn);
                if (creditDebtor != null)
                {
                    // A blank debtor name keeps the request's name or the default chosen above.
                    if (!string.IsNullOrWhiteSpace(creditDebtor.SubName)) subName = creditDebtor.SubName;
                    dieselLinkAccount = creditDebtor.DieselLinkAccount ?? string.Empty;
                    // A null print-slip flag from the debtor falls back to 'N'.
                    printSlipPriceFlag = creditDebtor.FuelmanPrintSlipPrice?.Trim() ?? "N";

                    if (!isOwnOrWalkIn)
                    {
                        // Both figures are read from the looked-up debtor after enrichment.
                        decimal availableCredit = creditDebtor.AvailableCredit;
                        decimal availableSupervisor = creditDebtor.AvailableCreditWithSupervisor;

                        // The limit applies only when a base limit, an extra limit or a non-zero
                        // online balance is present. A debtor with all three at zero passes any
                        // amount. For example, base 5000 with available credit 1200 blocks a 1500
                        // order unless a supervisor approves it.
                        bool hasCreditLimitsSet = creditDebtor.CalculatedBaseCreditLimit > 0 || creditDebtor.ExtraLimit > 0 || creditDebtor.SageOnlineBalance != 0;
                        if (hasCreditLimitsSet && totalAmount > availableCredit)
                        {
                            // Verify Supervisor PIN if provided
                            if (string.IsNullOrWhiteSpace(req.SupervisorPin))
                            {
                                // Without a PIN, the message shows the available credit, the
                                // online balance and the required amount so the attendant can ask
                                // for an override.
                                throw new InvalidOperationException(
                                    $"Client credit limit exceeded (Available: R {availableCredit:F2}, Sage Bal: R {creditDebtor.SageOnlineBalance:F2}, Required: R {totalAmount:F2}). Enter Supervisor Override Password to authorize.");
                            }

                            // The support password is tried first; only if it fails are the
                            // attendants consulted.
                            bool isSupervisor = await VerifySupportPasswordAsync(req.SupervisorPin);
                            if (!isSupervisor)
                            {
                                // Check attendants list for IsSupervisor = true
                                var attendants = await GetAttendantsAsync();
                                // A match needs an attendant flagged as supervisor whose stored
                                // password equals the trimmed PIN.
                                isSupervisor = attendants.Any(a => a.IsSupervisor && a.Password == req.SupervisorPin.Trim());
                            }

                            if (!isSupervisor)
                            {
                                // A wrong PIN stops the authorization before anything is written.
                                throw new InvalidOperationException("Invalid Supervisor Override Password.");
                            }

                            // Enforce extra limit bounds
                            if (creditDebtor.ExtraLimit > 0 && totalAmount > availableSupervisor)
                            {
                                // With a valid override, the amount is capped by
                                // AvailableCreditWithSupervisor only when an extra limit exists.
                                // With ExtraLimit at 0, the supervisor can approve any amount.
                                throw new InvalidOperationException(
                                    $"Order amount (R {totalAmount:F2}) exceeds even the Supervisor Extra Credit Limit (Max Available with Extra Limit: R {availableSupervisor:F2}).");
                            }

                            usedSupervisor = 1; // Supervisor override successfully used
                        }
                    }
                }

                // Upper-cased and trimmed so that it matches the UPPER(TRIM(registrationo))
                // comparison and is stored in that form.
                string horseReg = req.HorseRegNo.Trim().ToUpperInvariant();
                string fleetNo = (req.FleetNo ?? string.Empty).Trim().ToUpperInvariant();
                string docketRef = (req.DocketRef ?? string.Empty).Trim();
                string driverName = (req.DriverName ?? string.Empty).Trim();
                // Same pump default as the per-order path: 0 or less means pump 1.
                int pumpNo = req.PumpNumber > 0 ? req.PumpNumber : 1;

                // Ensure truck exists in trucks table
                try
                {
                    // An unknown registration is added to truckinfo under this sub code with
                    // tanksize 1200. Any error here is ignored, and the order is still created.
                    int exists = await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM truckinfo WHERE UPPER(TRIM(registrationo)) = @Reg;", new { Reg = horseReg });
                    if (exists == 0)
                    {
                        await conn.ExecuteAsync(@"INSERT INTO truckinfo (registrationo, crnumber, tanksize) VALUES (@Reg, @SubCode, 1200);",
                            new { Reg = horseReg, SubCode = subCode });
                    }
                }
                catch { }

                // 1. Create the new fuel order (dieseltrans authorization)
                int newOrderNo = await conn.ExecuteScalarAsync<int>(@"
            INSERT INTO dieseltrans (
                HORSEREGNO, FLEETNO, ORDERDATE, ORDERTIME, ORDERLITER, ORDERBYCODE, MANUALTRAN,
                DEPOTCODE, DEPOTPRICE, ORDERAMOUNT, INVOICELITERS, INVOICEPRICE, SUBCODE,
                DIESELCODE, KWSORDER, CANCELORDER, SYSTEMDATE, INVOICED, busydispense
            ) VALUES (
                @HorseRegNo, @FleetNo, CURDATE(), CURTIME(), @OrderLiters, 'STFUEL', 'Y',
                @DepotCode, @DepotPrice, @OrderAmount, @OrderLiters, @DepotPrice, @SubCode,
                @DieselCode, @DocketRef, 'N', NOW(), 'N', 'Y'
            );
            SELECT LAST_INSERT_ID();", new
                {
                    HorseRegNo = horseReg,
                    FleetNo = fleetNo,
                    OrderLiters = req.OrderLiters,
                    DepotCode = fuelDepot,
                    DepotPrice = depotPrice,
                    OrderAmount = totalAmount,
                    SubCode = subCode,
                    DieselCode = dieselLinkAccount,
                    DocketRef = docketRef
                });

                // 2. Write into dieselfuelorders queue
                try
                {
                    // The dieseltrans insert above stores busydispense 'Y', MANUALTRAN 'Y' and
                    // ORDERBYCODE 'STFUEL', with invoice litres and price equal to the ordered
                    // ones. LAST_INSERT_ID, run in the same batch on this connection, gives the
                    // new ODERNO used as dieselorder here. A failure of this queue insert is
                    // ignored.
                    await conn.ExecuteAsync(@"
                INSERT INTO dieselfuelorders (
                    dieselorder, depotcode, pumpno, processdate, drivername, completed, invoicecompleted
                ) VALUES (
                    @OrderNo, @DepotCode, @PumpNo, NOW(), @DriverName, 'N', 'N'
                );", new
                    {
                        OrderNo = newOrderNo,
                        DepotCode = fuelDepot,
                        PumpNo = pumpNo,
                        DriverName = driverName
                    });
                }
                catch { }

                // Built from the values just written rather than read back. OrderDate comes from
                // the local clock, while the row uses the server's CURDATE.
                return new FuelOrder
                {
                    OrderNo = newOrderNo,
                    HorseRegNo = horseReg,
                    FleetNo = fleetNo,
                    DriverName = driverName,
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
            }
            finally
            {
                conn.Dispose();
            }
        }

        // =====================================================
        // FUEL AUTHORIZATION REVERSAL (CANCEL PRE-AUTH)
        // =====================================================
        public async Task ReverseFuelOrderAsync(int orderNo)
        {
            using var conn = CreateConnection();
            try
            {
                // Clearing the flag removes the order from GetActiveFuelOrdersInProgressAsync; the
                // dieseltrans row itself is kept.
                await conn.ExecuteAsync(@"UPDATE dieseltrans SET busydispense = 'N' WHERE ODERNO = @OrderNo;", new { OrderNo = orderNo });
                try
                {
                    // Only queue rows not marked completed 'Y' are deleted, so finished dispensing
                    // records survive a reversal. Errors from the delete are ignored.
                    await conn.ExecuteAsync(@"DELETE FROM dieselfuelorders WHERE dieselorder = @OrderNo AND COALESCE(completed, 'N') != 'Y';", new { OrderNo = orderNo });
                }
                catch { }
            }
            finally
            {
                conn.Dispose();
            }
        }

        // =====================================================
        // GET ATTENDANTS LIST
        // =====================================================
        public async Task<IEnumerable<Attendant>> GetAttendantsAsync()
        {
            using var conn = CreateConnection();
            try
            {
                try
                {
                    // SELECT * is read as dynamic rows so that columns can be found by name in any
                    // letter case.
                    var rows = await conn.QueryAsync(@"SELECT * FROM dieselattendants ORDER BY attno ASC;");
                    var list = rows.ToList();
                    if (list.Count > 0)
                    {
                        // Each Dapper row is cast to IDictionary<string, object> so GetVal can
                        // scan its column names. The supervisor flag is true only for 'Y' in any
                        // case. Rows with a blank attno are dropped, so a table whose rows all
                        // lack one returns an empty list rather than the built-in list below.
                        return list.Select(r => {
                            var dict = (IDictionary<string, object>)r;
                            return new Attendant
                            {
                                AttNo = GetVal(dict, "attno", "ATTNO"),
                                AttName = GetVal(dict, "NAME", "name", "attname", "ATTNAME"),
                                Password = GetVal(dict, "password", "PASSWORD"),
                                IsSupervisor = string.Equals(GetVal(dict, "supervisor", "SUPERVISOR"), "Y", StringComparison.OrdinalIgnoreCase)
                            };
                        }).Where(a => !string.IsNullOrWhiteSpace(a.AttNo)).ToList();
                    }
                }
                catch { }

                // Returned when the table is empty or the query fails. Neither entry is flagged
                // supervisor, so an override can then pass only through
                // VerifySupportPasswordAsync.
                return new List<Attendant> {
                    new Attendant { AttNo = "1", AttName = "Supervisor", Password = "123", IsSupervisor = false },
                    new Attendant { AttNo = "2", AttName = "Day Attendant", Password = "123", IsSupervisor = false }
                };
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>The first non-blank value among the named columns of a row (names in any case), trimmed; "" when none.</summary>
        private static string GetVal(IDictionary<string, object> row, params string[] keys)
        {
            // Keys are tried in the order given, so earlier names win. For AttName, a blank NAME
            // column falls through to attname if that holds text.
            foreach (var key in keys)
            {
                // Each key is matched against the row's column names ignoring case, so "NAME" and
                // "name" find the same column.
                var match = row.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                // A missing column or a null value both give null here and move on to the next
                // key.
                var text = match == null ? null : row[match]?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }
            return string.Empty;
        }
    }
}
