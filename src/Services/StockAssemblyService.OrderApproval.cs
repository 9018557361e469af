/*
 * Approves a stock assembly order in one database transaction. It locks the order header and
 * checks that the order is pending approval and has component lines. It then checks and locks each
 * component's stock row. Only after every component passes does it write: it deducts components,
 * posts credit movements, adds to or creates the finished product's stock row, posts a debit
 * movement and marks the header approved. The audit entry is written only after the commit.
 */
using Talnomex.Dashboard.Backend.Models;
using Dapper;
using System.Data;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class StockAssemblyService : IStockAssemblyService
    {
        /// <summary>
        /// Returns a result object instead of throwing for the failures it checks. Exceptions
        /// raised inside the try block are caught and become a failed result with the exception
        /// message.
        /// </summary>
        public async Task<ApproveAssemblyResult> ApproveAssemblyOrderAsync(int assemblyId, HttpContext? httpContext = null)
        {
            // Resolved before the transaction opens. The same value is written as TRANUSER on
            // every movement and as APPROVED_BY on the header.
            var supervisor = GetCurrentUser(httpContext);

            using var connection = _dbConnectionFactory.CreateConnection();
            // BeginTransaction needs an open connection, so the connection is opened only when the
            // factory did not return it open.
            if (connection.State != ConnectionState.Open) connection.Open();
            using var transaction = connection.BeginTransaction();

            try
            {
                // 1. Fetch header and lock row for update
                var sqlHeader = "SELECT * FROM stock_assembly_orders WHERE ASSEMBLY_ID = @Id FOR UPDATE;";
                // FOR UPDATE holds the header row lock until commit or rollback. A second approval
                // of the same order waits here, then sees status APPROVED and is rejected by the
                // status check.
                var order = await connection.QueryFirstOrDefaultAsync<dynamic>(sqlHeader, new { Id = assemblyId }, transaction);

                if (order == null)
                {
                    // Returning here disposes the transaction without committing it, so nothing is
                    // written.
                    return new ApproveAssemblyResult
                    {
                        Success = false,
                        Message = $"Assembly Order #{assemblyId} was not found."
                    };
                }

                // A null status becomes an empty string and fails the check. The comparison
                // ignores case, so "pending_approval" is accepted.
                string status = (order.STATUS ?? "").ToString();
                if (!status.Equals("PENDING_APPROVAL", StringComparison.OrdinalIgnoreCase))
                {
                    return new ApproveAssemblyResult
                    {
                        Success = false,
                        Message = $"Cannot approve order #{order.ASSEMBLY_NO}: Current status is '{status}', must be 'PENDING_APPROVAL'."
                    };
                }

                // Header values are read once and reused for all later writes. Quantities and
                // costs are taken as stored on the header and are not recomputed from the lines.
                int siteCode = Convert.ToInt32(order.SITECODE);
                int warehouse = Convert.ToInt32(order.WAREHOUSE);
                int location = Convert.ToInt32(order.LOCATION);
                string finishedCode = (order.FINISHED_STOCKCODE ?? "").ToString();
                decimal qtyProduced = Convert.ToDecimal(order.QTY_PRODUCED);
                decimal unitCost = Convert.ToDecimal(order.UNIT_COST);
                decimal totalCost = Convert.ToDecimal(order.TOTAL_RAW_COST);
                string assemblyNo = (order.ASSEMBLY_NO ?? "").ToString();

                // 2. Fetch component lines
                var sqlLines = "SELECT * FROM stock_assembly_lines WHERE ASSEMBLY_ID = @Id;";
                var linesResult = await connection.QueryAsync<dynamic>(sqlLines, new { Id = assemblyId }, transaction);
                var lines = linesResult.ToList();

                // An order with no lines would otherwise add finished stock without consuming
                // anything, so it is rejected before any stock is touched.
                if (lines.Count == 0)
                {
                    return new ApproveAssemblyResult
                    {
                        Success = false,
                        Message = "Cannot approve assembly order with zero component lines."
                    };
                }

                // 3. Verify sufficient stock availability for each component
                foreach (var line in lines)
                {
                    // This pass only reads and locks rows. Because no write happens until every
                    // line passes, a shortfall on any component leaves all stock untouched.
                    string compCode = (line.COMPONENT_STOCKCODE ?? "").ToString();
                    decimal qtyUsed = Convert.ToDecimal(line.QTY_USED);

                    var sqlCheckStock = @"
                        SELECT COALESCE(STOCKQTY, 0) AS StockQty,
                               COALESCE(JOBCARDQTY, 0) AS JobCardQty,
                               COALESCE(REQUESTQTY, 0) AS RequestQty
                        FROM stock
                        WHERE STOCKCODE = @Code AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse
                        FOR UPDATE;";
                    
                    // FOR UPDATE locks each component's stock row, so the quantities checked here
                    // cannot be changed by another transaction before the deduction below.
                    var stockRow = await connection.QueryFirstOrDefaultAsync<dynamic>(sqlCheckStock, new { Code = compCode, SiteCode = siteCode, Warehouse = warehouse }, transaction);
                    
                    // A missing stock row counts as zero available, so any positive required
                    // quantity fails. Example: StockQty 10, JobCardQty 3 and RequestQty 2 give 5
                    // available; a line needing 6 is rejected and one needing 5 passes.
                    decimal physicalQty = stockRow != null ? Convert.ToDecimal(stockRow.StockQty) : 0m;
                    decimal reservedQty = stockRow != null ? (Convert.ToDecimal(stockRow.JobCardQty) + Convert.ToDecimal(stockRow.RequestQty)) : 0m;
                    decimal availableQty = physicalQty - reservedQty;

                    if (availableQty < qtyUsed)
                    {
                        // Rolling back explicitly releases the header and stock row locks taken so
                        // far.
                        transaction.Rollback();
                        return new ApproveAssemblyResult
                        {
                            Success = false,
                            Message = $"Insufficient stock for component '{compCode}' at Site {siteCode}, Warehouse {warehouse}. Required: {qtyUsed:N2}, Available: {availableQty:N2} (Physical: {physicalQty:N2}, Reserved: {reservedQty:N2})."
                        };
                    }
                }

                // 4. Deduct component stock and insert exit movements
                foreach (var line in lines)
                {
                    string compCode = (line.COMPONENT_STOCKCODE ?? "").ToString();
                    decimal qtyUsed = Convert.ToDecimal(line.QTY_USED);

                    // Only the physical STOCKQTY is reduced; the job card and request reservations
                    // are left as they are. A component with no stock row and zero usage matches
                    // nothing here, but its movement is still inserted.
                    var sqlDeduct = @"
                        UPDATE stock 
                        SET STOCKQTY = STOCKQTY - @QtyUsed
                        WHERE STOCKCODE = @Code AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse;";
                    
                    await connection.ExecuteAsync(sqlDeduct, new { QtyUsed = qtyUsed, Code = compCode, SiteCode = siteCode, Warehouse = warehouse }, transaction);

                    // Component movements record the consumed quantity in CREDITQTY, while the
                    // finished product movement uses DEBITQTY. All of them share TRANTYPE 'MA' and
                    // TRANNO set to the assembly number, and the REFNO prefix tells them apart.
                    var sqlMovement = @"
                        INSERT INTO stocktrans 
                            (TRANTYPE, TRANNO, REFNO, TRANDATE, TRANUSER, STOCKITEM, STOCKCODE,
                             WAREHOUSENO, SITECODE, CREDITQTY, UNITPRICE, TOTAL, SUBTOTAL,
                             STOCKDESCRIPTION, reason)
                        VALUES 
                            ('MA', @AssemblyNo, @RefNo, CURDATE(), @User, 'Y', @CompCode,
                             @Warehouse, @SiteCode, @QtyUsed, @UnitPrice, @LineTotal, @LineTotal,
                             @Desc, @Reason);";

                    // Unit price and line total come from the line's own stored costs, not from
                    // the header. The description falls back to the component code when the line
                    // has none.
                    await connection.ExecuteAsync(sqlMovement, new
                    {
                        AssemblyNo = assemblyNo,
                        RefNo = "ASM-COMP-" + compCode,
                        User = supervisor,
                        CompCode = compCode,
                        Warehouse = warehouse,
                        SiteCode = siteCode,
                        QtyUsed = qtyUsed,
                        UnitPrice = Convert.ToDecimal(line.UNIT_COST),
                        LineTotal = Convert.ToDecimal(line.TOTAL_COST),
                        Desc = line.COMPONENT_STOCKDESC?.ToString() ?? compCode,
                        Reason = $"Assembly consumption for {qtyProduced}x {finishedCode} (Order {assemblyNo})"
                    }, transaction);
                }

                // 5. Add finished product stock and insert entry movement
                var sqlCheckFinished = @"
                    SELECT COUNT(*) FROM stock 
                    WHERE STOCKCODE = @Code AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse;";
                
                // The row count decides between updating an existing finished-product row and
                // creating a new one for this site and warehouse.
                var finishedCount = await connection.ExecuteScalarAsync<int>(sqlCheckFinished, new { Code = finishedCode, SiteCode = siteCode, Warehouse = warehouse }, transaction);

                if (finishedCount > 0)
                {
                    // COSTPRICE is overwritten with this order's unit cost, and LASTPURCHASEDATE
                    // is set to today. When the resulting quantity is not positive, the CASE sets
                    // AVGCOST to the unit cost instead of dividing by a zero or negative total.
                    var sqlUpdateFinished = @"
                        UPDATE stock 
                        SET STOCKQTY = STOCKQTY + @QtyProduced,
                            COSTPRICE = @UnitCost,
                            AVGCOST = (CASE 
                                WHEN (STOCKQTY + @QtyProduced) > 0 
                                THEN ((STOCKQTY * AVGCOST) + (@QtyProduced * @UnitCost)) / (STOCKQTY + @QtyProduced)
                                ELSE @UnitCost 
                            END),
                            LASTPURCHASEDATE = CURDATE()
                        WHERE STOCKCODE = @Code AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse;";
                    
                    await connection.ExecuteAsync(sqlUpdateFinished, new { QtyProduced = qtyProduced, UnitCost = unitCost, Code = finishedCode, SiteCode = siteCode, Warehouse = warehouse }, transaction);
                }
                else
                {
                    // A new row starts with this order's unit cost as both cost and average cost
                    // and is not suspended. The header's LOCATION is used only here.
                    var sqlInsertFinished = @"
                        INSERT INTO stock 
                            (STOCKCODE, STOCKDESC, SITECODE, WAREHOUSE, LOCATION, STOCKQTY,
                             COSTPRICE, AVGCOST, LASTPURCHASEDATE, SUSPENDED, MINLEVEL, MAXLEVEL)
                        VALUES 
                            (@Code, @Desc, @SiteCode, @Warehouse, @Location, @QtyProduced,
                             @UnitCost, @UnitCost, CURDATE(), 'N', 0, 0);";
                    
                    await connection.ExecuteAsync(sqlInsertFinished, new 
                    { 
                        Code = finishedCode, 
                        Desc = (order.FINISHED_STOCKDESC ?? finishedCode).ToString(),
                        SiteCode = siteCode, 
                        Warehouse = warehouse, 
                        Location = location,
                        QtyProduced = qtyProduced, 
                        UnitCost = unitCost 
                    }, transaction);
                }

                // The finished movement's total comes from the header's TOTAL_RAW_COST, not from
                // multiplying quantity by unit cost.
                var sqlFinishedMovement = @"
                    INSERT INTO stocktrans 
                        (TRANTYPE, TRANNO, REFNO, TRANDATE, TRANUSER, STOCKITEM, STOCKCODE,
                         WAREHOUSENO, SITECODE, DEBITQTY, UNITPRICE, TOTAL, SUBTOTAL,
                         STOCKDESCRIPTION, reason)
                    VALUES 
                        ('MA', @AssemblyNo, @RefNo, CURDATE(), @User, 'Y', @FinishedCode,
                         @Warehouse, @SiteCode, @QtyProduced, @UnitCost, @TotalCost, @TotalCost,
                         @Desc, @Reason);";

                await connection.ExecuteAsync(sqlFinishedMovement, new
                {
                    AssemblyNo = assemblyNo,
                    RefNo = "ASM-PROD-" + finishedCode,
                    User = supervisor,
                    FinishedCode = finishedCode,
                    Warehouse = warehouse,
                    SiteCode = siteCode,
                    QtyProduced = qtyProduced,
                    UnitCost = unitCost,
                    TotalCost = totalCost,
                    Desc = (order.FINISHED_STOCKDESC ?? finishedCode).ToString(),
                    Reason = $"Assembly production completed: {qtyProduced} units produced (Order {assemblyNo})"
                }, transaction);

                // 6. Update header status
                var sqlUpdateHeader = @"
                    UPDATE stock_assembly_orders SET
                        STATUS = 'APPROVED',
                        APPROVED_BY = @Supervisor,
                        APPROVED_DATE = NOW()
                    WHERE ASSEMBLY_ID = @Id;";
                
                // Setting the status away from PENDING_APPROVAL is what stops the same order from
                // being approved twice.
                await connection.ExecuteAsync(sqlUpdateHeader, new { Supervisor = supervisor, Id = assemblyId }, transaction);

                // All stock changes, movements and the status change become visible together at
                // this commit.
                transaction.Commit();

                // 7. Log auditing
                await _auditService.LogAsync("AssemblyOrder", assemblyId.ToString(), "APPROVE", httpContext,
                    new { STATUS = "PENDING_APPROVAL" },
                    new { STATUS = "APPROVED", APPROVED_BY = supervisor, ASSEMBLY_NO = assemblyNo, TOTAL_RAW_COST = totalCost, UNIT_COST = unitCost },
                    $"Approved Assembly Order #{assemblyNo} (Produced {qtyProduced:N2}x {finishedCode}). Inventory balances & movement ledger updated.");

                // TranNo is the assembly number, which matches the TRANNO written on every
                // movement row of this approval.
                return new ApproveAssemblyResult
                {
                    Success = true,
                    Message = $"Assembly Order #{assemblyNo} approved successfully! Produced {qtyProduced:N2}x {finishedCode} at Site {siteCode}. Component stock deducted and inventory balances updated.",
                    AssemblyId = assemblyId,
                    AssemblyNo = assemblyNo,
                    TotalCost = totalCost,
                    UnitCost = unitCost,
                    TranNo = assemblyNo
                };
            }
            catch (Exception ex)
            {
                // Undoes every stock update, movement insert and status change made in this
                // transaction before reporting the error.
                transaction.Rollback();
                return new ApproveAssemblyResult
                {
                    Success = false,
                    Message = $"Failed to approve assembly order: {ex.Message}"
                };
            }
        }
    }
}
