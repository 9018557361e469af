/*
 * Sends one SMS per request after normalizing the recipient number, choosing among three paths.
 * With no gateway URL the message is only logged and reported as sent. A URL containing a specific
 * host gets a JSON body with the password as an authorization header. Any other URL gets form
 * fields carrying username and password. HTTP status decides Success, the response body is kept as
 * the payload, and exceptions become failed results instead of propagating.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Models;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Text;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Coordinates outbound SMS dispatches with a logging-only fallback when no gateway is configured.
/// </summary>
public class SmsGatewayService : ISmsGatewayService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<SmsGatewayService> _logger;

    public SmsGatewayService(HttpClient httpClient, ILogger<SmsGatewayService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        // A request that exceeds this timeout throws and is reported through the catch as a failed
        // result.
        _httpClient.Timeout = TimeSpan.FromSeconds(15);
    }

    public string NormalizePhoneNumber(string rawPhone)
    {
        if (string.IsNullOrWhiteSpace(rawPhone))
            return string.Empty;

        // Remove everything except digits and plus signs
        var digitsOnly = Regex.Replace(rawPhone.Trim(), @"[^\d+]", "");

        // Normalize to international format for South Africa
        if (digitsOnly.StartsWith("+"))
            digitsOnly = digitsOnly.Substring(1);

        // Only a ten-digit number with a leading 0 is rewritten: "082 123 4567" becomes
        // "0821234567", then "27821234567". Other lengths pass through unchanged after the leading
        // "+" is removed.
        if (digitsOnly.StartsWith("0") && digitsOnly.Length == 10)
            digitsOnly = "27" + digitsOnly.Substring(1);

        return digitsOnly;
    }

    public async Task<SmsSendResult> SendSmsAsync(SmsSendRequest request)
    {
        var normalizedPhone = NormalizePhoneNumber(request.RecipientPhone);
        // Input with no digits or plus signs, such as "n/a", normalizes to empty and fails without
        // contacting any gateway.
        if (string.IsNullOrWhiteSpace(normalizedPhone))
        {
            return new SmsSendResult
            {
                Success = false,
                ErrorMessage = "Recipient phone number is invalid or empty"
            };
        }

        var gateway = request.GatewayUrl?.Trim() ?? "";

        // If gateway URL is not configured, the message is only logged
        if (string.IsNullOrWhiteSpace(gateway))
        {
            _logger.LogInformation(
                "[SMS Simulator] Dispatched SMS to {ToPhone} for Order #{OrderNo}:\n{Msg}",
                normalizedPhone, request.OrderNo, request.MessageText);

            // The simulated payload is hand-built JSON so callers get a response body in every
            // successful path.
            return new SmsSendResult
            {
                Success = true,
                ResponsePayload = $"{{\"status\":\"simulated_sent\",\"phone\":\"{normalizedPhone}\"}}"
            };
        }

        try
        {
            // The gateway type is chosen by a case-insensitive substring match on the URL, not by
            // parsing the host.
            if (gateway.Contains("winsms.co.za", StringComparison.OrdinalIgnoreCase))
            {
                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, gateway);

                if (!string.IsNullOrWhiteSpace(request.Password))
                {
                    // The password is sent as the raw header value; Username is not used on this
                    // path.
                    httpRequest.Headers.Add("AUTHORIZATION", request.Password);
                }

                // Serializes to {"message":...,"messages":[{"recipient":...}]}, one recipient per
                // send.
                var payload = new
                {
                    message = request.MessageText,
                    messages = new[]
                    {
                        new { recipient = normalizedPhone }
                    }
                };

                var jsonPayload = JsonSerializer.Serialize(payload);
                httpRequest.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(httpRequest);
                var body = await response.Content.ReadAsStringAsync();

                return new SmsSendResult
                {
                    Success = response.IsSuccessStatusCode,
                    ResponsePayload = body,
                    ErrorMessage = response.IsSuccessStatusCode ? null : $"WinSMS HTTP {(int)response.StatusCode}: {body}"
                };
            }
            else
            {
                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, gateway);
                // Sent as application/x-www-form-urlencoded with the normalized number in "to".
                var formParams = new Dictionary<string, string>
                {
                    { "username", request.Username },
                    { "password", request.Password },
                    { "to", normalizedPhone },
                    { "message", request.MessageText }
                };

                httpRequest.Content = new FormUrlEncodedContent(formParams);

                var response = await _httpClient.SendAsync(httpRequest);
                var body = await response.Content.ReadAsStringAsync();

                return new SmsSendResult
                {
                    Success = response.IsSuccessStatusCode,
                    ResponsePayload = body,
                    ErrorMessage = response.IsSuccessStatusCode ? null : $"SMS HTTP {(int)response.StatusCode}: {body}"
                };
            }
        }
        catch (Exception ex)
        {
            // Covers invalid URLs, network errors and timeouts; the exception message becomes
            // ErrorMessage.
            _logger.LogError(ex, "Failed to dispatch SMS to {Phone}", normalizedPhone);
            return new SmsSendResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
