/*
 * Synchronises depots with the TDN HTTP API, provisions vehicles and drivers there, and places and
 * cancels diesel orders, writing the identifiers it returns back into local tables. Each public
 * method creates its own connection, reads the endpoint and credentials from the apiservers table,
 * and gets a client-credentials bearer token that is cached in memory for 50 minutes.
 * CreateOrderAsync builds an order payload from dieseltrans joined with depot, truck and driver
 * rows. When the API reports a missing vehicle or driver, ExecuteCreateOrderRequest provisions it
 * through the public provisioning methods, rereads the stored IDs and retries once. HTTP and
 * parsing failures inside each try block are logged and returned as a false result, while the
 * database reads that run before a try block can throw to the caller.
 */
using System.Data;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;

namespace Talnomex.Dashboard.Backend.Services;

public class TdnService : ITdnService
{
    /// <summary>
    /// Each public method creates and disposes its own connection from this factory. A call to
    /// ProvisionVehicleAsync or ProvisionDriverAsync made during order creation therefore opens a
    /// second connection.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;
    /// <summary>
    /// Shared by the token request and all API calls. Authorization is set on each request rather
    /// than in the client's default headers.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Holds access tokens under a key built from the client id.
    /// </summary>
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<TdnService> _logger;
    /// <summary>
    /// May be null because the constructor parameter defaults to null.
    /// </summary>
    private readonly IApiErrorLogger? _apiErrorLogger;
    /// <summary>
    /// Supplies the API URL only when the apiservers row gives none.
    /// </summary>
    private readonly IConfiguration _configuration;

    public TdnService(
        DbConnectionFactory dbConnectionFactory,
        HttpClient httpClient,
        IMemoryCache memoryCache,
        ILogger<TdnService> logger,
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
    /// Queries the apiservers row with apino 8 on every call, with no caching. Each column falls
    /// back on its own: apiurl falls back to the ExternalApis:Tdn configuration value,
    /// accesstokenurl to the API URL without a trailing slash, and the rest to empty strings.
    /// Either the row or the configuration must supply a URL, because TrimEnd is called on it.
    /// </summary>
    private async Task<(string ApiUrl, string AccessTokenUrl, string ClientId, string ClientSecret, string OrgId)> GetApiCredentialsAsync(IDbConnection connection)
    {
        var row = await connection.QueryFirstOrDefaultAsync("SELECT * FROM apiservers WHERE apino = 8");
        string apiUrl = row?.apiurl?.ToString() ?? _configuration["ExternalApis:Tdn"];
        string accessTokenUrl = row?.accesstokenurl?.ToString() ?? apiUrl.TrimEnd('/');
        // The client id comes from the apipassword column and the secret from the apikey column,
        // as named.
        string clientId = row?.apipassword?.ToString() ?? "";
        string clientSecret = row?.apikey?.ToString() ?? "";
        string orgId = row?.organisationId?.ToString() ?? "";

        return (apiUrl, accessTokenUrl, clientId, clientSecret, orgId);
    }

    /// <summary>
    /// Returns a cached token when one exists for this client id. Otherwise it posts a
    /// client_credentials form to the token endpoint and caches a non-blank result. Non-success
    /// responses and bodies without access_token throw, and callers turn these exceptions into
    /// failure results inside their own try blocks.
    /// </summary>
    private async Task<string> GetAccessTokenAsync(IDbConnection connection)
    {
        var (_, accessTokenUrl, clientId, clientSecret, _) = await GetApiCredentialsAsync(connection);

        // Including the client id in the key keeps tokens for different credential sets apart.
        string cacheKey = $"TDN_TOKEN_{clientId}";
        // A blank cached value counts as a miss. Only non-blank tokens are ever stored.
        if (_memoryCache.TryGetValue(cacheKey, out string? cachedToken) && !string.IsNullOrWhiteSpace(cachedToken))
        {
            return cachedToken;
        }

        // Compute the token URL: use the configured URL as is or append "/token" to it
        string tokenUrl = accessTokenUrl.EndsWith("/token") ? accessTokenUrl : $"{accessTokenUrl.TrimEnd('/')}/token";

        // For example, an accesstokenurl of "auth/" becomes "auth/token", while "auth/token" is
        // used unchanged.
        var request = new HttpRequestMessage(HttpMethod.Post, tokenUrl);
        var formData = new Dictionary<string, string>
        {
            { "grant_type", "client_credentials" },
            { "client_id", clientId },
            { "client_secret", clientSecret }
        };
        request.Content = new FormUrlEncodedContent(formData);

        var response = await _httpClient.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();

        // The exception message carries both the status code and the raw body, and the catching
        // caller surfaces that message.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"TDN Token request failed ({response.StatusCode}): {responseBody}");
        }

        // Parse the access_token from JSON response
        using var doc = JsonDocument.Parse(responseBody);
        if (doc.RootElement.TryGetProperty("access_token", out var tokenElem))
        {
            // A present but blank token is returned without being cached. The caller then sends
            // the header "Bearer " with nothing after it.
            string token = tokenElem.GetString() ?? "";
            if (!string.IsNullOrWhiteSpace(token))
            {
                // The lifetime is fixed. No expiry field in the response is read.
                _memoryCache.Set(cacheKey, token, TimeSpan.FromMinutes(50)); // Cache for 50 minutes
            }
            return token;
        }

        throw new InvalidOperationException("TDN Token response did not contain 'access_token'.");
    }

