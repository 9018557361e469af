/*
 * Links the local fuel-order database to the DepotFlow HTTP API: it mirrors the remote depot list
 * into a local table, submits local diesel orders as remote orders and cancels them. Each public
 * method opens its own connection from the factory, reads the base URL and bearer key through
 * GetApiCredentialsAsync, sends one request with HttpClient, and writes back to the database only
 * after a success status. Outcomes come back as DepotFlowResponse values rather than exceptions:
 * the HTTP status for API replies, 404 or 400 for local checks, and -1 when an exception is
 * caught. CancelOrderAsync depends on the remote order number or OTP that CreateOrderAsync stores
 * on the dieseltrans row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

public class DepotFlowService : IDepotFlowService
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly HttpClient _httpClient;
    private readonly ILogger<DepotFlowService> _logger;
    /// <summary>
    /// Optional dependency; the constructor default leaves it null when none is supplied.
    /// </summary>
    private readonly IApiErrorLogger? _apiErrorLogger;
    /// <summary>
    /// Supplies the fallback base URL under the key ExternalApis:DepotFlow.
    /// </summary>
    private readonly IConfiguration _configuration;

    public DepotFlowService(DbConnectionFactory dbConnectionFactory, HttpClient httpClient, ILogger<DepotFlowService> logger, IConfiguration configuration, IApiErrorLogger? apiErrorLogger = null)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _httpClient = httpClient;
        _logger = logger;
        _apiErrorLogger = apiErrorLogger;
        _configuration = configuration;
    }

    /// <summary>
    /// Reads the first apiservers row with apino 12 and returns its apiurl and apikey. If there is
    /// no row, or a column is null, the URL falls back to configuration and the key to an empty
    /// string. The caller owns the connection and disposes it.
    /// </summary>
    private async Task<(string BaseUrl, string ApiKey)> GetApiCredentialsAsync(IDbConnection connection)
    {
        var apiServer = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM apiservers WHERE apino = 12");
        // If both the column and the configuration value are null, Convert.ToString turns the null
        // into an empty string, which SyncDepotsAsync reports as 404.
        string baseUrl = Convert.ToString(apiServer?.apiurl ?? _configuration["ExternalApis:DepotFlow"]);
        string apiKey = Convert.ToString(apiServer?.apikey ?? "");
        return (baseUrl, apiKey);
    }

    #region Depot Synchronisation

    /// <summary>
    /// Fetches the depot list with a GET to {baseUrl}/depots. It expects an object whose data
    /// member is an array of {id, name} items, and replaces the contents of depotflow_depots with
    /// them.
    /// </summary>
    public async Task<DepotFlowResponse> SyncDepotsAsync()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var (baseUrl, apiKey) = await GetApiCredentialsAsync(connection);

        // Returns before any request is built, so nothing is sent and no rows change.
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return new DepotFlowResponse { StatusCode = 404, Msg = "DepotFlow API URL not configured." };
        }

        try
        {
            // TrimEnd stops a doubled slash: a base of "x/api/" gives "x/api/depots", the same as
            // "x/api".
            var requestUrl = baseUrl.TrimEnd('/') + "/depots";
            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            }

            var response = await _httpClient.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();

            // A rejected request returns the remote status and body before the delete below, so
            // the existing depots are kept.
            if (!response.IsSuccessStatusCode)
            {
                return new DepotFlowResponse { StatusCode = (int)response.StatusCode, Msg = $"API error: {response.ReasonPhrase} - {responseBody}" };
            }

            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;

            // The shape is checked before deleting, so a reply without a data array leaves the
            // table as it was.
            if (!root.TryGetProperty("data", out var dataElement) || dataElement.ValueKind != JsonValueKind.Array)
            {
                return new DepotFlowResponse { StatusCode = 400, Msg = "Invalid JSON structure returned: 'data' array missing." };
            }

            // The condition matches every row whose DepotID is above -1. Each array item is then
            // inserted with its own statement.
            await connection.ExecuteAsync("DELETE FROM depotflow_depots WHERE DepotID > -1");

            int count = 0;
            foreach (var item in dataElement.EnumerateArray())
            {
                // id must be a JSON number that fits in an int. A null name is stored as an empty
                // string.
                var depotId = item.GetProperty("id").GetInt32();
                var depotName = item.GetProperty("name").GetString() ?? "";

                var sql = "INSERT INTO depotflow_depots (DepotID, DepotName) VALUES (@DepotID, @DepotName)";
                await connection.ExecuteAsync(sql, new
                {
                    DepotID = depotId,
                    DepotName = depotName
                });
                // With a data array of 3 items the message reads "3 depots synchronised
                // successfully."
                count++;
            }

            return new DepotFlowResponse { StatusCode = 200, Msg = $"{count} depots synchronised successfully." };
        }
        catch (Exception ex)
        {
            // Network, JSON and database exceptions all end here and map to status -1 with the
            // exception message.
            _logger.LogError(ex, "Error synchronising DepotFlow depots");
            return new DepotFlowResponse { StatusCode = -1, Msg = $"Connection Error: {ex.Message}" };
        }
    }

    /// <summary>
    /// Reads only the local mirror that SyncDepotsAsync fills and makes no API call. The aliases
    /// map the columns onto the DTO's Id and Name, and an empty table yields an empty sequence.
    /// </summary>
    public async Task<IEnumerable<DepotFlowDepotDto>> GetDepotsAsync()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var sql = @"SELECT DepotID AS Id, DepotName AS Name FROM depotflow_depots ORDER BY DepotName";
        return await connection.QueryAsync<DepotFlowDepotDto>(sql);
    }

    #endregion

    #region Order Management

    /// <summary>
    /// Loads one dieseltrans order and builds a JSON body from it. It then POSTs to
    /// {baseUrl}/orders and, on success, stores the returned OTP and remote order number on the
    /// order row.
    /// </summary>
    public async Task<DepotFlowResponse> CreateOrderAsync(int orderNo)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // 1. Fetch order details using JOIN with diesel_depots to retrieve depot_id and depot_api_key
        var sql = @"
                SELECT dt.*, dd.depotflowDepot, dd.depotflowAPIKey 
                FROM dieseltrans dt
                LEFT OUTER JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                WHERE dt.ODERNO = @OrderNo";

        // Because of the LEFT JOIN, an order whose DEPOTCODE has no diesel_depots row still loads,
        // with a null depot and key. That gives depot_id 0 and falls back to the global key.
        var orderInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(sql, new { OrderNo = orderNo });

        if (orderInfo == null)
        {
            return new DepotFlowResponse { StatusCode = 404, Msg = "Order not found." };
        }

        // Get Company Name
        var companyName = await connection.QueryFirstOrDefaultAsync<string>("SELECT COMPANYNAME FROM companyinfo");
        // Used when companyinfo has no row or a null COMPANYNAME.
        companyName = companyName ?? "TalnoMex";

        var (baseUrl, globalApiKey) = await GetApiCredentialsAsync(connection);

        // Use the depot-specific key if it exists, otherwise fallback to the global API setting
        string depotApiKey = Convert.ToString(orderInfo.depotflowAPIKey) ?? "";
        // A depot key that is null, empty or whitespace means the apiservers key is sent instead.
        string apiKey = string.IsNullOrWhiteSpace(depotApiKey) ? globalApiKey : depotApiKey;

        // Null columns become defaults: depot 0, litres 0.0, registration "".
        int depotId = Convert.ToInt32(orderInfo.depotflowDepot ?? 0);
        double litres = Convert.ToDouble(orderInfo.ORDERLITER ?? 0);
        string truckReg = Convert.ToString(orderInfo.HORSEREGNO ?? "");
        string orderNoStr = orderNo.ToString();

        // The serializer's default naming keeps these property names as the JSON keys, for example
        // {"depot_id":5,...,"order_number":"1042"}. The order number is sent as a string.
        var body = new
        {
            depot_id = depotId,
            company_name = companyName,
            litres = litres,
            truck_reg = truckReg,
            order_number = orderNoStr
        };

        try
        {
            var requestUrl = baseUrl.TrimEnd('/') + "/orders";
            var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            }

            var requestJson = JsonSerializer.Serialize(body);
            request.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                string otpPin = "";
                string depotFlowOrderNo = "";
                // If the body is not JSON, or otp or order_number is not a string, the empty catch
                // keeps whatever was read so far. The update below still runs, with empty values
                // for anything not read.
                try
                {
                    using var doc = JsonDocument.Parse(responseBody);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("otp", out var otpEl)) otpPin = otpEl.GetString() ?? "";
                    if (root.TryGetProperty("order_number", out var orderNoEl)) depotFlowOrderNo = orderNoEl.GetString() ?? "";
                }
                catch { }

                // Ensure values don't exceed database column lengths (PASTELREF = 100, CRE_INVNO = 20)
                string safePastelRef = (otpPin ?? string.Empty).Trim();
                // A 120-character OTP is cut to its first 100 characters. Whitespace is trimmed
                // first, so it does not count toward the limit.
                if (safePastelRef.Length > 100)
                {
                    safePastelRef = safePastelRef.Substring(0, 100);
                }

                string safeCreInvNo = (depotFlowOrderNo ?? string.Empty).Trim();
                if (safeCreInvNo.Length > 20)
                {
                    safeCreInvNo = safeCreInvNo.Substring(0, 20);
                }

                // Stores the OTP in PASTELREF and the remote order number in CRE_INVNO.
                // CancelOrderAsync reads these two columns back to find the remote order.
                var updateSql = @"
                        UPDATE dieseltrans
                        SET PASTELREF = @PastelRef,
                            CRE_INVNO = @CreInvNo,
                            fuelonlinesystem = 'Y'
                        WHERE ODERNO = @OrderNo";

                await connection.ExecuteAsync(updateSql, new
                {
                    PastelRef = safePastelRef,
                    CreInvNo = safeCreInvNo,
                    OrderNo = orderNo
                });

                // The caller receives the trimmed and truncated values, the same ones written to
                // the row.
                return new DepotFlowResponse
                {
                    StatusCode = (int)response.StatusCode,
                    Msg = "Order sent successfully.",
                    Otp = safePastelRef,
                    OrderNumber = safeCreInvNo
                };
            }
            else
            {
                // Starts from the reason phrase. A JSON body with an error object replaces it, so
                // {"error":{"code":"E1","message":"bad"}} gives "E1 - bad". A body that is not
                // JSON replaces it with the raw text, and JSON without an error member keeps the
                // reason phrase.
                string errorMsg = response.ReasonPhrase ?? "Error";
                try
                {
                    using var doc = JsonDocument.Parse(responseBody);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("error", out var errorEl))
                    {
                        string code = errorEl.TryGetProperty("code", out var codeEl) ? codeEl.GetString() ?? "" : "";
                        string message = errorEl.TryGetProperty("message", out var msgEl) ? msgEl.GetString() ?? "" : "";
                        errorMsg = $"{code} - {message}";
                    }
                }
                catch { errorMsg = responseBody; }

                return new DepotFlowResponse { StatusCode = (int)response.StatusCode, Msg = errorMsg };
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating DepotFlow order #{OrderNo}", orderNo);
            return new DepotFlowResponse { StatusCode = -1, Msg = $"Communication Error: {ex.Message}" };
        }
    }

    /// <summary>
    /// Cancels the remote order linked to a local order with a POST to
    /// {baseUrl}/orders/{id}/cancel. On success it marks the local row as cancelled by cancelUser.
    /// </summary>
    public async Task<DepotFlowResponse> CancelOrderAsync(int orderNo, string cancelUser = "System")
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // 1. Verify local order exists
        var orderInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT CRE_INVNO, PASTELREF FROM dieseltrans WHERE ODERNO = @OrderNo",
            new { OrderNo = orderNo });

        if (orderInfo == null)
        {
            return new DepotFlowResponse { StatusCode = 404, Msg = "Order not found." };
        }

        // Prefers the remote order number in CRE_INVNO and uses the OTP in PASTELREF only when
        // that is blank.
        string depotFlowOrderNo = Convert.ToString(orderInfo.CRE_INVNO ?? "").Trim();
        if (string.IsNullOrWhiteSpace(depotFlowOrderNo))
        {
            depotFlowOrderNo = Convert.ToString(orderInfo.PASTELREF ?? "").Trim();
        }

        // Neither value is set when CreateOrderAsync never stored a successful reply. In that case
        // it returns 400 without contacting the API.
        if (string.IsNullOrWhiteSpace(depotFlowOrderNo))
        {
            return new DepotFlowResponse { StatusCode = 400, Msg = "Order has not been submitted to DepotFlow." };
        }

        var (baseUrl, apiKey) = await GetApiCredentialsAsync(connection);

        try
        {
            // The identifier goes into the path as stored, so "DF123" gives
            // {baseUrl}/orders/DF123/cancel.
            var requestUrl = baseUrl.TrimEnd('/') + "/orders/" + depotFlowOrderNo + "/cancel";
            var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            }

            var body = new { reason = "Cancelled from Fleet Management System" };
            var requestJson = JsonSerializer.Serialize(body);
            request.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // A blank cancelUser becomes "System", and longer names are cut to 10 characters:
                // "administrator" becomes "administra".
                string safeCancelBy = string.IsNullOrWhiteSpace(cancelUser) ? "System" : cancelUser.Trim();
                if (safeCancelBy.Length > 10) safeCancelBy = safeCancelBy.Substring(0, 10);

                var updateSql = @"
                        UPDATE dieseltrans
                        SET CANCELORDER = 'Y',
                            CANCELBY = @CancelBy,
                            CANCELDATE = @CancelDate,
                            CANCELTIME = @CancelTime
                        WHERE ODERNO = @OrderNo";

                // The date is stored as today at midnight. The time goes in a separate column as a
                // 24-hour local HH:mm:ss string.
                await connection.ExecuteAsync(updateSql, new
                {
                    CancelBy = safeCancelBy,
                    CancelDate = DateTime.Today,
                    CancelTime = DateTime.Now.ToString("HH:mm:ss"),
                    OrderNo = orderNo
                });

                return new DepotFlowResponse { StatusCode = 200, Msg = "Order cancelled successfully." };
            }
            else
            {
                // On a rejected request the raw response body is appended to the message and the
                // local row is left unchanged.
                return new DepotFlowResponse { StatusCode = (int)response.StatusCode, Msg = "Cancellation failed: " + responseBody };
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cancelling DepotFlow order #{OrderNo}", orderNo);
            return new DepotFlowResponse { StatusCode = -1, Msg = $"Connection Error: {ex.Message}" };
        }
    }

    #endregion
}
