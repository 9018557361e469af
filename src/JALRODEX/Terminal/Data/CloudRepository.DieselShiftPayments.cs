/*
 * Copies completed diesel fuel orders into the truck-stop shift payment table as rows not yet
 * cashed up. The method reads orders completed since the shift opened for the resolved fuel depot,
 * and leaves out any order number already stored under the DIESEL module. It then inserts one
 * payment row per order, tagged with the caller's depot, so a repeat call only adds orders not yet
 * synced.
 */
using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.XPath;
using MySqlConnector;
using Dapper;
using FluentValidation;
using Polly;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        /// <summary>
        /// targetDepot is only written into the new rows, while the orders are chosen by the code
        /// from ResolveFuelDepotCodeAsync, so the two can differ.
        /// </summary>
        private async Task SyncCompletedDieselOrdersToShiftPaymentsAsync(IDbConnection conn, int targetDepot, DateTime? shiftOpenedAt)
        {
            // Without a shift start time there is no window to select from, so nothing is synced.
            if (!shiftOpenedAt.HasValue) return;

            // Any exception from the query or an insert ends the sync silently, and orders not yet
            // inserted still pass the NOT EXISTS check on a later call.
            try
            {
                // Fetch all completed diesel orders for this depot within the shift time
                var fuelDepotCode = await ResolveFuelDepotCodeAsync();
                // The window starts five minutes before the shift opened, so a shift opened at
                // 06:00 takes orders completed from 05:55. An order qualifies when either its own
                // depot code or its dieseltrans depot code matches the fuel depot.
                var localOrders = await conn.QueryAsync(@"
                SELECT 
                    dfo.dieselorder AS OrderNo,
                    TRIM(COALESCE(dfo.invoiceno, d.INVOICENUMBER, '')) AS InvoiceNo,
                    TRIM(COALESCE(d.SUBCODE, '999999')) AS SubCode,
                    TRIM(COALESCE(s.CRNAME, d.SUBCODE, 'Own Fleet')) AS SubName,
                    TRIM(COALESCE(d.HORSEREGNO, '')) AS HorseRegNo,
                    TRIM(COALESCE(dfo.drivername, '')) AS DriverName,
                    COALESCE(dfo.completedliters, d.INVOICELITERS, d.ORDERLITER, 0) AS Liters,
                    COALESCE(dfo.invoiceamount, d.INVOICEAMOUNT, d.ORDERAMOUNT, 0) AS Amount,
                    COALESCE(dfo.cardpayment, 0) AS CardPayment,
                    TRIM(COALESCE(dfo.completedattendant, dfo.attendant, 'STFMSFUEL')) AS Attendant,
                    COALESCE(dfo.completeddatetime, NOW()) AS CompletedAt
                FROM dieselfuelorders dfo
                LEFT JOIN dieseltrans d ON d.ODERNO = dfo.dieselorder
                LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(d.SUBCODE)
                WHERE COALESCE(dfo.completed, 'N') = 'Y'
                  AND dfo.completeddatetime >= @OpenedAt
                  AND (dfo.depotcode = @FuelDepot OR d.DEPOTCODE = @FuelDepot)
                  AND NOT EXISTS (
                      SELECT 1 FROM truckstop_shift_payments p
                      WHERE p.system_module = 'DIESEL' AND p.orderno = dfo.dieselorder
                  );",
                    new { OpenedAt = shiftOpenedAt.Value.AddMinutes(-5), FuelDepot = fuelDepotCode });

                foreach (var row in localOrders.ToList())
                {
                    // Rows are dynamic, so each numeric column is null-checked and converted to
                    // decimal whatever numeric type comes back.
                    decimal amount = row.Amount != null ? Convert.ToDecimal(row.Amount) : 0m;
                    decimal cardAmt = row.CardPayment != null ? Convert.ToDecimal(row.CardPayment) : 0m;
                    decimal liters = row.Liters != null ? Convert.ToDecimal(row.Liters) : 0m;

                    // Any card amount above zero makes the whole order CARD. For example, card
                    // 1500 gives CARD and a paid amount of 1500, while card 0 gives ACCOUNT and a
                    // paid amount of 0.
                    string paymentType = cardAmt > 0 ? "CARD" : "ACCOUNT";
                    // These fallbacks repeat the SQL defaults, so a null or non-string value still
                    // yields the same text before trimming.
                    string subCode = ((row.SubCode as string) ?? "999999").Trim();
                    string subName = ((row.SubName as string) ?? subCode).Trim();
                    string horseRegNo = ((row.HorseRegNo as string) ?? "").Trim();
                    string driverName = ((row.DriverName as string) ?? "").Trim();
                    string invoiceNo = ((row.InvoiceNo as string) ?? "").Trim();
                    string attendant = ((row.Attendant as string) ?? "STFMSFUEL").Trim();

                    // VAT is stored as zero, so the excl and incl amounts are equal, tendered
                    // equals paid and change is zero. Text is cut to fixed lengths, so a
                    // 40-character invoice number keeps its first 30 characters.
                    await conn.ExecuteAsync(@"
                    INSERT INTO truckstop_shift_payments (
                        depotcode, system_module, orderno, invoiceno, receiptno,
                        subcode, subname, horseregno, drivername,
                        payment_type, liters, amount_excl, vat_amount, amount_incl, paid_amount,
                        tendered_amount, change_amount, card_last4,
                        captured_by, captured_at, cashed_up
                    ) VALUES (
                        @DepotCode, 'DIESEL', @OrderNo, @InvoiceNo, '',
                        @SubCode, @SubName, @HorseRegNo, @DriverName,
                        @PaymentType, @Liters, @Amt, 0.00, @Amt, @PaidAmt,
                        @PaidAmt, 0.00, '',
                        @CapturedBy, @CapturedAt, 'N'
                    );",
                        new
                        {
                            DepotCode = targetDepot,
                            OrderNo = Convert.ToInt32(row.OrderNo),
                            InvoiceNo = invoiceNo.Length > 30 ? invoiceNo.Substring(0, 30) : invoiceNo,
                            SubCode = subCode.Length > 25 ? subCode.Substring(0, 25) : subCode,
                            SubName = subName.Length > 100 ? subName.Substring(0, 100) : subName,
                            HorseRegNo = horseRegNo.Length > 25 ? horseRegNo.Substring(0, 25) : horseRegNo,
                            DriverName = driverName.Length > 100 ? driverName.Substring(0, 100) : driverName,
                            PaymentType = paymentType,
                            Liters = liters,
                            Amt = amount,
                            PaidAmt = paymentType == "CARD" ? cardAmt : 0m,
                            CapturedBy = attendant.Length > 50 ? attendant.Substring(0, 50) : attendant,
                            CapturedAt = Convert.ToDateTime(row.CompletedAt)
                        });
                }
            }
            catch { /* Graceful fallback if tables missing or locked */ }
        }
    }
}
