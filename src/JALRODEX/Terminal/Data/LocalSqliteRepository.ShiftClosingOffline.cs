/*
 * Builds and applies a supervisor's offline shift close from the local SQLite copy of the depot's
 * payments. The projection method reads every payment row still marked cashed_up = 'N' up to an id
 * bound. It sums them by payment type, both overall and separately for DIESEL and WASHBAY rows.
 * The close method fixes that bound first and builds the projection with it, fills in the closing
 * counts, and prints the Z-Report. It then marks the open shift row and the same payment rows as
 * closed, and can queue a SHIFT_CLOSE item on the same connection.
 */
using System.Data.Common;
using System.Text.Json;
using Dapper;
using JALRODEX.Terminal.Core.Engines;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public partial class LocalSqliteRepository
    {
        /// <summary>
        /// OFFLINE SUPERVISOR Z-CLOSE PROJECTION: Reads the local payment rows that are not yet cashed up
        /// and computes the shift totals per payment type, split into washbay and diesel operations.
        /// </summary>
        public Task<ShiftReconciliation> GetShiftReconciliationOfflineAsync() => GetShiftReconciliationOfflineAsync(long.MaxValue);

        /// <summary>
        /// maxPaymentId limits which rows are read; the public overload passes long.MaxValue, so
        /// every uncashed row is included.
        /// </summary>
        private async Task<ShiftReconciliation> GetShiftReconciliationOfflineAsync(long maxPaymentId)
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();
            
            // Only whether a shift comes back decides HasOpenShift and Status; the company and
            // depot lookups supply the name and logo for the report.
            var openShift = await GetCurrentShiftOfflineAsync();
            var company = await GetCompanyInfoAsync();
            var depot = await GetDepotSettingsAsync();

            // Rows are read in id order, so Transactions keeps the order in which payments were
            // stored.
            var jsonRows = await conn.QueryAsync<string>("SELECT json_data FROM local_depot_payments WHERE cashed_up = 'N' AND id <= @MaxPaymentId ORDER BY id ASC;",
                new { MaxPaymentId = maxPaymentId });
            // A row whose json_data is the JSON literal null deserializes to null and is dropped
            // here, so counts reflect only real payment objects.
            var allTransactions = jsonRows.Select(j => JsonSerializer.Deserialize<WashbayDepotPayment>(j, _jsonOpts)!).Where(p => p != null).ToList();

            // With no open shift the projection still comes back, with shift number 0, attendant
            // "Supervisor", an empty OpenedBy, status CLOSED and a zero opening float.
            var recon = new ShiftReconciliation
            {
                HasOpenShift = (openShift != null),
                ShiftNumber = openShift?.ShiftNumber ?? 0,
                DepotCode = _cloudSettings.DepotCode,
                DepotName = depot.DepotName,
                AttendantName = openShift?.AttendantName ?? "Supervisor",
                OpenedBy = openShift?.AttendantName ?? "",
                Status = openShift != null ? "OPEN" : "CLOSED",
                OpenDateTime = openShift?.OpenDateTime,
                OpeningFloat = openShift?.OpeningCashFloat ?? 0m,
                CompanyLogoDataUrl = company.LogoDataUrl,
                Transactions = allTransactions
            };

            // Separate operations
            var washOps = allTransactions.Where(p => string.Equals(p.SystemModule, "WASHBAY", StringComparison.OrdinalIgnoreCase)).ToList();
            // Module matching ignores case, so "diesel" and "Diesel" both count; rows with any
            // other module fall into neither list but still count in the all-row totals below.
            var dieselOps = allTransactions.Where(p => string.Equals(p.SystemModule, "DIESEL", StringComparison.OrdinalIgnoreCase)).ToList();

            // Compute totals
            recon.WashbayJobsCount = allTransactions.Count;
            // The Washbay* totals and the overall payment-type tallies are summed over every
            // uncashed row, diesel included; only the WashOnly* figures are limited to WASHBAY
            // rows.
            recon.WashbayTotalExcl = allTransactions.Sum(p => p.AmountExcl);
            recon.WashbayTotalVat = allTransactions.Sum(p => p.VatAmount);
            recon.WashbayTotalRevenue = allTransactions.Sum(p => p.AmountIncl);

            // PaymentType is compared with exact, case-sensitive equality, unlike SystemModule, so
            // "cash" would match none of the tallies.
            recon.CashCount = allTransactions.Count(p => p.PaymentType == "CASH");
            recon.CashSalesTotal = allTransactions.Where(p => p.PaymentType == "CASH").Sum(p => p.AmountIncl);
            
            // Cash Tendered: If native tendered field is zero (legacy rows), estimate from transaction amount
            recon.CashTenderedTotal = allTransactions.Where(p => p.PaymentType == "CASH").Sum(p => p.TenderedAmount > 0 ? p.TenderedAmount : p.AmountIncl);
            // Change is summed as stored, with no fallback, so a legacy CASH row of 150 with
            // tendered 0 adds 150 to tendered and 0 to change.
            recon.CashChangeTotal = allTransactions.Where(p => p.PaymentType == "CASH").Sum(p => p.ChangeAmount);

            recon.CardCount = allTransactions.Count(p => p.PaymentType == "CARD");
            recon.CardSalesTotal = allTransactions.Where(p => p.PaymentType == "CARD").Sum(p => p.AmountIncl);

            // SubCode "999999" splits ACCOUNT rows into OwnFleet and Account, so the two counts
            // always add up to all ACCOUNT rows; a null SubCode lands in Account.
            recon.AccountCount = allTransactions.Count(p => p.PaymentType == "ACCOUNT" && p.SubCode != "999999");
            recon.AccountTotal = allTransactions.Where(p => p.PaymentType == "ACCOUNT" && p.SubCode != "999999").Sum(p => p.AmountIncl);

            recon.OwnFleetCount = allTransactions.Count(p => p.PaymentType == "ACCOUNT" && p.SubCode == "999999");
            recon.OwnFleetTotal = allTransactions.Where(p => p.PaymentType == "ACCOUNT" && p.SubCode == "999999").Sum(p => p.AmountIncl);

            // Diesel tallies
            recon.DieselOrdersCount = dieselOps.Count;
            // Liters are summed only for DIESEL rows.
            recon.DieselLitersTotal = dieselOps.Sum(p => p.Liters);
            recon.DieselTotalRevenue = dieselOps.Sum(p => p.AmountIncl);
            
            recon.DieselCashCount = dieselOps.Count(p => p.PaymentType == "CASH");
            recon.DieselCashTotal = dieselOps.Where(p => p.PaymentType == "CASH").Sum(p => p.AmountIncl);
            
            recon.DieselCardCount = dieselOps.Count(p => p.PaymentType == "CARD");
            recon.DieselCardTotal = dieselOps.Where(p => p.PaymentType == "CARD").Sum(p => p.AmountIncl);
            
            recon.DieselAccountCount = dieselOps.Count(p => p.PaymentType == "ACCOUNT" && p.SubCode != "999999");
            recon.DieselAccountTotal = dieselOps.Where(p => p.PaymentType == "ACCOUNT" && p.SubCode != "999999").Sum(p => p.AmountIncl);

            recon.DieselOwnFleetCount = dieselOps.Count(p => p.PaymentType == "ACCOUNT" && p.SubCode == "999999");
            recon.DieselOwnFleetTotal = dieselOps.Where(p => p.PaymentType == "ACCOUNT" && p.SubCode == "999999").Sum(p => p.AmountIncl);
            // Own-fleet liters exist only for diesel; the wash tallies have no liter figures.
            recon.DieselOwnFleetLiters = dieselOps.Where(p => p.PaymentType == "ACCOUNT" && p.SubCode == "999999").Sum(p => p.Liters);

            // Wash Only tallies
            recon.WashOnlyOrdersCount = washOps.Count;
            recon.WashOnlyTotalExcl = washOps.Sum(p => p.AmountExcl);
            recon.WashOnlyTotalVat = washOps.Sum(p => p.VatAmount);
            recon.WashOnlyTotalRevenue = washOps.Sum(p => p.AmountIncl);

            recon.WashOnlyCashCount = washOps.Count(p => p.PaymentType == "CASH");
            recon.WashOnlyCashTotal = washOps.Where(p => p.PaymentType == "CASH").Sum(p => p.AmountIncl);

            recon.WashOnlyCardCount = washOps.Count(p => p.PaymentType == "CARD");
            recon.WashOnlyCardTotal = washOps.Where(p => p.PaymentType == "CARD").Sum(p => p.AmountIncl);

            recon.WashOnlyAccountCount = washOps.Count(p => p.PaymentType == "ACCOUNT" && p.SubCode != "999999");
            recon.WashOnlyAccountTotal = washOps.Where(p => p.PaymentType == "ACCOUNT" && p.SubCode != "999999").Sum(p => p.AmountIncl);

            recon.WashOnlyOwnFleetCount = washOps.Count(p => p.PaymentType == "ACCOUNT" && p.SubCode == "999999");
            recon.WashOnlyOwnFleetTotal = washOps.Where(p => p.PaymentType == "ACCOUNT" && p.SubCode == "999999").Sum(p => p.AmountIncl);

            // The same object is reused by the close method, which overwrites its status and
            // closing fields.
            return recon;
        }

        /// <summary>
        /// OFFLINE SUPERVISOR Z-CLOSE: Updates local shift row to 'CLOSED', marks local payment 
        /// rows as 'CASHED UP' (cashed_up = 'Y'), generates and prints the offline thermal Z-Report, 
        /// and enqueues a cloud SHIFT_CLOSE sync operation.
        /// </summary>
        public async Task<ShiftReconciliation> CloseShiftOfflineAsync(CloseShiftRequest request, bool enqueueOutbox = true)
        {
            // 1. Offline authentication
            var authUser = await AuthenticateWorkEmailUserOfflineAsync(request.UserIdentifier, request.Password);

            // 2. Compute current recon projection
            long maxPaymentId;
            // MAX(id) is taken before the projection and reused in the cash-up UPDATE below.
            // Payments saved while the close runs are therefore neither counted nor marked, and
            // stay 'N' for the next shift. An empty table yields NULL, which becomes 0.
            using (var idConn = await _sqliteDb.OpenConnectionAsync())
                maxPaymentId = await idConn.ExecuteScalarAsync<long?>("SELECT MAX(id) FROM local_depot_payments;") ?? 0;
            // Passing the snapshot bound makes the totals match exactly the rows that step 5 marks
            // as cashed up.
            var recon = await GetShiftReconciliationOfflineAsync(maxPaymentId);
            // This check throws before any local row is changed, so a rejected close leaves the
            // shift and payments as they were.
            if (!recon.HasOpenShift)
            {
                throw new InvalidOperationException("There is no OPEN shift for this depot to close. Please open a shift first.");
            }

            using var conn = await _sqliteDb.OpenConnectionAsync();
            // The original opener is kept in OpenedBy before AttendantName is overwritten with the
            // closing user two lines down.
            var openedBy = !string.IsNullOrWhiteSpace(recon.OpenedBy) ? recon.OpenedBy : recon.AttendantName;
            recon.HasOpenShift = false;
            recon.Status = "CLOSED";
            recon.OpenedBy = openedBy;
            recon.ClosedBy = authUser.DisplayLabel;
            recon.AttendantName = authUser.DisplayLabel;
            // CloseDateTime and the closed_at column each take their own DateTime.Now, so they can
            // differ by the time spent printing.
            recon.CloseDateTime = DateTime.Now;
            recon.CashDropsToDropSafe = request.CashDropsToSafe;
            recon.ActualCountedCash = request.CountedCashInDrawer;
            recon.ActualCountedCard = request.CountedCardSlipsTotal;
            recon.Notes = request.Notes;

            // 3. Generate thermal Cash Up report
            var company = await GetCompanyInfoAsync();
            var depot = await GetDepotSettingsAsync();
            // The slip is generated only after every closing field is set, so it shows the closer,
            // counted amounts and notes.
            recon.ThermalCashupSlipText = ThermalSlipGenerator.GenerateShiftCashUpReport(company, depot, recon);
            // Printing runs before the database updates, and its result is saved in
            // AutoPrintedToSpooler, which then goes into recon_json.
            recon.AutoPrintedToSpooler = await ThermalPrinterService.PrintSlipDirectlyAsync(recon.ThermalCashupSlipText, company.LogoBytes, null, 1, null, $"Offline Shift #{recon.ShiftNumber} Z-Report");

            // 4. Mark local shift as closed
            await conn.ExecuteAsync(@"
            UPDATE local_shifts
            SET status = 'CLOSED', closed_at = @Now, recon_json = @ReconJson
            WHERE status = 'OPEN';",
                new
                {
                    Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ReconJson = JsonSerializer.Serialize(recon, _jsonOpts)
                });

            // 5. Mark local ticket rows as Cashed Up to prevent duplicate tills
            await conn.ExecuteAsync("UPDATE local_depot_payments SET cashed_up = 'Y', cashup_id = @ShiftNo WHERE cashed_up = 'N' AND id <= @MaxPaymentId;",
                new
                {
                    ShiftNo = recon.ShiftNumber,
                    MaxPaymentId = maxPaymentId
                });

            // 6. Enqueue cloud SHIFT_CLOSE offline sync
            if (enqueueOutbox)
            {
                // The queued copy carries the authenticated user's code and label instead of the
                // typed identifier, and its Password is set to null.
                var closePayload = new CloseShiftRequest
                {
                    CountedCashInDrawer = request.CountedCashInDrawer,
                    CountedCardSlipsTotal = request.CountedCardSlipsTotal,
                    CashDropsToSafe = request.CashDropsToSafe,
                    ClosingDipsLiters = request.ClosingDipsLiters,
                    ClosingTotalizerMeters = request.ClosingTotalizerMeters,
                    ClosedBy = authUser.DisplayLabel,
                    UserIdentifier = authUser.UserCode,
                    Password = null,
                    Notes = request.Notes,
                    DenominationJson = request.DenominationJson,
                    TankReadings = request.TankReadings,
                    PumpReadings = request.PumpReadings
                };
                // The open connection is passed along so the outbox write runs on the same
                // connection as the two updates above. When enqueueOutbox is false, the shift is
                // closed locally with nothing queued.
                await EnqueueOutboxItemInternalAsync(conn, "SHIFTS", "SHIFT_CLOSE", recon.ShiftNumber, null, closePayload);
            }

            // The returned projection holds the slip text and print result besides the totals.
            return recon;
        }

        /// <summary>
        /// Enqueues an offline CRUD/sync operation into the local outbox table (local_sync_outbox).
        /// </summary>
        public async Task<SyncOutboxItemDto> EnqueueOutboxItemAsync(string module, string operationType, int? tempOrderNo, string? tempInvoiceNo, object payload)
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();
            // This public entry opens its own connection and delegates, while the close method
            // calls the internal version with the connection it already holds.
            return await EnqueueOutboxItemInternalAsync(conn, module, operationType, tempOrderNo, tempInvoiceNo, payload);
        }
    }
}
