/*
 * Pulls completed fuel transactions for one customer account from the TFN REST API, stores each
 * one locally, and settles any pending diesel order it can be tied to. The endpoint first checks a
 * global pull switch, then resolves credentials and environment from stored configuration. It
 * works out a start date from the last recorded sync, the oldest uninvoiced TFN order or thirty
 * days back. Each returned transaction is logged to tfnlog, upserted into
 * tfn_completed_transactions and matched against dieseltrans; a match is invoiced and settled in
 * its own database transaction through the diesel invoicing and document sequence services. One
 * connection is shared by every query and service call and is disposed in the finally block, and
 * outcomes go to the process run log unless skipProcessLog is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TfnController : ControllerBase
    {
        /// <summary>
        /// Every query parameter is optional. Explicit username, password and customerNumber values
        /// take precedence over stored ones, and capturedDateAfter fixes the start date; without it
        /// the date is derived from sync history. The response is 200 for a finished pull,
        /// including one where the API call itself failed, and 400 for a disabled pull, missing
        /// credentials or a processing exception.
        /// </summary>
        [HttpPost("pull-transactions")]
        public async Task<IActionResult> PullAndSyncTransactions([FromQuery] string? depotCode = null, [FromQuery] DateTime? capturedDateAfter = null, [FromQuery] string environment = "LIVE", [FromQuery] string? username = null, [FromQuery] string? password = null, [FromQuery] string? customerNumber = null, [FromQuery] bool skipProcessLog = false, [FromQuery] string? triggeredBy = null)
        {
            // Local start time is used as StartedAt in every process log entry, so the logged
            // duration covers the credential lookup, the API call and all order settlement.
            var startedAt = DateTime.Now;
            // Resolved once and reused as TriggeredBy in every process log entry written by this
            // run.
            var effectiveCaller = ResolveCallerUser(triggeredBy);
            // This single connection carries every query, every per-order database transaction and
            // every service call below. It is disposed in the finally block on every exit path.
            var connection = _dbConnectionFactory.CreateConnection();
            
            // 1. Fetch from TFN REST API
            (bool success, int statusCode, string statusMessage, string rawJson, System.Collections.Generic.List<Talnomex.Dashboard.Backend.Services.TfnTransactionDetailsDto> transactionDetails) apiDetails;
            // Declared at method scope so the raw API body can still be returned in the error
            // response when parsing or processing throws.
            string rawJson;

            try
            {
                // The factory's connection is opened only when it is not already open, because
                // BeginTransaction further down needs an open connection.
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    connection.Open();
                }

                // 0. Preemptive API Pull Disable Check
                bool allApiPullDisabled = await Talnomex.Dashboard.Backend.Services.ApiPullGuard.IsAllApiPullDisabledAsync(connection);
                // The global switch is checked before any credential lookup or API call. When it
                // is on, the run ends with a 400 response and, unless logging is skipped, one
                // ERROR entry.
                if (allApiPullDisabled)
                {
                    const string bulkDisableMsg = "Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection.";
                    // Every process log write in this method follows the same guard: nothing is
                    // recorded when skipProcessLog is true or no log service is available, but the
                    // response is returned either way.
                    if (!skipProcessLog && _processRunLogService != null)
                    {
                        await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                        {
                            ProcessKey = "TFN_INVOICE_PULL",
                            TriggerType = "MANUAL",
                            TriggeredBy = effectiveCaller,
                            Status = "ERROR",
                            StartedAt = startedAt,
                            CompletedAt = DateTime.Now,
                            ErrorCount = 1,
                            AccountOrPartner = customerNumber ?? depotCode,
                            SummaryMessage = bulkDisableMsg,
                            ErrorDetails = bulkDisableMsg
                        }, connection);
                    }
                    return BadRequest(new { success = false, message = bulkDisableMsg });
                }

                string? depotSupCode = null;
                // The depot code only serves to find the depot's TFN supplier code, which selects
                // which stored credentials to use. An unknown depot code gives a null supplier
                // code, the same as passing no depot.
                if (!string.IsNullOrWhiteSpace(depotCode))
                {
                    var dieselDepot = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT tfnsuppliercode FROM diesel_depots WHERE DEPOTCODE = @DepotCode",
                        new { DepotCode = depotCode }
                    );
                    // The row is dynamic, so a missing row or a null column both end as null
                    // through the null-conditional operators.
                    depotSupCode = dieselDepot?.tfnsuppliercode?.ToString();
                }

                // Stored credentials are looked up for the supplier code, with null passed when no
                // depot was given.
                var resolvedCreds = await ResolveTfnApiCredentialsAsync(connection, depotSupCode);

                // The configured environment replaces the requested one only when the caller
                // passed nothing or "LIVE" in any casing and the configuration has a value. Any
                // other explicit environment is kept as given.
                if (string.IsNullOrWhiteSpace(environment) || string.Equals(environment, "LIVE", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(resolvedCreds.Environment))
                    {
                        environment = resolvedCreds.Environment;
                    }
                }
                // Stored username and password are filled in only when IsTrustedTfnHost returns
                // true for the requested and configured environments. Otherwise the caller must
                // supply both. The customer number is filled from configuration regardless of that
                // check.
                bool isTrustedHost = IsTrustedTfnHost(environment, resolvedCreds.Environment);
                if (string.IsNullOrWhiteSpace(username) && isTrustedHost)
                    username = resolvedCreds.Username;
                // A password of eight asterisks is treated like a blank one, so a masked value
                // sent back from a form resolves to the stored password.
                if ((string.IsNullOrWhiteSpace(password) || password == "********") && isTrustedHost)
                    password = resolvedCreds.Password;
                if (string.IsNullOrWhiteSpace(customerNumber))
                    customerNumber = resolvedCreds.CustomerNumber;

                // All three values are required. The same message is used for the log summary, the
                // log details and the 400 response.
                if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(customerNumber))
                {
                    if (!skipProcessLog && _processRunLogService != null)
                    {
                        await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                        {
                            ProcessKey = "TFN_INVOICE_PULL",
                            TriggerType = "MANUAL",
                            TriggeredBy = effectiveCaller,
                            Status = "ERROR",
                            StartedAt = startedAt,
                            CompletedAt = DateTime.Now,
                            ErrorCount = 1,
                            AccountOrPartner = customerNumber ?? depotCode,
                            SummaryMessage = "Username, Password, and Customer Number are required to pull completed TFN transactions (configure in Supplier API Access or API Servers).",
                            ErrorDetails = "Username, Password, and Customer Number are required to pull completed TFN transactions (configure in Supplier API Access or API Servers)."
                        }, connection);
                    }
                    return BadRequest(new { success = false, message = "Username, Password, and Customer Number are required to pull completed TFN transactions (configure in Supplier API Access or API Servers)." });
                }

                // Compute query start date:
                DateTime queryDate = capturedDateAfter ?? DateTime.MinValue;
                // An explicit capturedDateAfter is used as is. Otherwise DateTime.MinValue acts as
                // the "not yet set" marker that makes Step A and then Step B run.
                if (queryDate == DateTime.MinValue)
                {
                    // Step A: Try to read last successful sync timestamp from database
                    try
                    {
                        // Account numbers may carry a prefix. For example, "ACC/12345" gives
                        // shortCust "12345" and suffix "%/12345", so rows stored as "12345",
                        // "ACC/12345" or anything ending in "/12345" all match.
                        var targetCust = customerNumber.Trim();
                        var shortCust = targetCust.Contains('/') ? targetCust.Split('/', StringSplitOptions.None).Last().Trim() : targetCust;
                        var suffixPattern = "%/" + shortCust;

                        // Takes the earliest lastrundate among the matching child rows of server
                        // 1, so no account in the group starts later than its own last run.
                        var syncState = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT lastrundate 
                        FROM apiserverschild 
                        WHERE apiserverno = 1 
                          AND (TRIM(apiaccountno) = @Cust OR TRIM(apiaccountno) = @ShortCust OR TRIM(apiaccountno) LIKE @Suffix)
                        ORDER BY lastrundate ASC 
                        LIMIT 1",
                            new { Cust = targetCust, ShortCust = shortCust, Suffix = suffixPattern });

                        // When no matching account has a date, the earliest lastrundate of any
                        // server 1 account is used instead.
                        if (syncState == null || syncState.lastrundate == null)
                        {
                            syncState = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT lastrundate 
                            FROM apiserverschild 
                            WHERE apiserverno = 1 AND lastrundate IS NOT NULL
                            ORDER BY lastrundate ASC 
                            LIMIT 1");
                        }

                        if (syncState != null && syncState.lastrundate != null)
                        {
                            var tfn = syncState.lastrundate;
                            // The provider may return the column as a DateTime or as another type,
                            // and Convert.ToDateTime handles the latter.
                            DateTime dtVal = tfn is DateTime dt ? dt : Convert.ToDateTime(tfn);
                            // Dates on or before 1 January 2000 are ignored. queryDate then stays
                            // at MinValue and Step B runs.
                            if (dtVal > new DateTime(2000, 1, 1))
                            {
                                queryDate = dtVal;
                            }
                        }
                    }
                    catch { }

                    // Step B: Fallback to 30 days back or the oldest uninvoiced TFN diesel order
                    if (queryDate == DateTime.MinValue)
                    {
                        // The default window starts at midnight thirty days before today.
                        var todayVal = DateTime.Today;
                        queryDate = todayVal.AddDays(-30);

                        try
                        {
                            // Finds the oldest open TFN order (not invoiced, not supplier
                            // invoiced, not cancelled, placed by TFN or carrying a TFN order
                            // number) placed in the last 90 days. MIN over no rows yields null.
                            var minUninvoiced = await connection.ExecuteScalarAsync<DateTime?>(@"
                            SELECT MIN(ORDERDATE)
                            FROM dieseltrans
                            WHERE COALESCE(invoiced, 'N') = 'N'
                              AND COALESCE(sinvoiced, 'N') = 'N'
                              AND COALESCE(cancelorder, 'N') != 'Y'
                              AND (ORDERBYCODE = 'TFN' OR COALESCE(tfnorderno, '') != '')
                              AND ORDERDATE >= @MinAllowedDate;",
                                new { MinAllowedDate = DateTime.Today.AddDays(-90) }
                            );

                        if (minUninvoiced.HasValue)
                        {
                            var minUninvoicedVal = minUninvoiced.Value;
                            // The window only ever widens. For example, if the default start is 30
                            // days back and the oldest open order is 45 days old, queryDate
                            // becomes 46 days back, the day before that order. The 90-day filter
                            // caps this at 91 days.
                            if (minUninvoicedVal.Date < queryDate.Date)
                            {
                                var val = minUninvoiced.Value;
                                queryDate = val.Date.AddDays(-1);
                            }
                        }
                    }
                    catch { }
                }
            }

            TimeSpan ts = DateTime.Now - queryDate;
            // An end date is sent only for windows longer than six days. For example, a queryDate
            // 10 days ago gives an endDate of tomorrow at the current time, while one 3 days ago
            // sends none.
            DateTime? endDate = ts.TotalDays > 6 ? DateTime.Now.AddDays(1) : null;

            // The call returns success, HTTP status, status message, raw body and parsed details.
            // Processing below works only from the raw JSON body.
            apiDetails = await _tfnService.GetTransactionsWithUtilisedOrdersDetailsAsync(environment, username, password, customerNumber, queryDate, endDate);
            rawJson = apiDetails.rawJson;

            // An API failure and a successful call with an empty body both end here. The empty
            // case is logged as SUCCESS with zero counts, the failure as ERROR carrying the status
            // code and message.
            if (!apiDetails.success || string.IsNullOrWhiteSpace(rawJson))
            {
                var apiMsg = apiDetails.success ? "No transaction data returned from TFN API." : $"TFN API returned HTTP {apiDetails.statusCode}: {apiDetails.statusMessage}";
                if (!skipProcessLog && _processRunLogService != null)
                {
                    await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                    {
                        ProcessKey = "TFN_INVOICE_PULL",
                        TriggerType = "MANUAL",
                        TriggeredBy = effectiveCaller,
                        Status = apiDetails.success ? "SUCCESS" : "ERROR",
                        StartedAt = startedAt,
                        CompletedAt = DateTime.Now,
                        FetchedCount = 0,
                        ProcessedCount = 0,
                        ErrorCount = !apiDetails.success ? 1 : 0,
                        AccountOrPartner = customerNumber,
                        SummaryMessage = apiMsg,
                        ErrorDetails = apiDetails.success ? null : apiMsg
                    }, connection);
                }
                // Both cases return 200 with the success flag set from the API result. errorCount
                // carries the HTTP status code from the API call.
                return Ok(new
                {
                    success = apiDetails.success,
                    syncedCount = 0,
                    matchedOrdersCount = 0,
                    tfnLogCount = 0,
                    errorCount = apiDetails.statusCode,
                    customerNumber,
                    message = apiMsg
                });
            }
 
             // 2. Ensure local sync tables exist

            var createTfnLogSql = @"
                CREATE TABLE IF NOT EXISTS tfnlog (
                    autono INT NOT NULL AUTO_INCREMENT,
                    logdatetime DATETIME DEFAULT NULL,
                    ordernumber VARCHAR(45) DEFAULT '',
                    reference VARCHAR(45) DEFAULT '',
                    tfndatetime DATETIME DEFAULT NULL,
                    errormessage VARCHAR(100) DEFAULT '',
                    requestdatetime DATETIME DEFAULT NULL,
                    accountno INT DEFAULT NULL,
                    PRIMARY KEY (autono),
                    KEY tfnlog_logdatetime_idx (logdatetime)
                );";
                // CREATE TABLE IF NOT EXISTS makes this a no-op once the table exists. The
                // 45-character ordernumber and reference columns and the 100-character
                // errormessage column set the truncation limits used below.
                await connection.ExecuteAsync(createTfnLogSql);

                var createCompletedSql = @"
                CREATE TABLE IF NOT EXISTS tfn_completed_transactions (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    transaction_id VARCHAR(100) NOT NULL,
                    customer_number VARCHAR(50) NULL,
                    customer_reference VARCHAR(100) NULL,
                    order_number VARCHAR(100) NULL,
                    vehicle_reg VARCHAR(50) NULL,
                    supplier_number VARCHAR(50) NULL,
                    supplier_name VARCHAR(150) NULL,
                    product_code VARCHAR(50) NULL,
                    litres DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    unit_price DECIMAL(18,4) NOT NULL DEFAULT 0.0000,
                    total_amount DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    captured_date DATETIME NULL,
                    odometer INT NULL DEFAULT 0,
                    driver_cell VARCHAR(50) NULL,
                    raw_payload TEXT NULL,
                    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
                    UNIQUE KEY uk_tfn_transaction_id (transaction_id)
                );";
                // The unique key on transaction_id is what turns the insert below into an update
                // when a transaction is pulled again.
                await connection.ExecuteAsync(createCompletedSql);

                // Resolve numeric account number for logging
                int tfnLogAccountNo = 0;
                // The account number stored in tfnlog is the numeric part after any slash. For
                // example, "ACC/12345" gives 12345. A non-numeric value makes TryParse leave 0.
                var cleanCust = customerNumber.Trim();
                if (cleanCust.Contains('/')) cleanCust = cleanCust.Split('/', StringSplitOptions.None).Last().Trim();
                int.TryParse(cleanCust, out tfnLogAccountNo);

                // syncedCount counts upserted transactions, matchedOrdersCount counts committed
                // order settlements, and tfnLogCount counts START rows written to tfnlog.
                int syncedCount = 0;
                int matchedOrdersCount = 0;
                int tfnLogCount = 0;
                var orderErrors = new List<string>();
                // maxDate starts at the query date, so the stored lastrundate can only move
                // forward.
                DateTime maxDate = queryDate;

                // 3. Parse the JSON response and process each transaction
                try
                {
                    // Malformed JSON throws here and is handled by the outer catch, which returns
                    // 400 together with the raw response.
                    using var doc = JsonDocument.Parse(rawJson);
                    var root = doc.RootElement;

                    var arr = root;
                    // The payload is accepted as a bare array or as an object wrapping the array
                    // under data, Data, transactions or Transactions, with data checked first. Any
                    // other shape is not an array and is skipped, giving a success with zero
                    // counts.
                    if (root.ValueKind == JsonValueKind.Object && (root.TryGetProperty("data", out var dataProp) || root.TryGetProperty("Data", out dataProp)))
                    {
                        arr = dataProp;
                    }
                    else if (root.ValueKind == JsonValueKind.Object && (root.TryGetProperty("transactions", out var trxProp) || root.TryGetProperty("Transactions", out trxProp)))
                    {
                        arr = trxProp;
                    }

                    if (arr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in arr.EnumerateArray())
                        {
                            // Extract attributes using robust casing resolution
                            string TryGetProp(string[] keys, string defaultValue = "")
                            {
                                // The first key present wins, even when its value is empty.
                                // Non-string values come back as their JSON text; for example, a
                                // numeric 123 becomes "123".
                                foreach (var k in keys)
                                {
                                    if (item.TryGetProperty(k, out var val))
                                    {
                                        return val.ValueKind == JsonValueKind.String ? (val.GetString() ?? "") : val.ToString();
                                    }
                                }
                                return defaultValue;
                            }

                            decimal TryGetDecimal(string[] keys, decimal defaultValue = 0.0m)
                            {
                                foreach (var k in keys)
                                {
                                    // Only JSON numbers are read. A quoted value such as "12.50"
                                    // is passed over in favour of the next key or the default of
                                    // 0.
                                    if (item.TryGetProperty(k, out var val) && val.ValueKind == JsonValueKind.Number)
                                    {
                                        return val.GetDecimal();
                                    }
                                }
                                return defaultValue;
                            }

                            int TryGetInt(string[] keys, int defaultValue = 0)
                            {
                                foreach (var k in keys)
                                {
                                    if (item.TryGetProperty(k, out var val) && val.ValueKind == JsonValueKind.Number)
                                    {
                                        // GetInt32 throws on a fractional or out-of-range number.
                                        // That exception is not caught per item, so it ends the
                                        // whole loop through the outer catch.
                                        return val.GetInt32();
                                    }
                                }
                                return defaultValue;
                            }

                            // Extract core attributes
                            var txId = TryGetProp(new[] { "TransactionID", "transactionId", "id", "ID" }, Guid.NewGuid().ToString());
                            // A transaction without an ID gets a fresh GUID, so its upsert always
                            // inserts a new row rather than updating. The customer number falls
                            // back to the one the run was made for.
                            var custNumber = TryGetProp(new[] { "CustomerNumber", "customerNumber" }, customerNumber);
                            var productCode = TryGetProp(new[] { "ProductCode", "productCode" }, "D0");
                            // All spaces are removed from the registration. For example, "AB 12
                            // CD" is stored as "AB12CD".
                            var vehicleReg = TryGetProp(new[] { "VehicleRegistration", "vehicleRegistration", "Registration", "registration" }).Replace(" ", "").Trim();
                            var supplierNo = TryGetProp(new[] { "SupplierNumber", "supplierNumber" }, "");
                            var supplierName = TryGetProp(new[] { "SupplierName", "supplierName", "SupplierTitle", "supplierTitle" }, "");
                            var driverCell = TryGetProp(new[] { "DriverCellNumber", "driverCellNumber", "driverCell" }, "");

                            // Amount and VAT are taken as absolute values, so signed amounts in
                            // the payload are stored and used as positive figures.
                            decimal totalAmount = Math.Abs(TryGetDecimal(new[] { "Amount", "amount", "totalAmount", "TotalAmount" }));
                            decimal vatAmount = Math.Abs(TryGetDecimal(new[] { "VAT", "Vat", "vat", "VatAmount", "vatAmount" }));
                            decimal litres = TryGetDecimal(new[] { "Litres", "litres", "volume", "Volume" });
                            // The unit price is derived when litres are known. For example,
                            // 1500.00 for 100 litres gives 15.0000. With zero or missing litres,
                            // the payload's own price field is used.
                            decimal unitPrice = litres > 0 ? Math.Round(totalAmount / litres, 4) : TryGetDecimal(new[] { "UnitPrice", "unitPrice", "price", "Price" });
                            int odometer = TryGetInt(new[] { "Odometer", "odometer" });

                        // Date parsing
                        DateTime? transactionDate = null;
                        // DateTime.TryParse uses the current culture, and an unparseable string
                        // leaves the date null.
                        var tranDateStr = TryGetProp(new[] { "TransactionDate", "transactionDate" });
                            if (!string.IsNullOrWhiteSpace(tranDateStr) && DateTime.TryParse(tranDateStr, out var td))
                            {
                                transactionDate = td;
                            }

                            DateTime? capturedDate = null;
                            var capDateStr = TryGetProp(new[] { "CapturedDate", "capturedDate" });
                            if (!string.IsNullOrWhiteSpace(capDateStr) && DateTime.TryParse(capDateStr, out var cd))
                            {
                                capturedDate = cd;
                            }

                            // Extract nested UtilisedOrders details
                            var utilisedOrderNo = "";
                            // Scans the utilised orders and stops at the first entry that yields
                            // an order number or a reference. A later entry can still overwrite a
                            // field the earlier ones lacked, up to that point.
                            var customerReference = "";
                            if (item.TryGetProperty("UtilisedOrders", out var utilisedOrders) || item.TryGetProperty("utilisedOrders", out utilisedOrders))
                            {
                                if (utilisedOrders.ValueKind == JsonValueKind.Array)
                                {
                                    foreach (var uo in utilisedOrders.EnumerateArray())
                                    {
                                        if (uo.TryGetProperty("OrderNumber", out var uoOrderNo) || uo.TryGetProperty("orderNumber", out uoOrderNo))
                                        {
                                            utilisedOrderNo = uoOrderNo.ValueKind == JsonValueKind.String ? (uoOrderNo.GetString() ?? "") : uoOrderNo.ToString();
                                        }
                                        if (uo.TryGetProperty("CustomerReferences", out var uoCustRef) ||
                                            uo.TryGetProperty("customerReferences", out uoCustRef) ||
                                            uo.TryGetProperty("CustomerReference", out uoCustRef) ||
                                            uo.TryGetProperty("customerReference", out uoCustRef))
                                        {
                                            customerReference = uoCustRef.ValueKind == JsonValueKind.String ? (uoCustRef.GetString() ?? "") : uoCustRef.ToString();
                                        }
                                        if (!string.IsNullOrWhiteSpace(utilisedOrderNo) || !string.IsNullOrWhiteSpace(customerReference))
                                        {
                                            break;
                                        }
                                    }
                                }
                            }

                            // Clean up extracted numeric order number
                            var sOrderNo = customerReference.Replace(";", "").Replace(",", "").Replace(" ", "").Trim();

                            // Captured date is preferred for logging, invoicing and the stored
                            // row, while transaction date is preferred for order dating and cost
                            // lookup. Each falls back to the other and finally to now.
                            DateTime effectiveCapturedDate = capturedDate ?? transactionDate ?? DateTime.Now;
                            DateTime effectiveTranDate = transactionDate ?? capturedDate ?? DateTime.Now;

                            // LOGGING: Log TFN record with an order number or reference to `tfnlog` first
                            if (!string.IsNullOrWhiteSpace(utilisedOrderNo) || !string.IsNullOrWhiteSpace(sOrderNo))
                            {
                                // Both values are cut to 45 characters to fit the tfnlog columns.
                                var logOrderNo = utilisedOrderNo.Length > 45 ? utilisedOrderNo.Substring(0, 45) : utilisedOrderNo;
                                var logRef = sOrderNo.Length > 45 ? sOrderNo.Substring(0, 45) : sOrderNo;

                                // The START row is written outside any database transaction and
                                // before matching, so it remains even when settlement later fails.
                                // RequestDateTime records the window start used for this pull.
                                await connection.ExecuteAsync(@"
                                INSERT INTO tfnlog (logdatetime, ordernumber, reference, tfndatetime, errormessage, requestdatetime, accountno)
                                VALUES (NOW(), @OrderNumber, @Reference, @TfnDateTime, 'START', @RequestDateTime, @AccountNo);",
                                    new
                                    {
                                        OrderNumber = logOrderNo,
                                        Reference = logRef,
                                        TfnDateTime = effectiveCapturedDate,
                                        RequestDateTime = queryDate,
                                        AccountNo = tfnLogAccountNo
                                    }
                                );
                                tfnLogCount++;
                            }

                            // Track max processed date to update apiserverschild.lastrundate at the end
                            var testDate = capturedDate ?? transactionDate;
                            // Dates in the future are excluded, so one bad date cannot push the
                            // next run's start date ahead of real data.
                            if (testDate.HasValue && testDate.Value > maxDate && testDate.Value <= DateTime.Now)
                            {
                                maxDate = testDate.Value;
                            }

                            // Upsert into tfn_completed_transactions
                            var upsertSql = @"
                            INSERT INTO tfn_completed_transactions 
                            (transaction_id, customer_number, customer_reference, order_number, vehicle_reg, supplier_number, supplier_name, product_code, litres, unit_price, total_amount, captured_date, odometer, driver_cell, raw_payload)
                            VALUES 
                            (@TransactionId, @CustomerNumber, @CustomerRef, @OrderNoStr, @VehicleReg, @SupplierNo, @SupplierTitle, @ProductCode, @Litres, @UnitPrice, @TotalAmount, @CapturedDate, @Odometer, @DriverCell, @RawPayload)
                            ON DUPLICATE KEY UPDATE 
                                customer_reference = CASE WHEN VALUES(customer_reference) != '' THEN VALUES(customer_reference) ELSE customer_reference END,
                                litres = VALUES(litres),
                                total_amount = VALUES(total_amount),
                                captured_date = VALUES(captured_date);";

                            // On a repeat pull only the reference (when the new one is non-empty),
                            // litres, total and captured date are updated; all other columns keep
                            // their first inserted values. raw_payload stores this item's original
                            // JSON text.
                            await connection.ExecuteAsync(upsertSql, new
                            {
                                TransactionId = txId,
                                CustomerNumber = custNumber,
                                CustomerRef = customerReference,
                                OrderNoStr = utilisedOrderNo,
                                VehicleReg = vehicleReg,
                                SupplierNo = supplierNo,
                                SupplierTitle = supplierName,
                                ProductCode = productCode,
                                Litres = litres,
                                UnitPrice = unitPrice,
                                TotalAmount = totalAmount,
                                CapturedDate = effectiveCapturedDate,
                                Odometer = odometer,
                                DriverCell = driverCell,
                                RawPayload = item.GetRawText()
                            });

                            syncedCount++;

                            // 4. Attempt to match to pending dieseltrans order and perform full invoicing & settlement automation
                            dynamic? order = null;
                            // A) Try matching customer reference directly to dieseltrans.ODERNO
                            if (int.TryParse(sOrderNo, out var parsedOrderNo) && parsedOrderNo > 0)
                            {
                                // Match A treats the cleaned reference as an order number when it
                                // parses to a positive integer. For example, a reference "12 34;"
                                // becomes "1234". The order must be open (not invoiced, not
                                // supplier invoiced, not cancelled) and tied to TFN through its
                                // depot or its own fields.
                                order = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                                SELECT d.*, dd.TFNOnlineLink, dd.TFNDepotCode, dd.TFNSupplierCode, dd.tfnuseinvoice
                                FROM dieseltrans d
                                LEFT OUTER JOIN diesel_depots dd ON dd.depotcode = d.depotcode
                                WHERE d.oderno = @OrderNo
                                  AND COALESCE(d.invoiced, 'N') = 'N'
                                  AND COALESCE(d.sinvoiced, 'N') = 'N'
                                  AND COALESCE(d.cancelorder, 'N') != 'Y'
                                  AND (COALESCE(dd.TFNOnlineLink, 'N') = 'Y' OR COALESCE(dd.tfndepotcode, '') != '' OR COALESCE(dd.tfnsuppliercode, '') != '' OR COALESCE(d.tfnorderno, '') != '' OR d.ORDERBYCODE = 'TFN')
                                LIMIT 1;",
                                    new { OrderNo = parsedOrderNo }
                                );
                            }

                            // B) Fallback to matching utilised order number (CRE_INVNO or tfnorderno)
                            if (order == null && !string.IsNullOrWhiteSpace(utilisedOrderNo))
                            {
                                // Match B looks up the TFN order number in either the supplier
                                // invoice number column or the TFN order number column, under the
                                // same open and TFN-linked conditions.
                                order = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                                SELECT d.*, dd.TFNOnlineLink, dd.TFNDepotCode, dd.TFNSupplierCode, dd.tfnuseinvoice
                                FROM dieseltrans d
                                LEFT OUTER JOIN diesel_depots dd ON dd.depotcode = d.depotcode
                                WHERE (d.CRE_INVNO = @TfnOrderNo OR d.tfnorderno = @TfnOrderNo)
                                  AND COALESCE(d.invoiced, 'N') = 'N'
                                  AND COALESCE(d.sinvoiced, 'N') = 'N'
                                  AND COALESCE(d.cancelorder, 'N') != 'Y'
                                  AND (COALESCE(dd.TFNOnlineLink, 'N') = 'Y' OR COALESCE(dd.tfndepotcode, '') != '' OR COALESCE(dd.tfnsuppliercode, '') != '' OR COALESCE(d.tfnorderno, '') != '' OR d.ORDERBYCODE = 'TFN')
                                LIMIT 1;",
                                    new { TfnOrderNo = utilisedOrderNo.Trim() }
                                );
                            }

                            // C) Fallback to the customer reference stored for this transaction
                            if (order == null && !string.IsNullOrWhiteSpace(txId))
                            {
                                // Match C reads the reference back from the row just upserted.
                                // Because the upsert keeps an existing non-empty reference, this
                                // finds a reference saved by an earlier pull when the current
                                // payload has none. This lookup does not apply the TFN depot
                                // condition.
                                var storedReference = await connection.ExecuteScalarAsync<string>(
                                    "SELECT customer_reference FROM tfn_completed_transactions WHERE transaction_id = @TxId LIMIT 1;",
                                    new { TxId = txId }
                                );
                                if (!string.IsNullOrWhiteSpace(storedReference) && int.TryParse(storedReference.Trim(), out var storedOrderNo) && storedOrderNo > 0)
                                {
                                    order = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                                    SELECT d.*, dd.TFNOnlineLink, dd.TFNDepotCode, dd.TFNSupplierCode, dd.tfnuseinvoice
                                    FROM dieseltrans d
                                    LEFT OUTER JOIN diesel_depots dd ON dd.depotcode = d.depotcode
                                    WHERE d.oderno = @OrderNo
                                      AND COALESCE(d.invoiced, 'N') = 'N'
                                      AND COALESCE(d.sinvoiced, 'N') = 'N'
                                      AND COALESCE(d.cancelorder, 'N') != 'Y'
                                    LIMIT 1;",
                                        new { OrderNo = storedOrderNo }
                                    );
                                }
                            }

                            // Settlement needs a positive litre count, which also keeps every
                            // division by fLiters below from dividing by zero.
                            if (order != null && litres > 0)
                            {
                                // Columns of the dynamic row default to 0, empty or "N" when null,
                                // so missing depot data flows through as zero prices rather than
                                // failing here.
                                int matchedOrderNo = Convert.ToInt32(order.ODERNO);
                                int depotCodeNo = Convert.ToInt32(order.DEPOTCODE ?? 0);
                                decimal depotPrice = Convert.ToDecimal(order.DEPOTPRICE ?? 0m);
                                string subCode = Convert.ToString(order.SUBCODE ?? "").Trim();
                                string horseRegNo = Convert.ToString(order.HORSEREGNO ?? "").Trim();
                                int costGroup = Convert.ToInt32(order.COSTGROUP ?? 0);
                                string tfnUseInvoice = Convert.ToString(order.tfnuseinvoice ?? "N").Trim().ToUpperInvariant();
                                string tfnSupplierCode = Convert.ToString(order.TFNSupplierCode ?? "").Trim();
                                // The supplier invoice number is the TFN order number cut to 25
                                // characters. Without one, the order's existing invoice number is
                                // kept.
                                string creInvNo = string.IsNullOrWhiteSpace(utilisedOrderNo)
                                    ? Convert.ToString(order.CRE_INVNO ?? "").Trim()
                                    : (utilisedOrderNo.Trim().Length <= 25 ? utilisedOrderNo.Trim() : utilisedOrderNo.Trim().Substring(0, 25));
                                decimal oilAmount = Convert.ToDecimal(order.OILAMOUNT ?? 0m);
                                decimal oilExcl = Convert.ToDecimal(order.OILEXCL ?? 0m);
                                decimal oilVat = Convert.ToDecimal(order.OILVAT ?? 0m);
                                decimal handlingFeeSub = Convert.ToDecimal(order.HANDELINGFEESUB ?? 0m);
                                decimal handlingFeeVat = Convert.ToDecimal(order.HANDELINGFEEVAT ?? 0m);
                                decimal handlingFeeTotal = Convert.ToDecimal(order.HANDELINGFEETOTAL ?? 0m);

                                // Every update and posting for this order shares dbTran, so the
                                // order is either fully settled at Commit or left untouched by
                                // Rollback.
                                using var dbTran = connection.BeginTransaction();
                                try
                                {
                                    decimal fLiters = litres;
                                    decimal cVat = vatAmount;
                                    decimal cTotal;
                                    decimal cExcl;
                                    decimal resolvedCost, resolvedGl, resolvedRetail;

                                    // When the depot invoices through TFN, the payload amounts are
                                    // used. For example, a total of 1150.00 with 150.00 VAT for
                                    // 100 litres gives 1000.00 excluding VAT and a cost of 10.00
                                    // per litre.
                                    if (tfnUseInvoice == "Y")
                                    {
                                        // System is invoicing TFN supplier invoices — capture actual TFN amount & tax from the payload
                                        cTotal = totalAmount; // Amount from TFN includes VAT
                                        cExcl = cTotal - cVat;
                                        resolvedCost = cExcl / fLiters;
                                        resolvedGl = cExcl / fLiters;
                                        resolvedRetail = cTotal;
                                    }
                                    else
                                    {
                                        // System is NOT invoicing TFN — do NOT rely on TFN amount; set cost price from the depot cost price
                                        var resolvedCostPrice = await _dieselInvoicingService.GetCostPriceAsync(connection, dbTran, depotCodeNo, effectiveTranDate);
                                        decimal rCost = resolvedCostPrice;
                                        cTotal = fLiters * rCost;
                                        cExcl = cTotal - cVat;
                                        resolvedCost = rCost;
                                        resolvedGl = rCost;
                                        resolvedRetail = cTotal;
                                    }

                                    // The order amount is recalculated at the depot selling price.
                                    // For example, 100 litres at 22.00 gives 2200.00. The same
                                    // figure is later taken off the sub-account's order balance.
                                    decimal newOrderAmount = fLiters * depotPrice;

                                    // Update dieseltrans
                                    await connection.ExecuteAsync(@"
                                    UPDATE dieseltrans
                                    SET ORDERDATE = @OrderDate,
                                        ORDERLITER = @OrderLiter,
                                        ORDERAMOUNT = @OrderAmount,
                                        INVOICELITERS = @InvoiceLiters,
                                        ODOREADING = @OdoReading,
                                        SINVOICED = 'Y',
                                        ORDERCOSTPRICE = @OrderCostPrice,
                                        INVOICECOSTPRICE = @InvoiceCostPrice,
                                        SINVOICEAMOUNT = @SInvoiceAmount,
                                        CRE_CODE = @CreCode,
                                        CRE_INVNO = @CreInvNo,
                                        CRE_DATE = @CreDate,
                                        cancelorder = 'N'
                                    WHERE ODERNO = @OrderNo;",
                                        new
                                        {
                                            OrderDate = effectiveTranDate.Date,
                                            OrderLiter = fLiters,
                                            OrderAmount = newOrderAmount,
                                            InvoiceLiters = fLiters,
                                            OdoReading = odometer,
                                            OrderCostPrice = resolvedCost,
                                            InvoiceCostPrice = resolvedGl,
                                            SInvoiceAmount = resolvedRetail,
                                            CreCode = tfnSupplierCode,
                                            CreInvNo = creInvNo,
                                            CreDate = effectiveCapturedDate.Date,
                                            OrderNo = matchedOrderNo
                                        },
                                        dbTran
                                    );

                                    // Subcode 999999 marks the own fleet (fleet type 1); every
                                    // other subcode is fleet type 2. This selects the GL codes
                                    // below.
                                    int fleetType = string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase) ? 1 : 2;

                                    // Post TFN supplier invoice (CI) when the depot invoices through TFN
                                    if (tfnUseInvoice == "Y")
                                    {
                                        // The supplier invoice is posted in the period of the
                                        // transaction date, while the debtor invoice further down
                                        // uses the captured date.
                                        int ciPeriod = await _dieselInvoicingService.GetValidDieselPeriodAsync(connection, dbTran, effectiveTranDate);
                                        var ciGlCode = await _dieselInvoicingService.GetGLCodeAsync(
                                            connection, dbTran, valueType: 3, systemType: 2, fleetType: fleetType,
                                            costGroup: costGroup > 0 ? costGroup : 0, horseRegNo);
                                        // Figures are rounded to two decimals for the audit trail
                                        // only; the unrounded values were already written to
                                        // dieseltrans.
                                        decimal ciTotal = Math.Round(cTotal, 2);
                                        decimal ciSubTotalExcl = Math.Round(cExcl, 2);
                                        decimal ciVat = Math.Round(cVat, 2);
                                        decimal ciUnitPrice = Math.Round(cExcl / fLiters, 2);

                                        // Records the supplier invoice as a credit of the full
                                        // total against the TFN supplier account, with the
                                        // cost-of-sale GL code as override.
                                        await _dieselInvoicingService.UpsertDieselAuditTrailAsync(
                                            connection,
                                            dbTran,
                                            orderNo: matchedOrderNo,
                                            tranType: "CI",
                                            invoiceNo: creInvNo,
                                            accountCode: tfnSupplierCode,
                                            tranDate: effectiveTranDate.Date,
                                            tranPeriod: ciPeriod,
                                            userCode: "APIUSER",
                                            debitAmount: 0.00m,
                                            creditAmount: ciTotal,
                                            subTotal: ciSubTotalExcl,
                                            vatAmount: ciVat,
                                            qty: fLiters,
                                            unitPrice: ciUnitPrice,
                                            linkedInvNo: "",
                                            finCodeOverride: ciGlCode,
                                            ""
                                        );

                                        await _dieselInvoicingService.LogDieselSystemAuditAsync(
                                            connection,
                                            dbTran,
                                            tranType: "I",
                                            processType: "S",
                                            orderNo: matchedOrderNo,
                                            userCode: "APIUSER",
                                            invoiceNo: creInvNo,
                                            tranSuccess: "Y",
                                            logText: $"TFN Supplier Invoice {creInvNo} posted for Order #{matchedOrderNo}"
                                        );

                                        // A failure to archive the supplier invoice is swallowed,
                                        // so it does not roll back the order's settlement.
                                        try
                                        {
                                            await _dieselInvoicingService.ArchiveDieselOrderToHistAsync(connection, dbTran, matchedOrderNo, histType: 2);
                                        }
                                        catch { }
                                    }

                                    // 5. PERFORM AUTOMATED SETTLEMENT (SINVOICED -> INVOICED)
                                    // Settle as fuel settlement if fleet is own subfleet (subcode=999999)
                                    bool isOwnFleet = string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase);
                                    // Debtor invoice period, diesel account and document type are
                                    // resolved from the captured date and the subcode. Own-fleet
                                    // orders use the ODIESEL/ODI sequence; others use DIESEL/DIE.
                                    int diPeriod = await _dieselInvoicingService.GetValidDieselPeriodAsync(connection, dbTran, effectiveCapturedDate);
                                    string dieselCode = await _dieselInvoicingService.GetDieselAccountAsync(connection, dbTran, subCode);
                                    string docType = isOwnFleet ? "ODIESEL" : "DIESEL";
                                    string typeCode = isOwnFleet ? "ODI" : "DIE";
                                    // Assign debtor invoice number via centralized sequence
                                    string invNo = await _documentSequenceService.GetNextDocumentNumberAsync(connection, dbTran, docType, typeCode, defaultMinSuffix: 1, paddingLength: 6, category: "Fuel");
                                    // Own-fleet orders are invoiced at TFN cost (cTotal / litres);
                                    // others at the depot price. For example, 100 litres at a
                                    // depot price of 22.00 gives an invoice amount of 2200.00.
                                    decimal invPrice = isOwnFleet ? (cTotal / fLiters) : depotPrice;
                                    decimal invAmount = isOwnFleet ? cTotal : (depotPrice * fLiters);

                                    // Update dieseltrans to Invoiced
                                    await connection.ExecuteAsync(@"
                                    UPDATE dieseltrans
                                    SET INVOICED = 'Y',
                                        INVOICEDATE = @InvoiceDate,
                                        INVOICETIME = CURTIME(),
                                        INVOICEBYCODE = 'APIUSER',
                                        DRCONFIRM = 'Y',
                                        DRCONFIRMBYCODE = 'APIUSER',
                                        DRCONFIRMDATE = CURDATE(),
                                        INVOICELITERS = @InvoiceLiters,
                                        INVOICEPRICE = @InvoicePrice,
                                        INVOICEAMOUNT = @InvoiceAmount,
                                        INVOICEBALANCE = @InvoiceBalance,
                                        ODOREADING = @OdoReading,
                                        INVOICEPERIOD = @InvoicePeriod,
                                        invoicenumber = @InvoiceNo,
                                        DIESELCODE = @DieselCode
                                    WHERE ODERNO = @OrderNo;",
                                        new
                                        {
                                            InvoiceDate = effectiveCapturedDate.Date,
                                            InvoiceLiters = fLiters,
                                            InvoicePrice = invPrice,
                                            InvoiceAmount = invAmount,
                                            InvoiceBalance = invAmount,
                                            OdoReading = odometer,
                                            InvoicePeriod = diPeriod,
                                            InvoiceNo = invNo,
                                            DieselCode = dieselCode,
                                            OrderNo = matchedOrderNo
                                        },
                                        dbTran
                                    );

                                    // For own fleet, oil and handling fees are added to the total
                                    // and their VAT forms the invoice VAT. Other fleets are
                                    // debited the depot price times litres with zero VAT.
                                    decimal diTotal = isOwnFleet 
                                        ? Math.Round(invAmount + oilAmount + handlingFeeTotal, 2)
                                        : Math.Round(depotPrice * fLiters, 2);
                                    decimal diSubTotal = isOwnFleet 
                                        ? Math.Round(invAmount + oilExcl + handlingFeeSub, 2)
                                        : Math.Round(depotPrice * fLiters, 2);
                                    decimal diVat = isOwnFleet
                                        ? Math.Round(oilVat + handlingFeeVat, 2)
                                        : 0.00m;
                                    // The unit price is rounded to two decimals for the audit
                                    // trail only; INVOICEPRICE above keeps the unrounded value.
                                    decimal diUnitPrice = Math.Round(invPrice, 2);
                                    var diSalesGlCode = await _dieselInvoicingService.GetGLCodeAsync(
                                        connection, dbTran, valueType: 2, systemType: 2, fleetType: fleetType,
                                        costGroup: costGroup > 0 ? costGroup : 0, horseRegNo);

                                    // Audit Trail (DI)
                                    await _dieselInvoicingService.UpsertDieselAuditTrailAsync(
                                        connection,
                                        dbTran,
                                        orderNo: matchedOrderNo,
                                        tranType: "DI",
                                        invoiceNo: invNo,
                                        accountCode: subCode,
                                        tranDate: effectiveCapturedDate.Date,
                                        tranPeriod: diPeriod,
                                        userCode: "APIUSER",
                                        debitAmount: diTotal,
                                        creditAmount: 0.00m,
                                        subTotal: diSubTotal,
                                        vatAmount: diVat,
                                        qty: fLiters,
                                        unitPrice: diUnitPrice,
                                        linkedInvNo: "",
                                        finCodeOverride: diSalesGlCode,
                                        ""
                                    );

                                    await _dieselInvoicingService.LogDieselSystemAuditAsync(
                                        connection,
                                        dbTran,
                                        tranType: "I",
                                        processType: "C",
                                        orderNo: matchedOrderNo,
                                        userCode: "APIUSER",
                                        invoiceNo: invNo,
                                        tranSuccess: "Y",
                                        logText: $"TFN Debtor Invoice {invNo} posted for Order #{matchedOrderNo}"
                                    );

                                    // Unlike the supplier archive, this archive is not wrapped in
                                    // its own catch, so a failure here rolls back the whole order.
                                    await _dieselInvoicingService.ArchiveDieselOrderToHistAsync(connection, dbTran, matchedOrderNo, histType: 1);

                                    // Debit subaccount balances: shrink available OrderBalance and grow CurrentBalance
                                    if (!isOwnFleet && !string.IsNullOrWhiteSpace(subCode))
                                    {
                                        // The balance change adds oil and handling fees for every
                                        // non-own-fleet sub-account. The order balance drops by
                                        // the recalculated order amount and the current balance
                                        // grows by this total. The email row joins the same
                                        // database transaction.
                                        decimal diTotalAmt = invAmount + oilAmount + handlingFeeTotal;
                                        await connection.ExecuteAsync(@"
                                            UPDATE subgeneralinfo
                                            SET OrderBalance = OrderBalance - @OrderAmount,
                                                CurrentBalance = CurrentBalance + @Total
                                            WHERE CRNumber = @SubCode;",
                                            new
                                            {
                                                OrderAmount = newOrderAmount,
                                                Total = diTotalAmt,
                                                SubCode = subCode
                                            },
                                            dbTran
                                        );

                                        // Enqueue automated email notification
                                        await connection.ExecuteAsync(@"
                                            INSERT INTO autoemaildiesel (invoiceno, orderno, subcode, lasterrordate, lasterror, errorcount, SentStatus, SentAt)
                                            VALUES (@InvoiceNo, @OrderNo, @SubCode, NULL, '', 0, 'PENDING', NULL);",
                                            new
                                            {
                                                InvoiceNo = invNo,
                                                OrderNo = matchedOrderNo,
                                                SubCode = subCode
                                            },
                                            dbTran
                                        );
                                    }

                                    // Update Current Kilos (master vehicle registry)
                                    await _dieselInvoicingService.UpdateCurrentKilosAsync(connection, dbTran, horseRegNo, odometer);

                                    // The matched count rises only after a successful commit.
                                    dbTran.Commit();
                                    matchedOrdersCount++;
                                }
                                catch (Exception ex)
                                {
                                    // A failing rollback is ignored so the original exception is
                                    // still recorded.
                                    try
                                    {
                                        dbTran.Rollback();
                                    }
                                    catch { }
                                    // Each failure is added to the response and the log details as
                                    // text, and the loop continues with the next transaction.
                                    orderErrors.Add($"TFN Order {utilisedOrderNo} (Ref: {sOrderNo}): {ex.Message}");
                                    // The error text is cut to 95 characters to fit the
                                    // 100-character errormessage column.
                                    var errSnippet = ex.Message.Length > 95 ? ex.Message.Substring(0, 95) : ex.Message;
                                    // This error row is written without dbTran, so it is kept
                                    // after the rollback.
                                    await connection.ExecuteAsync(@"
                                    INSERT INTO tfnlog (logdatetime, ordernumber, reference, tfndatetime, errormessage, requestdatetime, accountno)
                                    VALUES (NOW(), @OrderNumber, @Reference, @TfnDateTime, @ErrorMsg, @RequestDateTime, @AccountNo);",
                                        new
                                        {
                                            OrderNumber = utilisedOrderNo.Length > 45 ? utilisedOrderNo.Substring(0, 45) : utilisedOrderNo,
                                            Reference = sOrderNo.Length > 45 ? sOrderNo.Substring(0, 45) : sOrderNo,
                                            TfnDateTime = effectiveCapturedDate,
                                            ErrorMsg = errSnippet,
                                            RequestDateTime = queryDate,
                                            AccountNo = tfnLogAccountNo
                                        }
                                    );
                                }
                            }
                        }
                    }

                    // Update apiserverschild.lastrundate if we processed transactions up to later dates
                    if (maxDate > queryDate)
                    {
                        // Writes the latest processed date to every server 1 child row matched by
                        // the same full, short and suffix patterns used when reading the start
                        // date. A failure here is ignored.
                        try
                        {
                            var targetCust = customerNumber.Trim();
                            var shortCust = targetCust.Contains('/') ? targetCust.Split('/', StringSplitOptions.None).Last().Trim() : targetCust;
                            var suffixPattern = "%/" + shortCust;

                            await connection.ExecuteAsync(@"
                            UPDATE apiserverschild
                            SET lastrundate = @MaxDate
                            WHERE apiserverno = 1
                              AND (TRIM(apiaccountno) = @Cust OR TRIM(apiaccountno) = @ShortCust OR TRIM(apiaccountno) LIKE @Suffix);",
                                new { MaxDate = maxDate, Cust = targetCust, ShortCust = shortCust, Suffix = suffixPattern });
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception not handled per order lands here. ErrorCount is the number of
                    // order errors plus one, which is always at least 1.
                    if (!skipProcessLog && _processRunLogService != null)
                    {
                        await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                        {
                            ProcessKey = "TFN_INVOICE_PULL",
                            TriggerType = "MANUAL",
                            TriggeredBy = effectiveCaller,
                            Status = "ERROR",
                            StartedAt = startedAt,
                            CompletedAt = DateTime.Now,
                            FetchedCount = syncedCount,
                            ProcessedCount = matchedOrdersCount,
                            ErrorCount = Math.Max(1, orderErrors.Count + 1),
                            AccountOrPartner = customerNumber,
                            SummaryMessage = "TFN transaction sync error: " + ex.Message,
                            ErrorDetails = ex.ToString()
                        }, connection);
                    }
                    // The raw API body is returned so the failing payload can be inspected from
                    // the response.
                    return BadRequest(new { success = false, synced = syncedCount, matched = matchedOrdersCount, tfnLogged = tfnLogCount, errorCount = orderErrors.Count, errors = orderErrors, error = ex.Message, message = ex.Message, rawApiResponse = rawJson });
                }

                // The summary counts every upserted transaction, even those that matched no order.
                string finalMessage = $"Successfully pulled {syncedCount} completed transactions from TFN REST API ({tfnLogCount} logged to tfnlog, {matchedOrdersCount} orders finalized in dieseltrans, dieseltranshist, and audittrans).";
                if (orderErrors.Count > 0)
                {
                    finalMessage += $" ({orderErrors.Count} order error(s) encountered.)";
                }

                if (!skipProcessLog && _processRunLogService != null)
                {
                    // A run with no order errors is SUCCESS. With errors, it is WARNING when at
                    // least one order still settled and ERROR when none did.
                    var logStatus = orderErrors.Count == 0 ? "SUCCESS" : (matchedOrdersCount > 0 ? "WARNING" : "ERROR");
                    await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                    {
                        ProcessKey = "TFN_INVOICE_PULL",
                        TriggerType = "MANUAL",
                        TriggeredBy = effectiveCaller,
                        Status = logStatus,
                        StartedAt = startedAt,
                        CompletedAt = DateTime.Now,
                        FetchedCount = syncedCount,
                        ProcessedCount = matchedOrdersCount,
                        ErrorCount = orderErrors.Count,
                        AccountOrPartner = customerNumber,
                        SummaryMessage = finalMessage,
                        ErrorDetails = orderErrors.Count > 0 ? string.Join(Environment.NewLine, orderErrors) : null,
                        DetailsJson = JsonSerializer.Serialize(new { custNumber = customerNumber, queryDate = queryDate, syncedCount, matchedOrderCount = matchedOrdersCount, tfnLogCount, errors = orderErrors })
                    }, connection);
                }

                // lastRunDate equals the start date when no later, non-future date was processed.
                return Ok(new
                {
                    success = true,
                    syncedCount,
                    matchedOrdersCount,
                    tfnLogCount,
                    errorCount = orderErrors.Count,
                    errors = orderErrors,
                    customerNumber,
                    lastRunDate = maxDate,
                    message = finalMessage
                });
            }
            finally
            {
                // Disposing here closes the shared connection on every return path, including the
                // early 400 responses.
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
        }
    }
}
