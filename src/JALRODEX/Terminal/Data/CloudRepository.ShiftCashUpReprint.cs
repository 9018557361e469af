/*
 * Rebuilds the cash-up for a shift that has already been closed, using its stored shift row and
 * the payment rows filed under it, then renders a thermal slip and sends it to the printer. The
 * shift is found by id with a depot filter, and its payments are loaded by cashup_id and split
 * into account, own-fleet, cash and card groups. Each total or count stored on the shift row is
 * used as it stands, and a sum over the payments is used only when that column is null. Department
 * splits and tank and pump readings are added after the result is built, and then the slip text is
 * generated and printed.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using JALRODEX.Terminal.Core.Engines;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
/// <summary>
    /// Looks up a closed shift by target Shift ID Number and reconstructs the complete shift cash-up,
    /// parsing clean string columns (horseregno, drivername, payment_type) from truckstop_shift_payments.
    /// </summary>
    public async Task<ShiftReconciliation> ReprintShiftCashUpAsync(int shiftNumber)
    {
        // One connection is shared by the schema call, both queries and the tank and pump lookup,
        // and it is disposed when the method returns.
        using var conn = CreateConnection();
        await EnsureWashbayAuthorizedSchemaAsync(conn);

        // Target depot comes from the machine settings
        int targetDepot = _settings.DepotCode;

        // 1. Verify target shift exists and belongs to the requested depot
        var shiftRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
            SELECT *
            FROM truckstop_shifts
            WHERE shift_id = @ShiftId
              AND (@DepotCode = 0 OR depotcode = @DepotCode)
            LIMIT 1;", new { ShiftId = shiftNumber, DepotCode = targetDepot });

        // A null row means no shift has this id within the machine's depot, or within any depot
        // when the depot code is 0, so the method stops before any payments are loaded.
        if (shiftRow == null)
        {
            throw new InvalidOperationException($"Shift #{shiftNumber} was not found.");
        }

        // 2. Fetch all transactions linked to this shift using raw SQL so that string values (horseregno, drivername)
        // are extracted directly from truckstop_shift_payments without any abbreviation fallbacks.
        var shiftPayments = (await conn.QueryAsync<WashbayDepotPayment>(@"
            SELECT 
                id AS Id,
                depotcode AS DepotCode,
                system_module AS SystemModule,
                orderno AS OrderNo,
                invoiceno AS InvoiceNo,
                receiptno AS ReceiptNo,
                subcode AS SubCode,
                subname AS SubName,
                horseregno AS HorseRegNo,
                drivername AS DriverName,
                payment_type AS PaymentType,
                COALESCE(liters, 0) AS Liters,
                amount_excl AS AmountExcl,
                vat_amount AS VatAmount,
                amount_incl AS AmountIncl,
                paid_amount AS PaidAmount,
                COALESCE(tendered_amount, paid_amount, 0) AS TenderedAmount,
                COALESCE(change_amount, 0) AS ChangeAmount,
                COALESCE(card_last4, '') AS CardLast4,
                captured_by AS CapturedBy,
                captured_at AS CapturedAt,
                cashed_up AS CashedUp,
                cashup_id AS CashupId
            FROM truckstop_shift_payments
            WHERE cashup_id = @ShiftId
            ORDER BY id ASC;",
            new { ShiftId = shiftNumber })).ToList();

        // 3. Aggregate totals
        var washbayPayments = shiftPayments
            .Where(p => string.Equals(p.PaymentType, "ACCOUNT", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(p.SubCode?.Trim(), "999999", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Own-fleet rows are ACCOUNT payments whose trimmed sub code is 999999, and
        // washbayPayments holds every other ACCOUNT row, so each ACCOUNT payment lands in exactly
        // one list. A null SubCode never matches 999999.
        var ownFleetPaymentsList = shiftPayments
            .Where(p => string.Equals(p.PaymentType, "ACCOUNT", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(p.SubCode?.Trim(), "999999", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Payment types are matched without regard to case. Rows of any other type join no group
        // but still count toward the overall totals and the Transactions list.
        var cashPayments = shiftPayments
            .Where(p => string.Equals(p.PaymentType, "CASH", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var cardPayments = shiftPayments
            .Where(p => string.Equals(p.PaymentType, "CARD", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // A stored column value, even 0, wins over the payments, and only a null column falls back
        // to the sum. For example, with total_turnover_excl null and payments of 100 and 50 excl,
        // totalExcl is 150.
        decimal totalExcl = Convert.ToDecimal(shiftRow.total_turnover_excl ?? shiftPayments.Sum(p => p.AmountExcl));
        decimal totalVat = Convert.ToDecimal(shiftRow.total_vat ?? shiftPayments.Sum(p => p.VatAmount));
        decimal totalIncl = Convert.ToDecimal(shiftRow.total_turnover_incl ?? shiftPayments.Sum(p => p.AmountIncl));

        // With account_count null, the count comes from the non-own-fleet ACCOUNT list built
        // above.
        int accountCount = shiftRow.account_count != null ? Convert.ToInt32(shiftRow.account_count) : washbayPayments.Count;
        decimal accountTotal = Convert.ToDecimal(shiftRow.account_total ?? washbayPayments.Sum(p => p.AmountIncl));

        int ownFleetCount = shiftRow.own_fleet_count != null ? Convert.ToInt32(shiftRow.own_fleet_count) : ownFleetPaymentsList.Count;
        decimal ownFleetTotal = Convert.ToDecimal(shiftRow.own_fleet_total ?? ownFleetPaymentsList.Sum(p => p.AmountIncl));
        // The own-fleet excl figure never comes from the shift row. With own-fleet payments
        // present it is their excl sum; with none it takes 15% VAT out of the total, so 115.00 /
        // 1.15 gives 100.00, rounded to two places away from zero.
        decimal ownFleetTotalExcl = ownFleetPaymentsList.Count > 0 ? ownFleetPaymentsList.Sum(p => p.AmountExcl) : Math.Round(ownFleetTotal / 1.15m, 2, MidpointRounding.AwayFromZero);
        // VAT is taken as the difference, so excl plus VAT always equals ownFleetTotal.
        decimal ownFleetTotalVat = ownFleetTotal - ownFleetTotalExcl;

        int cashCount = shiftRow.cash_count != null ? Convert.ToInt32(shiftRow.cash_count) : cashPayments.Count;
        decimal cashSalesTotal = Convert.ToDecimal(shiftRow.cash_sales_total ?? cashPayments.Sum(p => p.AmountIncl));
        // SQL has already turned a null tendered amount into the paid amount or 0. Here a payment
        // whose tendered amount is not positive counts at its AmountIncl, so tendered 0 on an
        // 80.00 sale adds 80.00.
        decimal cashTenderedTotal = Convert.ToDecimal(shiftRow.cash_tendered_total ?? cashPayments.Sum(p => p.TenderedAmount > 0 ? p.TenderedAmount : p.AmountIncl));
        decimal cashChangeTotal = Convert.ToDecimal(shiftRow.cash_change_total ?? cashPayments.Sum(p => p.ChangeAmount));

        int cardCount = shiftRow.card_count != null ? Convert.ToInt32(shiftRow.card_count) : cardPayments.Count;
        decimal cardSalesTotal = Convert.ToDecimal(shiftRow.card_sales_total ?? cardPayments.Sum(p => p.AmountIncl));

        decimal openingFloat = Convert.ToDecimal(shiftRow.opening_float ?? 0m);
        decimal cashDrops = Convert.ToDecimal(shiftRow.cash_drops ?? 0m);
        // With no stored count, the drawer is taken to hold what was expected: float 500 plus cash
        // sales 1200 less drops 1000 gives 700. The variance on the slip is then nil.
        decimal countedCash = Convert.ToDecimal(shiftRow.counted_cash_in_drawer ?? (openingFloat + cashSalesTotal - cashDrops));
        // A missing card slip total defaults to card sales, so no card variance appears either.
        decimal countedCard = Convert.ToDecimal(shiftRow.counted_card_slips_total ?? cardSalesTotal);

        string notes = Convert.ToString(shiftRow.notes ?? "").Trim();
        // closedBy falls back to openedBy, and openedBy falls back to "WASHBAY". A blank closed_by
        // that is not null stays blank here and is handled in the initializer.
        string openedBy = Convert.ToString(shiftRow.opened_by ?? "WASHBAY").Trim();
        string closedBy = Convert.ToString(shiftRow.closed_by ?? openedBy).Trim();
        DateTime? openedAt = shiftRow.opened_at != null ? Convert.ToDateTime(shiftRow.opened_at) : null;
        // A missing close time becomes the current time, but a missing open time stays null.
        DateTime? closedAt = shiftRow.closed_at != null ? Convert.ToDateTime(shiftRow.closed_at) : DateTime.Now;

        // 5. Compose shift reconciliation object
        var company = await GetCompanyInfoAsync();
        // Depot settings use the machine's depot code; with code 0 the lookup above accepts a
        // shift from any depot, so the shift row's depotcode is used instead.
        if (targetDepot == 0 && shiftRow.depotcode != null)
        {
            targetDepot = Convert.ToInt32(shiftRow.depotcode);
        }
        // Depot settings and the DepotName use the resolved depot code. With a non-zero machine
        // code, that code is always the one used.
        var depot = await GetDepotSettingsAsync(targetDepot);

        // HasOpenShift is fixed to false and SlipPrintCount to 1 for a reprint. AttendantName and
        // ClosedBy use closedBy unless it is blank. WashbayJobsCount uses total_orders when it is
        // stored, and otherwise the count of every loaded payment.
        var shiftRecon = new ShiftReconciliation
        {
            HasOpenShift = false,
            ShiftNumber = shiftNumber,
            DepotCode = targetDepot,
            DepotName = depot.DepotName,
            AttendantName = !string.IsNullOrWhiteSpace(closedBy) ? closedBy : openedBy,
            OpenedBy = openedBy,
            ClosedBy = !string.IsNullOrWhiteSpace(closedBy) ? closedBy : openedBy,
            Status = Convert.ToString(shiftRow.status ?? "CLOSED"),
            OpenDateTime = openedAt,
            CloseDateTime = closedAt,
            CalculatedAt = DateTime.Now,
            OpeningFloat = openingFloat,
            WashbayJobsCount = shiftRow.total_orders != null ? Convert.ToInt32(shiftRow.total_orders) : shiftPayments.Count,
            WashbayTotalExcl = totalExcl,
            WashbayTotalVat = totalVat,
            WashbayTotalRevenue = totalIncl,
            AccountCount = accountCount,
            AccountTotal = accountTotal,
            OwnFleetCount = ownFleetCount,
            OwnFleetTotalExcl = ownFleetTotalExcl,
            OwnFleetTotalVat = ownFleetTotalVat,
            OwnFleetTotal = ownFleetTotal,
            CashCount = cashCount,
            CashSalesTotal = cashSalesTotal,
            CashTenderedTotal = cashTenderedTotal,
            CashChangeTotal = cashChangeTotal,
            CardCount = cardCount,
            CardSalesTotal = cardSalesTotal,
            CashDropsToDropSafe = cashDrops,
            ActualCountedCash = countedCash,
            ActualCountedCard = countedCard,
            Notes = notes,
            Transactions = shiftPayments,
            SlipPrintCount = 1,
            CompanyLogoDataUrl = company.LogoDataUrl
        };

        // Populate Washbay Shop & Service Bay Department Breakdown splits
        PopulateDepartmentBreakdown(shiftRecon, shiftPayments);

        // Populate Fuel Tank & Pump Meter Breakdown
        try
        {
            // The readings key joins depot and shift with an underscore, so depot 12 and shift 345
            // give "12_345".
            string shiftIdRef = $"{targetDepot}_{shiftNumber}";
            var tankPumpCloud = await GetDepotTanksAndPumpsInternalAsync(conn, targetDepot, shiftIdRef);
            // Any exception anywhere in this block is caught and discarded, so the reprint still
            // completes without tank or pump readings. The dips are summed over all tanks and the
            // litres over all pumps.
            shiftRecon.TankReadings = tankPumpCloud.Tanks;
            shiftRecon.PumpReadings = tankPumpCloud.Pumps;
            shiftRecon.OpeningDips = tankPumpCloud.Tanks.Sum(t => t.OpeningDip);
            shiftRecon.FuelClosingDips = tankPumpCloud.Tanks.Sum(t => t.ClosingDip);
            shiftRecon.FuelLitersDispensed = tankPumpCloud.Pumps.Sum(p => p.TotalDispensed);
        }
        catch { }

        // Generate visual Thermal Receipt slip text
        shiftRecon.ThermalCashupSlipText = ThermalSlipGenerator.GenerateShiftCashUpReport(company, depot, shiftRecon);

        // Attempt automatic direct printing to default thermal printer
        shiftRecon.AutoPrintedToSpooler = await ThermalPrinterService.PrintSlipDirectlyAsync(shiftRecon.ThermalCashupSlipText, company.LogoBytes, printerName: null, copies: 1, csvBody: null, jobTitle: $"Reprint Shift #{shiftNumber} Z-Report");

        // The reconciliation is returned whatever the print outcome. AutoPrintedToSpooler holds
        // the value returned by the print call.
        return shiftRecon;
    }
}
}
