/*
 * Creates a bulk fuel purchase order inside one database transaction on a newly opened MySQL
 * connection. Request fields are checked first, then the depot (it must exist and have stock
 * control 'Y') and the supplier. The depot's bulk prefix is read and cut to at most three
 * characters. The order row is inserted as undelivered and uninvoiced, and its auto-increment
 * number feeds the optional depot cost-price upsert and the diesel system audit entry, which share
 * the same connection and transaction. After commit the row is reloaded and a central audit call
 * is started without being awaited.
 */
using System.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Bulk Fuel Order Management — create-only domain service.
/// Validates depot + supplier, resolves the logged-in user's DB code,
/// takes the depot's BULKPREFIX snapshot, inserts a new order row in
/// Pending state, optionally upserts depot_price_list COSTPRICE, and writes a system audit
/// entry via IDieselInvoicingService.LogDieselSystemAuditAsync.
/// </summary>
public partial class BulkFuelService : IBulkFuelService
{
    /// <summary>
    /// Validation failures come back as a failed result, not an exception. The checks before any
    /// connection is opened reject a nonpositive depot code, a blank supplier code, zero or
    /// negative liters and a negative price. A zero price is accepted and only skips the price-list
    /// upsert later.
    /// </summary>
    public async Task<BulkFuelOperationResult> CreateOrderAsync(SaveBulkFuelOrderRequest request, HttpContext httpContext)
    {
        if (request.DepotCode <= 0)
        {
            return new BulkFuelOperationResult { Success = false, Message = "Please select a valid stock-controlled Fuel Depot." };
        }
        if (string.IsNullOrWhiteSpace(request.SupplierCode))
        {
            return new BulkFuelOperationResult { Success = false, Message = "Please select a Diesel Supplier." };
        }
        if (request.OrderLiters <= 0m)
        {
            return new BulkFuelOperationResult { Success = false, Message = "Order Liters must be greater than zero." };
        }
        if (request.OrderPrice < 0m)
        {
            return new BulkFuelOperationResult { Success = false, Message = "Cost Price per liter cannot be negative." };
        }

        // The cast assumes the factory returns a MySqlConnector connection. Every early return
        // inside the try happens before the first write and never commits, so nothing is stored on
        // those paths.
        using var conn = (MySqlConnection)_dbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        using var tran = await conn.BeginTransactionAsync();
        try
        {
            // 1) Depot validation — must exist AND have CONTROLSTOCK = 'Y'
            const string depotSql = @"
                    SELECT DEPOTCODE, DEPOTNAME, COALESCE(CONTROLSTOCK, 'N') AS ControlStock, COALESCE(NULLIF(TRIM(BULKORDERPREFIX), ''), 'B') AS BulkPrefix
                    FROM diesel_depots
                    WHERE DEPOTCODE = @DepotCode
                    LIMIT 1;";

            // The row is dynamic. The SQL already turns a null CONTROLSTOCK into 'N' and a null or
            // blank BULKORDERPREFIX into 'B', so the C# fallbacks below only matter if a column
            // still comes back null.
            var depot = await conn.QueryFirstOrDefaultAsync(depotSql, new { DepotCode = request.DepotCode }, transaction: tran);
            if (depot is null)
            {
                return new BulkFuelOperationResult { Success = false, Message = $"Fuel Depot #{request.DepotCode} does not exist." };
            }
            // Trimming and upper-casing let a stored ' y' count as stock-controlled. Any other
            // value after normalising, including 'N', rejects the order.
            string controlStock = Convert.ToString(depot.ControlStock ?? "N")?.Trim().ToUpperInvariant() ?? "N";
            if (controlStock != "Y")
            {
                return new BulkFuelOperationResult
                {
                    Success = false,
                    Message = $"Depot '{depot.DEPOTNAME}' does not have Stock Control enabled (CONTROLSTOCK = 'Y'). Bulk Fuel orders can only be created for stock-controlled depots."
                };
            }

            // Only the first three characters are kept, so a stored prefix of 'BULK' becomes
            // 'BUL'. That value is stored on the order and also forms the display number, for
            // example BUL00042.
            string bulkPrefix = Convert.ToString(depot.BulkPrefix ?? "B")?.Trim() ?? "B";
            if (bulkPrefix.Length > 3)
            {
                bulkPrefix = bulkPrefix.Substring(0, 3);
            }

            // 2) Supplier validation (Supplier Master subgeneralinfo)
            const string supplierSql = @"
                    SELECT CRNAME FROM subgeneralinfo WHERE TRIM(CRNUMBER) = @Code LIMIT 1;";
            // Both the stored CRNUMBER and the request code are trimmed, so padding on either side
            // does not cause a miss. A null scalar refuses the order.
            var supplierName = await conn.ExecuteScalarAsync<string>(supplierSql, new { Code = request.SupplierCode.Trim() }, transaction: tran);
            if (supplierName is null)
            {
                return new BulkFuelOperationResult { Success = false, Message = $"Supplier '{request.SupplierCode}' was not found in Supplier Master (subgeneralinfo)." };
            }

            // 3) Resolve the logged-in user's DB code
            string userCode = await ResolveDbUserCodeAsync(conn, httpContext, tran);

            // 4) Compute delivery date delta in DAYS from OrderDate
            var orderDate = request.OrderDate.Date;
            // Both dates are reduced to midnight, so their difference is a whole number of days.
            var reqDate = request.RequestedDeliveryDate.Date;
            // An order on day 10 with delivery requested on day 13 gives 3. A requested date
            // before the order date gives a negative span, which is clamped to 0.
            int deliveryDays = Math.Max(0, (int)(reqDate - orderDate).TotalDays);

            // 5) Insert dieselbulkorders row (Pending state)
            const string insertSql = @"
                    INSERT INTO dieselbulkorders (
                        DIESELDEPOT,
                        ORDERDATE,
                        ORDERTIME,
                        ORDERUSER,
                        CRNUMBER,
                        ORDERLITERS,
                        BULKPREFIX,
                        DATEFORDELIVERY,
                        REQUESTEDDELIVERYDATE,
                        DELIVERED,
                        DELIVEREDDATE,
                        DELIVEREDUSER,
                        TOTALLITERSDELV,
                        ORDERPRICE,
                        DELIVEREDPRICE,
                        INVOICED,
                        TOTALLITERSINVOICED,
                        INVOICEPRICE,
                        INVOICEDATE,
                        INVOICENUMBER,
                        INVOICEUSER,
                        DELIVERYNUMBER,
                        REMARKS,
                        CANCELED
                    ) VALUES (
                        @DepotCode,
                        @OrderDate,
                        CURTIME(),
                        @OrderUser,
                        @SupplierCode,
                        @OrderLiters,
                        @BulkPrefix,
                        @DateForDelivery,
                        @RequestedDeliveryDate,
                        'N',
                        @RequestedDeliveryDate,
                        '',
                        0.000,
                        @OrderPrice,
                        @OrderPrice,
                        'N',
                        0.000,
                        0.000,
                        NULL,
                        '',
                        '',
                        '',
                        @Remarks,
                        'N'
                    );
                    SELECT LAST_INSERT_ID();";

            // The INSERT and the trailing SELECT LAST_INSERT_ID() run as one batch, and the scalar
            // returned is the new order number. Liters and price are rounded to three decimals.
            // The requested delivery date also fills DELIVEREDDATE, and the order price also fills
            // DELIVEREDPRICE.
            int newOrderNo = await conn.ExecuteScalarAsync<int>(insertSql, new
            {
                DepotCode = request.DepotCode,
                OrderDate = orderDate,
                OrderUser = userCode,
                SupplierCode = request.SupplierCode.Trim(),
                OrderLiters = Math.Round(request.OrderLiters, 3),
                BulkPrefix = bulkPrefix,
                DateForDelivery = deliveryDays,
                RequestedDeliveryDate = reqDate,
                OrderPrice = Math.Round(request.OrderPrice, 3),
                Remarks = (request.Remarks ?? string.Empty).Trim()
            }, transaction: tran);

            // 6) Optional depot cost price upsert into depot_price_list.COSTPRICE (active window only)
            if (request.UpdateDepotPriceList && request.OrderPrice > 0m)
            {
                // The unrounded price is passed, and rounding happens inside the callee. Its own
                // catch logs failures instead of rethrowing, so a price-list error does not reach
                // the rollback below and the order is still created.
                await UpsertDepotCostPriceAsync(conn, tran, request.DepotCode, orderDate, request.OrderPrice, userCode);
            }

            // 7) Diesel system audit (TABLENAME='O', TRANTYPE='B')
            await _dieselInvoicingService.LogDieselSystemAuditAsync(
                conn,
                tran,
                tranType: "O",
                processType: "B",
                orderNo: newOrderNo,
                userCode: userCode,
                invoiceNo: "",
                tranSuccess: "Y",
                logText: $"Created Bulk Fuel Order {bulkPrefix}{newOrderNo:D5}: {request.OrderLiters:N3} L @ R {request.OrderPrice:N3}/L for Depot {depot.DEPOTNAME}"
            );

            // Committing only after the audit call makes the order row, any price-list change and
            // the system audit entry persist together.
            await tran.CommitAsync();

            // Reload the inserted row for the post-commit UI response
            var savedRow = await GetOrderByIdInternalAsync(conn, null, newOrderNo);

            // 8) Central audit log (BulkFuelOrder, CREATE) — post-commit.
            if (httpContext != null)
            {
                // The returned task is discarded, so the response does not wait for it and its
                // outcome is not observed here. When httpContext is null this central audit is
                // skipped entirely.
                _ = _auditService.LogAsync(
                    entityName: "BulkFuelOrder",
                    entityId: newOrderNo.ToString(),
                    action: "CREATE",
                    httpContext: httpContext,
                    details: $"Created Bulk Fuel Purchase Order {bulkPrefix}{newOrderNo:D5} for {depot.DEPOTNAME} ({request.SupplierCode.Trim()} - {supplierName}): {request.OrderLiters:N3} L @ R {request.OrderPrice:N3}",
                    preChangeValues: null,
                    postChangeValues: null,
                    overrideUserCode: userCode,
                    overrideUserName: userCode);
            }

            // BulkOrderNo carries the raw auto-increment number. The message shows it zero-padded
            // to five digits after the prefix, so order 42 with prefix B reads B00042.
            return new BulkFuelOperationResult
            {
                Success = true,
                Message = $"Bulk Fuel Purchase Order {bulkPrefix}{newOrderNo:D5} created successfully.",
                BulkOrderNo = newOrderNo,
                Order = savedRow
            };
        }
        catch (Exception ex)
        {
            // Rollback comes before logging. The returned message includes the exception text.
            await tran.RollbackAsync();
            _logger.LogError(ex, "Error creating Bulk Fuel Purchase Order");
            return new BulkFuelOperationResult { Success = false, Message = $"Failed to create Bulk Fuel Purchase Order: {ex.Message}" };
        }
    }

