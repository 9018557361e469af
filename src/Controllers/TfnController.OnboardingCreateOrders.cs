/*
 * Handles a POST that pulls TFN transactions for one customer account, or for every linked account
 * when the customer is "__ALL__", and returns a preview of orders matched against that history.
 * The all-accounts path gathers distinct account and environment pairs, re-runs the handler once
 * per pair, and folds each result into one summary through AppendAllAccountsCreateOrdersResult.
 * The single-account path picks its order list, checks the MySQL connection, and validates the
 * environment, token and suppliers. It then downloads historical transactions, merges them with
 * the open orders and builds preview rows, reporting each stage through
 * TfnOnboardingService.UpdateSyncProgress. Three JSON readers return a string, decimal or int from
 * the first property name present on an element.
 */
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Models;
using System.Text;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TfnController : ControllerBase
    {

        /// <summary>
        /// Request shape with sub code, customer number, environment and credentials, plus an
        /// optional date range whose bounds default to empty strings rather than null.
        /// </summary>
        public class TfnOnboardingPreviewRequest
        {
            public string SubCode { get; set; }
            public string CustomerNumber { get; set; }
            public string Environment { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string StartDate { get; set; } = string.Empty;
            public string EndDate { get; set; } = string.Empty;
        }

        /// <summary>
        /// Body of the create-orders endpoint. Orders starts as an empty list so the Count checks
        /// below work when the body leaves it out, and CustomerNumber may be "__ALL__" to fan out
        /// across linked accounts.
        /// </summary>
        public class TfnOnboardingCreateOrdersRequest
        {
            public string SubCode { get; set; }
            public string CustomerNumber { get; set; }
            public string Environment { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public List<TfnOnboardingOrderItemRequest> Orders { get; set; } = new List<TfnOnboardingOrderItemRequest>();
        }

        /// <summary>
        /// One open order, either sent by the client or built from stored candidates; orders with a
        /// blank TfnOrderNumber are dropped before merging.
        /// </summary>
        public class TfnOnboardingOrderItemRequest
        {
            public string TransactionId { get; set; } = string.Empty;
            public string TfnOrderNumber { get; set; } = string.Empty;
            public string SelectedRegNo { get; set; } = string.Empty;
            public string SupplierNumber { get; set; } = string.Empty;
            public string CustomerNumber { get; set; }
            /// <summary>
            /// A null date becomes today's date when the order is turned into a sync item, and it
            /// is skipped when widening the cache start date.
            /// </summary>
            public DateTime? TransactionDate { get; set; }
            /// <summary>
            /// A null depot is written as "0" in the sync item's DepotCode.
            /// </summary>
            public int? DepotCode { get; set; }
            public string SupplierName { get; set; }
            public string ProductCode { get; set; }
            public decimal Litres { get; set; }
            public int Odometer { get; set; }
        }

        /// <summary>
        /// Entry point for onboarding order creation. With "__ALL__" it resolves the account set,
        /// then either calls itself once per account or narrows to a single account. Otherwise it
        /// runs the single-account pipeline: choose orders, open MySQL, validate environment, token
        /// and suppliers, fetch history, merge, and build preview rows. Validation failures return
        /// 400 and database failures return 500.
        /// </summary>
        [HttpPost("onboarding/create-orders")]
        public async Task<IActionResult> CreateOnboardingOrders([FromBody] TfnOnboardingCreateOrdersRequest request)
        {
            // A null customer becomes empty. The "__ALL__" test ignores case and runs before the
            // fallback below, so a customer number taken from the first order never switches on
            // the all-accounts path.
            var resolvedCustomerNumber = (request.CustomerNumber ?? "").Trim();
            var isAllAccounts = resolvedCustomerNumber.Equals("__ALL__", StringComparison.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(resolvedCustomerNumber) && request.Orders.Count > 0)
            {
                resolvedCustomerNumber = (request.Orders[0].CustomerNumber ?? "").Trim();
            }

            if (!isAllAccounts && string.IsNullOrWhiteSpace(resolvedCustomerNumber))
            {
                return BadRequest(new { success = false, error = "Customer selection is required." });
            }

            if (isAllAccounts)
            {
                // Per-account settings for the fan-out. uniqueCombos holds the account|environment
                // keys already added, so each pair is processed once.
                var accountOverrides = new List<(string SubCode, string CustomerNumber, string Environment, string Username, string Password)>();
                var uniqueCombos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Adds one account unless its trimmed number is blank or its account|environment
                // key was already seen, ignoring case. A null environment, username or password
                // falls back to the request's value, but the key then uses an empty environment.
                // Example: "A1"/"QA" followed by "a1"/"QA" yields one entry, the first.
                void addOverrideLoop(string accountNumber, string env, string user, string pass)
                {
                    var normalizedAccount = (accountNumber ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(normalizedAccount)) return;

                    var comboKey = $"{normalizedAccount}|{(env ?? "").Trim()}";
                    if (!uniqueCombos.Add(comboKey)) return;

                    accountOverrides.Add((
                        request.SubCode,
                        normalizedAccount,
                        env == null ? request.Environment : env,
                        user ?? request.Username,
                        pass ?? request.Password
                    ));
                }

                // Customer numbers named on the orders are added first and all use the request's
                // environment and credentials, so they win over a matching integration account
                // loaded below.
                if (request.Orders is { Count: > 0 })
                {
                    foreach (var order in request.Orders)
                    {
                        addOverrideLoop(
                            order?.CustomerNumber,
                            request.Environment,
                            request.Username,
                            request.Password
                        );
                    }
                }

                // Integration accounts for the sub code add their own environment and credentials.
                var onboardingAccounts = await TfnOnboardingService.LoadIntegrationAccountsAsync(request.SubCode);
                foreach (var account in onboardingAccounts)
                {
                    addOverrideLoop(account.CustomerNumber, account.Environment, account.Username, account.Password);
                }

                // At this point resolvedCustomerNumber is still "__ALL__", which is not blank, so
                // this adds exactly one entry and keeps accountOverrides[0] below in range.
                if (accountOverrides.Count == 0)
                {
                    addOverrideLoop(
                        resolvedCustomerNumber,
                        request.Environment,
                        request.Username,
                        request.Password
                    );
                }

                // With several accounts, the handler calls itself once per account with a concrete
                // customer number and the same order list. The helper updates the ref totals after
                // each call, and the combined summary is returned.
                if (accountOverrides.Count > 1)
                {
                    var accountsCheckedAll = 0;
                    var totalSyncedCountAll = 0;
                    var totalMatchedCountAll = 0;
                    var allErrorsAll = new List<string>();
                    var accountLabelsAll = new List<string>();

                    foreach (var accountOverride in accountOverrides)
                    {
                        var singleResult = await CreateOnboardingOrders(new TfnOnboardingCreateOrdersRequest
                        {
                            SubCode = accountOverride.SubCode,
                            CustomerNumber = accountOverride.CustomerNumber,
                            Environment = accountOverride.Environment,
                            Username = accountOverride.Username,
                            Password = accountOverride.Password,
                            Orders = request.Orders ?? new List<TfnOnboardingOrderItemRequest>()
                        });

                        AppendAllAccountsCreateOrdersResult(singleResult, accountOverride.CustomerNumber, ref accountsCheckedAll, ref accountLabelsAll, ref totalSyncedCountAll, ref totalMatchedCountAll, ref allErrorsAll);
                    }

                    // Overall success requires no collected errors, and accountCount counts
                    // distinct labels rather than calls.
                    return Ok(new
                    {
                        success = allErrorsAll.Count == 0,
                        message = allErrorsAll.Count == 0
                            ? $"TFN orders synced successfully for {accountLabelsAll.Count} linked accounts."
                            : $"TFN orders pull finished with {allErrorsAll.Count} issue(s).",
                        accountCount = accountLabelsAll.Count,
                        accountLabels = accountLabelsAll,
                        syncedCount = totalSyncedCountAll,
                        matchedOrdersCount = totalMatchedCountAll,
                        orderErrors = allErrorsAll
                    });
                }

                // A single account is handled inline: its values overwrite the request so the
                // credential and progress code below use them. isAllAccounts stays true, so the
                // stored-candidate lookup is not applied.
                resolvedCustomerNumber = accountOverrides[0].CustomerNumber;
                request.Environment = accountOverrides[0].Environment;
                request.Username = accountOverrides[0].Username;
                request.Password = accountOverrides[0].Password;
            }

            // Stored candidates are used only when a specific customer was chosen and no orders
            // were sent.
            var accountFilterApplied = request.Orders.Count == 0 && !isAllAccounts;
            List<TfnOnboardingOrderItemRequest> orderedOrders;

            if (accountFilterApplied)
            {
                // Loads candidates for the whole sub code and keeps those whose fallback customer
                // numbers contain the resolved number after trimming, ignoring case. Example:
                // fallbacks ["A1 ", "B2"] match "a1".
                var allExistingOrders = await TfnOnboardingService.LoadExistingOrderCandidatesAsync(request.SubCode, null);
                var accountOrders = allExistingOrders
                    .Where(o => o.FallbackCustomerNumbers.Any(n => n.Trim().Equals(resolvedCustomerNumber, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                // Candidates without an order number are dropped, and fields that candidates lack
                // get fixed placeholders: product "PRODUCT", zero litres and odometer, and an
                // empty supplier number. CustomerNumber joins all fallback numbers with commas,
                // e.g. "A1 ,B2", and uses the resolved number only when the list is empty.
                // DepotCode is the supplier code parsed back to int, or 0 when it is absent.
                orderedOrders = accountOrders
                    .Where(o => !string.IsNullOrWhiteSpace(o.TfnOrderNumber))
                    .Select(o => new TfnOnboardingOrderItemRequest
                    {
                        TransactionId = o.TransactionId ?? "",
                        TfnOrderNumber = o.TfnOrderNumber ?? "",
                        SelectedRegNo = o.SelectedRegNo ?? "",
                        SupplierNumber = "",
                        CustomerNumber = o.FallbackCustomerNumbers.Count > 0
                            ? string.Join(",", o.FallbackCustomerNumbers)
                            : resolvedCustomerNumber,
                        TransactionDate = o.TransactionDate,
                        DepotCode = (o.SupplierCode.HasValue && int.TryParse(o.SupplierCode.Value.ToString(), out var dc)) ? dc : (int?)0,
                        SupplierName = o.SupplierName,
                        ProductCode = "PRODUCT",
                        Litres = 0m,
                        Odometer = 0
                    })
                    .ToList();
            }
            else
            {
                // Client orders without an order number are dropped. Numeric order numbers sort
                // first (true comes before false when descending), then all are sorted by string.
                // Example: "B7", "12", "3" become "12", "3", "B7".
                orderedOrders = (request.Orders ?? new List<TfnOnboardingOrderItemRequest>())
                    .Where(o => !string.IsNullOrWhiteSpace(o.TfnOrderNumber))
                    .OrderByDescending(o => decimal.TryParse(o.TfnOrderNumber, out _))
                    .ThenBy(o => o.TfnOrderNumber)
                    .ToList();
            }

            // Progress is pre-populated only when a sub code is known. A blank one is looked up
            // from the customer, preferring "03SUM", and only when there are orders to process.
            var preProgressSubCode = (request.SubCode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(preProgressSubCode) && orderedOrders.Count > 0)
            {
                preProgressSubCode = await TfnOnboardingService.ResolveSubCodeForCustomerAsync(resolvedCustomerNumber, preferredSubCode: "03SUM");
            }

            if (!string.IsNullOrWhiteSpace(preProgressSubCode))
            {
                // The cache file path passed here is built from the sub code, the customer and the
                // requested date range.
                TfnOnboardingService.PrePopulateSyncProgress(preProgressSubCode, resolvedCustomerNumber,
                    JsonComplianceHelper.CacheFilePath("pull_cache_", preProgressSubCode, resolvedCustomerNumber, request.StartDate, request.EndDate));
            }

            // The MySQL connection is opened up front, so a database failure stops the run before
            // any TFN API call; it is disposed when the method returns.
            var inConnectionString = await TfnConfigController.GetInConnectionString();
            await using var connection = new MySqlConnection(inConnectionString);
            var currentIndex = 0;
            var totalTransactions = 0;

            try
            {
                // Progress starts at index 0 of a total of 0, and both counters stay 0 until
                // completion.
                await connection.OpenAsync();
                TfnOnboardingService.UpdateSyncProgress("running", currentIndex, totalTransactions, "Starting TFN API pull", resolvedCustomerNumber);
            }
            catch (MySqlException me)
            {
                // Either failure marks progress as error and returns 500 with the exception
                // message.
                TfnOnboardingService.UpdateSyncProgress("error", currentIndex, totalTransactions, "MySQL connection failed: " + me.Message, resolvedCustomerNumber);
                return StatusCode(500, new { success = false, error = "MySQL connection failed. " + me.Message });
            }
            catch (Exception ex)
            {
                TfnOnboardingService.UpdateSyncProgress("error", currentIndex, totalTransactions, ex.Message, resolvedCustomerNumber);
                return StatusCode(500, new { success = false, error = "Unexpected SQL error: " + ex.Message });
            }

            // The sub code is resolved again in the same way as for progress, and the request is
            // rejected if none is found.
            var activeSubCode = (request.SubCode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(activeSubCode))
            {
                activeSubCode = await TfnOnboardingService.ResolveSubCodeForCustomerAsync(resolvedCustomerNumber, preferredSubCode: "03SUM");
            }
            if (string.IsNullOrWhiteSpace(activeSubCode))
            {
                return BadRequest(new { success = false, error = "SubCode is required, or the selected Customer Number must be assigned to a sub account." });
            }

            // Builds a fresh credential object for each TFN call. Environment is trimmed and
            // upper-cased, and anything other than PROD or DEV, including null, becomes QA: "
            // prod" gives PROD and "uat" gives QA. Override URLs replace the defaults only when
            // non-blank, and a blank username or password leaves the credential's own value.
            static TfnApiCredentials buildCredentials(TfnController.TfnOnboardingCreateOrdersRequest request)
            {
                var environment = (request.Environment ?? "QA").Trim().ToUpperInvariant();
                var creds = new TfnApiCredentials
                {
                    Environment = environment == "PROD" ? "PROD" : environment == "DEV" ? "DEV" : "QA"
                };

                if (TfnOnboardingService.TryGetEnvironmentOverrideUrls(creds.Environment, out var overrideBaseUrl, out var overrideAuthUrl, out _, out _))
                {
                    if (!string.IsNullOrWhiteSpace(overrideBaseUrl)) creds.Url = overrideBaseUrl;
                    if (!string.IsNullOrWhiteSpace(overrideAuthUrl)) creds.AuthUrl = overrideAuthUrl;
                }

                if (!string.IsNullOrWhiteSpace(request.Username)) creds.Username = request.Username;
                if (!string.IsNullOrWhiteSpace(request.Password)) creds.Password = request.Password;

                return creds;
            }

            // A non-empty message from the reachability check rejects the request, with a detail
            // naming the customer.
            var efEnvErr = (TfnEnvironmentResolver.ValidateReachable(activeSubCode, resolvedCustomerNumber, request.Environment) ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(efEnvErr))
                return BadRequest(new { success = false, error = efEnvErr, details = new[] { "Customer " + resolvedCustomerNumber + " belongs to a different Sub Code." } });

            // The token request runs first, so a failure returns 400 before suppliers or
            // transactions are fetched.
            var credsResult = await TfnTokenService.GetAccessTokenDetailsAsync(buildCredentials(request));
            if (!credsResult.Success)
            {
                var softError = (credsResult.ErrorMessage ?? "").Trim();
                return BadRequest(new { success = false, error = softError, details = new[] { softError } });
            }

            TfnOnboardingService.UpdateSyncProgress("running", currentIndex, totalTransactions, "Retrieving suppliers from TFN API", resolvedCustomerNumber);

            // Suppliers are fetched and validated for the resolved customer, and a failure returns
            // its message as a 400.
            var supplierValidationResult = await TfnSupplierFetchService.GetAndValidateSuppliersAsync(buildCredentials(request), resolvedCustomerNumber);
            if (!supplierValidationResult.Success)
            {
                var supErr = (supplierValidationResult.ErrorMessage ?? "").Trim();
                return BadRequest(new { success = false, error = supErr, details = new[] { supErr } });
            }

            // Entries is awaitable and is awaited only after validation has succeeded.
            var supplierEntries = await supplierValidationResult.Entries;

            var supplierMaps = await TfnSupplierDirectoryService.BuildSupplierCodeMapAsync();
            TfnOnboardingService.UpdateSyncProgress("running", currentIndex, totalTransactions, "Downloading transactions from TFN API", resolvedCustomerNumber);

            // Downloads the full transaction history for the account; any failure aborts with a
            // 400.
            var historicalTransactionsResult = await TfnTransactionFetchService.FetchAllHistoricalTransactionsAsync(buildCredentials(request));
            if (!historicalTransactionsResult.Success)
            {
                var txErr = (historicalTransactionsResult.ErrorMessage ?? "").Trim();
                return BadRequest(new { success = false, error = txErr, details = new[] { txErr } });
            }

            TfnOnboardingService.UpdateSyncProgress("running", currentIndex, totalTransactions, "Merging orders with historical transactions", resolvedCustomerNumber);
            var historicalTransactions = historicalTransactionsResult.Transactions;

            // Only the first utilised order of each transaction is used as the key. Transactions
            // sharing that order number (ignoring case) produce a single entry.
            var historicalSourceByOrderNo = historicalTransactions
                .Where(tx => !string.IsNullOrWhiteSpace(tx.UtilisedOrders?.FirstOrDefault()?.OrderNumber))
                .GroupBy(tx => tx.UtilisedOrders.First().OrderNumber, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => "OpenOrHistory", StringComparer.OrdinalIgnoreCase);

            // The open-order list passed to the merge is the ordered order list.
            List<TfnOnboardingOrderItemRequest> todayOpenOrdersForMerge = new List<TfnOnboardingOrderItemRequest>(orderedOrders);
            // Assigning the dictionary shares the same instance, so the merge sees exactly the
            // keys built above.
            var mergedSourceByOrderNo = historicalSourceByOrderNo;
            
            // The merge splits open orders into those matched by a historical transaction and
            // those without a match, and the two branches below turn each group into sync items.
            var mergedResult = await TfnOnboardingService.MergeHistoricalAndOpenOrdersAsync(
                historicalTransactions,
                todayOpenOrdersForMerge,
                mergedSourceByOrderNo,
                historicalTransactions);

            var enrichedSqlSyncs = new List<(ParsedSyncItem Item, string OriginalTfnOrderNo)>();
            var pushHistoricalSyncs = new List<(ParsedSyncItem Item, string OriginalTfnOrderNo)>();

            if (mergedResult.SameDayOpenOrdersNotPushed.Any())
            {
                TfnOnboardingService.UpdateSyncProgress("running", currentIndex, totalTransactions, $"Enriching {mergedResult.SameDayOpenOrdersNotPushed.Count} open orders with historical duplicates", resolvedCustomerNumber);
                
                // Each matched pair becomes an item carrying the historical transaction's data,
                // paired with the open order's TFN order number.
                enrichedSqlSyncs.AddRange(mergedResult.SameDayOpenOrdersNotPushed.Select(m => (new ParsedSyncItem
                {
                    TransactionID = m.HistoricalMatch.TransactionID,
                    TransactionReference = m.HistoricalMatch.TransactionReference,
                    TransactionDate = m.HistoricalMatch.TransactionDate,
                    VehicleRegistration = m.HistoricalMatch.VehicleRegistration,
                    VehicleID = m.HistoricalMatch.VehicleID,
                    DepotCode = m.HistoricalMatch.DepotCode,
                    SupplierCode = m.HistoricalMatch.SupplierCode,
                    SupplierName = m.HistoricalMatch.SupplierName,
                    ProductCode = m.HistoricalMatch.ProductCode,
                    Amount = m.HistoricalMatch.Amount,
                    Litres = m.HistoricalMatch.Litres,
                    Odometer = m.HistoricalMatch.Odometer,
                    Status = "OpenOrHistory"
                }, m.OpenOrder.TfnOrderNumber)));
            }

            if (mergedResult.TodayOpenOrdersNotPushed.Any())
            {
                TfnOnboardingService.UpdateSyncProgress("running", currentIndex, totalTransactions, $"Pushing {mergedResult.TodayOpenOrdersNotPushed.Count} current today's orders", resolvedCustomerNumber);
                
                // Unmatched open orders are built from the request fields. The date falls back to
                // today, vehicle ID to "UNKNOWN", and a null depot to "0"; supplier code and name
                // both come from SupplierName or "UNKNOWN", and the amount is zero.
                pushHistoricalSyncs.AddRange(mergedResult.TodayOpenOrdersNotPushed.Select(order => (new ParsedSyncItem
                {
                    TransactionID = order.TransactionId,
                    TransactionReference = order.TfnOrderNumber,
                    TransactionDate = order.TransactionDate ?? DateTime.Today,
                    VehicleRegistration = order.SelectedRegNo,
                    VehicleID = "UNKNOWN",
                    DepotCode = (order.DepotCode ?? 0).ToString(),
                    SupplierCode = order.SupplierName ?? "UNKNOWN",
                    SupplierName = order.SupplierName ?? "UNKNOWN",
                    ProductCode = order.ProductCode ?? "PRODUCT",
                    Amount = 0m,
                    Litres = order.Litres,
                    Odometer = order.Odometer,
                    Status = "OpenOrHistory"
                }, order.TfnOrderNumber)));
            }

            var todayOpenOrders = pushHistoricalSyncs.Select(t => t.Item).ToList();
            var historicalOrdersAlreadyInDb = enrichedSqlSyncs.Select(t => t.Item).ToList();

            var totalEntries = todayOpenOrders.Count + historicalOrdersAlreadyInDb.Count;
            // The total is floored at 1, so a run with no items reports index 1 of 1 and the
            // message says 1 transaction.
            int totalForProgress = totalEntries > 0 ? totalEntries : 1;
            
            var cachedStart = request.StartDate;
            var cachedEnd = request.EndDate;

            // When the start date parses, cachedStart moves back to the earliest synced item date
            // if that date is earlier, written as yyyy-MM-dd. Example: a requested day 10 with
            // items on days 3 and 12 gives day 3. An unparseable start date or no dated items
            // leaves it unchanged.
            if (DateTime.TryParse(request.StartDate, out var reqStartDate))
            {
                var allSyncedDates = todayOpenOrders.Where(o => o.TransactionDate.HasValue).Select(o => o.TransactionDate!.Value.Date)
                    .Concat(historicalOrdersAlreadyInDb.Where(o => o.TransactionDate.HasValue).Select(o => o.TransactionDate!.Value.Date))
                    .ToList();
                if (allSyncedDates.Count > 0)
                {
                    if (allSyncedDates.Min() < reqStartDate.Date)
                    {
                        cachedStart = allSyncedDates.Min().ToString("yyyy-MM-dd");
                    }
                }
            }

            // Existing order identifiers for the widened window are loaded once and passed to
            // every preview row.
            var existingOrderIdentifiersSet = await TfnOnboardingService.BuildExistingOrderIdentifierSetAsync(cachedStart, cachedEnd, null);

            var resultAlreadySeenCreateOrders = new List<object>();
            var resultPendingCreateOrders = new List<object>();
            var resultFailedCreateOrders = new List<object>();

            var resultReadyCreateOrders = new List<object>();
            // Matched historical items come first in the results, then the open orders; every row
            // is built unchecked and labelled with the resolved customer number.
            resultReadyCreateOrders.AddRange(enrichedSqlSyncs.Select(msync => TfnOnboardingService.BuildOrderPreviewResult(
                msync.Item,
                msync.OriginalTfnOrderNo,
                customerNumberOverride: resolvedCustomerNumber,
                isChecked: false,
                existingOrderIdentifiersSet)));
            resultReadyCreateOrders.AddRange(pushHistoricalSyncs.Select(msync => TfnOnboardingService.BuildOrderPreviewResult(
                msync.Item,
                msync.OriginalTfnOrderNo,
                customerNumberOverride: resolvedCustomerNumber,
                isChecked: false,
                existingOrderIdentifiersSet)));

            // Progress goes straight to completed, with the index equal to the total.
            currentIndex = totalForProgress;
            TfnOnboardingService.UpdateSyncProgress("completed", currentIndex, totalForProgress, "Order processing complete", resolvedCustomerNumber);

            // Each result row is read as a string-keyed dictionary. A true Success counts as
            // matched, a false one as a mismatch, and a row without a boolean Success counts in
            // neither.
            var successfulOrders = resultReadyCreateOrders.Count(o =>
            {
                var dict = (IDictionary<string, object>)o;
                return dict.ContainsKey("Success") && dict["Success"] is true;
            });
            var failedOrders = resultReadyCreateOrders.Count(o =>
            {
                var dict = (IDictionary<string, object>)o;
                return dict.ContainsKey("Success") && dict["Success"] is false;
            });

            // This path always reports success with syncedCount 0 and no order errors, so an
            // all-accounts caller adds only matchedOrdersCount from it.
            return Ok(new
            {
                success = true,
                message = $"TFN API pull found {totalForProgress} transactions: {successfulOrders} pushed & identical, {failedOrders} have data mismatches.",
                syncedCount = 0,
                matchedOrdersCount = successfulOrders,
                orderErrors = Array.Empty<string>(),
                results = resultReadyCreateOrders
            });
        }

        /// <summary>
        /// Returns the value of the first key present on the element, in key order; once an earlier
        /// key exists, later keys are never read. A JSON string gives its text, and a null value
        /// falls back to the element's text form.
        /// </summary>
        private static string ReadOrderString(string[] keys, string defaultVal, ref System.Text.Json.JsonElement item)
        {
            foreach (var k in keys)
            {
                if (item.TryGetProperty(k, out var prop))
                {
                    return prop.GetString() ?? prop.ToString();
                }
            }
            return defaultVal;
        }

        /// <summary>
        /// Tries keys in order. A JSON number is read directly; otherwise the element text is
        /// parsed with invariant culture and any number style, so "1,234.5" gives 1234.5. A key
        /// whose value fails both reads is skipped for the next key, and with none left the default
        /// is returned.
        /// </summary>
        private static decimal ReadOrderDecimal(string[] keys, decimal defaultVal, ref System.Text.Json.JsonElement item)
        {
            foreach (var k in keys)
            {
                if (item.TryGetProperty(k, out var prop))
                {
                    if (prop.ValueKind == System.Text.Json.JsonValueKind.Number && prop.TryGetDecimal(out var d))
                        return d;
                    if (decimal.TryParse(prop.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                        return parsed;
                }
            }
            return defaultVal;
        }

        /// <summary>
        /// Uses the same key order and skipping as the decimal reader. A whole JSON number is read
        /// directly; a fractional number or text is parsed as decimal and rounded with Math.Round's
        /// default to-even rule, so 7.6 gives 8 and 2.5 gives 2. A parsed value outside the int
        /// range makes the cast throw.
        /// </summary>
        private static int ReadOrderInt(string[] keys, int defaultVal, ref System.Text.Json.JsonElement item)
        {
            foreach (var k in keys)
            {
                if (item.TryGetProperty(k, out var prop))
                {
                    if (prop.ValueKind == System.Text.Json.JsonValueKind.Number && prop.TryGetInt32(out var i))
                        return i;
                    if (decimal.TryParse(prop.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                        return (int)Math.Round(parsed);
                }
            }
            return defaultVal;
        }

        /// <summary>
        /// Folds one per-account handler result into the running all-accounts totals, which are
        /// passed by ref.
        /// </summary>
        private static void AppendAllAccountsCreateOrdersResult(
            IActionResult actionResult,
            string fallbackAccountLabel,
            ref int accountsCheckedAll,
            ref List<string> accountLabelsAll,
            ref int totalSyncedCountAll,
            ref int totalMatchedCountAll,
            ref List<string> allErrorsAll)
        {
            // Every call counts as one checked account, even when the response is empty.
            accountsCheckedAll++;
            // Ok, BadRequest and StatusCode results all carry their body as an ObjectResult value.
            // A result without one adds an error and contributes no counts.
            var response = (actionResult as ObjectResult)?.Value;
            if (response is null)
            {
                allErrorsAll.Add($"{fallbackAccountLabel}: Unexpected empty response from TFN pull handler.");
                return;
            }
            // The body, often an anonymous object, is serialized and parsed back so its properties
            // can be read by name.
            using var jd = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(response));
            var root = jd.RootElement;

            // Uses the body's non-blank accountNumber string when present, otherwise the account
            // number passed in; each label is kept once, ignoring case.
            var accountLabel = (root.TryGetProperty("accountNumber", out var acc) &&
                                acc.ValueKind == System.Text.Json.JsonValueKind.String &&
                                !string.IsNullOrWhiteSpace(acc.GetString()))
                ? acc.GetString()!.Trim()
                : fallbackAccountLabel;

            if (!string.IsNullOrWhiteSpace(accountLabel) && !accountLabelsAll.Contains(accountLabel, StringComparer.OrdinalIgnoreCase))
            {
                accountLabelsAll.Add(accountLabel);
            }

            // Success needs an OkObjectResult whose success property is missing or not false, so a
            // BadRequest or 500 result always counts as a failure.
            var isSuccess = actionResult is OkObjectResult &&
                           (!root.TryGetProperty("success", out var successVal) || successVal.ValueKind != System.Text.Json.JsonValueKind.False);

            // Counts are added only when present as JSON numbers; otherwise they count as 0.
            var syncedCount = root.TryGetProperty("syncedCount", out var syncedProp) &&
                              syncedProp.ValueKind == System.Text.Json.JsonValueKind.Number
                ? syncedProp.GetInt32()
                : 0;
            var matchedCount = root.TryGetProperty("matchedOrdersCount", out var matchedProp) &&
                               matchedProp.ValueKind == System.Text.Json.JsonValueKind.Number
                ? matchedProp.GetInt32()
                : 0;

            totalSyncedCountAll += syncedCount;
            totalMatchedCountAll += matchedCount;

            if (!isSuccess)
            {
                // The failure text prefers a string message, then a string error, then a fixed
                // text, and is prefixed with the account label. Example: a BadRequest with error
                // "X" for A1 adds "A1: X".
                var message = root.TryGetProperty("message", out var messageProp) && messageProp.ValueKind == System.Text.Json.JsonValueKind.String
                    ? messageProp.GetString() ?? "TFN API pull failed."
                    : root.TryGetProperty("error", out var errProp) && errProp.ValueKind == System.Text.Json.JsonValueKind.String
                        ? errProp.GetString() ?? "TFN API pull failed."
                        : "TFN API pull failed.";
                allErrorsAll.Add($"{accountLabel}: {message}");
            }

            // Non-blank string entries of orderErrors are also added, each prefixed with the
            // label, whether or not the call succeeded.
            if (root.TryGetProperty("orderErrors", out var errorsProp) && errorsProp.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var err in errorsProp.EnumerateArray())
                {
                    if (err.ValueKind == System.Text.Json.JsonValueKind.String && !string.IsNullOrWhiteSpace(err.GetString()))
                    {
                        allErrorsAll.Add($"{accountLabel}: {err.GetString()}");
                    }
                }
            }
        }
    }
}
