/*
 * Creates a stock assembly order as a pending document without touching inventory. The request is
 * validated first, then one connection and transaction carry every read and write. Each
 * component's stock level and unit cost are resolved and summed into a total and per-unit cost.
 * The header row is inserted, which yields the new id needed by the component line rows. After
 * commit, the saved order is fetched by id, recorded through the audit service and returned; an
 * exception inside the try block triggers a rollback and is rethrown.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models.StockAssemblies;

namespace Talnomex.Dashboard.Backend.Services;

public partial class StockAssemblyService : IStockAssemblyService
{
    public async Task<AssemblyOrderDto> CreateAssemblyOrderAsync(CreateAssemblyOrderRequest request, HttpContext httpContext = null)
    {
        // 1. Zero-Tolerance Field Validation Guards
        if (string.IsNullOrWhiteSpace(request.FinishedStockCode))
        {
            throw new ArgumentException("Finished Stock Code is required.");
        }

        // A positive quantity is required because the per-unit production cost later divides the
        // total component cost by it.
        if (request.QtyProduced <= 0)
        {
            throw new ArgumentException("Quantity to produce must be greater than zero.");
        }

        // Only a null or empty list is rejected here; a list whose lines all have blank component
        // codes still passes, and then produces a header with zero cost and no line rows.
        if (request.Lines == null || request.Lines.Count == 0)
        {
            throw new ArgumentException("At least one component line is required.");
        }

        // The resolved user is stored as REQUESTED_BY on the header; httpContext may be null since
        // it defaults to null.
        var currentUser = GetCurrentUser(httpContext);

        using var connection = _dbConnectionFactory.CreateConnection();
        // The transaction below needs an open connection, so it is opened only when the factory
        // did not return it already open.
        if (connection.State != ConnectionState.Open) connection.Open();

        using var transaction = connection.BeginTransaction();
        try
        {
            // 2. Generate Professional Sequential Assembly Number (e.g. ASM-202606-0001)
            var prefix = $"ASM-{DateTime.Now:yyyyMM}-";
            var maxSeqQuery = @"SELECT COALESCE(MAX(ASSEMBLY_ID), 0) + 1 FROM stock_assembly_orders;";
            // The sequence is the highest existing ASSEMBLY_ID plus one, or 1 on an empty table,
            // read inside the same transaction. For example, a highest id of 41 gives 42, padded
            // to "0042" after the year-month prefix.
            var sequence = await connection.ExecuteScalarAsync<int>(maxSeqQuery, transaction: transaction);
            var assemblyNo = $"{prefix}{sequence:D4}";

            // Lookup finished item description
            var finishedProduct = await connection.ExecuteScalarAsync<string>(
                "SELECT STOCKDESC FROM stockmain WHERE STOCKCODE = @Code LIMIT 1;",
                new { Code = request.FinishedStockCode.Trim() },
                transaction);
            // When no stockmain row or description is found, the trimmed finished code is stored
            // as the description.
            var finDesc = finishedProduct ?? request.FinishedStockCode.Trim();

            // 3. Calculate Cost Aggregation Dynamically
            decimal totalCost = 0.00m;
            // Resolved values are buffered here because the header needs the summed total before
            // insert, while line rows can only be inserted once the header id exists.
            var resolvedLines = new List<(CreateAssemblyLineRequest Line, string ComponentDesc, decimal CurrentStock, decimal CostPrice, decimal LineTotalCost)>();

            foreach (var line in request.Lines)
            {
                // Lines with a blank component code are skipped entirely: they add no cost and are
                // not inserted.
                if (!string.IsNullOrWhiteSpace(line.ComponentStockCode))
                {
                    var code = line.ComponentStockCode.Trim();

                    var compDesc = await connection.ExecuteScalarAsync<string>(
                        "SELECT STOCKDESC FROM stockmain WHERE STOCKCODE = @Code LIMIT 1;",
                        new { Code = code },
                        transaction) ?? code;

                    // Look up real-time available inventory, cost, and average cost from stock table
                    var stockQuery = @"
                        SELECT 
                            COALESCE(STOCKQTY, 0) AS PhysicalStock,
                            COALESCE(COSTPRICE, 0) AS CostPrice,
                            COALESCE(AVGCOST, 0) AS AvgCost
                        FROM stock 
                        WHERE STOCKCODE = @Code AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse
                        LIMIT 1;";
                    var rawStockRow = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        stockQuery,
                        new { Code = code, request.SiteCode, request.Warehouse },
                        transaction);

                    // A missing stock row for this site and warehouse counts as zero stock on
                    // hand.
                    decimal currentStock = rawStockRow != null
                        ? Convert.ToDecimal(rawStockRow.PhysicalStock)
                        : 0m;

                    // Cost falls back in order: stock COSTPRICE if positive, else stock AVGCOST if
                    // positive, else the lookup below. For example, COSTPRICE 0 and AVGCOST 2.50
                    // give a unit cost of 2.50.
                    decimal costPrice = 0m;
                    // Use stock table costing rules: CostPrice -> AvgCost -> fallback stockprices/stockmain
                    if (rawStockRow != null && Convert.ToDecimal(rawStockRow.CostPrice) > 0)
                    {
                        costPrice = Convert.ToDecimal(rawStockRow.CostPrice);
                    }
                    else if (rawStockRow != null && Convert.ToDecimal(rawStockRow.AvgCost) > 0)
                    {
                        costPrice = Convert.ToDecimal(rawStockRow.AvgCost);
                    }
                    else
                    {
                        // COALESCE takes the first non-null value: a positive site-0 price from
                        // stockprices, then stockmain COSTPRICE, then 0, so the unit cost can end
                        // up zero.
                        var rawCost = await connection.ExecuteScalarAsync<decimal>(
                            @"
                            SELECT COALESCE(
                                (SELECT COSTPRICE FROM stockprices WHERE STOCKCODE = @Code AND SITECODE = 0 AND COSTPRICE > 0 LIMIT 1),
                                (SELECT COSTPRICE FROM stockmain WHERE STOCKCODE = @Code LIMIT 1),
                                0
                            );",
                            new { Code = code },
                            transaction);

                        costPrice = rawCost;
                    }

                    // Part 3: Component Cost = QTY_USED × UNIT_COST
                    decimal lineTotal = Math.Round(line.QtyUsed * costPrice, 2);
                    // Each line total is rounded to 2 places before being summed; for example, 3
                    // used at 2.345 gives 7.035, which Math.Round's default to-even mode turns
                    // into 7.04. The per-unit cost below is rounded to 4 places, so a 10.00 total
                    // for 3 produced gives 3.3333.
                    totalCost += lineTotal;

                    resolvedLines.Add((line, compDesc, currentStock, costPrice, lineTotal));
                }
            }

            // Per-unit production cost computation
            decimal unitProductionCost = request.QtyProduced > 0 
                ? Math.Round(totalCost / request.QtyProduced, 4) 
                : 0m;

            // 4. Save Parent Document Record
            var headerSql = @"
                    INSERT INTO stock_assembly_orders 
                        (ASSEMBLY_NO, SITECODE, WAREHOUSE, LOCATION, FINISHED_STOCKCODE, FINISHED_STOCKDESC,
                         QTY_PRODUCED, UOM, BATCH_NUMBER, EXPIRY_DATE, ASSEMBLY_TYPE, BOM_ID,
                         TOTAL_RAW_COST, UNIT_COST, STATUS, REQUESTED_BY, NOTES)
                    VALUES 
                        (@AssemblyNo, @SiteCode, @Warehouse, @Location, @FinishedStockCode, @FinishedStockDesc,
                         @QtyProduced, @Uom, @BatchNumber, @ExpiryDate, @AssemblyType, @BomId,
                         @TotalRawCost, @UnitCost, 'PENDING_APPROVAL', @RequestedBy, @Notes);
                    SELECT LAST_INSERT_ID();";

            // The header insert and LAST_INSERT_ID run as one command on the same connection, so
            // the returned scalar is the new ASSEMBLY_ID. Status is fixed at PENDING_APPROVAL, UOM
            // defaults to "EA" and assembly type to "RECIPE", and both are stored upper-cased.
            var assemblyId = await connection.ExecuteScalarAsync<int>(headerSql, new
            {
                AssemblyNo = assemblyNo,
                request.SiteCode,
                request.Warehouse,
                request.Location,
                FinishedStockCode = request.FinishedStockCode.Trim(),
                FinishedStockDesc = finDesc,
                QtyProduced = request.QtyProduced,
                Uom = string.IsNullOrWhiteSpace(request.Uom) ? "EA" : request.Uom.Trim().ToUpperInvariant(),
                BatchNumber = string.IsNullOrWhiteSpace(request.BatchNumber) ? null : request.BatchNumber.Trim(),
                request.ExpiryDate,
                AssemblyType = string.IsNullOrWhiteSpace(request.AssemblyType) ? "RECIPE" : request.AssemblyType.Trim().ToUpperInvariant(),
                request.BomId,
                TotalRawCost = totalCost,
                UnitCost = unitProductionCost,
                RequestedBy = currentUser,
                Notes = request.Notes?.Trim()
            }, transaction);

            // 5. Insert Individual Child Component Lines
            foreach (var row in resolvedLines)
            {
                // Each buffered tuple carries the values resolved in the first loop, so no stock
                // or cost lookups are repeated here.
                var line = row.Line;
                var compDesc = row.ComponentDesc;
                var currentStock = row.CurrentStock;
                var costPrice = row.CostPrice;
                var lineTotal = row.LineTotalCost;

                var lineSql = @"
                        INSERT INTO stock_assembly_lines 
                            (ASSEMBLY_ID, COMPONENT_STOCKCODE, COMPONENT_STOCKDESC, QTY_USED, UOM,
                             SITE_STOCK_AT_TIME, UNIT_COST, TOTAL_COST, REMARKS)
                        VALUES 
                            (@AssemblyId, @ComponentStockCode, @ComponentStockDesc, @QtyUsed, @Uom,
                             @SiteStockAtTime, @UnitCost, @TotalCost, @Remarks);";

                // SITE_STOCK_AT_TIME and UNIT_COST record the stock level and cost as they were
                // when the order was created.
                await connection.ExecuteAsync(lineSql, new
                {
                    AssemblyId = assemblyId,
                    ComponentStockCode = line.ComponentStockCode.Trim(),
                    ComponentStockDesc = compDesc,
                    line.QtyUsed,
                    Uom = string.IsNullOrWhiteSpace(line.Uom) ? "EA" : line.Uom.Trim().ToUpperInvariant(),
                    SiteStockAtTime = currentStock,
                    UnitCost = costPrice,
                    TotalCost = lineTotal,
                    Remarks = line.Remarks?.Trim()
                }, transaction);
            }

            // No stock or journal records are written at this stage (Zero Inventory Posting Safety).

            transaction.Commit();
            // The order is read back by its new id only after commit, and that result serves as
            // both the audit post-change values and the return value.
            var createdOrder = await GetAssemblyOrderByIdAsync(assemblyId);
            await _auditService.LogAsync(
                "AssemblyOrder",
                assemblyId.ToString(),
                "CREATE",
                httpContext,
                preChangeValues: null,
                postChangeValues: createdOrder,
                details: $"Created Assembly Order #{createdOrder.AssemblyNo} for stock '{createdOrder.FinishedStockCode}' (Qty: {createdOrder.QtyProduced:N2}).");
            return createdOrder;
        }
        catch
        {
            // Any exception from the try block arrives here; the bare throw rethrows the original
            // exception with its stack trace intact.
            transaction.Rollback();
            throw;
        }
    }
}
