/*
 * Runs attendant login checks, debtor lookups, invoice number generation and a simplified order
 * completion as async MySQL queries through Dapper. Each method opens its own connection from
 * CreateConnection and disposes it when it returns. Login and debtor lookups map dynamic rows into
 * model objects, falling back to defaults when columns are blank. The simple completion forwards
 * fixed placeholder readings to CompleteFuelOrderDetailedAsync.
 */
using Dapper;
using MySqlConnector;
using JALRODEX.Terminal.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        // 1. VERIFY ATTENDANT LOGIN
        public async Task<Attendant> VerifyAttendantAsync(string attNo, string password)
        {
            var cleanAttNo = (attNo ?? string.Empty).Trim();
            var cleanPassword = (password ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(cleanAttNo) || string.IsNullOrWhiteSpace(cleanPassword))
                throw new InvalidOperationException("Please Enter Attendant User And Password");

            // The attendant number must parse as a positive integer, so "0" or "abc" fails with
            // the same message as empty input. The query binds the parsed int, so " 007 " is
            // looked up as 7.
            if (!int.TryParse(cleanAttNo, out var parsedAttNo) || parsedAttNo <= 0)
                throw new InvalidOperationException("Please Enter Attendant User And Password");

            using var conn = CreateConnection();

            var result = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
            SELECT * FROM dieselattendants
            WHERE attno = @AttNo AND password = @Password
            LIMIT 1;",
                new { AttNo = parsedAttNo, Password = cleanPassword });

            if (result == null)
                throw new InvalidOperationException("Invalid Attendant User And/Or Password");

            // Read columns dynamically so this still works even if your legacy DB column names vary slightly
            var dict = (IDictionary<string, object>)result;

            // Tries each candidate name in order, matching keys case-insensitively, and returns
            // the first trimmed non-blank value, or null when no candidate has one.
            string? ReadColumn(params string[] keys)
            {
                foreach (var key in keys)
                {
                    var match = dict.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                    if (match == null) continue;
                    var value = dict[match];
                    var text = value?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
                return null;
            }

            var attNoValue = ReadColumn("attno", "ATTNO");
            var attName = ReadColumn("NAME", "name", "attname", "ATTNAME");
            var supervisorValue = ReadColumn("supervisor", "SUPERVISOR");

            // Blank columns fall back to the typed number and a name such as "Attendant #7".
            // IsSupervisor is true only when the column is "Y" in either case, and false for null
            // or any other value.
            return new Attendant
            {
                AttNo = !string.IsNullOrWhiteSpace(attNoValue) ? attNoValue! : parsedAttNo.ToString(),
                AttName = !string.IsNullOrWhiteSpace(attName) ? attName! : $"Attendant #{parsedAttNo}",
                Password = cleanPassword,
                IsSupervisor = string.Equals(supervisorValue, "Y", StringComparison.OrdinalIgnoreCase)
            };
        }

        // 2. FETCH DEBTOR RULES (For Auto-Filling Line Edit)
        public async Task<DebtorAccount?> GetDebtorAsync(string subCode)
        {
            using var conn = CreateConnection();
            var result = await conn.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT subcode, subname, creditlimit, fuelmanprintslipprice FROM subgeneralinfo WHERE subcode = @SubCode LIMIT 1;",
                new { SubCode = subCode });

            // An unknown subcode returns null instead of throwing, unlike the login check.
            if (result == null) return null;

            // PrintSlipPrice is true unless the column is "N" in either case, so a null value
            // still means printing. A null credit limit becomes 0.
            return new DebtorAccount
            {
                SubCode = result.subcode?.ToString() ?? subCode,
                SubName = result.subname?.ToString() ?? "",
                CreditLimit = result.creditlimit != null ? (decimal)result.creditlimit : 0,
                PrintSlipPrice = !string.Equals(result.fuelmanprintslipprice?.ToString(), "N", StringComparison.OrdinalIgnoreCase)
            };
        }

        // 3. GENERATE NEXT INVOICE NUMBER
        public async Task<string> GetNextInvoiceNumberAsync()
        {
            using var conn = CreateConnection();
            try
            {
                // The REGEXP skips non-numeric invoice numbers. With no numeric rows, COALESCE
                // gives 100000, so the first number is 100001. If the highest is 100250, the
                // result is 100251.
                var result = await conn.ExecuteScalarAsync<long>(
                    "SELECT COALESCE(MAX(CAST(INVOICENUMBER AS UNSIGNED)), 100000) + 1 FROM dieseltrans WHERE INVOICENUMBER REGEXP '^[0-9]+$';");

                return result.ToString();
            }
            catch
            {
                // On any failure, the result is "INV" followed by local time digits in year,
                // month, day, hour, minute and second order.
                return $"INV{DateTime.Now:yyyyMMddHHmmss}";
            }
        }

        // 4. COMPLETE ORDER SIMPLE
        public async Task CompleteFuelOrderAsync(int orderNo, decimal finalLiters, decimal pricePerLiter, string invoiceNumber, string attendantName, string? signatureBase64)
        {
            // Closing reading is 1 + finalLiters, so the meter difference equals the liters
            // dispensed. For example, 40 liters gives readings of 1 and 41. Payment is always
            // ACCOUNT.
            await CompleteFuelOrderDetailedAsync(new CompleteFuelOrderRequest
            {
                OrderNo = orderNo,
                PumpNumber = 1,
                OpeningReading = 1,
                ClosingReading = 1 + finalLiters,
                Liters = finalLiters,
                OdoReading = 1,
                DriverName = "Driver",
                AttendantName = attendantName,
                PaymentMethod = "ACCOUNT",
                PricePerLiter = pricePerLiter,
                SignatureBase64 = signatureBase64
            }, invoiceNumber, false, null);
        }
    }
}
