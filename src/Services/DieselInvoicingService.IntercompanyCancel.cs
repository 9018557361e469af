/*
 * Cancels one local intercompany diesel order in a single transaction. It flags the order's
 * dieseltrans rows as cancelled, lowers the sub account's order balance, archives the order and
 * writes an audit entry, and commits only when every step succeeds. It returns false with nothing
 * committed when no eligible row changes or any step throws, and it logs the exception instead of
 * rethrowing it.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Utilities;

namespace Talnomex.Dashboard.Backend.Services;

public partial class DieselInvoicingService : IDieselInvoicingService
{
    private async Task<bool> CancelLocalIntercompanyDieselOrderAsync(System.Data.IDbConnection connection, int localOrderNo, string subCode, decimal origOrderAmount, DateTime? cancelDateRaw, string logText)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // A missing date or one before year 2000 falls back to today, so a year-1900 value
            // becomes today's date.
            var cancelDate = cancelDateRaw.HasValue && cancelDateRaw.Value.Year >= 2000 ? cancelDateRaw.Value.Date : DateTime.Today;
            var trimmedSub = (subCode ?? string.Empty).Trim();
            // A blank, "999999" or "0" sub code counts as own fleet, and the sub balance update is
            // skipped for it.
            var isOwnFleet = string.IsNullOrWhiteSpace(trimmedSub) || string.Equals(trimmedSub, "999999", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmedSub, "0", StringComparison.OrdinalIgnoreCase);

            using var cancelTran = connection.BeginTransaction();
            try
            {
                var cancelSql = @"
                    UPDATE dieseltrans
                    SET CANCELORDER = 'Y',
                        CANCELBY = 'APIUSER',
                        CANCELDATE = @CancelDate,
                        CANCELTIME = @CancelTime
                    WHERE ODERNO = @OrderNo
                      AND COALESCE(CANCELORDER, 'N') != 'Y'
                      AND COALESCE(INVOICED, 'N') != 'Y'
                      AND COALESCE(SINVOICED, 'N') != 'Y';";

                // Only rows that are not yet cancelled and not invoiced under either flag are
                // updated, so zero rows means the order is already cancelled, already invoiced or
                // absent.
                var updatedRows = await connection.ExecuteAsync(cancelSql, new
                {
                    CancelDate = cancelDate,
                    CancelTime = DateTime.Now.ToString("HH:mm:ss"),
                    OrderNo = localOrderNo
                }, cancelTran);

                // Rolling back here means the archive and audit steps never run for an order that
                // was not cancelled.
                if (updatedRows <= 0)
                {
                    cancelTran.Rollback();
                    return false;
                }

                // A negative amount clamps to zero, which also skips the balance update.
                var orderAmount = Math.Max(0m, origOrderAmount);

                if (!isOwnFleet && orderAmount > 0m)
                {
                    // GREATEST stops the balance at zero, so a balance of 100 less an amount of
                    // 150 gives 0.
                    await connection.ExecuteAsync(@"
                        UPDATE subgeneralinfo
                        SET OrderBalance = GREATEST(0, COALESCE(OrderBalance, 0) - @OrigAmount)
                        WHERE TRIM(CRNUMBER) = @SubCode;",
                        new { OrigAmount = orderAmount, SubCode = trimmedSub }, cancelTran);
                }

                // Archive and audit share cancelTran, so a failure in either one also undoes the
                // cancel flag and the balance change.
                await ArchiveDieselOrderToHistAsync(connection, cancelTran, localOrderNo, 0);
                await LogDieselSystemAuditAsync(connection, cancelTran, "C", "O", localOrderNo, "APIUSER", "", "Y", logText);
                cancelTran.Commit();
                return true;
            }
            catch (Exception ex)
            {
                try
                {
                    // Rollback errors are swallowed so that the original exception is the one
                    // logged.
                    cancelTran.Rollback();
                }
                catch
                {
                    // ignore rollback errors
                }
                _logger.LogError(ex, "Failed to auto-cancel local intercompany diesel order #{OrderNo}", localOrderNo);
                return false;
            }
        }
}
