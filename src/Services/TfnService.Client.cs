using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// The TFN calls the other pieces of the service build on: the base address, the login, orders,
/// depots, drivers and vehicles.
/// </summary>
public partial class TfnService
{
    private const string LiveBaseUrl = "https://api.tfn.co.za";

    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<TfnService>? _logger;
    private readonly DbConnectionFactory? _dbConnectionFactory;

    public TfnService(HttpClient httpClient, IConfiguration configuration, ILogger<TfnService>? logger = null, DbConnectionFactory? dbConnectionFactory = null)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        _logger = logger;
        _dbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// "LIVE", "TEST", "QA" or a blank value mean TFN's own address, which the setting
    /// ExternalApis:Tfn holds; any absolute http(s) address, such as the url stored with a login,
    /// is used as it is, except TFN's own address, which also goes through the setting.
    /// </summary>
    private string GetBaseUrl(string environment)
    {
        var configured = (_configuration["ExternalApis:Tfn"] ?? LiveBaseUrl).Trim().TrimEnd('/');
        var env = (environment ?? string.Empty).Trim().TrimEnd('/');
        if (!Uri.TryCreate(env, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return configured;
        return string.Equals(env, LiveBaseUrl, StringComparison.OrdinalIgnoreCase) ? configured : env;
    }

    /// <summary>
    /// True for hosts inside the machine or the private network: localhost, loopback, unspecified,
    /// private, link-local and unique-local addresses.
    /// </summary>
    public static bool IsDisallowedInternalHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return true;
        var h = host.Trim().TrimEnd('.').Trim('[', ']');
        if (h.Equals("localhost", StringComparison.OrdinalIgnoreCase) || h.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
            return true;
        if (!IPAddress.TryParse(h, out var ip)) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) return true;
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal;
        var b = ip.GetAddressBytes();
        return b[0] == 10 || b[0] == 0 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }

    /// <summary>
    /// OAuth password login at {base}/api/token. A token is kept per address, login and customer until
    /// a minute before it expires; a refused login or an error gives null.
    /// </summary>
    public async Task<TfnTokenResponse> GetAccessTokenAsync(string environment, string username, string password, string? customerNumber = null)
    {
        var baseUrl = GetBaseUrl(environment);
        var cacheKey = $"{baseUrl}|{username}|{(password ?? string.Empty).GetHashCode()}|{customerNumber}";
        if (_tokenCache.TryGetValue(cacheKey, out var cached) && cached.Expiry > DateTime.UtcNow.AddMinutes(1))
        {
            return new TfnTokenResponse { AccessToken = cached.Token, ExpiresIn = (int)(cached.Expiry - DateTime.UtcNow).TotalSeconds };
        }

        try
        {
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = username ?? string.Empty,
                ["password"] = password ?? string.Empty
            };
            if (!string.IsNullOrWhiteSpace(customerNumber)) form["customerNumber"] = customerNumber.Trim();

            using var response = await _httpClient.PostAsync($"{baseUrl}/api/token", new FormUrlEncodedContent(form));
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("TFN login failed for {User} ({StatusCode}): {Body}", username, response.StatusCode, body);
                return null;
            }

            var token = JsonSerializer.Deserialize<TfnTokenResponse>(body);
            if (token == null || string.IsNullOrWhiteSpace(token.AccessToken)) return null;
            _tokenCache[cacheKey] = (token.AccessToken, DateTime.UtcNow.AddSeconds(token.ExpiresIn > 0 ? token.ExpiresIn : 3600));
            return token;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Exception requesting a TFN access token for {User}", username);
            return null;
        }
    }

    /// <summary>
    /// Login with the stored TFN API user (apiservers row 1), for calls that carry no credentials.
    /// </summary>
    private async Task<TfnTokenResponse> GetAccessTokenAsync(string environment)
    {
        if (_dbConnectionFactory == null) return null;
        using var conn = _dbConnectionFactory.CreateConnection();
        var server = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT apiuser, apipassword, apiaccount FROM apiservers WHERE apino = 1 LIMIT 1");
        return await GetAccessTokenAsync(environment, Convert.ToString(server?.apiuser ?? "").Trim(), Convert.ToString(server?.apipassword ?? "").Trim(), Convert.ToString(server?.apiaccount ?? "").Trim());
    }

    /// <summary>
    /// TFN numbers sub-accounts "master/child", e.g. "01/6454". When a login is not linked to the
    /// full number, the child part alone is tried; a number without "/" has no other form.
    /// </summary>
    private static string? GetAlternateCustomerNumber(string customerNumber)
    {
        var full = (customerNumber ?? string.Empty).Trim();
        if (!full.Contains('/')) return null;
        return full.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
    }

    private List<string> ExtractRawOrderQueryElements(string json) => ExtractRawOfflineGoodsCheckElements(json);

    private List<string> ExtractRawStockCheckElements(string json) => ExtractRawOfflineGoodsCheckElements(json);

    /// <summary>
    /// Logs in and sends one request; Response is null when no token could be had.
    /// </summary>
    private async Task<(HttpResponseMessage? Response, string Body)> SendAuthorizedAsync(
        HttpMethod method, string environment, string username, string password, string customerNumber, string pathAndQuery, object? jsonBody = null)
    {
        var tokenResult = await GetAccessTokenAsync(environment, username, password, customerNumber);
        if (tokenResult == null || string.IsNullOrWhiteSpace(tokenResult.AccessToken)) return (null, string.Empty);

        using var request = new HttpRequestMessage(method, $"{GetBaseUrl(environment)}{pathAndQuery}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult.AccessToken);
        if (jsonBody != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(jsonBody), Encoding.UTF8, "application/json");
        }
        var response = await _httpClient.SendAsync(request);
        return (response, await response.Content.ReadAsStringAsync());
    }

    private static string OrderPath(string orderNumber, string customerNumber, string apiVersion = "3")
        => $"/api/Orders/{Uri.EscapeDataString((orderNumber ?? string.Empty).Trim())}?customerNumber={Uri.EscapeDataString(customerNumber ?? string.Empty)}&api-version={Uri.EscapeDataString(apiVersion)}";

    public Task<TfnPushOrderResult> CreateOrderAsync(string environment, string username, string password, string customerNumber, TfnOrderSerializable order)
        => PushOrderAndLoadAsync(order, environment, username, password, customerNumber);

    /// <summary>
    /// Sends the whole order back under its TFN number. A reply whose validation result is
    /// "Failed" counts as a failure, as a refused request does.
    /// </summary>
    public async Task<TfnPushOrderResult> UpdateOrderAsync(string environment, string username, string password, string customerNumber, string orderNumber, TfnOrderSerializable order)
    {
        try
        {
            var (response, body) = await SendAuthorizedAsync(HttpMethod.Put, environment, username, password, customerNumber, OrderPath(orderNumber, customerNumber), order);
            if (response == null) return new TfnPushOrderResult { Success = false, StatusCode = 401, Message = "Failed to obtain TFN OAuth Bearer access token." };
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    return new TfnPushOrderResult { Success = false, StatusCode = (int)response.StatusCode, ValidationResult = "HTTP_ERROR", Message = ExtractTfnErrorMessage(body, (int)response.StatusCode, response.ReasonPhrase), RawResponse = body };
                }

                TfnOrderProcessingResult? parsed = null;
                try { parsed = JsonSerializer.Deserialize<TfnOrderProcessingResult>(body); } catch { }
                bool ok = !string.Equals(parsed?.ValidationResult, "Failed", StringComparison.OrdinalIgnoreCase);
                return new TfnPushOrderResult
                {
                    Success = ok,
                    StatusCode = (int)response.StatusCode,
                    OrderNumber = !string.IsNullOrWhiteSpace(parsed?.Order?.OrderNumber) ? parsed!.Order!.OrderNumber : orderNumber,
                    VirtualCardNumber = parsed?.Order?.Entries?.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.CurrentVirtualCardNumber))?.CurrentVirtualCardNumber ?? string.Empty,
                    ValidationResult = parsed?.ValidationResult ?? "Successful",
                    Message = !string.IsNullOrWhiteSpace(parsed?.Message) ? parsed!.Message : (ok ? $"TFN order {orderNumber} updated." : ExtractTfnErrorMessage(body, (int)response.StatusCode, response.ReasonPhrase)),
                    RawResponse = body
                };
            }
        }
        catch (Exception ex)
        {
            return new TfnPushOrderResult { Success = false, StatusCode = 500, ValidationResult = "EXCEPTION", Message = ex.Message, RawResponse = ex.ToString() };
        }
    }

    public async Task<TfnPushOrderResult> DeleteOrderAsync(string environment, string username, string password, string customerNumber, string orderNumber)
    {
        try
        {
            var (response, body) = await SendAuthorizedAsync(HttpMethod.Delete, environment, username, password, customerNumber, OrderPath(orderNumber, customerNumber));
            if (response == null) return new TfnPushOrderResult { Success = false, StatusCode = 401, Message = "Failed to obtain TFN OAuth Bearer access token." };
            using (response)
            {
                return new TfnPushOrderResult
                {
                    Success = response.IsSuccessStatusCode,
                    StatusCode = (int)response.StatusCode,
                    OrderNumber = orderNumber,
                    ValidationResult = response.IsSuccessStatusCode ? "Successful" : "HTTP_ERROR",
                    Message = response.IsSuccessStatusCode ? $"TFN order {orderNumber} deleted." : ExtractTfnErrorMessage(body, (int)response.StatusCode, response.ReasonPhrase),
                    RawResponse = body
                };
            }
        }
        catch (Exception ex)
        {
            return new TfnPushOrderResult { Success = false, StatusCode = 500, ValidationResult = "EXCEPTION", Message = ex.Message, RawResponse = ex.ToString() };
        }
    }

    public async Task<TfnOrderSerializable?> GetOrderAsync(string environment, string username, string password, string customerNumber, string orderNumber, string apiVersion = "3")
        => (await GetOrderDetailsAsync(environment, username, password, customerNumber, orderNumber, apiVersion))?.Order;

    public async Task<TfnGetOrderResult?> GetOrderDetailsAsync(string environment, string username, string password, string customerNumber, string orderNumber, string apiVersion = "3")
    {
        try
        {
            var (response, body) = await SendAuthorizedAsync(HttpMethod.Get, environment, username, password, customerNumber, OrderPath(orderNumber, customerNumber, string.IsNullOrWhiteSpace(apiVersion) ? "3" : apiVersion.Trim()));
            if (response == null) return new TfnGetOrderResult { Success = false, StatusCode = 401, Message = "Failed to obtain TFN OAuth Bearer access token." };
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    return new TfnGetOrderResult { Success = false, StatusCode = (int)response.StatusCode, Message = ExtractTfnErrorMessage(body, (int)response.StatusCode, response.ReasonPhrase), RawJson = body };
                }
                var order = JsonSerializer.Deserialize<TfnOrderSerializable>(body);
                return new TfnGetOrderResult
                {
                    Success = order != null,
                    StatusCode = (int)response.StatusCode,
                    Message = order != null ? $"TFN order {orderNumber} retrieved." : "TFN returned no order.",
                    Order = order,
                    RawJson = body
                };
            }
        }
        catch (Exception ex)
        {
            return new TfnGetOrderResult { Success = false, StatusCode = 500, Message = "Exception reading TFN order: " + ex.Message, RawJson = ex.ToString() };
        }
    }

    public async Task<TfnTransactionDetailsDto?> GetTransactionByIdAsync(string environment, string username, string password, string customerNumber, string transactionId)
    {
        var details = await GetTransactionDetailsAsync(environment, username, password, transactionId);
        return details.Success ? details.TransactionData.FirstOrDefault() : null;
    }

    /// <summary>
    /// Reads a list from TFN; a failed login, a refused request or an unreadable body gives an
    /// empty list.
    /// </summary>
    private async Task<List<T>> GetListAsync<T>(string environment, string username, string password, string customerNumber, string path)
    {
        try
        {
            var (response, body) = await SendAuthorizedAsync(HttpMethod.Get, environment, username, password, customerNumber,
                $"{path}?customerNumber={Uri.EscapeDataString(customerNumber ?? string.Empty)}&api-version=3");
            if (response == null) return new List<T>();
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    _logger?.LogWarning("TFN GET {Path} failed ({StatusCode}): {Body}", path, response.StatusCode, body);
                    return new List<T>();
                }
                return JsonSerializer.Deserialize<List<T>>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<T>();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Exception calling TFN GET {Path}", path);
            return new List<T>();
        }
    }

    public Task<List<TfnDepotDto>> GetDepotsAsync(string environment, string username, string password, string customerNumber)
        => GetListAsync<TfnDepotDto>(environment, username, password, customerNumber, "/api/Depots");

    public Task<List<TfnDriverDto>> GetDriversAsync(string environment, string username, string password, string customerNumber)
        => GetListAsync<TfnDriverDto>(environment, username, password, customerNumber, "/api/Drivers");

    public Task<List<TfnVehicleDto>> GetVehiclesAsync(string environment, string username, string password, string customerNumber)
        => GetListAsync<TfnVehicleDto>(environment, username, password, customerNumber, "/api/Vehicle");

    /// <summary>
    /// Registers a driver on the account and returns the driver as TFN stored it, or null.
    /// </summary>
    public async Task<TfnDriverDto?> AddDriverAsync(string environment, string username, string password,
        string customerNumber, string name, string surname, string cellphone)
    {
        try
        {
            var (response, body) = await SendAuthorizedAsync(HttpMethod.Post, environment, username, password, customerNumber,
                $"/api/Drivers?customerNumber={Uri.EscapeDataString(customerNumber ?? string.Empty)}&name={Uri.EscapeDataString(name ?? string.Empty)}&surname={Uri.EscapeDataString(surname ?? string.Empty)}&cellphone={Uri.EscapeDataString(cellphone ?? string.Empty)}&api-version=3");
            if (response == null) return null;
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    _logger?.LogWarning("TFN POST /api/Drivers failed for {Cell} ({StatusCode}): {Body}", cellphone, response.StatusCode, body);
                    return null;
                }
                return JsonSerializer.Deserialize<TfnDriverDto>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Exception calling TFN POST /api/Drivers for {Cell}", cellphone);
            return null;
        }
    }

    /// <summary>
    /// Registers a vehicle by its registration, sent without spaces and upper-cased as the update
    /// does; the fleet number is sent only when given.
    /// </summary>
    public async Task<bool> AddVehicleAsync(string environment, string username, string password, string customerNumber, string registration, string? fleetNumber = null, int tankSize = 500)
    {
        string cleanReg = (registration ?? "").Replace(" ", "").Trim().ToUpper();
        if (string.IsNullOrWhiteSpace(cleanReg)) return false;
        try
        {
            string path = $"/api/Vehicle?customerNumber={Uri.EscapeDataString(customerNumber ?? string.Empty)}&registration={Uri.EscapeDataString(cleanReg)}&tankSize={tankSize}&api-version=3";
            if (!string.IsNullOrWhiteSpace(fleetNumber)) path += "&fleetNumber=" + Uri.EscapeDataString(fleetNumber.Trim());
            var (response, body) = await SendAuthorizedAsync(HttpMethod.Post, environment, username, password, customerNumber, path);
            if (response == null) return false;
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    _logger?.LogWarning("TFN POST /api/Vehicle failed for {Reg} ({StatusCode}): {Body}", cleanReg, response.StatusCode, body);
                }
                return response.IsSuccessStatusCode;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Exception calling TFN POST /api/Vehicle for {Reg}", cleanReg);
            return false;
        }
    }
}
