/*
 * Sends a payload as JSON to a remote endpoint, with optional API key headers and an optional
 * HMAC-SHA256 signature, and turns the JSON reply into a push result. The payload is serialized
 * once, and that same string is both signed and sent as the body, so the signature covers exactly
 * the bytes sent. A non-success HTTP status gives a failed result carrying the status code and raw
 * body. Otherwise, fields are read from the reply's root object, and absent ones are left empty or
 * null.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using Talnomex.Dashboard.Backend.Config;
using Microsoft.Extensions.Options;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TalnoMexFmsService : ITalnoMexFmsService
    {
        private async Task<JalroDexPushResult> SendSignedRequestAsync<T>(string endpoint, HttpMethod method, T payload, string apiKey, string apiSecret)
        {
            string json = JsonSerializer.Serialize(payload);
            using var request = new HttpRequestMessage(method, endpoint);
            
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                request.Headers.Add("X-API-Key", apiKey);
                // The same key goes out twice, as the X-API-Key header and as a Bearer token.
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            }

            if (!string.IsNullOrWhiteSpace(apiSecret))
            {
                string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                // The signed text is the Unix-seconds timestamp, a dot, then the exact JSON body,
                // giving the form "<seconds>.<json>".
                string dataToSign = $"{timestamp}.{json}";
                
                using var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(apiSecret));
                byte[] hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(dataToSign));
                // A 32-byte hash becomes 64 lowercase hex characters.
                string signature = Convert.ToHexString(hashBytes).ToLowerInvariant();

                request.Headers.Add("X-Timestamp", timestamp);
                request.Headers.Add("X-Signature", signature);
            }

            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            var rawResponseContent = await response.Content.ReadAsStringAsync();
            
            if (!response.IsSuccessStatusCode)
            {
                // The raw reply body is kept in the message so remote error details reach the
                // caller.
                return new JalroDexPushResult { Success = false, Message = $"Remote Talnomex API HTTP {(int)response.StatusCode}: {rawResponseContent}" };
            }

            using JsonDocument doc = JsonDocument.Parse(rawResponseContent);
            var rootElement = doc.RootElement;
            
            // This is true only when the property exists and is a JSON true; GetBoolean throws if
            // it holds a non-boolean value.
            bool success = rootElement.TryGetProperty("success", out var sEl) && sEl.GetBoolean();
            // ToString accepts numeric or string order numbers alike, and a missing property gives
            // an empty string.
            string orderNo = rootElement.TryGetProperty("orderNo", out var oEl) ? oEl.ToString() : "";
            string? tfnOrderNo = rootElement.TryGetProperty("tfnOrderNo", out var tEl) ? tEl.GetString() : null;
            string? cardNo = rootElement.TryGetProperty("virtualCardNumber", out var cEl) ? cEl.GetString() : null;
            string? u2OrderId = rootElement.TryGetProperty("fuelU2OrderId", out var uEl) ? uEl.GetString() : null;
            string? u2Otp = rootElement.TryGetProperty("fuelU2Otp", out var otpEl) ? otpEl.GetString() : null;
            // "Success" is used when the message is absent or null.
            string message = rootElement.TryGetProperty("message", out var msgEl) ? msgEl.GetString() ?? "Success" : "Success";

            return new JalroDexPushResult
            {
                Success = success,
                Message = message,
                RemoteOrderNo = orderNo,
                TfnOrderNo = tfnOrderNo,
                VirtualCardNumber = cardNo,
                FuelU2OrderId = u2OrderId,
                FuelU2Otp = u2Otp
            };
        }
    }
}
