/*
 * Turns a batch of selected supplier diesel transactions into open orders in the local dieseltrans
 * table, and returns one result entry per requested order plus running totals. The action first
 * adds any of four dieseltrans columns that are missing. It then resolves the paired supplier
 * partner, an order-by code and the local depot list once for the whole batch. Each order is then
 * validated, checked for duplicates, matched to a non-suspended local truck and a local depot,
 * priced from depot_price_list with subcontractor overrides, and inserted. A failing order is
 * recorded and skipped without stopping the rest, and every query runs on the one connection
 * opened at the start.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        [HttpPost("diesel-onboarding/create-orders")]
        public async Task<IActionResult> CreateDieselOnboardingOrders([FromBody] DieselOnboardingCreateOrdersRequestDto request)
        {
            // A null body, a null list or an empty list is rejected before any database work, so
            // no connection is opened for an empty request.
            if (request == null || request.Orders == null || request.Orders.Count == 0)
            {
                return BadRequest(new { success = false, message = "Please select at least one transaction to create orders." });
            }

            // The connection is disposed when the action returns and is reused by every query
            // below. This matters for the insert, because LAST_INSERT_ID() reads the id from the
            // same session that ran the INSERT.
            using var localConn = _dbConnectionFactory.CreateConnection();

            // 0. Schema Safeguard - Run dynamic INFORMATION_SCHEMA checks to ensure existence of required columns
            try
            {
                // Reads the lower-cased column names of dieseltrans in the current schema, so
                // later steps can tell which of the required columns already exist.
                var colsInDb = await localConn.QueryAsync<string>(@"
                    SELECT LOWER(COLUMN_NAME)
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'dieseltrans';");

                // The set ignores case, so a column stored as ORDERCOSTPRICE still matches the
                // lower-case name checked below.
                var colSet = colsInDb.ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Each missing column is added with a default or as nullable, so existing rows
                // stay valid. Any error, including one from reading INFORMATION_SCHEMA, is
                // swallowed by the catch below and the request carries on with the schema as it
                // is.
                if (!colSet.Contains("ordercostprice"))
                {
                    await localConn.ExecuteAsync(@"ALTER TABLE dieseltrans ADD COLUMN `ORDERCOSTPRICE` DECIMAL(18,4) NOT NULL DEFAULT 0.0000;");
                }
                if (!colSet.Contains("onlineorderno"))
                {
                    await localConn.ExecuteAsync(@"ALTER TABLE dieseltrans ADD COLUMN `onlineorderno` VARCHAR(50) NULL;");
                }
                if (!colSet.Contains("fuelonlinesystem"))
                {
                    await localConn.ExecuteAsync(@"ALTER TABLE dieseltrans ADD COLUMN `fuelonlinesystem` CHAR(1) NOT NULL DEFAULT 'N';");
                }
                if (!colSet.Contains("orderbycode"))
                {
                    await localConn.ExecuteAsync(@"ALTER TABLE dieseltrans ADD COLUMN `ORDERBYCODE` VARCHAR(20) NULL;");
                }
            }
            catch
            {
                // Swallow elevated metadata query failures
            }

            // 1. Resolve paired local diesel supplier partner
            var partner = await ResolvePartnerForDieselOnboardingAsync(localConn, request.PartnerId, request.PartnerCode);
            // The batch cannot go on without a paired partner, because its supplier code is passed
            // to depot matching for every order.
            if (partner == null)
            {
                return BadRequest(new { success = false, message = "Diesel supplier partner record not found. Please pair the diesel supplier first in Intercompany Setup." });
            }

            // The dynamic supplier_code becomes a trimmed string, and null becomes an empty
            // string, so depot matching never receives null.
            string safePartnerSupplierCode = Convert.ToString(partner.supplier_code ?? "")?.Trim() ?? "";

            // 2. Resolve the order-by code
            var orderByCode = await ResolveSafeOrderByCodeAsync(localConn);

            // 3. Load Local Fuel Depots for matching fallback
            List<dynamic> localDepots = await LoadLocalDieselDepotsForOnboardingAsync(localConn);

            // The counters and the results list gather per-order outcomes. Every order ends in
            // exactly one results entry, either a failure with a message or a success.
            var results = new List<object>();
            int createdCount = 0;
            int supplierRefUpdatedCount = 0;
            int failedCount = 0;

            foreach (var item in request.Orders)
            {
                // Supplier order numbers are compared both as text and as numbers. For example, "
                // 1234 " is trimmed to "1234" and parses to 1234.
                var remoteOrderNoStr = (item.RemoteOrderNo ?? string.Empty).Trim();
                // When parsing fails, TryParse leaves remoteOrderNoInt at 0, so "ABC" is rejected
                // by the check below.
                int.TryParse(remoteOrderNoStr, out var remoteOrderNoInt);
                var selectedReg = (item.SelectedRegNo ?? string.Empty).Trim();
                // Spaces are removed and the text is upper-cased, so "ab 12 cd" becomes "AB12CD".
                // This matches how the truck query normalises REGISTRATIONO.
                var cleanReg = selectedReg.Replace(" ", "").ToUpperInvariant();

                // Rejects an empty number and any number that does not parse to a positive int,
                // such as "0", "-5" or "12A".
                if (string.IsNullOrWhiteSpace(remoteOrderNoStr) || remoteOrderNoInt <= 0)
                {
                    failedCount++;
                    results.Add(new { remoteOrderNo = remoteOrderNoStr, success = false, message = "Invalid supplier order number." });
                    continue;
                }

                if (string.IsNullOrWhiteSpace(cleanReg))
                {
                    failedCount++;
                    results.Add(new { remoteOrderNo = remoteOrderNoStr, success = false, message = "No local vehicle registration selected." });
                    continue;
                }

                // Zero or negative litres would produce a zero or negative order amount, so such
                // orders are refused before any lookup.
                if (item.Litres <= 0m)
                {
                    failedCount++;
                    results.Add(new { remoteOrderNo = remoteOrderNoStr, success = false, message = "Order litres must be greater than zero." });
                    continue;
                }

                // Check if this specific supplier order number already exists in local dieseltrans
                dynamic existingOrder = null;
                // The first query also looks at onlineorderno. If it throws, for example because
                // the column could not be added above, the catch reruns the same check without
                // that column.
                try
                {
                    const string existingSql = @"
                        SELECT ODERNO
                        FROM dieseltrans
                        WHERE COALESCE(CANCELORDER, 'N') != 'Y'
                          AND (
                              stsuborderno = @RemoteNoInt
                              OR TRIM(COALESCE(onlineorderno, '')) = @RemoteNoStr
                              OR TRIM(COALESCE(PASTELREF, '')) = @RemoteNoStr
                          )
                        LIMIT 1;";
                    // The int parameter is compared with the numeric stsuborderno. The string
                    // parameter is compared with the trimmed text reference columns.
                    existingOrder = await localConn.QueryFirstOrDefaultAsync(existingSql, new { RemoteNoInt = remoteOrderNoInt, RemoteNoStr = remoteOrderNoStr });
                }
                catch
                {
                    const string existingSqlFallback = @"
                        SELECT ODERNO
                        FROM dieseltrans
                        WHERE COALESCE(CANCELORDER, 'N') != 'Y'
                          AND (stsuborderno = @RemoteNoInt OR TRIM(COALESCE(PASTELREF, '')) = @RemoteNoStr)
                        LIMIT 1;";
                    existingOrder = await localConn.QueryFirstOrDefaultAsync(existingSqlFallback, new { RemoteNoInt = remoteOrderNoInt, RemoteNoStr = remoteOrderNoStr });
                }

                // An order whose supplier number already appears on a non-cancelled local order is
                // counted as failed and reports that local order number. This keeps a repeated
                // submission from creating a second order.
                if (existingOrder != null)
                {
                    failedCount++;
                    results.Add(new { 
                        remoteOrderNo = remoteOrderNoStr, 
                        success = false, 
                        localOrderNo = Convert.ToInt32(existingOrder.ODERNO),
                        message = $"Supplier Order #{remoteOrderNoStr} already has local Order #{existingOrder.ODERNO} in dieseltrans."
                    });
                    continue;
                }

                // ==========================================================
                // DATA LINKED PROFESSIONAL MATRIX RESOLVER (Truckinfo, Subgeneralinfo, subsdepotprice, and depot_price_list)
                // ==========================================================
                const string truckSql = @"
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
                    LIMIT 1;";
                // Matches the registration without regard to spaces or case, and only against
                // trucks that are not suspended. An empty or zero CRNUMBER is replaced by '999999'
                // as SubCode, and that same value is used to join subgeneralinfo.
                var truck = await localConn.QueryFirstOrDefaultAsync(truckSql, new { CleanReg = cleanReg });

                if (truck == null)
                {
                    failedCount++;
                    results.Add(new { remoteOrderNo = remoteOrderNoStr, success = false, message = $"Vehicle '{selectedReg}' does not exist in local truckinfo." });
                    continue;
                }

                // 2. Match remote supplier depot to local depot (to resolve DEPOTCODE)
                dynamic matchedDepot = null;
                // A positive depot code supplied with the order is tried first against the local
                // depot list. If it is not in that list, the code falls through to matching by the
                // supplier's depot code, depot name and partner supplier code.
                long? preLockedDepotCode = item.DepotCode;
                if (preLockedDepotCode != null && preLockedDepotCode > 0)
                {
                    matchedDepot = localDepots.FirstOrDefault(d => Convert.ToInt32(d.DepotCode) == item.DepotCode.Value);
                }

                if (matchedDepot == null)
                {
                    matchedDepot = MatchLocalSupplierDepot(localDepots, item.RemoteDepotCode, item.RemoteDepotName, safePartnerSupplierCode);
                }

                if (matchedDepot == null)
                {
                    failedCount++;
                    results.Add(new { remoteOrderNo = remoteOrderNoStr, success = false, message = $"Supplier Depot #{item.RemoteDepotCode} ({item.RemoteDepotName}) is not linked to any local Fuel Depot." });
                    continue;
                }

                // The matched depot's code drives the price lookup, the subcontractor override
                // lookup and the DEPOTCODE stored on the order.
                int depotCode = Convert.ToInt32(matchedDepot.DepotCode);

                // 3. Resolve Resolved Matrix Fuel Type (preferred from supplier order)
                // If FuelType is supplied from supplier order, use it. Fallback to Talnomex depot mapping (TalnomexFuelType).
                int targetFuelType = item.FuelType > 0 ? item.FuelType : Convert.ToInt32(matchedDepot.TalnomexFuelType ?? 0);

                // 4. Resolve Order Date from schedule and extract active price
                var orderDate = (item.OrderDate ?? DateTime.Today).Date;
                // A missing order time defaults to 08:00:00. A missing order date falls back to
                // today, and the time of day is dropped so the date comparisons work per day.
                var orderTime = string.IsNullOrWhiteSpace(item.OrderTime) ? "08:00:00" : TruncateSafe(item.OrderTime, 12);

                // 1. Resolve the matching common depot price (from depot_price_list)
                const string priceSql = @"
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
                    LIMIT 1;";
                // Picks one active row for the depot on the order date. A row of the target fuel
                // type is preferred, then the latest FROMDATE, then the highest AUTONO. If no row
                // of that fuel type is active, a row of another fuel type can still be chosen.
                var priceRow = await localConn.QueryFirstOrDefaultAsync(priceSql, new { DepotCode = depotCode, OrderDate = orderDate, FuelType = targetFuelType });

                if (priceRow == null)
                {
                    failedCount++;
                    results.Add(new { remoteOrderNo = remoteOrderNoStr, success = false, message = $"No active price found in depot_price_list for depot #{depotCode} on {orderDate:yyyy-MM-dd}." });
                    continue;
                }

                // The cost price is rounded to four decimals. It is stored as ORDERCOSTPRICE, and
                // a zero value stops the order even if the resolved selling price would be
                // positive.
                decimal localCostPrice = Math.Round(Convert.ToDecimal(priceRow.CostPrice ?? 0m), 4);
                if (localCostPrice <= 0m)
                {
                    failedCount++;
                    results.Add(new { remoteOrderNo = remoteOrderNoStr, success = false, message = $"Local Depot Cost Price (COSTPRICE) is 0.00 for depot #{depotCode} on {orderDate:yyyy-MM-dd}." });
                    continue;
                }

                // 2. Resolve subcontractor price type & custom price per vehicle (with defaults fallback)
                string vehicleSubCode = truck.SubCode?.ToString()?.Trim() ?? "999999";
                // The four candidate prices are rounded to four decimals before
                // ResolvePriceForType chooses among them by price type.
                decimal stdPrice = Math.Round(Convert.ToDecimal(priceRow.StdPrice ?? 0m), 4);
                decimal dedSubPrice = Math.Round(Convert.ToDecimal(priceRow.DedSubPrice ?? 0m), 4);
                decimal specialPrice = Math.Round(Convert.ToDecimal(priceRow.SpecialPrice ?? 0m), 4);
                // Because the query COALESCEs fueltype, this takes the chosen row's fuel type,
                // which can be 0 or differ from targetFuelType when another fuel type's row was
                // selected.
                int resolvedFuelType = priceRow.FuelType != null ? Convert.ToInt32(priceRow.FuelType) : targetFuelType;

                // The defaults come from the truck query: subgeneralinfo's DIESELPRICETYPE, else 0
                // for the '999999' subcode and 1 otherwise. A null value falls back to type 1 with
                // a custom price of 0.
                int effectivePriceType = truck.DieselPriceType is null ? 1 : Convert.ToInt32(truck.DieselPriceType);
                decimal effectiveCustomPrice = truck.DieselCustomPrice is not null ? Convert.ToDecimal(truck.DieselCustomPrice) : 0m;

                // A subsdepotprice row for this subcontractor and depot overrides the defaults.
                // Any query error, such as the table not existing, leaves the defaults from the
                // truck query in place.
                try
                {
                    const string subDepotPriceSql = @"
                        SELECT COALESCE(pricetype, 1) AS PriceType, COALESCE(customprice, 0) AS CustomPrice
                        FROM subsdepotprice
                        WHERE TRIM(crnumber) = @SubCode AND depotcode = @DepotCode
                        LIMIT 1;";
                    var sdepotRow = await localConn.QueryFirstOrDefaultAsync(subDepotPriceSql, new { SubCode = vehicleSubCode, DepotCode = depotCode });
                    if (sdepotRow != null)
                    {
                        effectivePriceType = sdepotRow.PriceType is not null ? Convert.ToInt32(sdepotRow.PriceType) : effectivePriceType;
                        effectiveCustomPrice = sdepotRow.CustomPrice is not null ? Convert.ToDecimal(sdepotRow.CustomPrice) : effectiveCustomPrice;
                    }
                }
                catch { /* swallow missing table exceptions */ }

                // 3. Resolve final depot/rate using effective subcontractor rule
                var resolvedDepotPrice = ResolvePriceForType(effectivePriceType, effectiveCustomPrice, localCostPrice, stdPrice, dedSubPrice, specialPrice);
                // A zero or negative resolved price fails the order, and the message includes the
                // label of the price type that produced it.
                if (resolvedDepotPrice <= 0m)
                {
                    failedCount++;
                    results.Add(new { remoteOrderNo = remoteOrderNoStr, success = false, message = $"Resolved Subcontractor Price ({GetPriceTypeLabel(effectivePriceType)}) is 0.00 for depot #{depotCode} on {orderDate:yyyy-MM-dd}." });
                    continue;
                }

                // Litres keep four decimals and the amount is rounded to cents. For example, 150.5
                // litres at 21.3456 gives 3212.5128, stored as 3212.51.
                var orderLiters = Math.Round(item.Litres, 4);
                var orderAmount = Math.Round(orderLiters * resolvedDepotPrice, 2);

                // 4. Insert OPEN ORDER into Local dieseltrans Database
                const string customerRefInsertSql = @"
                    INSERT INTO dieseltrans (
                        HORSEREGNO, FLEETNO, ORDERDATE, ORDERTIME, ORDERLITER, DEPOTPRICE, ORDERAMOUNT, ORDERCOSTPRICE,
                        INVOICELITERS, INVOICEAMOUNT, INVOICED, SINVOICED, CANCELORDER, DEPOTCODE,
                        CANCELBY, CANCELTIME, ODOREADING, SUBCODE, DRIVERNUMBER,
                        KWSORDER, OILORDER, PASTELREF, COSTGROUP, VEHGROUP,
                        controllernotification, acontrollernotification,
                        stsuborderno, onlineorderno, fuelfulltype, fueltype,
                        fuelonlinesystem, CRE_INVNO, ORDERBYCODE
                    )
                    VALUES (
                        @HORSEREGNO, @FLEETNO, @ORDERDATE, @ORDERTIME, @ORDERLITER, @DEPOTPRICE, @ORDERAMOUNT, @ORDERCOSTPRICE,
                        0, 0, 'N', 'N', 'N', @DEPOTCODE,
                        '', '00:00:00', @ODOREADING, @SUBCODE, @DRIVERNUMBER,
                        @KWSORDER, 'N', @PASTELREF, @COSTGROUP, @VEHGROUP,
                        @controllernotification, @acontrollernotification,
                        @stsuborderno, @onlineorderno, 0, @fueltype,
                        'Y', '', @ORDERBYCODE
                    );
                    SELECT LAST_INSERT_ID();";

                // The INSERT and SELECT LAST_INSERT_ID() run as one batch on the shared
                // connection, so the scalar returned is the new auto-increment order number.
                // Invoice, cancel and oil flags are fixed to 'N' and fuelonlinesystem to 'Y'.
                int localOrderNo;
                try
                {
                    // The supplier order number is written to both PASTELREF and onlineorderno,
                    // while stsuborderno stays 0. This is why the duplicate check above matches on
                    // the text columns.
                    localOrderNo = await localConn.ExecuteScalarAsync<int>(customerRefInsertSql, new
                    {
                        HORSEREGNO = TruncateSafe(truck.RegNo?.ToString(), 50),
                        FLEETNO = TruncateSafe(truck.FleetNo?.ToString(), 50),
                        ORDERDATE = orderDate,
                        ORDERTIME = orderTime,
                        ORDERLITER = orderLiters,
                        DEPOTPRICE = resolvedDepotPrice,
                        ORDERAMOUNT = orderAmount,
                        ORDERCOSTPRICE = localCostPrice,
                        DEPOTCODE = depotCode,
                        ODOREADING = item.Odometer,
                        SUBCODE = vehicleSubCode,
                        DRIVERNUMBER = TruncateSafe(item.DriverNumber, 30),
                        KWSORDER = TruncateSafe(item.DocketNo, 50),
                        PASTELREF = TruncateSafe(remoteOrderNoStr, 50),
                        COSTGROUP = Convert.ToInt32(truck.CostGroup ?? 0),
                        VEHGROUP = Convert.ToInt32(truck.VehGroup ?? 0),
                        controllernotification = TruncateSafe(truck.Controller?.ToString(), 20),
                        acontrollernotification = TruncateSafe(truck.AController?.ToString(), 20),
                        stsuborderno = 0,
                        onlineorderno = TruncateSafe(remoteOrderNoStr, 50),
                        fueltype = resolvedFuelType,
                        ORDERBYCODE = orderByCode
                    });
                }
                catch (Exception exInsert)
                {
                    // An insert error fails only this order. The database message is passed back
                    // in the result, and the loop moves on to the next order.
                    failedCount++;
                    results.Add(new { remoteOrderNo = remoteOrderNoStr, success = false, message = $"Database error creating order: {exInsert.Message}" });
                    continue;
                }

                // The success entry echoes the values actually stored, so the caller can compare
                // price, cost and amount per order. The registration falls back to the cleaned
                // input if the stored one is null.
                createdCount++;
                results.Add(new
                {
                    remoteOrderNo = remoteOrderNoStr,
                    success = true,
                    localOrderNo = localOrderNo,
                    pastelRef = remoteOrderNoStr,
                    regNo = truck.RegNo?.ToString()?.Trim() ?? cleanReg,
                    subCode = vehicleSubCode,
                    depotCode = depotCode,
                    liters = orderLiters,
                    depotPrice = resolvedDepotPrice,
                    costPrice = localCostPrice,
                    amount = orderAmount,
                    supplierRefUpdated = false,
                    supplierRefMessage = $"Supplier Order #{remoteOrderNoStr} saved in PASTELREF (no push to supplier).",
                    message = $"Created Open Order #{localOrderNo} with PASTELREF = {remoteOrderNoStr} (DEPOTPRICE: R {resolvedDepotPrice:N4}, ORDERCOSTPRICE: R {localCostPrice:N4})."
                });
            }

            // The response is always HTTP 200 once the loop runs. The top-level success is true
            // when at least one order was created, and per-order failures are reported only
            // through failedCount and results.
            return Ok(new
            {
                success = createdCount > 0,
                createdCount = createdCount,
                supplierRefUpdatedCount = supplierRefUpdatedCount,
                failedCount = failedCount,
                results = results,
                message = $"Created {createdCount} open diesel order(s) in dieseltrans with Supplier Order # saved in PASTELREF ({failedCount} failed/skipped)."
            });
        }
    }
}
