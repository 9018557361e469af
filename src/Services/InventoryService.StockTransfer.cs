/*
 * Moves a quantity of one stock item from a source site and warehouse to a destination site and
 * warehouse inside a single database transaction, and records an audit entry once the transaction
 * commits. The transfer method first validates the request's fields. It then reads the item's
 * master row to learn whether the item is serialized, and locks and checks the source balance.
 * Next it deducts at the source and adds to, or creates, the destination balance. For serialized
 * items it also checks and relocates each chosen serial number, and before committing confirms
 * that each affected site's summed quantity equals its count of available serials. Validation
 * failures and exceptions raised inside the transaction are returned as unsuccessful results
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Dapper;
using System.Data;
using Talnomex.Dashboard.Backend.Models;
using Microsoft.AspNetCore.Http;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class InventoryService : IInventoryService
    {
        /// <summary>
        /// Returns a StockTransferResult whose Success flag and Message describe the outcome; only
        /// the success path fills in the item, site, warehouse, quantity and serial fields.
        /// httpContext is used only for the audit log.
        /// </summary>
        public async Task<StockTransferResult> TransferStockAsync(StockTransferRequest request, HttpContext? httpContext = null)
        {
            // These field checks run before any connection is opened, so a malformed request costs
            // no database work; blank or whitespace stock codes and zero or negative codes or
            // quantities are all rejected here.
            if (string.IsNullOrWhiteSpace(request.StockCode) ||
                request.FromSiteCode <= 0 || request.FromWarehouse <= 0 ||
                request.ToSiteCode <= 0 || request.ToWarehouse <= 0 ||
                request.TransferQty <= 0)
            {
                return new StockTransferResult
                {
                    Success = false,
                    Message = "Stock Code, valid From/To Sites (> 0), From/To Warehouses (> 0), and positive Transfer Qty are required."
                };
            }

            // A transfer is rejected only when both site and warehouse match; moving between
            // warehouses at the same site, or to the same warehouse number at another site, is
            // allowed.
            if (request.FromSiteCode == request.ToSiteCode && request.FromWarehouse == request.ToWarehouse)
            {
                return new StockTransferResult
                {
                    Success = false,
                    Message = "Source site/warehouse and destination site/warehouse cannot be identical."
                };
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            // The factory's connection is opened only if it is not already open, because
            // BeginTransaction needs an open connection.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // Every query below is passed this transaction, so the deduction, the addition and the
            // serial moves commit or roll back together; on early returns that do not call
            // Rollback, the using declaration disposes the transaction without a commit.
            using var transaction = connection.BeginTransaction();
            try
            {
                // 1. Verify item exists in stockmain and check if it's serialized
                string mainQuery = "SELECT * FROM stockmain WHERE STOCKCODE = @StockCode";
                // The stock code is trimmed for every query, but user-facing messages echo the
                // untrimmed value.
                var stockMain = await connection.QueryFirstOrDefaultAsync(mainQuery, new { StockCode = request.StockCode.Trim() }, transaction);
                if (stockMain == null)
                {
                    return new StockTransferResult { Success = false, Message = $"Stock item '{request.StockCode}' does not exist in master catalog." };
                }

                // A missing or null SERIALIZED value becomes an empty string and so counts as not
                // serialized; the comparison ignores case, so "y" also counts.
                bool isSerialized = string.Equals(stockMain.SERIALIZED?.ToString() ?? "", "Y", StringComparison.OrdinalIgnoreCase);

                // 2. Verify available balance at the SOURCE Site & Warehouse
                string stockBalQuery = "SELECT * FROM stock WHERE STOCKCODE = @StockCode AND SITECODE = @FromSiteCode AND WAREHOUSE = @FromWarehouse FOR UPDATE";
                // FOR UPDATE locks the source balance row until this transaction ends, so other
                // transactions that lock the same row wait instead of reading a balance that is
                // about to change.
                var stockBal = await connection.QueryFirstOrDefaultAsync(stockBalQuery, new { StockCode = request.StockCode.Trim(), request.FromSiteCode, request.FromWarehouse }, transaction);
                if (stockBal == null)
                {
                    return new StockTransferResult { Success = false, Message = $"No stock record found at source Site {request.FromSiteCode}, Warehouse {request.FromWarehouse} for item '{request.StockCode}'." };
                }

                decimal physicalQty = Convert.ToDecimal(stockBal.STOCKQTY);
                decimal jobCardQty = Convert.ToDecimal(stockBal.JOBCARDQTY);
                decimal requestQty = Convert.ToDecimal(stockBal.REQUESTQTY);
                // Available stock excludes quantities already committed to job cards and requests:
                // with STOCKQTY 10, JOBCARDQTY 2 and REQUESTQTY 3, available is 5, so a transfer
                // of 6 fails while a transfer of 5 passes.
                decimal availableQty = physicalQty - (jobCardQty + requestQty);

                if (availableQty < request.TransferQty)
                {
                    return new StockTransferResult
                    {
                        Success = false,
                        Message = $"Insufficient available stock at source Site {request.FromSiteCode}, WH {request.FromWarehouse}. Available: {availableQty:F2}, Requested Transfer: {request.TransferQty:F2}."
                    };
                }

                // 3. Validate selected serial numbers
                var transferredSerials = new List<string>();
                if (isSerialized)
                {
                    // Taking the remainder by 1 detects a fractional part: 2.5 gives 0.5 and is
                    // rejected, while 3.0 gives 0 and goes on to the integer cast on the next
                    // line.
                    if (request.TransferQty % 1 != 0)
                    {
                        return new StockTransferResult { Success = false, Message = "Serialized items can only be transferred in whole integer quantities." };
                    }
                    int reqQtyInt = (int)request.TransferQty;
                    // The serial list must have exactly as many entries as units being moved; a
                    // null list is reported as having 0.
                    if (request.SerialNumbers == null || request.SerialNumbers.Count != reqQtyInt)
                    {
                        return new StockTransferResult
                        {
                            Success = false,
                            Message = $"Serial transfer error: Item '{request.StockCode}' is SERIALIZED. Exactly {reqQtyInt} serial numbers must be selected to transfer (provided {request.SerialNumbers?.Count ?? 0})."
                        };
                    }

                    // Verify each selected serial is active and AVAILABLE at FROM site/warehouse
                    foreach (var serialNo in request.SerialNumbers)
                    {
                        // Each serial must be marked AVAILABLE at the exact source site and
                        // warehouse; a serial held elsewhere or in any other status counts as
                        // zero.
                        string serialCheck = @"
                            SELECT COUNT(*) 
                            FROM stock_serials 
                            WHERE STOCKCODE = @StockCode 
                              AND SITECODE = @FromSiteCode 
                              AND WAREHOUSE = @FromWarehouse 
                              AND SERIAL_NUMBER = @SerialNo
                              AND STATUS = 'AVAILABLE'";
                        int serialCount = await connection.ExecuteScalarAsync<int>(serialCheck, new { StockCode = request.StockCode.Trim(), request.FromSiteCode, request.FromWarehouse, SerialNo = serialNo.Trim() }, transaction);
                        // Entries are trimmed before comparison, so a serial given twice, even
                        // with different surrounding spaces, fails on its second occurrence with
                        // the same not-available message.
                        if (serialCount == 0 || transferredSerials.Contains(serialNo.Trim()))
                        {
                            transaction.Rollback();
                            return new StockTransferResult { Success = false, Message = $"Serial number '{serialNo.Trim()}' is not available at source Site {request.FromSiteCode}, WH {request.FromWarehouse}." };
                        }
                        transferredSerials.Add(serialNo.Trim());
                    }
                }

                // 4. Perform Balance Decrement at FROM Site & Warehouse
                string deductQuery = @"
                    UPDATE stock 
                    SET STOCKQTY = STOCKQTY - @TransferQty 
                    WHERE STOCKCODE = @StockCode AND SITECODE = @FromSiteCode AND WAREHOUSE = @FromWarehouse;";
                // Only STOCKQTY is reduced; JOBCARDQTY and REQUESTQTY are left unchanged, and the
                // earlier availability check keeps the new STOCKQTY at or above their sum.
                await connection.ExecuteAsync(deductQuery, new { TransferQty = request.TransferQty, StockCode = request.StockCode.Trim(), request.FromSiteCode, request.FromWarehouse }, transaction);

                // 5. Perform Balance Increment / Row Creation at TO Site & Warehouse
                // Uses ON DUPLICATE KEY UPDATE if row already exists for destination site/warehouse
                string addQuery = @"
                    INSERT INTO stock (
                        STOCKCODE, SITECODE, WAREHOUSE, LOCATION, STOCKQTY
                    ) VALUES (
                        @StockCode, @ToSiteCode, @ToWarehouse, @ToLocation, @TransferQty
                    )
                    ON DUPLICATE KEY UPDATE
                        STOCKQTY = STOCKQTY + VALUES(STOCKQTY),
                        LOCATION = COALESCE(VALUES(LOCATION), LOCATION);";
                // If a destination row already exists for the table's unique key, the quantity is
                // added to it, e.g. 4 on hand plus 3 transferred becomes 7, and a null ToLocation
                // keeps the existing location; otherwise a new row is created with ToLocation as
                // given.
                await connection.ExecuteAsync(addQuery, new
                {
                    StockCode = request.StockCode.Trim(),
                    request.ToSiteCode,
                    request.ToWarehouse,
                    request.ToLocation,
                    request.TransferQty
                }, transaction);

                // 6. Update serial location
                if (isSerialized && transferredSerials.Count > 0)
                {
                    // transferredSerials holds only the trimmed serials that passed the check
                    // above; STATUS is not changed, so each serial stays AVAILABLE at its new site
                    // and warehouse.
                    foreach (var serialNo in transferredSerials)
                    {
                        string updateSerial = @"
                            UPDATE stock_serials
                            SET SITECODE = @ToSiteCode,
                                WAREHOUSE = @ToWarehouse,
                                LOCATION = @ToLocation
                            WHERE STOCKCODE = @StockCode 
                              AND SITECODE = @FromSiteCode 
                              AND WAREHOUSE = @FromWarehouse 
                              AND SERIAL_NUMBER = @SerialNo;";
                        await connection.ExecuteAsync(updateSerial, new
                        {
                            ToSiteCode = request.ToSiteCode,
                            ToWarehouse = request.ToWarehouse,
                            ToLocation = request.ToLocation,
                            StockCode = request.StockCode.Trim(),
                            FromSiteCode = request.FromSiteCode,
                            FromWarehouse = request.FromWarehouse,
                            SerialNo = serialNo
                        }, transaction);
                    }
                }

                // 7. Run Site-Level Integrity Checks
                if (isSerialized)
                {
                    // Check Source Site integrity
                    decimal fromSiteTotalQty = await connection.ExecuteScalarAsync<decimal>(@"
                        SELECT COALESCE(SUM(STOCKQTY), 0) FROM stock 
                        WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode",
                        new { StockCode = request.StockCode.Trim(), SiteCode = request.FromSiteCode }, transaction);

                    // The source check sums STOCKQTY over every warehouse at the site but counts
                    // only AVAILABLE serials, so it compares whole-site totals rather than just
                    // the warehouse that was touched.
                    int fromSiteSerialCount = await connection.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(*) FROM stock_serials 
                        WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND STATUS = 'AVAILABLE'",
                        new { StockCode = request.StockCode.Trim(), SiteCode = request.FromSiteCode }, transaction);

                    // With, say, 5 units summed at the site and 4 available serials, the mismatch
                    // rolls back the deduction, the addition and the serial moves; a mismatch that
                    // already existed before this transfer also fails it.
                    if (fromSiteTotalQty != fromSiteSerialCount)
                    {
                        transaction.Rollback();
                        return new StockTransferResult
                        {
                            Success = false,
                            Message = $"Site Serial Validation failed at source Site {request.FromSiteCode}: Total STOCKQTY ({fromSiteTotalQty}) does not match active serial count ({fromSiteSerialCount})."
                        };
                    }

                    // Check Destination Site integrity
                    decimal toSiteTotalQty = await connection.ExecuteScalarAsync<decimal>(@"
                        SELECT COALESCE(SUM(STOCKQTY), 0) FROM stock 
                        WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode",
                        new { StockCode = request.StockCode.Trim(), SiteCode = request.ToSiteCode }, transaction);

                    // The same comparison is made at the destination; when the source and
                    // destination sites are the same, both checks examine the same site.
                    int toSiteSerialCount = await connection.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(*) FROM stock_serials 
                        WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND STATUS = 'AVAILABLE'",
                        new { StockCode = request.StockCode.Trim(), SiteCode = request.ToSiteCode }, transaction);

                    if (toSiteTotalQty != toSiteSerialCount)
                    {
                        transaction.Rollback();
                        return new StockTransferResult
                        {
                            Success = false,
                            Message = $"Site Serial Validation failed at destination Site {request.ToSiteCode}: Total STOCKQTY ({toSiteTotalQty}) does not match active serial count ({toSiteSerialCount})."
                        };
                    }
                }

                // The commit happens only after every check has passed, and the audit entry is
                // written after it, so rejected or rolled-back transfers leave no audit record.
                transaction.Commit();

                // Log Audit
                await _auditService.LogAsync("stock", $"{request.StockCode.Trim()}_{request.FromSiteCode}_to_{request.ToSiteCode}", "STOCK_TRANSFER", httpContext, null, request, $"Transferred {request.TransferQty} of '{request.StockCode.Trim()}' from Site {request.FromSiteCode} (WH {request.FromWarehouse}) to Site {request.ToSiteCode} (WH {request.ToWarehouse})", null, null);

                // SerialNumbersTransferred is an empty list for non-serialized items.
                return new StockTransferResult
                {
                    Success = true,
                    Message = $"Successfully transferred {request.TransferQty} units of '{request.StockCode}' from Site {request.FromSiteCode} to Site {request.ToSiteCode}.",
                    StockCode = request.StockCode.Trim(),
                    FromSiteCode = request.FromSiteCode,
                    FromWarehouse = request.FromWarehouse,
                    ToSiteCode = request.ToSiteCode,
                    ToWarehouse = request.ToWarehouse,
                    TransferQty = request.TransferQty,
                    SerialNumbersTransferred = transferredSerials
                };
            }
            catch (Exception ex)
            {
                // An exception from any step inside the try is turned into an unsuccessful result
                // that carries the exception's message, instead of being rethrown.
                transaction.Rollback();
                return new StockTransferResult { Success = false, Message = $"An error occurred during stock transfer: {ex.Message}" };
            }
        }
    }
}
