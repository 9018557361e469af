/*
 * Calls an external order, depot, product and invoice HTTP API and turns its JSON replies into
 * result objects. Each call resolves a base URL from configuration by environment string, appends
 * a fixed path and sends through one shared static HttpClient. Create, update and cancel set the
 * Action field on the caller's request and share one POST routine, which maps HTTP failures,
 * missing bodies and exceptions to a result with Status "F". The read calls return null or an
 * empty list on failure, so callers cannot tell a failed call from an empty answer.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Wrapper for Melnezo products API responses.
    /// </summary>
    public class MelnezoProductsResponseWrapper
    {
        /// <summary>
        /// The JSON key is lowercase while the product fields are PascalCase; default
        /// System.Text.Json matching is case-sensitive, so each name must match the reply exactly.
        /// </summary>
        [JsonPropertyName("products")]
        public List<MelnezoProductDto>? Products { get; set; }
    }

    /// <summary>
    /// DTO for a single product from Melnezo API.
    /// </summary>
    public class MelnezoProductDto
    {
        /// <summary>
        /// The empty default means a field absent from the JSON still gives non-null text.
        /// </summary>
        [JsonPropertyName("ProductCode")]
        public string ProductCode { get; set; } = "";

        [JsonPropertyName("ProductDescription")]
        public string ProductDescription { get; set; } = "";
    }

    public class MelnezoService : IMelnezoService
    {
        /// <summary>
        /// Static, so every instance and call share one connection pool; per-call headers therefore
        /// go on each HttpRequestMessage rather than on this client.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly IApiErrorLogger? _apiErrorLogger;
        private readonly IConfiguration? _configuration;


        /// <summary>
        /// Both arguments are optional; with no configuration the base URL is "", so the Order URL
        /// becomes the relative "/app/datacol/MelneZo/Order", the client throws for lack of a
        /// BaseAddress, and the catch returns ErrorCode "EX".
        /// </summary>
        public MelnezoService(IApiErrorLogger? apiErrorLogger = null, IConfiguration? configuration = null)
        {
            _apiErrorLogger = apiErrorLogger;
            _configuration = configuration;
        }

        private string GetBaseUrl(string environment)
        {
            // Only "TEST", in any casing, picks the test key; "LIVE", null or any other value
            // picks the live key, and a missing key gives "".
            return environment?.Equals("TEST", StringComparison.OrdinalIgnoreCase) == true ? _configuration?["ExternalApis:MelnezoTest"] ?? "" : _configuration?["ExternalApis:Melnezo"] ?? "";
        }

        // Standard Melnezo error codes mapping
        internal static readonly Dictionary<string, string> ErrorCodeMessages = new Dictionary<string, string>
        {
            { "01", "Invalid Token" },
            { "02", "Customer not linked to Depot with discount" },
            { "03", "Update order: order does not exist" },
            { "04", "Duplicate order create" },
            { "05", "Unable to cancel order. Order not in correct state" },
            { "06", "Product not active for customer at the depot" },
            { "07", "Update of order failed. Order not in correct state" },
            { "99", "Unknown Action" }
        };

        // ==========================================
        // 1. Create / Update / Cancel Order
        // ==========================================
        public async Task<MelnezoOrderResult> CreateOrderAsync(MelnezoOrderRequestDto request, string environment = "LIVE")
        {
            // Mutates the caller's object, so a DTO reused for a later call keeps this action
            // until another method overwrites it.
            request.Action = "CREATE";
            return await ExecuteOrderActionAsync(request, environment);
        }

        public async Task<MelnezoOrderResult> UpdateOrderAsync(MelnezoOrderRequestDto request, string environment = "LIVE")
        {
            request.Action = "UPDATE";
            return await ExecuteOrderActionAsync(request, environment);
        }

        public async Task<MelnezoOrderResult> CancelOrderAsync(MelnezoOrderRequestDto request, string environment = "LIVE")
        {
            request.Action = "CANCEL";
            return await ExecuteOrderActionAsync(request, environment);
        }

        private async Task<MelnezoOrderResult> ExecuteOrderActionAsync(MelnezoOrderRequestDto request, string environment)
        {
            var baseUrl = GetBaseUrl(environment);
            var url = $"{baseUrl}/app/datacol/MelneZo/Order";
            // The order is nested in a wrapper before serialising, so the payload carries it under
            // the wrapper's Order member.
            var wrapper = new MelnezoOrderRequestWrapper { Order = request };
            var jsonPayload = JsonSerializer.Serialize(wrapper);

            try
            {
                var content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(url, content);
                
                // The body is read before the status check so the server's error text can go into
                // the failure message.
                var rawResponseString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Here the error code is the numeric HTTP status, e.g. a 404 gives ErrorCode
                    // "404" and ErrorMessage "HTTP NotFound: " followed by the body.
                    return new MelnezoOrderResult
                    {
                        Status = "F",
                        ErrorCode = ((int)response.StatusCode).ToString(),
                        ErrorMessage = $"HTTP {response.StatusCode}: {rawResponseString}"
                    };
                }

                // A body of "null" deserialises to null, while an empty or malformed body throws
                // JsonException and ends in the "EX" result below.
                var responseWrapper = JsonSerializer.Deserialize<MelnezoOrderResponseWrapper>(rawResponseString);
                // A missing wrapper or Order becomes code "99", which the lookup below turns into
                // the message "Unknown Action".
                var result = responseWrapper?.Order ?? new MelnezoOrderResult { Status = "F", ErrorCode = "99" };
                
                // Populate the friendly error message based on the code
                if (!string.IsNullOrEmpty(result.ErrorCode) && ErrorCodeMessages.TryGetValue(result.ErrorCode, out var friendlyError))
                {
                    // A code found in the table overwrites whatever message the server sent; codes
                    // not in the table keep the server's message.
                    result.ErrorMessage = friendlyError;
                }
                
                return result;
            }
            catch (Exception ex)
            {
                // Covers timeouts, invalid URLs, header errors and malformed JSON alike, keeping
                // only the exception message.
                return new MelnezoOrderResult
                {
                    Status = "F",
                    ErrorCode = "EX",
                    ErrorMessage = "Melnezo Order Exception: " + ex.Message
                };
            }
        }

        // ==========================================
        // 2. Get Order Status
        // ==========================================
        public async Task<MelnezoOrderStatusResult?> GetOrderStatusAsync(string custOrderRef, string token, string environment = "LIVE")
        {
            var baseUrl = GetBaseUrl(environment);
            var url = $"{baseUrl}/app/datacol/MelneZo/OrderStatus";
            var wrapper = new MelnezoOrderStatusRequestWrapper
            {
                Order = new MelnezoOrderStatusQueryDto
                {
                    CustOrderRef = custOrderRef,
                    Token = token
                }
            };

            var jsonPayload = JsonSerializer.Serialize(wrapper);

            try
            {
                var content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(url, content);
                
                var rawResponseString = await response.Content.ReadAsStringAsync();

                // A failed status gives the same null as an exception or a missing Order, and the
                // body read above is discarded.
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var responseWrapper = JsonSerializer.Deserialize<MelnezoOrderStatusResponseWrapper>(rawResponseString);
                // Null also when the reply parses but has no Order member.
                return responseWrapper?.Order;
            }
            catch
            {
                return null;
            }
        }

        // ==========================================
        // 3. Get Depots
        // ==========================================
        public async Task<List<MelnezoDepotDto>> GetDepotsAsync(string token, string environment = "LIVE")
        {
            var baseUrl = GetBaseUrl(environment);
            var url = $"{baseUrl}/app/datacol/MelneZo/Depots";

            try
            {
                // Get Depots is a GET with a custom header: token
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                // A token with characters not allowed in a header makes Add throw, which the catch
                // turns into an empty list.
                request.Headers.Add("token", token);

                var response = await _httpClient.SendAsync(request);
                var rawResponseString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Every failure path here returns a fresh empty list, never null, so callers
                    // can enumerate the result without a check.
                    return new List<MelnezoDepotDto>();
                }

                var responseWrapper = JsonSerializer.Deserialize<MelnezoDepotsResponseWrapper>(rawResponseString);
                // A reply without a Depots member also yields an empty list.
                return responseWrapper?.Depots ?? new List<MelnezoDepotDto>();
            }
            catch
            {
                return new List<MelnezoDepotDto>();
            }
        }

        // ==========================================
        // 3.5 Get Products
        // ==========================================
        public async Task<List<MelnezoProductDto>> GetProductsAsync(string token, string environment = "LIVE")
        {
            var baseUrl = GetBaseUrl(environment);
            var url = $"{baseUrl}/app/datacol/MelneZo/Products";

            try
            {
                // Get Products is a GET with a custom header: token
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                // Same header scheme as the depot call; a token not allowed as a header value ends
                // in the empty list from the catch.
                request.Headers.Add("token", token);

                var response = await _httpClient.SendAsync(request);
                var rawResponseString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    return new List<MelnezoProductDto>();
                }

                // Same shape as the depot call: a non-success status, a missing Products member or
                // a parse failure all give an empty list.
                var responseWrapper = JsonSerializer.Deserialize<MelnezoProductsResponseWrapper>(rawResponseString);
                return responseWrapper?.Products ?? new List<MelnezoProductDto>();
            }
            catch
            {
                return new List<MelnezoProductDto>();
            }
        }

        // ==========================================
        // 4. Download Invoice
        // ==========================================
        public async Task<byte[]?> DownloadInvoicePdfAsync(string token, string invoiceRef, string environment = "LIVE")
        {
            var baseUrl = GetBaseUrl(environment);
            var url = $"{baseUrl}/app/datacol/MelneZo/Invoice";

            try
            {
                // GET with custom headers: token and invoiceref
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("token", token);
                // The invoice reference travels as a second custom header rather than in the URL,
                // so the URL is the same for every invoice.
                request.Headers.Add("invoiceref", invoiceRef);

                var response = await _httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                // The whole success body is buffered into memory and returned as-is; failures
                // before this return null.
                return await response.Content.ReadAsByteArrayAsync();
            }
            catch
            {
                return null;
            }
        }
    }
}
