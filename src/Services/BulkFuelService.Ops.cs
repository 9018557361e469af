/*
 * Records the delivery of a bulk fuel order inside one database transaction. It validates the
 * request, locks the order row and rejects cancelled or invoiced orders. If the order was already
 * delivered, it subtracts the earlier per-tank liters from dieselstock and deletes the earlier
 * breakdown rows, so a recapture replaces the old figures rather than adding to them. It then
 * makes sure the depot has a stock tank, turns the request into per-tank allocations, marks the
 * order header as delivered, and for each allocation writes the order-tank breakdown, the bulk
 * stock register row and an increase to that tank's delivered stock. After the commit it reloads
 * the order, writes a second audit entry and returns the result, while an exception returns its
 * message instead.
 */
using System.Data;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models.BulkFuel;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class BulkFuelService
    {
        // 1. Capture Delivery
        public async Task<BulkFuelOperationResult> CaptureDeliveryAsync(int bulkOrderNo, CaptureBulkDeliveryRequest request, Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            // The request is checked before any connection is opened, so invalid input costs no
            // database work; each failed check returns a result with Success false instead of
            // throwing.
            if (string.IsNullOrWhiteSpace(request.DeliveryNumber))
            {
                return new BulkFuelOperationResult { Success = false, Message = "Delivery Note / Docket Number is required." };
            }
            if (request.DeliveredLiters <= 0)
            {
                return new BulkFuelOperationResult { Success = false, Message = "Delivered Liters must be greater than zero." };
            }
            if (request.DeliveredPrice < 0)
            {
                return new BulkFuelOperationResult { Success = false, Message = "Delivered Cost Price cannot be negative." };
            }

            // The cast requires the factory to hand back a MySqlConnection, since the async open
            // and transaction calls below are made on that type.
            using var conn = (MySqlConnection)_dbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            // Every statement after this passes tran, so the header update, tank inserts and stock
            // changes are committed or rolled back together.
            using var tran = await conn.BeginTransactionAsync();

            try
            {
                // 1. Fetch order and lock record
                const string orderSql = @"
                    SELECT * FROM dieselbulkorders WHERE BULKORDERNO = @BulkOrderNo FOR UPDATE;";
                // FOR UPDATE locks the order row until commit or rollback, so two captures of the
                // same order run one after the other and the second sees the DELIVERED flag the
                // first one set.
                var orderRow = await conn.QueryFirstOrDefaultAsync(orderSql, new { BulkOrderNo = bulkOrderNo }, tran);
                // The early returns below leave the transaction uncommitted; the using
                // declarations then dispose it together with the connection.
                if (orderRow == null)
                {
                    return new BulkFuelOperationResult { Success = false, Message = $"Bulk Fuel Order #{bulkOrderNo} not found." };
                }

                // Check if cancelled
                if (string.Equals(Convert.ToString(orderRow.CANCELED ?? "N"), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    return new BulkFuelOperationResult { Success = false, Message = "Cannot capture delivery for a cancelled Bulk Fuel Order." };
                }

                // Check if already invoiced
                if (string.Equals(Convert.ToString(orderRow.INVOICED ?? "N"), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    return new BulkFuelOperationResult { Success = false, Message = "Cannot modify delivery for a Bulk Fuel Order that has already been invoiced." };
                }

                // A null depot column becomes 0, and that value is then used for every tank
                // lookup, insert and stock update below.
                int depotCode = Convert.ToInt32(orderRow.DIESELDEPOT ?? 0);

                // Check if previously delivered to roll back existing bulk stock entries
                bool previouslyDelivered = string.Equals(Convert.ToString(orderRow.DELIVERED ?? "N"), "Y", StringComparison.OrdinalIgnoreCase);
                // On a recapture each tank's earlier liters are taken off DELIVEREDSTOCK before
                // the rows are deleted. Example: an earlier 500 L into tank 2 followed by a new
                // 450 L into tank 2 gives −500 then +450, so the net change is −50 rather than
                // +450.
                if (previouslyDelivered)
                {
                    // Rollback previous bulk allocations in dieselstock
                    const string prevAllocSql = @"
                        SELECT TANKNO, COALESCE(DELIVEREDLITERS, 0) AS DeliveredLiters
                        FROM dieselbulkorderstanks
                        WHERE BULKDIESELORDER = @BulkOrderNo;";
                    var prevAllocs = await conn.QueryAsync(prevAllocSql, new { BulkOrderNo = bulkOrderNo }, tran);
                    foreach (var pa in prevAllocs.ToList())
                    {
                        const string restoreStockSql = @"
                            UPDATE dieselstock
                            SET DELIVEREDSTOCK = COALESCE(DELIVEREDSTOCK, 0) - @Liters
                            WHERE DEPOTCODE = @DepotCode AND TANKNO = @TankNo;";
                        await conn.ExecuteAsync(restoreStockSql, new
                        {
                            Liters = Convert.ToDecimal(pa.DeliveredLiters),
                            DepotCode = depotCode,
                            TankNo = Convert.ToInt32(pa.TANKNO)
                        }, tran);
                    }

                    // Delete existing bulk allocations
                    await conn.ExecuteAsync("DELETE FROM dieselbulkorderstanks WHERE BULKDIESELORDER = @BulkOrderNo;", new { BulkOrderNo = bulkOrderNo }, tran);
                    // Both breakdown tables are cleared for this order, so the upserts in the loop
                    // start from no existing rows.
                    await conn.ExecuteAsync("DELETE FROM bulkdieselstock WHERE ORDERNO = @BulkOrderNo AND DEPOTCODE = @DepotCode;", new { BulkOrderNo = bulkOrderNo, DepotCode = depotCode }, tran);
                }

                // 2. Resolve Stock Tank
                // Check if dieselstock has any tanks for this DepotCode (anchored to existing tanks only)
                const string existingTanksSql = @"
                    SELECT TANKNO FROM dieselstock WHERE DEPOTCODE = @DepotCode ORDER BY TANKNO ASC;";
                // Ascending order makes First() in the fallback below pick the lowest-numbered
                // tank.
                var existingTanksQuery = await conn.QueryAsync<int>(existingTanksSql, new { DepotCode = depotCode }, tran);
                var existingTanks = existingTanksQuery.ToList();

                // If absolutely zero tanks exist, create a default Bulk Main Tank Stock Tank in dieselstock
                if (existingTanks.Count == 0)
                {
                    // A depot with no tanks gets tank 1 with zero stock, and 1 is added to the
                    // in-memory list so the fallback allocation has a tank to target.
                    await conn.ExecuteAsync(@"
                        INSERT INTO dieselstock (
                            TANKNO, DEPOTCODE, TANKNAME, TANKSIZE, SUSPENDED,
                            OPENINGSTOCK, DELIVEREDSTOCK, ORDEREDSTOCK, PURCHASESTOCK, SALESTOCK, OWNSTOCK
                        ) VALUES (
                            1, @DepotCode, 'Main Bulk Tank 1', 46000.000, 'N',
                            0.000, 0.000, 0.000, 0.000, 0.000, 0.000
                        );", new { DepotCode = depotCode }, tran);
                    existingTanks.Add(1);
                }

                // 3. Process Truck Tank Allocations
                var allocations = new List<TankDeliveryInputDto>();
                // Only lines with positive liters are kept, and repeated tank numbers are merged
                // by summing them. Example: tank 1 at 200, tank 1 at 300.5 and tank 2 at 0 become
                // one allocation of tank 1 at 500.5. Without any positive line, the whole
                // DeliveredLiters goes to the lowest existing tank.
                if (request.TankAllocations != null && request.TankAllocations.Any(t => t.Liters > 0))
                {
                    // Filter, group by TankNo, and sum the liters
                    allocations = request.TankAllocations
                        .Where(t => t.Liters > 0)
                        .GroupBy(t => t.TankNo)
                        .Select(g => new TankDeliveryInputDto
                        {
                            TankNo = g.Key,
                            Liters = Math.Round(g.Sum(x => x.Liters), 3)
                        })
                        .ToList();
                }
                else
                {
                    // Default fallback to first existing tank if no allocations passed
                    allocations.Add(new TankDeliveryInputDto
                    {
                        TankNo = existingTanks.First(),
                        Liters = Math.Round(request.DeliveredLiters, 3)
                    });
                }

                // This sum is rounded to three decimals, matching the rounding used for each
                // allocation.
                decimal totalAllocatedLiters = Math.Round(allocations.Sum(a => a.Liters), 3);
                // When allocations are supplied, the header total is their sum and
                // request.DeliveredLiters is ignored. Example: DeliveredLiters 1000 with
                // allocations summing 980.25 stores 980.25.
                decimal finalDeliveredLiters = (request.TankAllocations != null && request.TankAllocations.Any(t => t.Liters > 0)) 
                    ? totalAllocatedLiters 
                    : Math.Round(request.DeliveredLiters, 3);

                // 4. Update Header (dieselbulkorders) Purchase Order
                string userCode = await ResolveDbUserCodeAsync(conn, httpContext, tran);
                // The trimmed number is cut to 25 characters, and the same text is then stored,
                // written to both audit entries and returned in the message.
                string cleanDelvNo = request.DeliveryNumber.Trim();
                if (cleanDelvNo.Length > 25)
                {
                    cleanDelvNo = cleanDelvNo.Substring(0, 25);
                }

                // Only the date part of DeliveredDate is stored, the price is rounded to three
                // decimals, and an empty or whitespace-only Remarks keeps the existing REMARKS.
                const string updateOrderSql = @"
                    UPDATE dieselbulkorders
                    SET DELIVERED = 'Y',
                        DELIVEREDDATE = @DeliveredDate,
                        DELIVEREDUSER = @DeliveredUser,
                        DELIVERYNUMBER = @DeliveryNumber,
                        TOTALLITERSDELV = @DeliveredLiters,
                        DELIVEREDPRICE = @DeliveredPrice,
                        REMARKS = CASE WHEN @Remarks != '' THEN @Remarks ELSE REMARKS END
                    WHERE BULKORDERNO = @BulkOrderNo;";
                
                await conn.ExecuteAsync(updateOrderSql, new
                {
                    DeliveredDate = request.DeliveredDate.Date,
                    DeliveredUser = userCode,
                    DeliveryNumber = cleanDelvNo,
                    DeliveredLiters = finalDeliveredLiters,
                    DeliveredPrice = Math.Round(request.DeliveredPrice, 3),
                    Remarks = (request.Remarks ?? string.Empty).Trim(),
                    BulkOrderNo = bulkOrderNo
                }, tran);

                // 5. Save Multi-Tank Allocations & Update Stocks
                foreach (var alloc in allocations)
                {
                    // For each allocation this runs a tank existence check, two upserts and a
                    // stock increase. The upserts set liters instead of adding to them, and since
                    // rows were cleared above and allocations are grouped by tank, each key is
                    // written once per call.
                    int tankExists = await conn.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(*) FROM dieselstock WHERE DEPOTCODE = @DepotCode AND TANKNO = @TankNo;",
                        new { DepotCode = depotCode, TankNo = alloc.TankNo }, tran);

                    // A tank named in the request but missing from dieselstock is created here;
                    // without it, the stock UPDATE further down would match no row and the liters
                    // would never reach DELIVEREDSTOCK.
                    if (tankExists == 0)
                    {
                        // A created tank gets a name built from its number, the same fixed size as
                        // the default tank and zero stock, so the later increase becomes its whole
                        // delivered stock.
                        await conn.ExecuteAsync(@"
                            INSERT INTO dieselstock (
                                TANKNO, DEPOTCODE, TANKNAME, TANKSIZE, SUSPENDED,
                                OPENINGSTOCK, DELIVEREDSTOCK, ORDEREDSTOCK, PURCHASESTOCK, SALESTOCK, OWNSTOCK
                            ) VALUES (
                                @TankNo, @DepotCode, CONCAT('Tank ', @TankNo), 46000.000, 'N',
                                0.000, 0.000, 0.000, 0.000, 0.000, 0.000
                            );", new { TankNo = alloc.TankNo, DepotCode = depotCode }, tran);
                    }

                    // Upsert into dieselbulkorderstanks (Purchase multi-tank breakdown)
                    await conn.ExecuteAsync(@"
                        INSERT INTO dieselbulkorderstanks (BULKDIESELORDER, TANKNO, DELIVEREDLITERS, INVOICEDLITERS)
                        VALUES (@BulkOrderNo, @TankNo, @Liters, 0.000)
                        ON DUPLICATE KEY UPDATE DELIVEREDLITERS = @Liters;", new
                    {
                        BulkOrderNo = bulkOrderNo,
                        TankNo = alloc.TankNo,
                        Liters = alloc.Liters
                    }, tran);

                    // Upsert into bulkdieselstock (Perpetual bulk stock register)
                    await conn.ExecuteAsync(@"
                        INSERT INTO bulkdieselstock (ORDERNO, DEPOTCODE, TANKNO, LITERS)
                        VALUES (@BulkOrderNo, @DepotCode, @TankNo, @Liters)
                        ON DUPLICATE KEY UPDATE LITERS = @Liters;", new
                    {
                        BulkOrderNo = bulkOrderNo,
                        DepotCode = depotCode,
                        TankNo = alloc.TankNo,
                        Liters = alloc.Liters
                    }, tran);

                    // Update Main Stock (dieselstock) - Add directly to DELIVEREDSTOCK!
                    await conn.ExecuteAsync(@"
                        UPDATE dieselstock
                        SET DELIVEREDSTOCK = COALESCE(DELIVEREDSTOCK, 0) + @Liters
                        WHERE DEPOTCODE = @DepotCode AND TANKNO = @TankNo;", new
                    {
                        Liters = alloc.Liters,
                        DepotCode = depotCode,
                        TankNo = alloc.TankNo
                    }, tran);
                }

                // 6. Audit Log for Delivery
                await _dieselInvoicingService.LogDieselSystemAuditAsync(
                    conn, tran, "D", "B", bulkOrderNo, userCode, cleanDelvNo, "Y",
                    $"Captured Bulk Fuel Delivery Note #{cleanDelvNo} for Order #{bulkOrderNo}: {finalDeliveredLiters:N3} L @ R {request.DeliveredPrice:N3}/L");

                // Commit transaction before fetching the updated order
                await tran.CommitAsync();

                // Fetch updated order
                var updatedOrder = await GetOrderByIdInternalAsync(conn, null, bulkOrderNo);

                // Audit Service (Now running outside of transaction scope)
                if (httpContext != null)
                {
                    // This runs only after the commit and only when httpContext is present. The
                    // order is reloaded with a null transaction, and updatedOrder?. still lets the
                    // entry be written if that reload returns nothing.
                    _auditService.LogAsync(
                        entityName: "BulkFuelOrder",
                        entityId: bulkOrderNo.ToString(),
                        action: "CAPTURE_DELIVERY",
                        httpContext: httpContext,
                        null,
                        null,
                        $"Captured Delivery Note #{cleanDelvNo} on Bulk Order {updatedOrder?.FormattedOrderNo}: {finalDeliveredLiters:N3} L @ R {request.DeliveredPrice:N3}",
                        userCode,
                        userCode);
                }

                // Order holds the reloaded order, which can be null if the reload finds no row.
                return new BulkFuelOperationResult
                {
                    Success = true,
                    Message = $"Delivery Note #{cleanDelvNo} ({finalDeliveredLiters:N3} L) captured successfully.",
                    BulkOrderNo = bulkOrderNo,
                    Order = updatedOrder
                };
            }
            catch (Exception ex)
            {
                // For a failure before the commit, this undoes every deletion, tank insert, header
                // change and stock change made since BeginTransactionAsync.
                await tran.RollbackAsync();
                // BulkOrderNo is passed as a structured logging property rather than being
                // formatted into the message text.
                _logger.LogError(ex, "Error capturing delivery for Bulk Fuel Order #{BulkOrderNo}", bulkOrderNo);
                // The exception message goes back to the caller in the result, so callers see
                // Success false instead of an exception.
                return new BulkFuelOperationResult { Success = false, Message = "Failed to capture delivery note: " + ex.Message };
            }
        }
    }
}
