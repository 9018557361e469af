/*
 * Reads and writes the Telegram bot configuration kept in the first row of the companyinfo table
 * of a chosen company database, and checks a bot token against the Telegram Bot API.
 * GetSettingsAsync masks the stored token and webhook secret before returning them.
 * SaveSettingsAsync recognises that same mask on the way back, so an untouched masked field keeps
 * its stored value. When a token is stored, loading settings also calls GetWebhookInfoAsync to
 * fill in live webhook state. TestBotConnectionAsync and GetWebhookInfoAsync use a token passed
 * in, or fall back to the credentials resolved for the company database, and they report HTTP and
 * parsing failures through their result objects.
 */
using System;
using System.Data;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        public async Task<TelegramSettingsDto> GetSettingsAsync(string companyDb = null)
        {
            // A null, empty or whitespace companyDb falls back to the factory's default database,
            // and the resolved name is also passed on to the webhook lookup.
            string db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
            try
            {
                const string sql = @"
                SELECT telegram_enabled, telegram_bot_token, telegram_bot_username, telegram_webhook_secret, telegram_dispatch_mode,
                       telegram_notify_diesel_controllers, telegram_notify_washbay_creator
                FROM companyinfo LIMIT 1;";

                var row = await conn.QueryFirstOrDefaultAsync<dynamic>(sql);
                var settings = new TelegramSettingsDto();

                // If there is no companyinfo row, rawToken stays empty, the webhook lookup below
                // is skipped, and a default DTO is returned.
                string rawToken = string.Empty;
                if (row != null)
                {
                    rawToken = SanitizeBotToken((string)row.telegram_bot_token);
                    string rawSecret = ((string)row.telegram_webhook_secret)?.Trim() ?? string.Empty;

                    // Enabled is true only for "Y" in any case; null or any other value gives
                    // false.
                    settings.Enabled = string.Equals((string)row.telegram_enabled, "Y", StringComparison.OrdinalIgnoreCase);
                    // The real token never leaves this method; callers only learn whether one is
                    // set, through the mask that SaveSettingsAsync later recognises.
                    settings.BotToken = string.IsNullOrWhiteSpace(rawToken) ? string.Empty : "********";
                    settings.BotUsername = (string)row.telegram_bot_username;
                    settings.WebhookSecret = string.IsNullOrWhiteSpace(rawSecret) ? string.Empty : "********";
                    // Only a null column falls back to HYBRID; an empty string is returned as it
                    // is.
                    settings.DispatchMode = (string)row.telegram_dispatch_mode ?? "HYBRID";
                    // Both notify flags default to on: anything other than "N", including null,
                    // gives true, so null becomes true and "n" becomes false.
                    settings.NotifyDieselControllers = !string.Equals((string)row.telegram_notify_diesel_controllers, "N", StringComparison.OrdinalIgnoreCase);
                    settings.NotifyWashbayCreator = !string.Equals((string)row.telegram_notify_washbay_creator, "N", StringComparison.OrdinalIgnoreCase);
                }

                // Fetch live webhook info from Telegram to populate the UI state
                if (!string.IsNullOrWhiteSpace(rawToken))
                {
                    // Because a non-empty token is passed, GetWebhookInfoAsync does not resolve
                    // credentials again. If the lookup fails, the webhook fields keep their
                    // defaults.
                    var webhookInfo = await GetWebhookInfoAsync(rawToken, db);
                    if (webhookInfo.Success)
                    {
                        settings.WebhookUrl = webhookInfo.Url;
                        settings.WebhookConfigured = !string.IsNullOrWhiteSpace(webhookInfo.Url);
                        settings.WebhookLastError = webhookInfo.LastErrorMessage;
                    }
                }

                return settings;
            }
            finally
            {
                conn?.Dispose();
            }
        }

        public async Task<bool> SaveSettingsAsync(TelegramSettingsDto settings, string companyDb = null)
        {
            string db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
            try
            {
                const string checkSql = "SELECT telegram_bot_token, telegram_webhook_secret FROM companyinfo LIMIT 1;";
                // The current values are read first so that a masked placeholder sent back by the
                // client can be replaced with what is already stored.
                var existant = await conn.QueryFirstOrDefaultAsync<dynamic>(checkSql);

                string tokenToSave = SanitizeBotToken(settings.BotToken);
                // The stored token is kept only when the sanitized input is blank and the trimmed
                // raw input is exactly the mask. Any other input, including an empty one,
                // overwrites the stored token.
                if (string.IsNullOrWhiteSpace(tokenToSave) && settings.BotToken?.Trim() == "********")
                {
                    tokenToSave = SanitizeBotToken((string)existant?.telegram_bot_token);
                }

                // The secret follows the same rule. A null or empty input is saved as given, which
                // clears the stored secret.
                string secretToSave = settings.WebhookSecret?.Trim();
                if (secretToSave == "********")
                {
                    secretToSave = ((string)existant?.telegram_webhook_secret)?.Trim();
                }

                const string sql = @"
                UPDATE companyinfo 
                SET telegram_enabled = @Enabled,
                    telegram_bot_token = @BotToken,
                    telegram_bot_username = @BotUsername,
                    telegram_webhook_secret = @WebhookSecret,
                    telegram_dispatch_mode = @DispatchMode,
                    telegram_notify_diesel_controllers = @NotifyDieselControllers,
                    telegram_notify_washbay_creator = @NotifyWashbayCreator
                LIMIT 1;";

                // This UPDATE never inserts, so when companyinfo has no row it affects nothing and
                // the method returns false.
                int rows = await conn.ExecuteAsync(sql, new
                {
                    Enabled = settings.Enabled ? "Y" : "N",
                    BotToken = tokenToSave,
                    BotUsername = settings.BotUsername?.Trim().Replace("@", ""),
                    WebhookSecret = secretToSave,
                    DispatchMode = settings.DispatchMode ?? "HYBRID",
                    NotifyDieselControllers = settings.NotifyDieselControllers ? "Y" : "N",
                    NotifyWashbayCreator = settings.NotifyWashbayCreator ? "Y" : "N"
                });

                return rows > 0;
            }
            finally
            {
                conn?.Dispose();
            }
        }

        public async Task<TelegramTestResult> TestBotConnectionAsync(string botToken = null, string companyDb = null)
        {
            var res = new TelegramTestResult { Success = false };
            // A token passed in takes precedence; only a blank one triggers the lookup of the
            // company's configured credentials.
            string token = SanitizeBotToken(botToken);

            if (string.IsNullOrWhiteSpace(token))
            {
                (token, _, _) = await ResolveBotCredentialsAsync(companyDb);
            }

            if (string.IsNullOrWhiteSpace(token))
            {
                res.Message = "No Telegram Bot Token provided or configured.";
                return res;
            }

            // This cheap local format check runs before any network call: a token shorter than 30
            // characters or without ':' is rejected at once.
            if (token.Length < 30 || !token.Contains(':'))
            {
                res.Message = "Token format invalid: A Telegram bot token must be at least 30 characters and include the ':' separator (e.g. 123456789:ABCdef...). Please copy the exact token provided by @BotFather.";
                return res;
            }

            try
            {
                string url = $"{TelegramApiBase}/bot{token}/getMe";
                var response = await _httpClient.GetAsync(url);
                string raw = await response.Content.ReadAsStringAsync();

                // These two statuses are checked before deserialization, so they get specific
                // messages whatever the body contains.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    res.Message = "Telegram returned 404 Not Found: The bot token was revoked, mistyped, or not found in @BotFather. Please verify and re-copy the token from @BotFather.";
                    return res;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    res.Message = "Telegram returned 401 Unauthorized: The bot token is invalid or has been revoked by @BotFather.";
                    return res;
                }

                var parsed = JsonSerializer.Deserialize<TelegramApiResponse<TelegramUser>>(raw, _jsonOptions);

                // Success requires both Telegram's ok flag and a non-null result object; anything
                // else leaves Success false.
                if (parsed != null && parsed.Ok && parsed.Result != null)
                {
                    res.Success = true;
                    res.BotId = parsed.Result.Id.ToString();
                    res.BotUsername = parsed.Result.Username;
                    res.BotFirstName = parsed.Result.FirstName;
                    res.Message = $"Connected to @{parsed.Result.Username} ({parsed.Result.FirstName}) successfully.";
                }
                else
                {
                    // Telegram's own description is preferred, and the HTTP status is the
                    // fallback.
                    res.Message = parsed?.Description ?? $"Failed to authenticate bot token with Telegram (Status {response.StatusCode}).";
                }
            }
            catch (Exception ex)
            {
                // Network and JSON errors are logged and turned into a message instead of being
                // thrown, so Success stays false.
                _logger.LogError(ex, "Telegram bot test connection failed.");
                res.Message = "Connection error: " + ex.Message;
            }
            return res;
        }

        public async Task<TelegramWebhookInfoResult> GetWebhookInfoAsync(string botToken = null, string companyDb = null)
        {
            var res = new TelegramWebhookInfoResult { Success = false };
            string token = SanitizeBotToken(botToken);

            if (string.IsNullOrWhiteSpace(token))
            {
                (token, _, _) = await ResolveBotCredentialsAsync(companyDb);
            }

            // With no token from either source, the result comes back unsuccessful and no request
            // is made.
            if (string.IsNullOrWhiteSpace(token)) return res;

            try
            {
                string url = $"{TelegramApiBase}/bot{token}/getWebhookInfo";
                var response = await _httpClient.GetAsync(url);
                string raw = await response.Content.ReadAsStringAsync();

                // The response is read with JsonDocument, not a typed model. Success is set only
                // when "ok" is true and a "result" object is present.
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.GetBoolean())
                {
                    if (doc.RootElement.TryGetProperty("result", out var resultEl))
                    {
                        res.Success = true;
                        // Missing fields fall back to null, false or 0, so an empty result still
                        // counts as a success with no URL.
                        res.Url = resultEl.TryGetProperty("url", out var urlEl) ? urlEl.GetString() : null;
                        res.HasCustomCertificate = resultEl.TryGetProperty("has_custom_certificate", out var certEl) && certEl.GetBoolean();
                        res.PendingUpdateCount = resultEl.TryGetProperty("pending_update_count", out var pendEl) ? pendEl.GetInt32() : 0;
                        res.LastErrorMessage = resultEl.TryGetProperty("last_error_message", out var errEl) ? errEl.GetString() : null;
                        // last_error_date is in Unix seconds and is converted to local time. A
                        // missing value or 0 leaves LastErrorDate unset.
                        if (resultEl.TryGetProperty("last_error_date", out var dateEl) && dateEl.GetInt64() > 0)
                        {
                            res.LastErrorDate = DateTimeOffset.FromUnixTimeSeconds(dateEl.GetInt64()).LocalDateTime;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This is logged as a warning, and whatever result has been built so far is
                // returned to the caller.
                _logger.LogWarning(ex, "Failed to retrieve Telegram webhook info.");
            }
            return res;
        }
    }
}
