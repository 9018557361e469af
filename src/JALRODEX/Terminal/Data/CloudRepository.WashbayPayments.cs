/*
 * Fetches recent payment rows from truckstop_shift_payments for one depot, or all depots, and maps
 * each onto WashbayDepotPayment through Dapper column aliases. The schema step runs on the same
 * connection before the query, and a flag can limit results to rows not yet cashed up.
 */
using MySqlConnector;
using Dapper;
using Microsoft.Extensions.Options;
using JALRODEX.Terminal.Core.Models;
using Microsoft.Extensions.Caching.Memory;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        public async Task<List<WashbayDepotPayment>> GetWashbayDepotPaymentsAsync(int? depotCode = null, bool uncashedOnly = false)
        {
            using var conn = CreateConnection();
            // Awaited before the SELECT on the same connection, so the query runs only after this
            // step completes.
            await EnsureWashbayAuthorizedSchemaAsync(conn);

            // A null argument falls back to the configured depot, while an explicit 0 matches
            // every depot in the WHERE clause.
            var effectiveDepot = depotCode ?? _settings.DepotCode;
            var sql = @"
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
            WHERE (@DepotCode = 0 OR depotcode = @DepotCode)";

            if (uncashedOnly)
            {
                // A NULL cashed_up counts as 'N', so rows never flagged are treated as uncashed.
                sql += " AND COALESCE(cashed_up, 'N') = 'N'";
            }

            // Newest ids come first and only 200 are returned, so older uncashed payments beyond
            // that are left out.
            sql += " ORDER BY id DESC LIMIT 200;";

            // TenderedAmount falls back to PaidAmount, then 0, when tendered_amount is NULL.
            var rows = await conn.QueryAsync<WashbayDepotPayment>(sql, new { DepotCode = effectiveDepot });
            return rows.ToList();
        }
    }
}
