/*
 * Sends Telegram notices about one fuel order to the chat IDs listed in a customer's Supabase
 * dispatch settings. The order header is read from the company database, its customer name is
 * turned into a customer code, and that code fetches the bot token, dispatch mode and recipient
 * list. Each public method builds a TelegramDispatchResult with per-recipient status and counts.
 * The fuel-order path sends a Markdown summary plus a QR image, falling back to a text link. The
 * failure path sends one text warning. The driver variant only forwards to the controller failure
 * path.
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
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using QRCoder;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Data;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        /// <summary>
        /// Dispatches a Fuel Order message to each assigned controller via individual Telegram private chats.
        /// </summary>
        public async Task<TelegramDispatchResult> DispatchFuelOrderToControllersAsync(string companyDb, int orderNo)
        {
            // Every exit path returns this same result object; early returns set only Message,
            // leaving Success and the counters untouched.
            WriteBotDebugLog($"Entering DispatchFuelOrderToControllersAsync for Order #{orderNo}");
            var result = new TelegramDispatchResult();

            try
            {
                // 1. Fetch order details from tr_order_header
                const string sqlHeader = @"SELECT * FROM tr_order_header WHERE ORDER_NO = @OrderNo LIMIT 1";
                // Reads the order header with LIMIT 1, so a duplicate ORDER_NO yields just the
                // first row. The connection factory picks the database named by companyDb.
                var header = await _connectionFactory.QueryFirstOrDefaultAsync<OrderHeaderDetails>(companyDb, sqlHeader, new { OrderNo = orderNo });

                if (header == null)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "[Telegram] tr_order_header not found for Order #{OrderNo}", orderNo);
                    result.Message = "Order not found";
                    return result;
                }

                // 2. Fetch details from tr_order_detail for customer layout reference
                const string sqlDetail = @"SELECT * FROM tr_order_detail WHERE ORDER_NO = @OrderNo";
                // A null query result becomes an empty list, so details is never null, even for
                // orders with no detail lines.
                var details = (await _connectionFactory.QueryAsync<OrderDetailLine>(companyDb, sqlDetail, new { OrderNo = orderNo }))?.ToList() ?? new List<OrderDetailLine>();

                // 3. Load Settings
                const string sqlSettings = @"SELECT setting_key as 'Key', setting_value as 'Value' FROM sm_passenger_settings";
                // Reads all passenger settings before any Supabase call, so the
                // dispatch-on-approval check below can end the method without network traffic.
                var rowsSettings = (await _connectionFactory.QueryAsync<dynamic>(companyDb, sqlSettings))?.ToList() ?? new List<dynamic>();
                // ToDictionary throws on a duplicate setting_key. The outer catch then turns that
                // exception's message into result.Message.
                var settings = rowsSettings.ToDictionary(r => (string)r.Key, r => (string)r.Value);

                // The match is exact and case-sensitive. Only the string "true" enables dispatch,
                // so "True" or "1" count as disabled, as does a missing key.
                bool dispatchOnApproval = settings.TryGetValue("Telegram_DispatchOnApproval", out var dispOnAppVal) && dispOnAppVal == "true";
                if (!dispatchOnApproval)
                {
                    result.Message = "Dispatch on approval disabled";
                    return result;
                }

                // 4. Resolve Customer Code from Lorsato Supabase
                // (Customer name from header matches CUSTOMER_NAME in customer_metadata)
                string customerName = header.GetType().GetProperty("customer")?.GetValue(header) as string ?? 
                                     header.GetType().GetProperty("CUSTOMER")?.GetValue(header) as string ?? "";
                
                if (string.IsNullOrEmpty(customerName))
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "[Telegram] No customer name present on Order #{OrderNo}", orderNo);
                    result.Message = "No customer name on order";
                    return result;
                }

                // Normalize Lorsato Customer Code
                var supabaseService = new LorsatoSupabaseService(this._httpClient, Microsoft.Extensions.Logging.Abstractions.NullLogger<LorsatoSupabaseService>.Instance);
                var customerId = await supabaseService.GetCustomerIdAsync(customerName);
                
                // If Supabase returned a customer id, it is used unchanged. Only when the id is
                // null is companyDb passed through NormalizeCompanyCode.
                string normalizedCode = customerId ?? CompanyRouterService.NormalizeCompanyCode(!string.IsNullOrEmpty(customerId) ? customerId : companyDb);
                result.CompanyCode = normalizedCode;
                WriteBotDebugLog($"Normalized Lorsato Code for '{customerName}' is '{normalizedCode}'");

                // 5. Fetch the settings/dispatch metadata for the customer from Supabase API
                var lorsatoSettings = await supabaseService.GetCustomerSettingsAsync(normalizedCode);
                
                string botToken = lorsatoSettings.BotToken; 
                string telegramMode = lorsatoSettings.DispatchMethod; 
                var dispatchNotifiers = lorsatoSettings.DispatchNotifiers;

                // Skip if DB telegram mode is explicitly disabled/off
                if (string.Equals(telegramMode, "Off", StringComparison.OrdinalIgnoreCase))
                {
                    WriteBotDebugLog($"Telegram Mode is Off for customer {normalizedCode}. Skipping.");
                    result.Message = "Telegram is off for this customer";
                    return result;
                }

                // Fallback retrieval of Legacy Bot Token or Configured Token
                if (string.IsNullOrEmpty(botToken))
                {
                    // Fallback to custom_fields or sm_passenger_settings
                    if (lorsatoSettings.CustomFields.HasValue && lorsatoSettings.CustomFields.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        if (lorsatoSettings.CustomFields.Value.TryGetProperty("BotToken", out var botTokenProp) && botTokenProp.ValueKind == System.Text.Json.JsonValueKind.String)
                            botToken = botTokenProp.GetString();
                    }

                    if (string.IsNullOrEmpty(botToken) && settings.TryGetValue("Telegram_BotToken", out var localTok))
                    {
                        botToken = localTok;
                    }
                }

                // Skip if token is still missing or is a placeholder junk value
                if (string.IsNullOrEmpty(botToken) || 
                    botToken.Contains("your-telegram-bot-token-here", StringComparison.OrdinalIgnoreCase) || 
                    botToken.Contains("placeholder", StringComparison.OrdinalIgnoreCase))
                {
                    WriteBotDebugLog($"Bot Token missing or invalid format for customer {normalizedCode}. Skipping API Dispatch.");
                    result.Message = "No active bot token is configured for this customer";
                    return result;
                }

                // 6 & 7. Gather recipients from Supabase metadata
                var recipientChatIds = dispatchNotifiers ?? new List<string>();

                if (recipientChatIds.Count == 0)
                {
                    WriteBotDebugLog($"No active recipient chat IDs found for customer {normalizedCode}.");
                    result.Message = "No authorized recipients/chat IDs configured";
                    return result;
                }

                WriteBotDebugLog($"Found {recipientChatIds.Count} corporate recipient chat IDs for dispatch to {normalizedCode}.");

                // 9. Dispatch message and QR code to each recipient via Customer Bot
                string localForwardBase = settings.TryGetValue("TFN_LocalForwardApiUrl", out var baseUrl) ? baseUrl : "https://localhost:7002/api/tfn";
                // The caption is built once and reused for every recipient. Header values go in
                // unescaped under Markdown parse mode, with fallbacks such as "N/A" or "--" for
                // nulls. The date is formatted as yyyy-MM-dd.
                string orderCaption = $"🚛 *NEW LORSATO DIGITAL FUEL ORDER #{orderNo}*\n" +
                                      $"👤 *Driver / Controller:* {header.DRIVER_NAME ?? "N/A"}\n" +
                                      $"📍 *Place:* {header.PLACE ?? "N/A"}\n" +
                                      $"📄 *Truck:* {header.TRUCK_NO ?? "N/A"} | *Trailer:* {header.TRAILER_NO ?? "N/A"}\n" +
                                      $"📅 *Date:* {header.FUEL_ORDER_DATE?.ToString("yyyy-MM-dd") ?? "--"}\n" +
                                      $"🛢️ *Product:* {header.PRODUCT_NAME ?? "NONE"}\n" +
                                      $"🛢️ *Fuel:* {header.VOLUME} {header.UNIT ?? ""}\n" +
                                      $"📈 *Current Level:* {header.CURRENT_LEVEL ?? "--"}\n" +
                                      $"📌 *Remark:* {header.REMARK ?? "None"}\n" +
                                      $"🖼️ *Customer Layout Code:* `{normalizedCode}`";

                // A new HttpClient serves all Telegram calls for this dispatch and is disposed
                // when the method returns.
                using var client = new HttpClient();
                // The customer code is URL-escaped once and used as the clientToken query value in
                // every recipient's forward link.
                var encodedToken = Uri.EscapeDataString(normalizedCode);

                foreach (var chatId in recipientChatIds)
                {
                    // Each recipient starts as "Success". Only an exception in the try block below
                    // changes it to "Failed".
                    var dto = new TelegramDispatchRecipientDto
                    {
                        ChatId = chatId,
                        RecipientType = "Controller",
                        RecipientId = chatId,
                        Destination = "Supabase Configured Recipient",
                        Status = "Success"
                    };

                    try
                    {
                        // A. Send text message
                        var textMessage = new
                        {
                            chat_id = chatId,
                            text = orderCaption,
                            parse_mode = "Markdown"
                        };
                        var textJson = System.Text.Json.JsonSerializer.Serialize(textMessage);
                        var textContent = new StringContent(textJson, System.Text.Encoding.UTF8, "application/json");
                        // The bot token is part of the request path for Telegram's sendMessage
                        // endpoint.
                        var textResp = await client.PostAsync($"https://api.telegram.org/bot{botToken}/sendMessage", textContent);

                        // A non-success HTTP status is only logged. It does not mark the recipient
                        // failed and does not stop the QR step.
                        if (!textResp.IsSuccessStatusCode) 
                            WriteBotDebugLog($"SendMessage text failed for {chatId}: {await textResp.Content.ReadAsStringAsync()}");

                        // B. Send QR code photo
                        var localForwardUrl = $"{localForwardBase}?clientToken={encodedToken}&orderNo={orderNo}";
                        // The QR bytes come from the customer code and order number and are sent
                        // as a PNG file named after the order.
                        var qrBytes = GenerateStyledQrCode(normalizedCode, orderNo);

                        using (var form = new MultipartFormDataContent())
                        {
                            form.Add(new StringContent(chatId), "chat_id");
                            // The photo caption is the forward URL, a separator line and the order
                            // number.
                            form.Add(new StringContent(localForwardUrl + $"\n\n---\n🛢 Order #{orderNo}"), "caption");
                            
                            var imageContent = new ByteArrayContent(qrBytes);
                            imageContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                            form.Add(imageContent, "photo", $"order_qr_{orderNo}.png");

                            // The photo goes as multipart form data with chat_id, caption and the
                            // photo file, matching Telegram's sendPhoto fields.
                            var photoResp = await client.PostAsync($"https://api.telegram.org/bot{botToken}/sendPhoto", form);
                            if (!photoResp.IsSuccessStatusCode)
                            {
                                // When sendPhoto is rejected, the forward URL is sent as plain
                                // Markdown text instead. The response to that fallback is not
                                // checked.
                                WriteBotDebugLog($"SendPhoto QR failed for {chatId}: {await photoResp.Content.ReadAsStringAsync()}");
                                // Fallback text link
                                var fallbackMsg = new
                                {
                                    chat_id = chatId,
                                    text = $"📱 *Your Dynamic QR Code Link:*\n{localForwardUrl}",
                                    parse_mode = "Markdown"
                                };
                                var fbJson = System.Text.Json.JsonSerializer.Serialize(fallbackMsg);
                                var fbContent = new StringContent(fbJson, System.Text.Encoding.UTF8, "application/json");
                                await client.PostAsync($"https://api.telegram.org/bot{botToken}/sendMessage", fbContent);
                            }
                        }

                        // A recipient counts as succeeded once the steps finish without an
                        // exception, whatever status codes Telegram returned. ControllersCount
                        // always mirrors RecipientsSucceeded.
                        result.RecipientsSucceeded++;
                        result.ControllersCount = result.RecipientsSucceeded;
                    }
                    catch (Exception ex)
                    {
                        // An exception for one recipient is logged and recorded, then the loop
                        // goes on to the next chat ID.
                        Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "[Telegram] Error dispatching to corporate recipient {ChatId}", chatId);
                        dto.Status = "Failed";
                        dto.ErrorMessage = ex.Message;
                        result.RecipientsFailed++;
                        // FallbackReason keeps only the first exception message across all
                        // recipients.
                        if (string.IsNullOrEmpty(result.FallbackReason)) result.FallbackReason = ex.Message;
                    }

                    // Attempts are counted after the try/catch, so each chat ID adds exactly one,
                    // whether it succeeded or failed.
                    result.RecipientsAttempted++;
                    result.Recipients.Add(dto);
                }

                if (result.RecipientsAttempted == 0)
                {
                    result.Message = "No enabled recipient chat IDs configured in Supabase metadata";
                }
                else
                {
                    // One successful recipient is enough for Success. With 3 attempts and 1
                    // success, Success is true and the message reports 1 recipient.
                    result.Success = result.RecipientsSucceeded > 0;
                    result.Message = result.Success 
                        ? $"Dispatched successfully to {result.RecipientsSucceeded} corporate recipients via Supabase"
                        : "Failed to dispatch to any recipients";
                }
            }
            catch (Exception exGlobal)
            {
                // Any exception outside the per-recipient loop, such as a database or Supabase
                // error, ends the method. Its message is reported and counters keep whatever
                // values they had reached.
                Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, exGlobal, "[Telegram] Error dispatching Order #{OrderNo}", orderNo);
                result.Message = exGlobal.Message;
            }

            return result;
        }

        /// <summary>
        /// Dispatches a TFN failure notification via Supabase metadata notifiers.
        /// </summary>
        public async Task<TelegramDispatchResult> DispatchTfnFailureToControllersAsync(string companyDb, int orderNo, string errorMessage = null)
        {
            var result = new TelegramDispatchResult();
            try
            {
                const string sqlHeader = @"SELECT * FROM tr_order_header WHERE ORDER_NO = @OrderNo LIMIT 1";
                // Same header lookup as the fuel-order path. This method does not load
                // sm_passenger_settings, so the dispatch-on-approval switch does not apply to
                // failure notices.
                var header = await _connectionFactory.QueryFirstOrDefaultAsync<OrderHeaderDetails>(companyDb, sqlHeader, new { OrderNo = orderNo });

                if (header == null)
                {
                    result.Message = "Order not found";
                    return result;
                }

                // Customer name resolution matches the fuel-order path: "customer", then
                // "CUSTOMER", then an empty string.
                string customerName = header.GetType().GetProperty("customer")?.GetValue(header) as string ?? 
                                     header.GetType().GetProperty("CUSTOMER")?.GetValue(header) as string ?? "";
                
                if (string.IsNullOrEmpty(customerName))
                {
                    result.Message = "No customer name on order";
                    return result;
                }

                var supabaseService = new LorsatoSupabaseService(this._httpClient, Microsoft.Extensions.Logging.Abstractions.NullLogger<LorsatoSupabaseService>.Instance);
                var customerId = await supabaseService.GetCustomerIdAsync(customerName);
                // The customer id is used if found, otherwise the normalized companyDb, the same
                // rule as the fuel-order path.
                string normalizedCode = customerId ?? CompanyRouterService.NormalizeCompanyCode(!string.IsNullOrEmpty(customerId) ? customerId : companyDb);
                result.CompanyCode = normalizedCode;

                var lorsatoSettings = await supabaseService.GetCustomerSettingsAsync(normalizedCode);
                string botToken = lorsatoSettings.BotToken; 
                string telegramMode = lorsatoSettings.DispatchMethod; 
                var dispatchNotifiers = lorsatoSettings.DispatchNotifiers;

                // Mode "Off", in any case, suppresses failure notices too.
                if (string.Equals(telegramMode, "Off", StringComparison.OrdinalIgnoreCase))
                {
                    result.Message = "Telegram is off for this customer";
                    return result;
                }

                // Here only CustomFields.BotToken is consulted as a fallback. There is no local
                // Telegram_BotToken fallback and no "placeholder" check.
                if (string.IsNullOrEmpty(botToken) && lorsatoSettings.CustomFields.HasValue)
                {
                    if (lorsatoSettings.CustomFields.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        if (lorsatoSettings.CustomFields.Value.TryGetProperty("BotToken", out var botTokenProp) && botTokenProp.ValueKind == System.Text.Json.JsonValueKind.String)
                            botToken = botTokenProp.GetString();
                    }
                }

                if (string.IsNullOrEmpty(botToken) || botToken.Contains("your-telegram-bot-token-here", StringComparison.OrdinalIgnoreCase))
                {
                    result.Message = "No active bot token is configured";
                    return result;
                }

                var recipientChatIds = dispatchNotifiers ?? new List<string>();
                if (recipientChatIds.Count == 0)
                {
                    result.Message = "No authorized recipients/chat IDs configured";
                    return result;
                }

                // One HttpClient serves all recipients and is disposed at method exit.
                using var client = new HttpClient();
                foreach (var chatId in recipientChatIds)
                {
                    var dto = new TelegramDispatchRecipientDto
                    {
                        ChatId = chatId,
                        RecipientType = "Controller",
                        RecipientId = chatId,
                        Destination = "Supabase Configured Recipient",
                        Status = "Success"
                    };

                    try
                    {
                        // A blank or whitespace errorMessage gives a generic "manual review" line.
                        // Otherwise the error text goes in unescaped under Markdown.
                        string tfnCaption = string.IsNullOrWhiteSpace(errorMessage)
                            ? $"⚠️ *LORSATO FUEL QUANTITY UPDATE FAILED: #{orderNo}*\nManual review of this fuel order is required."
                            : $"⚠️ *LORSATO FUEL QUANTITY UPDATE FAILED: #{orderNo}*\n*Error:* {errorMessage}";

                        // Messages over 1015 characters are cut to 1012 plus "...", so the result
                        // is exactly 1015. A 1200-character message becomes 1015.
                        if (tfnCaption.Length > 1015)
                            tfnCaption = tfnCaption.Substring(0, 1012) + "...";

                        var textMessage = new { chat_id = chatId, text = tfnCaption, parse_mode = "Markdown" };
                        var textJson = System.Text.Json.JsonSerializer.Serialize(textMessage);
                        // The response is not examined, so a recipient counts as succeeded unless
                        // the request itself throws.
                        await client.PostAsync($"https://api.telegram.org/bot{botToken}/sendMessage", new StringContent(textJson, System.Text.Encoding.UTF8, "application/json"));

                        result.RecipientsSucceeded++;
                        result.ControllersCount = result.RecipientsSucceeded;
                    }
                    catch (Exception ex)
                    {
                        // The failure branch records the exception on the recipient DTO but does
                        // not log it, unlike the fuel-order path.
                        dto.Status = "Failed";
                        dto.ErrorMessage = ex.Message;
                        result.RecipientsFailed++;
                        if (string.IsNullOrEmpty(result.FallbackReason)) result.FallbackReason = ex.Message;
                    }

                    result.RecipientsAttempted++;
                    result.Recipients.Add(dto);
                }

                // Success means at least one recipient completed without an exception, the same
                // rule as the fuel-order path.
                result.Success = result.RecipientsSucceeded > 0;
                if (result.RecipientsAttempted == 0)
                    result.Message = "No enabled recipient chat IDs configured in Supabase metadata";
                else
                    result.Message = result.Success
                        ? $"Dispatched successfully to {result.RecipientsSucceeded} corporate recipients via Supabase"
                        : "Failed to dispatch to any recipients";
            }
            catch (Exception ex)
            {
                // Outer exceptions only set the message here. Nothing is logged.
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Dispatching TFN failures to the driver is disabled.
        /// All TFN failures redirect to controller dispatch chat IDs.
        /// </summary>
        public async Task<TelegramDispatchResult> DispatchTfnFailureToDriverAsync(string companyDb, int orderNo, string errorMessage = null, long? targetChatId = null)
        {
            // Logs the redirect so callers can see that no driver chat was contacted.
            _logger.LogInformation("DispatchTfnFailureToDriverAsync called for Order #{OrderNo}. Redirecting to controller dispatch (order NOT sent to truck).", orderNo);

            // Redirect all TFN driver errors to Controllers instead
            return await DispatchTfnFailureToControllersAsync(companyDb, orderNo, errorMessage);
        }
    }
}
