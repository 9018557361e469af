/*
 * Builds a preview of a washbay supplier's transactions for a date range, showing for each one
 * whether it already exists locally, which local truck and subcontractor it belongs to, which
 * local depot and wash types it maps to, and what local prices apply. The endpoint first resolves
 * the supplier partner and fetches the remote transactions through a helper. It then loads local
 * trucks, a washbay mapping catalog and nearby local washbay orders once each, and turns them into
 * in-memory lookups. Each remote transaction is matched against those lookups in one pass, with
 * prices summed per wash type and compared to the supplier price. The queries in this method only
 * read, and the response is a list of rows with readiness flags and plain-text reasons for any
 * gaps.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        // Previews supplier washbay transactions against local orders, trucks, depot/washtype links and washbay pricing
        [HttpPost("onboard-washbay")]
        public async Task<IActionResult> OnboardWashbayTransactions([FromBody] WashbayOnboardingPreviewRequestDto request)
        {
            // A missing start date defaults to the first day of the current month, and a missing
            // end date defaults to today; any time of day is dropped so whole days are compared.
            DateTime minDate = request.StartDate?.Date ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // With neither date supplied, the preview covers the first of this month through
            // today.
            DateTime maxDate = request.EndDate?.Date ?? DateTime.Today;
            // Reversed dates are swapped instead of rejected, so a request from the 20th back to
            // the 5th is treated as the 5th to the 20th.
            if (maxDate < minDate)
            {
                (minDate, maxDate) = (maxDate, minDate);
            }

            // One connection is shared by every local query and helper call below and is disposed
            // when the method returns, on both success and error paths.
            using var conn = _dbConnectionFactory.CreateConnection();

            // Everything after the connection is created sits inside this try, so any unexpected
            // exception becomes a logged 500 response instead of escaping the action.
            try
            {
                // Select matching Partner from Partners list
                dynamic? partnerRow = await ResolvePartnerForWashbayOnboardingAsync(conn, request.PartnerId, request.PartnerCode);

                // Without a partner row there is no supplier code to match depots against, so the
                // request stops with a 400.
                if (partnerRow == null)
                {
                    return BadRequest(new { error = "No active Intercompany Washbay Supplier partner configured. Please configure a Washbay Supplier partner in Intercompany Setup first." });
                }

                // The partner name, or "Supplier" when it is null, is only used as an input for
                // building the display name.
                string slaveDbName = Convert.ToString(partnerRow.partner_name ?? "Supplier") ?? "Supplier";
                string partnerLabel = "";
                // The washbay-specific supplier code is preferred; the general supplier code below
                // is used only when it is blank or whitespace.
                string slaveHost = Convert.ToString(partnerRow.washbay_supplier_code ?? "")?.Trim() ?? "";

                if (string.IsNullOrWhiteSpace(slaveHost))
                {
                    slaveHost = Convert.ToString(partnerRow.supplier_code ?? "")?.Trim() ?? "";
                }

                // These codes are passed to both the depot match and the wash-type mapping for
                // every remote row, so they are built once here.
                HashSet<string> localDepotCodes = BuildPartnerWashbaySupplierCodes(partnerRow);

                string supplierSubName = "";
                if (!string.IsNullOrWhiteSpace(slaveHost))
                {
                    // A failed subcontractor-name lookup is swallowed and leaves the name empty,
                    // so the preview still runs with a less descriptive partner name.
                    try
                    {
                        supplierSubName = await conn.ExecuteScalarAsync<string>(
                            "SELECT TRIM(COALESCE(CRNAME, '')) FROM subgeneralinfo WHERE TRIM(CRNUMBER) = @Code LIMIT 1;",
                            new { Code = slaveHost }
                        ) ?? "";
                    }
                    catch
                    {
                    }
                }

                // The empty partner label and the looked-up subcontractor name feed the display
                // name returned in the response's Partner block.
                string partnerDisplayName = await ResolvePartnerDisplayNameAsync(slaveDbName, partnerLabel, supplierSubName, null);
                string localCName = string.Empty;
                // The local company name is taken from the first companyinfo row and handed to the
                // remote fetch; if the query fails it stays empty and the fetch is still
                // attempted.
                try
                {
                    var companyRow = await conn.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT COALESCE(COMPANYNAME, '') AS coname FROM companyinfo LIMIT 1;"
                    );
                    if (companyRow != null)
                    {
                        localCName = Convert.ToString(companyRow.coname ?? "")?.Trim() ?? "";
                    }
                }
                catch
                {
                }

                (bool Ok, string Error, string RemoteSubCode, List<RemoteSupplierWashbayTx> Transactions) remoteRows =
                    await GetSupplierWashbayTransactionsAsync(partnerRow, localCName, minDate, maxDate);
                // A failed remote fetch returns 400 with the helper's own error text, and no local
                // matching is done.
                if (!remoteRows.Ok)
                {
                    return BadRequest(new { error = remoteRows.Error });
                }

                var remoteTransactions = remoteRows.Transactions;

                // Blank, null or "0" subcontractor numbers are treated as "999999" and named "OWN
                // FLEET"; own-fleet trucks, including ones stored as "999999", get price type 0,
                // while others use the subcontractor's MAINPRICETYPE with 1 as the default.
                // Suspended trucks and trucks without a registration are left out.
                var localTrucks = await conn.QueryAsync<dynamic>(
                    @"SELECT
                        TRIM(t.REGISTRATIONO) AS RegNo,
                        TRIM(COALESCE(t.FLEETNO, '')) AS FleetNo,
                        CASE
                            WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' THEN '999999'
                            ELSE TRIM(t.CRNUMBER)
                        END AS SubCode,
                        COALESCE(NULLIF(TRIM(sg.CRNAME), ''), 'OWN FLEET') AS SubName,
                        CASE
                            WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' OR TRIM(t.CRNUMBER) = '999999' THEN 0
                            ELSE COALESCE(sg.MAINPRICETYPE, 1)
                        END AS WashbayPriceType
                    FROM truckinfo t
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = (
                        CASE
                            WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' THEN '999999'
                            ELSE TRIM(t.CRNUMBER)
                        END
                    )
                    WHERE t.REGISTRATIONO IS NOT NULL
                      AND TRIM(t.REGISTRATIONO) != ''
                      AND COALESCE(t.SUSPENDED, 'N') != 'Y';"
                );

                // Registrations are keyed with spaces removed and in upper case, so " abc 123 gp"
                // and "ABC123GP" land on the same key; remote registrations are normalised the
                // same way before lookup.
                var localTrucksByReg = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
                foreach (var truck in localTrucks)
                {
                    string regKey = (truck.RegNo?.ToString() ?? "").Replace(" ", "").ToUpperInvariant();
                    // When two trucks share a normalised registration, the first row returned wins
                    // and later ones are ignored.
                    if (!string.IsNullOrEmpty(regKey) && !localTrucksByReg.ContainsKey(regKey))
                    {
                        localTrucksByReg[regKey] = truck;
                    }
                }

                // The catalog is loaded once and reused for every row; its depot pricelist and
                // subcontractor overrides are read directly further down.
                var washbayMappingCatalog = await LoadWashbayMappingCatalogAsync(conn, null);

                // Four lookups over existing local orders are built so a remote order can be
                // recognised by whichever reference it was captured under locally.
                var localExistingByPastelRef = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
                var localExistingByStSubOrderNo = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
                var localExistingByExternalOrderNo = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
                var localExistingByInvoiceMatch = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);

                // When the supplier returned nothing, the local order query is skipped and all
                // lookups stay empty.
                if (remoteTransactions.Count > 0)
                {
                    // The date window is widened by 14 days on each side so local orders captured
                    // on a slightly different date still match. Cancelled orders are excluded, and
                    // sorting by ORDERNO descending means the highest order number wins when keys
                    // collide.
                    var localExistingOrders = await conn.QueryAsync<dynamic>(
                        @"SELECT
                            ORDERNO,
                            ORDERDATE,
                            UPPER(REPLACE(TRIM(COALESCE(HORSEREGNO, '')), ' ', '')) AS CleanReg,
                            TRIM(COALESCE(PASTELREF, '')) AS PastelRef,
                            TRIM(COALESCE(CAST(stsuborderno AS CHAR), '')) AS StSubOrderNo,
                            TRIM(COALESCE(externalorderno, '')) AS ExternalOrderNo,
                            TRIM(COALESCE(SINVNO, '')) AS SInvNo,
                            TRIM(COALESCE(SUPPLIERCODE, '')) AS SupplierCode,
                            COALESCE(CINVOICED, 'N') AS CInvoiced,
                            COALESCE(SINVOICED, 'N') AS SInvoiced
                        FROM washbaytrans
                        WHERE COALESCE(CANCELORDER, 'N') != 'Y'
                          AND ORDERDATE >= @MinDate
                          AND ORDERDATE <= @MaxDate
                        ORDER BY ORDERNO DESC;",
                        new { MinDate = minDate.AddDays(-14), MaxDate = maxDate.AddDays(14) }
                    );

                    foreach (var ex in localExistingOrders)
                    {
                        string pastel = ex.PastelRef?.ToString()?.Trim() ?? "";
                        // Empty and "0" references are skipped so placeholder values never match a
                        // remote order.
                        if (!string.IsNullOrEmpty(pastel) && pastel != "0" && !localExistingByPastelRef.ContainsKey(pastel))
                        {
                            localExistingByPastelRef[pastel] = ex;
                        }

                        string subOrder = ex.StSubOrderNo?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrEmpty(subOrder) && subOrder != "0" && !localExistingByStSubOrderNo.ContainsKey(subOrder))
                        {
                            localExistingByStSubOrderNo[subOrder] = ex;
                        }

                        string extOrder = ex.ExternalOrderNo?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrEmpty(extOrder) && extOrder != "0" && !localExistingByExternalOrderNo.ContainsKey(extOrder))
                        {
                            localExistingByExternalOrderNo[extOrder] = ex;
                        }

                        string invoiceNo = ex.SInvNo?.ToString()?.Trim() ?? "";
                        string cleanReg = ex.CleanReg?.ToString()?.Trim() ?? "";
                        // The order date is formatted as yyyy-MM-dd so it matches the remote
                        // side's key format exactly; a null date becomes an empty segment.
                        string orderDate = ex.ORDERDATE != null ? Convert.ToDateTime(ex.ORDERDATE).ToString("yyyy-MM-dd") : "";
                        // An invoice key is only built when there is both a real invoice number
                        // and a registration, because the invoice number alone is not trusted to
                        // identify an order.
                        if (!string.IsNullOrEmpty(invoiceNo) && invoiceNo != "0" && !string.IsNullOrEmpty(cleanReg))
                        {
                            // For example, invoice "INV77" on registration "ABC123GP" gives the
                            // key "INV77|ABC123GP|" followed by the order date.
                            string invoiceKey = $"{invoiceNo}|{cleanReg}|{orderDate}";
                            if (!localExistingByInvoiceMatch.ContainsKey(invoiceKey))
                            {
                                localExistingByInvoiceMatch[invoiceKey] = ex;
                            }
                        }
                    }
                }

                // Rows are collected as anonymous objects and serialised as-is in the response.
                var processedRows = new List<object>();

                foreach (var remoteOrder in remoteTransactions)
                {
                    // Spaces are stripped and the text is upper-cased to match the keys built for
                    // local trucks and for the invoice lookup.
                    string cleanRemoteReg = remoteOrder.HorseRegNo.Replace(" ", "").ToUpperInvariant();
                    dynamic? existingInvoice = null;

                    // The remote order number is tried against the local references in a fixed
                    // precedence order, PastelRef, then stsuborderno, then externalorderno, and
                    // the first hit stops the search.
                    if (localExistingByPastelRef.TryGetValue(remoteOrder.RemoteOrderNoStr, out var pastelMapping))
                    {
                        existingInvoice = pastelMapping;
                    }
                    else if (localExistingByStSubOrderNo.TryGetValue(remoteOrder.RemoteOrderNoStr, out var subOrderMapping))
                    {
                        existingInvoice = subOrderMapping;
                    }
                    else if (localExistingByExternalOrderNo.TryGetValue(remoteOrder.RemoteOrderNoStr, out var externalOrderMapping))
                    {
                        existingInvoice = externalOrderMapping;
                    }
                    else if (!string.IsNullOrWhiteSpace(remoteOrder.CInvNo) && remoteOrder.CInvNo != "0" && !string.IsNullOrEmpty(cleanRemoteReg))
                    {
                        // The remote order date must fall on the same calendar day as the local
                        // order for this key to match.
                        string invoiceKey = $"{remoteOrder.CInvNo}|{cleanRemoteReg}|{remoteOrder.OrderDate:yyyy-MM-dd}";
                        if (localExistingByInvoiceMatch.TryGetValue(invoiceKey, out var invoiceMatch))
                        {
                            existingInvoice = invoiceMatch;
                        }
                    }

                    bool alreadyExists = existingInvoice != null;
                    // When there is no match, the order number is 0 and both invoiced flags
                    // default to "N"; the response sends null instead of 0 for the order number.
                    int existingOrderNo = alreadyExists ? Convert.ToInt32(existingInvoice!.ORDERNO) : 0;
                    string existingInvoiced = alreadyExists ? (Convert.ToString(existingInvoice!.CInvoiced ?? "N")?.Trim() ?? "N") : "N";
                    string existingSInvoiced = alreadyExists ? (Convert.ToString(existingInvoice!.SInvoiced ?? "N")?.Trim() ?? "N") : "N";

                    // Resolve local subcontractor and pricing type from truck registration
                    bool truckMatched = false;
                    string localRegNo = string.Empty;
                    string localFleetNo = string.Empty;
                    string subCode = string.Empty;
                    string subName = string.Empty;
                    // Price type 1 is the fallback when no local truck is found, and it is what
                    // the pricing below uses in that case.
                    int selectedWashbayPriceType = 1;
                    dynamic? matchedTruck = null;

                    // A matched truck supplies the local registration, fleet number, subcontractor
                    // and price type; an unmatched one leaves the subcontractor code empty.
                    if (!string.IsNullOrEmpty(cleanRemoteReg) && localTrucksByReg.TryGetValue(cleanRemoteReg, out matchedTruck) && matchedTruck != null)
                    {
                        truckMatched = true;
                        localRegNo = matchedTruck.RegNo?.ToString()?.Trim() ?? cleanRemoteReg;
                        localFleetNo = matchedTruck.FleetNo?.ToString()?.Trim() ?? "";
                        // These fallbacks only apply if a column comes back null; the query
                        // already turns blank subcontractors into "999999" and "OWN FLEET".
                        subCode = matchedTruck.SubCode?.ToString()?.Trim() ?? "999999";
                        subName = matchedTruck.SubName?.ToString()?.Trim() ?? "OWN FLEET";
                        selectedWashbayPriceType = matchedTruck.WashbayPriceType != null ? Convert.ToInt32(matchedTruck.WashbayPriceType) : 1;
                    }

                    // Resolve local Washbay Depot link for the supplier depot
                    var localDepotMatch = MatchLocalSupplierWashbayDepot(
                        washbayMappingCatalog,
                        remoteOrder.RemoteDepotCode,
                        remoteOrder.RemoteDepotName,
                        localDepotCodes
                    );

                    bool depotLinked = localDepotMatch != null;
                    // Depot id 0 and an empty name stand for "not linked" and are reported as such
                    // in the row and the reasons.
                    int localDepotId = localDepotMatch?.DepotCode ?? 0;
                    string localDepotName = localDepotMatch?.DepotName ?? string.Empty;

                    // Local pricing by depot level
                    var matchedPriceLevels = new List<object>();
                    var unlinkedWashTypes = new List<string>();
                    var unmappedCostPriceTypes = new List<string>();
                    decimal totalCostPrice = 0m;
                    decimal totalStdPrice = 0m;
                    decimal totalDebSubPrice = 0m;
                    decimal totalSpecialPrice = 0m;
                    decimal totalSelectedLocalPrice = 0m;

                    // An order with no wash types produces no price levels and zero totals, and is
                    // reported as not ready.
                    if (remoteOrder.WashTypes.Count > 0)
                    {
                        foreach (var (supWashTypeCode, supWashTypeName) in remoteOrder.WashTypes)
                        {
                            int localWashTypeCode = 0;
                            string localWashTypeName = string.Empty;
                            string localWashTypeAbbrev = "NONE";

                            // Without a linked depot, every wash type keeps code 0 and
                            // abbreviation "NONE", so all of them count as unlinked.
                            if (depotLinked)
                            {
                                var resolved = ResolveSingleWashTypeMapping(
                                    washbayMappingCatalog,
                                    localDepotId,
                                    remoteOrder.RemoteDepotCode,
                                    supWashTypeCode,
                                    supWashTypeName,
                                    localDepotCodes
                                );

                                // The resolver's tuple is read as local code, name and
                                // abbreviation, in that order.
                                localWashTypeCode = resolved.Item1;
                                localWashTypeName = resolved.Item2;
                                localWashTypeAbbrev = resolved.Item3;
                            }

                            // A wash type counts as linked only when its local code is positive.
                            bool linked = localWashTypeCode > 0;
                            decimal costPrice = 0m;
                            decimal stdPrice = 0m;
                            decimal debSubPrice = 0m;
                            decimal specialPrice = 0m;
                            decimal selectedLocalPrice = 0m;

                            if (!linked)
                            {
                                // Unlinked wash types are listed by supplier code and name, and
                                // any entry here blocks readiness for the whole order.
                                unlinkedWashTypes.Add($"#{supWashTypeCode} ({supWashTypeName})");
                            }
                            else
                            {
                                // The price entry is looked up for the local depot and wash type
                                // as effective on the remote order's date; with no entry, all four
                                // prices stay 0.
                                var effectivePriceEntry = FindEffectiveWashbayPriceEntry(
                                    washbayMappingCatalog.PricelistByDepot,
                                    localDepotId,
                                    localWashTypeCode,
                                    remoteOrder.OrderDate
                                );

                                if (effectivePriceEntry != null)
                                {
                                    costPrice = Math.Round(effectivePriceEntry.CostPrice, 2);
                                    stdPrice = Math.Round(effectivePriceEntry.StdPrice, 2);
                                    debSubPrice = Math.Round(effectivePriceEntry.DebSubPrice, 2);
                                    specialPrice = Math.Round(effectivePriceEntry.SpecialPrice, 2);
                                }

                                // A missing or zero cost price is recorded for the reasons, but
                                // the wash type is still counted in the totals at 0.
                                if (costPrice <= 0m)
                                {
                                    unmappedCostPriceTypes.Add($"#{localWashTypeCode} ({localWashTypeName})");
                                }

                                totalCostPrice += costPrice;
                                // Missing price levels fall back along the chain: standard falls
                                // back to cost, and debtor-sub and special fall back to standard,
                                // then cost. For example, cost 100, standard 0, debtor-sub 0 and
                                // special 120 add 100, 100 and 120 to the standard, debtor-sub and
                                // special totals.
                                totalStdPrice += stdPrice > 0m ? stdPrice : costPrice;
                                totalDebSubPrice += debSubPrice > 0m ? debSubPrice : (stdPrice > 0m ? stdPrice : costPrice);
                                totalSpecialPrice += specialPrice > 0m ? specialPrice : (stdPrice > 0m ? stdPrice : costPrice);

                                // Overrides are keyed by subcontractor code, depot, wash type and
                                // order date; when no truck matched, the subcontractor code passed
                                // here is empty.
                                decimal? subPriceOverride = FindSubWashbayPriceOverride(
                                    washbayMappingCatalog.SubPriceOverrides,
                                    subCode,
                                    localDepotId,
                                    localWashTypeCode,
                                    remoteOrder.OrderDate
                                );
                                // A subcontractor override, when found, replaces the price picked
                                // by price type for this wash type.
                                selectedLocalPrice = subPriceOverride ?? ResolveWashbayPriceForType(
                                    selectedWashbayPriceType,
                                    costPrice,
                                    stdPrice,
                                    debSubPrice,
                                    specialPrice
                                );
                                totalSelectedLocalPrice += selectedLocalPrice;
                            }

                            // One entry is added for every supplier wash type, linked or not, so
                            // the preview shows exactly which ones failed to map.
                            matchedPriceLevels.Add(new
                            {
                                SupplierWashTypeCode = supWashTypeCode,
                                SupplierWashTypeName = supWashTypeName,
                                LinkedLocally = linked,
                                LocalWashTypeAbbrev = localWashTypeAbbrev,
                                LocalWashTypeCode = localWashTypeCode,
                                LocalWashTypeName = localWashTypeName,
                                CostPrice = costPrice,
                                StdPrice = stdPrice,
                                DebSubPrice = debSubPrice,
                                SpecialPrice = specialPrice,
                                SelectedPrice = selectedLocalPrice
                            });
                        }
                    }

                    // Readiness needs a linked depot, at least one wash type, and every wash type
                    // linked; it does not require a positive cost price or a matched truck.
                    bool localRequiredPricingFound = depotLinked && remoteOrder.WashTypes.Count > 0 && unlinkedWashTypes.Count == 0;
                    decimal localCostPrice = Math.Round(totalCostPrice, 2);
                    // Totals are rounded once after summing, on top of the per-entry rounding of
                    // the catalog prices.
                    totalSelectedLocalPrice = Math.Round(totalSelectedLocalPrice, 2);
                    decimal localSelectedPrice = totalSelectedLocalPrice;
                    bool pricingVarianceDetected = false;
                    decimal pricingVarianceAmount = 0m;
                    string pricingVarianceMessage = string.Empty;
                    // A variance is only checked when both the local cost and the supplier price
                    // are positive, so a missing price on either side is never reported as a
                    // difference.
                    if (localCostPrice > 0 && remoteOrder.EffectiveSupplierPrice > 0)
                    {
                        // For example, a local cost of 250.00 against a supplier price of 245.50
                        // gives a variance of 4.50, which is at least 0.01 and is reported.
                        pricingVarianceAmount = Math.Round(localCostPrice - remoteOrder.EffectiveSupplierPrice, 2);
                        if (Math.Abs(pricingVarianceAmount) >= 0.01m)
                        {
                            pricingVarianceDetected = true;
                            pricingVarianceMessage = $"Local Cost Price (R {localCostPrice:N2}) differs from Supplier Price (R {remoteOrder.EffectiveSupplierPrice:N2}) by R {Math.Abs(pricingVarianceAmount):N2}";
                        }
                    }

                    // Only the first of the three structural problems (unlinked depot, no wash
                    // types, unlinked wash types) is reported, since each one hides the ones after
                    // it; the two pricing reasons are checked only when the structure is complete
                    // and can both appear.
                    var processingReason = new List<string>();
                    if (!depotLinked)
                    {
                        processingReason.Add($"Supplier Washbay Depot #{remoteOrder.RemoteDepotCode} ({remoteOrder.RemoteDepotName}) is not linked in Washbay Depots Setup (Talnomex Link) for supplier '{slaveHost}'.");
                    }
                    else if (remoteOrder.WashTypes.Count == 0)
                    {
                        processingReason.Add($"Supplier Order #{remoteOrder.RemoteOrderNoStr} has no wash types attached in washordertypes.");
                    }
                    else if (unlinkedWashTypes.Count > 0)
                    {
                        processingReason.Add($"Supplier washtype {string.Join(", ", unlinkedWashTypes)} is not linked on '{localDepotName}' (#{localDepotId}) in Washbay Depots -> Talnomex Link.");
                    }
                    else
                    {
                        if (unmappedCostPriceTypes.Count > 0 || localCostPrice <= 0m)
                        {
                            processingReason.Add($"No active Local Cost Price (COSTPRICE) found in washbay_pricelist on '{localDepotName}' (#{localDepotId}) for {remoteOrder.OrderDate:yyyy-MM-dd}.");
                        }
                        // The missing selected-price reason is only raised for matched trucks,
                        // because unmatched ones fall back to price type 1 without a known
                        // subcontractor.
                        if (truckMatched && totalSelectedLocalPrice <= 0m)
                        {
                            processingReason.Add($"No active {GetPriceTypeLabel(selectedWashbayPriceType)} found in washbay_pricelist on '{localDepotName}' (#{localDepotId}) for {remoteOrder.OrderDate:yyyy-MM-dd}.");
                        }
                    }
                    // Each row combines supplier data, the local duplicate match, truck and depot
                    // resolution, per-wash-type prices, totals and reasons, so the client can
                    // decide on each transaction separately.
                    processedRows.Add(new
                    {
                        SupplierOrderNo = remoteOrder.RemoteOrderNoStr,
                        OrderDate = remoteOrder.OrderDate.ToString("yyyy-MM-dd"),
                        HorseRegNo = remoteOrder.HorseRegNo,
                        FleetNo = remoteOrder.FleetNo,
                        // Supplier wash depot info
                        RemoteDepotCode = remoteOrder.RemoteDepotCode,
                        RemoteDepotName = remoteOrder.RemoteDepotName,
                        // Supplier washtype details
                        WashTypeCount = remoteOrder.WashTypes.Count > 0 ? remoteOrder.WashTypes.Count : 1,
                        UnitPrice = remoteOrder.EffectiveSupplierPrice,
                        AmountExcl = remoteOrder.EffectiveSupplierPrice,
                        // Supplier invoice info
                        RemoteCInvoiced = remoteOrder.CInvoiced,
                        RemoteCInvNo = remoteOrder.CInvNo,
                        RemoteCInvDate = remoteOrder.CInvDate,
                        RemoteDocketNo = remoteOrder.DocketNo,
                        RemoteDriver = remoteOrder.Driver,
                        // Local existing order info
                        LocalAlreadyExists = alreadyExists,
                        LocalExistingOrderNo = alreadyExists ? (int?)existingOrderNo : null,
                        LocalCInvoiced = existingInvoiced,
                        LocalSInvoiced = existingSInvoiced,
                        // Local truck info
                        LocalTruckMatched = truckMatched,
                        LocalRegNo = localRegNo,
                        LocalFleetNo = localFleetNo,
                        LocalSubCode = subCode,
                        LocalSubName = subName,
                        LocalDepotLinked = depotLinked,
                        LocalDepotCode = localDepotId,
                        LocalDepotName = localDepotName,
                        OnboardReady = localRequiredPricingFound,
                        MatchedPriceLevels = matchedPriceLevels,
                        TrailerNos = remoteOrder.Trailers.Select(t => new { RegNo = t.Item1, FleetNo = t.Item2 }).ToList(),
                        LocalCalculatedCostPrice = localCostPrice,
                        LocalCalculatedStdPrice = Math.Round(totalStdPrice, 2),
                        LocalCalculatedDebSubPrice = Math.Round(totalDebSubPrice, 2),
                        LocalCalculatedSpecialPrice = Math.Round(totalSpecialPrice, 2),
                        LocalSelectedPriceTypeId = selectedWashbayPriceType,
                        LocalSelectedPriceTypeLabel = GetPriceTypeLabel(selectedWashbayPriceType),
                        LocalSelectedRawPriceAmount = localCostPrice,
                        LocalSelectedTotalPriceAmount = totalSelectedLocalPrice,
                        LocalSelectedPriceAmount = localSelectedPrice,
                        LocalPricingVarianceDetected = pricingVarianceDetected,
                        LocalPricingVarianceAmount = pricingVarianceAmount,
                        LocalPricingVarianceMessage = pricingVarianceMessage,
                        ProcessingReason = processingReason
                    });
                }

                // The response repeats the dates actually used after defaulting and swapping, so
                // the client can see the range that was applied.
                return Ok(new
                {
                    Success = true,
                    Partner = new
                    {
                        Id = Convert.ToInt32(partnerRow.id),
                        PartnerName = partnerDisplayName,
                        SupplierCode = slaveHost,
                        BaseUrl = remoteRows.RemoteSubCode
                    },
                    StartDate = minDate.ToString("yyyy-MM-dd"),
                    EndDate = maxDate.ToString("yyyy-MM-dd"),
                    RowsCount = processedRows.Count,
                    Rows = processedRows
                });
            }
            catch (Exception ex)
            {
                // The full exception is logged, and the client gets a 500 with only the exception
                // message.
                _logger.LogError(ex, "Error generating washbay onboarding preview");
                return StatusCode(500, new { error = $"Failed to preview supplier washbay transactions: {ex.Message}" });
            }
        }
    }
}
