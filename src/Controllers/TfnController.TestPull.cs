/*
 * Handles a read-only test endpoint that takes a free-form order reference, finds the matching
 * local dieseltrans row and asks the TFN API which remote transaction fits it. The input is parsed
 * first, then one local SQL lookup runs, then host and credentials are resolved. After that,
 * Method 2 (utilised orders) and Method 3 (transactions feed) are both called in that order, each
 * with its own matching passes. A Method 2 match takes priority; with no match the endpoint
 * returns NOT_FOUND. Otherwise it resolves vehicle, depot, subcontractor and tariff, computes
 * invoice figures and returns field diffs, a preview UPDATE and a simulated row, all gathered on
 * one simulation object over one shared connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Middleware;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TfnController : ControllerBase
    {
        /// <summary>
        /// Simulate fetching transaction records from TFN and matching against a fuel order number or TFN reference.
        /// </summary>
        [HttpGet("test-pull")]
        public async Task<IActionResult> SimulateTestPull(
            [FromQuery] string orderNo,
            [FromQuery] string? queryOrderNo = null,
            [FromQuery] string? username = null,
            [FromQuery] string? password = null,
            [FromQuery] string? customerNumber = null,
            [FromQuery] string? environment = null,
            [FromQuery] string? apiVersion = null)
        {
            // orderNo wins unless blank, then queryOrderNo is used. Unescaping turns
            // "ORD%2FVM%2F3450" into "ORD/VM/3450" before trimming, and input that is still blank
            // gets a 400 before any database work.
            string rawInput = string.IsNullOrWhiteSpace(orderNo) ? (queryOrderNo ?? "") : orderNo;
            rawInput = Uri.UnescapeDataString(rawInput).Trim();
            if (string.IsNullOrWhiteSpace(rawInput))
                return BadRequest(new ApiResponse<string>("Order number or TFN reference is required."));

            // cleanInput stays the whole reference for raw comparisons. extractedNumericOrder
            // stays empty for input such as "DK77" (no slash, not all digits), which switches off
            // every @ExtractedNumeric clause in the lookup SQL.
            string cleanInput = rawInput;
            string extractedNumericOrder = "";
            string? queryCustomer = null;

            // Parse composite "ORD/VM/3450" or "ORD/SYS/DASHBOARD/3450" reference strings
            if (cleanInput.Contains('/'))
            {
                // Empty and padded segments are dropped, so "ORD//VM/ 3450 " gives
                // ["ORD","VM","3450"]. The last segment is taken whatever the prefix, so
                // "VM01/VM/3926" gives "3926", and the result need not be numeric.
                var segments = cleanInput.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (segments.Length > 0)
                {
                    extractedNumericOrder = segments[segments.Length - 1];
                    // The middle segments form the TFN customer number: "ORD/VM/3450" -> "VM"
                    if (segments.Length >= 3 && string.Equals(segments[0], "ORD", StringComparison.OrdinalIgnoreCase))
                    {
                        // The range [1..^1] keeps everything between the first and last segment:
                        // "ORD/SYS/DASHBOARD/3450" gives "SYS/DASHBOARD". Without the ORD prefix
                        // and at least three segments, queryCustomer stays null and the stored
                        // customer number is used later.
                        queryCustomer = string.Join("/", segments[1..^1]);
                    }
                    else if (segments.Length >= 2 && string.Equals(segments[0], "ORD", StringComparison.OrdinalIgnoreCase))
                    {
                        // A two-segment reference such as "ORD/3450" yields "3450" with no
                        // customer; the value equals what was already assigned above.
                        extractedNumericOrder = segments[segments.Length - 1];
                    }
                }
            }
            else if (cleanInput.All(char.IsDigit))
            {
                // The earlier blank check makes cleanInput non-empty here, so a purely numeric
                // input like "3450" is used as the numeric order as-is.
                extractedNumericOrder = cleanInput;
            }

            // Every result returned by this endpoint is built on this object. The dry-run flags
            // are fixed values, and no statement in this method writes to the database.
            var simulation = new TfnTestPullSimulationResult
            {
                IsDryRun = true,
                DatabaseModified = false,
                OrderLookupInput = cleanInput,
                Notice = "DRY-RUN SIMULATION ONLY: No data was written to or modified in the database."
            };

            // This single connection serves every query below and the credential resolution; the
            // using declaration disposes it on every return path, including the early BadRequest
            // returns.
            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. REGISTER-LEVEL DIESEL STATUS LOOKUP
            var diesel = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT 
                    t.ODERNO,
                    t.ORDERDATE,
                    t.ORDERTIME,
                    t.DEPOTCODE,
                    t.HORSEREGNO,
                    t.FLEETNO,
                    t.ORDERLITER,
                    t.DEPOTPRICE,
                    t.ORDERAMOUNT,
                    t.INVOICELITERS,
                    t.INVOICEPRICE,
                    t.INVOICEAMOUNT,
                    t.INVOICEDATE,
                    t.INVOICETIME,
                    t.INVOICENUMBER,
                    t.ODOREADING,
                    t.SUBCODE,
                    t.PASTELREF,
                    t.externalorderno,
                    t.onlineorderno,
                    t.fuelonlinesystem,
                    t.externaldocket,
                    t.tfnorderno,
                    t.tfnpushed,
                    t.tfnerrormsg,
                    t.CRE_INVNO,
                    t.tfnvirtualcardnumber,
                    t.INVOICED,
                    d.DEPOTNAME AS DepotName,
                    d.tfnonlinelink AS TfnOnlineLink,
                    d.tfnsuppliercode AS TfnSupplierCode,
                    d.tfndepotcode AS TfnDepotCode,
                    d.tfnproduct AS TfnProduct
                FROM dieseltrans t
                LEFT JOIN diesel_depots d ON t.DEPOTCODE = d.DEPOTCODE
                WHERE CAST(t.ODERNO AS CHAR) = @RawInput
                   OR (@ExtractedNumeric != '' AND CAST(t.ODERNO AS CHAR) = @ExtractedNumeric)
                   OR t.tfnorderno = @RawInput
                   OR (@ExtractedNumeric != '' AND t.tfnorderno = @ExtractedNumeric)
                   OR t.externalorderno = @RawInput
                   OR (@ExtractedNumeric != '' AND t.externalorderno = @ExtractedNumeric)
                   OR t.onlineorderno = @RawInput
                   OR (@ExtractedNumeric != '' AND t.onlineorderno = @ExtractedNumeric)
                   OR t.externaldocket = @RawInput
                   OR t.PASTELREF = @RawInput
                ORDER BY t.ODERNO DESC
                LIMIT 1",
                new { RawInput = cleanInput, ExtractedNumeric = extractedNumericOrder });

            // The query above compares the raw input with ODERNO (cast to text), tfnorderno,
            // externalorderno, onlineorderno, externaldocket and PASTELREF, and the extracted
            // value with the first four only. With several hits, ORDER BY ODERNO DESC LIMIT 1
            // keeps the highest order number; Dapper gives null when nothing matches.
            simulation.CurrentDatabaseRecord = diesel;
            if (diesel != null)
            {
                // LocalOrderNo is null when ODERNO is null. TfnOrderNo prefers tfnorderno and
                // falls back to externalorderno, and stays null when both are null.
                simulation.LocalOrderNo = diesel.ODERNO != null ? Convert.ToInt32(diesel.ODERNO) : null;
                simulation.TfnOrderNo = diesel.tfnorderno?.ToString() ?? diesel.externalorderno?.ToString();
                simulation.Diagnostics.Add($"Found matching local diesel transaction #{simulation.LocalOrderNo} in dieseltrans.");
            }
            else
            {
                // With no local row, diesel stays null, and every later diesel?. access falls back
                // to its default: empty vehicle, zero litres, empty depot code.
                simulation.Diagnostics.Add($"No local dieseltrans record matched '{cleanInput}'. Treating input directly as external TFN order reference.");
            }

            // The supplier code comes from the LEFT JOINed depot, so it can be null even when a
            // transaction was found. Both values are null without a local row, and
            // ResolveTfnApiCredentialsAsync receives them as they are.
            string? supplierCode = diesel != null ? Convert.ToString(diesel.TfnSupplierCode) : null;
            string? subCode = diesel != null ? Convert.ToString(diesel.SUBCODE) : null;
            var credentials = await ResolveTfnApiCredentialsAsync(connection, supplierCode, subCode);
            
            // The stored Environment becomes the default host unless it is blank or contains
            // ".asmx". Trailing slashes are trimmed so the later "{targetHost}/api/..." strings
            // have a single slash.
            var defaultHost = !string.IsNullOrWhiteSpace(credentials.Environment) && !credentials.Environment.Contains(".asmx", StringComparison.OrdinalIgnoreCase)
                ? credentials.Environment.TrimEnd('/')
                : "https://api.tfn.co.za";

            // An explicit environment parameter overrides the default host. A blank value or
            // "LIVE" in any letter case means the default host.
            string targetHost = (!string.IsNullOrWhiteSpace(environment) && !string.Equals(environment, "LIVE", StringComparison.OrdinalIgnoreCase))
                ? environment.Trim()
                : defaultHost;

            // The host is checked before any credential is chosen or any remote call is made; a
            // rejected host ends the request with a 400.
            bool isTrustedHost = IsTrustedTfnHost(targetHost, defaultHost);
            if (!isTrustedHost)
                return BadRequest(new ApiResponse<string>("The specified target host is not a recognised TFN host."));

            // A non-blank username parameter replaces the stored one. For the password below, the
            // literal eight-asterisk value counts as not supplied, so the stored password is used
            // instead.
            var user = !string.IsNullOrWhiteSpace(username) 
                ? username.Trim() 
                : (isTrustedHost ? credentials.Username : string.Empty);

            var pass = !string.IsNullOrWhiteSpace(password) && password.Trim() != "********" 
                ? password.Trim() 
                : (isTrustedHost ? credentials.Password : string.Empty);

            // Customer precedence is the explicit parameter, then the customer parsed from an ORD
            // reference (for example "VM"), then the stored customer number.
            var cust = !string.IsNullOrWhiteSpace(customerNumber) 
                ? customerNumber.Trim() 
                : (!string.IsNullOrWhiteSpace(queryCustomer) ? queryCustomer : credentials.CustomerNumber);

            // Only user and password are required. A blank customer is still sent, escaped as an
            // empty value in the endpoint strings.
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
                return BadRequest(new ApiResponse<string>("TFN API credentials are not configured or an untrusted target host was specified without explicit credentials."));

            // The password is never copied onto the simulation; only host, username and customer
            // are reported back.
            simulation.Environment = targetHost;
            simulation.WebAddress = targetHost;
            simulation.ApiUsername = user;
            simulation.CustomerNumber = cust;
            simulation.Diagnostics.Add($"Loaded configuration: WebAddress='{targetHost}', User='{user}', Customer='{cust}'");

            // lookupKey precedence is the extracted order, then the local TfnOrderNo, then the raw
            // input. For example, "DK77" matching a row whose tfnorderno is "VM01/VM/3926" ends up
            // as "3926" after the split below.
            string lookupKey = !string.IsNullOrWhiteSpace(extractedNumericOrder)
                ? extractedNumericOrder
                : (!string.IsNullOrWhiteSpace(simulation.TfnOrderNo) ? simulation.TfnOrderNo : cleanInput);

            // If lookupKey is a composite TFN Order/Reference string like "VM01/VM/3926", 
            // extract the actual numeric order (3926) for order matching.
            if (lookupKey.Contains('/'))
            {
                // Unlike the earlier split, empty entries are kept here, so the last piece is
                // taken exactly as it stands.
                lookupKey = lookupKey.Split('/', StringSplitOptions.None).Last();
            }

            // tfnOrderRef keeps a full reference rather than the numeric key: an "ORD/..." input
            // verbatim, else the local TfnOrderNo, else the input. It is the fallback TFN order
            // number after matching.
            string tfnOrderRef = cleanInput.StartsWith("ORD/", StringComparison.OrdinalIgnoreCase)
                ? cleanInput
                : (!string.IsNullOrWhiteSpace(simulation.TfnOrderNo) ? simulation.TfnOrderNo! : cleanInput);

            // The branch only chooses the diagnostic wording; matching is unaffected.
            if (!string.IsNullOrWhiteSpace(extractedNumericOrder) && cleanInput.Contains('/'))
            {
                simulation.Diagnostics.Add($"Parsed composite TFN Order reference '{cleanInput}' -> Numeric Order #{lookupKey} (Customer: '{cust}').");
            }
            else
            {
                simulation.Diagnostics.Add($"Initiating TFN API read: Customer='{cust}', User='{user}', WebAddress='{targetHost}', Order/Ref='{lookupKey}'");
            }

            // Look back three days before the local order date, or a week when there is none
            DateTime capturedDateAfter = diesel?.ORDERDATE != null
                ? Convert.ToDateTime(diesel.ORDERDATE).AddDays(-3)
                : DateTime.UtcNow.AddDays(-7);

            // Pre-compute local diesel transaction parameters used for matching
            string targetVehicle = (diesel?.HORSEREGNO?.ToString() ?? "")
                .Trim()
                .Replace(" ", "");
            // Order litres take precedence over invoiced litres, with zero without a local row.
            // The value is used only in Method 3's vehicle-plus-litres pass; targetVehicle above
            // strips every space, so "AB 12 CD" becomes "AB12CD".
            decimal targetLitres = Convert.ToDecimal(diesel?.ORDERLITER ?? diesel?.INVOICELITERS ?? 0m);

            // --- METHOD TIER 2: UTILISED ORDERS API (ALL FINALIZED TRANSACTIONS) ---
            var method2 = new TfnPullMethodResult
            {
                MethodIndex = 2,
                MethodId = "utilised_orders_api",
                MethodName = "Method 2: Utilised Orders API (/api/TransactionsWithUtilisedOrders)",
                Endpoint = $"{targetHost}/api/TransactionsWithUtilisedOrders?customerNumber={Uri.EscapeDataString(cust)}&capturedDateAfter={capturedDateAfter:yyyy-MM-ddTHH:mm:ssZ}&api-version=3",
                Protocol = "REST",
                Description = "Searches finalized transactions whose UtilisedOrders collection maps to this order number or customer reference."
            };

            // The stopwatch brackets only the service call, so DurationMs excludes the local
            // matching that follows.
            var sw2 = System.Diagnostics.Stopwatch.StartNew();
            var res2 = await _tfnService.GetTransactionsWithUtilisedOrdersDetailsAsync(
                targetHost, user, pass, cust, capturedDateAfter);
            sw2.Stop();

            method2.DurationMs = sw2.ElapsedMilliseconds;
            method2.HttpStatusCode = res2.HttpStatusCode;
            // The raw payload is stored pretty-printed whether or not the call succeeded, so error
            // bodies are also visible to the caller.
            method2.RawPayload = FormatJsonPretty(res2.RawPayload);

            if (res2.Success)
            {
                method2.Success = true;
                // This is the count of every retrieved transaction, not of matches.
                method2.TotalItemsRetrieved = res2.Transactions.Count;
                method2.Diagnostics.Add($"Retrieved {res2.Transactions.Count} transactions captured after {capturedDateAfter:yyyy-MM-dd}.");

                TfnTransactionDetailsDto? bestMatch = null;
                // storedTfnOrd is the reference read from the local row (tfnorderno or
                // externalorderno). It is empty without a row or when both columns are null, which
                // skips pass 1.
                string storedTfnOrd = (simulation.TfnOrderNo ?? "").Trim();

                // 1. STRICT TFN ORDER NUMBER MATCHING
                if (!string.IsNullOrWhiteSpace(storedTfnOrd))
                {
                    // Pass 1 takes the first transaction, in service order, with any utilised
                    // order whose trimmed OrderNumber or CustomerReferences contains storedTfnOrd,
                    // ignoring case. It is a substring test, so "3926" also matches
                    // "VM01/VM/3926".
                    bestMatch = res2.Transactions.FirstOrDefault(t => t.UtilisedOrders != null && t.UtilisedOrders.Any(o =>
                        (o.OrderNumber != null && o.OrderNumber.Trim().IndexOf(storedTfnOrd, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (o.CustomerReferences != null && o.CustomerReferences.Trim().IndexOf(storedTfnOrd, StringComparison.OrdinalIgnoreCase) >= 0)));
                }

                // 2. STRICT LOCAL DIESEL ODERNO MATCHING
                if (bestMatch == null)
                {
                    // Pass 2 repeats the same containment test with lookupKey, which is often just
                    // the numeric tail of the reference.
                    bestMatch = res2.Transactions.FirstOrDefault(t => t.UtilisedOrders != null && t.UtilisedOrders.Any(o =>
                        (o.OrderNumber != null && o.OrderNumber.Trim().IndexOf(lookupKey, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (o.CustomerReferences != null && o.CustomerReferences.Trim().IndexOf(lookupKey, StringComparison.OrdinalIgnoreCase) >= 0)));
                }

                // 3. STRICT PRECISE VEHICLE MATCHING ONLY (NO LITRE, IDENTIFIER, OR ODOMETER MATCHING)
                if (bestMatch == null && !string.IsNullOrWhiteSpace(targetVehicle))
                {
                    // Pass 3 compares only the trimmed registration, so a transaction whose
                    // UtilisedOrders is null or empty can still be matched here.
                    bestMatch = res2.Transactions.FirstOrDefault(t =>
                        string.Equals(t.VehicleRegistration?.Trim(), targetVehicle, StringComparison.OrdinalIgnoreCase));
                }

                if (bestMatch != null)
                {
                    method2.Matched = true;
                    method2.StatusBadge = "MATCHED";
                    method2.StatusBadgeColor = "emerald";
                    method2.MatchedTransaction = bestMatch;
                    
                    // The displayed order is the utilised order that satisfied the stored
                    // reference or lookupKey. Otherwise the first utilised order is shown, and it
                    // is null when there are none, which leaves orderInfo empty.
                    var matchedUtilisedOrder = bestMatch.UtilisedOrders?.FirstOrDefault(o =>
                        (storedTfnOrd != "" && ((o.OrderNumber != null && o.OrderNumber.Trim().IndexOf(storedTfnOrd, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                                (o.CustomerReferences != null && o.CustomerReferences.Trim().IndexOf(storedTfnOrd, StringComparison.OrdinalIgnoreCase) >= 0))) ||
                        (o.OrderNumber != null && o.OrderNumber.Trim().IndexOf(lookupKey, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (o.CustomerReferences != null && o.CustomerReferences.Trim().IndexOf(lookupKey, StringComparison.OrdinalIgnoreCase) >= 0)) 
                        ?? bestMatch.UtilisedOrders?.FirstOrDefault();

                    string orderInfo = matchedUtilisedOrder != null
                        ? $" (Order: {matchedUtilisedOrder.OrderNumber}, Ref: {matchedUtilisedOrder.CustomerReferences}, Allocated: {matchedUtilisedOrder.AllocatedLitres}L)"
                        : "";

                    method2.Message = $"Matched transaction #{bestMatch.TransactionID} for vehicle {bestMatch.VehicleRegistration} ({bestMatch.Litres:N2} L){orderInfo}.";
                }
                else
                {
                    method2.Matched = false;
                    method2.StatusBadge = "NOT_FOUND";
                    method2.StatusBadgeColor = "slate";
                    // NOT_FOUND keeps Success true: the call worked and only the matching found
                    // nothing.
                    method2.Message = $"Searched {res2.Transactions.Count} transactions with utilised orders, but none matched '{cleanInput}'.";
                }
            }
            else
            {
                // On a failed call, Success and Matched are both false and the service's
                // ErrorMessage is shown unchanged.
                method2.Success = false;
                method2.Matched = false;
                method2.StatusBadge = "ERROR";
                method2.StatusBadgeColor = "rose";
                method2.Message = res2.ErrorMessage;
            }
            // Results are appended in tier order, and Method 3 below is called whatever Method 2
            // found.
            simulation.MethodResults.Add(method2);

            // --- METHOD TIER 3: DEPOT TRANSACTIONS FEED (API/FETCHTRANSACTIONS) ---
            var method3 = new TfnPullMethodResult
            {
                MethodIndex = 3,
                MethodId = "fetch_transactions_feed",
                MethodName = "Method 3: Depot Transactions Feed (/api/FetchTransactions)",
                Endpoint = $"{targetHost}/api/FetchTransactions?customerNumber={Uri.EscapeDataString(cust)}&capturedDateAfter={capturedDateAfter:yyyy-MM-ddTHH:mm:ssZ}&api-version=1",
                Protocol = "REST",
                Description = "Polls the raw customer transaction feed by date range. Reconciles pump dockets by Vehicle Registration, Litres, or Docket Reference."
            };

            // Method 3 uses the same host, credentials, customer and date window as Method 2 and
            // is timed the same way.
            var sw3 = System.Diagnostics.Stopwatch.StartNew();
            var res3 = await _tfnService.FetchTransactionsDetailsAsync(
                targetHost, user, pass, cust, capturedDateAfter);
            sw3.Stop();

            method3.DurationMs = sw3.ElapsedMilliseconds;
            method3.HttpStatusCode = res3.HttpStatusCode;
            method3.RawPayload = FormatJsonPretty(res3.RawPayload);

            if (res3.Success)
            {
                method3.Success = true;
                method3.TotalItemsRetrieved = res3.Transactions.Count;
                method3.Diagnostics.Add($"Retrieved {res3.Transactions.Count} pump transactions captured after {capturedDateAfter:yyyy-MM-dd}.");

                // Match by docket reference first, then by vehicle and litres, then by vehicle alone.
                var method3Match = res3.Transactions.FirstOrDefault(t =>
                    !string.IsNullOrWhiteSpace(t.TransactionReference) && string.Equals(t.TransactionReference.Trim(), cleanInput, StringComparison.OrdinalIgnoreCase));

                // The second pass needs exact decimal equality between the absolute remote litres
                // and targetLitres: 120.5 equals 120.50, but 120.49 does not. It is skipped when
                // the local row has no registration.
                if (method3Match == null && !string.IsNullOrWhiteSpace(targetVehicle))
                {
                    method3Match = res3.Transactions.FirstOrDefault(t =>
                        string.Equals(t.VehicleRegistration?.Trim(), targetVehicle, StringComparison.OrdinalIgnoreCase) && Math.Abs(t.Litres) == targetLitres);
                }

                if (method3Match == null && !string.IsNullOrWhiteSpace(targetVehicle))
                {
                    // The last resort is the registration alone, taking the first feed transaction
                    // for that vehicle.
                    method3Match = res3.Transactions.FirstOrDefault(t =>
                        string.Equals(t.VehicleRegistration?.Trim(), targetVehicle, StringComparison.OrdinalIgnoreCase));
                }

                if (method3Match != null)
                {
                    method3.Matched = true;
                    method3.StatusBadge = "MATCHED";
                    method3.StatusBadgeColor = "emerald";
                    method3.MatchedTransaction = method3Match;
                    // The docket shown is TransactionReference, which may be empty for
                    // vehicle-based matches.
                    method3.Message = $"Matched pump transaction #{method3Match.TransactionID} for vehicle {method3Match.VehicleRegistration} ({method3Match.Litres:N2} L, Docket {method3Match.TransactionReference}).";
                }
                else
                {
                    method3.Matched = false;
                    method3.StatusBadge = "NOT_FOUND";
                    method3.StatusBadgeColor = "slate";
                    // As with Method 2, NOT_FOUND here means a successful call with no match.
                    method3.Message = $"Searched {res3.Transactions.Count} feed transactions, but none matched docket or vehicle for '{cleanInput}'.";
                }
            }
            else
            {
                method3.Success = false;
                method3.Matched = false;
                method3.StatusBadge = "ERROR";
                method3.StatusBadgeColor = "rose";
                method3.Message = res3.ErrorMessage;
            }
            // After this, MethodResults holds both tiers whether each matched, missed or failed.
            simulation.MethodResults.Add(method3);

            // Determine consolidated best match from tested methods
            TfnPullMethodResult? finalMethod = null;
            TfnTransactionDetailsDto? finalMatch = null;

            // A method counts only when Matched is set and it holds a transaction. Method 2 wins
            // when both matched, so a Method 3 match is used only after Method 2 misses or errors.
            if (method2.Matched && method2.MatchedTransaction != null)
            {
                finalMethod = method2;
                finalMatch = method2.MatchedTransaction;
            }
            else if (method3.Matched && method3.MatchedTransaction != null)
            {
                finalMethod = method3;
                finalMatch = method3.MatchedTransaction;
            }

            if (finalMatch != null)
            {
                // Only the chosen match is added here, and RawTransactionJson is its indented
                // serialization.
                simulation.LinkedTransactions.Add(finalMatch);
                simulation.RawTransactionJson = System.Text.Json.JsonSerializer.Serialize(finalMatch, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            }

            if (finalMethod != null)
            {
                simulation.SelectedMethodId = finalMethod.MethodId;
                simulation.SelectedMethodName = finalMethod.MethodName;

                // Pull true TFN Order Number from matched invoiced utilised orders
                var bestOrderNo = finalMatch?.UtilisedOrders?
                    .FirstOrDefault(o => (o.OrderNumber ?? "").Contains(lookupKey, StringComparison.OrdinalIgnoreCase))?.OrderNumber;

                // TfnOrderNo is replaced by the first utilised order number containing lookupKey:
                // "3926" picks "VM01/VM/3926". Otherwise tfnOrderRef is used, which is common for
                // Method 3 matches carrying no utilised orders.
                simulation.TfnOrderNo = !string.IsNullOrWhiteSpace(bestOrderNo) ? bestOrderNo : (tfnOrderRef ?? cleanInput);
                simulation.Diagnostics.Add($"Consolidated best match from {finalMethod.MethodName}. (TFN Order: '{simulation.TfnOrderNo}')");
            }

            if (finalMatch == null)
            {
                // No match still returns 200 with NOT_FOUND. BuildBaselineDiff receives the local
                // row, which may itself be null.
                simulation.Success = false;
                simulation.Status = "NOT_FOUND";
                simulation.StatusBadgeColor = "slate";
                simulation.Message = $"Order / transaction '{cleanInput}' was tested across the TFN transaction pull methods, but no matching record was found on TFN for customer '{cust}'.";
                simulation.Diagnostics.Add(simulation.Message);
                BuildBaselineDiff(simulation, diesel, cleanInput);
                return Ok(simulation);
            }

            // --- CONSOLIDATED MATCHED TRANSACTION RECONCILIATION & DIFFS ---
            simulation.Success = true;
            // matchedOrder is null unless simulation.TfnOrder holds entries, in which case its
            // first entry is used. primaryTx is the match chosen above.
            var matchedOrder = simulation.TfnOrder?.Entries?.FirstOrDefault();
            var primaryTx = simulation.LinkedTransactions.FirstOrDefault();

            // Vehicle precedence is the TFN order entry, then the matched transaction, then the
            // local HORSEREGNO.
            var targetVehicleRegStr = matchedOrder?.VehicleRegistration 
                                       ?? primaryTx?.VehicleRegistration 
                                       ?? (diesel?.HORSEREGNO?.ToString() ?? "");

            // Spaces are stripped here and in the SQL REPLACE, so "AB 12 CD" in truckinfo matches
            // "AB12CD".
            string tfnOrdLocalCleaned = targetVehicleRegStr
                .Trim()
                .Replace(" ", "");

            if (!string.IsNullOrWhiteSpace(tfnOrdLocalCleaned))
            {
                simulation.ResolvedVehicle = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT REGISTRATIONO AS REGNO, FLEETNO, CRNUMBER AS SUBCODE FROM truckinfo WHERE REPLACE(REGISTRATIONO, ' ', '') = @RegNo LIMIT 1",
                    new { RegNo = tfnOrdLocalCleaned });
            }

            // Depot lookup: match the live supplier number against the TFN depot code,
            // then fall back to the local depot code.
            var rawSupplierNo = matchedOrder?.SupplierNumber.ToString()
                                 ?? primaryTx?.SupplierNumber
                                 ?? "";
            // Leading zeros are removed for the second depot test: "00123" becomes "123", which
            // matches a stored tfndepotcode of "0123" or "123".
            var cleanSupplierNo = rawSupplierNo.TrimStart('0');

            // The local depot code is empty without a local row, so the last depot test can only
            // match a blank DEPOTCODE.
            string depotCodeStr = (diesel?.DEPOTCODE ?? "").ToString();

            // A depot matches by exact TFN depot code, by code with leading zeros trimmed, or by
            // the local DEPOTCODE. Blank or null TFN codes are excluded from the first two tests.
            simulation.ResolvedDepot = await connection.QueryFirstOrDefaultAsync<dynamic>(@"SELECT DEPOTCODE, DEPOTNAME, tfndepotcode 
                  FROM diesel_depots 
                  WHERE (tfndepotcode = @RawSupplierNo AND tfndepotcode != '' AND tfndepotcode IS NOT NULL) 
                     OR (TRIM(LEADING '0' FROM tfndepotcode) = @CleanSupplierNo AND tfndepotcode != '' AND tfndepotcode IS NOT NULL)
                     OR DEPOTCODE = @DepotCode 
                  LIMIT 1",
                new { RawSupplierNo = rawSupplierNo, CleanSupplierNo = cleanSupplierNo, DepotCode = depotCodeStr });

            // Subcontractor precedence is the resolved vehicle's CRNUMBER (aliased SUBCODE), then
            // the local SUBCODE. A blank result skips the query, leaving ResolvedSubcontractor
            // unset.
            string subCodeStr = (simulation.ResolvedVehicle != null ? simulation.ResolvedVehicle.SUBCODE?.ToString() : null) ?? (diesel != null ? diesel.SUBCODE?.ToString() : null) ?? "";
            if (!string.IsNullOrWhiteSpace(subCodeStr))
            {
                simulation.ResolvedSubcontractor = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT CRNUMBER AS SUBCODE, CRNAME AS SUBNAME FROM subgeneralinfo WHERE CRNUMBER = @SubCode LIMIT 1",
                    new { SubCode = subCodeStr });
            }

            // The tariff comes from the resolved depot's code, or the local code, and takes the
            // newest price by highest AUTONO. ExecuteScalarAsync returns null when no price row
            // exists.
            string tariffDepotCode = simulation.ResolvedDepot?.DEPOTCODE?.ToString() ?? depotCodeStr;
            if (!string.IsNullOrWhiteSpace(tariffDepotCode))
            {
                simulation.ResolvedTariffPrice = await connection.ExecuteScalarAsync<decimal?>(@"
                    SELECT STDPRICE FROM depot_price_list WHERE DEPOTCODE = @DepotCode ORDER BY AUTONO DESC LIMIT 1",
                    new { DepotCode = tariffDepotCode });
            }

            // These defaults remain zero or empty only if neither branch below assigns them.
            decimal totalLitresDispensed = 0;
            decimal avgUnitPrice = 0;
            decimal totalAmount = 0;
            decimal actualOdometer = 0;
            string pendingPastelRef = "";

            if (simulation.LinkedTransactions.Count > 0)
            {
                // Absolute values are summed, so signs in the remote data do not matter. Example:
                // litres -120.5 and amount -2711.25 give 120.5 L, R 2711.25 and a unit price of
                // 22.5.
                totalLitresDispensed = simulation.LinkedTransactions.Sum(t => Math.Abs(t.Litres));
                totalAmount = simulation.LinkedTransactions.Sum(t => Math.Abs(t.Amount));
                // With zero total litres, the absolute amount of the primary transaction is used
                // as the unit price, since dividing is impossible.
                avgUnitPrice = totalLitresDispensed > 0 ? (totalAmount / totalLitresDispensed) : Math.Abs(primaryTx?.Amount ?? 0m);
                actualOdometer = primaryTx?.Odometer ?? 0m;
                // The docket reference prefers TransactionReference and falls back to
                // TransactionID, then empty.
                pendingPastelRef = !string.IsNullOrWhiteSpace(primaryTx?.TransactionReference) ? primaryTx!.TransactionReference : (primaryTx?.TransactionID ?? "");

                simulation.Status = "DISPENSED";
                simulation.StatusBadgeColor = "emerald";
                simulation.Message = $"TFN transaction data available ({totalLitresDispensed:F2} L dispensed, Total R {totalAmount:F2}, Docket {pendingPastelRef}).";
            }
            else
            {
                // Without linked transactions, figures come from the order allocation or local
                // order litres and the tariff or local depot price. Example: 200 L at 21.75 gives
                // 4350.
                totalLitresDispensed = Convert.ToDecimal(matchedOrder?.MaxAllocation ?? diesel?.ORDERLITER ?? 0);
                avgUnitPrice = simulation.ResolvedTariffPrice ?? Convert.ToDecimal(diesel?.DEPOTPRICE ?? 0);
                totalAmount = totalLitresDispensed * avgUnitPrice;
                actualOdometer = Convert.ToDecimal(diesel?.ODOREADING ?? 0);
                // The pending PASTELREF is the local external docket, or empty.
                pendingPastelRef = (diesel != null ? diesel.externaldocket?.ToString() : null) ?? "";

                simulation.Status = "PENDING_DISPENSE";
                simulation.StatusBadgeColor = "amber";
                simulation.Message = "TFN Order is open / pending dispense. No linked pump transactions have occurred yet.";
            }

            // --- BUILD DB PREVIEW + FIELD DIFFS ---
            var diffs = new List<TfnDatabaseFieldDiff>();

            // Each diff receives column, label, stored value, TFN value, proposed value and a
            // critical flag; only litres and amount are marked critical.
            diffs.Add(CreateDiff("INVOICELITERS", "Invoiced Litres (Dispensed)", diesel?.INVOICELITERS != null ? Convert.ToDecimal(diesel.INVOICELITERS) : null, totalLitresDispensed, totalLitresDispensed, isCritical: true));
            diffs.Add(CreateDiff("INVOICEPRICE", "Invoice Unit Price (R/L)", diesel?.INVOICEPRICE != null ? Convert.ToDecimal(diesel.INVOICEPRICE) : null, avgUnitPrice, avgUnitPrice, isCritical: false));
            diffs.Add(CreateDiff("INVOICEAMOUNT", "Total Invoice Amount (R)", diesel?.INVOICEAMOUNT != null ? Convert.ToDecimal(diesel.INVOICEAMOUNT) : null, totalAmount, totalAmount, isCritical: true));
            // An odometer of zero or less is treated as absent: the TFN value becomes null and the
            // proposed value keeps the stored reading, or 0 without one.
            diffs.Add(CreateDiff("ODOREADING", "Odometer Reading (km)", diesel?.ODOREADING != null ? Convert.ToDecimal(diesel.ODOREADING) : null,
                actualOdometer > 0 ? actualOdometer : (decimal?)null,
                actualOdometer > 0 ? actualOdometer : (diesel?.ODOREADING != null ? Convert.ToDecimal(diesel.ODOREADING) : 0m),
                isCritical: false));
            diffs.Add(CreateDiff("PASTELREF", "Pastel Reference", diesel?.PASTELREF?.ToString(), pendingPastelRef, pendingPastelRef, isCritical: false));

            // The final TfnOrderNo set above is preferred; tfnOrderRef is used only when it is
            // blank.
            var tfnOrderRefInferred = !string.IsNullOrWhiteSpace(simulation.TfnOrderNo) ? simulation.TfnOrderNo : tfnOrderRef;

            // The virtual card is taken from the first TFN order entry with a non-blank card
            // number. It is empty when there is none, and that empty value then appears in the
            // diff and the preview.
            var actualTfnVirtualCard = simulation.TfnOrder?.Entries?.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.CurrentVirtualCardNumber))?.CurrentVirtualCardNumber ?? "";
            simulation.TfnVirtualCardNumber = actualTfnVirtualCard;
            // CRE_INVNO receives the same value as tfnorderno.
            simulation.CreInvNo = tfnOrderRefInferred;

            diffs.Add(CreateDiff("tfnorderno", "TFN Order Number", diesel?.tfnorderno?.ToString(), tfnOrderRefInferred, tfnOrderRefInferred, isCritical: false));
            diffs.Add(CreateDiff("CRE_INVNO", "Creditor Invoice / ORD No", diesel?.CRE_INVNO?.ToString(), tfnOrderRefInferred, tfnOrderRefInferred, isCritical: false));
            diffs.Add(CreateDiff("tfnvirtualcardnumber", "TFN Virtual Card Number", diesel?.tfnvirtualcardnumber?.ToString(), actualTfnVirtualCard, actualTfnVirtualCard, isCritical: false));

            // tfnpushed stays "Y"; the diff shows the order as synchronized from TFN
            diffs.Add(CreateDiff("tfnpushed", "TFN Push / Sync Status", diesel?.tfnpushed?.ToString() ?? "N", "Y", "Y", isCritical: false));

            // INVOICED becomes "Y" whenever linked transactions exist; otherwise the stored flag
            // is kept, with "N" as the default.
            string targetInvoiced = (simulation.LinkedTransactions.Count > 0) ? "Y" : (diesel?.INVOICED?.ToString() ?? "N");
            diffs.Add(CreateDiff("INVOICED", "Invoiced Flag", diesel?.INVOICED?.ToString() ?? "N", targetInvoiced, targetInvoiced, isCritical: false));
            // A null target means the proposed state clears any stored TFN error message.
            diffs.Add(CreateDiff("tfnerrormsg", "TFN Error Message", diesel?.tfnerrormsg?.ToString(), null, null, isCritical: false));

            simulation.FieldDiffs = diffs;

            // Formatted dry-run SQL representation displaying the database row simulation
            int? localNo = simulation.LocalOrderNo;
            // Zero stands for no local order and switches the preview WHERE clause to the
            // reference columns.
            int safeLocalNo = localNo ?? 0;
            // Without a local order number, the preview targets rows by tfnorderno or
            // externalorderno, with the reference passed through EscapeSql.
            string whereClause = safeLocalNo > 0
                ? $"WHERE ODERNO = {safeLocalNo};"
                : $"WHERE tfnorderno = '{EscapeSql(tfnOrderRefInferred)}' OR externalorderno = '{EscapeSql(tfnOrderRefInferred)}';";

            // This text is only returned; nothing in this method executes it. Invariant-culture
            // formats keep a dot as decimal separator: 120.5 prints as 120.50, a price as 22.5000,
            // and the odometer rounded to a whole number.
            simulation.SimulatedSql = $@"-- ========================================================
-- DRY-RUN SIMULATION PREVIEW (READ-ONLY)
-- The following SQL statement WOULD be executed to synchronize
-- the TFN order/transaction into dieseltrans.
-- [STATUS]: NO CHANGES WERE MADE TO THE DATABASE.
-- ========================================================
UPDATE dieseltrans
SET
    INVOICELITERS = {totalLitresDispensed.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)},
    INVOICEPRICE = {avgUnitPrice.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)},
    INVOICEAMOUNT = {totalAmount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)},
    ODOREADING = {actualOdometer.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)},
    PASTELREF = '{EscapeSql(pendingPastelRef)}',
    tfnorderno = '{EscapeSql(tfnOrderRefInferred)}',
    CRE_INVNO = '{EscapeSql(tfnOrderRefInferred)}',
    tfnvirtualcardnumber = '{EscapeSql(actualTfnVirtualCard)}',
    tfnpushed = 'Y',
    INVOICED = '{EscapeSql(targetInvoiced)}',
    tfnerrormsg = NULL
{whereClause}";

            // This object mirrors the preview UPDATE and also carries externaldocket,
            // externalorderno and fuelonlinesystem unchanged from the local row, or empty strings
            // without one.
            simulation.SimulatedDatabaseState = new
            {
                ODERNO = safeLocalNo,
                INVOICELITERS = totalLitresDispensed,
                INVOICEPRICE = avgUnitPrice,
                INVOICEAMOUNT = totalAmount,
                ODOREADING = actualOdometer,
                externaldocket = diesel?.externaldocket?.ToString() ?? "",
                PASTELREF = pendingPastelRef,
                tfnorderno = tfnOrderRefInferred,
                CRE_INVNO = tfnOrderRefInferred,
                tfnvirtualcardnumber = actualTfnVirtualCard,
                externalorderno = diesel?.externalorderno?.ToString() ?? "",
                tfnpushed = "Y",
                fuelonlinesystem = diesel?.fuelonlinesystem?.ToString() ?? "",
                INVOICED = targetInvoiced,
                tfnerrormsg = (string?)null
            };

            // The matched result returns 200 with Success true, whether the status is DISPENSED or
            // PENDING_DISPENSE.
            return Ok(simulation);
        }
    }
}
