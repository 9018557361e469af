/*
 * Sends one WhatsApp message per call through the gateway named by config.Provider: Meta's Cloud
 * API, Twilio's REST API, or a generic JSON POST that also serves unknown provider names.
 * SendMessageAsync drives each send: it normalizes the recipient with NormalizePhoneNumber,
 * rejects an empty result, picks the provider method, and turns any exception thrown on the way
 * into a failed WhatsAppSendResult. Each provider method builds its own request and sends it on
 * the shared HttpClient. Success is judged from the HTTP status, and the raw response body is kept
 * in ResponsePayload.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

namespace Talnomex.Dashboard.Backend.Services
{
    public class WhatsAppGatewayService : IWhatsAppGatewayService
    {
        /// <summary>
        /// Every provider path uses this injected client, so the 15-second timeout applies alike to
        /// the media upload, the main send and the text retry.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<WhatsAppGatewayService> _logger;
        /// <summary>
        /// Read only for the ExternalApis:WhatsApp and ExternalApis:Twilio base URLs, each with a
        /// hard-coded fallback.
        /// </summary>
        private readonly IConfiguration _configuration;

        public WhatsAppGatewayService(HttpClient httpClient, ILogger<WhatsAppGatewayService> logger, IConfiguration configuration)
        {
            _httpClient = httpClient;
            _logger = logger;
            _configuration = configuration;
            // HttpClient accepts a Timeout change only before it sends its first request, so the
            // injected client must still be unused here. A timed-out send throws, and
            // SendMessageAsync turns that into a failed result.
            _httpClient.Timeout = TimeSpan.FromSeconds(15);
        }

        /// <summary>
        /// Reduces free-form input to digits only. For example, "082 555 1234" becomes "0825551234"
        /// and then "27825551234", while "+27 82 555 1234" becomes "27825551234". Null, blank or
        /// digit-free input yields an empty string.
        /// </summary>
        public string NormalizePhoneNumber(string rawPhone)
        {
            if (string.IsNullOrWhiteSpace(rawPhone)) return string.Empty;
            // Strips spaces, dashes, brackets and every other character except digits and '+'.
            string digits = Regex.Replace(rawPhone.Trim(), @"[^\d+]", "");
            
            // Remove leading plus if present
            if (digits.StartsWith("+"))
            {
                digits = digits.Substring(1);
            }
            
            // Replace leading zero with country code 27 for South Africa
            if (digits.StartsWith("0") && digits.Length == 10)
            {
                // Only numbers of exactly 10 digits with a leading 0 are converted; 9- or 11-digit
                // numbers and numbers already starting with 27 pass through unchanged.
                digits = "27" + digits.Substring(1);
            }
            return digits;
        }

        public async Task<WhatsAppSendResult> SendMessageAsync(WhatsAppGatewayConfig config, WhatsAppSendRequest request)
        {
            string normalizedPhone = NormalizePhoneNumber(request.RecipientPhone);
            if (string.IsNullOrWhiteSpace(normalizedPhone))
            {
                // An empty number stops here, with no HTTP call and no log entry.
                return new WhatsAppSendResult { Success = false, ErrorMessage = "Recipient phone number is invalid or empty" };
            }

            // A null provider means GENERIC_HTTP, and trimming plus upper-casing lets values such
            // as " meta " or "Twilio" match the cases below.
            string provider = (config.Provider ?? "GENERIC_HTTP").Trim().ToUpperInvariant();

            try
            {
                switch (provider)
                {
                    case "META":
                        return await SendViaMetaCloudApiAsync(config, request, normalizedPhone);
                    case "TWILIO":
                        return await SendViaTwilioAsync(config, request, normalizedPhone);
                    case "WASENDER":
                    case "GENERIC_HTTP":
                    default:
                        // WASENDER, GENERIC_HTTP and any unrecognised name all share the generic
                        // JSON path.
                        return await SendViaGenericHttpAsync(config, request, normalizedPhone);
                }
            }
            catch (Exception ex)
            {
                // This catches failures from all three paths, including timeouts and malformed
                // URLs, so callers get a result carrying ErrorMessage instead of an exception.
                _logger.LogError(ex, "WhatsApp dispatch failed to {Phone} via {Provider}", normalizedPhone, provider);
                return new WhatsAppSendResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Posts to the Graph messages endpoint. It prefers an uploaded QR image, then an http QR
        /// link, then plain text, and it retries as text if an image message is rejected.
        /// </summary>
        private async Task<WhatsAppSendResult> SendViaMetaCloudApiAsync(WhatsAppGatewayConfig config, WhatsAppSendRequest request, string toPhone)
        {
            string phoneNumberId = !string.IsNullOrWhiteSpace(config.PhoneNumberId) ? config.PhoneNumberId.Trim() : "";
            // An explicit ApiUrl wins. Otherwise the URL is built from the configured base and
            // PhoneNumberId, so a blank id yields ".../v18.0//messages", which the check below
            // rejects.
            string apiUrl = !string.IsNullOrWhiteSpace(config.ApiUrl) ? config.ApiUrl.Trim() : $"{_configuration["ExternalApis:WhatsApp"] ?? "https://graph.facebook.com"}/v18.0/{phoneNumberId}/messages";

            if (string.IsNullOrWhiteSpace(apiUrl) || apiUrl.EndsWith("//messages"))
            {
                return new WhatsAppSendResult { Success = false, ErrorMessage = "Meta WhatsApp API Phone Number ID or URL is missing in System Parameters" };
            }

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, apiUrl);
            if (!string.IsNullOrWhiteSpace(config.ApiToken))
            {
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.ApiToken.Trim());
            }

            // Attempt to upload the QR Code as a media attachment first if bytes are present
            string? mediaId = null;
            if (request.QrCodeBytes != null && request.QrCodeBytes.Length > 0)
            {
                try
                {
                    // The upload URL is always built from the configured base and PhoneNumberId,
                    // even when ApiUrl overrides the messages endpoint.
                    string mediaUploadUrl = $"{_configuration["ExternalApis:WhatsApp"] ?? "https://graph.facebook.com"}/v18.0/{phoneNumberId}/media";
                    using var uploadReq = new HttpRequestMessage(HttpMethod.Post, mediaUploadUrl);
                    if (!string.IsNullOrWhiteSpace(config.ApiToken))
                    {
                        uploadReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.ApiToken.Trim());
                    }
                    using var form = new MultipartFormDataContent();
                    form.Add(new StringContent("whatsapp"), "messaging_product");
                    form.Add(new StringContent("image/png"), "type");
                    var fileContent = new ByteArrayContent(request.QrCodeBytes);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    form.Add(fileContent, "file", $"fuel_order_{request.OrderNo}_qr.png");
                    uploadReq.Content = form;

                    var uploadResponse = await _httpClient.SendAsync(uploadReq);
                    // A non-success upload leaves mediaId null without logging, and the send falls
                    // back to the link or text payload.
                    if (uploadResponse.IsSuccessStatusCode)
                    {
                        var uploadBody = await uploadResponse.Content.ReadAsStringAsync();
                        using var doc = JsonDocument.Parse(uploadBody);
                        if (doc.RootElement.TryGetProperty("id", out var idProp))
                        {
                            mediaId = idProp.GetString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Upload exceptions, such as network errors, timeouts or unparsable JSON, are
                    // logged but not rethrown, so the message itself is still sent.
                    _logger.LogWarning(ex, "Failed to upload QR code media to Meta WhatsApp API for Order #{OrderNo}", request.OrderNo);
                }
            }

            object payload;
            if (!string.IsNullOrWhiteSpace(mediaId))
            {
                // Image message objects require the media ID inside the 'image' object, not a direct 'image' string
                payload = new
                {
                    messaging_product = "whatsapp",
                    recipient_type = "individual",
                    to = toPhone,
                    type = "image",
                    image = new
                    {
                        id = mediaId,
                        caption = request.MessageText
                    }
                };
            }
            else if (!string.IsNullOrWhiteSpace(request.QrCodeUrl) && request.QrCodeUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // Fallback to image link
                payload = new
                {
                    messaging_product = "whatsapp",
                    recipient_type = "individual",
                    to = toPhone,
                    type = "image",
                    image = new
                    {
                        link = request.QrCodeUrl,
                        caption = request.MessageText
                    }
                };
            }
            else
            {
                // Fallback to text message
                payload = new
                {
                    messaging_product = "whatsapp",
                    recipient_type = "individual",
                    to = toPhone,
                    type = "text",
                    text = new
                    {
                        body = request.MessageText
                    }
                };
            }

            string jsonPayload = JsonSerializer.Serialize(payload);
            httpRequest.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(httpRequest);
            string responseText = await response.Content.ReadAsStringAsync();

            // If the image message fails, fall back to a plain text message
            if (!response.IsSuccessStatusCode)
            {
                // The retry runs when a media id or any non-blank QrCodeUrl was present. Its
                // outcome replaces the original response only if the retry succeeds, so a failed
                // retry still reports the first response.
                if (!string.IsNullOrWhiteSpace(mediaId) || !string.IsNullOrWhiteSpace(request.QrCodeUrl))
                {
                    // Exceptions during the retry are swallowed, leaving the original failure as
                    // the reported one.
                    try
                    {
                        using var retryReq = new HttpRequestMessage(HttpMethod.Post, apiUrl);
                        if (!string.IsNullOrWhiteSpace(config.ApiToken))
                        {
                            retryReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.ApiToken.Trim());
                        }
                        var retryPayload = new
                        {
                            messaging_product = "whatsapp",
                            recipient_type = "individual",
                            to = toPhone,
                            type = "text",
                            text = new
                            {
                                body = request.MessageText
                            }
                        };
                        retryReq.Content = new StringContent(JsonSerializer.Serialize(retryPayload), Encoding.UTF8, "application/json");
                        var retryResponse = await _httpClient.SendAsync(retryReq);
                        if (retryResponse.IsSuccessStatusCode)
                        {
                            response = retryResponse;
                            responseText = await retryResponse.Content.ReadAsStringAsync();
                        }
                    }
                    catch
                    {
                    }
                }
            }

            if (response.IsSuccessStatusCode)
            {
                string extractedId = "";
                try
                {
                    using var doc = JsonDocument.Parse(responseText);
                    // MessageId comes from messages[0].id. A body without that field, or one that
                    // is not JSON, still counts as success with an empty MessageId.
                    if (doc.RootElement.TryGetProperty("messages", out var msgs) && msgs.GetArrayLength() > 0)
                    {
                        var firstMsg = msgs[0];
                        extractedId = firstMsg.GetProperty("id").GetString() ?? "";
                    }
                }
                catch
                {
                }

                return new WhatsAppSendResult { Success = true, MessageId = extractedId, ResponsePayload = responseText };
            }

            // The error text embeds the numeric status and the full body, e.g. "Meta API HTTP 400:
            // {...}".
            return new WhatsAppSendResult
            {
                Success = false,
                ErrorMessage = $"Meta API HTTP {(int)response.StatusCode}: {responseText}",
                ResponsePayload = responseText
            };
        }

        /// <summary>
        /// Twilio reuses the shared config fields: PhoneNumberId serves as the account SID,
        /// ApiToken as the auth token and BusinessAccountId as the sender number.
        /// </summary>
        private async Task<WhatsAppSendResult> SendViaTwilioAsync(WhatsAppGatewayConfig config, WhatsAppSendRequest request, string toPhone)
        {
            string accountSid = config.PhoneNumberId?.Trim() ?? "";
            string authToken = config.ApiToken?.Trim() ?? "";
            string fromNo = config.BusinessAccountId?.Trim() ?? "";
            // Adds the "whatsapp:" prefix to the sender unless it is already there; a blank sender
            // becomes just "whatsapp:".
            if (!fromNo.StartsWith("whatsapp:"))
            {
                fromNo = $"whatsapp:{fromNo}";
            }

            string url = !string.IsNullOrWhiteSpace(config.ApiUrl) 
                ? config.ApiUrl.Trim() 
                : $"{_configuration["ExternalApis:Twilio"] ?? "https://api.twilio.com"}/2010-04-01/Accounts/{accountSid}/Messages.json";

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
            // Basic auth is the Base64 of the ASCII bytes of "sid:token".
            var authBytes = Encoding.ASCII.GetBytes($"{accountSid}:{authToken}");
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));

            // The recipient gets "whatsapp:+" in front of the digits-only normalized number, e.g.
            // "whatsapp:+27825551234".
            var formData = new Dictionary<string, string>
            {
                { "From", fromNo },
                { "To", $"whatsapp:+{toPhone}" },
                { "Body", request.MessageText }
            };
            // Only an http(s) QR link is attached; this path never sends QrCodeBytes or
            // QrCodeBase64.
            if (!string.IsNullOrWhiteSpace(request.QrCodeUrl) && request.QrCodeUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                formData["MediaUrl"] = request.QrCodeUrl;
            }

            httpRequest.Content = new FormUrlEncodedContent(formData);
            var response = await _httpClient.SendAsync(httpRequest);
            string responseText = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // No message id is parsed from the Twilio reply, so MessageId is left unset and
                // the id is available only inside ResponsePayload.
                return new WhatsAppSendResult { Success = true, ResponsePayload = responseText };
            }

            return new WhatsAppSendResult
            {
                Success = false,
                ErrorMessage = $"Twilio HTTP {(int)response.StatusCode}: {responseText}",
                ResponsePayload = responseText
            };
        }

        /// <summary>
        /// Posts one JSON object to config.ApiUrl, or simulates delivery when no URL is set.
        /// </summary>
        private async Task<WhatsAppSendResult> SendViaGenericHttpAsync(WhatsAppGatewayConfig config, WhatsAppSendRequest request, string toPhone)
        {
            string url = config.ApiUrl?.Trim() ?? "";
            // With no URL nothing is sent: the message is logged and reported as delivered, with a
            // MessageId of "SIM-WA-" followed by the current UTC tick count.
            if (string.IsNullOrWhiteSpace(url))
            {
                _logger.LogInformation("[WhatsApp Simulator] Dispatched message to {ToPhone} for Order #{OrderNo}:\n{Msg}", toPhone, request.OrderNo, request.MessageText);
                return new WhatsAppSendResult { Success = true, MessageId = $"SIM-WA-{DateTime.UtcNow.Ticks}", ResponsePayload = "{\"status\":\"simulated_delivered\",\"to\":\"" + toPhone + "\"}" };
            }

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
            if (!string.IsNullOrWhiteSpace(config.ApiToken))
            {
                // A token that already starts with "Bearer " is sent verbatim. Any other token
                // goes out twice, as a Bearer Authorization header and as X-API-KEY.
                if (config.ApiToken.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    httpRequest.Headers.Add("Authorization", config.ApiToken);
                }
                else
                {
                    httpRequest.Headers.Add("Authorization", $"Bearer {config.ApiToken}");
                    httpRequest.Headers.Add("X-API-KEY", config.ApiToken);
                }
            }

            // Repeats the phone under to, phone and phoneNumber, and the text under message, text
            // and body. The Base64 QR goes under four keys with an empty-string fallback, and
            // hasQrCode is true only when QrCodeBase64 is non-empty. QrCodeBytes is not used on
            // this path.
            var payload = new
            {
                to = toPhone,
                phone = toPhone,
                phoneNumber = toPhone,
                recipient = request.RecipientName,
                message = request.MessageText,
                text = request.MessageText,
                body = request.MessageText,
                qrCodeBase64 = request.QrCodeBase64 ?? "",
                base64Image = request.QrCodeBase64 ?? "",
                mediaUrl = !string.IsNullOrWhiteSpace(request.QrCodeUrl) ? request.QrCodeUrl : "",
                base64 = request.QrCodeBase64 ?? "",
                hasQrCode = !string.IsNullOrEmpty(request.QrCodeBase64),
                qrCode = request.QrCodeBase64 ?? "",
                orderNo = request.OrderNo,
                depot = request.DepotName,
                vehicleReg = request.VehicleReg
            };

            string jsonPayload = JsonSerializer.Serialize(payload);
            httpRequest.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(httpRequest);
            string responseText = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                return new WhatsAppSendResult { Success = true, ResponsePayload = responseText };
            }

            // As on the other paths, any non-2xx status becomes a failure whose message embeds the
            // status code and the body.
            return new WhatsAppSendResult
            {
                Success = false,
                ErrorMessage = $"Generic Gateway HTTP {(int)response.StatusCode}: {responseText}",
                ResponsePayload = responseText
            };
        }
    }
}
