/*
 * Closes the depot's newest OPEN shift and returns its cash-up reconciliation. It optionally
 * authenticates the closing user, folds completed diesel orders into shift payments, and totals
 * the depot's payments by module and by payment type. It then writes those totals and the cash and
 * card variances onto the shift row and marks every counted payment as cashed up against that
 * shift. Next it stores pump and tank readings under a depot_shift text key and adds dispensed
 * litres to tank stock. Finally it rebuilds the reconciliation from stored data, overlays this
 * shift's figures, renders a thermal slip and sends it to the printer.
 */
using System.Data;
using Dapper;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data;

public partial class CloudRepository
{
    /// <summary>
    /// When requireUserAuth is false, no credential check runs and the closer name comes from the
    /// request or, failing that, from whoever opened the shift.
    /// </summary>
    public async Task<ShiftReconciliation> CloseShiftAsync(CloseShiftRequest request, bool requireUserAuth = true)
    {
        ShiftUserAuthResult? authUser = null;
        if (requireUserAuth)
        {
            // Runs before any connection is opened, so a failed login stops the close before
            // anything is read or written.
            authUser = await AuthenticateWorkEmailUserAsync(request.UserIdentifier, request.Password);
        }

        using var conn = CreateConnection();
        // Makes sure the schema this method's queries depend on is in place before the first query
        // runs.
        await EnsureWashbayAuthorizedSchemaAsync(conn);

        int targetDepot = _settings.DepotCode;
        // Takes the highest shift_id among OPEN shifts for the configured depot, so if several are
        // open, only the newest one is closed.
        var openShiftRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
            SELECT shift_id, opening_float, opened_at, opened_by
            FROM truckstop_shifts
            WHERE depotcode = @DepotCode
              AND status = 'OPEN'
            ORDER BY shift_id DESC
            LIMIT 1;", new { DepotCode = targetDepot });

        if (openShiftRow == null)
            throw new InvalidOperationException("There is no OPEN shift for this depot to close. Please open a shift first.");

        int shiftId = Convert.ToInt32(openShiftRow.shift_id);
        // A null opening float is read as 0 and the stored value is used as is, so the request
        // cannot change the float.
        decimal lockedOpeningFloat = Convert.ToDecimal(openShiftRow.opening_float ?? 0m);
        DateTime openedAt = Convert.ToDateTime(openShiftRow.opened_at);
        string openedBy = Convert.ToString(openShiftRow.opened_by ?? "WASHBAY");
        // Priority order is the authenticated user's label, then the trimmed request name, then
        // the opener. For example, with no auth and a blank ClosedBy, a shift opened by "WASHBAY"
        // is closed by "WASHBAY".
        string closedBy = authUser != null
            ? authUser.DisplayLabel
            : string.IsNullOrWhiteSpace(request.ClosedBy)
                ? openedBy
                : request.ClosedBy.Trim();
        // Truncated to 60 characters, the size the shift record is written with.
        if (closedBy.Length > 60) closedBy = closedBy.Substring(0, 60);

        // Must run before payments are read, so diesel orders completed since openedAt are
        // included in this shift's totals and cashed-up marking.
        await SyncCompletedDieselOrdersToShiftPaymentsAsync(conn, targetDepot, openedAt);

        var uncashedPayments = await GetWashbayDepotPaymentsAsync(targetDepot, true);
        // Diesel and washbay rows split the payments by SystemModule, trimmed and ignoring case.
        // Together they always cover every payment, because a null module falls into washbay.
        var dieselRows = uncashedPayments
            .Where(p => string.Equals(p.SystemModule?.Trim(), "DIESEL", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(p.SystemModule?.Trim(), "FUEL", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var washbayRows = uncashedPayments
            .Where(p => !string.Equals(p.SystemModule?.Trim(), "DIESEL", StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(p.SystemModule?.Trim(), "FUEL", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Account rows whose SubCode is 999999 are counted as own fleet instead. Payment types
        // other than ACCOUNT, CASH and CARD appear in no group, only in the overall totals.
        var accountRows = uncashedPayments
            .Where(p => string.Equals(p.PaymentType, "ACCOUNT", StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(p.SubCode?.Trim(), "999999", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var ownFleetRows = uncashedPayments
            .Where(p => string.Equals(p.PaymentType, "ACCOUNT", StringComparison.OrdinalIgnoreCase)
                     && string.Equals(p.SubCode?.Trim(), "999999", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var cashRows = uncashedPayments
            .Where(p => string.Equals(p.PaymentType, "CASH", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var cardRows = uncashedPayments
            .Where(p => string.Equals(p.PaymentType, "CARD", StringComparison.OrdinalIgnoreCase))
            .ToList();

        decimal totalExcl = uncashedPayments.Sum(p => p.AmountExcl);
        decimal totalVat = uncashedPayments.Sum(p => p.VatAmount);
        decimal totalIncl = uncashedPayments.Sum(p => p.AmountIncl);

        decimal accountTotal = accountRows.Sum(p => p.AmountIncl);
        decimal ownFleetTotalExcl = ownFleetRows.Sum(p => p.AmountExcl);
        decimal ownFleetTotalVat = ownFleetRows.Sum(p => p.VatAmount);
        decimal ownFleetTotal = ownFleetRows.Sum(p => p.AmountIncl);

        decimal cashSalesTotal = cashRows.Sum(p => p.AmountIncl);
        // A cash row with no tendered amount counts as tendered exactly its incl amount. For
        // example, tendered 0 on a 150.00 sale adds 150.00.
        decimal cashTenderedTotal = cashRows.Sum(p => p.TenderedAmount > 0 ? p.TenderedAmount : p.AmountIncl);
        decimal cashChangeTotal = cashRows.Sum(p => p.ChangeAmount);
        decimal cardSalesTotal = cardRows.Sum(p => p.AmountIncl);

        // Negative drops are clamped to 0, and rounding is to cents with halves away from zero.
        decimal cashDrops = Math.Max(0, Math.Round(request.CashDropsToSafe, 2, MidpointRounding.AwayFromZero));
        // For example, a float of 500.00 plus cash sales of 1200.50 minus drops of 1000.00 gives
        // 700.50 expected. Counting 690.00 then yields a cash variance of -10.50.
        decimal expectedCash = Math.Round(lockedOpeningFloat + cashSalesTotal - cashDrops, 2, MidpointRounding.AwayFromZero);
        decimal countedCash = Math.Round(request.CountedCashInDrawer, 2, MidpointRounding.AwayFromZero);
        decimal cashVariance = Math.Round(countedCash - expectedCash, 2, MidpointRounding.AwayFromZero);

        decimal countedCard = Math.Round(request.CountedCardSlipsTotal, 2, MidpointRounding.AwayFromZero);
        // Card variance is counted slips minus recorded card sales, so a positive figure means
        // more slips than sales.
        decimal cardVariance = Math.Round(countedCard - cardSalesTotal, 2, MidpointRounding.AwayFromZero);

        string notes = (request.Notes ?? string.Empty).Trim();
        // Trimmed and cut to 250 characters before storing.
        if (notes.Length > 250) notes = notes.Substring(0, 250);

        // Moves the shift to CLOSED and stamps the close time with the database clock. It stores
        // every total alongside the request's denomination JSON unchanged.
        await conn.ExecuteAsync(@"
            UPDATE truckstop_shifts
            SET status = 'CLOSED',
                closed_at = NOW(),
                closed_by = @ClosedBy,
                total_orders = @TotalOrders,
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
                total_turnover_incl = @TotalIncl,
                cash_drops = @CashDrops,
                expected_cash_in_drawer = @ExpectedCash,
                counted_cash_in_drawer = @CountedCash,
                cash_variance = @CashVariance,
                counted_card_slips_total = @CountedCard,
                card_variance = @CardVariance,
                denomination_json = @DenomJson,
                notes = @Notes
            WHERE shift_id = @ShiftId;", new
        {
            ClosedBy = closedBy,
            TotalOrders = uncashedPayments.Count,
            DieselOrders = dieselRows.Count,
            DieselLiters = dieselRows.Sum(p => p.Liters),
            DieselTotal = dieselRows.Sum(p => p.AmountIncl),
            WashbayOrders = washbayRows.Count,
            WashbayTotal = washbayRows.Sum(p => p.AmountIncl),
            AccountCount = accountRows.Count,
            AccountTotal = accountTotal,
            OwnFleetCount = ownFleetRows.Count,
            OwnFleetTotal = ownFleetTotal,
            CashCount = cashRows.Count,
            CashSalesTotal = cashSalesTotal,
            CashTenderedTotal = cashTenderedTotal,
            CashChangeTotal = cashChangeTotal,
            CardCount = cardRows.Count,
            CardSalesTotal = cardSalesTotal,
            TotalExcl = totalExcl,
            TotalVat = totalVat,
            TotalIncl = totalIncl,
            CashDrops = cashDrops,
            ExpectedCash = expectedCash,
            CountedCash = countedCash,
            CashVariance = cashVariance,
            CountedCard = countedCard,
            CardVariance = cardVariance,
            DenomJson = request.DenominationJson,
            Notes = notes,
            ShiftId = shiftId
        });

        // Skipped when there are no payments, so no IN statement is issued with an empty id list.
        if (uncashedPayments.Count > 0)
        {
            int[] ids = uncashedPayments.Select(p => p.Id).ToArray();
            // Dapper expands the Ids array into the IN list. Stamping cashup_id links each payment
            // to the shift just closed.
            await conn.ExecuteAsync(@"
                UPDATE truckstop_shift_payments
                SET cashed_up = 'Y',
                    cashup_id = @ShiftId
                WHERE id IN @Ids;", new { ShiftId = shiftId, Ids = ids });
        }

        // Pump and tank rows key on depot and shift id joined as text, dated by the SAST day that
        // the open gave them rather than the close day.
        string legacyShiftNo = $"{targetDepot}_{shiftId}";
        // Dates readings by the earliest DCDATE already stored for this shift in either table. If
        // none exist, it uses the day the shift opened. For example, depot 12 shift 345 looks up
        // SHIFTNO "12_345".
        DateTime shiftDate = await conn.ExecuteScalarAsync<DateTime?>(
            "SELECT MIN(DCDATE) FROM (SELECT DCDATE FROM dieselcontrol WHERE DEPOTCODE = @DepotCode AND SHIFTNO = @ShiftNo UNION ALL SELECT DCDATE FROM dieselcontrolpumps WHERE DEPOTCODE = @DepotCode AND SHIFTNO = @ShiftNo) d;",
            new { DepotCode = targetDepot, ShiftNo = legacyShiftNo }) ?? openedAt.Date;

        if (request.PumpReadings != null && request.PumpReadings.Count > 0)
        {
            foreach (var pump in request.PumpReadings)
            {
                // A meter that reads lower at close counts as zero litres. For example, opening
                // 1000 and closing 980 gives 0.
                decimal pumpTotal = Math.Max(0m, pump.ClosingMeter - pump.OpeningMeter);
                // On a duplicate key, only the closing reading and litres are replaced, so the
                // stored opening reading is kept.
                await conn.ExecuteAsync(@"
                    INSERT INTO dieselcontrolpumps (
                        DEPOTCODE, TANKNO, DCDATE, SHIFTNO, PUMPNO, OPENINGREADING, CLOSINGREADING, TOTALLITERS
                    ) VALUES (
                        @DepotCode, @TankNo, @DcDate, @ShiftNo, @PumpNo, @OpeningReading, @ClosingReading, @TotalLiters
                    ) ON DUPLICATE KEY UPDATE
                        CLOSINGREADING = VALUES(CLOSINGREADING),
                        TOTALLITERS = VALUES(TOTALLITERS);", new
                {
                    DepotCode = targetDepot,
                    TankNo = pump.TankNo,
                    DcDate = shiftDate,
                    ShiftNo = legacyShiftNo,
                    PumpNo = pump.PumpNo,
                    OpeningReading = Convert.ToInt32(Math.Round(pump.OpeningMeter, 0)),
                    ClosingReading = Convert.ToInt32(Math.Round(pump.ClosingMeter, 0)),
                    TotalLiters = Convert.ToInt32(Math.Round(pumpTotal, 0))
                });
            }
        }

        if (request.TankReadings != null && request.TankReadings.Count > 0)
        {
            foreach (var tank in request.TankReadings)
            {
                // Pump meters for a tank are summed across its pumps. For example, pumps 100→250
                // and 40→90 give a pump opening of 140, a closing of 340 and 200 dispensed. A tank
                // with no pumps in the request falls back to its own TotalDispensed and zero pump
                // meters.
                var pumpsForTank = request.PumpReadings?.Where(p => p.TankNo == tank.TankNo).ToList() ?? new List<PumpMeterReadingDto>();
                decimal pumpOpening = pumpsForTank.Count > 0 ? pumpsForTank.Sum(p => p.OpeningMeter) : 0m;
                decimal pumpClosing = pumpsForTank.Count > 0 ? pumpsForTank.Sum(p => p.ClosingMeter) : 0m;
                decimal dispensedLiters = pumpsForTank.Count > 0
                    ? pumpsForTank.Sum(p => Math.Max(0m, p.ClosingMeter - p.OpeningMeter))
                    : tank.TotalDispensed;

                // Inserts the tank row as completed with zero purchases. On a duplicate key it
                // keeps the stored opening dip and refreshes the closing dip, pump meters and
                // litres.
                await conn.ExecuteAsync(@"
                    INSERT INTO dieselcontrol (
                        DEPOTCODE, TANKNO, DCDATE, SHIFTNO, OPENINGREADING, PURCHASEL, PUMPOPENING, PUMPCLOSING, CLOSINGREADING, COMPLETED, ATTENDENDCODE, TOTALLITERS
                    ) VALUES (
                        @DepotCode, @TankNo, @DcDate, @ShiftNo, @OpeningReading, 0.00, @PumpOpening, @PumpClosing, @ClosingDip, 'Y', 0, @TotalLiters
                    ) ON DUPLICATE KEY UPDATE
                        CLOSINGREADING = VALUES(CLOSINGREADING),
                        PUMPOPENING = VALUES(PUMPOPENING),
                        PUMPCLOSING = VALUES(PUMPCLOSING),
                        TOTALLITERS = VALUES(TOTALLITERS),
                        COMPLETED = 'Y';", new
                {
                    DepotCode = targetDepot,
                    TankNo = tank.TankNo,
                    DcDate = shiftDate,
                    ShiftNo = legacyShiftNo,
                    OpeningReading = tank.OpeningDip,
                    PumpOpening = pumpOpening,
                    PumpClosing = pumpClosing,
                    ClosingDip = tank.ClosingDip,
                    TotalLiters = dispensedLiters
                });

                try
                {
                    // Adds the litres to stock on every call. Closing the same tank and shift
                    // twice would therefore add the same litres again, even though the
                    // dieselcontrol row is only overwritten.
                    await conn.ExecuteAsync(@"
                        UPDATE dieselstock
                        SET SALEstock = COALESCE(SALEstock, 0) + @Sold
                        WHERE DEPOTCODE = @DepotCode AND TANKNO = @TankNo;", new
                    {
                        Sold = dispensedLiters,
                        DepotCode = targetDepot,
                        TankNo = tank.TankNo
                    });
                }
                catch
                {
                    // Fail softly if dieselstock table does not exist in this environment.
                }
            }
        }

        var company = await GetCompanyInfoAsync();
        var depot = await GetDepotSettingsAsync(targetDepot);

        // The reconciliation is re-read and then overwritten with the figures and the tank and
        // pump readings of the shift just closed, so the slip matches what was stored.
        var updatedRecon = await GetShiftReconciliationAsync();
        updatedRecon.ShiftNumber = shiftId;
        updatedRecon.AttendantName = closedBy;
        updatedRecon.OpenedBy = openedBy;
        updatedRecon.ClosedBy = closedBy;
        updatedRecon.OpenDateTime = openedAt;
        updatedRecon.CloseDateTime = DateTime.Now;
        updatedRecon.OpeningFloat = lockedOpeningFloat;
        updatedRecon.WashbayJobsCount = uncashedPayments.Count;
        updatedRecon.WashbayTotalExcl = totalExcl;
        updatedRecon.WashbayTotalVat = totalVat;
        updatedRecon.WashbayTotalRevenue = totalIncl;
        updatedRecon.AccountCount = accountRows.Count;
        updatedRecon.AccountTotal = accountTotal;
        updatedRecon.OwnFleetCount = ownFleetRows.Count;
        updatedRecon.OwnFleetTotalExcl = ownFleetTotalExcl;
        updatedRecon.OwnFleetTotalVat = ownFleetTotalVat;
        updatedRecon.OwnFleetTotal = ownFleetTotal;
        updatedRecon.CashCount = cashRows.Count;
        updatedRecon.CashSalesTotal = cashSalesTotal;
        updatedRecon.CashTenderedTotal = cashTenderedTotal;
        updatedRecon.CashChangeTotal = cashChangeTotal;
        updatedRecon.CardCount = cardRows.Count;
        updatedRecon.CardSalesTotal = cardSalesTotal;
        updatedRecon.CashDropsToDropSafe = cashDrops;
        updatedRecon.ActualCountedCash = countedCash;
        updatedRecon.ActualCountedCard = countedCard;
        updatedRecon.Notes = notes;
        // The slip lists the same payment rows that were just marked cashed up.
        updatedRecon.Transactions = uncashedPayments;
        updatedRecon.SlipPrintCount = 1;
        updatedRecon.CompanyLogoDataUrl = company.LogoDataUrl;

        // Fills the department figures on the reconciliation from the same payment list.
        PopulateDepartmentBreakdown(updatedRecon, uncashedPayments);

        // Reads tank and pump readings back by the shift key written above, so the slip shows
        // stored values, including opening readings kept by the duplicate-key updates.
        var closedTankPump = await GetDepotTanksAndPumpsInternalAsync(conn, targetDepot, legacyShiftNo);
        updatedRecon.TankReadings = closedTankPump.Tanks;
        updatedRecon.PumpReadings = closedTankPump.Pumps;
        updatedRecon.OpeningDips = closedTankPump.Tanks.Sum(t => t.OpeningDip);
        updatedRecon.FuelClosingDips = closedTankPump.Tanks.Sum(t => t.ClosingDip);
        updatedRecon.FuelLitersDispensed = closedTankPump.Pumps.Sum(p => p.TotalDispensed);

        // The slip text is built only after every field is set, since the generator reads from the
        // reconciliation.
        updatedRecon.ThermalCashupSlipText = JALRODEX.Terminal.Core.Engines.ThermalSlipGenerator.GenerateShiftCashUpReport(
            company,
            depot,
            updatedRecon);

        // Printed once under a Z-Report title for the shift. Whatever the print call returns is
        // recorded in AutoPrintedToSpooler, and the reconciliation is returned either way.
        updatedRecon.AutoPrintedToSpooler = await JALRODEX.Terminal.Core.Engines.ThermalPrinterService.PrintSlipDirectlyAsync(
            updatedRecon.ThermalCashupSlipText,
            company.LogoBytes,
            null,
            1,
            null,
            $"Shift #{shiftId} Z-Report");

        return updatedRecon;
    }
}
