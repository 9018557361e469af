/*
 * Turns a batch of supplier washbay orders into local open washbay orders and reports a per-order
 * outcome for each one. It resolves the partner, the fallback supplier code, the capturing user
 * code and a mapping catalog once. It then checks each order in turn against existing links, the
 * local vehicle register, the depot and wash-type mappings and the price lists. Only an order that
 * passes every check is written, inside its own transaction and under a named database lock. A
 * failing order is recorded in the results list and counted, and the loop moves on to the next
 * one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Polly;
using Polly.Extensions.Http;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        /// <summary>
        /// Only an empty order list or an unresolved partner produces BadRequest. Every per-order
        /// problem is reported inside an HTTP 200 response, through the results list and
        /// failedCount.
        /// </summary>
        [HttpPost("washbay-onboarding/create-orders")]
        public async Task<IActionResult> CreateWashbayOnboardingOrders([FromBody] WashbayOnboardingCreateOrdersRequestDto request)
        {
            // A null body, a null Orders list and an empty list are all rejected here, before any
            // database connection is opened.
            if (request?.Orders == null || !request.Orders.Any())
            {
                return BadRequest(new { message = "No transactions selected for order creation." });
            }

            using var localConn = _dbConnectionFactory.CreateConnection();
            // BeginTransaction needs an open connection. The same open connection also carries
            // every query, each transaction and the session-level named locks used later.
            if (localConn.State != ConnectionState.Open)
            {
                localConn.Open();
            }

            // The partner row is dynamic, and it is looked up by id or by code. Its column names
            // are read directly below, so a renamed column would only fail at runtime.
            dynamic partner = await ResolvePartnerForWashbayOnboardingAsync(localConn, request.PartnerId, request.PartnerCode);

            if (partner == null)
            {
                return BadRequest(new { message = "No active Intercompany Washbay Supplier partner found." });
            }

            // Starts from washbay_supplier_code, trimmed. If that is null or blank, it falls back
            // to supplier_code, and to "WASHBAY_SUPP" when supplier_code is null. A depot's own
            // StSupplier can still override this value for a given order.
            string effectiveSupplierCode = Convert.ToString(partner.washbay_supplier_code ?? "")?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(effectiveSupplierCode))
            {
                effectiveSupplierCode = Convert.ToString(partner.supplier_code ?? "WASHBAY_SUPP")?.Trim() ?? "WASHBAY_SUPP";
            }

            // This set of supplier codes restricts which catalog rows the depot and wash-type
            // matchers will accept for this partner.
            HashSet<string> partnerSupplierCodes = BuildPartnerWashbaySupplierCodes(partner);
            // This code is written to CAPTUREBY, truncated to 20 characters, and is also passed to
            // the audit sync.
            var userCode = await ResolveSafeOrderByCodeAsync(localConn);
            
            // Preload catalog once!
            var catalog = await LoadWashbayMappingCatalogAsync(localConn, null);

            // Each order adds exactly one entry to results, either a success or a failure. Skipped
            // duplicates count as failures.
            var results = new List<object>();
            int createdCount = 0;
            int failedCount = 0;

            foreach (var item in request.Orders)
            {
                // A missing or blank supplier order number fails this order with an empty
                // RemoteOrderNo in its result, because there is nothing to key the order on.
                var remoteOrderNoStr = (item.RemoteOrderNo ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(remoteOrderNoStr))
                {
                    failedCount++;
                    results.Add(new
                    {
                        RemoteOrderNo = "",
                        Success = false,
                        Message = "Missing Supplier Order Number."
                    });
                    continue;
                }

                // IDEMPOTENCY GUARD: Check if this exact supplier PASTELREF is already linked in local database
                var linkedLocalOrderNo = await localConn.QueryFirstOrDefaultAsync<int?>(@"
                    SELECT ORDERNO
                    FROM washbaytrans
                    WHERE COALESCE(CANCELORDER, 'N') != 'Y'
                      AND (
                          TRIM(COALESCE(PASTELREF, '')) = @RemoteStr
                          OR TRIM(COALESCE(CAST(stsuborderno AS CHAR), '')) = @RemoteStr
                          OR TRIM(COALESCE(externalorderno, '')) = @RemoteStr
                      )
                    LIMIT 1;", new { RemoteStr = remoteOrderNoStr });

                // The query above treats a supplier number as already linked if it matches
                // PASTELREF, stsuborderno or externalorderno on any order that is not cancelled.
                // This check runs without the lock, so it only skips early; it is repeated inside
                // the transaction below.
                if (linkedLocalOrderNo.HasValue && linkedLocalOrderNo.Value > 0)
                {
                    failedCount++;
                    results.Add(new
                    {
                        RemoteOrderNo = remoteOrderNoStr,
                        Success = false,
                        LocalOrderNo = linkedLocalOrderNo.Value,
                        Message = $"Skipped — already linked to local Washbay Order #{linkedLocalOrderNo.Value}."
                    });
                    continue;
                }

                // Only spaces are removed, then the value is uppercased. For example, "ab 12 cd"
                // becomes "AB12CD", which matches the SQL side's
                // REPLACE(UPPER(TRIM(REGISTRATIONO)), ' ', '').
                var cleanReg = (item.SelectedRegNo ?? string.Empty).Replace(" ", "").ToUpperInvariant();
                if (string.IsNullOrEmpty(cleanReg))
                {
                    failedCount++;
                    results.Add(new
                    {
                        RemoteOrderNo = remoteOrderNoStr,
                        Success = false,
                        Message = "No local vehicle registration selected."
                    });
                    continue;
                }

                // SubCode becomes '999999' when CRNUMBER is null, blank or '0'. WashbayPriceType
                // is 0 for those cases and for an explicit '999999'. Otherwise it is the
                // subgeneralinfo MAINPRICETYPE, or 1 when no such row joins. Suspended trucks
                // never match.
                var truck = await localConn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT
                        TRIM(t.REGISTRATIONO) AS RegNo,
                        TRIM(COALESCE(t.FLEETNO, '')) AS FleetNo,
                        CASE
                            WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' THEN '999999'
                            ELSE TRIM(t.CRNUMBER)
                        END AS SubCode,
                        CASE
                            WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' OR TRIM(t.CRNUMBER) = '999999' THEN 0
                            ELSE COALESCE(sg.MAINPRICETYPE, 1)
                        END AS WashbayPriceType,
                        COALESCE(t.COSTGROUP, 0) AS CostGroup,
                        COALESCE(t.VEHGROUP, 0) AS VehGroup,
                        COALESCE(t.CATEGORY, 0) AS VehTypes
                    FROM truckinfo t
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = (
                        CASE
                            WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' THEN '999999'
                            ELSE TRIM(t.CRNUMBER)
                        END
                    )
                    WHERE t.REGISTRATIONO IS NOT NULL
                      AND COALESCE(t.SUSPENDED, 'N') != 'Y'
                      AND REPLACE(UPPER(TRIM(t.REGISTRATIONO)), ' ', '') = @CleanReg
                    LIMIT 1;", new { CleanReg = cleanReg });

                // The order fails if no active truck matches the registration. No vehicle row is
                // ever inserted here.
                if (truck == null)
                {
                    failedCount++;
                    results.Add(new
                    {
                        RemoteOrderNo = remoteOrderNoStr,
                        Success = false,
                        Message = $"Vehicle '{item.SelectedRegNo}' does not exist in local truckinfo (or is suspended). Auto-creating vehicles is disabled."
                    });
                    continue;
                }

                // --- Match supplier Washbay Depot to local Washbay Depot ---
                LocalSupplierWashbayDepotRow? localDepot = null;
                // A positive DepotCode sent in the request is tried first, but only if the catalog
                // contains it. Otherwise the remote depot code and name are matched against the
                // partner's supplier codes.
                if (item.DepotCode.HasValue && item.DepotCode.Value > 0)
                {
                    localDepot = catalog.Depots.FirstOrDefault(d => d.DepotCode == item.DepotCode.Value);
                }

                if (localDepot == null)
                {
                    localDepot = MatchLocalSupplierWashbayDepot(catalog, item.RemoteDepotCode, item.RemoteDepotName, partnerSupplierCodes);
                }

                // A depot row with DepotCode of zero or less counts as unlinked, the same as
                // having no match at all.
                if (localDepot == null || localDepot.DepotCode <= 0)
                {
                    failedCount++;
                    results.Add(new
                    {
                        RemoteOrderNo = remoteOrderNoStr,
                        Success = false,
                        Message = $"Supplier Washbay Depot #{item.RemoteDepotCode} ({item.RemoteDepotName}) is not linked in local Washbay Depots Setup."
                    });
                    continue;
                }

                var depotCode = localDepot.DepotCode;
                // The depot's own StSupplier takes priority over the partner-level supplier code
                // whenever it is not blank.
                var stSupplier = !string.IsNullOrWhiteSpace(localDepot.StSupplier) ? localDepot.StSupplier : effectiveSupplierCode;
                // Only the date part is kept, because price lookups compare against effective
                // dates. A missing order date falls back to the server's local date.
                var orderDate = item.OrderDate?.Date ?? DateTime.Today;

                // Subcode string for price override lookups
                string vehicleSubCode = truck.SubCode?.ToString()?.Trim() ?? "999999";

                // The vehicle's price type picks which master price column is billed, unless a
                // subcode override is found later.
                int washbayPriceType = truck.WashbayPriceType != null ? Convert.ToInt32(truck.WashbayPriceType) : 1;

                // An order with no wash types fails before any pricing work is done.
                if (item.WashTypes == null || item.WashTypes.Count == 0)
                {
                    failedCount++;
                    results.Add(new
                    {
                        RemoteOrderNo = remoteOrderNoStr,
                        Success = false,
                        Message = $"Supplier Order #{remoteOrderNoStr} has no wash types to map."
                    });
                    continue;
                }

                // --- PRE-FLIGHT PRICING AND SAFETY VALIDATION ---
                var resolvedLocalWashTypes = new List<int>();
                // These totals add up across the order's wash types. pricingError stops the loop
                // at the first bad wash type, so a single unmapped or unpriced type fails the
                // whole order.
                decimal totalCostPrice = 0;
                decimal totalDepotPrice = 0;
                string? pricingError = null;

                foreach (var wt in item.WashTypes)
                {
                    // Map local wash type via catalog
                    int localWashType = wt.LocalWashType;
                    // A positive LocalWashType sent in the request is used as is. Otherwise the
                    // remote wash type is resolved through the catalog. If both values are zero or
                    // less, the order fails at the next check.
                    if (localWashType <= 0 && wt.RemoteWashType > 0)
                    {
                        var resolvedWashResult = ResolveSingleWashTypeMapping(catalog, depotCode, item.RemoteDepotCode, wt.RemoteWashType, wt.RemoteWashTypeName, partnerSupplierCodes);
                        localWashType = resolvedWashResult.Item1;
                    }

                    if (localWashType <= 0)
                    {
                        pricingError = $"Supplier washtype #{wt.RemoteWashType} ({wt.RemoteWashTypeName}) is not linked for Washbay Depot #{depotCode}.";
                        break;
                    }

                    // Find effective price from preloaded catalog on memory
                    var lp = FindEffectiveWashbayPriceEntry(catalog.PricelistByDepot, depotCode, localWashType, orderDate);
                    // The catalog price entry must be effective on the order date and must carry a
                    // positive cost price. A zero or negative COSTPRICE is treated the same as
                    // having no entry.
                    if (lp == null || lp.CostPrice <= 0)
                    {
                        pricingError = $"No active Local Cost Price (COSTPRICE) found in washbay_pricelist for Washbay Depot #{depotCode}, Wash Type #{localWashType} on {orderDate:yyyy-MM-dd}.";
                        break;
                    }

                    // Round all master prices to 2 decimals
                    decimal resolvedCostPrice = Math.Round(lp.CostPrice, 2);
                    // Each master price is rounded to 2 decimals before it is chosen or summed, so
                    // both totals are built from the rounded values.
                    decimal resolvedStdPrice = Math.Round(lp.StdPrice, 2);
                    decimal resolvedDebSubPrice = Math.Round(lp.DebSubPrice, 2);
                    decimal resolvedSpecPrice = Math.Round(lp.SpecialPrice, 2);

                    // Get subcode-specific price overrides
                    decimal? subOverride = FindSubWashbayPriceOverride(catalog.SubPriceOverrides, vehicleSubCode, depotCode, localWashType, orderDate);

                    // Resolve billed price from the vehicle's price type unless a subcode override exists
                    decimal resolvedOrderPrice = subOverride.HasValue
                        ? subOverride.Value
                        : ResolveWashbayPriceForType(washbayPriceType, resolvedCostPrice, resolvedStdPrice, resolvedDebSubPrice, resolvedSpecPrice);

                    // The order also fails when the chosen price is zero or less, whether it came
                    // from the price type or from a subcode override.
                    if (resolvedOrderPrice <= 0)
                    {
                        pricingError = $"No active {GetPriceTypeLabel(washbayPriceType)} found for Washbay Depot #{depotCode}, Wash Type #{localWashType} on {orderDate:yyyy-MM-dd}.";
                        break;
                    }

                    // Repeated wash types are not removed, so the same local type sent twice is
                    // priced twice and stored twice. As an example, costs of 120.00 and 80.50
                    // total 200.50, while depot prices of 150.00 and 95.25 total 245.25.
                    resolvedLocalWashTypes.Add(localWashType);
                    totalCostPrice += resolvedCostPrice;
                    totalDepotPrice += resolvedOrderPrice;
                }

                // Orders that fail pricing never open a transaction or take a lock.
                if (!string.IsNullOrEmpty(pricingError))
                {
                    failedCount++;
                    results.Add(new
                    {
                        RemoteOrderNo = remoteOrderNoStr,
                        Success = false,
                        Message = pricingError
                    });
                    continue;
                }

                // The stored totals are kept at two decimals. DEPOTPRICE and AMOUNT share one
                // total, and ORDERCOSTPRICE and INVOICECOSTPRICE share the other.
                totalCostPrice = Math.Round(totalCostPrice, 2);
                totalDepotPrice = Math.Round(totalDepotPrice, 2);

                // --- ALL SAFETY CHECKS PASSED: SAVE TO LOCAL DATABASE USING A LOCAL TRANSACTION ---
                using var tx = localConn.BeginTransaction();
                // Everything for one order — header, wash types, trailers, audit and history —
                // commits or rolls back together. Orders already committed earlier in the batch
                // are kept.
                // A named lock per supplier order number serialises concurrent requests, and the
                // linked-order check is repeated while it is held.
                var supplierOrderLockName = "wb_supp_order_" + TruncateSafe(remoteOrderNoStr, 50);
                // A continue inside this try still runs the finally block, so the lock is released
                // on every path.
                try
                {
                    // MySQL GET_LOCK waits up to 30 seconds for a named, session-level lock. The
                    // 14-character prefix plus at most 50 characters of the order number keeps the
                    // name within MySQL's 64-character limit on lock names.
                    await localConn.ExecuteScalarAsync<int?>("SELECT GET_LOCK(@LockName, 30);", new { LockName = supplierOrderLockName }, tx);

                    // This is the same link check as before, now run under the lock and in the
                    // transaction. A concurrent request that committed the same supplier number
                    // first is therefore seen here.
                    var lockedLinkedOrderNo = await localConn.QueryFirstOrDefaultAsync<int?>(@"
                        SELECT ORDERNO
                        FROM washbaytrans
                        WHERE COALESCE(CANCELORDER, 'N') != 'Y'
                          AND (
                              TRIM(COALESCE(PASTELREF, '')) = @RemoteStr
                              OR TRIM(COALESCE(CAST(stsuborderno AS CHAR), '')) = @RemoteStr
                              OR TRIM(COALESCE(externalorderno, '')) = @RemoteStr
                          )
                        LIMIT 1;", new { RemoteStr = remoteOrderNoStr }, tx);

                    // The rollback releases the empty transaction before the duplicate is
                    // reported. The lock itself is released in finally.
                    if (lockedLinkedOrderNo.HasValue && lockedLinkedOrderNo.Value > 0)
                    {
                        tx.Rollback();
                        failedCount++;
                        results.Add(new
                        {
                            RemoteOrderNo = remoteOrderNoStr,
                            Success = false,
                            LocalOrderNo = lockedLinkedOrderNo.Value,
                            Message = $"Skipped — already linked to local Washbay Order #{lockedLinkedOrderNo.Value}."
                        });
                        continue;
                    }

                    // The flag columns are written as 'N', so the row starts as an open,
                    // uncancelled, uninvoiced, incomplete and non-manual order. LAST_INSERT_ID
                    // returns the new ORDERNO created on this same connection.
                    var insertOrderSql = @"
                        INSERT INTO washbaytrans (
                            HORSEREGNO, FLEETNO, ORDERDATE, MANUALTRAN, DEPOTCODE,
                            DEPOTPRICE, AMOUNT, SUBCODE, CAPTUREDATETIME, CAPTUREBY, CANCELORDER,
                            PASTELREF, CINVOICED, SINVOICED, ORDERCOMP, SUPPLIERCODE,
                            ORDERCOSTPRICE, INVOICECOSTPRICE, DOCKET, DRIVER,
                            VEHGROUP, VEHTYPES, COSTGROUP
                        ) VALUES (
                            @HorseRegNo, @FleetNo, @OrderDate, 'N', @DepotCode,
                            @DepotPrice, @Amount, @SubCode, NOW(), @CaptureBy, 'N',
                            @PastelRef, 'N', 'N', 'N', @SupplierCode,
                            @OrderCostPrice, @InvoiceCostPrice, @Docket, @Driver,
                            @VehGroup, @VehTypes, @CostGroup
                        );
                        SELECT LAST_INSERT_ID();";

                    // Each text value is cut to its column width by TruncateSafe. The dynamic
                    // truck group fields become ints, with 0 used when they are null.
                    var newOrderNo = await localConn.ExecuteScalarAsync<int>(insertOrderSql, new
                    {
                        HorseRegNo = TruncateSafe(truck.RegNo?.ToString()?.ToUpperInvariant(), 50),
                        FleetNo = TruncateSafe(truck.FleetNo?.ToString()?.ToUpperInvariant(), 50),
                        OrderDate = orderDate,
                        DepotCode = depotCode,
                        DepotPrice = totalDepotPrice,
                        Amount = totalDepotPrice,
                        SubCode = vehicleSubCode,
                        CaptureBy = TruncateSafe(userCode, 20),
                        PastelRef = TruncateSafe(remoteOrderNoStr, 50),
                        SupplierCode = TruncateSafe(stSupplier, 30),
                        OrderCostPrice = totalCostPrice,
                        InvoiceCostPrice = totalCostPrice,
                        Docket = TruncateSafe(item.DocketNo, 50),
                        Driver = TruncateSafe(item.Driver, 50),
                        VehGroup = truck.VehGroup != null ? Convert.ToInt32(truck.VehGroup) : 0,
                        VehTypes = truck.VehTypes != null ? Convert.ToInt32(truck.VehTypes) : 0,
                        CostGroup = truck.CostGroup != null ? Convert.ToInt32(truck.CostGroup) : 0
                    }, tx);

                    // Insert wash type mappings
                    foreach (var localWashTypeId in resolvedLocalWashTypes)
                    {
                        // One washordertypes row is inserted per resolved wash type, in request
                        // order, and each row carries the depot code.
                        await localConn.ExecuteAsync(@"
                            INSERT INTO washordertypes (ORDERNO, WASHTYPE, DEPOTCODE)
                            VALUES (@OrderNo, @WashType, @DepotCode);",
                            new { OrderNo = newOrderNo, WashType = localWashTypeId, DepotCode = depotCode }, tx);
                    }

                    // Insert trailers when the supplier order includes them
                    if (item.Trailers != null && item.Trailers.Count > 0)
                    {
                        // Trailers with a blank registration are skipped. A missing or
                        // non-positive position takes the next default number. For positions [0,
                        // 3, 0], the stored values are 1, 3 and 2.
                        int defaultPos = 1;
                        foreach (var tr in item.Trailers.Where(t => !string.IsNullOrWhiteSpace(t.TrailerRegNo)))
                        {
                            await localConn.ExecuteAsync(@"
                                INSERT INTO washbaytrailers (WASHBAYORDER, TRAILERREGNO, TRAILERPOS)
                                VALUES (@OrderNo, @TrailerRegNo, @TrailerPos);",
                                new
                                {
                                    OrderNo = newOrderNo,
                                    TrailerRegNo = TruncateSafe(tr.TrailerRegNo.ToUpperInvariant(), 30),
                                    TrailerPos = tr.TrailerPos > 0 ? tr.TrailerPos : defaultPos++
                                }, tx);
                        }
                    }

                    // Sync washbay audit records
                    await WashbaysController.SyncWashbayAuditTransAsync(localConn, newOrderNo, userCode, tx);

                    // Archive the washbay order to history
                    await WashbaysController.ArchiveWashbayOrderToHistAsync(localConn, tx, newOrderNo, _logger);

                    // The header, wash types, trailers, audit rows and history archive become
                    // visible together only at this commit.
                    tx.Commit();

                    // The success entry echoes the local order number, prices and wash-type count
                    // so the caller can reconcile each order without querying again.
                    createdCount++;
                    results.Add(new
                    {
                        RemoteOrderNo = remoteOrderNoStr,
                        Success = true,
                        LocalOrderNo = newOrderNo,
                        Supplier = remoteOrderNoStr,
                        RegNo = truck.RegNo?.ToString()?.Trim() ?? cleanReg,
                        SubCode = vehicleSubCode,
                        DepotCode = depotCode,
                        WashTypeCount = resolvedLocalWashTypes.Count,
                        DepotPrice = totalDepotPrice,
                        CostPrice = totalCostPrice,
                        Amount = totalDepotPrice,
                        VehicleAutoCreated = false,
                        Message = $"Supplier Order #{remoteOrderNoStr} saved in PASTELREF (no push to supplier).",
                        LocalInvoiceNarration = $"Created Open Washbay Order #{newOrderNo} with PASTELREF = {remoteOrderNoStr} (DEPOTPRICE: R {totalDepotPrice:N2}, ORDERCOSTPRICE: R {totalCostPrice:N2})."
                    });
                }
                catch (Exception exInner)
                {
                    // Any exception in the write steps, including ones from the audit sync or the
                    // archive, rolls back this order alone. The exception message is returned in
                    // the result.
                    tx.Rollback();
                    failedCount++;
                    results.Add(new
                    {
                        RemoteOrderNo = remoteOrderNoStr,
                        Success = false,
                        Message = $"Database error creating washbay order: {exInner.Message}"
                    });
                }
                finally
                {
                    // RELEASE_LOCK is a session-level call, so it runs outside the finished
                    // transaction. DO discards the result of the call.
                    await localConn.ExecuteAsync("DO RELEASE_LOCK(@LockName);", new { LockName = supplierOrderLockName });
                }
            }

            // The top-level success flag is true if at least one order was created. failedCount
            // covers both skipped and failed orders.
            return Ok(new
            {
                success = createdCount > 0,
                count = createdCount,
                failedCount = failedCount,
                results = results,
                message = $"Created {createdCount} open washbay order(s) in washbaytrans with Supplier Order # saved in PASTELREF ({failedCount} failed/skipped)."
            });
        }
    }
}
