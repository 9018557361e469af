/*
 * Cancels a bulk fuel order inside one database transaction and reverses the stock it added if it
 * had been delivered. The order row is locked and checked first. Delivered litres are then
 * subtracted from depot stock, either per tank or as one total, and the order's tank and stock
 * rows are deleted. The order is then flagged as cancelled and an audit entry is written. The
 * order is read back after commit, and any exception rolls everything back and becomes a failed
 * result.
 */
using System.Security.Claims;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

public partial class BulkFuelService : IBulkFuelService
{
    public async Task<BulkFuelOperationResult> CancelOrderAsync(int bulkOrderNo, CancelBulkFuelOrderRequest request, HttpContext httpContext)
    {
        using var conn = (MySqlConnection)_dbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var tran = await conn.BeginTransactionAsync();
        try
        {
            // FOR UPDATE locks the order row until commit or rollback, so a concurrent cancel or
            // invoice on the same order waits instead of acting on stale flags.
            dynamic? existing = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT * FROM dieselbulkorders WHERE BULKORDERNO = @BulkOrderNo FOR UPDATE;", new { BulkOrderNo = bulkOrderNo }, transaction: tran);
            if (existing == null) return new BulkFuelOperationResult { Success = false, Message = $"Bulk Fuel Order #{bulkOrderNo} not found." };

            // A null flag counts as "N", and the comparison ignores case, so "y" also blocks a
            // second cancellation.
            if (string.Equals(Convert.ToString(existing.CANCELED) ?? "N", "Y", StringComparison.OrdinalIgnoreCase))
                return new BulkFuelOperationResult { Success = false, Message = "This Bulk Fuel Order is already cancelled." };
            if (string.Equals(Convert.ToString(existing.INVOICED) ?? "N", "Y", StringComparison.OrdinalIgnoreCase))
                return new BulkFuelOperationResult { Success = false, Message = "Cannot cancel a Bulk Fuel Order that has already been invoiced." };

            // A null depot becomes 0, and the stock updates below then target depot code 0.
            int depotCode = Convert.ToInt32(existing.DIESELDEPOT ?? 0);
            bool wasDelivered = string.Equals(Convert.ToString(existing.DELIVERED) ?? "N", "Y", StringComparison.OrdinalIgnoreCase);

            // Only delivered orders touched stock; an undelivered order just gets the cancel flag.
            if (wasDelivered)
            {
                IEnumerable<dynamic> tanksQ = await conn.QueryAsync<dynamic>(
                    @"SELECT TANKNO, COALESCE(DELIVEREDLITERS, 0) AS DeliveredLiters
                        FROM dieselbulkorderstanks
                        WHERE BULKDIESELORDER = @BulkOrderNo;", new { BulkOrderNo = bulkOrderNo }, transaction: tran);
                List<dynamic> tanks = tanksQ.ToList();
                if (tanks.Count > 0)
                {
                    foreach (dynamic t in tanks)
                    {
                        // Each tank's delivered litres come back off that tank's stock. For
                        // example, 500 litres against stock of 1200 leaves 700, and a null stock
                        // is treated as 0, giving -500.
                        await conn.ExecuteAsync(@"
                                UPDATE dieselstock
                                SET DELIVEREDSTOCK = COALESCE(DELIVEREDSTOCK, 0) - @Liters
                                WHERE DEPOTCODE = @DepotCode AND TANKNO = @TankNo;",
                            new { Liters = Convert.ToDecimal(t.DeliveredLiters), DepotCode = depotCode, TankNo = Convert.ToInt32(t.TANKNO) },
                            transaction: tran);
                    }
                }
                else
                {
                    // Fallback when no per-tank rows exist: the order header's delivered total is
                    // used instead.
                    decimal total = Convert.ToDecimal(existing.TOTALLITERSDELV ?? 0m);
                    if (total > 0m)
                    {
                        // No tank rows: take the litres from the depot's tank with the lowest TANKNO.
                        await conn.ExecuteAsync(@"
                                UPDATE dieselstock
                                SET DELIVEREDSTOCK = COALESCE(DELIVEREDSTOCK, 0) - @Liters
                                WHERE DEPOTCODE = @DepotCode
                                ORDER BY TANKNO ASC
                                LIMIT 1;",
                            new { Liters = total, DepotCode = depotCode }, transaction: tran);
                    }
                }

                // The tank and stock-movement rows are removed after the reversal, so the same
                // litres cannot be subtracted again.
                await conn.ExecuteAsync(@"DELETE FROM dieselbulkorderstanks WHERE BULKDIESELORDER = @BulkOrderNo;",
                    new { BulkOrderNo = bulkOrderNo }, transaction: tran);
                await conn.ExecuteAsync(@"DELETE FROM bulkdieselstock WHERE ORDERNO = @BulkOrderNo AND DEPOTCODE = @DepotCode;",
                    new { BulkOrderNo = bulkOrderNo, DepotCode = depotCode }, transaction: tran);
            }

            string userCode = await ResolveDbUserCodeAsync(conn, httpContext, tran);
            // A blank reason becomes a default. Otherwise it is trimmed and cut to 100 characters
            // to fit the stored column.
            string reason = string.IsNullOrWhiteSpace(request.CancelReason) ? "Cancelled by user" : request.CancelReason.Trim();
            if (reason.Length > 100) reason = reason.Substring(0, 100);

            await conn.ExecuteAsync(@"
                    UPDATE dieselbulkorders
                    SET CANCELED = 'Y',
                        CANCELDATE = CURDATE(),
                        CANCELUSER = @UserCode,
                        CANCELREASON = @Reason
                    WHERE BULKORDERNO = @BulkOrderNo;",
                new { UserCode = userCode, Reason = reason, BulkOrderNo = bulkOrderNo }, transaction: tran);

            // The audit row is written with the same transaction, so it is committed or rolled
            // back together with the cancellation.
            await _dieselInvoicingService.LogDieselSystemAuditAsync(
                conn, tran, tranType: "C", processType: "B", orderNo: bulkOrderNo,
                userCode: userCode, invoiceNo: "", tranSuccess: "Y",
                logText: $"Cancelled Bulk Fuel Order #{bulkOrderNo}: {reason}");

            await tran.CommitAsync();
            // This read runs after commit, so no transaction is passed.
            var order = await GetOrderByIdInternalAsync(conn, null, bulkOrderNo);
            return new BulkFuelOperationResult { Success = true, Message = $"Bulk Fuel Order #{bulkOrderNo} has been cancelled.", BulkOrderNo = bulkOrderNo, Order = order };
        }
        catch (Exception ex)
        {
            // Rolling back undoes every stock change, delete and flag made so far, and the
            // exception text is returned to the caller.
            await tran.RollbackAsync();
            _logger.LogError(ex, "Error cancelling Bulk Fuel Order #{BulkOrderNo}", bulkOrderNo);
            return new BulkFuelOperationResult { Success = false, Message = "Failed to cancel Bulk Fuel Order: " + ex.Message };
        }
    }
}
