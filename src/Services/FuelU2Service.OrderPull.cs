/*
 * Pulls the remote state of recent diesel orders from an external order API. Each filled order
 * becomes posted supplier and debtor invoices, and an order the remote side reports as status 7 is
 * marked cancelled. One connection serves the whole run: open orders are read from dieseltrans
 * joined to linked depots, credentials are resolved and cached per supplier code, and each order
 * is fetched over HTTP and its JSON parsed. One database transaction per order then carries every
 * update, audit-trail posting and balance change for that order. Per-order problems go into the
 * result's error list and an outcome log rather than stopping the run, and each return path
 * records a run summary when a run-log service is available.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FluentValidation;
using FluentValidation.Results;
using Polly;
using System.Net;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class FuelU2Service : IFuelU2Service
    {
        /// <summary>
        /// Most per-order, configuration and database failures come back inside the result DTO
        /// rather than as exceptions. triggerType reaches only the run log, while triggeredBy also
        /// goes to the API error log. Work done before the outer try (opening the connection,
        /// creating tables, the guard check) is not caught here, so its exceptions reach the
        /// caller.
        /// </summary>
        public async Task<FuelU2PullResultDto> PullAndFinalizeOrdersAsync(string triggerType, string? triggeredBy, CancellationToken cancellationToken = default)
        {
            // Local wall-clock time is used for StartedAt and CompletedAt in every run-log entry,
            // so the two values are comparable.
            var started = DateTime.Now;
            var result = new FuelU2PullResultDto();
            // Credential emails touched during the run, kept distinct case-insensitively inside
            // the loop; they end up in AccountOrPartner and in the details JSON of the run log.
            var accountsHit = new List<string>();
            // The connection is opened explicitly because BeginTransaction is called on it later
            // and needs an open connection; the same connection carries every query, transaction
            // and log write of the run.
            using var conn = OpenConnection();
            if (conn.State != ConnectionState.Open) conn.Open();
            await EnsureTablesExistAsync(conn);

            // Without a service provider the scope is null and all three services resolve to null,
            // which leads to the missing-services error branch below; a missing run-log service on
            // its own only skips logging.
            using var scope = _serviceProvider?.CreateScope();
            var runLogService = scope?.ServiceProvider.GetService<IProcessRunLogService>();
            var dieselInvoicingSvc = scope?.ServiceProvider.GetService<IDieselInvoicingService>();
            var docSequenceSvc = scope?.ServiceProvider.GetService<IDocumentSequenceService>();

            // The global pull switch is checked before any order is read; a disabled pull is
            // reported as WARNING with Success false and ErrorCount 1.
            if (await ApiPullGuard.IsAllApiPullDisabledAsync(conn))
            {
                result.Success = false;
                result.Status = "WARNING";
                result.ErrorCount = 1;
                result.Message = "Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection.";
                result.Errors.Add("Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection.");
                if (runLogService != null)
                {
                    await runLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                    {
                        ProcessKey = "FUELU2_INVOICE_PULL",
                        TriggerType = triggerType,
                        TriggeredBy = triggeredBy,
                        Status = "WARNING",
                        StartedAt = started,
                        CompletedAt = DateTime.Now,
                        ErrorCount = 1,
                        SummaryMessage = "Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection.",
                        ErrorDetails = "Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection."
                    }, conn);
                }

                return result;
            }

            // Both services are needed by the finalize and cancel paths, so the run ends with
            // ERROR before any order is queried if either one is absent.
            if (dieselInvoicingSvc == null || docSequenceSvc == null)
            {
                const string msg = "Required invoicing services (IDieselInvoicingService / IDocumentSequenceService) are unavailable.";
                result.Success = false;
                result.Status = "ERROR";
                result.ErrorCount = 1;
                result.Message = msg;
                result.Errors.Add(msg);

                if (runLogService != null)
                {
                    await runLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                    {
                        ProcessKey = "FUELU2_INVOICE_PULL",
                        TriggerType = triggerType,
                        TriggeredBy = triggeredBy,
                        Status = "ERROR",
                        StartedAt = started,
                        CompletedAt = DateTime.Now,
                        ErrorCount = 1,
                        SummaryMessage = msg,
                        ErrorDetails = msg
                    }, conn);
                }

                return result;
            }

            // Catches failures no per-order handler deals with, such as the open-order query
            // failing, and turns them into an ERROR result that keeps the counters reached so far.
            try
            {
                // Last-resort supplier code for orders whose depot and order row both lack one.
                // Any failure of this lookup leaves it empty, and then the supplier side of such
                // orders cannot be posted.
                var dedupeSupplier = string.Empty;
                try
                {
                    var apiSupplier = await conn.ExecuteScalarAsync<string>(
                        "SELECT crnumber FROM supplierapiaccessinfo WHERE apitype = 11 AND COALESCE(TRIM(crnumber), '') != '' LIMIT 1;");
                    dedupeSupplier = apiSupplier?.Trim() ?? string.Empty;
                }
                catch { /* fallback supplier lookup is optional */ }

                // Selects orders at depots linked by either flag where the supplier side
                // (SINVOICED) or the debtor side (INVOICED) is still open. They must not be
                // cancelled, or must have been cancelled within the last 365 days, must carry a
                // purely numeric CRE_INVNO and must have been ordered within the last 7 days. A
                // CRE_INVNO equal to ODERNO is accepted only once fuelu2pushed is 'Y', so ODERNO
                // 4521 with CRE_INVNO '4521' and fuelu2pushed 'N' is left out.
                var sqlOpen = @"
                    SELECT d.*,
                           dd.fuelu2Link,
                           dd.fuelu2onlinelink,
                           dd.fuelu2Supplier,
                           dd.fuelu2Depot,
                           dd.fuelu2Product
                    FROM dieseltrans d
                    INNER JOIN diesel_depots dd ON dd.DEPOTCODE = d.DEPOTCODE
                    WHERE (COALESCE(dd.fuelu2Link, 'N') = 'Y' OR COALESCE(dd.fuelu2onlinelink, 'N') = 'Y')
                      AND (COALESCE(d.SINVOICED, 'N') = 'N' OR COALESCE(d.INVOICED, 'N') = 'N')
                      AND (
                          COALESCE(d.CANCELORDER, 'N') != 'Y'
                          OR (d.CANCELORDER = 'Y' AND d.CANCELDATE >= @RecentCancelCutoff)
                      )
                      AND COALESCE(TRIM(d.CRE_INVNO), '') != ''
                      AND TRIM(d.CRE_INVNO) REGEXP '^[0-9]+$'
                      AND (TRIM(d.CRE_INVNO) != CAST(d.ODERNO AS CHAR) OR COALESCE(d.fuelu2pushed, 'N') = 'Y')
                      AND d.ORDERDATE >= @OrderLookbackCutoff
                    ORDER BY d.ODERNO ASC;";

                // Both cutoffs count back from midnight today, so an order dated eight days ago is
                // no longer pulled even while it is still open.
                var openOrders = (await conn.QueryAsync<dynamic>(sqlOpen, new
                {
                    OrderLookbackCutoff = DateTime.Today.AddDays(-7),
                    RecentCancelCutoff = DateTime.Today.AddDays(-365)
                })).ToList();
                // Counts every selected row, including rows later skipped for a bad id, missing
                // credentials, cancellation or a local state that blocks a remote cancel.
                result.OpenOrdersChecked = openOrders.Count;

                // Resolved credentials are cached per effective supplier code, case-insensitively,
                // so each supplier is resolved at most once per run; orders with no supplier code
                // at all share the empty-string key.
                var supplierCreds = new Dictionary<string, FuelU2Credentials>(StringComparer.OrdinalIgnoreCase);

                // With nothing to pull, the default credentials are still resolved so the run log
                // can name the account that would have been used.
                if (openOrders.Count == 0)
                {
                    var fallback = await ResolveCredentialsAsync(conn);
                    if (!string.IsNullOrWhiteSpace(fallback.Email)) accountsHit.Add(fallback.Email!);
                }

                foreach (var o in openOrders)
                {
                    // Cancellation is honoured only here, between orders; an order already in
                    // progress runs its HTTP call and transaction to the end.
                    if (cancellationToken.IsCancellationRequested) break;

                    int orderNo = Convert.ToInt32(o.ODERNO);
                    string remoteIdStr = Convert.ToString(o.CRE_INVNO ?? "").Trim();

                    // Guards against ids the SQL pattern admits but int cannot hold; for example
                    // '99999999999' matches the digits-only regex, overflows int.TryParse and is
                    // skipped with no error, count or log entry.
                    if (string.IsNullOrWhiteSpace(remoteIdStr) || !int.TryParse(remoteIdStr, out var remoteId) || remoteId <= 0)
                    {
                        continue;
                    }

                    string depotSupplier = Convert.ToString(o.fuelu2Supplier ?? "").Trim();
                    string creditorCode = Convert.ToString(o.CRE_CODE ?? "").Trim();

                    // Supplier precedence is the depot's fuelu2Supplier, then the order's
                    // CRE_CODE, then the fallback code; a blank depot supplier with CRE_CODE
                    // 'SUP01' gives 'SUP01' whatever the fallback holds.
                    var effectiveSupplier = !string.IsNullOrWhiteSpace(depotSupplier)
                        ? depotSupplier
                        : !string.IsNullOrWhiteSpace(creditorCode)
                            ? creditorCode
                            : dedupeSupplier;

                    var supplierKey = effectiveSupplier ?? string.Empty;
                    if (!supplierCreds.TryGetValue(supplierKey, out var creds))
                    {
                        creds = await ResolveCredentialsAsync(conn, effectiveSupplier);
                        supplierCreds[supplierKey] = creds;
                    }

                    // The email is recorded even when the password is missing, so the run log also
                    // names accounts that failed on credentials.
                    if (!string.IsNullOrWhiteSpace(creds.Email) && !accountsHit.Contains(creds.Email, StringComparer.OrdinalIgnoreCase))
                        accountsHit.Add(creds.Email!);

                    // Missing credentials add an error but write neither an API error log nor an
                    // outcome entry, and the order is not counted as fetched.
                    if (string.IsNullOrWhiteSpace(creds.Email) || string.IsNullOrWhiteSpace(creds.Password))
                    {
                        var missMsg = $"Order #{orderNo} (Fuel U 2 #{remoteIdStr}): Missing Fuel U 2 API credentials.";
                        result.Errors.Add(missMsg);
                        continue;
                    }

                    // The base URL comes from the resolved credentials, so orders of different
                    // suppliers can be sent to different hosts.
                    var invoiceUrl = $"{creds.BaseUrl}/Orders/{Uri.EscapeDataString(remoteIdStr)}";
                    HttpResponseMessage? response = null;
                    string? body = null;
                    try
                    {
                        // The helper takes a request factory instead of a finished request, so it
                        // can build the GET with whatever token it supplies; it returns the
                        // response and its body text as a tuple.
                        var sent = await SendAuthorizedAsync(conn, creds, token => CreateHttpRequest(HttpMethod.Get, invoiceUrl, token));
                        response = sent.Item1;
                        body = sent.Item2;

                        // HTTP 204 counts as both fetched and pending, with no outcome entry; the
                        // row stays open locally, so the next run within the 7-day window fetches
                        // it again.
                        if (response.StatusCode == HttpStatusCode.NoContent)
                        {
                            result.FetchedCount++;
                            result.PendingCount++;
                            continue;
                        }

                        // Any other non-success status becomes a readable error, written to the
                        // API error log together with the raw body and to the outcome log as
                        // API_ERROR.
                        if (!response.IsSuccessStatusCode)
                        {
                            var reason = ExtractReadableApiError(body, (int)response.StatusCode);
                            var errMsg = $"Order #{orderNo} (Fuel U 2 #{remoteIdStr}): HTTP {(int)response.StatusCode} - {reason}";
                            result.Errors.Add(errMsg);
                            await LogApiErrorSafeAsync(conn, invoiceUrl, "GET", (int)response.StatusCode, $"HTTP_{(int)response.StatusCode}", errMsg, null, body, triggeredBy);
                            await LogPullOutcomeSafeAsync(conn, orderNo, remoteIdStr, effectiveSupplier, null, null, null, null, null, "API_ERROR", errMsg);
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the call are logged as EXCEPTION, with the full
                        // exception text where a response body would be; the finally block still
                        // disposes any response.
                        var exMsg = $"Order #{orderNo} (Fuel U 2 #{remoteIdStr}): {ex.Message}";
                        result.Errors.Add(exMsg);
                        await LogApiErrorSafeAsync(conn, invoiceUrl, "GET", null, "EXCEPTION", exMsg, null, ex.ToString(), triggeredBy);
                        await LogPullOutcomeSafeAsync(conn, orderNo, remoteIdStr, effectiveSupplier, null, null, null, null, null, "EXCEPTION", exMsg);
                        continue;
                    }
                    finally
                    {
                        // Disposal runs on every path, including the continue statements inside
                        // the try; the body was already read as a string, so parsing after
                        // disposal still works.
                        response?.Dispose();
                    }

                    // Only successful, non-204 responses reach this count.
                    result.FetchedCount++;

                    // Defaults for fields the payload lacks: a zero fill amount or a status of 0
                    // both send the order to the pending branch.
                    double actualFillAmount = 0;
                    int orderStatus = 0;
                    DateTime? actualFillDate = null;
                    string referenceCustomerStr = string.Empty;
                    double fetchedUnitPrice = 0;
                    double fetchedOdoReading = 0;
                    try
                    {
                        // body is non-null here because only successful responses get this far. A
                        // parse failure goes to the catch below, as do a root that is not an
                        // object, where TryGetProperty throws, and an orderStatus such as 2.5 that
                        // GetInt32 cannot represent.
                        using var jdoc = JsonDocument.Parse(body!);
                        var root = jdoc.RootElement;

                        // The fill amount may come as a JSON number or as a numeric string parsed
                        // with the invariant culture, so "1234.5" gives 1234.5; any other form
                        // leaves 0.
                        if (root.TryGetProperty("actualFillAmount", out var afa))
                        {
                            if (afa.ValueKind == JsonValueKind.Number)
                                actualFillAmount = afa.GetDouble();
                            else if (afa.ValueKind == JsonValueKind.String && double.TryParse(afa.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                                actualFillAmount = parsed;
                        }

                        // A missing, non-string or unparseable date leaves actualFillDate null; a
                        // parsed value without an offset is taken as local time.
                        var dateStr = root.TryGetProperty("actualFillDate", out var afd) && afd.ValueKind == JsonValueKind.String ? afd.GetString() ?? string.Empty : string.Empty;
                        if (DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dateParsed))
                            actualFillDate = dateParsed;

                        // A missing or non-numeric status becomes 0 and so falls into the pending
                        // branch.
                        orderStatus = root.TryGetProperty("orderStatus", out var os) && os.ValueKind == JsonValueKind.Number ? os.GetInt32() : 0;
                        referenceCustomerStr = root.TryGetProperty("referenceCustomer", out var rc) && rc.ValueKind == JsonValueKind.String
                            ? (rc.GetString() ?? string.Empty).Trim()
                            : string.Empty;
                        // The pricing helper also receives the fill amount; its first item is the
                        // remote unit price and its third the remote odometer reading used below.
                        var pricing = ExtractOrderPricingFromJson(root, actualFillAmount);
                        fetchedUnitPrice = pricing.Item1;
                        fetchedOdoReading = pricing.Item3;
                    }
                    catch (Exception jsonEx)
                    {
                        // The order has already been counted as fetched when its payload fails to
                        // parse.
                        var jsonMsg = $"Order #{orderNo} (Fuel U 2 #{remoteIdStr}): Invalid JSON payload - {jsonEx.Message}";
                        result.Errors.Add(jsonMsg);
                        await LogPullOutcomeSafeAsync(conn, orderNo, remoteIdStr, effectiveSupplier, null, null, null, null, null, "PARSE_ERROR", jsonMsg);
                        continue;
                    }

                    // Status 2 with a positive fill is the finalize path; status 2 with a zero
                    // fill falls through to pending.
                    if (orderStatus == 2 && actualFillAmount > 0)
                    {
                        // The remote reference is checked only when it parses as a positive
                        // integer, and then it must equal the local order number;
                        // referenceCustomer "4520" on local order 4521 is rejected before any
                        // write, while a non-numeric reference is ignored.
                        if (!string.IsNullOrWhiteSpace(referenceCustomerStr) && int.TryParse(referenceCustomerStr, out var refCustomerCode) && refCustomerCode > 0 && refCustomerCode != orderNo)
                        {
                            var refMismatch = $"Order #{orderNo} (Fuel U 2 #{remoteIdStr}): Remote referenceCustomer '{referenceCustomerStr}' does not match local order #{orderNo}.";
                            result.Errors.Add(refMismatch);
                            await LogPullOutcomeSafeAsync(conn, orderNo, remoteIdStr, effectiveSupplier, orderStatus, (decimal)actualFillAmount, null, null, null, "REF_MISMATCH", refMismatch);
                            continue;
                        }

                        // NULL columns fall back to 0 or an empty string through the
                        // null-coalescing defaults.
                        int depotCode = Convert.ToInt32(o.DEPOTCODE ?? 0);
                        decimal depotPrice = Convert.ToDecimal(o.DEPOTPRICE ?? 0m);
                        decimal orderCostPrice = Convert.ToDecimal(o.ORDERCOSTPRICE ?? 0m);
                        decimal orderAmount = Convert.ToDecimal(o.ORDERAMOUNT ?? 0m);
                        string subCode = Convert.ToString(o.SUBCODE ?? "").Trim();
                        string horseRegNo = Convert.ToString(o.HORSEREGNO ?? "").Trim();
                        int costGroup = Convert.ToInt32(o.COSTGROUP ?? 0);
                        int existingOdoReading = 0;
                        // An odometer value that cannot convert to int leaves 0, so only a fetched
                        // reading can supply one.
                        try
                        {
                            existingOdoReading = Convert.ToInt32(o.ODOREADING ?? 0);
                        }
                        catch { /* unreadable odometer value - keep 0 */ }
                        // Flags are trimmed and upper-cased so 'y' and ' Y' both count as set;
                        // they decide which invoice sides still need posting.
                        string sInvoiced = Convert.ToString(o.SINVOICED ?? "N").Trim().ToUpperInvariant();
                        string invoiced = Convert.ToString(o.INVOICED ?? "N").Trim().ToUpperInvariant();
                        bool isCancelledLocally = string.Equals(Convert.ToString(o.CANCELORDER ?? "N").Trim(), "Y", StringComparison.OrdinalIgnoreCase);
                        decimal oilAmount = Convert.ToDecimal(o.OILAMOUNT ?? 0m);
                        decimal oilExcl = Convert.ToDecimal(o.OILEXCL ?? 0m);
                        decimal oilVat = Convert.ToDecimal(o.OILVAT ?? 0m);
                        decimal handlingFeeSub = Convert.ToDecimal(o.HANDELINGFEESUB ?? 0m);
                        decimal handlingFeeVat = Convert.ToDecimal(o.HANDELINGFEEVAT ?? 0m);
                        decimal handlingFeeTotal = Convert.ToDecimal(o.HANDELINGFEETOTAL ?? 0m);

                        // The invoice date is the remote fill date when its year is after 2000,
                        // otherwise the current time; a null date makes the comparison false and
                        // also falls back.
                        var invoiceDate = actualFillDate?.Year > 2000 ? actualFillDate.Value : DateTime.Now;
                        // Litres are kept to three decimals, so 1234.56789 from the API becomes
                        // 1234.568, and every amount below is computed from the rounded value.
                        var finalizedLiters = Math.Round((decimal)actualFillAmount, 3);
                        // A positive remote odometer reading is rounded to whole units and takes
                        // precedence over the stored one; 152340.6 becomes 152341.
                        var odoReading = fetchedOdoReading > 0 ? (int)Math.Round(fetchedOdoReading) : existingOdoReading;
                        // The supplier invoice number is the remote id cut to at most 20
                        // characters; the cancel audit reference below is cut the same way.
                        var apiInvoiceNumber = remoteIdStr.Length > 20 ? remoteIdStr.Substring(0, 20) : remoteIdStr;

                        // The supplier side can be posted only when a supplier code was resolved;
                        // otherwise the order is still finalized but SINVOICED stays N.
                        var siTouched    = !string.IsNullOrWhiteSpace(effectiveSupplier);
                        // One transaction per order keeps the dieseltrans updates, audit trails,
                        // balances and email queue entry together, so an exception that reaches
                        // the catch below undoes the whole order.
                        using var txn = conn.BeginTransaction();
                        try
                        {
                            decimal costUnitPrice;
                            // Cost price precedence is the remote unit price, then the service's
                            // cost price for the depot on the invoice date, then ORDERCOSTPRICE,
                            // then DEPOTPRICE, rounded to four decimals. With no remote price, a
                            // service price of 0 and ORDERCOSTPRICE 21.34567, the result is
                            // 21.3457.
                            if (fetchedUnitPrice > 0)
                            {
                                costUnitPrice = Math.Round((decimal)fetchedUnitPrice, 4);
                            }
                            else
                            {
                                var dbCostPrice = await dieselInvoicingSvc.GetCostPriceAsync(conn, txn, depotCode, invoiceDate);
                                if (dbCostPrice <= 0) dbCostPrice = orderCostPrice > 0 ? orderCostPrice : depotPrice;
                                costUnitPrice = Math.Round(dbCostPrice, 4);
                            }

                            // 500.000 L at a cost of 21.3457 gives a cost amount of 10672.85; the
                            // selling price is DEPOTPRICE when positive, otherwise the cost price
                            // itself.
                            var costAmount = Math.Round(finalizedLiters * costUnitPrice, 2);
                            var sellUnitPrice = depotPrice > 0 ? depotPrice : costUnitPrice;
                            var sellAmount = Math.Round(finalizedLiters * sellUnitPrice, 2);
                            // GL transaction type 1 applies only to the literal subcode 999999;
                            // every other subcode, blank included, uses 2.
                            var glTransType = string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
                            // period stays 0 unless a side is posted, and the debtor side loads it
                            // again rather than reusing the supplier side's value.
                            var period = 0;

                            // Supplier side only when SINVOICED is not already Y.
                            if (sInvoiced != "Y")
                            {
                                // Stops the same supplier invoice number being posted twice: a CI
                                // audit entry with this number for this supplier that belongs to a
                                // different order rolls back and skips the whole order, debtor
                                // side included.
                                if (siTouched && !string.IsNullOrWhiteSpace(apiInvoiceNumber))
                                {
                                    var duplicateCount = await conn.ExecuteScalarAsync<int>(@"
                                        SELECT COUNT(1)
                                        FROM audittrans
                                        WHERE TRANTYPE = 'CI'
                                          AND TRIM(TRANNO) = @CreInvNo
                                          AND TRIM(ACCOUNT) = @SupplierCode
                                          AND COALESCE(LOADDIESELORDER, 0) != @OrderNo;",
                                        new { CreInvNo = apiInvoiceNumber, SupplierCode = effectiveSupplier!.Trim(), OrderNo = orderNo },
                                        transaction: txn);

                                    if (duplicateCount > 0)
                                    {
                                        txn.Rollback();
                                        var dupMsg = $"Order #{orderNo} (Fuel U 2 #{remoteIdStr}): Duplicate supplier invoice '{apiInvoiceNumber}' already posted in audittrans for supplier '{effectiveSupplier.Trim()}'.";
                                        result.Errors.Add(dupMsg);
                                        await LogPullOutcomeSafeAsync(conn, orderNo, remoteIdStr, effectiveSupplier, orderStatus, finalizedLiters, null, null, null, "DUPLICATE_CI", dupMsg);
                                        continue;
                                    }
                                }

                                // Overwrites the order with the finalized figures and marks it
                                // pushed. It also clears any local cancellation, so an order
                                // cancelled within the last 365 days but reported filled remotely
                                // is reinstated; SINVOICED becomes Y only when a supplier code
                                // exists.
                                await conn.ExecuteAsync(@"
                                    UPDATE dieseltrans
                                    SET ORDERDATE = @OrderDate,
                                        ORDERLITER = @OrderLiter,
                                        ORDERAMOUNT = @OrderAmount,
                                        INVOICELITERS = @InvoiceLiters,
                                        ODOREADING = @OdoReading,
                                        SINVOICED = @Sinvoiced,
                                        ORDERCOSTPRICE = @OrderCostPrice,
                                        INVOICECOSTPRICE = @InvoiceCostPrice,
                                        SINVOICEAMOUNT = @SInvoiceAmount,
                                        CRE_CODE = @CreCode,
                                        CRE_INVNO = @CreInvNo,
                                        CRE_DATE = @CreDate,
                                        CANCELORDER = 'N',
                                        CANCELBY = '',
                                        CANCELDATE = NULL,
                                        CANCELTIME = '00:00:00',
                                        fuelu2pushed = 'Y',
                                        fuelu2errormsg = NULL
                                    WHERE ODERNO = @OrderNo;",
                                    new
                                    {
                                        OrderDate = invoiceDate.Date,
                                        OrderLiter = finalizedLiters,
                                        OrderAmount = sellAmount,
                                        InvoiceLiters = finalizedLiters,
                                        OdoReading = odoReading,
                                        Sinvoiced = siTouched ? "Y" : "N",
                                        OrderCostPrice = costUnitPrice,
                                        InvoiceCostPrice = costUnitPrice,
                                        SInvoiceAmount = costAmount,
                                        CreCode = effectiveSupplier ?? string.Empty,
                                        CreInvNo = apiInvoiceNumber,
                                        CreDate = invoiceDate.Date,
                                        OrderNo = orderNo
                                    },
                                    transaction: txn);

                                if (siTouched)
                                {
                                    // Posts the supplier invoice to the audit trail as a credit of
                                    // the cost amount; the unit price there is shown at two
                                    // decimals while the order row keeps four.
                                    period = await dieselInvoicingSvc.GetValidDieselPeriodAsync(conn, txn, invoiceDate);
                                    var siGl  = await dieselInvoicingSvc.GetGLCodeAsync(conn, txn, 3, 2, glTransType, costGroup > 0 ? costGroup : 0, horseRegNo);
                                    var siSubtotal = Math.Round(costAmount, 2);
                                    var siUniPrice = Math.Round(costUnitPrice, 2);
                                    await dieselInvoicingSvc.UpsertDieselAuditTrailAsync(conn, txn, orderNo, "CI", apiInvoiceNumber, effectiveSupplier, invoiceDate.Date, period, "APIUSER",
                                        0m, siSubtotal, siSubtotal, 0m, finalizedLiters, siUniPrice,
                                        "", siGl, "");

                                    // Records the posting in the system audit under the fixed user
                                    // APIUSER, which every write in this method uses.
                                    await dieselInvoicingSvc.LogDieselSystemAuditAsync(
                                        conn, txn, "I", "S", orderNo, "APIUSER", apiInvoiceNumber, "Y",
                                        $"Fuel U 2 Supplier Invoice {apiInvoiceNumber} posted for Order #{orderNo}");

                                    // Archive failures are swallowed, so a problem with the
                                    // history table does not roll back the posting.
                                    try
                                    {
                                        await dieselInvoicingSvc.ArchiveDieselOrderToHistAsync(conn, txn, orderNo, 2);
                                    }
                                    catch { /* hist table optional - non fatal */ }
                                }
                                else
                                {
                                    // The order still commits, but this message counts as an error
                                    // and turns the run status from SUCCESS into WARNING.
                                    result.Errors.Add($"Order #{orderNo} (Fuel U 2 #{remoteIdStr}): Depot #{depotCode} has no fuelu2Supplier configured; supplier 'CI' side left open.");
                                }
                            }

                            // The existing debtor invoice number is read under either column-name
                            // casing; '0' means none.
                            string invoiceNumber = Convert.ToString(o.invoicenumber ?? o.INVOICENUMBER ?? "").Trim();
                            if (invoiceNumber == "0") invoiceNumber = string.Empty;

                            // Debtor side only when INVOICED is not already Y.
                            if (invoiced != "Y")
                            {
                                // A subcode of 999999, '0' or blank is a cash sale billed to
                                // debtor 999999 under the ODIESEL/ODI document type; any other
                                // subcode is an account sale under DIESEL/DIE.
                                var isCashSale = string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(subCode, "0", StringComparison.OrdinalIgnoreCase)
                                    || string.IsNullOrWhiteSpace(subCode);
                                var debtorCode = isCashSale ? "999999" : subCode;
                                period = await dieselInvoicingSvc.GetValidDieselPeriodAsync(conn, txn, invoiceDate);
                                var dieselCode = await dieselInvoicingSvc.GetDieselAccountAsync(conn, txn, debtorCode);
                                var docType = isCashSale ? "ODIESEL" : "DIESEL";
                                var docPrefix = isCashSale ? "ODI" : "DIE";
                                var debtorInvoiceNo = invoiceNumber;

                                // An existing number is kept unless a DI audit entry with it
                                // belongs to a different order, in which case a new one is drawn
                                // below.
                                if (!string.IsNullOrWhiteSpace(debtorInvoiceNo))
                                {
                                    var clashCount = await conn.ExecuteScalarAsync<int>(@"
                                        SELECT COUNT(1)
                                        FROM audittrans
                                        WHERE TRIM(TRANNO) = @InvNo
                                          AND TRANTYPE = 'DI'
                                          AND COALESCE(LOADDIESELORDER, 0) != @OrderNo;",
                                        new { InvNo = debtorInvoiceNo, OrderNo = orderNo },
                                        transaction: txn);
                                    if (clashCount > 0) debtorInvoiceNo = string.Empty;
                                }

                                if (string.IsNullOrWhiteSpace(debtorInvoiceNo))
                                {
                                    // Draws up to 25 numbers from the Fuel document sequence and
                                    // stops at the first one that no other order has used for a DI
                                    // audit entry.
                                    for (var attempt = 0; attempt < 25; attempt++)
                                    {
                                        debtorInvoiceNo = await docSequenceSvc.GetNextDocumentNumberAsync(conn, txn, docType, docPrefix, 1, 6, "Fuel");
                                        var inUseCount = await conn.ExecuteScalarAsync<int>(@"
                                            SELECT COUNT(1)
                                            FROM audittrans
                                            WHERE TRIM(TRANNO) = @InvNo
                                              AND TRANTYPE = 'DI'
                                              AND COALESCE(LOADDIESELORDER, 0) != @OrderNo;",
                                            new { InvNo = debtorInvoiceNo, OrderNo = orderNo },
                                            transaction: txn);
                                        if (inUseCount == 0) break;
                                    }
                                }

                                // Cash sales bill at cost and account sales at the selling price.
                                // 500 L at 22.50 gives 11250.00, and with OILAMOUNT 300 and
                                // HANDELINGFEETOTAL 150 the total is 11700.00. The subtotal adds
                                // OILEXCL and HANDELINGFEESUB instead, and VAT comes only from the
                                // oil and handling VAT columns.
                                var diUnitPrice = isCashSale ? costUnitPrice : sellUnitPrice;
                                var diFuelAmount = Math.Round(isCashSale ? costAmount : sellUnitPrice * finalizedLiters, 2);
                                var diInvoiceAmount = Math.Round(diFuelAmount + oilAmount + handlingFeeTotal, 2);
                                var diTotal = Math.Round(diFuelAmount + oilAmount + handlingFeeTotal, 2);
                                var diSubTotal = Math.Round(diFuelAmount + oilExcl + handlingFeeSub, 2);
                                var diVat = Math.Round(oilVat + handlingFeeVat, 2);
                                var diUniPrice = Math.Round(diUnitPrice, 2);

                                // Marks the debtor side invoiced and confirmed. INVOICEAMOUNT
                                // holds the fuel amount alone, INVOICEBALANCE holds the full
                                // invoice including oil and handling, and INVOICETIME comes from
                                // the database clock.
                                await conn.ExecuteAsync(@"
                                    UPDATE dieseltrans
                                    SET INVOICED = 'Y',
                                        CANCELORDER = 'N',
                                        CANCELBY = '',
                                        CANCELDATE = NULL,
                                        CANCELTIME = '00:00:00',
                                        INVOICEDATE = @InvoiceDate,
                                        INVOICETIME = CURTIME(),
                                        INVOICEBYCODE = 'APIUSER',
                                        DRCONFIRM = 'Y',
                                        DRCONFIRMBYCODE = 'APIUSER',
                                        DRCONFIRMDATE = @ConfirmDate,
                                        INVOICELITERS = @InvoiceLiters,
                                        INVOICEPRICE = @InvoicePrice,
                                        INVOICEAMOUNT = @InvoiceAmount,
                                        INVOICEBALANCE = @InvoiceBalance,
                                        SUBTOTAL = @DiSubTotal,
                                        VATAMOUNT = @DiVat,
                                        TOTAL = @DiTotal,
                                        ODOREADING = @OdoReading,
                                        INVOICEPERIOD = @InvoicePeriod,
                                        invoicenumber = @InvoiceNo,
                                        DIESELCODE = @DieselCode
                                    WHERE ODERNO = @OrderNo;",
                                    new
                                    {
                                        InvoiceDate = invoiceDate.Date,
                                        ConfirmDate = invoiceDate.Date,
                                        InvoiceLiters = finalizedLiters,
                                        InvoicePrice = diUnitPrice,
                                        InvoiceAmount = diFuelAmount,
                                        InvoiceBalance = diInvoiceAmount,
                                        DiSubTotal = diSubTotal,
                                        DiVat = diVat,
                                        DiTotal = diTotal,
                                        OdoReading = odoReading,
                                        InvoicePeriod = period,
                                        InvoiceNo = debtorInvoiceNo,
                                        DieselCode = dieselCode,
                                        OrderNo = orderNo
                                    },
                                    transaction: txn);

                                // Posts the debtor invoice to the audit trail as a debit of the
                                // total, with the unit price again at two decimals.
                                var diGl = await dieselInvoicingSvc.GetGLCodeAsync(conn, txn, 2, 2, glTransType, costGroup > 0 ? costGroup : 0, horseRegNo);
                                await dieselInvoicingSvc.UpsertDieselAuditTrailAsync(conn, txn, orderNo, "DI", debtorInvoiceNo, debtorCode, invoiceDate.Date, period, "APIUSER",
                                    diTotal, 0m, diSubTotal, diVat, finalizedLiters, diUniPrice,
                                    "", diGl, "");

                                await dieselInvoicingSvc.LogDieselSystemAuditAsync(
                                    conn, txn, "I", "C", orderNo, "APIUSER", debtorInvoiceNo, "Y",
                                    $"Fuel U 2 Debtor Invoice {debtorInvoiceNo} posted for Order #{orderNo}");

                                try
                                {
                                    await dieselInvoicingSvc.ArchiveDieselOrderToHistAsync(conn, txn, orderNo, 1);
                                }
                                catch { /* hist table optional - non fatal */ }

                                // Account customers only: the order's reservation leaves
                                // OrderBalance, floored at zero, and the invoice total is added to
                                // CurrentBalance. OrderBalance 8000 with ORDERAMOUNT 9000 ends at
                                // 0, and a locally cancelled order releases nothing.
                                if (!isCashSale && !string.IsNullOrWhiteSpace(debtorCode))
                                {
                                    var releasedOrderAmount = isCancelledLocally ? 0m : Math.Max(0m, orderAmount);
                                    await conn.ExecuteAsync(@"
                                        UPDATE subgeneralinfo
                                        SET OrderBalance = GREATEST(0, COALESCE(OrderBalance, 0) - @OrderAmount),
                                            CurrentBalance = COALESCE(CurrentBalance, 0) + @Total
                                        WHERE CRNumber = @SubCode;",
                                        new { OrderAmount = releasedOrderAmount, Total = diTotal, SubCode = debtorCode },
                                        transaction: txn);

                                    // Queues the invoice email only when no row exists yet for
                                    // this order and invoice number, so a later run cannot queue
                                    // it twice; failures of both inserts are swallowed.
                                    var emailQueueArgs = new { InvoiceNo = debtorInvoiceNo, OrderNo = orderNo, SubCode = debtorCode };
                                    try
                                    {
                                        await conn.ExecuteAsync(@"
                                            INSERT INTO autoemaildiesel (invoiceno, orderno, subcode, lasterrordate, lasterror, errorcount, SentStatus, SentAt)
                                            SELECT @InvoiceNo, @OrderNo, @SubCode, NULL, '', 0, 'PENDING', NULL
                                            FROM DUAL
                                            WHERE NOT EXISTS (
                                                SELECT 1 FROM autoemaildiesel
                                                WHERE orderno = @OrderNo AND TRIM(invoiceno) = TRIM(@InvoiceNo)
                                            );",
                                            emailQueueArgs,
                                            transaction: txn);
                                    }
                                    catch
                                    {
                                        // Column may not exist yet — fall back to plain insert
                                        try
                                        {
                                            await conn.ExecuteAsync(@"
                                                INSERT INTO autoemaildiesel (invoiceno, orderno, subcode, lasterrordate, lasterror, errorcount)
                                                SELECT @InvoiceNo, @OrderNo, @SubCode, NULL, '', 0
                                                FROM DUAL
                                                WHERE NOT EXISTS (
                                                    SELECT 1 FROM autoemaildiesel
                                                    WHERE orderno = @OrderNo AND TRIM(invoiceno) = TRIM(@InvoiceNo)
                                                );",
                                                emailQueueArgs,
                                                transaction: txn);
                                        }
                                        catch { /* queue table not available — not fatal */ }
                                    }
                                }

                                // From here on invoiceNumber is the debtor number that is reported
                                // and logged.
                                invoiceNumber = debtorInvoiceNo;
                            }

                            // The vehicle's current reading is updated only with a positive
                            // odometer value and a horse registration.
                            if (odoReading > 0 && !string.IsNullOrWhiteSpace(horseRegNo))
                            {
                                await dieselInvoicingSvc.UpdateCurrentKilosAsync(conn, txn, horseRegNo, odoReading);
                            }

                            // The outcome entry is written after the commit and outside the
                            // transaction, so a failure while logging cannot undo the committed
                            // posting.
                            txn.Commit();
                            result.ProcessedCount++;
                            result.MatchedOrdersCount++;
                            if (!string.IsNullOrWhiteSpace(invoiceNumber)) result.GeneratedInvoiceNumbers.Add(invoiceNumber);
                            await LogPullOutcomeSafeAsync(conn, orderNo, remoteIdStr, effectiveSupplier, orderStatus, finalizedLiters, costUnitPrice, costAmount, invoiceNumber, "FINALIZED", $"Finalized {finalizedLiters:F2}L @ R{costUnitPrice:F4}/L (Invoice {invoiceNumber})");
                        }
                        catch (Exception ex)
                        {
                            // Any failure rolls back both sides; the order stays open and is
                            // picked up again by the next run while it is inside the 7-day window.
                            try { txn.Rollback(); } catch { /* ignore */ }
                            var errMsg = $"Order #{orderNo} (Fuel U 2 #{remoteIdStr}): {ex.Message}";
                            result.Errors.Add(errMsg);
                            _logger.LogError(ex, "Failed finalizing Fuel U 2 order #{OrderNo} (Remote #{RemoteId})", orderNo, remoteIdStr);
                            await LogPullOutcomeSafeAsync(conn, orderNo, remoteIdStr, effectiveSupplier, orderStatus, finalizedLiters, null, null, null, "ERROR", errMsg);
                        }
                    }
                    else if (orderStatus == 7)
                    {
                        // A row already cancelled, or invoiced on either side, is skipped without
                        // being counted as pending.
                        string cancelFlag = Convert.ToString(o.CANCELORDER ?? "N").Trim().ToUpperInvariant();
                        string invoicedFlag = Convert.ToString(o.INVOICED ?? "N").Trim().ToUpperInvariant();
                        string sInvoicedFlag = Convert.ToString(o.SINVOICED ?? "N").Trim().ToUpperInvariant();
                        if (cancelFlag == "Y" || invoicedFlag == "Y" || sInvoicedFlag == "Y")
                        {
                            continue;
                        }

                        // The cancel date is the remote fill date when its year is after 2000,
                        // otherwise today.
                        var cancelDate = actualFillDate?.Year > 2000 ? actualFillDate.Value.Date : DateTime.Today;
                        string subCode = Convert.ToString(o.SUBCODE ?? "").Trim();
                        decimal orderAmount = Convert.ToDecimal(o.ORDERAMOUNT ?? 0m);
                        // On this path only 999999 counts as cash; a blank subcode is excluded
                        // separately below.
                        var isCashSale = string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase);

                        using var txn = conn.BeginTransaction();
                        try
                        {
                            // The WHERE clause repeats the flag checks, so if the row changed
                            // after it was read no rows are affected, the transaction is rolled
                            // back and nothing is counted.
                            var changed = await conn.ExecuteAsync(@"
                                    UPDATE dieseltrans
                                    SET CANCELORDER = 'Y',
                                        CANCELBY = 'APIUSER',
                                        CANCELDATE = @CancelDate,
                                        CANCELTIME = @CancelTime,
                                        fuelu2pushed = 'C'
                                    WHERE ODERNO = @OrderNo
                                      AND COALESCE(CANCELORDER, 'N') != 'Y'
                                      AND COALESCE(INVOICED, 'N') != 'Y'
                                      AND COALESCE(SINVOICED, 'N') != 'Y';",
                                new { CancelDate = cancelDate, CancelTime = DateTime.Now.ToString("HH:mm:ss"), OrderNo = orderNo }, transaction: txn);

                            if (changed > 0)
                            {
                                // Releases the order's reservation from the account's
                                // OrderBalance, floored at zero; cash sales, blank subcodes and
                                // zero amounts skip this.
                                if (!isCashSale && !string.IsNullOrWhiteSpace(subCode) && orderAmount > 0)
                                {
                                    await conn.ExecuteAsync(@"
                                            UPDATE subgeneralinfo
                                            SET OrderBalance = GREATEST(0, COALESCE(OrderBalance, 0) - @OrderAmount)
                                            WHERE CRNumber = @SubCode;",
                                        new { OrderAmount = orderAmount, SubCode = subCode }, transaction: txn);
                                }

                                try
                                {
                                    await dieselInvoicingSvc.ArchiveDieselOrderToHistAsync(conn, txn, orderNo, 0);
                                }
                                catch { /* hist table optional - non fatal */ }

                                // The audit reference is the remote id cut to 20 characters, as on
                                // the supplier side.
                                await dieselInvoicingSvc.LogDieselSystemAuditAsync(conn, txn, "C", "O", orderNo, "APIUSER",
                                    remoteIdStr.Length > 20 ? remoteIdStr.Substring(0, 20) : remoteIdStr, "Y",
                                    $"Order #{orderNo} cancelled remotely on Fuel U 2 (status 7).");

                                txn.Commit();
                                result.CancelledCount++;
                                await LogPullOutcomeSafeAsync(conn, orderNo, remoteIdStr, effectiveSupplier, orderStatus, null, null, null, null, "REMOTE_CANCELLED", $"Marked cancelled from Fuel U 2 remote status 7 (released OrderBalance R{orderAmount:F2}).");
                            }
                            else
                            {
                                txn.Rollback();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed cancel appears only in the error list, with no outcome log
                            // entry.
                            try { txn.Rollback(); } catch { /* ignore */ }
                            var errMsg = $"Order #{orderNo} (Fuel U 2 #{remoteIdStr}) remote cancel failed: {ex.Message}";
                            result.Errors.Add(errMsg);
                        }
                    }
                    else
                    {
                        // Every other status ends up here, including status 2 with no fill and a
                        // missing status.
                        result.PendingCount++;
                    }
                }

                // No errors gives SUCCESS, errors with at least one finalized order give WARNING,
                // and errors with none give ERROR even when orders were cancelled. Success is
                // false only in that last case, so 3 finalized orders and 1 error give WARNING
                // with Success true.
                result.ErrorCount = result.Errors.Count;
                result.Status = result.ErrorCount == 0 ? "SUCCESS" : (result.ProcessedCount > 0 ? "WARNING" : "ERROR");
                result.Success = result.ErrorCount == 0 || result.ProcessedCount > 0;

                if (result.ErrorCount == 0)
                {
                    // The summary names the cancelled count only when it is above zero; on errors
                    // it quotes the first error in full.
                    if (result.ProcessedCount > 0 || result.CancelledCount > 0)
                        result.Message = $"Fuel U 2 pull finalized {result.ProcessedCount} diesel order(s)" + (result.CancelledCount > 0 ? $", marked {result.CancelledCount} cancelled" : "") + $" ({result.OpenOrdersChecked} open order(s) checked).";
                    else
                        result.Message = $"Fuel U 2 pull checked {result.OpenOrdersChecked} open order(s). No filled orders required finalization.";
                }
                else
                    result.Message = result.ProcessedCount > 0
                        ? $"Fuel U 2 pull finalized {result.ProcessedCount} order(s) with {result.ErrorCount} issue(s): {result.Errors[0]}"
                        : $"Fuel U 2 pull encountered {result.ErrorCount} error(s): {result.Errors[0]}";

                // The run log repeats the counters, names the accounts used, lists each error on
                // its own line and stores a JSON snapshot of counts, invoice numbers, accounts and
                // errors.
                if (runLogService != null)
                {
                    await runLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                    {
                        ProcessKey = "FUELU2_INVOICE_PULL",
                        TriggerType = triggerType,
                        TriggeredBy = triggeredBy,
                        Status = result.Status,
                        StartedAt = started,
                        CompletedAt = DateTime.Now,
                        FetchedCount = result.FetchedCount,
                        ProcessedCount = result.ProcessedCount,
                        ErrorCount = result.ErrorCount,
                        AccountOrPartner = accountsHit.Count > 0 ? string.Join(", ", accountsHit) : null,
                        SummaryMessage = result.Message,
                        ErrorDetails = result.ErrorCount > 0 ? string.Join(Environment.NewLine, result.Errors) : null,
                        DetailsJson = System.Text.Json.JsonSerializer.Serialize(new {
                            result.OpenOrdersChecked,
                            result.FetchedCount,
                            result.ProcessedCount,
                            result.CancelledCount,
                            result.PendingCount,
                            result.GeneratedInvoiceNumbers,
                            accountsHit,
                            result.Errors
                        })
                    }, conn);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Counters reached before the failure are kept; the run log records at least one
                // error and stores the full exception text as details.
                _logger.LogError(ex, "Unhandled error during Fuel U 2 invoice pull.");
                result.Success = false;
                result.Status = "ERROR";
                result.Errors.Add(ex.Message);
                result.ErrorCount = result.Errors.Count;
                result.Message = $"Unhandled error during Fuel U 2 pull: {ex.Message}";

                if (runLogService != null)
                {
                    await runLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                    {
                        ProcessKey = "FUELU2_INVOICE_PULL",
                        TriggerType = triggerType,
                        TriggeredBy = triggeredBy,
                        Status = "ERROR",
                        StartedAt = started,
                        CompletedAt = DateTime.Now,
                        FetchedCount = result.FetchedCount,
                        ProcessedCount = result.ProcessedCount,
                        ErrorCount = Math.Max(1, result.ErrorCount),
                        AccountOrPartner = accountsHit.Count > 0 ? string.Join(", ", accountsHit) : null,
                        SummaryMessage = result.Message,
                        ErrorDetails = ex.ToString()
                    }, conn);
                }
                return result;
            }
        }
    }
}
