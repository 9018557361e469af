/*
 * Posts goods received against one stock item and checks that a serialized item's stock count
 * matches its serial records at a site. PostGrnAsync runs all its database work in one transaction
 * on one connection: it checks the item in stockmain, checks the serials, adds the quantity to the
 * warehouse row in stock, inserts serials, rechecks the site balance, and optionally upserts a
 * supplier cost. It commits, then writes an audit entry. ValidateSiteSerialConsistencyAsync
 * repeats the same site-wide balance check as a standalone read with no transaction.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

public partial class InventoryService : IInventoryService
{

    /// <summary>
    /// POST a new Goods Received Note (GRN) for a stock item.
    /// Maintains per-site, per-warehouse stock levels (stock.SITECODE = site, stock.WAREHOUSE = warehouse).
    /// If a supplier is given, updates both the location-based stock layer and the preferred supplier cost record in an atomic transaction.
    /// </summary>
    public async Task<GrnPostResult> PostGrnAsync(GrnPostRequest request, HttpContext? httpContext = null)
    {
        // All four checks run before any connection is opened. A whitespace-only stock code is
        // rejected here, while a stock code with padding passes and is trimmed in every query
        // below.
        if (string.IsNullOrWhiteSpace(request.StockCode) || request.SiteCode <= 0 || request.Warehouse <= 0 || request.QtyReceived <= 0)
        {
            return new GrnPostResult { Success = false, Message = "Stock Code, Site Code (> 0), Warehouse (> 0), and positive Qty Received are required." };
        }

        // The connection is opened by hand only if needed, because BeginTransaction requires an
        // open connection.
        using var connection = _dbConnectionFactory.CreateConnection();
        
        if (connection.State != System.Data.ConnectionState.Open)
        {
            connection.Open();
        }

        // Every command below passes this transaction, so the stock upsert, serial inserts and
        // cost upsert commit or roll back together.
        using var transaction = connection.BeginTransaction();

        try
        {
            // 1. Validate that the stock item exists in master stockmain
            var stockInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM stockmain WHERE STOCKCODE = @StockCode",
                new { StockCode = request.StockCode.Trim() },
                transaction: transaction);

            // No rows have been written at this point, so returning leaves the database unchanged;
            // the using declarations dispose the open transaction and connection.
            if (stockInfo == null)
            {
                return new GrnPostResult { Success = false, Message = $"Stock item '{request.StockCode}' does not exist in master catalog (stockmain)." };
            }

            // The item counts as serialized only when SERIALIZED reads "Y" in any case. A null
            // column becomes an empty string and counts as not serialized.
            bool isSerialized = (stockInfo.SERIALIZED?.ToString() ?? "").Equals("Y", StringComparison.OrdinalIgnoreCase);
            // Holds the trimmed serials that passed the duplicate check; they are inserted in step
            // 2b and returned to the caller.
            var addedSerials = new List<string>();

            // 1b. Strict serial validation if item is serialized
            if (isSerialized)
            {
                // Quantity must be a positive whole number for serialized items
                if (request.QtyReceived % 1 != 0)
                {
                    // A fractional quantity such as 2.5 leaves 0.5 after % 1 and is rejected here;
                    // 3.0 leaves 0 and continues.
                    return new GrnPostResult { Success = false, Message = "Serialized items must be received in integer quantities." };
                }

                // The cast is exact because the check above guarantees a whole number; the serial
                // list must then hold exactly that many entries.
                int qty = (int)request.QtyReceived;
                if (request.SerialNumbers == null || request.SerialNumbers.Count != qty)
                {
                    return new GrnPostResult { 
                        Success = false, 
                        Message = $"Serial validation error: Item '{request.StockCode}' is SERIALIZED. Exactly {qty} serial numbers must be provided (received {request.SerialNumbers?.Count ?? 0})." 
                    };
                }

                // Check for duplicate serial numbers in DB for this specific site and item
                foreach (var serial in request.SerialNumbers)
                {
                    // The duplicate check is per item and per site, not per warehouse, so the same
                    // serial cannot be received into two warehouses of one site. It compares each
                    // incoming serial only against rows already in the table.
                    var existingCount = await connection.ExecuteScalarAsync<int>(
                        @"SELECT COUNT(*) FROM stock_serials WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND SERIAL_NUMBER = @SerialNo",
                        new { StockCode = request.StockCode.Trim(), SiteCode = request.SiteCode, SerialNo = serial.Trim() },
                        transaction: transaction);

                    if (existingCount > 0)
                    {
                        // The loop stops at the first serial already on file, and the message
                        // names that serial.
                        transaction.Rollback();
                        return new GrnPostResult { 
                            Success = false, 
                            Message = $"Duplicate serial number '{serial.Trim()}' already exists for item '{request.StockCode}' at Site {request.SiteCode}." 
                        };
                    }

                    // Stored trimmed so the inserts and the returned list match the value that was
                    // checked.
                    addedSerials.Add(serial.Trim());
                }
            }

            // 2. Register or update stock level in the enterprise location layer:
            //    stock.SITECODE = site, stock.WAREHOUSE = warehouse (per-site, per-warehouse balances)
            var upsertStockSql = @"
                    INSERT INTO stock (
                        STOCKCODE, SITECODE, WAREHOUSE, LOCATION, STOCKQTY
                    ) VALUES (
                        @StockCode, @SiteCode, @Warehouse, @Location, @QtyReceived
                    )
                    ON DUPLICATE KEY UPDATE
                        STOCKQTY = STOCKQTY + VALUES(STOCKQTY),
                        LOCATION = COALESCE(VALUES(LOCATION), LOCATION);";

            // When the insert hits an existing key row, the received quantity is added to it. For
            // example, 10 on hand plus 5 received gives 15. A null Location keeps the stored
            // location through COALESCE.
            await connection.ExecuteAsync(
                sql: upsertStockSql,
                param: new
                {
                    StockCode = request.StockCode.Trim(),
                    SiteCode = request.SiteCode,
                    Warehouse = request.Warehouse,
                    Location = request.Location,
                    QtyReceived = request.QtyReceived
                },
                transaction: transaction);

            // 2b. Register or update stock serials in enterprise serial layer if serialized
            if (isSerialized && addedSerials.Count > 0)
            {
                // Each new serial starts as AVAILABLE and takes the request's UnitCost as its
                // purchase cost, so the count below includes it.
                var insertSerialSql = @"
                            INSERT INTO stock_serials (
                                STOCKCODE, SITECODE, WAREHOUSE, LOCATION,
                                SERIAL_NUMBER, STATUS, PURCHASE_COST, DATE_RECEIVED
                            ) VALUES (
                                @StockCode, @SiteCode, @Warehouse, @Location,
                                @SerialNumber, 'AVAILABLE', @PurchaseCost, @DateReceived
                            );";

                // Serials go in one row per statement. DateReceived falls back to today's date
                // when the request has none.
                foreach (var serial in addedSerials)
                {
                    await connection.ExecuteAsync(
                        sql: insertSerialSql,
                        param: new
                        {
                            StockCode = request.StockCode.Trim(),
                            SiteCode = request.SiteCode,
                            Warehouse = request.Warehouse,
                            Location = request.Location,
                            SerialNumber = serial,
                            PurchaseCost = request.UnitCost,
                            DateReceived = request.DateReceived ?? DateTime.Today
                        },
                        transaction: transaction);
                }

                // Strict validation 1: The total stock quantity at the site from the enterprise stock layer EXACTLY matches the available serial tally. No exceptions.
                var siteStockTotal = await connection.ExecuteScalarAsync<decimal>(
                    @"
                        SELECT COALESCE(SUM(STOCKQTY), 0) FROM stock 
                        WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode",
                    new { StockCode = request.StockCode.Trim(), SiteCode = request.SiteCode },
                    transaction: transaction);

                // The stock total above sums every warehouse at the site, so this count is
                // compared against the whole site rather than the warehouse that was just posted.
                var activeSerialCount = await connection.ExecuteScalarAsync<int>(
                    @"
                        SELECT COUNT(*) FROM stock_serials 
                        WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND STATUS = 'AVAILABLE'",
                    new { StockCode = request.StockCode.Trim(), SiteCode = request.SiteCode },
                    transaction: transaction);

                // For example, warehouse rows of 7 and 5 give a site total of 12; with 12
                // AVAILABLE serials the post goes on. With 11, it rolls back, which undoes the
                // stock increment and the new serial rows from this call.
                if (siteStockTotal != activeSerialCount)
                {
                    transaction.Rollback();
                    return new GrnPostResult { 
                        Success = false, 
                        Message = $"Site Serial Validation failed after GRN: Total site STOCKQTY ({siteStockTotal}) does not match active serial count ({activeSerialCount})."
                    };
                }
            }

            // 3. Optional Supplier Cost Update (if supplier ID is given)
            if (request.SupplierId.HasValue && request.SupplierId.Value > 0)
            {
                // A new supplier row is marked preferred with 'Y'. On an existing key, only
                // PURCHASE_COST changes and IS_PREFERRED is left as it was.
                var upsertCostSql = @"
                        INSERT INTO stock_supplier_costs (
                            STOCKCODE, SITECODE, SUPPLIER_ID, PURCHASE_COST, IS_PREFERRED
                        ) VALUES (
                            @StockCode, @SiteCode, @SupplierId, @UnitCost, 'Y'
                        )
                        ON DUPLICATE KEY UPDATE
                            PURCHASE_COST = VALUES(PURCHASE_COST);";

                await connection.ExecuteAsync(
                    sql: upsertCostSql,
                    param: new
                    {
                        StockCode = request.StockCode.Trim(),
                        SiteCode = request.SiteCode,
                        SupplierId = request.SupplierId.Value,
                        UnitCost = request.UnitCost
                    },
                    transaction: transaction);
            }

            // 4. Retrieve the final stock balance for the site in that warehouse to return to the frontend
            var newStockQty = await connection.ExecuteScalarAsync<decimal>(
                @"
                    SELECT STOCKQTY FROM stock 
                    WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse",
                new { StockCode = request.StockCode.Trim(), SiteCode = request.SiteCode, Warehouse = request.Warehouse },
                transaction: transaction);

            // The balance is read inside the transaction before commit, so it includes this GRN.
            // The audit entry is written only after the commit succeeds.
            transaction.Commit();

            // 5. Write audit trail
            await _auditService.LogAsync(
                entityName: "stock",
                entityId: $"{request.StockCode.Trim()}_{request.SiteCode}_{request.Warehouse}",
                action: "GRN_POST",
                httpContext: httpContext,
                preChangeValues: null,
                postChangeValues: request,
                details: $"Posted GRN for '{request.StockCode.Trim()}': Qty {request.QtyReceived} @ R{request.UnitCost:F2} at Site {request.SiteCode}, WH {request.Warehouse}"
            );

            // NewStockQty is the single warehouse row's balance, not the site total used in the
            // serial check. The message keeps the untrimmed stock code, while StockCode is
            // trimmed.
            return new GrnPostResult
            {
                Success = true,
                Message = $"GRN posted successfully for item '{request.StockCode}' at Site {request.SiteCode}, WH {request.Warehouse}.",
                StockCode = request.StockCode.Trim(),
                SiteCode = request.SiteCode,
                Warehouse = request.Warehouse,
                QtyReceived = request.QtyReceived,
                UnitCost = request.UnitCost,
                NewStockQty = newStockQty,
                SerialNumbersAdded = addedSerials
            };
        }
        catch (Exception ex)
        {
            // Any failure in the queries or upserts lands here, and the exception's message is
            // passed back in the result instead of being rethrown.
            transaction.Rollback();
            return new GrnPostResult { Success = false, Message = $"An error occurred while posting GRN: {ex.Message}" };
        }
    }

    /// <summary>
    /// Validate strict bidirectional site serial consistency:
    /// Asserts that serialized stock_serials count per site with AVAILABLE status EXACTLY equals stock.STOCKQTY at that specific site.
    /// </summary>
    public async Task<SiteSerialValidationResult> ValidateSiteSerialConsistencyAsync(string stockCode, int siteCode)
    {
        // Input problems return IsValid false with no database access; a null stock code is
        // reported as an empty string.
        if (string.IsNullOrWhiteSpace(stockCode) || siteCode <= 0)
        {
            return new SiteSerialValidationResult
            {
                StockCode = stockCode ?? "",
                SiteCode = siteCode,
                IsValid = false,
                Message = "Stock code and site code (> 0) are required."
            };
        }

        // This method never opens the connection itself; Dapper opens a closed connection for each
        // query. No transaction is used, so the two counts are separate reads.
        using var connection = _dbConnectionFactory.CreateConnection();

        // Check if item exists and determine if it is serialized
        var stockInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT SERIALIZED FROM stockmain WHERE STOCKCODE = @StockCode",
            new { StockCode = stockCode.Trim() });

        // A missing catalog item counts as invalid, not as inconsistent.
        if (stockInfo == null)
        {
            return new SiteSerialValidationResult
            {
                StockCode = stockCode.Trim(),
                SiteCode = siteCode,
                IsValid = false,
                Message = $"Stock item '{stockCode}' does not exist in master catalog."
            };
        }

        // Uses the same "Y" test as PostGrnAsync, so both methods agree on which items are
        // serialized.
        bool isSerialized = (stockInfo.SERIALIZED?.ToString() ?? "").Equals("Y", StringComparison.OrdinalIgnoreCase);

        // Non-serialized items are reported as valid because there are no serial records to
        // balance.
        if (!isSerialized)
        {
            return new SiteSerialValidationResult
            {
                StockCode = stockCode.Trim(),
                SiteCode = siteCode,
                IsSerialized = false,
                IsValid = true,
                Message = "Item is not serialized; strict serial validation is not applicable."
            };
        }

        // Strict validation 2: Total stock quantity at site from stock.STOCKQTY EXACTLY matches active serial records
        var totalSiteStock = await connection.ExecuteScalarAsync<decimal>(
            @"
                SELECT COALESCE(SUM(STOCKQTY), 0) 
                FROM stock 
                WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode",
            new { StockCode = stockCode.Trim(), SiteCode = siteCode });

        var activeSerialCount = await connection.ExecuteScalarAsync<int>(
            @"
                SELECT COUNT(*) 
                FROM stock_serials 
                WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND STATUS = 'AVAILABLE'",
            new { StockCode = stockCode.Trim(), SiteCode = siteCode });

        // The decimal site total is compared with the integer count. For example, 4.0 against 4 is
        // valid, while 4.5 against 4 or 3 against 4 is a mismatch.
        bool isValid = totalSiteStock == activeSerialCount;

        return new SiteSerialValidationResult
        {
            StockCode = stockCode.Trim(),
            SiteCode = siteCode,
            IsSerialized = true,
            TotalSiteStockQty = totalSiteStock,
            ActiveSerialCount = activeSerialCount,
            IsValid = isValid,
            Message = isValid
                ? $"Site serial balance is strictly verified: Total site STOCKQTY ({totalSiteStock}) exactly matches active serial records ({activeSerialCount})."
                : $"Site serial validation MISMATCH: Total site STOCKQTY ({totalSiteStock}) does not match active serial count ({activeSerialCount}) at Site {siteCode}."
        };
    }
}
