/*
 * Builds a live reconciliation snapshot for the configured depot's washbay shift and stores its
 * totals back on the open shift row. When the current shift is open, it first backfills completed
 * diesel orders. It then loads uncashed depot payments and sorts them into payment-type and
 * fuel-versus-wash groups. It sums each group, writes those sums to truckstop_shifts and adds the
 * last fifteen closed shifts. It then assembles a ShiftReconciliation and adds department
 * groupings and tank and pump readings. The backfill must run before the payment fetch so that any
 * rows it adds are counted.
 */
using Dapper;
using MySqlConnector;
using JALRODEX.Terminal.Core.Models;
using System.Data;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        /// <summary>
        /// Aggregates real-time totals for the current open washbay shift.
        /// </summary>
        public async Task<ShiftReconciliation?> GetShiftReconciliationAsync()
        {
            // This one connection serves the schema check, the backfill, the totals update, the
            // closed-shift query and the tank lookup, and it is disposed when the method returns.
            using var connection = CreateConnection();
            await EnsureWashbayAuthorizedSchemaAsync(connection);
            
            // The depot code scopes every query below: the backfill, the payments, the
            // closed-shift history and the tank batch key.
            int depotCode = _settings.DepotCode;
            
            // 1. Check for open shift
            var depot = await GetDepotSettingsAsync(depotCode);
            // currentShift may be null or not open. Each later use repeats the case-insensitive
            // "OPEN" check, so a status of "open" counts as an open shift.
            var currentShift = await GetCurrentShiftAsync(depotCode);
            
            if (currentShift != null && string.Equals(currentShift.Status, "OPEN", StringComparison.OrdinalIgnoreCase))
            {
                // SELF-HEALING BACKFILL: Ensure all finished diesel orders (0L transactions) are recorded and counted in shift totals
                await SyncCompletedDieselOrdersToShiftPaymentsAsync(connection, depotCode, currentShift.OpenDateTime);
            }
            
            // 2. Fetch payments associated with shift period
            var transactions = await GetWashbayDepotPaymentsAsync(depotCode, uncashedOnly: true);

            // 3. Compute totals per payment type
            var accTrans = transactions.Where(p => string.Equals(p.PaymentType, "ACCOUNT", StringComparison.OrdinalIgnoreCase) && !string.Equals(p.SubCode?.Trim(), "999999", StringComparison.OrdinalIgnoreCase)).ToList();
            // Account payments split on the trimmed SubCode, so each ACCOUNT payment lands in
            // exactly one of the two lists. A null SubCode compares unequal to "999999", so it
            // counts as an ordinary account payment. A SubCode of " 999999 " trims to a match and
            // counts as fleet.
            var fleetTrans = transactions.Where(p => string.Equals(p.PaymentType, "ACCOUNT", StringComparison.OrdinalIgnoreCase) && string.Equals(p.SubCode?.Trim(), "999999", StringComparison.OrdinalIgnoreCase)).ToList();
            // Payments whose type is not ACCOUNT, CASH or CARD fall into no group, but they are
            // still counted in the overall totals below. The group sums can therefore add up to
            // less than the overall total.
            var cashTrans = transactions.Where(p => string.Equals(p.PaymentType, "CASH", StringComparison.OrdinalIgnoreCase)).ToList();
            var cardTrans = transactions.Where(p => string.Equals(p.PaymentType, "CARD", StringComparison.OrdinalIgnoreCase)).ToList();

            // Overall totals cover every uncashed payment, whatever its type or module.
            decimal washExcl = transactions.Sum(p => p.AmountExcl);
            decimal washVat = transactions.Sum(p => p.VatAmount);
            decimal washIncl = transactions.Sum(p => p.AmountIncl);

            decimal accIncl = accTrans.Sum(p => p.AmountIncl);
            // Fleet keeps its excl and VAT amounts separately because the result reports them,
            // while ordinary accounts report only the inclusive total.
            decimal fleetExcl = fleetTrans.Sum(p => p.AmountExcl);
            decimal fleetVat = fleetTrans.Sum(p => p.VatAmount);
            decimal fleetIncl = fleetTrans.Sum(p => p.AmountIncl);

            decimal cashInc = cashTrans.Sum(p => p.AmountIncl);
            // Tendered falls back to the sale amount when nothing positive was recorded. For
            // example, a sale of 100 with 150 tendered and a sale of 80 with 0 tendered sum to 150
            // + 80 = 230.
            decimal cashTendered = cashTrans.Sum(p => p.TenderedAmount > 0 ? p.TenderedAmount : p.AmountIncl);
            // Change is summed as recorded, with no fallback, so the example above gives 50.
            decimal cashChange = cashTrans.Sum(p => p.ChangeAmount);
            decimal cardInc = cardTrans.Sum(p => p.AmountIncl);

            // Fuel split using relative SystemModule strings
            var fuelOrders = transactions.Where(p => string.Equals(p.SystemModule?.Trim(), "DIESEL", StringComparison.OrdinalIgnoreCase) || string.Equals(p.SystemModule?.Trim(), "FUEL", StringComparison.OrdinalIgnoreCase)).ToList();
            // This list is the exact complement of fuelOrders, so every transaction is either fuel
            // or wash. A null or unrecognised SystemModule counts as wash.
            var washOnlyOrders = transactions.Where(p => !string.Equals(p.SystemModule?.Trim(), "DIESEL", StringComparison.OrdinalIgnoreCase) && !string.Equals(p.SystemModule?.Trim(), "FUEL", StringComparison.OrdinalIgnoreCase)).ToList();

            // Update the open shift's totals in truckstop_shifts
            if (currentShift != null && string.Equals(currentShift.Status, "OPEN", StringComparison.OrdinalIgnoreCase) && currentShift.ShiftNumber > 0)
            {
                // The write happens only for an open shift with a positive number. If it throws,
                // the exception is caught and the method still builds and returns the snapshot.
                try
                {
                    // The stored values are the same sums placed in the result, so the shift row
                    // matches what the screen shows. The closed-shift history below later reads
                    // these columns. ShiftNumber is used as shift_id, and liters are summed over
                    // fuel orders only.
                    await connection.ExecuteAsync(@"
                    UPDATE truckstop_shifts
                    SET total_orders = @TotalOrders,
                        diesel_orders = @DieselOrders,
                        diesel_liters = @DieselLiters,
                        diesel_total = @DieselTotal,
                        washbay_orders = @WashbayOrders,
                        washbay_total = @WashbayTotal,
                        account_count = @AccountCount,
                        account_total = @AccountTotal,
                        own_fleet_count = @OwnFleetCount,
                        own_fleet_total = @OwnFleetTotal,
                        cash_count = @CashCount,
                        cash_sales_total = @CashSalesTotal,
                        cash_tendered_total = @CashTenderedTotal,
                        cash_change_total = @CashChangeTotal,
                        card_count = @CardCount,
                        card_sales_total = @CardSalesTotal,
                        total_turnover_excl = @TotalExcl,
                        total_vat = @TotalVat,
                        total_turnover_incl = @TotalIncl
                    WHERE shift_id = @ShiftId;",
                        new
                        {
                            TotalOrders = transactions.Count,
                            DieselOrders = fuelOrders.Count,
                            DieselLiters = fuelOrders.Sum(p => p.Liters),
                            DieselTotal = fuelOrders.Sum(p => p.AmountIncl),
                            WashbayOrders = washOnlyOrders.Count,
                            WashbayTotal = washOnlyOrders.Sum(p => p.AmountIncl),
                            AccountCount = accTrans.Count,
                            AccountTotal = accIncl,
                            OwnFleetCount = fleetTrans.Count,
                            OwnFleetTotal = fleetIncl,
                            CashCount = cashTrans.Count,
                            CashSalesTotal = cashInc,
                            CashTenderedTotal = cashTendered,
                            CashChangeTotal = cashChange,
                            CardCount = cardTrans.Count,
                            CardSalesTotal = cardInc,
                            TotalExcl = washExcl,
                            TotalVat = washVat,
                            TotalIncl = washIncl,
                            ShiftId = currentShift.ShiftNumber
                        });
                }
                catch { }
            }

            // Only the fifteen closed shifts with the highest shift_id are returned, newest first.
            // COALESCE turns NULL fuel, wash, fleet, closer and note columns into 0 or an empty
            // string. Other columns are read as stored.
            var closedShifts = await connection.QueryAsync<ClosedShiftSummary>(@"
            SELECT 
                shift_id AS ShiftNumber,
                depotcode AS DepotCode,
                opened_by AS OpenedBy,
                opened_at AS OpenedAt,
                COALESCE(closed_by, '') AS ClosedBy,
                closed_at AS ClosedAt,
                opening_float AS OpeningFloat,
                total_orders AS TotalOrders,
                COALESCE(diesel_orders, 0) AS DieselOrdersCount,
                COALESCE(diesel_liters, 0) AS DieselLitersTotal,
                COALESCE(diesel_total, 0) AS DieselTotalRevenue,
                COALESCE(washbay_orders, 0) AS WashOnlyOrdersCount,
                COALESCE(washbay_total, 0) AS WashOnlyTotalRevenue,
                account_count AS AccountCount,
                account_total AS AccountTotal,
                COALESCE(own_fleet_count, 0) AS OwnFleetCount,
                COALESCE(own_fleet_total, 0) AS OwnFleetTotal,
                cash_count AS CashCount,
                cash_sales_total AS CashSalesTotal,
                card_count AS CardCount,
                card_sales_total AS CardSalesTotal,
                total_turnover_incl AS TotalTurnoverIncl,
                cash_drops AS CashDrops,
                expected_cash_in_drawer AS ExpectedCashInDrawer,
                counted_cash_in_drawer AS CountedCashInDrawer,
                cash_variance AS CashVariance,
                counted_card_slips_total AS CountedCardSlipsTotal,
                card_variance AS CardVariance,
                COALESCE(notes, '') AS Notes
            FROM truckstop_shifts
            WHERE depotcode = @DepotCode
              AND status = 'CLOSED'
            ORDER BY shift_id DESC
            LIMIT 15;", new { DepotCode = depotCode });

            // The query result is materialised once so the history list can be assigned and
            // enumerated repeatedly.
            var closedHistory = closedShifts.ToList();

            // The opening float is used only while the shift is open. Otherwise it is 0, and a
            // null OpeningCashFloat also becomes 0.
            decimal openingFloat = (currentShift != null && string.Equals(currentShift.Status, "OPEN", StringComparison.OrdinalIgnoreCase)) ? (currentShift?.OpeningCashFloat ?? 0m) : 0m;
            
            // Resolve company profile for branding
            var company = await GetCompanyInfoAsync();

            // Without an open shift, OpenedBy, Status and OpenDateTime are blanked. ShiftNumber,
            // AttendantName and CloseDateTime are still taken from a non-null currentShift.
            // AttendantName becomes "Washbay" only when no name is available. ActualCountedCash is
            // preset to the float plus cash sales, so a float of 500 and cash of 1200 give 1700.
            // Drops start at 0 and the slip count at 1.
            var result = new ShiftReconciliation
            {
                HasOpenShift = currentShift != null && string.Equals(currentShift.Status, "OPEN", StringComparison.OrdinalIgnoreCase),
                ShiftNumber = currentShift?.ShiftNumber ?? 0,
                DepotCode = depotCode,
                DepotName = depot.DepotName,
                AttendantName = currentShift?.AttendantName ?? "Washbay",
                OpenedBy = (currentShift != null && string.Equals(currentShift.Status, "OPEN", StringComparison.OrdinalIgnoreCase)) ? (currentShift?.AttendantName ?? string.Empty) : string.Empty,
                Status = (currentShift != null && string.Equals(currentShift.Status, "OPEN", StringComparison.OrdinalIgnoreCase)) ? "OPEN" : "CLOSED",
                OpenDateTime = (currentShift != null && string.Equals(currentShift.Status, "OPEN", StringComparison.OrdinalIgnoreCase)) ? currentShift?.OpenDateTime : null,
                CloseDateTime = currentShift?.CloseDateTime,
                CalculatedAt = DateTime.Now,
                
                OpeningFloat = openingFloat,
                
                // WASHBAY REVENUE
                WashbayJobsCount = transactions.Count,
                WashbayTotalExcl = washExcl,
                WashbayTotalVat = washVat,
                WashbayTotalRevenue = washIncl,

                // ACCOUNTS (EXCLUDE FLEET 999999)
                AccountCount = accTrans.Count,
                AccountTotal = accIncl,

                // OWN FLEET (999999)
                OwnFleetCount = fleetTrans.Count,
                OwnFleetTotalExcl = fleetExcl,
                OwnFleetTotalVat = fleetVat,
                OwnFleetTotal = fleetIncl,

                // CASH & CARD
                CashCount = cashTrans.Count,
                CashSalesTotal = cashInc,
                CashTenderedTotal = cashTendered,
                CashChangeTotal = cashChange,
                CardCount = cardTrans.Count,
                CardSalesTotal = cardInc,
                
                Transactions = transactions,
                ClosedShiftsHistory = closedHistory,
                
                CashDropsToDropSafe = 0m,
                ActualCountedCash = openingFloat + cashInc,
                ActualCountedCard = cardInc,
                SlipPrintCount = 1,
                
                CompanyLogoDataUrl = company.LogoDataUrl
            };
            
            // Populate department groupings for UI dashboard columns
            PopulateDepartmentBreakdown(result, transactions);
            
            // Fetch tanks and pumps snapshot, scoped to the open shift's batch when there is one
            try
            {
                // A missing shift gives 0, which then suppresses the batch key.
                int shiftNum = currentShift?.ShiftNumber ?? 0;
                // The batch key joins depot and shift number, so depot 12 and shift 345 give
                // "12_345". With no open shift, or a shift number of 0, null is passed instead.
                string? shiftBatchNum = (currentShift != null && string.Equals(currentShift.Status, "OPEN", StringComparison.OrdinalIgnoreCase) && shiftNum > 0) ? $"{depotCode}_{shiftNum}" : null;
                // This reuses the open connection. Any failure in this block is caught, and the
                // result is returned without tank or pump data.
                var shiftTankPump = await GetDepotTanksAndPumpsInternalAsync(connection, depotCode, shiftBatchNum);
                result.TankReadings = shiftTankPump.Tanks;
                result.PumpReadings = shiftTankPump.Pumps;
                // The opening and closing dips are summed across all returned tanks, and the
                // dispensed liters across all pumps.
                result.OpeningDips = shiftTankPump.Tanks.Sum(t => t.OpeningDip);
                result.FuelClosingDips = shiftTankPump.Tanks.Sum(t => t.ClosingDip);
                result.FuelLitersDispensed = shiftTankPump.Pumps.Sum(p => p.TotalDispensed);
            }
            catch { }
            
            // This path always returns a populated object, including when no shift is open.
            return result;
        }
    }
}
