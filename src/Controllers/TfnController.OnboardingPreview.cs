/*
 * Builds a preview of TFN fuel transactions for onboarding, matching each one against local
 * orders, trucks, depots and prices. The method checks the dates and resolves credentials, then
 * fetches transactions with their utilised orders from the TFN service and filters them to the
 * requested range. It loads trucks, depots and sub/depot price overrides once. For each
 * transaction it then looks up an existing dieseltrans order, a truck, a depot and a dated price
 * row, all on one shared connection. It returns one row per transaction, with price discrepancy
 * flags and warnings. The method itself only issues SELECT queries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Polly;
using Polly.Extensions.Http;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TfnController : ControllerBase
    {
        /// <summary>
        /// Returns BadRequest for a null body, unparsable or reversed dates, an untrusted host,
        /// missing credentials or customer number, or a failed TFN call; otherwise returns 200 with
        /// every filtered transaction as a row.
        /// </summary>
        [HttpPost("onboarding/preview")]
        public async Task<IActionResult> PreviewOnboardingTransactions([FromBody] TfnOnboardingPreviewRequest request)
        {
            if (request == null)
            {
                return BadRequest(new { error = "Request body is required." });
            }

            // Both dates must parse, and DateTime.TryParse uses the current culture; the
            // short-circuit means a bad start date is rejected before the end date is read.
            if (!DateTime.TryParse(request.StartDate, out var parsedStart) || !DateTime.TryParse(request.EndDate, out var parsedEnd))
            {
                return BadRequest(new { error = "Valid Start Date and End Date are required." });
            }

            var rangeStart = parsedStart.Date;
            // Makes the end inclusive of its whole day, so an end date of the 10th becomes
            // 23:59:59.9999999 on the 10th.
            var rangeEnd = parsedEnd.Date.AddDays(1).AddTicks(-1);
            // Because the start is midnight and the end is the last tick of its day, equal dates
            // pass and only an end day before the start day is rejected.
            if (rangeEnd < rangeStart)
            {
                return BadRequest(new { error = "End Date cannot be earlier than Start Date." });
            }

            // This single connection serves every query below, including those inside the
            // per-transaction loop, and is disposed when the method returns.
            using var connection = _dbConnectionFactory.CreateConnection();

            // Credentials come from configuration keyed by SubCode; each non-blank request field
            // below overrides its configured value on its own.
            var credentials = await ResolveTfnApiCredentialsAsync(connection, null, request.SubCode);
            var resolvedEnv = !string.IsNullOrWhiteSpace(request.Environment) ? request.Environment.Trim() : credentials.Environment;
            // The environment may come from the request, so it is checked against the configured
            // environment before any credentials are sent to it.
            if (!IsTrustedTfnHost(resolvedEnv, credentials.Environment))
            {
                return BadRequest(new { error = "Untrusted TFN environment host." });
            }

            var resolvedUser = !string.IsNullOrWhiteSpace(request.Username) ? request.Username.Trim() : credentials.Username;
            var resolvedPass = !string.IsNullOrWhiteSpace(request.Password) ? request.Password.Trim() : credentials.Password;
            var resolvedCustNo = !string.IsNullOrWhiteSpace(request.CustomerNumber) ? request.CustomerNumber.Trim() : credentials.CustomerNumber;

            // Blank here means blank in both the request and the configured credentials.
            if (string.IsNullOrWhiteSpace(resolvedUser) || string.IsNullOrWhiteSpace(resolvedPass))
            {
                return BadRequest(new { error = "TFN API Username and Password are not configured in System Parameters (API Servers)." });
            }
            if (string.IsNullOrWhiteSpace(resolvedCustNo))
            {
                return BadRequest(new { error = "TFN Customer / Account Number is required." });
            }

            // 1. Fetch completed transactions and utilised orders from TFN
            var apiFetchStart = rangeStart;
            // The service is asked for five extra days after the end, but the filter below keeps
            // only transactions dated inside rangeStart..rangeEnd.
            var apiFetchEnd = rangeEnd.AddDays(5);

            var tfnResult = await _tfnService.GetTransactionsWithUtilisedOrdersDetailsAsync(
                resolvedEnv,
                resolvedUser,
                resolvedPass,
                resolvedCustNo,
                apiFetchStart,
                apiFetchEnd);

            // The service's error message and HTTP status code are passed through in the 400 body.
            if (!tfnResult.Success)
            {
                return BadRequest(new { success = false, error = tfnResult.ErrorMessage, statusCode = tfnResult.HttpStatusCode });
            }

            // A null list counts as empty, and zero or negative litres are dropped. Date falls
            // back from TransactionDate to CapturedDate to DateTime.MinValue, so undated
            // transactions fall outside any normal range. Results are ordered newest first, and
            // the output rows keep that order.
            var completedTransactions = (tfnResult.Transactions ?? new List<TfnTransactionDetailsDto>())
                .Where(t => t.Litres > 0m)
                .Where(t =>
                {
                    var d = t.TransactionDate ?? t.CapturedDate ?? DateTime.MinValue;
                    return d >= rangeStart && d <= rangeEnd;
                })
                .OrderByDescending(t => t.TransactionDate ?? t.CapturedDate)
                .ToList();

            // 2. Load all local trucks (truckinfo) keyed by cleaned registration
            var vehiclesRows = await connection.QueryAsync<dynamic>(@"
                SELECT 
                    TRIM(t.REGISTRATIONO) AS RegNo,
                    TRIM(COALESCE(t.FLEETNO, '')) AS FleetNo,
                    CASE 
                        WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' THEN '999999' 
                        ELSE TRIM(t.CRNUMBER) 
                    END AS SubCode,
                    COALESCE(sg.CRNAME, 'OWN FLEET') AS SubName,
                    COALESCE(sg.DIESELPRICETYPE, CASE WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' OR TRIM(t.CRNUMBER) = '999999' THEN 0 ELSE 1 END) AS DieselPriceType,
                    COALESCE(sg.dieselcustomprice, 0) AS DieselCustomPrice
                FROM truckinfo t
                LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = (
                    CASE 
                        WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' THEN '999999' 
                        ELSE TRIM(t.CRNUMBER) 
                    END
                )
                WHERE COALESCE(t.SUSPENDED, 'N') != 'Y'
                  AND t.REGISTRATIONO IS NOT NULL
                  AND TRIM(t.REGISTRATIONO) != ''");

            // The query keeps unsuspended trucks with a non-blank registration and maps a null,
            // blank or '0' CRNUMBER to '999999'. When no subgeneralinfo row joins, the name
            // becomes OWN FLEET and DieselPriceType becomes 0 for own fleet and 1 otherwise.
            var vehicleByCleanReg = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in vehiclesRows)
            {
                // The key drops all spaces and upper-cases, so "ab 12 cd" becomes "AB12CD";
                // transaction registrations are cleaned the same way so the two can match.
                var cleanReg = ((string)v.RegNo ?? "").Replace(" ", "").ToUpperInvariant().Trim();
                // On duplicate cleaned registrations the first row returned wins.
                if (!string.IsNullOrWhiteSpace(cleanReg) && !vehicleByCleanReg.ContainsKey(cleanReg))
                {
                    vehicleByCleanReg[cleanReg] = v;
                }
            }

            // 3. Load all diesel_depots (with linked TFN depot) for mapping
            IEnumerable<dynamic> depotsRows;
            // If the query joined to tfn_depots throws for any reason, the catch reruns it without
            // the join and leaves TfnDepotName and TfnDepotRegion empty.
            try
            {
                depotsRows = await connection.QueryAsync<dynamic>(@"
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
                    WHERE COALESCE(d.suspended, 'N') != 'Y'");
            }
            catch
            {
                depotsRows = await connection.QueryAsync<dynamic>(@"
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
                    WHERE COALESCE(suspended, 'N') != 'Y'");
            }

            // The list is materialised once and handed to MatchLocalDepot for every transaction.
            var depotsList = depotsRows.ToList();

            // Subdepot overrides for diesel prices/types
            var subDepotOverrides = new Dictionary<string, (int PriceType, decimal CustomPrice)>(StringComparer.OrdinalIgnoreCase);
            // Any failure reading subsdepotprice is swallowed, which leaves the dictionary empty
            // so no overrides apply.
            try
            {
                var subsRows = await connection.QueryAsync<dynamic>(@"
                    SELECT TRIM(crnumber) AS SubCode, depotcode AS DepotCode, COALESCE(pricetype, 1) AS PriceType, COALESCE(customprice, 0) AS CustomPrice
                    FROM subsdepotprice");
                foreach (var s in subsRows)
                {
                    string sub = ((string)s.SubCode ?? "").Trim();
                    // A null depot code becomes 0, and the check below skips that row.
                    int depCode = Convert.ToInt32(s.DepotCode ?? 0);
                    if (!string.IsNullOrWhiteSpace(sub) && depCode > 0)
                    {
                        // The key is "sub|depot", for example "123|7"; later rows with the same
                        // key overwrite earlier ones.
                        subDepotOverrides[$"{sub}|{depCode}"] = (
                            Convert.ToInt32(s.PriceType ?? 1),
                            Convert.ToDecimal(s.CustomPrice ?? 0m)
                        );
                    }
                }
            }
            catch { }

            // 4. Build normalized rows
            var rows = new List<object>();

            // Each transaction issues up to three queries on the shared connection: two
            // dieseltrans lookups and one price lookup.
            foreach (var tx in completedTransactions)
            {
                var txId = tx.TransactionID?.Trim() ?? "";
                var effectiveDate = tx.TransactionDate ?? tx.CapturedDate ?? DateTime.Today;
                var rawReg = tx.VehicleRegistration?.Trim() ?? "";
                var cleanReg = rawReg.Replace(" ", "").ToUpperInvariant();
                var supplierNo = tx.SupplierNumber?.Trim() ?? "";
                var supplierName = tx.SupplierName?.Trim() ?? "";
                // A blank product code defaults to "D0".
                var productCode = !string.IsNullOrWhiteSpace(tx.ProductCode) ? tx.ProductCode.Trim() : "D0";
                var litres = Math.Round(tx.Litres, 4);
                // Abs turns credit amounts into positive totals; for example 100 L at -1850.00
                // gives a total of 1850.00 and a unit price of 18.5000.
                var tfnTotalAmount = Math.Round(Math.Abs(tx.Amount), 2);
                var tfnUnitPrice = litres > 0m ? Math.Round(tfnTotalAmount / litres, 4) : 0m;
                // Math.Round rounds midpoints to even by default, so an odometer of 2.5 becomes 2.
                var tfnOdometer = (int)Math.Round(tx.Odometer);

                // Extract linked order number from utilised orders
                var firstUtilised = tx.UtilisedOrders?.FirstOrDefault();
                // Only the first utilised order supplies the order number and customer reference.
                var tfnOrderNo = firstUtilised?.OrderNumber?.Trim() ?? "";
                var tfnCustomerRef = firstUtilised?.CustomerReferences?.Trim() ?? "";
                // Strips semicolons, commas and spaces so a reference like "1234;" can parse as an
                // order number.
                var tfnRefCleaned = tfnCustomerRef.Replace(";", "").Replace(",", "").Replace(" ", "").Trim();

                // Check if dieseltrans already has this order
                int existingOrderNo = 0;
                string existingInvoiced = "N";
                string existingSInvoiced = "N";

                dynamic? matchedRecord = null;

                // 1. Try numeric CustomerReferences match first
                if (int.TryParse(tfnRefCleaned, out int parsedRefNo) && parsedRefNo > 0)
                {
                    // A positive numeric reference is treated as a local ODERNO, and cancelled
                    // orders are ignored.
                    matchedRecord = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT ODERNO, COALESCE(INVOICED, 'N') AS INVOICED, COALESCE(SINVOICED, 'N') AS SINVOICED
                        FROM dieseltrans
                        WHERE ODERNO = @OrderNo AND COALESCE(CANCELORDER, 'N') != 'Y'
                        LIMIT 1", new { OrderNo = parsedRefNo });
                }

                // 2. Fall back to TFN order number match
                if (matchedRecord == null && !string.IsNullOrWhiteSpace(tfnOrderNo))
                {
                    // If there is no reference match, the TFN order number is looked up in
                    // tfnorderno or CRE_INVNO, taking the highest ODERNO.
                    matchedRecord = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT ODERNO, COALESCE(INVOICED, 'N') AS INVOICED, COALESCE(SINVOICED, 'N') AS SINVOICED
                        FROM dieseltrans
                        WHERE (tfnorderno = @TfnOrderNo OR CRE_INVNO = @TfnOrderNo)
                          AND COALESCE(CANCELORDER, 'N') != 'Y'
                        ORDER BY ODERNO DESC
                        LIMIT 1", new { TfnOrderNo = tfnOrderNo });
                }

                if (matchedRecord != null)
                {
                    // INVOICED and SINVOICED already default to 'N' in SQL; the null checks here
                    // also cover a null driver value.
                    existingOrderNo = Convert.ToInt32(matchedRecord.ODERNO);
                    existingInvoiced = (matchedRecord.INVOICED ?? "N").ToString().Trim();
                    existingSInvoiced = (matchedRecord.SINVOICED ?? "N").ToString().Trim();
                }

                // An order only counts as existing if its number is positive.
                bool alreadyExists = existingOrderNo > 0;

                // Vehicle resolution
                bool vehicleMatched = false;
                string selectedRegNo = "";
                string fleetNo = tx.VehicleFleetNumber?.Trim() ?? "";
                // For unmatched vehicles the sub code is the request SubCode or '999999', with
                // price type 1 and custom price 0.
                string vehicleSubCode = !string.IsNullOrWhiteSpace(request.SubCode) ? request.SubCode.Trim() : "999999";
                string vehicleSubName = "";
                int subDieselPriceType = 1;
                decimal subDieselCustomPrice = 0m;

                // A blank registration never matches, even though the dictionary excludes blank
                // keys anyway.
                if (!string.IsNullOrWhiteSpace(cleanReg) && vehicleByCleanReg.TryGetValue(cleanReg, out var vehRow))
                {
                    vehicleMatched = true;
                    selectedRegNo = ((string)vehRow.RegNo ?? cleanReg).Trim();
                    fleetNo = ((string)vehRow.FleetNo ?? fleetNo).Trim();
                    vehicleSubCode = ((string)vehRow.SubCode ?? "999999").Trim();
                    vehicleSubName = ((string)vehRow.SubName ?? "OWN FLEET").Trim();
                    subDieselPriceType = Convert.ToInt32(vehRow.DieselPriceType ?? 1);
                    subDieselCustomPrice = Convert.ToDecimal(vehRow.DieselCustomPrice ?? 0m);
                }

                // Depot resolution by supplier lookup
                bool depotMapped = false;
                int depotCode = 0;
                string depotName = "";
                int targetFuelType = 0;

                // A null match leaves depotMapped false and depotCode 0, which skips the price
                // query and the override lookup.
                var matchedDepot = MatchLocalDepot(depotsList, supplierNo, supplierName);
                if (matchedDepot != null)
                {
                    depotMapped = true;
                    depotCode = Convert.ToInt32(matchedDepot.DepotCode);
                    depotName = ((string)matchedDepot.DepotName ?? "").Trim();
                    // The depot's internal product is the preferred fuel type when choosing a
                    // price row.
                    targetFuelType = Convert.ToInt32(matchedDepot.TfnInternalProduct ?? 0);
                }

                decimal depotCostPrice = 0m;
                decimal depotStdPrice = 0m;
                decimal depotDedSubPrice = 0m;
                decimal depotSpecialPrice = 0m;
                int resolvedFuelTypeId = targetFuelType;

                // Query local depot_price_list
                if (depotMapped && depotCode > 0)
                {
                    // A row applies if the order date falls within FROMDATE..TODATE, comparing
                    // dates only, with null or year-9999 ends treated as open. Rows with the
                    // preferred fuel type sort first, then the latest FROMDATE, then the highest
                    // AUTONO. If only another fuel type's row exists, it is used, and
                    // resolvedFuelTypeId reports that type.
                    var priceRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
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
                        LIMIT 1", new { DepotCode = depotCode, OrderDate = effectiveDate.Date, FuelType = targetFuelType });

                    if (priceRow != null)
                    {
                        // All four prices are rounded to 4 decimals before comparison and pricing.
                        depotCostPrice = Math.Round(Convert.ToDecimal(priceRow.CostPrice ?? 0m), 4);
                        depotStdPrice = Math.Round(Convert.ToDecimal(priceRow.StdPrice ?? 0m), 4);
                        depotDedSubPrice = Math.Round(Convert.ToDecimal(priceRow.DedSubPrice ?? 0m), 4);
                        depotSpecialPrice = Math.Round(Convert.ToDecimal(priceRow.SpecialPrice ?? 0m), 4);
                        resolvedFuelTypeId = Convert.ToInt32(priceRow.FuelType ?? targetFuelType);
                    }
                }

                // Final resolved parameters
                int finalFuelType = subDieselPriceType;
                decimal finalCustomPrice = subDieselCustomPrice;

                // A subsdepotprice entry for this sub code and depot replaces the vehicle's price
                // type and custom price.
                if (depotCode > 0 && !string.IsNullOrWhiteSpace(vehicleSubCode))
                {
                    var subKey = $"{vehicleSubCode}|{depotCode}";
                    if (subDepotOverrides.TryGetValue(subKey, out var ov))
                    {
                        finalFuelType = ov.PriceType;
                        finalCustomPrice = ov.CustomPrice;
                    }
                }

                // ResolvePriceForType picks the unit price for the final type. The expected amount
                // is litres times that price to 2 decimals; for example 100 × 18.2500 gives
                // 1825.00.
                var finalUnitPrice = ResolvePriceForType(finalFuelType, finalCustomPrice, depotCostPrice, depotStdPrice, depotDedSubPrice, depotSpecialPrice);
                var localExpectedAmount = Math.Round(litres * finalUnitPrice, 2);

                bool hasPriceDiscrepancy = false;
                decimal discrepancyDelta = 0m;
                string discrepancyMessage = "";

                // Only the local cost price is compared with TFN's unit price, and only when both
                // are positive. The delta is positive when local is higher: 18.5000 against
                // 18.4960 gives 0.0040 and is not flagged, while against 18.4900 it gives 0.0100
                // and is flagged.
                if (depotCostPrice > 0m && tfnUnitPrice > 0m)
                {
                    discrepancyDelta = Math.Round(depotCostPrice - tfnUnitPrice, 4);
                    if (Math.Abs(discrepancyDelta) >= 0.005m)
                    {
                        hasPriceDiscrepancy = true;
                        discrepancyMessage = $"Local Cost Price (R {depotCostPrice:N4}) differs from TFN Price (R {tfnUnitPrice:N4}) by R {Math.Abs(discrepancyDelta):N4}/L";
                    }
                }

                // An unmapped depot produces a single warning. A mapped depot can warn about a
                // missing cost price and, only for matched vehicles, a missing final price.
                var warnings = new List<string>();
                if (!depotMapped)
                {
                    warnings.Add($"TFN Depot #{supplierNo} ({supplierName}) is not linked to any local Fuel Depot.");
                }
                else
                {
                    if (depotCostPrice <= 0m)
                    {
                        warnings.Add($"No active Local Cost Price (COSTPRICE) found on '{depotName}' for {effectiveDate:yyyy-MM-dd}.");
                    }
                    if (vehicleMatched && finalUnitPrice <= 0m)
                    {
                        warnings.Add($"No active {GetPriceTypeLabel(finalFuelType)} found on '{depotName}' for {effectiveDate:yyyy-MM-dd}.");
                    }
                }

                // dtOrderNumber is null unless an order exists. resolvedUnitPrice carries the
                // depot cost price, not finalUnitPrice. fuelType is the price-list fuel type,
                // while subDieselPriceType is the type used to pick the price.
                rows.Add(new
                {
                    tfnTransactionId = txId,
                    customerNumber = !string.IsNullOrWhiteSpace(tx.CustomerNumber) ? tx.CustomerNumber.Trim() : resolvedCustNo,
                    transactionDate = effectiveDate.ToString("yyyy-MM-ddTHH:mm:ss"),
                    transactionDateDisplay = effectiveDate.ToString("yyyy-MM-dd"),
                    transactionTimeDisplay = effectiveDate.ToString("HH:mm:ss"),
                    vehicleRegistration = rawReg,
                    vehicleFleetNumber = tx.VehicleFleetNumber?.Trim() ?? "",
                    supplierNumber = supplierNo,
                    supplierName = supplierName,
                    productCode = productCode,
                    litres = litres,
                    tfnTotalAmount = tfnTotalAmount,
                    tfnUnitPrice = tfnUnitPrice,
                    odometer = tfnOdometer,
                    tfnOrderNumber = tfnOrderNo,
                    tfnCustomerReferences = tfnCustomerRef,
                    alreadyExists = alreadyExists,
                    dtOrderNumber = alreadyExists ? existingOrderNo : (int?)null,
                    existingInvoiced = existingInvoiced,
                    existingSInvoiced = existingSInvoiced,
                    vehicleMatched = vehicleMatched,
                    selectedRegNo = selectedRegNo,
                    fleetNo = fleetNo,
                    vehicleSubCode = vehicleSubCode,
                    vehicleSubName = vehicleSubName,
                    depotMapped = depotMapped,
                    depotCode = depotCode,
                    depotName = depotName,
                    fuelType = resolvedFuelTypeId,
                    localCostPrice = depotCostPrice,
                    localStdPrice = depotStdPrice,
                    localDedSubPrice = depotDedSubPrice,
                    localSpecialPrice = depotSpecialPrice,
                    subDieselPriceType = finalFuelType,
                    subPriceTypeLabel = GetPriceTypeLabel(finalFuelType),
                    subDieselCustomPrice = finalCustomPrice,
                    resolvedUnitPrice = depotCostPrice,
                    finalUnitPrice = finalUnitPrice,
                    localExpectedAmount = localExpectedAmount,
                    priceDiscrepancy = hasPriceDiscrepancy,
                    priceDiscrepancyDelta = discrepancyDelta,
                    priceDiscrepancyMessage = discrepancyMessage,
                    warnings = warnings
                });
            }

            // transactionCount equals the number of transactions left after filtering, because
            // every one produces exactly one row.
            return Ok(new
            {
                success = true,
                customerNumber = resolvedCustNo,
                environment = resolvedEnv,
                transactionCount = rows.Count,
                transactions = rows
            });
        }
    }
}
