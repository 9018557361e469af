/*
 * Posts a goods-received delivery against an existing purchase order inside one database
 * transaction. It validates the request and loads the order header, then totals the lines and
 * inserts a delivery header to get its generated number. For each line with a positive received
 * quantity it writes a delivery detail row, advances the order line's delivered quantity and
 * completion flag, adds to on-hand stock, records serials for serialized items and writes a stock
 * trace row. It then marks the order header fully or partly complete, commits and writes an audit
 * entry; validation failures and errors inside the transaction come back as an unsuccessful result
 * with a message.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Talnomex.Dashboard.Backend.DAL;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class ProcurementService : IProcurementService
    {
        /// <summary>
        /// Returns the new delivery number in Data on success; httpContext is passed only to the
        /// audit log after commit.
        /// </summary>
        public async Task<ProcurementActionResult<int>> PostDeliveryAsync(PostDeliveryRequest request, HttpContext? httpContext = null)
        {
            // These checks run before any connection is opened, so a bad request costs no database
            // work.
            if (request.OrderNo <= 0 || string.IsNullOrWhiteSpace(request.SuppRefNo) || request.Lines == null || request.Lines.Count == 0)
            {
                return new ProcurementActionResult<int> { Success = false, Message = "Valid Order Number, Supplier Delivery Note / Waybill Ref, and at least one item line are required." };
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            // The factory's connection may come back closed, and BeginTransaction below needs it
            // open.
            if (connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
            }

            // The order header is read outside the transaction; its ORDERDATE, ACCOUNTCODE and
            // SITECODE feed the delivery header, the stock rows and the trace rows.
            var po = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM purchorder WHERE ORDERNO = @OrderNo", new { OrderNo = request.OrderNo });
            if (po == null)
            {
                return new ProcurementActionResult<int> { Success = false, Message = $"Purchase Order #{request.OrderNo} does not exist." };
            }

            using var transaction = connection.BeginTransaction();
            try
            {
                // The header totals must be known before the header is inserted, and the header
                // must exist before any detail row can carry its DELNO, so the totals get a first
                // pass of their own.
                decimal subTotalExcl = 0;
                decimal subTotalVat = 0;
                decimal subTotalIncl = 0;

                foreach (var line in request.Lines)
                {
                    // Lines with zero or negative quantity add nothing to the totals and are
                    // skipped the same way in the second loop.
                    if (line.ReceivedQty <= 0)
                    {
                        continue;
                    }
                    // Each line is rounded to cents before summing, e.g. 3 × 12.345 = 37.035
                    // rounds to 37.04, 15% VAT gives 5.556 which rounds to 5.56, and the line
                    // total is 42.60.
                    decimal lineExcl = Math.Round(line.ReceivedQty * line.UnitPrice, 2);
                    decimal lineVat = Math.Round(lineExcl * (line.VatPerc / 100m), 2);
                    decimal lineIncl = lineExcl + lineVat;

                    subTotalExcl += lineExcl;
                    subTotalVat += lineVat;
                    subTotalIncl += lineIncl;
                }

                string deliveryInsertSql = @"
                    INSERT INTO purchdelivery (
                        DELDATE, ORDERNO, ORDERDATE, SUPPREFNO, ACCOUNTCODE,
                        TOTALCOSTEXCL, TOTALCOSTVAT, TOTALCOSTINCL, SITECODE, REMARKS, COMPLETED, INVOICED
                    ) VALUES (
                        @DelDate, @OrderNo, @OrderDate, @SuppRefNo, @AccountCode,
                        @TotalCostExcl, @TotalCostVat, @TotalCostIncl, @SiteCode, @Remarks, 'N', 'N'
                    );
                    SELECT LAST_INSERT_ID();";

                int delNo = await connection.ExecuteScalarAsync<int>(deliveryInsertSql, new
                {
                    DelDate = request.DelDate,
                    OrderNo = request.OrderNo,
                    OrderDate = (DateTime)po.ORDERDATE,
                    SuppRefNo = request.SuppRefNo.Trim(),
                    AccountCode = (string)po.ACCOUNTCODE,
                    TotalCostExcl = subTotalExcl,
                    TotalCostVat = subTotalVat,
                    TotalCostIncl = subTotalIncl,
                    SiteCode = request.SiteCode > 0 ? request.SiteCode : (int)po.SITECODE,
                    Remarks = request.Remarks
                }, transaction);

                foreach (var line in request.Lines)
                {
                    if (line.ReceivedQty <= 0) continue;

                    // This repeats the first loop's rounding exactly, so the detail rows add up to
                    // the header totals.
                    decimal lineExcl = Math.Round(line.ReceivedQty * line.UnitPrice, 2);
                    decimal lineVat = Math.Round(lineExcl * (line.VatPerc / 100m), 2);
                    decimal lineIncl = lineExcl + lineVat;

                    // This read runs inside the transaction, so it sees delivered quantities
                    // already updated by earlier lines of this same request.
                    var poLine = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT STOCKQTY, DELQTY 
                        FROM purchorderdetail 
                        WHERE AUTONO = @AutoNo AND ORDERNO = @OrderNo", new { AutoNo = line.OrderLineAutoNo, OrderNo = request.OrderNo }, transaction);

                    // If the order line is not found, the received quantity counts as the whole
                    // order, e.g. ordered 10, previously delivered 4, received 3 gives backorder
                    // 3; with no order line it gives backorder 0.
                    decimal previouslyDelivered = poLine != null ? Convert.ToDecimal(poLine.DELQTY) : 0;
                    decimal orderedQty = poLine != null ? Convert.ToDecimal(poLine.STOCKQTY) : line.ReceivedQty;
                    decimal backorderQty = Math.Max(0, orderedQty - (previouslyDelivered + line.ReceivedQty));

                    string delDetSql = @"
                        INSERT INTO purchdeliverydet (
                            DELNO, ORDERNO, STOCKCODE, STOCKDESCRIPTION, STOCKUNITPRICE,
                            STOCKQTY, DELQTY, BACKORDERQTY, TOTALEXCL, TOTALVAT, TOTALINCL, WAREHOUSENO
                        ) VALUES (
                            @DelNo, @OrderNo, @StockCode, @StockDescription, @StockUnitPrice,
                            @StockQty, @DelQty, @BackorderQty, @TotalExcl, @TotalVat, @TotalIncl, @WarehouseNo
                        );";

                    await connection.ExecuteAsync(delDetSql, new
                    {
                        DelNo = delNo,
                        OrderNo = request.OrderNo,
                        StockCode = line.StockCode.Trim(),
                        StockDescription = line.StockDescription?.Trim() ?? line.StockCode.Trim(),
                        StockUnitPrice = line.UnitPrice,
                        StockQty = line.ReceivedQty,
                        DelQty = previouslyDelivered + line.ReceivedQty,
                        BackorderQty = backorderQty,
                        TotalExcl = lineExcl,
                        TotalVat = lineVat,
                        TotalIncl = lineIncl,
                        WarehouseNo = line.WarehouseNo > 0 ? line.WarehouseNo : 1
                    }, transaction);

                    // COMPLETED is assigned before DELQTY because MySQL evaluates single-table
                    // UPDATE assignments left to right, so the CASE still sees the old DELQTY and
                    // adds the received quantity itself.
                    string updateDetSql = @"
                        UPDATE purchorderdetail 
                        SET COMPLETED = CASE WHEN (DELQTY + @ReceivedQty) >= STOCKQTY THEN 'Y' ELSE 'N' END,
                            DELQTY = DELQTY + @ReceivedQty
                        WHERE AUTONO = @AutoNo AND ORDERNO = @OrderNo;";

                    await connection.ExecuteAsync(updateDetSql, new
                    {
                        ReceivedQty = line.ReceivedQty,
                        AutoNo = line.OrderLineAutoNo,
                        OrderNo = request.OrderNo
                    }, transaction);

                    // When a row with the same key already exists, the received quantity is added
                    // to it, and a NULL location keeps the stored location.
                    string stockSql = @"
                        INSERT INTO stock (
                            STOCKCODE, SITECODE, WAREHOUSE, LOCATION, STOCKQTY
                        ) VALUES (
                            @StockCode, @SiteCode, @Warehouse, @Location, @ReceivedQty
                        )
                        ON DUPLICATE KEY UPDATE
                            STOCKQTY = STOCKQTY + VALUES(STOCKQTY),
                            LOCATION = COALESCE(VALUES(LOCATION), LOCATION);";

                    await connection.ExecuteAsync(stockSql, new
                    {
                        StockCode = line.StockCode.Trim(),
                        SiteCode = request.SiteCode > 0 ? request.SiteCode : (int)po.SITECODE,
                        Warehouse = line.WarehouseNo > 0 ? line.WarehouseNo : 1,
                        Location = line.Location,
                        ReceivedQty = line.ReceivedQty
                    }, transaction);

                    string serializedCheckSql = "SELECT SERIALIZED FROM stockmain WHERE STOCKCODE = @StockCode";
                    string? isSerialized = await connection.ExecuteScalarAsync<string>(serializedCheckSql, new { StockCode = line.StockCode.Trim() }, transaction);

                    // A missing stockmain row, a NULL flag or any value other than "Y" in any case
                    // is treated as not serialized.
                    if ((isSerialized ?? "").Equals("Y", StringComparison.OrdinalIgnoreCase))
                    {
                        // The required count is the received quantity cut to a whole number, so
                        // 2.5 received needs exactly 2 serials; when the count does not match,
                        // every write so far in the delivery is undone.
                        if (line.SerialNumbers == null || line.SerialNumbers.Count != (int)line.ReceivedQty)
                        {
                            transaction.Rollback();
                            return new ProcurementActionResult<int>
                            {
                                Success = false,
                                Message = $"Item '{line.StockCode}' is SERIALIZED. Exactly {(int)line.ReceivedQty} serial number(s) must be provided (received {line.SerialNumbers?.Count ?? 0})."
                            };
                        }

                        // Each serial becomes its own AVAILABLE row, costed at the line's unit
                        // price and dated with the delivery date.
                        foreach (var serial in line.SerialNumbers)
                        {
                            string serialSql = @"
                                INSERT INTO stock_serials (
                                    STOCKCODE, SITECODE, WAREHOUSE, LOCATION, SERIAL_NUMBER, STATUS, PURCHASE_COST, DATE_RECEIVED
                                ) VALUES (
                                    @StockCode, @SiteCode, @Warehouse, @Location, @SerialNumber, 'AVAILABLE', @PurchaseCost, @DateReceived
                                );";

                            await connection.ExecuteAsync(serialSql, new
                            {
                                StockCode = line.StockCode.Trim(),
                                SiteCode = request.SiteCode > 0 ? request.SiteCode : (int)po.SITECODE,
                                Warehouse = line.WarehouseNo > 0 ? line.WarehouseNo : 1,
                                Location = line.Location,
                                SerialNumber = serial.Trim(),
                                PurchaseCost = line.UnitPrice,
                                DateReceived = request.DelDate
                            }, transaction);
                        }
                    }

                    // Any error from the trace insert is caught and dropped, so the delivery still
                    // posts without its stocktrans row.
                    try
                    {
                        string traceSql = @"
                            INSERT INTO stocktrans (
                                TRANDATE, TRANTYPE, STOCKCODE, QUANTITY, UNITCOST,
                                DOCNO, ACCOUNT, SITECODE, WAREHOUSE, DESCRIPTION
                            ) VALUES (
                                @TranDate, 'PD', @StockCode, @Quantity, @UnitCost,
                                @DocNo, @Account, @SiteCode, @Warehouse, @Description
                            );";
                        await connection.ExecuteAsync(traceSql, new
                        {
                            TranDate = request.DelDate,
                            StockCode = line.StockCode.Trim(),
                            Quantity = line.ReceivedQty,
                            UnitCost = line.UnitPrice,
                            DocNo = $"GRN-{delNo}",
                            Account = (string)po.ACCOUNTCODE,
                            SiteCode = request.SiteCode > 0 ? request.SiteCode : (int)po.SITECODE,
                            Warehouse = line.WarehouseNo > 0 ? line.WarehouseNo : 1,
                            Description = $"Goods Received against PO #{request.OrderNo} (Ref: {request.SuppRefNo})"
                        }, transaction);
                    }
                    catch { }
                }

                // This counts every line on the order, including lines not in this delivery, so
                // the header only reaches "Y" when all of them are complete.
                int incompleteCount = await connection.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*) 
                    FROM purchorderdetail 
                    WHERE ORDERNO = @OrderNo AND COMPLETED != 'Y'", new { OrderNo = request.OrderNo }, transaction);

                // "Y" marks the order fully received and "P" partly received.
                string headerStatus = incompleteCount == 0 ? "Y" : "P";
                await connection.ExecuteAsync("UPDATE purchorder SET COMPLETED = @Status WHERE ORDERNO = @OrderNo", new { Status = headerStatus, OrderNo = request.OrderNo }, transaction);

                transaction.Commit();
                // The audit entry is written only after commit, so it is never logged for a
                // delivery that was rolled back.
                await _auditService.LogAsync("purchdelivery", delNo.ToString(), "POST_GOODS_DELIVERY", httpContext, null, null, $"Received Delivery Note #{delNo} (Waybill: {request.SuppRefNo}) against PO #{request.OrderNo}", null, null);

                return new ProcurementActionResult<int> { Success = true, Message = $"Goods Received Note #{delNo} posted successfully. Physical stock on hand updated.", Data = delNo };
            }
            catch (Exception ex)
            {
                // Rolling back here undoes the header, details, order line updates, stock and
                // serial rows together, and the exception text is returned in the message.
                transaction.Rollback();
                return new ProcurementActionResult<int> { Success = false, Message = "Failed to post delivery: " + ex.Message };
            }
        }
    }
}
