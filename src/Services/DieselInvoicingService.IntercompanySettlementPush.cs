/*
 * Writes an invoice settlement for one diesel order through a caller-supplied connection. It
 * stamps the remote order with the invoice number, upserts a disbursement row and a toll breakdown
 * row for delivery slot 1, and then records the invoice on subcontractor rows built from the local
 * order's diesel transport lines. The four statements run in a fixed order on the same connection,
 * and whether they commit together depends on that connection. Small helpers sit alongside: a
 * culture-independent decimal formatter, a holder for per-run sync diagnostics, and a
 * case-insensitive dictionary lookup with a fallback.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselInvoicingService : IDieselInvoicingService
    {
        /// <summary>
        /// Static, so one cache is shared by every instance and thread; database-name keys match
        /// regardless of case.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _histColListsByDb = new(StringComparer.OrdinalIgnoreCase);


        private async Task PushIntercompanyInvoiceSettlementAsync(
            IDbConnection connection,
            int localOrderNo,
            int remoteOrderNo,
            string invoiceNo,
            decimal liters,
            decimal amount,
            decimal unitPrice,
            string user)
        {
            // The status is only filled when it is null or empty; an existing value such as 'PAID'
            // is kept, while '' becomes the invoice status.
            var remoteUpdateSql = @"
                UPDATE ORDERS
                SET
                    TRUXINVOICENO = @InvoiceNo,
                    STATUS = COALESCE(NULLIF(STATUS, ''), @DefaultStatus),
                    UPDATE_USER = @User,
                    UPDATE_DATE = CURRENT_TIMESTAMP
                WHERE ORDERNO = @RemoteOrderNo";

            // The upsert lets a rerun for the same order and slot overwrite quantity, rate and
            // invoice instead of failing on the key; an empty incoming status keeps the stored
            // one.
            var remoteDisbursementSql = @"
                INSERT INTO ORDERS_DISBS
                    (ORDERNO, DELIVERYNO, TRANSPORTNO, QUANTITY_ORDERED, RATE, INVOICENO, STATUS, USER, DATE)
                VALUES
                    (@RemoteOrderNo, @SlotNo, @SlotNo, @Liters, @UnitPrice, @InvoiceNo, @Status, @User, CURRENT_TIMESTAMP)
                ON DUPLICATE KEY UPDATE
                    QUANTITY_ORDERED = VALUES(QUANTITY_ORDERED),
                    RATE = VALUES(RATE),
                    INVOICENO = VALUES(INVOICENO),
                    STATUS = COALESCE(NULLIF(VALUES(STATUS), ''), ORDERS_DISBS.STATUS),
                    USER = VALUES(USER),
                    DATE = CURRENT_TIMESTAMP";

            // INSERT ... SELECT writes one row per DIESEL transport line of the local order, keyed
            // by that line's TRUXORDERNO rather than remoteOrderNo; when no such lines exist,
            // nothing is written.
            var remoteSubcontractorSql = @"
                INSERT INTO ORDERS_SUBCONTRACTORS
                    (ORDERNO, SUBCODE, INVOICENO, STATUS, INVOICED_QTY, INVOICED_AMT, USER, DATE)
                SELECT
                    TRUXORDERNO, RECIEVERCODE, @InvoiceNo, @IndusInvoiceStatus, @Liters, @Amount, @User, CURRENT_TIMESTAMP
                FROM ORDERS_TRANSPORT
                WHERE ORDERNO = @LocalOrderNo
                  AND COMMODITY = 'DIESEL'
                ON DUPLICATE KEY UPDATE
                    INVOICENO = VALUES(INVOICENO),
                    STATUS = VALUES(STATUS),
                    INVOICED_QTY = VALUES(INVOICED_QTY),
                    INVOICED_AMT = VALUES(INVOICED_AMT),
                    USER = VALUES(USER),
                    DATE = CURRENT_TIMESTAMP";

            // The toll number is fixed at 1, both invoice columns get the same invoice number, and
            // the literal 'VOUCHERED' status overwrites any stored status on a duplicate.
            var remoteDisbursementBreakdownSql = @"
                INSERT INTO ORDERS_DISBS_TOLL
                    (ORDERNO, DELIVERYNO, TOLLNO, QUANTITY, RATE, INVOICENO, PAIDINVOICENO, STATUS, USER, DATE)
                VALUES
                    (@RemoteOrderNo, @SlotNo, 1, @Liters, @UnitPrice, @InvoiceNo, @InvoiceNo, 'VOUCHERED', @User, CURRENT_TIMESTAMP)
                ON DUPLICATE KEY UPDATE
                    QUANTITY = VALUES(QUANTITY),
                    RATE = VALUES(RATE),
                    INVOICENO = VALUES(INVOICENO),
                    STATUS = VALUES(STATUS),
                    USER = VALUES(USER),
                    DATE = CURRENT_TIMESTAMP";


            // The order header is stamped first, then the slot-1 disbursement and its breakdown,
            // and the subcontractor rows last.
            await connection.ExecuteAsync(
                remoteUpdateSql,
                new
                {
                    RemoteOrderNo = remoteOrderNo,
                    InvoiceNo = invoiceNo,
                    DefaultStatus = DieselVoucherStatusResolver.InvoiceStatus,
                    User = user
                });

            await connection.ExecuteAsync(
                remoteDisbursementSql,
                new
                {
                    RemoteOrderNo = remoteOrderNo,
                    SlotNo = 1,
                    Liters = liters,
                    UnitPrice = unitPrice,
                    InvoiceNo = invoiceNo,
                    Status = DieselVoucherStatusResolver.InvoiceStatus,
                    User = user
                });

            await connection.ExecuteAsync(
                remoteDisbursementBreakdownSql,
                new
                {
                    RemoteOrderNo = remoteOrderNo,
                    SlotNo = 1,
                    Liters = liters,
                    UnitPrice = unitPrice,
                    InvoiceNo = invoiceNo,
                    User = user
                });

            // This is the only statement keyed by the local order number, because its rows come
            // from the local transport table.
            await connection.ExecuteAsync(
                remoteSubcontractorSql,
                new
                {
                    LocalOrderNo = localOrderNo,
                    InvoiceNo = invoiceNo,
                    IndusInvoiceStatus = DieselVoucherStatusResolver.IndusInvoiceStatus,
                    Liters = liters,
                    Amount = amount,
                    User = user
                });
        }


        private static string FormatDieselDecimal(decimal val)
        {
            // The invariant culture fixes ',' grouping and '.' decimals, with 2 to 4 decimals:
            // 1234.5 gives "1,234.50" and 1234.56789 gives "1,234.5679".
            return val.ToString("#,##0.00##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Collects errors, the pending count and the partner label that one sync run gathers for
        /// reporting.
        /// </summary>
        private sealed class SyncRunDiagnostics
        {
            public List<string> Errors { get; } = new();
            public int PendingCount { get; set; }
            public string? PartnerLabel { get; set; }
        }


        // Resolve a value from a case-insensitive column→value dictionary, falling
        // back to a default when the column is missing or empty.
        private static string GetValue(IDictionary<string, object>? dict, string key, string fallback)
        {
            if (dict == null) return fallback;
            // Scans every key rather than using the dictionary's own lookup, because that lookup
            // may be case-sensitive. The first key that matches regardless of case decides the
            // result, even when its value is blank.
            foreach (var kvp in dict)
            {
                if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    var v = kvp.Value?.ToString();
                    // A whitespace-only value falls back too; any other value is returned trimmed.
                    return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();
                }
            }

            return fallback;
        }

    }
}
