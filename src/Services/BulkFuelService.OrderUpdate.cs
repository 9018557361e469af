/*
 * Validates and applies an edit to an existing bulk fuel order inside one MySQL transaction.
 * UpdateOrderAsync checks the requested amounts, locks the order row, refuses cancelled or
 * invoiced orders and requires the chosen depot to be stock-controlled. It then rewrites the order
 * fields, optionally records the new cost price against the depot, commits, and reloads the order
 * to return it. Validation failures come back as unsuccessful results, and exceptions are logged
 * and returned the same way rather than thrown.
 */
using Dapper;
using MySqlConnector;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using FluentFTP;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Caching.Memory;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class BulkFuelService : IBulkFuelService
    {
        public async Task<BulkFuelOperationResult> UpdateOrderAsync(int bulkOrderNo, SaveBulkFuelOrderRequest request, HttpContext httpContext)
        {
            // Zero litres is rejected here, while a zero price passes the next check.
            if (request.OrderLiters <= 0)
            {
                return new BulkFuelOperationResult { Success = false, Message = "Order Liters must be greater than zero." };
            }

            // A price of exactly zero is accepted, but the depot price list is only touched when
            // the price is above zero.
            if (request.OrderPrice < 0)
            {
                return new BulkFuelOperationResult { Success = false, Message = "Cost Price per liter cannot be negative." };
            }

            using var conn = (MySqlConnection)_dbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var tran = await conn.BeginTransactionAsync();

            try
            {
                // FOR UPDATE keeps this row locked until commit or rollback, so two concurrent
                // edits of the same order are applied one after the other.
                var existing = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT * FROM dieselbulkorders WHERE BULKORDERNO = @BulkOrderNo FOR UPDATE;", new { BulkOrderNo = bulkOrderNo }, tran);

                // Early returns inside the try happen before CommitAsync, so nothing from this
                // call is committed.
                if (existing == null)
                {
                    return new BulkFuelOperationResult { Success = false, Message = $"Bulk Fuel Order #{bulkOrderNo} not found." };
                }

                // A null CANCELED flag counts as "N", so only an explicit "Y", in any case, blocks
                // the edit.
                if (string.Equals(Convert.ToString((object)existing.CANCELED ?? "N"), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    return new BulkFuelOperationResult { Success = false, Message = "Cannot edit a cancelled Bulk Fuel Order." };
                }

                if (string.Equals(Convert.ToString((object)existing.INVOICED ?? "N"), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    return new BulkFuelOperationResult { Success = false, Message = "Cannot edit a Bulk Fuel Order that has already been invoiced." };
                }

                // The SQL falls back to prefix 'B' when BULKORDERPREFIX is null or only
                // whitespace.
                var depot = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT DEPOTCODE, DEPOTNAME, COALESCE(CONTROLSTOCK, 'N') AS ControlStock, COALESCE(NULLIF(TRIM(BULKORDERPREFIX), ''), 'B') AS BulkPrefix
                    FROM diesel_depots
                    WHERE DEPOTCODE = @DepotCode
                    LIMIT 1;", new { DepotCode = request.DepotCode }, tran);

                if (depot == null || !string.Equals(Convert.ToString((object)depot.ControlStock)?.Trim(), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    return new BulkFuelOperationResult { Success = false, Message = "Selected depot must be an active stock-controlled depot (CONTROLSTOCK = 'Y')." };
                }

                var userCode = await ResolveDbUserCodeAsync(conn, httpContext, tran);

                var isDelivered = string.Equals(Convert.ToString((object)existing.DELIVERED)?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
                var orderDate = request.OrderDate.Date;
                var deliveryDate = request.RequestedDeliveryDate.Date;
                // Both dates are truncated to midnight first, so an order on the 1st and delivery
                // on the 4th gives 3; a delivery date before the order date gives 0 instead of a
                // negative count.
                var days = Math.Max(0, (int)(deliveryDate - orderDate).TotalDays);
                
                var bulkPrefix = Convert.ToString((object)depot.BulkPrefix ?? "B")?.Trim() ?? "B";
                // Longer prefixes are cut to three characters, for example "BLKX" becomes "BLK".
                if (bulkPrefix.Length > 3) bulkPrefix = bulkPrefix.Substring(0, 3);

                // Delivered orders keep their recorded delivery date and price; for undelivered
                // ones both are reset to follow the new requested date and order price.
                await conn.ExecuteAsync(@"
                    UPDATE dieselbulkorders
                    SET DIESELDEPOT = @DepotCode,
                        CRNUMBER = @SupplierCode,
                        ORDERDATE = @OrderDate,
                        REQUESTEDDELIVERYDATE = @RequestedDeliveryDate,
                        DATEFORDELIVERY = @DateForDelivery,
                        DELIVEREDDATE = CASE WHEN COALESCE(DELIVERED, 'N') = 'Y' THEN DELIVEREDDATE ELSE @RequestedDeliveryDate END,
                        ORDERLITERS = @OrderLiters,
                        ORDERPRICE = @OrderPrice,
                        DELIVEREDPRICE = CASE WHEN COALESCE(DELIVERED, 'N') = 'Y' THEN DELIVEREDPRICE ELSE @OrderPrice END,
                        BULKPREFIX = @BulkPrefix,
                        REMARKS = @Remarks
                    WHERE BULKORDERNO = @BulkOrderNo;",
                    new
                    {
                        DepotCode = request.DepotCode,
                        SupplierCode = request.SupplierCode.Trim(),
                        OrderDate = orderDate,
                        RequestedDeliveryDate = deliveryDate,
                        DateForDelivery = days,
                        OrderLiters = Math.Round(request.OrderLiters, 3),
                        OrderPrice = Math.Round(request.OrderPrice, 3),
                        BulkPrefix = bulkPrefix,
                        Remarks = (request.Remarks ?? string.Empty).Trim(),
                        BulkOrderNo = bulkOrderNo
                    }, tran);

                if (request.UpdateDepotPriceList && request.OrderPrice > 0)
                {
                    // Runs on the same transaction, so the price upsert and the order update are
                    // committed or rolled back together.
                    await UpsertDepotCostPriceAsync(conn, tran, request.DepotCode, orderDate, request.OrderPrice, userCode);
                }

                await tran.CommitAsync();

                // Read after commit without a transaction; if it returns null the message falls
                // back to the plain order number.
                var updated = await GetOrderByIdInternalAsync(conn, null, bulkOrderNo);
                return new BulkFuelOperationResult
                {
                    Success = true,
                    Message = $"Bulk Fuel Order {updated?.FormattedOrderNo ?? bulkOrderNo.ToString()} updated successfully.",
                    BulkOrderNo = bulkOrderNo,
                    Order = updated
                };
            }
            catch (Exception ex)
            {
                // Rolls back the uncommitted update and price upsert; the caller sees the
                // exception text appended to the failure message.
                await tran.RollbackAsync();
                _logger.LogError(ex, "Error updating Bulk Fuel Order #{BulkOrderNo}", bulkOrderNo);
                return new BulkFuelOperationResult { Success = false, Message = "Failed to update Bulk Fuel Order: " + ex.Message };
            }
        }
    }
}
