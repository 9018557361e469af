/*
 * Pulls washbay orders for one supplier over a date range from that supplier's server and matches
 * each one against local records before returning them for review. The action checks a global pull
 * switch, reads the supplier's endpoint and Basic Auth credentials from the database, and tries
 * several endpoint forms until one answers with a success status. It then loads depot and
 * wash-type links, depot and wash-type names, truck registrations and subcontractor names into
 * memory once, and walks the fetched orders in order, mapping depots and wash types, linking each
 * to a local washbaytrans order through several fallbacks, filling in subcontractor and tariff
 * prices, and setting validity flags. The already-invoiced check, the order linking and the tariff
 * lookups query the database for each order, and a set shared across the loop keeps one local
 * order from being date-linked to two supplier orders.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class WashbaysController : ControllerBase
{
    [HttpPost("processing/fetch-orders")]
    public async Task<IActionResult> FetchProcessingOrders([FromBody] FetchExternalWashbayOrdersRequest request)
    {
        // A missing body or a blank supplier code is rejected before any database or network work
        // is done.
        if (request == null || string.IsNullOrWhiteSpace(request.SupplierCode))
        {
            return BadRequest(new { error = "Please select a valid supplier." });
        }

        // The trimmed code is used for every later query and is echoed back in the response.
        string supplierCode = request.SupplierCode.Trim();
        // A default FromDate falls back to the first day of the current month.
        DateTime fromDate = request.FromDate == default
            ? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)
            : request.FromDate;
        // A default ToDate falls back to the last day of the current month, so a 30-day month
        // gives day 1 to day 30 when both dates are left out.
        DateTime toDate = request.ToDate == default
            ? new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month))
            : request.ToDate;

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // The global pull switch is checked before credentials are read or any request is
            // sent, so nothing leaves the server while pulling is disabled.
            bool allPullDisabled = await ApiPullGuard.IsAllApiPullDisabledAsync(connection, null);
            if (allPullDisabled)
            {
                return BadRequest(new { error = "Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection." });
            }
            
            // 1. Fetch supplier server connection credentials exclusively from unified External API Hub interfaces
            var supplierCreds = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        s.CRNUMBER AS SupplierCode,
                        s.CRNAME AS SupplierName,
                        0 AS ApiType,
                        COALESCE(NULLIF(ip.api_url, ''), '') AS Url,
                        '' AS Port,
                        COALESCE(NULLIF(ip.api_key, ''), NULLIF(eac.api_key, ''), '') AS Username,
                        COALESCE(NULLIF(ip.api_secret, ''), NULLIF(eac.api_secret_raw, ''), '') AS Password,
                        COALESCE(NULLIF(ip.api_url, ''), '') AS WebServerUrl,
                        COALESCE(NULLIF(ip.api_key, ''), NULLIF(eac.api_key, ''), '') AS WebServerKey,
                        COALESCE(NULLIF(ip.api_secret, ''), NULLIF(eac.api_secret_raw, ''), '') AS WebServerPassword
                    FROM subgeneralinfo s
                    LEFT JOIN intercompany_partners ip 
                        ON (TRIM(ip.washbay_supplier_code) = TRIM(s.CRNUMBER) OR TRIM(ip.supplier_code) = TRIM(s.CRNUMBER) OR TRIM(ip.client_code) = TRIM(s.CRNUMBER) OR TRIM(ip.partner_name) = TRIM(s.CRNUMBER) OR TRIM(ip.partner_name) = TRIM(s.CRNAME)) AND ip.is_active = 'Y'
                    LEFT JOIN external_api_credentials eac 
                        ON (TRIM(eac.sub_code) = TRIM(s.CRNUMBER) OR TRIM(eac.client_name) = TRIM(s.CRNAME)) AND eac.is_active = 'Y'
                    WHERE s.CRNUMBER = @SupplierCode
                    LIMIT 1;",
                new { SupplierCode = supplierCode });

            // No legacy fallbacks or intercompany_awebservers fallbacks are supported. Credentials are exclusively sourced from External API Hub interfaces.
            string suppUrl = (string?)(supplierCreds?.Url)?.ToString()?.Trim() ?? "";
            // The credential query always selects an empty Port, so the port is later taken from a
            // host:port suffix or from the scheme default.
            string suppPort = (string?)(supplierCreds?.Port)?.ToString()?.Trim() ?? "";
            string suppUser = (string?)(supplierCreds?.Username)?.ToString()?.Trim() ?? "";
            // Username and Password come from the intercompany partner row first and then from
            // external_api_credentials, while the URL comes only from the partner row. The query
            // has no ORDER BY, so when several joined rows match, the database decides which one
            // LIMIT 1 returns.
            string suppPass = (string?)(supplierCreds?.Password)?.ToString()?.Trim() ?? "";

            // An unknown supplier code yields a null row and empty strings, which also ends here.
            // If a user is set but the URL is blank, the action carries on, returns no orders and
            // reports a warning from the else branch further down.
            if (string.IsNullOrWhiteSpace(suppUrl) && string.IsNullOrWhiteSpace(suppUser))
            {
                return BadRequest(new { error = $"Supplier Server Connection Not Setup for supplier '{supplierCode}'. Connection setup must be configured in Administration -> Intercompany Setup or External API Hub. Legacy fallbacks are retired." });
            }

            // 2. Retrieve live supplier server orders via Basic Auth GET
            var rawOrders = new List<ExternalWashbayOrderRawItem>();
            string? fetchWarning = null;

            if (!string.IsNullOrWhiteSpace(suppUrl))
            {
                // The scheme is judged on the raw URL before the prefix is stripped. A value
                // without any prefix counts as plain http.
                bool isHttps = suppUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                string hostAndPath = suppUrl;
                if (hostAndPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    hostAndPath = hostAndPath.Substring("http://".Length);
                else if (hostAndPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    hostAndPath = hostAndPath.Substring("https://".Length);

                string targetHost;
                string targetPath = "";
                // Only the first slash splits host from path. For example, srv:8080/a/b gives host
                // srv:8080 and path a/b.
                if (hostAndPath.Contains('/'))
                {
                    int slashIdx = hostAndPath.IndexOf('/');
                    targetHost = hostAndPath.Substring(0, slashIdx);
                    targetPath = hostAndPath.Substring(slashIdx + 1).Trim('/');
                }
                else
                {
                    targetHost = hostAndPath;
                }

                if (string.IsNullOrWhiteSpace(suppPort))
                {
                    // A port embedded in the host is split off here. srv:8080 becomes host srv
                    // with port 8080, and a host without a colon gets 443 for https or 80
                    // otherwise.
                    if (targetHost.Contains(':'))
                    {
                        var parts = targetHost.Split(':');
                        targetHost = parts[0];
                        suppPort = parts[1];
                    }
                    else
                    {
                        suppPort = isHttps ? "443" : "80";
                    }
                }

                string scheme = isHttps || suppPort == "443" ? "https" : "http";

                // The range is sent as compact yyyyMMdd dates, so the time of day in the request
                // dates is dropped.
                string fromStr = fromDate.ToString("yyyyMMdd");
                string toStr = toDate.ToString("yyyyMMdd");

                var handler = new HttpClientHandler();

                // The 25-second timeout applies to each attempt, so four unreachable candidates
                // can hold the request for about 100 seconds.
                using (var httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) })
                {
                    // The Basic Auth header is built from the user:password pair as UTF-8 and then
                    // Base64. It is set once on the client and goes with every candidate request.
                    byte[] authBytes = Encoding.UTF8.GetBytes($"{suppUser}:{suppPass}");
                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                    // The candidates are tried in this order: two datasnap method-class paths, the
                    // first path again with each argument wrapped in %22, and a query-string API
                    // path. The account segment is always the escaped username.
                    var endpointCandidates = new List<string>
                    {
                        $"{scheme}://{targetHost}:{suppPort}/datasnap/rest/TServerMethods1/GetWashbayOrders/{fromStr}/{toStr}/{Uri.EscapeDataString(suppUser)}",
                        $"{scheme}://{targetHost}:{suppPort}/datasnap/rest/ServerMethods1/GetWashbayOrders/{fromStr}/{toStr}/{Uri.EscapeDataString(suppUser)}",
                        $"{scheme}://{targetHost}:{suppPort}/datasnap/rest/TServerMethods1/GetWashbayOrders/%22{fromStr}%22/%22{toStr}%22/%22{Uri.EscapeDataString(suppUser)}%22",
                        $"{scheme}://{targetHost}:{suppPort}/api/washbay/orders?fromDate={fromStr}&toDate={toStr}&account={Uri.EscapeDataString(suppUser)}"
                    };

                    string? lastResponse = null;
                    Exception? lastEx = null;

                    // The loop stops at the first success status. A non-success body still
                    // replaces lastResponse, and an exception only records lastEx, so the body
                    // that survives is the most recent one received.
                    foreach (var url in endpointCandidates)
                    {
                        try
                        {
                            var resp = await httpClient.GetAsync(url);
                            if (resp.IsSuccessStatusCode)
                            {
                                lastResponse = await resp.Content.ReadAsStringAsync();
                                break;
                            }
                            else
                            {
                                // Keeping an error body lets its text reach the parser below when
                                // no candidate succeeds.
                                lastResponse = await resp.Content.ReadAsStringAsync();
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            lastEx = ex;
                            continue;
                        }
                    }

                    // Any non-blank body wins over a recorded exception, so the exception message
                    // becomes the warning only when no body was received at all.
                    if (!string.IsNullOrWhiteSpace(lastResponse))
                    {
                        var rpcResponse = ParseDataSnapWashbayOrders(lastResponse);
                        // Orders are taken only when the parsed list is non-empty. An empty list
                        // with no error text leaves rawOrders empty and the warning null.
                        if (rpcResponse != null && rpcResponse.FList != null && rpcResponse.FList.Count > 0)
                        {
                            rawOrders = rpcResponse.FList;
                        }
                        else if (rpcResponse != null && !string.IsNullOrWhiteSpace(rpcResponse.FError))
                        {
                            fetchWarning = rpcResponse.FError;
                        }
                    }
                    else if (lastEx != null)
                    {
                        fetchWarning = $"Supplier server connection warning: {lastEx.Message}";
                    }
                }
            }
            else
            {
                fetchWarning = $"Supplier connection credentials not fully configured for '{supplierCode}'.";
            }

            // 3. Retrieve local depot links and lookup dictionaries
            var linksQuery = await connection.QueryAsync<dynamic>(@"
                    SELECT 
                        wwl.supplier_depotcode AS SupplierDepotCode,
                        wwl.depotcode AS LocalDepotCode,
                        wd.depotname AS DepotName,
                        wwl.supplier_washtype AS SupplierWashType,
                        wwl.washtype AS LocalWashType,
                        COALESCE(wt.name, CONCAT('Wash Type #', wwl.washtype)) AS WashTypeName
                    FROM washbay_washtypes_link wwl
                    LEFT OUTER JOIN washbay_depots wd ON wd.depotcode = wwl.depotcode
                    LEFT OUTER JOIN washtypes wt ON wt.`no` = wwl.washtype
                    WHERE wwl.suppliercode = @SupplierCode;",
                new { SupplierCode = supplierCode });
            
            // The links are materialised once and then searched in memory for every order and
            // detail line.
            var links = linksQuery.ToList();

            var allDepotsQuery = await connection.QueryAsync<dynamic>("SELECT depotcode, depotname FROM washbay_depots;");
            // Depot codes must cast to int here, and the dictionary is keyed by the same code the
            // supplier sends as SupplierDepot.
            var allDepots = allDepotsQuery.ToDictionary(d => (int)d.depotcode, d => (string)d.depotname);

            // Fetch supplier-specific standalone depots
            var stDepotsQuery = await connection.QueryAsync<dynamic>("SELECT depotcode, depotname FROM st_washbay_depots WHERE supplier_code = @SupplierCode;", new { SupplierCode = supplierCode });
            // Standalone depots are scoped to this supplier and are checked before the global
            // depot table when a depot is resolved.
            var stDepots = stDepotsQuery.ToDictionary(d => (int)d.depotcode, d => (string)d.depotname);

            var allWashTypesQuery = await connection.QueryAsync<dynamic>("SELECT `no`, `name` FROM washtypes;");
            var allWashTypes = allWashTypesQuery.ToDictionary(w => (int)w.no, w => (string)w.name);

            // 4. Reg cross reference links
            var trucksQuery = await connection.QueryAsync<dynamic>("SELECT registrationo, crnumber FROM truckinfo WHERE registrationo IS NOT NULL AND registrationo != '';");
            var trucks = trucksQuery.ToList();
            // Registration lookups ignore case, and surrounding spaces are trimmed on load. When a
            // registration repeats, the first row read keeps its subcontractor.
            var truckMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var tr in trucks)
            {
                string regNo = Convert.ToString(tr.registrationo)?.Trim() ?? "";
                string subCode = Convert.ToString(tr.crnumber)?.Trim() ?? "";
                // Blank registrations after trimming are skipped, so a whitespace-only value never
                // becomes a key.
                if (!string.IsNullOrEmpty(regNo) && !truckMap.ContainsKey(regNo))
                {
                    truckMap[regNo] = subCode;
                }
            }

            // 5. Subcontractor lookup
            var subConQuery = await connection.QueryAsync<dynamic>("SELECT crnumber, crname FROM subgeneralinfo WHERE crnumber IS NOT NULL;");
            var subs = subConQuery.ToList();
            // Subcontractor codes are matched without regard to case, and the first name read for
            // a code is kept.
            var subMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var sc in subs)
            {
                string crn = Convert.ToString(sc.crnumber)?.Trim() ?? "";
                string name = Convert.ToString(sc.crname)?.Trim() ?? "";
                if (!string.IsNullOrEmpty(crn) && !subMap.ContainsKey(crn))
                {
                    subMap[crn] = name;
                }
            }

            // 6. Process client-side resolution
            var processedOrders = new List<ProcessedWashbayOrderItemDto>();
            // Records local order numbers already claimed by the date-and-registration match, so
            // two supplier orders for the same truck on the same day take different local orders.
            // Orders linked by invoice or by supplier order number are not added.
            HashSet<int> alreadyUsedLocalOrders = new HashSet<int>();
            // Header numbers start at 1 for each call. Detail numbers run on across all orders, so
            // the second order's first detail follows the last detail of the first order.
            int autoNoCounter = 1;
            int detailAutoNoCounter = 1;

            foreach (var ext in rawOrders)
            {
                // A positive ExternalOrder from the supplier is taken as the local order number,
                // and anything else becomes 0 so the linking steps below run.
                var item = new ProcessedWashbayOrderItemDto
                {
                    AutoNo = autoNoCounter++,
                    SupplierOrder = ext.SupplierOrder,
                    SupplierDepot = ext.SupplierDepot,
                    RegNo = (ext.RegNo ?? "").Trim(),
                    AmountExcl = ext.amountexcl,
                    AmountVat = ext.amountvat,
                    AmountIncl = ext.amountincl,
                    OdoReading = ext.OdoReading,
                    OrderDate = ext.OrderDate ?? DateTime.Today,
                    Invoiced = ext.Invoiced ? "Y" : "N",
                    InvoiceNo = ext.InvoiceNo,
                    InvoiceDate = ext.InvoiceDate,
                    CreditNo = ext.CreditNo,
                    CreditDate = ext.CreditDate,
                    LocalOrder = ext.ExternalOrder > 0 ? ext.ExternalOrder : 0,
                    LocalInvoiced = "N"
                };

                // Resolve Depot mapping
                var linkMatch = links.FirstOrDefault(l => (int)l.SupplierDepotCode == item.SupplierDepot);
                // Depot resolution prefers an explicit link row, then a supplier-specific
                // standalone depot, then a global depot with the same code. If none matches,
                // LocalDepot and DepotName stay unset and the order cannot be valid.
                if (linkMatch != null)
                {
                    item.LocalDepot = (int)linkMatch.LocalDepotCode;
                    item.DepotName = (string)linkMatch.DepotName;
                }
                else if (stDepots.TryGetValue(item.SupplierDepot, out var stName))
                {
                    item.LocalDepot = item.SupplierDepot;
                    item.DepotName = stName;
                }
                else if (allDepots.TryGetValue(item.SupplierDepot, out var depName))
                {
                    item.LocalDepot = item.SupplierDepot;
                    item.DepotName = depName;
                }

                // Resolve types mapping
                if (ext.Types != null)
                {
                    foreach (var dt in ext.Types)
                    {
                        // TranHeader ties each detail to its header's AutoNo. A zero or negative
                        // quantity becomes 1, so pricing still counts the line once.
                        var detailItem = new ProcessedWashbayOrderDetailDto
                        {
                            AutoNo = detailAutoNoCounter++,
                            TranHeader = item.AutoNo,
                            SupplierWashType = dt.washtype,
                            Qty = dt.qty > 0 ? dt.qty : 1.0m,
                            AmountExcl = dt.amountexcl,
                            AmountVat = dt.amountvat,
                            AmountIncl = dt.amountincl
                        };

                        // A link row applies only when both the supplier depot and the supplier
                        // wash type match. The same wash-type code at another depot does not
                        // qualify.
                        var washTypeMatch = links.FirstOrDefault(l => (int)l.SupplierDepotCode == item.SupplierDepot && (int)l.SupplierWashType == dt.washtype);
                        if (washTypeMatch != null)
                        {
                            detailItem.LocalWashType = (int)washTypeMatch.LocalWashType;
                            detailItem.WashTypeName = (string)washTypeMatch.WashTypeName;
                        }
                        else if (allWashTypes.TryGetValue(dt.washtype, out var wtName))
                        {
                            detailItem.LocalWashType = dt.washtype;
                            detailItem.WashTypeName = wtName;
                        }
                        else
                        {
                            // An unknown wash type keeps the supplier code as the local type and
                            // gets a generated name, so these branches never leave WashTypeName
                            // null.
                            detailItem.LocalWashType = dt.washtype;
                            detailItem.WashTypeName = $"Wash Type #{dt.washtype}";
                        }

                        item.Types.Add(detailItem);
                    }
                }

                // Check local repo matches
                if (item.LocalOrder > 0)
                {
                    // An order that already carries a local number is checked against washbaytrans
                    // by order number, supplier order reference in pastelref and audit tranno. A
                    // null invoice number is sent as an empty string.
                    var repoMatch = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT wt.orderno 
                            FROM washbaytrans wt
                            LEFT OUTER JOIN audittrans a ON a.loaddieselorder = wt.orderno
                            WHERE wt.orderno = @LocalOrder 
                              AND wt.pastelref = @SupplierOrder 
                              AND a.tranno = @InvoiceNo
                            LIMIT 1;",
                        new { LocalOrder = item.LocalOrder, SupplierOrder = item.SupplierOrder.ToString(), InvoiceNo = item.InvoiceNo ?? "" });

                    // A match marks the order as already invoiced locally, which makes IsValid
                    // false further down.
                    item.LocalInvoiced = repoMatch != null ? "Y" : "N";
                }

                // Invoice Linkage
                if (item.LocalOrder <= 0 && item.LocalDepot > 0)
                {
                    // Linking runs only for orders without a local number whose depot was
                    // resolved, because every query filters on the local depot code. Invoice
                    // matching comes first and is the only link that also sets LocalInvoiced to Y.
                    if (!string.IsNullOrWhiteSpace(item.InvoiceNo))
                    {
                        var invLink = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                                SELECT wt.orderno, wt.subcode 
                                FROM washbaytrans wt
                                LEFT OUTER JOIN audittrans a ON a.loaddieselorder = wt.orderno
                                WHERE wt.depotcode = @DepotCode 
                                  AND wt.pastelref = @SupplierOrder 
                                  AND a.tranno = @InvoiceNo
                                LIMIT 1;",
                            new { DepotCode = item.LocalDepot, SupplierOrder = item.SupplierOrder.ToString(), InvoiceNo = item.InvoiceNo });

                        if (invLink != null)
                        {
                            item.LocalOrder = Convert.ToInt32(invLink.orderno);
                            item.SubCode = Convert.ToString(invLink.subcode) ?? "";
                            item.LocalInvoiced = "Y";
                        }
                    }

                    // Date linkage
                    if (item.LocalOrder <= 0 && !string.IsNullOrWhiteSpace(item.RegNo))
                    {
                        // Candidates are unreferenced local orders, with a blank pastelref, for
                        // the same depot, calendar day and registration, compared trimmed and
                        // without regard to case, in ascending order number.
                        var dateLinkQuery = await connection.QueryAsync<dynamic>(@"
                                SELECT orderno, subcode 
                                FROM washbaytrans
                                WHERE depotcode = @DepotCode 
                                  AND DATE(orderdate) = DATE(@OrderDate)
                                  AND UPPER(TRIM(horseregno)) = UPPER(TRIM(@RegNo))
                                  AND (pastelref IS NULL OR pastelref = '')
                                ORDER BY orderno ASC;",
                            new { DepotCode = item.LocalDepot, OrderDate = item.OrderDate, RegNo = item.RegNo });

                        var dateLinkList = dateLinkQuery.ToList();
                        foreach (var rDate in dateLinkList)
                        {
                            int rOrderNo = Convert.ToInt32(rDate.orderno);
                            // The first candidate not already claimed is taken. For two supplier
                            // orders matching local rows 501 and 502, the first order gets 501 and
                            // the second gets 502.
                            if (!alreadyUsedLocalOrders.Contains(rOrderNo))
                            {
                                item.LocalOrder = rOrderNo;
                                item.SubCode = Convert.ToString(rDate.subcode) ?? "";
                                alreadyUsedLocalOrders.Add(rOrderNo);
                                break;
                            }
                        }
                    }

                    // SupplierOrder number match fallback
                    if (item.LocalOrder <= 0)
                    {
                        // The last fallback matches on depot and supplier order number alone. It
                        // does not check the invoice or the claimed set, so it can return a local
                        // order linked elsewhere.
                        var pastelLink = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                                SELECT orderno, subcode 
                                FROM washbaytrans
                                WHERE depotcode = @DepotCode 
                                  AND pastelref = @SupplierOrder
                                LIMIT 1;",
                            new { DepotCode = item.LocalDepot, SupplierOrder = item.SupplierOrder.ToString() });

                        if (pastelLink != null)
                        {
                            item.LocalOrder = Convert.ToInt32(pastelLink.orderno);
                            item.SubCode = Convert.ToString(pastelLink.subcode) ?? "";
                        }
                    }
                }

                // A subcontractor found while linking takes priority. The truck registration map
                // is used only when linking left SubCode blank.
                if (string.IsNullOrWhiteSpace(item.SubCode) && !string.IsNullOrWhiteSpace(item.RegNo) && truckMap.TryGetValue(item.RegNo, out var tCrn))
                {
                    item.SubCode = tCrn;
                }

                // SubName is filled only when the code exists in subgeneralinfo, and HasSub
                // depends on it.
                if (!string.IsNullOrWhiteSpace(item.SubCode) && subMap.TryGetValue(item.SubCode, out var subNameVal))
                {
                    item.SubName = subNameVal;
                }

                decimal totalCostPrice = 0;
                decimal totalSubPrice = 0;
                // Tariffs are looked up only when a local depot is known. Otherwise both totals
                // stay 0 and PriceMismatch reflects the full supplier amount.
                if (item.LocalDepot > 0)
                {
                    foreach (var dt in item.Types)
                    {
                        // Cost and subcontractor prices are fetched separately for each detail
                        // line by subcontractor, depot, local wash type and order date, with today
                        // used when OrderDate is null.
                        dt.CostPrice = await GetWashbayTariffPriceAsync(connection, item.SubCode ?? "", item.LocalDepot, dt.LocalWashType, item.OrderDate ?? DateTime.Today, isCostPrice: true);
                        dt.SubPrice = await GetWashbayTariffPriceAsync(connection, item.SubCode ?? "", item.LocalDepot, dt.LocalWashType, item.OrderDate ?? DateTime.Today, isCostPrice: false);

                        // Line totals are unit price times quantity. For example, qty 2 at a cost
                        // price of 150 adds 300 to the order's cost total.
                        totalCostPrice += dt.CostPrice * dt.Qty;
                        totalSubPrice += dt.SubPrice * dt.Qty;
                    }
                }

                item.CostPrice = totalCostPrice;
                item.SubPrice = totalSubPrice;
                item.HasDepot = !string.IsNullOrWhiteSpace(item.DepotName);
                item.HasSub = !string.IsNullOrWhiteSpace(item.SubName);
                item.HasReg = !string.IsNullOrWhiteSpace(item.RegNo);
                item.HasAllWashTypes = item.Types.Count > 0 && item.Types.All(t => !string.IsNullOrWhiteSpace(t.WashTypeName));
                // The supplier's excl-VAT amount is compared with the summed tariff cost within
                // one cent. 300.00 against 299.98 flags a mismatch, while 300.00 against 300.005
                // does not.
                item.PriceMismatch = Math.Abs(item.AmountExcl - item.CostPrice) > 0.01m;
                // Validity needs a depot, a subcontractor name, a registration and at least one
                // named wash type, and the order must not already be invoiced locally. A price
                // mismatch does not affect validity.
                item.IsValid = item.HasDepot && item.HasSub && item.HasReg && item.HasAllWashTypes && item.LocalInvoiced != "Y";
                // Iu starts out equal to IsValid, so only valid orders begin selected.
                item.Iu = item.IsValid;

                processedOrders.Add(item);
            }

            // The warning can be null, and the totals are counted from the processed list, so an
            // empty fetch returns zero for both with success still true.
            return Ok(new
            {
                success = true,
                supplierCode,
                fromDate = fromDate.ToString("yyyy-MM-dd"),
                toDate = toDate.ToString("yyyy-MM-dd"),
                totalProcessed = processedOrders.Count,
                totalValid = processedOrders.Count(o => o.IsValid),
                warning = fetchWarning,
                orders = processedOrders
            });
        }
        catch (Exception ex)
        {
            // Any failure, including a duplicate-key error from the lookup maps, returns a 500
            // that carries the exception message.
            return StatusCode(500, new { error = "Failed to fetch washbay orders: " + ex.Message });
        }
    }
}
