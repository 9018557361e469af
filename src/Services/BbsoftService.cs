/*
 * Wraps a remote fuel-order HTTP API and mirrors part of its state in a local SQL database. Order
 * and cancel calls first work out credentials: key, account number and fuel type come from the
 * depot object, then from the depot's diesel_depots row, while the base URL always comes from the
 * apiservers table. Product fetching falls back to the first depot that has a key. The fetched
 * product list is cached in bbsoft_products, and an order's fuel type is later mapped through it
 * to the code sent in the order URL. Creating an order may register the vehicle and retry once,
 * then stores the remote reference in dieseltrans; cancelling takes that reference, or recovers it
 * by order number, and marks the order cancelled locally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// The order, cancel, vehicle and product methods catch exceptions from their own work and
    /// report them in the result's Message, so callers must check Success rather than expect
    /// exceptions.
    /// </summary>
    public class BbsoftService : IBbsoftService
    {
        /// <summary>
        /// One shared client sends every request; the key and Accept headers are set on each
        /// message instead of on the client, so different depots can use different keys over the
        /// same client.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// May be null; every database step checks it first and is skipped, which leaves credential
        /// defaults empty and local tables untouched.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Optional; only GetProductsAsync writes to it, and each use checks for null first.
        /// </summary>
        private readonly IApiErrorLogger _apiErrorLogger;

        public BbsoftService(HttpClient httpClient, DbConnectionFactory dbConnectionFactory, IApiErrorLogger? apiErrorLogger = null)
        {
            _httpClient = httpClient;
            _dbConnectionFactory = dbConnectionFactory;
            _apiErrorLogger = apiErrorLogger;
        }

        // ──────────────────────────────────────────────────────────────────────────
        //  GetProducts — GET {baseUrl}/Product
        // ──────────────────────────────────────────────────────────────────────────
        public async Task<BbsoftResult> GetProductsAsync(string apiKey, string baseUrl)
        {
            // Success stays false unless the final response has a success status code.
            var result = new BbsoftResult { Success = false };
            try
            {
                // Resolve defaults from database if caller did not pass explicit values.
                if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiKey))
                {
                    // Looked up only when at least one value is missing; a value the caller passed
                    // is never replaced.
                    var cred = await ResolveDefaultApiCredentialsAsync();
                    if (string.IsNullOrWhiteSpace(baseUrl))
                        baseUrl = cred.BaseUrl;
                    if (string.IsNullOrWhiteSpace(apiKey))
                        apiKey = cred.ApiKey;
                }

                baseUrl = NormalizeBbsoftBaseUrl(baseUrl);
                var endpoint = $"{baseUrl}/Product";
                
                using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.Add("X-API-KEY", apiKey);
                request.Headers.Add("Accept", "*/*");

                var response = await _httpClient.SendAsync(request);

                // Fallback: some BBSoft deployments expose the Product endpoint under /api/Product.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound
                    && !baseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                {
                    // The first response is disposed before the variable is reused, and the retry
                    // is sent at most once; if the base URL already ends in /api the 404 is kept
                    // and reported as an error.
                    response.Dispose();
                    endpoint = $"{baseUrl}/api/Product";
                    using var retryReq = new HttpRequestMessage(HttpMethod.Get, endpoint);
                    retryReq.Headers.Add("X-API-KEY", apiKey);
                    retryReq.Headers.Add("Accept", "*/*");
                    response = await _httpClient.SendAsync(retryReq);
                }

                // The body is read for both outcomes: it is parsed on success and copied into the
                // message and error log on failure.
                string content = await response.Content.ReadAsStringAsync();
                result.RawContent = content;

                if (response.IsSuccessStatusCode)
                {
                    result.Success = true;
                    result.Message = "BBSoft product catalog fetched successfully.";

                    // Parse and sync to local bbsoft_products database
                    using var doc = JsonDocument.Parse(content);
                    // Only a top-level JSON array is synced; an object reply, or no database
                    // factory, leaves the local table unchanged while the call still reports
                    // success.
                    if (doc.RootElement.ValueKind == JsonValueKind.Array && _dbConnectionFactory != null)
                    {
                        using var connection = _dbConnectionFactory.CreateConnection();
                        // BeginTransaction needs an open connection, so it is opened here if the
                        // factory returned it closed.
                        if (connection.State != ConnectionState.Open) connection.Open();
                        using var tx = connection.BeginTransaction();
                        // Every existing row is deleted before the new ones are inserted, all in
                        // one transaction. If the loop throws part way, the transaction is rolled
                        // back and the previous rows remain. An empty array leaves the table empty.
                        await connection.ExecuteAsync("DELETE FROM bbsoft_products", transaction: tx);

                        foreach (var item in doc.RootElement.EnumerateArray())
                        {
                            // GetInt32 throws for a non-numeric or out-of-range id. That reaches
                            // the outer catch, and the uncommitted delete is rolled back.
                            var pid = item.TryGetProperty("id", out var idProp) ? idProp.GetInt32() : 0;
                            // A missing or JSON-null code or description is stored as an empty
                            // string.
                            var code = item.TryGetProperty("product_code", out var codeProp) ? codeProp.GetString() ?? "" : "";
                            var desc = item.TryGetProperty("product_description", out var descProp) ? descProp.GetString() ?? "" : "";

                            // Items with no id, or an id of zero or less, are skipped rather than
                            // stored.
                            if (pid > 0)
                            {
                                // Uses MySQL upsert syntax; since the table was just cleared, a
                                // conflict only arises when the array repeats an id, and then the
                                // later item's code and description overwrite the earlier one.
                                await connection.ExecuteAsync(@"
                                    INSERT INTO bbsoft_products (productid, product_code, product_description)
                                    VALUES (@ProductId, @ProductCode, @ProductDescription)
                                    ON DUPLICATE KEY UPDATE product_code = @ProductCode, product_description = @ProductDescription",
                                    new { ProductId = pid, ProductCode = code, ProductDescription = desc }, transaction: tx);
                            }
                        }
                        // The delete and inserts are kept only if this commit is reached.
                        tx.Commit();
                    }
                }
                else
                {
                    // The full response body is embedded in the message, so a long error page
                    // makes a long message.
                    result.Message = $"BBSoft API returned HTTP {(int)response.StatusCode}: {content}";
                    if (_apiErrorLogger != null)
                    {
                        // The logged endpoint is the URL tried last, which is the /api form when
                        // the fallback ran.
                        await _apiErrorLogger.LogErrorAsync(
                            tableName: "bbsoft_api_errors",
                            endpoint: endpoint,
                            httpMethod: "GET",
                            statusCode: (int)response.StatusCode,
                            errorCode: null,
                            errorMessage: result.Message,
                            requestPayload: null,
                            responsePayload: content,
                            userCode: null);
                    }
                }
            }
            catch (Exception ex)
            {
                result.Message = "GetProducts Exception: " + ex.Message;
                if (_apiErrorLogger != null)
                {
                    // Exceptions are logged with a fixed endpoint name, status 500 and a fixed
                    // error code, since there may be no HTTP status at this point.
                    await _apiErrorLogger.LogErrorAsync(
                        tableName: "bbsoft_api_errors",
                        endpoint: "Product",
                        httpMethod: "GET",
                        statusCode: 500,
                        errorCode: "EX_GET_PRODUCTS",
                        errorMessage: ex.Message,
                        requestPayload: null,
                        responsePayload: null,
                        userCode: null);
                }
            }
            return result;
        }

        // ──────────────────────────────────────────────────────────────────────────
        //  CreateOrder — POST {baseUrl}/FuelOrder/createorder/
        // ──────────────────────────────────────────────────────────────────────────
        public async Task<BbsoftOrderResult> CreateOrderAsync(dynamic order, dynamic depot)
        {
            // Resolves credentials and checks they are complete, builds the createorder URL from
            // the order and depot, and POSTs it. If the remote side does not know the vehicle, it
            // registers the vehicle and retries once, then records the remote reference locally.
            var result = new BbsoftOrderResult { Success = false };
            try
            {
                var cred = await ResolveApiCredentialsAsync(depot);
                // The resolver has already normalized the base URL, and it is empty when
                // apiservers gives none, which the next check catches.
                string baseUrl = cred.BaseUrl.TrimEnd('/');
                string apiKey = cred.ApiKey;
                string accountNo = cred.AccountNo;

                // Each missing setting stops the call before any HTTP request, with a message
                // naming which one is missing.
                if (string.IsNullOrWhiteSpace(baseUrl))
                {
                    result.Message = "BBSoft API Base URL is not configured in apiservers or depot.";
                    return result;
                }

                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    result.Message = "BBSoft API Key is not configured on this depot.";
                    return result;
                }
                if (string.IsNullOrWhiteSpace(accountNo))
                {
                    result.Message = "BBSoft Account Number is not configured on this depot.";
                    return result;
                }

                // A value that cannot convert, such as non-numeric text, throws and ends in the
                // CreateOrder Exception message.
                int orderNo = Convert.ToInt32(order.ODERNO);
                string regNo = Convert.ToString(order.HORSEREGNO ?? "").Trim();
                // The ?? operators pick the first non-null field, so an empty DRIVERNUMBER is
                // still chosen over controllernotification and is then replaced by "DRIVER" below.
                string driverName = Convert.ToString(order.DRIVERNUMBER ?? order.controllernotification ?? "DRIVER").Trim();
                decimal litres = Convert.ToDecimal(order.ORDERLITER);
                if (string.IsNullOrWhiteSpace(driverName))
                {
                    driverName = "DRIVER";
                }

                // The resolver has already read bbsoftfueltype from the depot object and then from
                // diesel_depots; if it is still not positive, the depot object is read once more.
                int fuelType = cred.FuelType;
                if (fuelType <= 0)
                {
                    fuelType = GetDepotInt(depot, "bbsoftfueltype", "BbSoftFuelType");
                }

                // Default code sent when there is no positive fuel type, no database, no matching
                // bbsoft_products row, a blank code, or a lookup error.
                string productCode = "DIES50";
                if (_dbConnectionFactory != null && fuelType > 0)
                {
                    try
                    {
                        using var dbConn = _dbConnectionFactory.CreateConnection();
                        var fetchedProductCode = await dbConn.ExecuteScalarAsync<string>(
                            "SELECT product_code FROM bbsoft_products WHERE productid = @FuelType LIMIT 1",
                            new { FuelType = fuelType });
                        if (!string.IsNullOrWhiteSpace(fetchedProductCode))
                        {
                            productCode = fetchedProductCode.Trim();
                        }
                    }
                    catch
                    {
                        // Keep fallback product code.
                    }
                }

                // AutoCancelTimeout is the second key tried; zero, a negative number or text that
                // is not an integer falls back to 3 days.
                int autoCancelDays = GetDepotInt(depot, "autocanceldays", "AutoCancelTimeout");
                if (autoCancelDays <= 0)
                {
                    autoCancelDays = 3;
                }

                // The time is UTC plus the cancel days, written with a literal T and Z; its colons
                // become %3A when the segment is escaped below.
                string autoCancelStr = DateTime.UtcNow.AddDays(autoCancelDays).ToString("yyyy-MM-ddTHH:mm:ssZ");

                // The order number is sent twice, in two separate path segments. The litres value
                // is written with the invariant culture, so 12.5 litres always appears as
                // "12.5". Every text segment is escaped, so a
                // registration such as "AB 12 CD" goes out as "AB%2012%20CD".
                var endpoint = $"/FuelOrder/createorder/{Uri.EscapeDataString(productCode)}/{Uri.EscapeDataString(accountNo)}/{Uri.EscapeDataString(regNo)}/{Uri.EscapeDataString(driverName)}/{orderNo}/{orderNo}/{litres.ToString(System.Globalization.CultureInfo.InvariantCulture)}/{Uri.EscapeDataString(autoCancelStr)}";
                // The base URL has no trailing slash and the path begins with one, so exactly one
                // slash joins them.
                var fullUrl = $"{baseUrl}{endpoint}";

                using var request = new HttpRequestMessage(HttpMethod.Post, fullUrl);
                request.Headers.Add("X-API-KEY", apiKey);
                request.Headers.Add("Accept", "*/*");

                // Sent with no body; all order data travels in the path.
                var response = await _httpClient.SendAsync(request);
                string content = await response.Content.ReadAsStringAsync();

                // Self-Healing Check: If BBSoft returns "Vehicle Registartion does not exist", register it and retry!
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound && content.Contains("Vehicle Registartion does not exist", StringComparison.OrdinalIgnoreCase))
                {
                    // Only a 404 whose body contains that exact phrase, in any letter case,
                    // triggers registration, so the phrase must match the remote spelling. The
                    // vehicle is registered with the same account, registration, driver, key and
                    // base URL as the order.
                    var vehDto = new BbsoftVehicleDto
                    {
                        RegNo = regNo,
                        DriverName = driverName,
                        AccountNo = accountNo,
                        ApiKey = apiKey,
                        BaseUrl = baseUrl
                    };
                    var regResult = await RegisterVehicleAsync(vehDto);
                    // If registration fails, no retry is made and the original 404 response and
                    // body are reported below; a 404 on the single retry is reported too.
                    if (regResult.Success)
                    {
                        // Retry the createorder POST
                        using var retryReq = new HttpRequestMessage(HttpMethod.Post, fullUrl);
                        retryReq.Headers.Add("X-API-KEY", apiKey);
                        retryReq.Headers.Add("Accept", "*/*");
                        // The retry reuses the first URL unchanged, including its auto-cancel
                        // time, and its result replaces the 404 for the checks below.
                        response = await _httpClient.SendAsync(retryReq);
                        content = await response.Content.ReadAsStringAsync();
                    }
                }

                if (response.IsSuccessStatusCode)
                {
                    // The reference comes, in order, from an id in the POST body, from an id found
                    // by querying the order number, or from the order number itself. For example,
                    // a body of {"id": 4521} gives "4521", while an empty body with no lookup hit
                    // on order 1234 gives "1234".
                    string bbsoftIdStr = ExtractBbsoftRecordId(content) ?? "";
                    if (string.IsNullOrWhiteSpace(bbsoftIdStr))
                    {
                        // If live API doesn't return ID in POST response, query back by order number,
                        // then fallback to order number as reference.
                        var fetchedId = await TryFetchFuelOrderIdByOrderNumberAsync(baseUrl, apiKey, orderNo.ToString());
                        bbsoftIdStr = fetchedId ?? orderNo.ToString();
                    }
                    result.Success = true;
                    result.BbsoftOrderId = bbsoftIdStr;
                    result.PastelRef = bbsoftIdStr; // map PastelRef field to BBSoft ID or order number
                    result.Message = $"BBSoft Fuel Order #{orderNo} created successfully. Ref: {bbsoftIdStr}";

                    // Update local database dieseltrans with pastelref and CRE_INVNO
                    if (_dbConnectionFactory != null && orderNo > 0)
                    {
                        // The reference is trimmed and cut to 100 characters, and the invoice
                        // number to 20, before writing.
                        string pastelRef = (bbsoftIdStr ?? string.Empty).Trim();
                        if (pastelRef.Length > 100) pastelRef = pastelRef.Substring(0, 100);
                        string creInvNo = orderNo.ToString();
                        if (creInvNo.Length > 20) creInvNo = creInvNo.Substring(0, 20);

                        using var dbConnection = _dbConnectionFactory.CreateConnection();
                        // Every dieseltrans row with this order number is updated and flagged with
                        // fuelonlinesystem = 'Y'. If this update throws, the catch below
                        // overwrites Message with the exception text, but Success and the
                        // reference stay set because the remote order was already created.
                        await dbConnection.ExecuteAsync(@"
                            UPDATE dieseltrans 
                            SET CRE_INVNO = @CreInvNo, 
                                PASTELREF = @PastelRef, 
                                fuelonlinesystem = 'Y' 
                            WHERE ODERNO = @OrderNo",
                            new { PastelRef = pastelRef, CreInvNo = creInvNo, OrderNo = orderNo });
                    }
                }
                else
                {
                    // Failures, including an unresolved vehicle 404, are reported only through
                    // Message; this method does not write to the error logger.
                    result.Message = $"BBSoft API returned HTTP {(int)response.StatusCode}: {content}";
                }
            }
            catch (Exception ex)
            {
                result.Message = "CreateOrder Exception: " + ex.Message;
            }
            return result;
        }

        // ──────────────────────────────────────────────────────────────────────────
        //  RegisterVehicle — POST {baseUrl}/CellVehicles/vehicles/{acc}/{reg}/{drv}
        // ──────────────────────────────────────────────────────────────────────────
        public async Task<BbsoftResult> RegisterVehicleAsync(BbsoftVehicleDto vehicle)
        {
            var result = new BbsoftResult { Success = false };
            try
            {
                // The base URL is normalized again, so a bare host also works here. The account,
                // registration and driver are each escaped as one path segment, so a slash inside
                // a value becomes %2F and cannot split the path.
                var baseUrl = NormalizeBbsoftBaseUrl(vehicle.BaseUrl);
                var endpoint = $"{baseUrl}/CellVehicles/vehicles/{Uri.EscapeDataString(vehicle.AccountNo)}/{Uri.EscapeDataString(vehicle.RegNo)}/{Uri.EscapeDataString(vehicle.DriverName)}";

                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                request.Headers.Add("X-API-KEY", vehicle.ApiKey);
                request.Headers.Add("Accept", "*/*");

                var response = await _httpClient.SendAsync(request);
                string content = await response.Content.ReadAsStringAsync();
                result.RawContent = content;

                // Any 2xx status counts as registered; the body is not inspected.
                if (response.IsSuccessStatusCode)
                {
                    result.Success = true;
                    result.Message = $"BBSoft vehicle '{vehicle.RegNo}' registered successfully.";
                }
                else
                {
                    result.Message = $"BBSoft Add Vehicle HTTP {(int)response.StatusCode}: {content}";
                }
            }
            catch (Exception ex)
            {
                result.Message = "RegisterVehicle Exception: " + ex.Message;
            }
            return result;
        }

        // ──────────────────────────────────────────────────────────────────────────
        //  CancelOrder — PUT {baseUrl}/FuelOrder/cancelorder/{id}/yyyy-MM-ddTHH:mm:ss
        // ──────────────────────────────────────────────────────────────────────────
        public async Task<BbsoftResult> CancelOrderAsync(int localOrderNo, string? pastelRef, dynamic depot)
        {
            var result = new BbsoftResult { Success = false };
            try
            {
                // Only the base URL and key from the resolved credentials are used for cancelling.
                var cred = await ResolveApiCredentialsAsync(depot);
                string baseUrl = cred.BaseUrl.TrimEnd('/');
                string apiKey = cred.ApiKey;

                if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiKey))
                {
                    result.Message = "Base URL or depot API key missing for cancel";
                    return result;
                }

                // Recover BBSoft Id by order number when pastelref missing/invalid.
                var orderRefId = !string.IsNullOrWhiteSpace(pastelRef) ? pastelRef.Trim() : localOrderNo.ToString();
                // A lookup is made when no pastelRef was given or when it equals the order number,
                // which is what CreateOrderAsync stores when it found no remote id. Example: a
                // null pastelRef and order 1234 give "1234"; if the lookup returns "98765", that
                // id is cancelled instead, and a failed lookup keeps "1234".
                if (orderRefId == localOrderNo.ToString() && localOrderNo > 0)
                {
                    var fetchedId = await TryFetchFuelOrderIdByOrderNumberAsync(baseUrl, apiKey, localOrderNo.ToString());
                    if (!string.IsNullOrWhiteSpace(fetchedId))
                    {
                        orderRefId = fetchedId;
                    }
                }

                // Legacy PUT style: cancel date = now - 1 day
                var cancelDate = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ss");
                // Unlike the create call's timestamp, this one has no trailing Z; its colons are
                // escaped to %3A.
                var endpoint = $"{baseUrl}/FuelOrder/cancelorder/{Uri.EscapeDataString(orderRefId)}/{Uri.EscapeDataString(cancelDate)}";

                using var request = new HttpRequestMessage(HttpMethod.Put, endpoint);
                request.Headers.Add("X-API-KEY", apiKey);
                request.Headers.Add("Accept", "*/*");

                var response = await _httpClient.SendAsync(request);
                string content = await response.Content.ReadAsStringAsync();
                result.RawContent = content;

                if (response.IsSuccessStatusCode)
                {
                    result.Success = true;
                    result.Message = $"BBSoft Order #{orderRefId} cancelled successfully.";

                    // Update local database dieseltrans to mark cancel order status
                    if (_dbConnectionFactory != null && localOrderNo > 0)
                    {
                        using var dbConnection = _dbConnectionFactory.CreateConnection();
                        // The cancel date and time use UTC: the date as a date value and the time
                        // as HH:mm:ss text. Every row with this order number is marked cancelled
                        // with a fixed CANCELBY value.
                        await dbConnection.ExecuteAsync(@"
                            UPDATE dieseltrans 
                            SET CANCELORDER = 'Y', CANCELBY = 'BBSOFT_API', CANCELDATE = @Now, CANCELTIME = @Time 
                            WHERE ODERNO = @OrderNo",
                            new { 
                                Now = DateTime.UtcNow.Date, 
                                Time = DateTime.UtcNow.ToString("HH:mm:ss"),
                                OrderNo = localOrderNo
                            });
                    }
                }
                else
                {
                    // A failed cancel leaves dieseltrans untouched.
                    result.Message = $"BBSoft Cancel HTTP {(int)response.StatusCode}: {content}";
                }
            }
            catch (Exception ex)
            {
                result.Message = "CancelOrder Exception: " + ex.Message;
            }
            return result;
        }

        // ──────────────────────────────────────────────────────────────────────────
        //  GetLocalProductsAsync — reads bbsoft_products from DB (no HTTP call)
        // ──────────────────────────────────────────────────────────────────────────
        public async Task<List<BbsoftProductDto>> GetLocalProductsAsync()
        {
            var list = new List<BbsoftProductDto>();
            // With no database factory, or on any query error, the list is empty, so callers
            // cannot tell an empty table from a failure.
            if (_dbConnectionFactory != null)
            {
                try
                {
                    using var conn = _dbConnectionFactory.CreateConnection();
                    // Columns are aliased to the DTO names so the dynamic row fields below can be
                    // read by those names; rows come back in ascending product id order.
                    var rows = await conn.QueryAsync<dynamic>(
                        "SELECT productid AS ProductId, product_code AS ProductCode, product_description AS ProductDescription FROM bbsoft_products ORDER BY productid ASC");
                    foreach (var r in rows)
                    {
                        list.Add(new BbsoftProductDto
                        {
                            ProductId = Convert.ToInt32(r.ProductId),
                            ProductCode = Convert.ToString(r.ProductCode ?? ""),
                            ProductDescription = Convert.ToString(r.ProductDescription ?? "")
                        });
                    }
                }
                catch { /* return empty list on error */ }
            }
            return list;
        }

        /// <summary>
        /// Accepts three reply shapes and reads only the first record of a list: a top-level array,
        /// an object with its own id, or an object whose list array holds records.
        /// JsonElement.ToString gives a number's raw text and a string's value without quotes, so
        /// both 4521 and "4521" yield "4521". Blank input, invalid JSON or any other shape yields
        /// null.
        /// </summary>
        private static string? ExtractBbsoftRecordId(string? content)
        {
            if (string.IsNullOrWhiteSpace(content)) return null;
            try
            {
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;

                // BBSoft list endpoints often return arrays with records under .list
                if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                {
                    // An empty array, or a first element without id, falls through to null; later
                    // elements are not searched.
                    var first = root[0];
                    if (first.TryGetProperty("id", out var arrayId))
                    {
                        return arrayId.ToString();
                    }
                }
                else if (root.ValueKind == JsonValueKind.Object)
                {
                    // An id on the object itself wins over one inside list.
                    if (root.TryGetProperty("id", out var rootId))
                    {
                        return rootId.ToString();
                    }
                    if (root.TryGetProperty("list", out var listNode) && listNode.ValueKind == JsonValueKind.Array && listNode.GetArrayLength() > 0)
                    {
                        var firstList = listNode[0];
                        if (firstList.TryGetProperty("id", out var listId))
                        {
                            return listId.ToString();
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns null for a non-success status, a reply without a recognisable id, or any
        /// exception, so both callers fall back to the order number.
        /// </summary>
        private async Task<string?> TryFetchFuelOrderIdByOrderNumberAsync(string baseUrl, string apiKey, string orderNumber)
        {
            try
            {
                // The order number is escaped as one path segment, and any trailing slash on the
                // base URL is removed so that only one slash separates them.
                var endpoint = baseUrl.TrimEnd('/') + "/FuelOrder/byOrdernumber/" + Uri.EscapeDataString(orderNumber);
                using var req = new HttpRequestMessage(HttpMethod.Get, endpoint);
                req.Headers.Add("X-API-KEY", apiKey);
                req.Headers.Add("Accept", "application/json");
                using var resp = await _httpClient.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return null;
                var content = await resp.Content.ReadAsStringAsync();
                return ExtractBbsoftRecordId(content);
            }
            catch
            {
                return null;
            }
        }

        private static string NormalizeBbsoftBaseUrl(string? rawUrl)
        {
            var normalized = (rawUrl ?? "").Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            if (!normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                normalized = "https://" + normalized;
            }

            normalized = normalized.TrimEnd('/');
            if (normalized.EndsWith("/Product", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(0, normalized.Length - "/Product".Length).TrimEnd('/');
            }

            return normalized;
        }

        /// <summary>
        /// Returns the first non-blank value among the given keys, trying them in the order given,
        /// matching names without regard to case, and trimming the result. Dictionary-like rows,
        /// such as Dapper dynamic rows, are searched by key first; then the object's public
        /// instance properties are tried with the same keys.
        /// </summary>
        private static string GetDepotString(dynamic depot, params string[] keys)
        {
            if (depot == null) return string.Empty;

            if (depot is IDictionary<string, object> dict)
            {
                foreach (var key in keys)
                {
                    // The dictionary is scanned in full for each key because the match ignores
                    // case, which a plain key lookup may not do.
                    foreach (var kvp in dict)
                    {
                        if (!string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase)) continue;
                        var value = kvp.Value;
                        if (value == null) continue;
                        var text = Convert.ToString(value) ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
                    }
                }
            }

            // Reached for non-dictionary objects, and for dictionaries in which no key had a
            // non-blank value.
            Type type = ((object)depot).GetType();
            foreach (var key in keys)
            {
                // IgnoreCase lets "bbsoftAPIKey" match a property named BbSoftApiKey.
                var prop = type.GetProperty(key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (prop == null) continue;
                var value = prop.GetValue(depot);
                if (value == null) continue;
                var text = Convert.ToString(value) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Parses the text as a whole number; a blank value, "12.5" or non-numeric text gives 0,
        /// which callers treat as not set.
        /// </summary>
        private static int GetDepotInt(dynamic depot, params string[] keys)
        {
            string raw = GetDepotString(depot, keys);
            return int.TryParse(raw, out var parsed) ? parsed : 0;
        }

        /// <summary>
        /// Key, account number and fuel type come first from the depot object. Only when one of
        /// them is still missing and the depot has a positive DEPOTCODE is its diesel_depots row
        /// read, and that row fills only the blank fields. The base URL is never taken from the
        /// depot; it comes from the apiservers lookup.
        /// </summary>
        private async Task<BbsoftCredentialInfo> ResolveApiCredentialsAsync(dynamic depot)
        {
            var info = new BbsoftCredentialInfo();

            // Prefer explicit depot credentials.
            info.ApiKey = GetDepotString(depot,
                "bbsoftAPIKey",
                "BbSoftApiKey",
                "bbsoftapikey");

            info.AccountNo = GetDepotString(depot,
                "bbsoftAccountNo",
                "BbSoftAccountNo",
                "bbsoftaccountno");

            // Zero means unset, because the parse helper returns 0 for missing or invalid values.
            info.FuelType = GetDepotInt(depot,
                "bbsoftfueltype",
                "BbSoftFuelType");

            // Prefer the exact backend depot credentials row from diesel_depots.
            int depotCode = GetDepotInt(depot,
                "DEPOTCODE",
                "DepotCode",
                "depotcode");

            if (_dbConnectionFactory != null && depotCode > 0)
            {
                if (string.IsNullOrWhiteSpace(info.ApiKey) ||
                    string.IsNullOrWhiteSpace(info.AccountNo) ||
                    info.FuelType <= 0)
                {
                    try
                    {
                        using var conn = _dbConnectionFactory.CreateConnection();
                        // Columns are aliased to the names read below; the first matching row is
                        // used.
                        var depotRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT bbsoftAPIKey AS BbSoftApiKey,
                               bbsoftAccountNo AS BbSoftAccountNo,
                               bbsoftfueltype AS BbSoftFuelType
                        FROM diesel_depots
                        WHERE DEPOTCODE = @DepotCode
                        LIMIT 1",
                            new { DepotCode = depotCode });

                        if (depotRow != null)
                        {
                            if (string.IsNullOrWhiteSpace(info.ApiKey))
                            {
                                info.ApiKey = Convert.ToString(depotRow.BbSoftApiKey ?? "").Trim();
                            }
                            if (string.IsNullOrWhiteSpace(info.AccountNo))
                            {
                                info.AccountNo = Convert.ToString(depotRow.BbSoftAccountNo ?? "").Trim();
                            }
                            // A stored value that cannot convert to an integer throws and is
                            // caught below, leaving the key and account number already copied from
                            // this row in place.
                            if (info.FuelType <= 0 && depotRow.BbSoftFuelType != null)
                            {
                                info.FuelType = Convert.ToInt32(depotRow.BbSoftFuelType);
                            }
                        }
                    }
                    catch
                    {
                        // Use request-depot values as fallback.
                    }
                }
            }

            // Fetch global default credentials from installed apiservers database (apino = 9)
            var cred = await ResolveDefaultApiCredentialsAsync();
            // Only the base URL of the defaults is used; a default key is not applied here, so a
            // depot without its own key still fails in the callers.
            info.BaseUrl = NormalizeBbsoftBaseUrl(cred.BaseUrl);

            return info;
        }

        /// <summary>
        /// Returns empty strings when there is no factory, no matching rows or a database error.
        /// The two lookups share one connection, so an error in the second keeps a base URL already
        /// found by the first.
        /// </summary>
        private async Task<(string BaseUrl, string ApiKey)> ResolveDefaultApiCredentialsAsync()
        {
            string baseUrl = "";
            string apiKey = "";

            if (_dbConnectionFactory != null)
            {
                try
                {
                    using var conn = _dbConnectionFactory.CreateConnection();
                    // The first apiservers row with apino 9 supplies the base URL, normalized the
                    // same way as URLs passed by callers.
                    var serverCfg = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT apiurl FROM apiservers WHERE apino = 9 LIMIT 1");
                    if (serverCfg != null)
                    {
                        baseUrl = NormalizeBbsoftBaseUrl(Convert.ToString(serverCfg.apiurl ?? ""));
                    }

                    // Picks one non-blank key across all depots: depots with bbsoftlink 'Y' come
                    // first, then the lowest DEPOTCODE, and a null bbsoftlink counts as 'N'.
                    var depotKey = await conn.QueryFirstOrDefaultAsync<string>(@"
                        SELECT bbsoftAPIKey
                        FROM diesel_depots
                        WHERE COALESCE(TRIM(bbsoftAPIKey), '') <> ''
                        ORDER BY (CASE WHEN COALESCE(bbsoftlink, 'N') = 'Y' THEN 0 ELSE 1 END), DEPOTCODE ASC
                        LIMIT 1");
                    if (!string.IsNullOrWhiteSpace(depotKey))
                    {
                        apiKey = depotKey.Trim();
                    }
                }
                catch
                {
                    // fallback defaults
                }
            }

            return (baseUrl, apiKey);
        }
    }
}
