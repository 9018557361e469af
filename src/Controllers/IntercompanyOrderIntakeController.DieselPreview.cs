/*
 * Builds a preview of a diesel supplier's remote fuel transactions over a date range and pairs
 * each one with local orders, trucks, depots and prices. It resolves the supplier partner and
 * company names, fetches the remote rows, and then preloads in-memory lookups: trucks by
 * normalized registration, per-customer depot price overrides, local depots, depot price lists by
 * depot, and recent local diesel orders indexed four ways. Each remote transaction with positive
 * effective litres is then matched against those lookups, priced from the active depot price entry
 * and the customer's price type, checked against the supplier's unit price, and given warnings.
 * The rows are returned as anonymous JSON objects. Any exception not handled locally is logged and
 * returned as a 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using MySqlConnector;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Middleware;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        /// <summary>
        /// Preview remote diesel orders from supplier for onboarding assistance.
        /// </summary>
        [HttpPost("preview-diesel")]
        public async Task<IActionResult> PreviewDieselOrdersAsync([FromBody] DieselOnboardingPreviewRequestDto request)
        {
            // A missing or unparseable body is rejected before a connection is opened.
            if (request == null) return BadRequest(new { error = "Request payload is required." });

            // With no dates supplied the window is the last seven days up to today. Both ends are
            // cut to midnight, so time parts in the request are ignored.
            var startDate = (request.StartDate ?? DateTime.Today.AddDays(-7)).Date;
            var endDate = (request.EndDate ?? DateTime.Today).Date;
            // A reversed range is swapped rather than rejected, so a start after the end still
            // gives a valid window.
            if (endDate < startDate)
            {
                var temp = endDate;
                endDate = startDate;
                startDate = temp;
            }

            // This one connection serves the partner lookup and every local query below, and it is
            // disposed when the method returns on any path.
            using var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // 1. Resolve the diesel supplier partner
                var partner = await ResolvePartnerForDieselOnboardingAsync(connection, request.PartnerId, request.PartnerCode);

                // Without a partner row there is no supplier code to match depots against, so the
                // request stops here with guidance.
                if (partner == null)
                {
                    return BadRequest(new { error = "Diesel supplier partner record not found. Please pair the diesel supplier first in Administration -> Intercompany Setup." });
                }

                // Both values are trimmed and null-safe. supCode is reused below for the
                // subgeneralinfo name lookup, depot matching and the response.
                string supCode = Convert.ToString(partner.supplier_code ?? "")?.Trim() ?? "";
                string supName = Convert.ToString(partner.partner_name ?? "")?.Trim() ?? "";

                string localSubName = "";
                try
                {
                    // The local name lookup runs only when a supplier code exists. If it is
                    // skipped or the query throws, localSubName stays empty.
                    if (!string.IsNullOrWhiteSpace(supCode))
                    {
                        // The code is compared against a trimmed CRNUMBER, so stored values with
                        // padding still match.
                        var fuelSupplierRow = await connection.QueryFirstOrDefaultAsync<string>(
                            "SELECT COALESCE(CRNAME, '') FROM subgeneralinfo WHERE TRIM(CRNUMBER) = @Code LIMIT 1;",
                            new { Code = supCode });
                        localSubName = fuelSupplierRow ?? "";
                    }
                }
                catch { /* optional; fall back to partner name */ }

                // 2. Resolve the supplier's display name
                string resolvedSupName = await ResolvePartnerDisplayNameAsync(supName, "", localSubName, null);

                // 3. Get the local company name
                string compName = string.Empty;
                try
                {
                    // Only the first companyinfo row is read. Its name is passed to the remote
                    // fetch and stays empty if the query fails.
                    var compRow = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT COALESCE(COMPANYNAME, '') AS coname FROM companyinfo LIMIT 1;");
                    if (compRow != null)
                    {
                        compName = Convert.ToString(compRow.coname ?? "") ?? "";
                    }
                }
                catch { }

                // 4. Fetch the supplier's diesel transactions
                (bool success, string error, string source, List<RemoteSupplierDieselTx> rows) result =
                    await FetchSupplierDieselTransactionsAsync(partner, compName, startDate, endDate);

                // A failed remote fetch returns its own error text as a 400 and builds no preview.
                if (!result.success)
                {
                    return BadRequest(new { error = result.error });
                }

                // Rows with zero or negative effective litres are dropped, so they are never
                // priced, matched or counted.
                var remoteTransactions = result.rows
                    .Where(t => t.EffectiveLitres > 0m)
                    .ToList();

                // 5. Load local trucks keyed by normalized registration number
                var trucks = await connection.QueryAsync<dynamic>(@"
                    SELECT 
                        TRIM(t.REGISTRATIONO) AS RegNo,
                        TRIM(COALESCE(t.FLEETNO, '')) AS FleetNo,
                        CASE 
                            WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' THEN '999999' 
                            ELSE TRIM(t.CRNUMBER) 
                        END AS SubCode,
                        COALESCE(NULLIF(TRIM(sg.CRNAME), ''), 'OWN FLEET') AS SubName,
                        COALESCE(sg.DIESELPRICETYPE, CASE WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' OR TRIM(t.CRNUMBER) = '999999' THEN 0 ELSE 1 END) AS DieselPriceType,
                        COALESCE(sg.dieselcustomprice, 0) AS DieselCustomPrice
                    FROM truckinfo t
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = (
                        CASE 
                            WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' THEN '999999' 
                            ELSE TRIM(t.CRNUMBER) 
                        END
                    )
                    WHERE t.REGISTRATIONO IS NOT NULL 
                      AND TRIM(t.REGISTRATIONO) != ''
                      AND COALESCE(t.SUSPENDED, 'N') != 'Y';");

                // The key is compared case-insensitively and keeps only the first truck seen for
                // each normalized registration, so duplicate registrations resolve to whichever
                // row the query returned first.
                var horseMap = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
                foreach (var truck in trucks)
                {
                    // Spaces are removed and the text is upper-cased, so "ab 12 cd" and "AB12CD"
                    // both become the key AB12CD. The remote horse registration is normalized the
                    // same way below.
                    string regKey = (truck.RegNo?.ToString() ?? "").Replace(" ", "").Trim().ToUpperInvariant();
                    if (!string.IsNullOrEmpty(regKey) && !horseMap.ContainsKey(regKey))
                        horseMap[regKey] = truck;
                }

                // 6. Load per-customer depot price overrides
                var subsDepotOverrides = new Dictionary<string, (int PriceType, decimal CustomPrice)>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    var overrideRows = await connection.QueryAsync<dynamic>(@"
                        SELECT TRIM(crnumber) AS SubCode, depotcode AS DepotCode, COALESCE(pricetype, 1) AS PriceType, COALESCE(customprice, 0) AS CustomPrice
                        FROM subsdepotprice
                        WHERE crnumber IS NOT NULL AND TRIM(crnumber) != '';");

                    foreach (var ov in overrideRows)
                    {
                        // The key has the form "SubCode|DepotCode", for example "123456|7". The
                        // pricing step below builds the same form from the matched truck's sub
                        // code and the local depot code. A later row with the same key replaces an
                        // earlier one.
                        string key = $"{ov.SubCode?.ToString()?.Trim()}|{Convert.ToInt32(ov.DepotCode ?? 0)}";
                        int priceType = ov.PriceType != null ? Convert.ToInt32(ov.PriceType) : 1;
                        decimal customPrice = ov.CustomPrice != null ? Convert.ToDecimal(ov.CustomPrice) : 0m;
                        subsDepotOverrides[key] = (priceType, customPrice);
                    }
                }
                catch { }

                // The depot list is passed to MatchLocalSupplierDepot once per transaction,
                // together with the remote depot code, name and supplier code.
                var localDepots = await LoadLocalDieselDepotsForOnboardingAsync(connection);

                // 7. Load local depot price lists grouped by depot
                var priceListByDepot = new Dictionary<int, List<LocalPriceListEntry>>();
                try
                {
                    // All price-list rows are loaded without a date filter. Date validity is
                    // checked per transaction in memory, against each transaction's own order
                    // date.
                    var priceEntries = await connection.QueryAsync<LocalPriceListEntry>(@"
                        SELECT 
                            AUTONO AS AutoNo,
                            DEPOTCODE AS DepotCode,
                            FROMDATE AS FromDate,
                            TODATE AS ToDate,
                            COALESCE(COSTPRICE, 0) AS CostPrice,
                            COALESCE(STDPRICE, 0) AS StdPrice,
                            COALESCE(DEDSUBPRICE, 0) AS DedSubPrice,
                            COALESCE(SPECIALPRICE, 0) AS SpecialPrice,
                            COALESCE(fueltype, 0) AS FuelType
                        FROM depot_price_list;");

                    foreach (var entry in priceEntries)
                    {
                        // Entries are grouped by DepotCode. If this query fails the dictionary
                        // stays empty, so every transaction ends up with zero prices.
                        if (!priceListByDepot.TryGetValue(entry.DepotCode, out var depotList))
                        {
                            depotList = new List<LocalPriceListEntry>();
                            priceListByDepot[entry.DepotCode] = depotList;
                        }
                        depotList.Add(entry);
                    }
                }
                catch { }

                // 8. Fetch local orders matched using multiple key attributes
                Dictionary<int, dynamic> orderByNoMap = new Dictionary<int, dynamic>();
                Dictionary<int, dynamic> orderByStSubMap = new Dictionary<int, dynamic>();
                Dictionary<string, dynamic> orderByOnlineMap = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, dynamic> orderByInvoiceMap = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);

                // With no remote transactions the four order maps stay empty and the order queries
                // are skipped.
                if (remoteTransactions.Count > 0)
                {
                    // Zero and negative numbers are left out, because they cannot identify an
                    // order. Below, these remote order numbers are looked up against the local
                    // stsuborderno column.
                    var remoteOrderNos = remoteTransactions
                        .Select(t => t.RemoteOrderNo)
                        .Where(n => n > 0)
                        .Distinct()
                        .ToArray();

                    // Below, these remote stsuborderno values are looked up against the local
                    // ODERNO, so each side's cross-reference field points at the other side's
                    // order number.
                    var stSubOrderNos = remoteTransactions
                        .Select(t => t.RemoteStSubOrderNo)
                        .Where(n => n > 0)
                        .Distinct()
                        .ToArray();

                    IEnumerable<dynamic> localOrders;
                    try
                    {
                        // Local orders that are not cancelled are included if they are dated up to
                        // 45 days before the window start, or if they are linked through either ID
                        // list. A remote start at day 50 therefore loads local orders from day 5
                        // onward. Each empty list is replaced by a single -1 and its flag is set
                        // to 0, so the IN clause always has a value but matches nothing.
                        localOrders = await connection.QueryAsync<dynamic>(@"
                            SELECT 
                                ODERNO,
                                COALESCE(stsuborderno, 0) AS StSubOrderNo,
                                TRIM(COALESCE(onlineorderno, '')) AS OnlineOrderNo,
                                TRIM(COALESCE(PASTELREF, '')) AS PastelRef,
                                TRIM(COALESCE(CRE_INVNO, '')) AS CreInvNo,
                                COALESCE(INVOICED, 'N') AS Invoiced,
                                COALESCE(SINVOICED, 'N') AS SInvoiced
                            FROM dieseltrans
                            WHERE COALESCE(CANCELORDER, 'N') != 'Y'
                              AND (
                                  DATE(ORDERDATE) >= DATE_SUB(@StartDate, INTERVAL 45 DAY)
                                  OR (@HasLinkedLocal = 1 AND ODERNO IN @LinkedLocalNos)
                                  OR (@HasRemoteInts = 1 AND stsuborderno IN @RemoteInts)
                              )
                            ORDER BY ODERNO DESC;",
                            new
                            {
                                StartDate = startDate,
                                HasLinkedLocal = stSubOrderNos.Length > 0 ? 1 : 0,
                                LinkedLocalNos = stSubOrderNos.Length > 0 ? stSubOrderNos : new[] { -1 },
                                HasRemoteInts = remoteOrderNos.Length > 0 ? 1 : 0,
                                RemoteInts = remoteOrderNos.Length > 0 ? remoteOrderNos : new[] { -1 }
                            });
                    }
                    catch (Exception)
                    {
                        // Fallback for schemas without the onlineorderno column
                        localOrders = await connection.QueryAsync<dynamic>(@"
                            SELECT 
                                ODERNO,
                                COALESCE(stsuborderno, 0) AS StSubOrderNo,
                                '' AS OnlineOrderNo,
                                TRIM(COALESCE(PASTELREF, '')) AS PastelRef,
                                TRIM(COALESCE(CRE_INVNO, '')) AS CreInvNo,
                                COALESCE(INVOICED, 'N') AS Invoiced,
                                COALESCE(SINVOICED, 'N') AS SInvoiced
                            FROM dieseltrans
                            WHERE COALESCE(CANCELORDER, 'N') != 'Y'
                              AND DATE(ORDERDATE) >= DATE_SUB(@StartDate, INTERVAL 45 DAY)
                            ORDER BY ODERNO DESC;",
                            new { StartDate = startDate });
                    }

                    // Each local order is indexed in every map its fields allow. Rows come in
                    // descending ODERNO order, and each map keeps its first entry, so the highest
                    // order number wins when keys collide.
                    foreach (var lo in localOrders)
                    {
                        int orderNo = Convert.ToInt32(lo.ODERNO ?? 0);
                        if (orderNo > 0 && !orderByNoMap.ContainsKey(orderNo))
                            orderByNoMap[orderNo] = lo;

                        int stSubNo = 0;
                        // stsuborderno is parsed from text, so a non-numeric value yields 0 and is
                        // not indexed.
                        int.TryParse(Convert.ToString(lo.StSubOrderNo ?? "0")?.Trim(), out stSubNo);
                        if (stSubNo > 0 && !orderByStSubMap.ContainsKey(stSubNo))
                            orderByStSubMap[stSubNo] = lo;

                        string onlineNo = Convert.ToString(lo.OnlineOrderNo ?? "")?.Trim() ?? "";
                        if (!string.IsNullOrWhiteSpace(onlineNo) && !orderByOnlineMap.ContainsKey(onlineNo))
                            orderByOnlineMap[onlineNo] = lo;

                        // PastelRef shares the online-order map with OnlineOrderNo. A key already
                        // taken by an online number or an earlier PastelRef is not overwritten.
                        string pastelRef = Convert.ToString(lo.PastelRef ?? "")?.Trim() ?? "";
                        if (!string.IsNullOrWhiteSpace(pastelRef) && !orderByOnlineMap.ContainsKey(pastelRef))
                            orderByOnlineMap[pastelRef] = lo;

                        string creInvNo = Convert.ToString(lo.CreInvNo ?? "")?.Trim() ?? "";
                        // An invoice number of "0" is treated as absent and never indexed. The
                        // same rule applies on the remote side during matching.
                        if (!string.IsNullOrWhiteSpace(creInvNo) && creInvNo != "0" && !orderByInvoiceMap.ContainsKey(creInvNo))
                            orderByInvoiceMap[creInvNo] = lo;
                    }
                }

                // 9. Build formatted transactions list for the UI
                var transactions = new List<object>();
                foreach (var tx in remoteTransactions)
                {
                    // The match is tried by priority, and the first hit wins: the remote sub-order
                    // number as a local ODERNO, then the remote order number as a local
                    // stsuborderno, then the remote order string as an online number or PastelRef,
                    // and finally the invoice number.
                    dynamic? matched = null;
                    if (tx.RemoteStSubOrderNo > 0 && orderByNoMap.TryGetValue(tx.RemoteStSubOrderNo, out var byNo))
                        matched = byNo;
                    else if (tx.RemoteOrderNo > 0 && orderByStSubMap.TryGetValue(tx.RemoteOrderNo, out var byStSub))
                        matched = byStSub;
                    else if (!string.IsNullOrWhiteSpace(tx.RemoteOrderNoStr) && orderByOnlineMap.TryGetValue(tx.RemoteOrderNoStr, out var byOnline))
                        matched = byOnline;
                    else if (!string.IsNullOrWhiteSpace(tx.InvoiceNumber) && tx.InvoiceNumber != "0" && orderByInvoiceMap.TryGetValue(tx.InvoiceNumber, out var byInv))
                        matched = byInv;

                    // An unmatched transaction reports local invoiced flags of "N" and no local
                    // order number.
                    bool isOrderMatched = matched != null;
                    int matchedOrderNo = matched != null ? Convert.ToInt32(matched.ODERNO) : 0;
                    string invoiced = matched != null ? (Convert.ToString(matched.Invoiced ?? "N")?.Trim() ?? "N") : "N";
                    string sInvoiced = matched != null ? (Convert.ToString(matched.SInvoiced ?? "N")?.Trim() ?? "N") : "N";
                    // A remote sub-order number that is set counts as paired unless a different
                    // local order was matched. For example, sub-order 512 matched by invoice to
                    // ODERNO 600 gives false, while the same 512 with no match gives true.
                    bool alreadyPaired = tx.RemoteStSubOrderNo > 0 && (!isOrderMatched || tx.RemoteStSubOrderNo == matchedOrderNo);

                    // This assumes HorseRegNo is not null. An empty result skips truck matching
                    // entirely.
                    string cleanHorse = tx.HorseRegNo.Replace(" ", "").ToUpperInvariant();
                    bool isTruckMatched = false;
                    string matchedHorseReg = string.Empty;
                    string matchedStoredName = string.Empty;
                    string matchedSubCode = string.Empty;
                    string matchedSubName = string.Empty;
                    int matchedDieselPriceType = 1;
                    decimal matchedDieselCustomPrice = 0m;
                    dynamic? matchedTruck = null;

                    // Without a truck match the price type stays 1 and the custom price stays 0,
                    // and the sub code stays empty, so no depot override can apply.
                    if (!string.IsNullOrEmpty(cleanHorse) && horseMap.TryGetValue(cleanHorse, out matchedTruck) && matchedTruck != null)
                    {
                        isTruckMatched = true;
                        matchedHorseReg = matchedTruck.RegNo?.ToString()?.Trim() ?? cleanHorse;
                        matchedStoredName = matchedTruck.FleetNo?.ToString()?.Trim() ?? "";
                        // These fallbacks mirror the SQL defaults, where a blank or zero CRNUMBER
                        // becomes 999999 and a missing name becomes OWN FLEET.
                        matchedSubCode = matchedTruck.SubCode?.ToString()?.Trim() ?? "999999";
                        matchedSubName = matchedTruck.SubName?.ToString()?.Trim() ?? "OWN FLEET";
                        matchedDieselPriceType = matchedTruck.DieselPriceType != null ? Convert.ToInt32(matchedTruck.DieselPriceType) : 1;
                        matchedDieselCustomPrice = matchedTruck.DieselCustomPrice != null ? Convert.ToDecimal(matchedTruck.DieselCustomPrice) : 0m;
                    }

                    // Depot matching does not depend on the truck match. The remote code and name
                    // are resolved within this supplier's code.
                    dynamic? localDepot = MatchLocalSupplierDepot(localDepots, tx.RemoteDepotCode, tx.RemoteDepotName, supCode);
                    bool depotMatched = localDepot != null;
                    int localDepotCode = 0;
                    string localDepotName = string.Empty;
                    int targetFuelType = tx.FuelType;

                    if (depotMatched)
                    {
                        localDepotCode = Convert.ToInt32(localDepot!.DepotCode);
                        localDepotName = Convert.ToString(localDepot.DepotName ?? "")?.Trim() ?? "";
                        // A positive TalnomexFuelType on the local depot replaces the remote fuel
                        // type as the preferred type when choosing a price entry.
                        int mappedFuelType = Convert.ToInt32(localDepot.TalnomexFuelType ?? 0);
                        if (mappedFuelType > 0)
                        {
                            targetFuelType = mappedFuelType;
                        }
                    }

                    decimal supplierCp = 0m;
                    decimal supplierSp = 0m;
                    decimal supplierDp = 0m;
                    decimal supplierSpec = 0m;
                    int localFuelType = targetFuelType;

                    // All four prices stay 0 when the depot is unmatched, its code is not
                    // positive, or it has no price-list rows.
                    if (depotMatched && localDepotCode > 0 && priceListByDepot.TryGetValue(localDepotCode, out var depotPrices))
                    {
                        // An entry is active when the order date falls inside its from/to dates. A
                        // missing bound is open, and a year-9999 end date counts as open-ended.
                        // Entries of the target fuel type come first, then the latest start date,
                        // then the highest AutoNo. If no entry has the target type, another active
                        // entry is still used.
                        var activePrice = depotPrices
                            .Where(p => (!p.FromDate.HasValue || p.FromDate.Value.Date <= tx.OrderDate.Date) &&
                                        (!p.ToDate.HasValue || p.ToDate.Value.Date >= tx.OrderDate.Date || p.ToDate.Value.Year == 9999))
                            .OrderBy(p => p.FuelType == targetFuelType ? 0 : 1)
                            .ThenByDescending(p => p.FromDate ?? DateTime.MinValue)
                            .ThenByDescending(p => p.AutoNo)
                            .FirstOrDefault();

                        if (activePrice != null)
                        {
                            // Each price is rounded to four decimals before it is used for
                            // pricing, the variance check and the response.
                            supplierCp = Math.Round(activePrice.CostPrice, 4);
                            supplierSp = Math.Round(activePrice.StdPrice, 4);
                            supplierDp = Math.Round(activePrice.DedSubPrice, 4);
                            supplierSpec = Math.Round(activePrice.SpecialPrice, 4);
                            // The reported fuel type comes from the chosen entry, so it can differ
                            // from the target when no entry of the target type was active.
                            localFuelType = activePrice.FuelType;
                        }
                    }

                    // The truck's customer-level price type and custom price are the defaults. A
                    // matching customer-and-depot override replaces both.
                    int localPriceTypeResolved = matchedDieselPriceType;
                    decimal localCustomPriceResolved = matchedDieselCustomPrice;

                    // The override key is the matched sub code plus the local depot code, in the
                    // same "SubCode|DepotCode" form built when the overrides were loaded.
                    if (localDepotCode > 0 && !string.IsNullOrWhiteSpace(matchedSubCode) && subsDepotOverrides.TryGetValue($"{matchedSubCode}|{localDepotCode}", out var matchedOverride))
                    {
                        localPriceTypeResolved = matchedOverride.PriceType;
                        localCustomPriceResolved = matchedOverride.CustomPrice;
                    }

                    // The unit price is chosen from the resolved type and custom price and the
                    // four depot prices. It is shown beside the type label from GetPriceTypeLabel.
                    decimal unitPrice = ResolvePriceForType(localPriceTypeResolved, localCustomPriceResolved, supplierCp, supplierSp, supplierDp, supplierSpec);
                    // The amount uses effective litres and is rounded to cents. For example, 500 L
                    // at 21.3456 gives 10672.80.
                    decimal previewCalculatedAmount = Math.Round(tx.EffectiveLitres * unitPrice, 2);

                    bool hasCostVariance = false;
                    decimal costVariance = 0m;
                    string costVarianceMessage = string.Empty;
                    // The variance is checked only when both the local cost price and the supplier
                    // price are positive.
                    if (supplierCp > 0 && tx.SupplierUnitPrice > 0)
                    {
                        costVariance = Math.Round(supplierCp - tx.SupplierUnitPrice, 4);
                        // Differences under half a cent per litre are ignored. For example,
                        // 21.5000 local against 21.4960 supplier gives 0.0040 and no flag, while
                        // against 21.4900 it gives 0.0100 and is flagged.
                        if (Math.Abs(costVariance) >= 0.005m)
                        {
                            hasCostVariance = true;
                            costVarianceMessage = $"Local Cost Price (R {supplierCp:N4}) differs from Supplier Price (R {tx.SupplierUnitPrice:N4}) by R {Math.Abs(costVariance):N4}/L";
                        }
                    }

                    // An unmatched depot gives one warning and suppresses the price warnings,
                    // since every price is 0 in that case.
                    var warnings = new List<string>();
                    if (!depotMatched)
                    {
                        warnings.Add($"Supplier Depot #{tx.RemoteDepotCode} ({tx.RemoteDepotName}) is not linked to any local Fuel Depot for supplier '{supCode}'.");
                    }
                    else
                    {
                        if (supplierCp <= 0m)
                        {
                            warnings.Add($"No active Local Cost Price (COSTPRICE) found on '{localDepotName}' (#{localDepotCode}) for {tx.OrderDate:yyyy-MM-dd}.");
                        }
                        // The missing-price warning is raised only for matched trucks. Unmatched
                        // trucks still fall back to the default type but produce no warning.
                        if (isTruckMatched && unitPrice <= 0m)
                        {
                            warnings.Add($"No active {GetPriceTypeLabel(localPriceTypeResolved)} found on '{localDepotName}' (#{localDepotCode}) for {tx.OrderDate:yyyy-MM-dd}.");
                        }
                    }

                    // Remote fields are echoed unchanged next to their local counterparts.
                    // localCostPrice repeats supplierCp. dateTime uses 08:00:00 when the remote
                    // order time is blank.
                    transactions.Add(new
                    {
                        remoteOrderNo = tx.RemoteOrderNoStr,
                        orderDate = tx.OrderDate.ToString("yyyy-MM-dd"),
                        orderTime = tx.OrderTime,
                        dateTime = $"{tx.OrderDate:yyyy-MM-dd}T{(string.IsNullOrWhiteSpace(tx.OrderTime) ? "08:00:00" : tx.OrderTime)}",
                        horseRegNo = tx.HorseRegNo,
                        fleetNo = tx.FleetNo,
                        remoteDepotCode = tx.RemoteDepotCode,
                        remoteDepotName = tx.RemoteDepotName,
                        fuelType = tx.FuelTypeName,
                        effectiveLitres = tx.EffectiveLitres,
                        orderLitre = tx.OrderLiter,
                        invoicedLitre = tx.InvoiceLiters,
                        supplierUnitPrice = tx.SupplierUnitPrice,
                        effectiveAmount = tx.EffectiveAmount,
                        invoiced = tx.Invoiced,
                        invoiceNumber = tx.InvoiceNumber,
                        invoiceDate = tx.InvoiceDate,
                        docketNo = tx.DocketNo,
                        odometer = tx.Odometer,
                        driverNumber = tx.DriverNumber,
                        remoteStSubOrderNo = tx.RemoteStSubOrderNo,
                        alreadyPaired = alreadyPaired,
                        isOrderMatched = isOrderMatched,
                        localOrderNo = isOrderMatched ? matchedOrderNo : (int?)null,
                        localInvoiced = invoiced,
                        localSInvoiced = sInvoiced,
                        isTruckMatched = isTruckMatched,
                        localHorseRegNo = matchedHorseReg,
                        localFleetNo = matchedStoredName,
                        localSubCode = matchedSubCode,
                        localSubName = matchedSubName,
                        depotMatched = depotMatched,
                        localDepotCode = localDepotCode,
                        localDepotName = localDepotName,
                        localFuelType = localFuelType,
                        supplierCp = supplierCp,
                        supplierSp = supplierSp,
                        supplierDp = supplierDp,
                        supplierSpec = supplierSpec,
                        localPriceType = localPriceTypeResolved,
                        localPriceTypeName = GetPriceTypeLabel(localPriceTypeResolved),
                        localCustomPrice = localCustomPriceResolved,
                        localCostPrice = supplierCp,
                        unitPrice = unitPrice,
                        previewAmount = previewCalculatedAmount,
                        hasCostVariance = hasCostVariance,
                        costVariance = costVariance,
                        costVarianceMessage = costVarianceMessage,
                        warnings = warnings
                    });
                }

                // count equals the number of previewed rows after the zero-litre filter, not the
                // number of rows fetched from the supplier.
                return Ok(new
                {
                    success = true,
                    supplierName = resolvedSupName,
                    supplierCode = supCode,
                    source = result.source,
                    count = transactions.Count,
                    transactions = transactions
                });
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the partner lookup, truck query, local order queries or the
                // matching loop are caught here. The queries wrapped in their own try blocks do
                // not reach this handler.
                _logger.LogError(ex, "Error previewing diesel supplier onboarding");
                return StatusCode(500, new { error = $"Failed to preview supplier diesel orders: {ex.Message}" });
            }
        }
    }
}
