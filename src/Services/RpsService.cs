/*
 * Links diesel orders kept in the dieseltrans table to the external RPS fuel service over HTTP.
 * The three methods that call the service each open their own database connection, resolve the
 * base URL, bearer key and contractor account through GetApiCredentialsAsync, send one JSON
 * request and dispose the connection in a finally block. SyncDepotsAsync replaces the local
 * RPSDepots table with the service's depot list, which GetDepotsAsync then reads without
 * contacting the service. CreateOrderAsync posts an order and writes the returned ids back to
 * dieseltrans, and CancelOrderAsync reads those stored ids to address its cancel request, so an
 * order has to be created before it can be cancelled. Non-success HTTP replies and exceptions
 * raised inside the request blocks come back as an RpsResponse with Status false and a message
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    public class RpsService : IRpsService
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Shared across calls; every request builds its own HttpRequestMessage and sets its
        /// headers there, so nothing is added to the client's default headers.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<RpsService> _logger;
        private readonly IApiErrorLogger _apiErrorLogger;
        private readonly IConfiguration _configuration;

        /// <summary>
        /// The error logger parameter is optional and defaults to null.
        /// </summary>
        public RpsService(
            DbConnectionFactory dbConnectionFactory,
            HttpClient httpClient,
            ILogger<RpsService> logger,
            IConfiguration configuration,
            IApiErrorLogger? apiErrorLogger = null)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _httpClient = httpClient;
            _logger = logger;
            _apiErrorLogger = apiErrorLogger!;
            _configuration = configuration;
        }

        /// <summary>
        /// Each value is built in layers: configuration first, then the apiservers row, then the
        /// subcontractor row when rpsSupplier is given. A later layer replaces a value only when
        /// its column is present and non-blank. If any query throws, the warning is logged and
        /// whatever was gathered up to that point is returned, so callers can receive an empty URL
        /// or key and must check for that.
        /// </summary>
        private async Task<(string BaseUrl, string ApiKey, string ContractorAccountNo)> GetApiCredentialsAsync(IDbConnection connection, string? rpsSupplier = null)
        {
            // Falls back to an empty string when the setting is absent; SyncDepotsAsync treats a
            // blank URL as not configured.
            string baseUrl = _configuration["ExternalApis:Rps"] ?? "";
            string apiKey = "";
            string contractorAccountNo = "";

            try
            {
                // Fetch API settings for Diesel RPS (apino = 10)
                var apiServer = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM apiservers WHERE apino = 10");
                if (apiServer != null)
                {
                    // Dapper's dynamic rows implement IDictionary<string, object>, which allows
                    // TryGetValue lookups that tolerate missing columns.
                    var serverDict = (IDictionary<string, object>)apiServer;
                    if (serverDict.TryGetValue("apiurl", out object? urlObj) && !string.IsNullOrWhiteSpace(urlObj?.ToString()))
                    {
                        var urlStr = urlObj.ToString()!;
                        if (!urlStr.Contains("127.0.0.1") && !urlStr.Contains("localhost"))
                            baseUrl = urlStr;
                    }
                    if (serverDict.TryGetValue("apikey", out object? keyObj) && !string.IsNullOrWhiteSpace(keyObj?.ToString()))
                    {
                        var apiKeyStr = keyObj.ToString()!.Trim();
                        // When Decrypt yields a blank result, the trimmed stored text is used as
                        // the key unchanged.
                        var decrypted = CryptoHelper.Decrypt(apiKeyStr);
                        if (!string.IsNullOrWhiteSpace(decrypted))
                            apiKey = decrypted;
                        else
                            apiKey = apiKeyStr;
                    }
                    if (serverDict.TryGetValue("apiaccount", out object? accObj) && !string.IsNullOrWhiteSpace(accObj?.ToString()))
                    {
                        var accStr = accObj.ToString()!.Trim();
                        var decrypted = CryptoHelper.Decrypt(accStr);
                        contractorAccountNo = !string.IsNullOrWhiteSpace(decrypted) ? decrypted : accStr;
                    }
                }

                // If rpsSupplier (subcontractor code) is provided, check apiserverschild for overrides
                if (!string.IsNullOrWhiteSpace(rpsSupplier))
                {
                    // The WHERE test on b.subcontractorno returns only rows that have a matching
                    // child row, despite the outer join. apiurl and apikey in this query come from
                    // apiservers, while apiaccountno comes from apiserverschild.
                    string sqlChild = @"
                        SELECT a.apiurl, a.apikey, b.apiaccountno 
                        FROM apiservers a 
                        LEFT OUTER JOIN apiserverschild b ON b.apiserverno = a.apino 
                        WHERE a.apino = 10 AND b.subcontractorno = @SubNo";
                    var childOverride = await connection.QueryFirstOrDefaultAsync<dynamic>(sqlChild, new { SubNo = rpsSupplier });
                    if (childOverride != null)
                    {
                        var childDict = (IDictionary<string, object>)childOverride;
                        if (childDict.TryGetValue("apiurl", out object? urlObj) && !string.IsNullOrWhiteSpace(urlObj?.ToString()))
                        {
                            var urlStr = urlObj.ToString()!;
                            if (!urlStr.Contains("127.0.0.1") && !urlStr.Contains("localhost"))
                                baseUrl = urlStr;
                        }
                        if (childDict.TryGetValue("apikey", out object? keyObj) && !string.IsNullOrWhiteSpace(keyObj?.ToString()))
                        {
                            var childKeyStr = keyObj.ToString()!.Trim();
                            var decryptedChildKey = CryptoHelper.Decrypt(childKeyStr);
                            apiKey = !string.IsNullOrWhiteSpace(decryptedChildKey) ? decryptedChildKey : childKeyStr;
                        }
                        // The child account number is used as stored, without Decrypt or trimming,
                        // unlike the parent apiaccount value.
                        if (childDict.TryGetValue("apiaccountno", out object? accObj) && !string.IsNullOrWhiteSpace(accObj?.ToString()))
                        {
                            contractorAccountNo = accObj.ToString()!;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error reading Diesel RPS API credentials from apiservers (apino=10).");
            }

            return (baseUrl, apiKey, contractorAccountNo);
        }

        public async Task<RpsResponse> SyncDepotsAsync()
        {
            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // Called without a supplier, so only the apiservers row and configuration are
                // applied here.
                var (baseUrl, apiKey, contractorAccountNo) = await GetApiCredentialsAsync(connection);
                if (string.IsNullOrWhiteSpace(baseUrl))
                {
                    return new RpsResponse { Status = false, Msg = "RPS API URL not configured." };
                }
                
                try
                {
                    string url = baseUrl.TrimEnd('/') + "/depots";
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    if (!string.IsNullOrWhiteSpace(apiKey))
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                    }
                    request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                    var response = await _httpClient.SendAsync(request);
                    var jsonStr = await response.Content.ReadAsStringAsync();

                    // The raw response body is put into the message so the caller can see the
                    // service's own error text.
                    if (!response.IsSuccessStatusCode)
                    {
                        return new RpsResponse { Status = false, Msg = $"API error ({response.StatusCode}): {jsonStr}" };
                    }

                    using var doc = JsonDocument.Parse(jsonStr);
                    var root = doc.RootElement;
                    // Expects a root object whose 'data' property is an array, for example
                    // {"data":[{"id":3,"name":"North"}]}. Any other shape returns failure before
                    // the table is touched.
                    if (!root.TryGetProperty("data", out var dataElem) || dataElem.ValueKind != JsonValueKind.Array)
                    {
                        return new RpsResponse { Status = false, Msg = "Invalid JSON returned: 'data' array missing." };
                    }

                    // The table is cleared before the new rows are inserted, and these statements
                    // do not run inside a transaction.
                    await connection.ExecuteAsync("DELETE FROM RPSDepots");

                    int count = 0;
                    foreach (var item in dataElem.EnumerateArray())
                    {
                        // An item without an integer 'id', or whose 'name' is not a string or
                        // null, throws here. The catch below then reports failure after the
                        // delete, leaving only the items already inserted.
                        int depotId = item.GetProperty("id").GetInt32();
                        string name = item.GetProperty("name").GetString() ?? "";

                        await connection.ExecuteAsync(
                            "INSERT INTO RPSDepots (depotid, depotname) VALUES (@depotid, @depotname)",
                            new { depotid = depotId, depotname = name });
                        count++;
                    }

                    return new RpsResponse { Status = true, Msg = $"{count} RPS depots synchronised successfully." };
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error synchronising RPS depots");
                    return new RpsResponse { Status = false, Msg = "Connection Error: " + ex.Message };
                }
            }
            finally
            {
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Reads only the local copy filled by SyncDepotsAsync, so it is empty until a sync has
        /// run. The aliases map the columns onto RpsDepotDto properties.
        /// </summary>
        public async Task<IEnumerable<RpsDepotDto>> GetDepotsAsync()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = "SELECT depotid AS DepotId, depotname AS DepotName FROM RPSDepots ORDER BY depotname";
            return await connection.QueryAsync<RpsDepotDto>(sql);
        }

        public async Task<RpsResponse> CreateOrderAsync(int orderNo)
        {
            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // Query order from dieseltrans and diesel_depots and subgeneralinfo
                string sqlOrder = @"
                SELECT dt.*, dd.RPSDepot, dd.RPSSupplier 
                FROM dieseltrans dt
                LEFT OUTER JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                LEFT OUTER JOIN subgeneralinfo s ON s.crnumber = dd.RPSSupplier
                WHERE dt.ODERNO = @OrderNo LIMIT 1";
                
                // The join to subgeneralinfo adds no selected columns. LIMIT 1 together with
                // QueryFirstOrDefault takes a single row even when the order number matches
                // several.
                var orderInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(sqlOrder, new { OrderNo = orderNo });
                if (orderInfo == null)
                {
                    return new RpsResponse { Status = false, Msg = "Order not found." };
                }

                // RPSSupplier selects the subcontractor credential override; an empty string skips
                // the child lookup in GetApiCredentialsAsync.
                string rpsSupplier = Convert.ToString(orderInfo.RPSSupplier ?? "");
                var (baseUrl, apiKey, contractorAccountNo) = await GetApiCredentialsAsync(connection, rpsSupplier);

                string accountNo = Convert.ToString(orderInfo.HORSEREGNO ?? "");
                // A missing or non-numeric RPSDepot gives depot id 0 rather than an error.
                string depotIdStr = Convert.ToString(orderInfo.RPSDepot ?? "0");
                int depotId = int.TryParse(depotIdStr, out int parsedDepot) ? parsedDepot : 0;

                // Get saved ORDERLITER (fuel litres) and multiply by 1000
                double orderLiterVal = Convert.ToDouble(orderInfo.ORDERLITER ?? 0);
                // The cast truncates toward zero: an ORDERLITER of 250.5 gives 250500, and 0.0015
                // gives 1.5, which becomes 1.
                long fuelLiters = (long)(orderLiterVal * 1000);

                // Create RPS payload
                var orderData = new
                {
                    account_number = accountNo,
                    contractor_account_number = contractorAccountNo,
                    depot_id = depotId,
                    fuel_litres = fuelLiters,
                    reference_number = orderNo.ToString()
                };

                try
                {
                    // Unlike SyncDepotsAsync, no check is made for a blank base URL. An empty URL
                    // gives the relative path "/orders", which fails in SendAsync unless the
                    // HttpClient has a base address, and that failure ends in the catch below.
                    string url = baseUrl.TrimEnd('/') + "/orders";
                    var request = new HttpRequestMessage(HttpMethod.Post, url);
                    if (!string.IsNullOrWhiteSpace(apiKey))
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                    }
                    request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    
                    var jsonPayload = JsonSerializer.Serialize(orderData);
                    request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                    var response = await _httpClient.SendAsync(request);
                    var jsonStr = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // Parse RPS ID, Order Number, and Reference Number
                        int rpsId = 0;
                        string rpsOrderNo = "";
                        string referenceNo = orderNo.ToString();
                        // Parse errors are swallowed so the order is still recorded locally.
                        // Values read before a failure are kept and the rest stay at their
                        // defaults, for example rpsId 0 and referenceNo equal to the local order
                        // number.
                        try 
                        { 
                            using var doc = JsonDocument.Parse(jsonStr); 
                            if (doc.RootElement.TryGetProperty("data", out var dataElem))
                            {
                                if (dataElem.TryGetProperty("id", out var idElem))
                                    rpsId = idElem.GetInt32();
                                if (dataElem.TryGetProperty("order_number", out var noElem))
                                    rpsOrderNo = noElem.GetString() ?? "";
                                if (dataElem.TryGetProperty("reference_number", out var refElem))
                                    referenceNo = refElem.GetString() ?? referenceNo;
                            }
                        } 
                        catch { }

                        // PASTELREF stores the provider id whenever it is positive, which
                        // CancelOrderAsync depends on. Otherwise it holds the trimmed reference
                        // number cut to 100 characters.
                        string pastelRef = rpsId > 0 ? rpsId.ToString() : (referenceNo.Trim().Length > 100 ? referenceNo.Trim().Substring(0, 100) : referenceNo.Trim());
                        // Order number first, then provider id, then empty, cut to 20 characters.
                        // For example, id 4812 with order_number "RPS-000123" gives PASTELREF
                        // "4812" and CRE_INVNO "RPS-000123". With neither value present the result
                        // is an empty string.
                        string creInvNo = !string.IsNullOrWhiteSpace(rpsOrderNo) ? rpsOrderNo.Trim() : (rpsId > 0 ? rpsId.ToString() : string.Empty);
                        if (creInvNo.Length > 20)
                        {
                            creInvNo = creInvNo.Substring(0, 20);
                        }

                        string updateSql = @"
                        UPDATE dieseltrans 
                        SET rpsid = @RpsId,
                            PASTELREF = @PastelRef, 
                            CRE_INVNO = @CreInvNo,
                            fuelonlinesystem = 'Y'
                        WHERE ODERNO = @OrderNo";
                        // An exception from this update is caught by the handler below, which
                        // returns Status false even though the POST has already succeeded.
                        await connection.ExecuteAsync(
                            updateSql,
                            new 
                            { 
                                RpsId = rpsId, 
                                PastelRef = pastelRef, 
                                CreInvNo = creInvNo, 
                                OrderNo = orderNo 
                            });

                        // OrderNumber and ReferenceNumber return the same truncated values that
                        // were just written to the database.
                        return new RpsResponse 
                        { 
                            Status = true, 
                            Msg = "Order Created Successfully!",
                            RpsId = rpsId,
                            OrderNumber = creInvNo,
                            ReferenceNumber = pastelRef
                        };
                    }
                    else
                    {
                        // Nothing is written to dieseltrans on a non-success reply, so a later
                        // cancel finds no provider id unless one was stored before.
                        return new RpsResponse { Status = false, Msg = $"RPS Order Creation Error ({response.StatusCode}): {jsonStr}" };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error creating RPS order #{OrderNo}", orderNo);
                    return new RpsResponse { Status = false, Msg = "Communication Error: " + ex.Message };
                }
            }
            finally
            {
                connection?.Dispose();
            }
        }

        public async Task<RpsResponse> CancelOrderAsync(int orderNo, string cancelUser = "System")
        {
            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // Query saved references from dieseltrans for orderNo
                var dbOrder = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT rpsid, PASTELREF, CRE_INVNO FROM dieseltrans WHERE ODERNO = @OrderNo", new { OrderNo = orderNo });
                if (dbOrder == null)
                {
                    return new RpsResponse { Status = false, Msg = "Order not found." };
                }

                int savedRpsId = 0;
                // The try guards against an rpsid value that Convert.ToInt32 cannot convert, which
                // leaves savedRpsId at 0 so the fallback columns are tried.
                try { savedRpsId = Convert.ToInt32(dbOrder.rpsid ?? 0); } catch { }
                string pastelRef = Convert.ToString(dbOrder.PASTELREF ?? "").Trim();
                string creInvNo = Convert.ToString(dbOrder.CRE_INVNO ?? "").Trim();

                // The provider order id is taken from rpsid first, then PASTELREF, then CRE_INVNO,
                // using the first positive integer. This matches CreateOrderAsync, which stores
                // the provider id in PASTELREF whenever it is positive. For example, rpsid 0,
                // PASTELREF "4812" and CRE_INVNO "ORD-77" give 4812. A PASTELREF equal to the local
                // order number is not a provider id and is skipped.
                int rpsId = savedRpsId > 0 ? savedRpsId : (int.TryParse(pastelRef, out int pRef) && pRef > 0 && pRef != orderNo ? pRef : (int.TryParse(creInvNo, out int cRef) && cRef > 0 ? cRef : 0));

                if (rpsId <= 0)
                {
                    return new RpsResponse { Status = false, Msg = "Order has not been submitted to RPS (PASTELREF / CRE_INVNO RPS ID is missing)." };
                }

                // No supplier is passed here, so the subcontractor override used by
                // CreateOrderAsync is not applied to cancellations.
                var (baseUrl, apiKey, _) = await GetApiCredentialsAsync(connection);

                try
                {
                    string url = $"{baseUrl.TrimEnd('/')}/orders/{rpsId}/cancel";
                    // PATCH is built from a string; the request has no body, and the order is
                    // identified only through the URL path.
                    var request = new HttpRequestMessage(new HttpMethod("PATCH"), url);
                    if (!string.IsNullOrWhiteSpace(apiKey))
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                    }
                    request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                    var response = await _httpClient.SendAsync(request);
                    var jsonStr = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // A blank user becomes "System", and longer names are cut to 10
                        // characters, so "  warehouse_admin " is stored as "warehouse_".
                        string cleanedCancelUser = string.IsNullOrWhiteSpace(cancelUser) ? "System" : cancelUser.Trim();
                        if (cleanedCancelUser.Length > 10)
                        {
                            cleanedCancelUser = cleanedCancelUser.Substring(0, 10);
                        }

                        // Only the cancel flags change; rpsid, PASTELREF and CRE_INVNO stay as
                        // they are, so the same order can be sent to the cancel endpoint again.
                        string updateCancelSql = @"
                        UPDATE dieseltrans 
                        SET CANCELORDER = 'Y', 
                            CANCELBY = @CancelBy, 
                            CANCELDATE = @CancelDate, 
                            CANCELTIME = @CancelTime 
                        WHERE ODERNO = @OrderNo";
                        // The date and time are read from the local clock in separate calls, and
                        // the time is stored as an HH:mm:ss string rather than a date value.
                        await connection.ExecuteAsync(
                            updateCancelSql,
                            new 
                            { 
                                CancelBy = cleanedCancelUser, 
                                CancelDate = DateTime.Today, 
                                CancelTime = DateTime.Now.ToString("HH:mm:ss"), 
                                OrderNo = orderNo 
                            });

                        return new RpsResponse { Status = true, Msg = "Canceled successfully" };
                    }
                    else
                    {
                        // The local record is left unchanged when the service refuses the cancel,
                        // and the service's reply text is passed back in the message.
                        return new RpsResponse { Status = false, Msg = $"Cancel failed ({response.StatusCode}): {jsonStr}" };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error cancelling RPS order #{OrderNo}", orderNo);
                    return new RpsResponse { Status = false, Msg = "Connection Error: " + ex.Message };
                }
            }
            finally
            {
                connection?.Dispose();
            }
        }
    }
}