    /// <summary>
    /// Sets the cost price on the depot price row that is active on the order date, or adds an
    /// open-ended row when none covers that date. Errors are logged as warnings and never rethrown,
    /// so the caller always continues.
    /// </summary>
    private async Task UpsertDepotCostPriceAsync(IDbConnection conn, IDbTransaction tran, int depotCode, DateTime effectiveDate, decimal newCostPrice, string userCode)
    {
        try
        {
            const string activeAutoNoSql = @"
                    SELECT AUTONO
                    FROM depot_price_list
                    WHERE DEPOTCODE = @DepotCode
                      AND FROMDATE <= @EffDate
                      AND (TODATE >= @EffDate OR TODATE = '9999-12-31')
                    ORDER BY FROMDATE DESC, AUTONO DESC
                    LIMIT 1;";

            // A row is active when FROMDATE is on or before the effective date and TODATE is on or
            // after it or equals the '9999-12-31' open-ended marker. When several rows qualify,
            // the latest FROMDATE wins, then the highest AUTONO. The nullable scalar is null when
            // no row matches.
            var autoNo = await conn.ExecuteScalarAsync<int?>(activeAutoNoSql, new { DepotCode = depotCode, EffDate = effectiveDate.Date }, transaction: tran);

            // A zero or negative AUTONO is handled as if no active row existed, which leads to an
            // insert.
            if (autoNo.HasValue && autoNo.Value > 0)
            {
                const string updateSql = @"
                        UPDATE depot_price_list
                        SET COSTPRICE = @CostPrice,
                            PRICECONFIRMED = 'Y',
                            PRICECONFIRMDATE = CURDATE(),
                            PRICECONFIRMBY = @UserCode
                        WHERE AUTONO = @AutoNo;";
                // Only COSTPRICE changes on the existing row; the other price columns keep their
                // values. The row is marked confirmed by this user with the server's current date.
                await conn.ExecuteAsync(updateSql, new { CostPrice = Math.Round(newCostPrice, 3), UserCode = userCode, AutoNo = autoNo.Value }, transaction: tran);
            }
            else
            {
                // Insert a new open-ended active row
                const string insertSql = @"
                        INSERT INTO depot_price_list (
                            DEPOTCODE, fueltype, FROMDATE, TODATE, STDPRICE, COSTPRICE, SPECIALPRICE, DEDSUBPRICE,
                            PRICECONFIRMED, PRICECONFIRMDATE, PRICECONFIRMBY, PRICELOADDATE, PRICELOADBY
                        ) VALUES (
                            @DepotCode, 0, @FromDate, '9999-12-31', @CostPrice, @CostPrice, @CostPrice, @CostPrice,
                            'Y', CURDATE(), @UserCode, CURDATE(), @UserCode
                        );";
                // The new row starts on the effective date and runs to the '9999-12-31' marker
                // with fueltype 0. All four price columns receive the same rounded cost price.
                await conn.ExecuteAsync(insertSql, new { DepotCode = depotCode, FromDate = effectiveDate.Date, CostPrice = Math.Round(newCostPrice, 3), UserCode = userCode }, transaction: tran);
            }
        }
        catch (Exception ex)
        {
            // Treat as best-effort
            _logger.LogWarning(ex, "Could not update depot_price_list for depot {DepotCode}: {Message}", depotCode, ex.Message);
        }
    }

}