    /// <summary>
    /// Replaces the whole tdndepots table with the depots the API returns. The delete and all
    /// inserts share one transaction, so any exception before Commit disposes the transaction
    /// uncommitted and rolls back to the previous rows.
    /// </summary>
    public async Task<TdnResponse> SyncDepotsAsync()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        // This runs outside the try block, so a database error here propagates to the caller.
        var (apiUrl, _, _, _, _) = await GetApiCredentialsAsync(connection);

        try
        {
            string token = await GetAccessTokenAsync(connection);

            // GET /depots
            var request = new HttpRequestMessage(HttpMethod.Get, $"{apiUrl.TrimEnd('/')}/depots");
            // "Bearer " is added only when the token does not already start with it. The check is
            // case-sensitive.
            request.Headers.TryAddWithoutValidation("Authorization", token.StartsWith("Bearer ") ? token : $"Bearer {token}");

            var response = await _httpClient.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // Returns before the table is touched, so the existing depots stay in place.
                return new TdnResponse { Status = false, Msg = $"Sync Depots error ({response.StatusCode}): {responseBody}" };
            }

            // Parse depots array.
            // Depots may be returned inside a "depots" object key, or a direct array.
            using var doc = JsonDocument.Parse(responseBody);
            JsonElement depotsElem;
            // Accepts either a bare JSON array or an object with a "depots" array. Any other shape
            // returns failure before anything is deleted.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                depotsElem = doc.RootElement;
            }
            else if (doc.RootElement.TryGetProperty("depots", out var depElem) && depElem.ValueKind == JsonValueKind.Array)
            {
                depotsElem = depElem;
            }
            else
            {
                return new TdnResponse { Status = false, Msg = "Invalid JSON structure returned: array of depots missing." };
            }

            // Clear current depots table
            if (connection.State != ConnectionState.Open) connection.Open();
            // BeginTransaction needs an open connection, which is why the connection is opened
            // explicitly just above. Dapper would otherwise open and close it for each call.
            using var transaction = connection.BeginTransaction();
            // An empty depot array still clears the table and reports "0 TDN depots synchronised
            // successfully."
            await connection.ExecuteAsync("DELETE FROM tdndepots", transaction: transaction);

            int count = 0;
            foreach (var depot in depotsElem.EnumerateArray())
            {
                // Extract values allowing case or different property names
                string depotId = "";
                // The id is taken from entityId first, then id, then depotId. A depot with none of
                // these is inserted with an empty id. A numeric id makes GetString throw, which
                // fails and rolls back the whole sync.
                if (depot.TryGetProperty("entityId", out var idElem))
                {
                    depotId = idElem.GetString() ?? "";
                }
                else if (depot.TryGetProperty("id", out var idElem2))
                {
                    depotId = idElem2.GetString() ?? "";
                }
                else if (depot.TryGetProperty("depotId", out var idElem3))
                {
                    depotId = idElem3.GetString() ?? "";
                }

                string depotName = "";
                // The name is taken from name first, then depotName, and defaults to empty.
                if (depot.TryGetProperty("name", out var nameElem))
                {
                    depotName = nameElem.GetString() ?? "";
                }
                else if (depot.TryGetProperty("depotName", out var nameElem2))
                {
                    depotName = nameElem2.GetString() ?? "";
                }

                string hasStock = "N";
                if (depot.TryGetProperty("hasStock", out var stockElem))
                {
                    // JsonElement.ToString gives "True" for a JSON true, so both the boolean true
                    // and the strings "true", "Y" or "y" map to "Y". False, numbers and any other
                    // text give "N".
                    string stockVal = stockElem.ToString();
                    if (stockVal.Equals("true", StringComparison.OrdinalIgnoreCase) || stockVal.Equals("Y", StringComparison.OrdinalIgnoreCase))
                    {
                        hasStock = "Y";
                    }
                }

                // Insert depot into tdndepots
                await connection.ExecuteAsync(@"INSERT INTO tdndepots (depotid, depotname, hasStock) 
                                                VALUES (@depotid, @depotname, @hasStock)",
                    new { depotid = depotId, depotname = depotName, hasStock }, transaction);
                count++;
            }

            // Until this commit, the deleted and inserted rows are visible only inside the
            // transaction.
            transaction.Commit();
            return new TdnResponse { Status = true, Msg = $"{count} TDN depots synchronised successfully." };
        }
        catch (Exception ex)
        {
            // Any error, including the token request and an id that is not a string, ends here
            // with the message returned as a failed TdnResponse.
            _logger.LogError(ex, "Error synchronising TDN depots");
            return new TdnResponse { Status = false, Msg = "Connection Error: " + ex.Message };
        }
    }

    /// <summary>
    /// Reads only the local copy filled by SyncDepotsAsync, ordered by name, and makes no API call.
    /// The column aliases match the DTO properties. There is no try block, so database errors
    /// propagate.
    /// </summary>
    public async Task<IEnumerable<TdnDepotDto>> GetDepotsAsync()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        return await connection.QueryAsync<TdnDepotDto>(@"SELECT depotid AS DepotId, 
                                                                  depotname AS DepotName, 
                                                                  hasStock AS HasStock 
                                                           FROM tdndepots 
                                                           ORDER BY depotname");
    }

    /// <summary>
    /// Registers a vehicle with the API and stores the returned id in truckinfo.TDNvehicleId for
    /// rows with that registration. Returns true only on an HTTP success whose body has a string
    /// "id"; a missing id throws inside the try block and yields false. Success is still reported
    /// when no truckinfo row matches.
    /// </summary>
    public async Task<bool> ProvisionVehicleAsync(string regNo, string organisationId)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var (apiUrl, _, _, _, globalOrgId) = await GetApiCredentialsAsync(connection);

        // A blank organisation id is replaced by the organisationId column from apiservers.
        if (string.IsNullOrWhiteSpace(organisationId))
        {
            organisationId = globalOrgId;
        }

        try
        {
            string token = await GetAccessTokenAsync(connection);

            var request = new HttpRequestMessage(HttpMethod.Post, $"{apiUrl.TrimEnd('/')}/vehicles");
            request.Headers.TryAddWithoutValidation("Authorization", token.StartsWith("Bearer ") ? token : $"Bearer {token}");

            var body = new
            {
                organisationId = organisationId,
                registrationNo = regNo
            };

            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(responseBody);
                // GetProperty throws when "id" is absent, unlike the tolerant TryGetProperty
                // parsing used elsewhere.
                string vehicleId = doc.RootElement.GetProperty("id").GetString() ?? "";

                // Update truckinfo
                await connection.ExecuteAsync("UPDATE truckinfo SET TDNvehicleId = @VehicleId WHERE REGISTRATIONO = @RegNo",
                    new { VehicleId = vehicleId, RegNo = regNo });

                return true;
            }

            // On an HTTP failure the response body is read but neither logged nor returned. Only
            // the boolean reaches the caller.
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error provisioning TDN vehicle for reg {RegNo}", regNo);
            return false;
        }
    }

    /// <summary>
    /// Registers a driver with the API and stores the returned id in workemail.tdndriverid. The
    /// result rules match ProvisionVehicleAsync.
    /// </summary>
    public async Task<bool> ProvisionDriverAsync(string driverCode, string cellNumber, string organisationId)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var (apiUrl, _, _, _, globalOrgId) = await GetApiCredentialsAsync(connection);

        if (string.IsNullOrWhiteSpace(organisationId))
        {
            organisationId = globalOrgId;
        }

        try
        {
            string token = await GetAccessTokenAsync(connection);

            var request = new HttpRequestMessage(HttpMethod.Post, $"{apiUrl.TrimEnd('/')}/drivers");
            request.Headers.TryAddWithoutValidation("Authorization", token.StartsWith("Bearer ") ? token : $"Bearer {token}");

            // System.Text.Json keeps the anonymous property names, so the JSON fields go out
            // exactly as organisationId, employeeCode and cellnumber.
            var body = new
            {
                organisationId = organisationId,
                employeeCode = driverCode,
                cellnumber = cellNumber
            };

            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(responseBody);
                // The update matches rows where either SLNCODE or SLNNAME equals the driver code,
                // so it can touch several rows.
                string driverId = doc.RootElement.GetProperty("id").GetString() ?? "";

                // Update workemail
                await connection.ExecuteAsync("UPDATE workemail SET tdndriverid = @DriverId WHERE SLNCODE = @DriverCode OR SLNNAME = @DriverCode",
                    new { DriverId = driverId, DriverCode = driverCode });

                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error provisioning TDN driver for code {DriverCode}", driverCode);
            return false;
        }
    }

    /// <summary>
    /// Builds the order payload from the database and sends it through ExecuteCreateOrderRequest.
    /// Left joins mean a missing depot, truck or driver mapping only yields null columns, not a
    /// missing order. LIMIT 1 keeps one row if a join multiplies matches.
    /// </summary>
    public async Task<TdnResponse> CreateOrderAsync(int orderNo)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // Step 1: Load the order details from dieseltrans
        var sql = @"
                SELECT dt.*, dd.tdndepotcode, ti.TDNvehicleId, we.tdndriverid, we.cellnumber 
                FROM dieseltrans dt
                LEFT OUTER JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                LEFT OUTER JOIN truckinfo ti ON dt.HORSEREGNO = ti.REGISTRATIONO
                LEFT OUTER JOIN workemail we ON we.SLNCODE = dt.controllernotification
                WHERE dt.ODERNO = @OrderNo LIMIT 1";

        // The query and the order lookup run outside any try block, so database errors propagate.
        var orderInfo = await connection.QueryFirstOrDefaultAsync(sql, new { OrderNo = orderNo });

        if (orderInfo == null)
        {
            // Returned before credentials are read, so an unknown order costs a single query.
            return new TdnResponse { Status = false, Msg = "Order not found." };
        }

        var (apiUrl, _, _, _, globalOrgId) = await GetApiCredentialsAsync(connection);

        // Step 2: Assemble the payload
        string horseRegNo = orderInfo.HORSEREGNO?.ToString() ?? "";
        // The driver is the workemail row whose SLNCODE equals the order's controllernotification
        // value.
        string slnCode = orderInfo.controllernotification?.ToString() ?? "";
        string cellNumber = orderInfo.cellnumber?.ToString() ?? "";
        string tdnVehicleId = orderInfo.TDNvehicleId?.ToString() ?? "";
        string tdnDriverId = orderInfo.tdndriverid?.ToString() ?? "";
        string tdnDepotCode = orderInfo.tdndepotcode?.ToString() ?? "";
        // Litres are rounded up, so 120.2 becomes 121. A null ORDERLITER gives 0.
        int litersRequested = Convert.ToInt32(Math.Ceiling(Convert.ToDouble(orderInfo.ORDERLITER ?? 0)));

        // Without mapped TDN ids, the vehicle falls back to the horse registration, the driver to
        // the SLN code, and the depot to the local DEPOTCODE or "0".
        if (string.IsNullOrWhiteSpace(tdnVehicleId)) tdnVehicleId = horseRegNo;
        if (string.IsNullOrWhiteSpace(tdnDriverId)) tdnDriverId = slnCode;
        if (string.IsNullOrWhiteSpace(tdnDepotCode)) tdnDepotCode = orderInfo.DEPOTCODE?.ToString() ?? "0";

        // organisationId always comes from apiservers, and the brand, bay and otp fields are fixed
        // values.
        var payload = new
        {
            organisationId = globalOrgId,
            depotId = tdnDepotCode,
            quantity = litersRequested,
            fuelBrand = "FUEL",
            pumpingBayNumber = "",
            vehicleId = tdnVehicleId,
            driverId = tdnDriverId,
            otp = ""
        };

        // isRetry false allows one provisioning retry.
        return await ExecuteCreateOrderRequest(connection, apiUrl, orderNo, payload, horseRegNo, slnCode, cellNumber, globalOrgId, false);
    }

    /// <summary>
    /// Posts the order, and on success stores the returned identifiers on the dieseltrans row. On
    /// failure in the first attempt it looks for "Vehicle not found" or "Driver not found" in the
    /// body, a case-sensitive substring test. It provisions what is missing and calls itself once
    /// with isRetry true, so recursion never goes deeper than one level.
    /// </summary>
    private async Task<TdnResponse> ExecuteCreateOrderRequest(IDbConnection connection, string apiUrl, int orderNo, object payload, string horseRegNo, string slnCode, string cellNumber, string globalOrgId, bool isRetry)
    {
        try
        {
            string token = await GetAccessTokenAsync(connection);

            var request = new HttpRequestMessage(HttpMethod.Post, $"{apiUrl.TrimEnd('/')}/orders");
            request.Headers.TryAddWithoutValidation("Authorization", token.StartsWith("Bearer ") ? token : $"Bearer {token}");

            string jsonPayload = JsonSerializer.Serialize(payload);
            request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // Success! Extract orderId, orderNumber, otp
                string orderId = "";
                string orderNumber = "";
                string otp = "";

                // A body that is not JSON is ignored here. The three values then stay empty, yet
                // the row is still updated and success is reported.
                try
                {
                    using var doc = JsonDocument.Parse(responseBody);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("orderId", out var orderIdElem)) orderId = orderIdElem.GetString() ?? "";
                    if (root.TryGetProperty("orderNumber", out var orderNumElem)) orderNumber = orderNumElem.GetString() ?? "";
                    if (root.TryGetProperty("otp", out var otpElem)) otp = otpElem.GetString() ?? "";
                }
                catch { }

                // Update dieseltrans
                string sqlUpdate = @"
                        UPDATE dieseltrans 
                        SET CRE_INVNO = @CreInvNo, 
                            tdnotp = @TdnOtp, 
                            PASTELREF = @PastelRef, 
                            tdnorderid = @TdnOrderId 
                        WHERE ODERNO = @OrderNo";

                // The order number is written to both CRE_INVNO and PASTELREF. The tdnorderid
                // stored here is what CancelOrderAsync later uses.
                await connection.ExecuteAsync(sqlUpdate, new
                {
                    CreInvNo = orderNumber,
                    TdnOtp = otp,
                    PastelRef = orderNumber,
                    TdnOrderId = orderId,
                    OrderNo = orderNo
                });

                return new TdnResponse
                {
                    Status = true,
                    Msg = "Diesel order placed successfully at TDN",
                    OrderId = orderId,
                    OrderNumber = orderNumber,
                    Otp = otp
                };
            }
            else if (!isRetry)
            {
                // Did not succeed. Attempt auto-provision if the response body indicates missing vehicle or driver!
                bool provisioned = false;

                // The vehicle and driver checks are independent, so both can run for one response.
                // Success of either one is enough to retry.
                if (responseBody.Contains("Vehicle not found") && !string.IsNullOrWhiteSpace(horseRegNo))
                {
                    _logger.LogInformation("Auto-provisioning TDN vehicle for reg {RegNo}", horseRegNo);
                    if (await ProvisionVehicleAsync(horseRegNo, globalOrgId))
                    {
                        provisioned = true;
                    }
                }

                if (responseBody.Contains("Driver not found") && !string.IsNullOrWhiteSpace(slnCode))
                {
                    _logger.LogInformation("Auto-provisioning TDN driver for code {DriverCode}", slnCode);
                    if (await ProvisionDriverAsync(slnCode, cellNumber, globalOrgId))
                    {
                        provisioned = true;
                    }
                }

                // When no marker is found or every provisioning call fails, control falls through
                // to the error response carrying the original body.
                if (provisioned)
                {
                    // Fetch updated identifiers from DB and retry CreateOrder once
                    string tdnVehicleId = await connection.QueryFirstOrDefaultAsync<string>("SELECT TDNvehicleId FROM truckinfo WHERE REGISTRATIONO = @RegNo", new { RegNo = horseRegNo }) ?? horseRegNo;
                    string tdnDriverId = await connection.QueryFirstOrDefaultAsync<string>("SELECT tdndriverid FROM workemail WHERE SLNCODE = @SlnCode", new { SlnCode = slnCode }) ?? slnCode;

                    // The original payload is typed as object, so depotId and quantity are copied
                    // by reflection. Those property names must exist on it, or the null-forgiving
                    // GetProperty result throws into the catch.
                    var updatedPayload = new
                    {
                        organisationId = globalOrgId,
                        depotId = payload.GetType().GetProperty("depotId")!.GetValue(payload),
                        quantity = payload.GetType().GetProperty("quantity")!.GetValue(payload),
                        fuelBrand = "FUEL",
                        pumpingBayNumber = "",
                        vehicleId = tdnVehicleId,
                        driverId = tdnDriverId,
                        otp = ""
                    };

                    // Passing true makes a second failure return the error instead of provisioning
                    // again.
                    return await ExecuteCreateOrderRequest(connection, apiUrl, orderNo, updatedPayload, horseRegNo, slnCode, cellNumber, globalOrgId, true);
                }
            }

            return new TdnResponse
            {
                Status = false,
                Msg = $"TDN Order error ({response.StatusCode}): {responseBody}"
            };
        }
        catch (Exception ex)
        {
            // Token failures and reflection errors also land here.
            _logger.LogError(ex, "Error creating TDN order #{OrderNo}", orderNo);
            return new TdnResponse { Status = false, Msg = "Communication Error: " + ex.Message };
        }
    }

    /// <summary>
    /// Cancels the order at the API using its stored TDN id, then marks the dieseltrans row as
    /// cancelled. The row is updated only after the API reports success.
    /// </summary>
    public async Task<TdnResponse> CancelOrderAsync(int orderNo, string cancelUser = "System")
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // SELECT tdnorderid
        var row = await connection.QueryFirstOrDefaultAsync("SELECT tdnorderid, CRE_INVNO FROM dieseltrans WHERE ODERNO = @OrderNo", new { OrderNo = orderNo });

        if (row == null)
        {
            return new TdnResponse { Status = false, Msg = "Order not found." };
        }

        // The ?? fallback applies only to database nulls. A null tdnorderid with CRE_INVNO "A1"
        // cancels order "A1", but an empty tdnorderid does not fall back and is rejected as not
        // submitted.
        string tdnOrderId = Convert.ToString(row.tdnorderid ?? row.CRE_INVNO ?? "").Trim();

        if (string.IsNullOrWhiteSpace(tdnOrderId))
        {
            return new TdnResponse { Status = false, Msg = "Order has not been submitted to TDN (tdnorderid missing)." };
        }

        // Credentials are read only once a usable id exists.
        var (apiUrl, _, _, _, _) = await GetApiCredentialsAsync(connection);

        try
        {
            string token = await GetAccessTokenAsync(connection);
            // The id is placed directly into the path, for example orders/A1/cancel.
            string url = $"{apiUrl.TrimEnd('/')}/orders/{tdnOrderId}/cancel";

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.TryAddWithoutValidation("Authorization", token.StartsWith("Bearer ") ? token : $"Bearer {token}");

            // Request body is optional. Passing empty JSON.
            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // Update dieseltrans cancel parameters
                string sqlUpdate = @"
                        UPDATE dieseltrans 
                        SET CANCELORDER = 'Y', 
                            CANCELBY = @CancelBy, 
                            CANCELDATE = @CancelDate, 
                            CANCELTIME = @CancelTime 
                        WHERE ODERNO = @OrderNo";

                // The date is stored as today's date, and the time as a 24-hour local string such
                // as "14:05:09".
                await connection.ExecuteAsync(sqlUpdate, new
                {
                    CancelBy = cancelUser,
                    CancelDate = DateTime.Today,
                    CancelTime = DateTime.Now.ToString("HH:mm:ss"),
                    OrderNo = orderNo
                });

                return new TdnResponse { Status = true, Msg = "Order cancelled successfully at TDN." };
            }
            else
            {
                // On failure the dieseltrans row is left unchanged, and the status code and body
                // are returned.
                return new TdnResponse { Status = false, Msg = $"TDN Cancel failed ({response.StatusCode}): {responseBody}" };
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cancelling TDN order #{OrderNo}", orderNo);
            return new TdnResponse { Status = false, Msg = "Connection Error: " + ex.Message };
        }
    }
}
