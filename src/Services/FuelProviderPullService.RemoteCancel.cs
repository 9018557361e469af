/*
 * Marks a locally matched diesel order as cancelled when a fuel provider reports it cancelled
 * remotely. Orders already flagged as cancelled, invoiced or self-invoiced are skipped. Otherwise
 * one transaction sets the cancel flags, lowers the sub's order balance, archives the order and
 * writes an audit entry. After the commit, it increments the caller's result count and logs the
 * provider outcome. Failures roll back and add a message to the result's error list.
 */
using Dapper;
using FluentFTP;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;


namespace Talnomex.Dashboard.Backend.Services;

public partial class FuelProviderPullService : IFuelProviderPullService
{
    /// <summary>
    /// Returns true only when this call cancelled the order and committed. False covers skipped
    /// orders, lost races and failures, and only failures also add to result.Errors.
    /// </summary>
    private async Task<bool> CancelOrderRemotelyAsync(
            System.Data.IDbConnection connection,
            dynamic matchedOrder,
            FuelProviderPullResultDto result,
            string providerKey,
            int apiNo,
            string providerDisplayName,
            string remoteRef,
            string supplierCode,
            string remoteStatus,
            DateTime? cancelDateRaw)
        {
            // matchedOrder is the matched local order row; missing flags count as "N".
            int matchedOrderNo = Convert.ToInt32(matchedOrder.ODERNO);

            // Idempotency: already cancelled/invoiced/self-invoiced in our DB → nothing to do.
            string alreadyCancel = Convert.ToString(matchedOrder.CANCELORDER ?? "N").Trim().ToUpperInvariant();
            string alreadyInv = Convert.ToString(matchedOrder.INVOICED ?? "N").Trim().ToUpperInvariant();
            string alreadySInv = Convert.ToString(matchedOrder.SINVOICED ?? "N").Trim().ToUpperInvariant();
            // Flags are compared after trimming and upper-casing, so " y" counts as set. Null or
            // any other value lets the cancel go ahead.
            if (alreadyCancel == "Y" || alreadyInv == "Y" || alreadySInv == "Y")
            {
                return false;
            }

            // Per-provider cancel date if the supplier gave one, else today. Never NULL.
            DateTime cancelDate = (cancelDateRaw.HasValue && cancelDateRaw.Value.Year > 2000)
                ? cancelDateRaw.Value.Date
                : DateTime.Today;

            // A missing sub code becomes empty, which later skips the balance release.
            string subCode = Convert.ToString(matchedOrder.SUBCODE ?? "").Trim();
            decimal originalOrderAmount = Convert.ToDecimal(matchedOrder.ORDERAMOUNT ?? 0m);
            // Orders with this sub code never have a sub balance reduced.
            bool isOwnFleet = string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase);

            // Every step up to Commit shares this transaction, so a failed update, balance change
            // or audit undoes all of them together.
            using var cancelTran = connection.BeginTransaction();
            try
            {
                // Cancel the DieselTrans row, release the sub's exposure (unless own fleet),
                // archive the paperwork, and audit as APIUSER.
                int updated = await connection.ExecuteAsync(@"
                    UPDATE dieseltrans
                    SET CANCELORDER = 'Y',
                        CANCELBY = 'APIUSER',
                        CANCELDATE = @CancelDate,
                        CANCELTIME = @CancelTime
                    WHERE ODERNO = @OrderNo
                      AND COALESCE(CANCELORDER, 'N') != 'Y'
                      AND COALESCE(INVOICED, 'N') != 'Y'
                      AND COALESCE(SINVOICED, 'N') != 'Y';",
                    new
                    {
                        CancelDate = cancelDate,
                        CancelTime = DateTime.Now.ToString("HH:mm:ss"),
                        OrderNo = matchedOrderNo
                    },
                    transaction: cancelTran);

                // Zero rows means the order was cancelled or invoiced by another path after matchedOrder was
                // read; the WHERE guards re-check the flags inside the transaction, so the balance
                // is never released twice.
                if (updated <= 0)
                {
                    cancelTran.Rollback();
                    return false; // raced with another cancel/invoice path
                }

                // The SQL clamps at zero. For example, a balance of 300 and an order of 500 gives
                // 0, not -200.
                if (!isOwnFleet && !string.IsNullOrWhiteSpace(subCode) && originalOrderAmount > 0)
                {
                    await connection.ExecuteAsync(@"
                        UPDATE subgeneralinfo
                        SET OrderBalance = GREATEST(0, COALESCE(OrderBalance, 0) - @OrderAmount)
                        WHERE CRNumber = @SubCode;",
                        new { OrderAmount = originalOrderAmount, SubCode = subCode },
                        transaction: cancelTran);
                }

                // The reference goes to the audit entry trimmed and cut to 20 characters, and null
                // becomes empty.
                string shortRef = (remoteRef ?? string.Empty).Trim();
                if (shortRef.Length > 20)
                {
                    shortRef = shortRef.Substring(0, 20);
                }

                try
                {
                    // Exceptions from archiving are swallowed, so the cancel still commits without
                    // it.
                    await _dieselInvoicingService.ArchiveDieselOrderToHistAsync(connection, cancelTran, matchedOrderNo, 0);
                }
                catch
                {
                    // Archive is best-effort.
                }

                // Unlike the archive, an audit failure is not caught here, so it reaches the outer
                // catch and rolls back the whole cancel.
                await _dieselInvoicingService.LogDieselSystemAuditAsync(connection, cancelTran, "C", "O",
                    matchedOrderNo, "APIUSER", shortRef, "Y",
                    $"Order #{matchedOrderNo} cancelled remotely on {providerDisplayName} (status: {remoteStatus}).");

                cancelTran.Commit();
                // Counted only after Commit, so rolled-back attempts never add to the total.
                result.CancelledCount++;

                // Written after the commit, outside the transaction. The amount shows with two
                // decimals, so 1250.5 appears as R1250.50.
                await LogProviderPullOutcomeSafeAsync(connection, providerKey, apiNo, matchedOrderNo,
                    remoteRef ?? string.Empty, supplierCode, remoteStatus, null, null, null, null,
                    "REMOTE_CANCELLED", $"Marked cancelled from {providerDisplayName} status '{remoteStatus}' (released R{originalOrderAmount:F2}).");

                return true;
            }
            catch (Exception ex)
            {
                // Rollback errors are ignored so that the original exception's message is the one
                // reported.
                try { cancelTran.Rollback(); } catch { }
                result.Errors.Add($"Order #{matchedOrderNo} ({providerDisplayName}) remote cancel failed: {ex.Message}");
                return false;
            }
        }

}
