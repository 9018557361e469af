/*
 * Turns selected TFN fuel transactions into open diesel orders in the local dieseltrans table,
 * then tries to write each new local order number back to the matching TFN order. One POST carries
 * a list of transactions that share one database connection and one set of TFN credentials. Each
 * item passes through validation, a duplicate check, vehicle lookup, depot matching, price lookup
 * and price-type resolution before the insert. An item that fails any step is logged and skipped,
 * so one bad transaction never stops the rest. The response always reports created, synced and
 * failed counts plus a detail entry for every item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TfnController : ControllerBase
    {
        /// <summary>
        /// Returns 400 only for an empty request or a rejected TFN host; otherwise it returns 200
        /// with per-item results, even when every item failed.
        /// </summary>
        [HttpPost("create-orders-from-tfn")]
        public async Task<IActionResult> CreateOrdersFromTfn([FromBody] TfnOnboardingOrdersRequest request)
        {
            // A null body, a null list and an empty list all count as "nothing selected".
            if (request == null || request.Orders == null || request.Orders.Count == 0)
            {
                return BadRequest(new { message = "Please select at least one transaction to create orders." });
            }

            // The connection is opened once and reused for the schema check, every per-item query
            // and insert, and the reference update, until the using block ends.
            using (var connection = _dbConnectionFactory.CreateConnection())
            {
                // Pre-ensure ORDERCOSTPRICE exists in local dieseltrans table before inserting
                try
                {
                    // INFORMATION_SCHEMA with DATABASE() limits the check to the current MySQL
                    // schema, so a dieseltrans table in another schema does not count.
                    const string colCheckSql = @"
                    SELECT COUNT(*) 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() 
                      AND TABLE_NAME = 'dieseltrans' 
                      AND COLUMN_NAME = 'ORDERCOSTPRICE'";
                    var colCount = await connection.ExecuteScalarAsync<int>(colCheckSql);
                    if (colCount == 0)
                    {
                        // The insert below names ORDERCOSTPRICE explicitly, so the column must
                        // exist before any item is processed; existing rows get 0.0000 from the
                        // default.
                        await connection.ExecuteAsync("ALTER TABLE dieseltrans ADD COLUMN `ORDERCOSTPRICE` DECIMAL(18,4) NOT NULL DEFAULT 0.0000;");
                    }
                    
                    // Clear external order and docket references on TFN orders
                    await connection.ExecuteAsync(@"
                    UPDATE dieseltrans 
                    SET externalorderno = '', externaldocket = '' 
                    WHERE ORDERBYCODE IN ('TFN', 'TFN_ONBOARD') 
                      AND (COALESCE(externalorderno, '') != '' OR COALESCE(externaldocket, '') != '')");
                }
                catch {}

                // Stored credentials for the request's SubCode supply every connection field the
                // request leaves blank.
                var tfnCreds = await ResolveTfnApiCredentialsAsync(connection, null, request.SubCode);
                // Each field is chosen on its own, so a request can override only the environment
                // and still use the stored username and password.
                var requestEnv = !string.IsNullOrWhiteSpace(request.Environment) ? request.Environment.Trim() : tfnCreds.Environment;
                // The check sees both the requested host and the stored one, so an override
                // pointing somewhere else can be refused before any TFN call is made.
                if (!IsTrustedTfnHost(requestEnv, tfnCreds.Environment))
                {
                    return BadRequest(new { message = "Untrusted TFN environment host." });
                }
                // Request values are trimmed but stored values are used as returned, so
                // surrounding whitespace is removed only from the request side.
                var requestUsername = !string.IsNullOrWhiteSpace(request.Username) ? request.Username.Trim() : tfnCreds.Username;
                var requestPassword = !string.IsNullOrWhiteSpace(request.Password) ? request.Password.Trim() : tfnCreds.Password;
                var requestSubContractor = !string.IsNullOrWhiteSpace(request.CustomerNumber) ? request.CustomerNumber.Trim() : tfnCreds.CustomerNumber;

                // Assigned per item once a depot is matched; it is declared here but only read
                // after that assignment inside the loop.
                int dynamicDepotCode;
                List<dynamic> localDepotsList;
                try
                {
                    // Suspended depots are left out, so an order can never be matched to one. The
                    // join compares tfn_depots.number as text with the trimmed tfndepotcode, so a
                    // depot with no TFN code joins to nothing and gets empty name and region.
                    const string sqlDepots = @"
                    SELECT 
                        d.DEPOTCODE AS DepotCode,
                        d.DEPOTNAME AS DepotName,
                        TRIM(COALESCE(d.tfndepotcode, '')) AS TfnDepotCode,
                        TRIM(COALESCE(d.tfnsuppliercode, '')) AS TfnSupplierCode,
                        COALESCE(d.tfninternalproduct, 0) AS TfnInternalProduct,
                        TRIM(COALESCE(d.tfnproduct, '')) AS TfnProduct,
                        TRIM(COALESCE(td.name, '')) AS TfnDepotName,
                        TRIM(COALESCE(td.region, '')) AS TfnDepotRegion
                    FROM diesel_depots d
                    LEFT JOIN tfn_depots td ON CAST(td.number AS CHAR) = TRIM(COALESCE(d.tfndepotcode, ''))
                    WHERE COALESCE(d.suspended, 'N') != 'Y'";
                    
                    var allDepots = await connection.QueryAsync<dynamic>(sqlDepots);
                    localDepotsList = allDepots.ToList();
                }
                catch (Exception)
                {
                    // If the joined query throws for any reason, this query returns the same
                    // column set with blank TFN depot name and region, so the matching code below
                    // works either way.
                    const string sqlDepotsFallback = @"
                    SELECT 
                        DEPOTCODE AS DepotCode,
                        DEPOTNAME AS DepotName,
                        TRIM(COALESCE(tfndepotcode, '')) AS TfnDepotCode,
                        TRIM(COALESCE(tfnsuppliercode, '')) AS TfnSupplierCode,
                        COALESCE(tfninternalproduct, 0) AS TfnInternalProduct,
                        TRIM(COALESCE(tfnproduct, '')) AS TfnProduct,
                        '' AS TfnDepotName,
                        '' AS TfnDepotRegion
                    FROM diesel_depots
                    WHERE COALESCE(suspended, 'N') != 'Y'";
                    var allDepots = await connection.QueryAsync<dynamic>(sqlDepotsFallback);
                    localDepotsList = allDepots.ToList();
                }

                // Every item ends in exactly one of two ways: created, or failed and skipped.
                // syncedCount is a subset of createdCount, counting only creations whose TFN
                // update succeeded.
                int createdCount = 0;
                int syncedCount = 0;
                int failedCount = 0;
                // Holds one anonymous object per item, in request order, so the caller can match
                // results to the transactions it sent.
                var responseLogs = new List<object>();

                // Items are handled one after another. An order inserted earlier in the batch is
                // already visible to the duplicate check of later items on the same connection.
                foreach (var item in request.Orders)
                {
                    var txIdStr = item.TransactionId?.Trim() ?? "";
                    var tfnOrderNo = item.TfnOrderNumber?.Trim() ?? "";
                    var regNoRaw = item.SelectedRegNo?.Trim() ?? "";
                    // Spaces are removed and letters upper-cased, so "abc 123 gp" becomes
                    // "ABC123GP", which matches the same normalisation applied to REGISTRATIONO in
                    // the vehicle query.
                    var cleanReg = regNoRaw.Replace(" ", "").ToUpperInvariant();
                    var supplierNumber = item.SupplierNumber?.Trim() ?? "";
                    var supplierName = item.SupplierName?.Trim() ?? "";

                    if (string.IsNullOrWhiteSpace(cleanReg))
                    {
                        failedCount++;
                        responseLogs.Add(new { transactionId = txIdStr, orderNumber = tfnOrderNo, success = false, message = "No local vehicle registration selected." });
                        continue;
                    }

                    // Zero and negative litres are rejected here, so the order amount computed
                    // later is always positive once a positive price is found.
                    if (item.Litres <= 0m)
                    {
                        failedCount++;
                        responseLogs.Add(new { transactionId = txIdStr, orderNumber = tfnOrderNo, success = false, message = "Order litres must be greater than zero." });
                        continue;
                    }

                    dynamic localExisting = null;
                    // A blank TFN order number skips the duplicate check entirely, so transactions
                    // without one can be inserted more than once.
                    if (!string.IsNullOrWhiteSpace(tfnOrderNo))
                    {
                        // A match on either tfnorderno or CRE_INVNO counts as a duplicate, since
                        // the insert writes the TFN order number into both. Cancelled orders are
                        // ignored, so a cancelled order can be recreated.
                        var sqlCheckDup = @"
                        SELECT ODERNO FROM dieseltrans
                        WHERE (tfnorderno = @TfnOrderNo OR CRE_INVNO = @TfnOrderNo)
                          AND COALESCE(CANCELORDER, 'N') != 'Y'
                        LIMIT 1";
                        localExisting = await connection.QueryFirstOrDefaultAsync<dynamic>(sqlCheckDup, new { TfnOrderNo = tfnOrderNo });
                    }

                    // The existing local order number is returned in the item result so the caller
                    // can point to the order that already exists.
                    if (localExisting != null)
                    {
                        failedCount++;
                        responseLogs.Add(new { transactionId = txIdStr, orderNumber = tfnOrderNo, success = false, existingOrderId = Convert.ToInt32(localExisting.ODERNO), message = $"Transaction already has local Order #{localExisting.ODERNO} in dieseltrans." });
                        continue;
                    }

                    // A blank, null or '0' CRNUMBER is replaced by '999999', both in the output
                    // and in the subgeneralinfo join. Without a subgeneralinfo row,
                    // DieselPriceType falls back to 0 for those sub codes and to 1 for any other;
                    // suspended vehicles are never matched.
                    const string sqlCheckVeh = @"
                    SELECT 
                        TRIM(t.REGISTRATIONO) AS RegNo,
                        TRIM(COALESCE(t.FLEETNO, '')) AS FleetNo,
                        CASE 
                            WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' THEN '999999' 
                            ELSE TRIM(t.CRNUMBER) 
                        END AS SubCode,
                        COALESCE(t.COSTGROUP, 0) AS CostGroup,
                        COALESCE(t.VEHGROUP, 0) AS VehGroup,
                        TRIM(COALESCE(t.CONTROLLER, '')) AS Controller,
                        TRIM(COALESCE(t.ACONTROLLER, '')) AS AController,
                        COALESCE(sg.DIESELPRICETYPE, CASE WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' OR TRIM(t.CRNUMBER) = '999999' THEN 0 ELSE 1 END) AS DieselPriceType,
                        COALESCE(sg.dieselcustomprice, 0) AS DieselCustomPrice
                    FROM truckinfo t
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = (
                        CASE 
                            WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' THEN '999999' 
                            ELSE TRIM(t.CRNUMBER) 
                        END
                    )
                    WHERE REPLACE(UPPER(TRIM(t.REGISTRATIONO)), ' ', '') = @CleanReg
                      AND COALESCE(t.SUSPENDED, 'N') != 'Y'
                    LIMIT 1";

                    // With LIMIT 1 and no ORDER BY, if two active trucks share the same normalised
                    // registration, either one may be chosen.
                    var localVeh = await connection.QueryFirstOrDefaultAsync<dynamic>(sqlCheckVeh, new { CleanReg = cleanReg });
                    if (localVeh == null)
                    {
                        failedCount++;
                        responseLogs.Add(new { transactionId = txIdStr, orderNumber = tfnOrderNo, success = false, message = $"Vehicle '{regNoRaw}' does not exist in local truckinfo." });
                        continue;
                    }

                    dynamic matchedLocalDepot = null;
                    // An explicit depot code is tried first but only against the non-suspended
                    // list, so a suspended or unknown code falls through to supplier matching.
                    if (item.DepotCode.HasValue && item.DepotCode.Value > 0)
                    {
                        matchedLocalDepot = localDepotsList.FirstOrDefault(d => (int?)d.DepotCode == item.DepotCode.Value);
                    }

                    if (matchedLocalDepot == null)
                    {
                        // Falls back to matching on the TFN supplier number and name from the
                        // transaction.
                        matchedLocalDepot = MatchLocalDepot(localDepotsList, supplierNumber, supplierName);
                    }

                    if (matchedLocalDepot == null)
                    {
                        failedCount++;
                        responseLogs.Add(new { transactionId = txIdStr, orderNumber = tfnOrderNo, success = false, message = $"TFN Supplier #{supplierNumber} ({supplierName}) is not linked to any local Fuel Depot." });
                        continue;
                    }

                    dynamicDepotCode = Convert.ToInt32(matchedLocalDepot.DepotCode);

                    // The depot's TFN internal product is the preferred fuel type when choosing
                    // among price rows, and 0 when the depot has none.
                    int depotFuelType = matchedLocalDepot.TfnInternalProduct != null ? Convert.ToInt32(matchedLocalDepot.TfnInternalProduct) : 0;

                    // Without a transaction date the current server time is used, so both the
                    // order date and ORDERTIME come from the moment of processing.
                    DateTime orderDateRaw = item.TransactionDate ?? DateTime.Now;

                    // A row is active when FROMDATE is absent or on or before the order day, and
                    // TODATE is absent, on or after that day, or any year-9999 date. Rows for the
                    // preferred fuel type sort first, then the latest FROMDATE, then the highest
                    // AUTONO; rows for other fuel types are still accepted when no preferred one
                    // is active.
                    const string sqlPriceList = @"
                    SELECT 
                        COALESCE(COSTPRICE, 0) AS CostPrice,
                        COALESCE(STDPRICE, 0) AS StdPrice,
                        COALESCE(DEDSUBPRICE, 0) AS DedSubPrice,
                        COALESCE(SPECIALPRICE, 0) AS SpecialPrice,
                        COALESCE(fueltype, 0) AS FuelType
                    FROM depot_price_list
                    WHERE DEPOTCODE = @DepotCode
                      AND (FROMDATE IS NULL OR DATE(FROMDATE) <= DATE(@OrderDate))
                      AND (TODATE IS NULL OR DATE(TODATE) >= DATE(@OrderDate) OR TODATE = '9999-12-31' OR YEAR(TODATE) = 9999)
                    ORDER BY CASE WHEN fueltype = @FuelType THEN 0 ELSE 1 END,
                             FROMDATE DESC, AUTONO DESC
                    LIMIT 1";

                    var priceRow = await connection.QueryFirstOrDefaultAsync<dynamic>(sqlPriceList, new
                    {
                        DepotCode = dynamicDepotCode,
                        OrderDate = orderDateRaw.Date,
                        FuelType = depotFuelType
                    });

                    if (priceRow == null)
                    {
                        failedCount++;
                        responseLogs.Add(new { transactionId = txIdStr, orderNumber = tfnOrderNo, success = false, message = $"No active price found in depot_price_list for depot #{dynamicDepotCode} on {orderDateRaw:yyyy-MM-dd}." });
                        continue;
                    }

                    // All four candidate prices are rounded to 4 decimals; a null column, though
                    // already COALESCEd to 0 in SQL, is also treated as 0.
                    decimal localDepotCostPrice = Math.Round(Convert.ToDecimal(priceRow.CostPrice ?? 0m), 4);
                    decimal localDepotStdPrice = Math.Round(Convert.ToDecimal(priceRow.StdPrice ?? 0m), 4);
                    decimal localDepotDedSubPrice = Math.Round(Convert.ToDecimal(priceRow.DedSubPrice ?? 0m), 4);
                    decimal localDepotSpecialPrice = Math.Round(Convert.ToDecimal(priceRow.SpecialPrice ?? 0m), 4);
                    // The fuel type stored on the order comes from the chosen price row, which may
                    // differ from the preferred type when no matching row was active.
                    int localDepotFuelType = priceRow.FuelType != null ? Convert.ToInt32(priceRow.FuelType) : depotFuelType;

                    // Orders always need a depot cost price, because it is stored as
                    // ORDERCOSTPRICE whichever price type the subcontractor uses.
                    if (localDepotCostPrice <= 0m)
                    {
                        failedCount++;
                        responseLogs.Add(new { transactionId = txIdStr, orderNumber = tfnOrderNo, success = false, message = $"Local Depot Cost Price (COSTPRICE) is 0.00 for depot #{dynamicDepotCode} on {orderDateRaw:yyyy-MM-dd}." });
                        continue;
                    }

                    string subCode = localVeh.SubCode?.ToString()?.Trim() ?? "999999";
                    // Starts from the vehicle's subcontractor defaults; the depot-specific row
                    // below may replace them.
                    int dieselPriceType = localVeh.DieselPriceType != null ? Convert.ToInt32(localVeh.DieselPriceType) : 1;
                    decimal dieselCustomPrice = localVeh.DieselCustomPrice != null ? Convert.ToDecimal(localVeh.DieselCustomPrice) : 0m;

                    try
                    {
                        // A subsdepotprice row for this sub code and depot overrides both price
                        // type and custom price. If the query throws, the vehicle-level values are
                        // kept.
                        const string sqlSubDepotPrice = @"
                        SELECT COALESCE(pricetype, 1) AS PriceType, COALESCE(customprice, 0) AS CustomPrice
                        FROM subsdepotprice
                        WHERE TRIM(crnumber) = @SubCode AND depotcode = @DepotCode
                        LIMIT 1";

                        var subDepotParams = new { SubCode = subCode, DepotCode = dynamicDepotCode };
                        var subDepot = await connection.QueryFirstOrDefaultAsync<dynamic>(sqlSubDepotPrice, subDepotParams);
                        if (subDepot != null)
                        {
                            dieselPriceType = subDepot.PriceType != null ? Convert.ToInt32(subDepot.PriceType) : dieselPriceType;
                            dieselCustomPrice = subDepot.CustomPrice != null ? Convert.ToDecimal(subDepot.CustomPrice) : dieselCustomPrice;
                        }
                    }
                    catch { }

                    // Resolve the order price from the subcontractor's price type
                    decimal orderCostPrice = ResolvePriceForType(dieselPriceType, dieselCustomPrice, localDepotCostPrice, localDepotStdPrice, localDepotDedSubPrice, localDepotSpecialPrice);
                    // The chosen price type can point at a price that is 0 for this depot and day
                    // even when the cost price is not, so this is checked separately.
                    if (orderCostPrice <= 0m)
                    {
                        failedCount++;
                        responseLogs.Add(new { transactionId = txIdStr, orderNumber = tfnOrderNo, success = false, message = $"Resolved Subcontractor Price ({GetPriceTypeLabel(dieselPriceType)}) is 0.00 for depot #{dynamicDepotCode} on {orderDateRaw:yyyy-MM-dd}." });
                        continue;
                    }

                    // Litres keep 4 decimals and the total is rounded to 2, for example 100.5
                    // litres at 20.1234 gives 2022.4017, stored as 2022.40.
                    decimal roundedLitres = Math.Round(item.Litres, 4);
                    decimal roundedOrderCostPrice = Math.Round(roundedLitres * orderCostPrice, 2);

                    const string sqlInsert = @"
                    INSERT INTO dieseltrans (
                        HORSEREGNO, FLEETNO, ORDERDATE, ORDERTIME, ORDERLITER, DEPOTPRICE, ORDERAMOUNT, ORDERCOSTPRICE,
                        INVOICELITERS, INVOICEAMOUNT, INVOICED, SINVOICED, CANCELORDER, DEPOTCODE,
                        CANCELBY, CANCELTIME, ODOREADING, SUBCODE, DRIVERNUMBER,
                        KWSORDER, OILORDER, PASTELREF, COSTGROUP, VEHGROUP,
                        controllernotification, acontrollernotification,
                        stsuborderno, fuelfulltype, fueltype,
                        fuelonlinesystem, CRE_INVNO, tfnorderno, tfnpushed, ORDERBYCODE
                    )
                    VALUES (
                        @HORSEREGNO, @FLEETNO, @ORDERDATE, @ORDERTIME, @ORDERLITER, @DEPOTPRICE, @ORDERAMOUNT, @ORDERCOSTPRICE,
                        0, 0, 'N', 'N', 'N', @DEPOTCODE,
                        '', '00:00:00', @ODOREADING, @SUBCODE, '',
                        '', 'N', '', @COSTGROUP, @VEHGROUP,
                        @controllernotification, @acontrollernotification,
                        0, 0, @fueltype,
                        'Y', @CRE_INVNO, @tfnorderno, 'Y', 'TFN'
                    );
                    SELECT LAST_INSERT_ID();";

                    // Assigned only by the insert; each error path skips the item before
                    // newOrderNo is read.
                    int newOrderNo;
                    try
                    {
                        newOrderNo = await connection.ExecuteScalarAsync<int>(sqlInsert, new
                        {
                            HORSEREGNO = localVeh.RegNo != null ? localVeh.RegNo.ToString().Trim() : cleanReg,
                            FLEETNO = localVeh.FleetNo != null ? localVeh.FleetNo.ToString().Trim() : "",
                            ORDERDATE = orderDateRaw.Date,
                            ORDERTIME = orderDateRaw.ToString("HH:mm:ss"),
                            ORDERLITER = roundedLitres,
                            DEPOTPRICE = orderCostPrice,
                            ORDERAMOUNT = roundedOrderCostPrice,
                            ORDERCOSTPRICE = localDepotCostPrice,
                            DEPOTCODE = dynamicDepotCode,
                            ODOREADING = item.Odometer,
                            SUBCODE = subCode,
                            COSTGROUP = localVeh.CostGroup != null ? Convert.ToInt32(localVeh.CostGroup) : 0,
                            VEHGROUP = localVeh.VehGroup != null ? Convert.ToInt32(localVeh.VehGroup) : 0,
                            controllernotification = localVeh.Controller != null ? localVeh.Controller.ToString().Trim() : "",
                            acontrollernotification = localVeh.AController != null ? localVeh.AController.ToString().Trim() : "",
                            fueltype = localDepotFuelType,
                            CRE_INVNO = tfnOrderNo,
                            tfnorderno = tfnOrderNo
                        });
                    }
                    catch (Exception dbEx)
                    {
                        // The database message is passed back in the item result, and processing
                        // moves on to the next transaction.
                        failedCount++;
                        responseLogs.Add(new { transactionId = txIdStr, orderNumber = tfnOrderNo, success = false, message = $"Database error creating order: {dbEx.Message}" });
                        continue;
                    }

                    // Counted as created right after the insert; later steps that fail do not undo
                    // the insert or this count.
                    createdCount++;

                    // Store the local order number as customer reference on the cached TFN transaction
                    try
                    {
                        // The guard on @TfnOrderNo != '' stops a blank order number from matching
                        // every cached row with a blank order number; with a blank number, only
                        // the transaction id can match.
                        await connection.ExecuteAsync(@"
                        UPDATE tfn_completed_transactions
                        SET customer_reference = @OrderNoStr
                        WHERE transaction_id = @TxId OR (order_number = @TfnOrderNo AND @TfnOrderNo != '')",
                            new { OrderNoStr = newOrderNo.ToString(), TxId = txIdStr, TfnOrderNo = tfnOrderNo });
                    }
                    catch { }

                    bool pushed = false;
                    string pushMsg = "";
                    // A customer number on the item overrides the request-level subcontractor for
                    // the TFN calls of this item only.
                    var itemSubContractor = !string.IsNullOrWhiteSpace(item.CustomerNumber) ? item.CustomerNumber.Trim() : requestSubContractor;

                    // Write the local order number into the TFN order's CustomerReference
                    if (!string.IsNullOrWhiteSpace(tfnOrderNo) && !string.IsNullOrWhiteSpace(requestUsername) && !string.IsNullOrWhiteSpace(requestPassword))
                    {
                        try
                        {
                            // For a compound number only the last non-empty, trimmed segment is
                            // used, so "ABC / 123" becomes "123"; numbers without '/' are passed
                            // as they are.
                            string queryOrderId = tfnOrderNo.Contains('/')
                                ? tfnOrderNo.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Last()
                                : tfnOrderNo;

                            // The full TFN order is read first so that the update can send it back
                            // whole with only CustomerReference changed.
                            var getOrderResult = await _tfnService.GetOrderDetailsAsync(
                                requestEnv, requestUsername, requestPassword,
                                itemSubContractor, queryOrderId, "3");

                            if (getOrderResult.Success && getOrderResult.Order != null)
                            {
                                var updatedOrder = getOrderResult.Order;
                                // CustomerReference is set to the new local order number, which
                                // ties the TFN order to the dieseltrans row.
                                updatedOrder.CustomerReference = newOrderNo.ToString();
                                
                                // Determine the order number to use in the URL (fallback to queryOrderId if OrderNumber is empty)
                                string orderNumberForUrl = !string.IsNullOrWhiteSpace(updatedOrder.OrderNumber) ? updatedOrder.OrderNumber : queryOrderId;
                                
                                var updateResult = await _tfnService.UpdateOrderAsync(
                                    requestEnv, requestUsername, requestPassword,
                                    itemSubContractor, orderNumberForUrl, updatedOrder);
                                // A failed TFN update leaves the local order in place; the item is
                                // still reported as a success, with tfnSyncSuccess false and the
                                // service's message.
                                pushed = updateResult.Success;
                                pushMsg = updateResult.Message;
                                if (pushed)
                                {
                                    syncedCount++;
                                }
                            }
                            else
                            {
                                // When the GET fails or returns no order, no update is attempted,
                                // and the local link written above is the only one.
                                pushMsg = $"Local order #{newOrderNo} linked to TFN Order '{tfnOrderNo}' locally (GET /api/Orders returned: {getOrderResult.Message})";
                            }
                        }
                        catch (Exception syncEx)
                        {
                            pushMsg = $"Local order #{newOrderNo} linked locally; TFN CustomerReference update error: {syncEx.Message}";
                        }
                    }
                    else
                    {
                        // Reached whenever the TFN order number, the username or the password is
                        // blank, so no TFN call is made.
                        pushMsg = "No UtilisedOrder number on TFN transaction; linked via TransactionID locally.";
                    }

                    // DEPOTPRICE holds the resolved subcontractor unit price, ORDERCOSTPRICE the
                    // depot cost price, and orderCost the rounded total.
                    responseLogs.Add(new { transactionId = txIdStr, orderNumber = tfnOrderNo, success = true, orderNo = newOrderNo, regNo = localVeh.RegNo != null ? localVeh.RegNo.ToString().Trim() : cleanReg, subCode = subCode, depotCode = dynamicDepotCode, liters = roundedLitres, depotPrice = orderCostPrice, orderCostPrice = localDepotCostPrice, orderCost = roundedOrderCostPrice, tfnSyncSuccess = pushed, tfnSyncMessage = pushMsg, message = $"Created Open Order #{newOrderNo} (DEPOTPRICE: R {orderCostPrice:N4}, ORDERCOSTPRICE: R {localDepotCostPrice:N4})." });
                }

                // Overall success means at least one order was created; synced and failed counts
                // are reported alongside, never in place of it.
                return Ok(new
                {
                    success = createdCount > 0,
                    created = createdCount,
                    synced = syncedCount,
                    failed = failedCount,
                    details = responseLogs,
                    message = $"Created {createdCount} open diesel order(s) in dieseltrans ({syncedCount} TFN order reference(s) updated, {failedCount} failed/skipped)."
                });
            }
        }
    }
}
