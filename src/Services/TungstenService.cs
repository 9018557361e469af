/*
 * Places, cancels and syncs fuel orders through an external HTTP API and mirrors the results in
 * the local database. The sync, create and cancel methods each open their own connection, read the
 * endpoint and credentials from an apiservers row, get a bearer token through a login call that is
 * memory-cached, and then send one request. SyncDepotsAsync upserts the returned sites into
 * tungstendepots, and GetDepotsAsync reads that table back. CreateOrderAsync stores the returned
 * cardless code in dieseltrans.PASTELREF, and CancelOrderAsync needs that value before it can
 * cancel. Errors come back as TungstenResponse values that carry a status code, instead of being
 * thrown.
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
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    public class TungstenService : ITungstenService
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Shared by all calls; every header is set on each HttpRequestMessage, so no call depends
        /// on the client's default headers.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IMemoryCache _memoryCache;
        private readonly ILogger<TungstenService> _logger;
        private readonly IApiErrorLogger? _apiErrorLogger;
        private readonly IConfiguration _configuration;

        /// <summary>
        /// The error logger parameter is optional, so this constructor also works when no such
        /// service is supplied.
        /// </summary>
        public TungstenService(
            DbConnectionFactory dbConnectionFactory,
            HttpClient httpClient,
            IMemoryCache memoryCache,
            ILogger<TungstenService> logger,
            IConfiguration configuration,
            IApiErrorLogger? apiErrorLogger = null)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _httpClient = httpClient;
            _memoryCache = memoryCache;
            _logger = logger;
            _apiErrorLogger = apiErrorLogger;
            _configuration = configuration;
        }

        /// <summary>
        /// Reads the first apiservers row with that apino. If there is no row, or its apiurl column
        /// is null, the URL comes from the ExternalApis:Tungsten configuration key, and the key,
        /// user and password fall back to empty strings.
        /// </summary>
        private async Task<(string apiUrl, string stId, string username, string password)> GetApiCredentialsAsync(System.Data.IDbConnection connection)
        {
            // Every API method calls this, and GetAccessTokenAsync calls it again, so the row is
            // read twice per outgoing request.
            var apiServer = await connection.QueryFirstOrDefaultAsync("SELECT * FROM apiservers WHERE apino = 13");
            string apiUrl = Convert.ToString(apiServer?.apiurl ?? _configuration["ExternalApis:Tungsten"]);
            string stId = Convert.ToString(apiServer?.apikey ?? "");
            string username = Convert.ToString(apiServer?.apiuser ?? "");
            string password = Convert.ToString(apiServer?.apipassword ?? "");
            return (apiUrl, stId, username, password);
        }

        /// <summary>
        /// Returns a cached token when one exists. Otherwise it posts the stored username and
        /// password to the login endpoint and caches a non-blank token. It throws on an HTTP
        /// failure or a missing token field, and the callers' catch blocks turn that into a 500
        /// response.
        /// </summary>
        private async Task<string> GetAccessTokenAsync(System.Data.IDbConnection connection)
        {
            var (apiUrl, stId, username, password) = await GetApiCredentialsAsync(connection);
            // Keying by user and key keeps tokens for different credential sets apart, e.g. user
            // "ops" with key "k1" gives TUNGSTEN_TOKEN_ops_k1.
            var cacheKey = $"TUNGSTEN_TOKEN_{username}_{stId}";
            // A cached value that is blank or whitespace counts as a miss and triggers a fresh
            // login.
            if (_memoryCache.TryGetValue(cacheKey, out string? cachedToken) && !string.IsNullOrWhiteSpace(cachedToken))
            {
                return cachedToken;
            }

            // TrimEnd stops a doubled slash, so a stored base of "host/api/" becomes
            // "host/api/Auth/GenerateToken".
            var url = apiUrl.TrimEnd('/') + "/Auth/GenerateToken";
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            // The key header is sent only when apikey is non-blank, the same rule the depot and
            // create requests use.
            if (!string.IsNullOrWhiteSpace(stId))
            {
                request.Headers.TryAddWithoutValidation("x-api-key", stId);
            }

            // System.Text.Json keeps the declared member names, so the body is
            // {"username":...,"password":...}.
            var body = new { username, password };
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Tungsten Token request failed ({response.StatusCode}): {responseContent}");
            }

            using var jsonDoc = JsonDocument.Parse(responseContent);
            var root = jsonDoc.RootElement;

            // Both "Token" and "token" are accepted, in that order. If neither exists, control
            // falls through to the throw below.
            if (root.TryGetProperty("Token", out var tokenProp) || root.TryGetProperty("token", out tokenProp))
            {
                // A null or empty token is still returned but not cached, so the next call logs in
                // again.
                var token = tokenProp.GetString() ?? "";
                if (!string.IsNullOrWhiteSpace(token))
                {
                    // Cache for 50 mins
                    _memoryCache.Set(cacheKey, token, TimeSpan.FromMinutes(50));
                }
                return token;
            }

            throw new InvalidOperationException($"Tungsten Token response did not contain 'Token': {responseContent}");
        }

        /// <summary>
        /// Fetches the vendor's site list and upserts each usable site into tungstendepots. It
        /// returns how many rows were written, or an error response.
        /// </summary>
        public async Task<TungstenResponse> SyncDepotsAsync()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // This runs outside the try, so a database failure here surfaces as an exception
            // instead of a 500 response.
            var (apiUrl, stId, _, _) = await GetApiCredentialsAsync(connection);

            try
            {
                var token = await GetAccessTokenAsync(connection);

                // The key goes both into the escaped stid query parameter and, when non-blank,
                // into the x-api-key header.
                var url = apiUrl.TrimEnd('/') + "/FuelVendor/GetFuelVendorSites?stid=" + Uri.EscapeDataString(stId);
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("Accept", "application/json");
                // Adds the "Bearer " prefix only when the token does not already carry it. The
                // create and cancel requests use the same rule.
                request.Headers.TryAddWithoutValidation("Authorization", token.StartsWith("Bearer ") ? token : "Bearer " + token);
                if (!string.IsNullOrWhiteSpace(stId))
                {
                    request.Headers.TryAddWithoutValidation("x-api-key", stId);
                }

                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    return new TungstenResponse
                    {
                        Status = false,
                        StatusCode = (int)response.StatusCode,
                        Msg = $"Tungsten API returned HTTP {(int)response.StatusCode}: {responseContent}"
                    };
                }

                // A body that is not valid JSON throws here and is reported through the catch
                // block as a 500.
                using var doc = JsonDocument.Parse(responseContent);
                JsonElement sitesArray;
                // Three shapes are accepted, checked in this order: a bare array, an object with a
                // "depots" array, or an object with a "sites" array.
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    sitesArray = doc.RootElement;
                }
                else if (doc.RootElement.TryGetProperty("depots", out var depotsProperty) && depotsProperty.ValueKind == JsonValueKind.Array)
                {
                    sitesArray = depotsProperty;
                }
                else if (doc.RootElement.TryGetProperty("sites", out var sitesProperty) && sitesProperty.ValueKind == JsonValueKind.Array)
                {
                    sitesArray = sitesProperty;
                }
                else
                {
                    // Any other JSON shape is reported as 400 without writing anything.
                    return new TungstenResponse
                    {
                        Status = false,
                        StatusCode = 400,
                        Msg = "Unexpected JSON response from Tungsten API."
                    };
                }

                int count = 0;
                foreach (var site in sitesArray.EnumerateArray())
                {
                    // The id is looked up under ID, id, then depotid. GetInt32 throws on a
                    // non-numeric value such as the string "12", which ends the whole sync with a
                    // 500 after earlier rows were already saved.
                    int depotId = 0;
                    if (site.TryGetProperty("ID", out var idProp)) depotId = idProp.GetInt32();
                    else if (site.TryGetProperty("id", out var idPropLow)) depotId = idPropLow.GetInt32();
                    else if (site.TryGetProperty("depotid", out var depotIdProp)) depotId = depotIdProp.GetInt32();

                    string depotName = "";
                    if (site.TryGetProperty("SiteName", out var nameProp)) depotName = nameProp.GetString() ?? "";
                    else if (site.TryGetProperty("name", out var nameLowProp)) depotName = nameLowProp.GetString() ?? "";
                    else if (site.TryGetProperty("depotname", out var depotNameProp)) depotName = depotNameProp.GetString() ?? "";

                    // Sites with an id of zero or less, or a blank name, are skipped and not
                    // counted.
                    if (depotId > 0 && !string.IsNullOrWhiteSpace(depotName))
                    {
                        // The upsert updates the name when the depot id already exists, so
                        // repeated syncs do not duplicate rows. Depots missing from the response
                        // are left in the table.
                        var query = @"
                            INSERT INTO tungstendepots (depotid, depotname) 
                            VALUES (@depotid, @depotname) 
                            ON DUPLICATE KEY UPDATE depotname = VALUES(depotname)";

                        // Each site is its own statement with no enclosing transaction, so a later
                        // failure does not undo earlier writes.
                        await connection.ExecuteAsync(query, new { depotid = depotId, depotname = depotName });
                        count++;
                    }
                }

                // The count is rows written, not rows received: five sites with one blank name
                // report "(4 depots)".
                return new TungstenResponse
                {
                    Status = true,
                    StatusCode = 200,
                    Msg = $"Depots retrieved and saved successfully ({count} depots)."
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error synchronising Tungsten depots");
                return new TungstenResponse
                {
                    Status = false,
                    StatusCode = 500,
                    Msg = "Error retrieving Tungsten depots: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Reads only the local table filled by SyncDepotsAsync, with aliases matching the DTO
        /// property names and rows sorted by depot name.
        /// </summary>
        public async Task<IEnumerable<TungstenDepotDto>> GetDepotsAsync()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var query = "SELECT depotid AS DepotId, depotname AS DepotName FROM tungstendepots ORDER BY depotname";
            return await connection.QueryAsync<TungstenDepotDto>(query);
        }

        /// <summary>
        /// Looks up the order, posts it to the vendor, and on success writes the returned cardless
        /// code and the order number back into dieseltrans.
        /// </summary>
        public async Task<TungstenResponse> CreateOrderAsync(int orderNo)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // The LEFT JOINs keep the order even when it has no depot mapping or controller row.
            // Those columns are then null and fall back to defaults below.
            var orderQuery = @"
                SELECT dt.*, dd.tungstenDepot, dd.tungstenSupplier, dd.tugstensupplier, we.SLNNAME 
                FROM dieseltrans dt 
                LEFT OUTER JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE 
                LEFT OUTER JOIN workemail we ON dt.controllernotification = we.SLNCODE 
                WHERE dt.ODERNO = @OrderNo LIMIT 1";

            var orderInfo = await connection.QueryFirstOrDefaultAsync(orderQuery, new { OrderNo = orderNo });
            // An unknown order number returns 404 before any credentials are read or any API call
            // is made.
            if (orderInfo == null)
            {
                return new TungstenResponse { Status = false, StatusCode = 404, Msg = "Order not found." };
            }

            var (apiUrl, stId, _, _) = await GetApiCredentialsAsync(connection);
            string registrationNo = Convert.ToString(orderInfo.HORSEREGNO ?? "");
            // The awarded-to name prefers the controller's SLNNAME, then DRIVERNUMBER, then an
            // empty string.
            string awardedToName = Convert.ToString(orderInfo.SLNNAME ?? orderInfo.DRIVERNUMBER ?? "");
            // When the depot has no mapping, SiteID is sent as an empty string.
            string siteId = Convert.ToString(orderInfo.tungstenDepot ?? "");
            // A null ORDERLITER is sent as "0". Every payload value is sent as a string.
            string quantity = Convert.ToString(orderInfo.ORDERLITER ?? "0");

            // The member names are serialized exactly as written and become the JSON field names
            // of the request.
            var tungstenPayload = new
            {
                RegisterationNo = registrationNo,
                AwardedTo = awardedToName,
                STID = stId,
                SiteID = siteId,
                Quantity = quantity
            };

            try
            {
                var token = await GetAccessTokenAsync(connection);
                var url = apiUrl.TrimEnd('/') + "/FuelOrder/CreateFuelOrder";
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.TryAddWithoutValidation("Content-Type", "application/json");
                request.Headers.TryAddWithoutValidation("Accept", "application/json");
                request.Headers.TryAddWithoutValidation("Authorization", token.StartsWith("Bearer ") ? token : "Bearer " + token);
                if (!string.IsNullOrWhiteSpace(stId))
                {
                    request.Headers.TryAddWithoutValidation("x-api-key", stId);
                }

                // StringContent sets its own application/json content type on the body.
                request.Content = new StringContent(JsonSerializer.Serialize(tungstenPayload), Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();

                // A non-2xx reply returns the vendor's status and body and leaves dieseltrans
                // unchanged.
                if (!response.IsSuccessStatusCode)
                {
                    return new TungstenResponse
                    {
                        Status = false,
                        StatusCode = (int)response.StatusCode,
                        Msg = $"Tungsten API returned HTTP {(int)response.StatusCode}: {responseContent}"
                    };
                }

                // Parse Tungsten Success Response
                string msg = "";
                string cardlessCode = "";
                // A body that cannot be parsed does not fail the order. The raw body becomes the
                // message and the cardless code stays empty.
                try
                {
                    using var resDoc = JsonDocument.Parse(responseContent);
                    var root = resDoc.RootElement;
                    if (root.TryGetProperty("Message", out var msgProp) || root.TryGetProperty("message", out msgProp))
                        msg = msgProp.GetString() ?? "";

                    if (root.TryGetProperty("CardlessCode", out var cardCodeProp) || root.TryGetProperty("cardlessCode", out cardCodeProp))
                    {
                        // A non-string code, such as the number 48213, is kept as its JSON text
                        // "48213".
                        cardlessCode = cardCodeProp.ValueKind == JsonValueKind.String ? (cardCodeProp.GetString() ?? "") : cardCodeProp.ToString();
                    }
                }
                catch
                {
                    msg = responseContent;
                }

                // Sanitize cardlessCode to prevent DB length overruns (e.g. empty or malformed)
                var sanitizedCardlessCode = (cardlessCode ?? string.Empty).Trim();
                // Trimmed codes longer than 100 characters keep only their first 100.
                if (sanitizedCardlessCode.Length > 100)
                {
                    sanitizedCardlessCode = sanitizedCardlessCode.Substring(0, 100);
                }

                // Update dieseltrans and save the order number with length capped to 20
                var saveOrderNo = orderNo.ToString();
                if (saveOrderNo.Length > 20)
                {
                    saveOrderNo = saveOrderNo.Substring(0, 20);
                }

                var updateSql = @"
                    UPDATE dieseltrans 
                    SET PASTELREF = @PastelRef, 
                        CRE_INVNO = @CreInvNo,
                        fuelonlinesystem = 'Y'
                    WHERE ODERNO = @OrderNo";

                // PASTELREF gets the code, CRE_INVNO the order number, and fuelonlinesystem is
                // flagged 'Y'. If the code was empty, PASTELREF is stored empty and
                // CancelOrderAsync will later refuse this order with 400.
                await connection.ExecuteAsync(updateSql, new
                {
                    PastelRef = sanitizedCardlessCode,
                    CreInvNo = saveOrderNo,
                    OrderNo = orderNo
                });

                // The response returns the untrimmed, untruncated cardlessCode, while the database
                // holds the sanitized copy.
                return new TungstenResponse
                {
                    Status = true,
                    StatusCode = (int)response.StatusCode,
                    Msg = string.IsNullOrWhiteSpace(msg) ? "Tungsten order placed successfully" : msg,
                    CardlessCode = cardlessCode,
                    OrderNumber = orderNo.ToString()
                };
            }
            catch (Exception ex)
            {
                // Token, HTTP and update errors all land here, with the same message prefix
                // whichever step failed.
                _logger.LogError(ex, "Error creating Tungsten order #{OrderNo}", orderNo);
                return new TungstenResponse
                {
                    Status = false,
                    StatusCode = 500,
                    Msg = "Unable to connect to Tungsten API: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Cancels an order by the cardless code stored in PASTELREF. The order is marked cancelled
        /// locally only when the vendor reports success.
        /// </summary>
        public async Task<TungstenResponse> CancelOrderAsync(int orderNo, string cancelUser = "System")
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // A missing order and a null PASTELREF both become an empty string.
            var pastelRef = await connection.QueryFirstOrDefaultAsync<string>("SELECT PASTELREF FROM dieseltrans WHERE ODERNO = @OrderNo", new { OrderNo = orderNo }) ?? "";

            // Without a stored code, it returns 400 before any credentials are read or any API
            // call is made.
            if (string.IsNullOrWhiteSpace(pastelRef))
            {
                return new TungstenResponse { Status = false, StatusCode = 400, Msg = "Order does not have a valid PASTELREF/CardlessCode to cancel." };
            }

            var (apiUrl, stId, _, _) = await GetApiCredentialsAsync(connection);

            try
            {
                var token = await GetAccessTokenAsync(connection);
                var url = apiUrl.TrimEnd('/') + "/FuelOrder/CancelFuelOrder";
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.TryAddWithoutValidation("Content-Type", "application/json");
                request.Headers.TryAddWithoutValidation("Accept", "application/json");
                request.Headers.TryAddWithoutValidation("Authorization", token.StartsWith("Bearer ") ? token : "Bearer " + token);

                object cancelPayload;
                // Numeric codes go out as JSON numbers, e.g. "48213" is sent as 48213. Any other
                // text is sent as a JSON string.
                if (long.TryParse(pastelRef, out var numericRef))
                {
                    cancelPayload = new { CardlessCode = numericRef };
                }
                else
                {
                    cancelPayload = new { CardlessCode = pastelRef };
                }

                request.Content = new StringContent(JsonSerializer.Serialize(cancelPayload), Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    return new TungstenResponse
                    {
                        Status = false,
                        StatusCode = (int)response.StatusCode,
                        Msg = $"Tungsten returned HTTP {(int)response.StatusCode}: {responseContent}"
                    };
                }

                // Success defaults to true, so a 2xx body with no Success field, or a body that
                // cannot be parsed, counts as cancelled.
                bool isSuccess = true;
                string msg = "";
                try
                {
                    using var resDoc = JsonDocument.Parse(responseContent);
                    var root = resDoc.RootElement;
                    // A Success value that is not a JSON boolean makes GetBoolean throw inside
                    // this try. That leaves isSuccess true and the raw body as the message.
                    if (root.TryGetProperty("Success", out var successProp) || root.TryGetProperty("success", out successProp))
                        isSuccess = successProp.GetBoolean();
                    if (root.TryGetProperty("Message", out var msgProp) || root.TryGetProperty("message", out msgProp))
                        msg = msgProp.GetString() ?? "";
                }
                catch
                {
                    msg = responseContent;
                }

                if (isSuccess)
                {
                    var updateSql = @"
                        UPDATE dieseltrans 
                        SET CANCELORDER = 'Y', 
                            CANCELBY = @CancelBy, 
                            CANCELDATE = @CancelDate, 
                            CANCELTIME = @CancelTime 
                        WHERE ODERNO = @OrderNo";

                    // A blank user becomes "System". Others are trimmed and cut to 10 characters,
                    // e.g. " warehouse.ops " becomes "warehouse.".
                    var cleanUser = string.IsNullOrWhiteSpace(cancelUser) ? "System" : cancelUser.Trim();
                    if (cleanUser.Length > 10) cleanUser = cleanUser.Substring(0, 10);

                    // Date and time are stored in separate columns from local server time, the
                    // time as 24-hour HH:mm:ss.
                    await connection.ExecuteAsync(updateSql, new
                    {
                        CancelBy = cleanUser,
                        CancelDate = DateTime.Today,
                        CancelTime = DateTime.Now.ToString("HH:mm:ss"),
                        OrderNo = orderNo
                    });

                    return new TungstenResponse
                    {
                        Status = true,
                        StatusCode = (int)response.StatusCode,
                        Msg = string.IsNullOrWhiteSpace(msg) ? "Tungsten order cancelled successfully" : msg
                    };
                }
                else
                {
                    // When the vendor says Success is false, the method returns 400 with the
                    // vendor's message and leaves dieseltrans unchanged.
                    return new TungstenResponse
                    {
                        Status = false,
                        StatusCode = 400,
                        Msg = msg
                    };
                }
            }
            catch (Exception ex)
            {
                // Token, HTTP and update errors all come back as a 500 with the exception message.
                _logger.LogError(ex, "Error cancelling Tungsten order #{OrderNo}", orderNo);
                return new TungstenResponse
                {
                    Status = false,
                    StatusCode = 500,
                    Msg = "Error cancelling Tungsten fuel order: " + ex.Message
                };
            }
        }
    }
}
