/*
 * Handles three Telegram bot commands for a multi-tenant fleet setup: start with an optional
 * deep-link payload, claim of a truck by registration, and sign-out from truck sessions. Each
 * handler picks a database (the given company database, or the connection factory's default when
 * blank) and resolves that database's bot token. Without a token it returns false and sends
 * nothing. The start handler strips a tenant prefix from the payload and looks the full payload up
 * as a stored dispatch token. Failing that, it tries prefix patterns before replying that the link
 * was not recognized. Start and claim share truck pairing through PairTruckDriverWithSignoutAsync.
 */
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        /// <summary>
        /// Returns false when no bot token can be used, and otherwise the outcome of the chosen
        /// dispatch or pairing step; replies that only send a message return true.
        /// </summary>
        private async Task<bool> HandleStartCommandAsync(string companyDb, long chatId, string payload, TelegramUser from)
        {
            // A bare start with no payload only tells the user their chat ID so they can paste it
            // into their dashboard profile.
            if (string.IsNullOrWhiteSpace(payload))
            {
                string db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
                var creds = await ResolveBotCredentialsAsync(db);
                string botToken = creds.botToken;
                if (string.IsNullOrWhiteSpace(botToken))
                {
                    return false;
                }
                string text =
                    $"👋 *Welcome to TalnoMex Operations Bot*\n\n" +
                    $"🆔 *Your Telegram Chat ID:*\n`{chatId}`\n_(Tap the number above to copy)_\n\n" +
                    $"📋 *How to Link Your Account:*\n" +
                    $"• Copy your Chat ID above (`{chatId}`).\n" +
                    $"• In the TalnoMex Dashboard, go to *User Access*.\n" +
                    $"• Paste it into the *Telegram Chat ID* field on your profile and save.\n\n" +
                    $"• *Drivers:* Scan your truck cab QR code or tap a trip voucher link to begin.";
                await SendMessageAsync(botToken, chatId, text);
                return true;
            }

            // Resolve database from payload carefully
            string targetDb = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            // remaining is the payload with any tenant prefix removed and is what the prefix
            // patterns below are matched against.
            string remaining = payload.Trim();

            // A payload such as "fleet_db_LOAD_12" sent to the fleet_db hook keeps targetDb and
            // leaves "LOAD_12"; the +1 drops the joining underscore.
            if (remaining.StartsWith(targetDb + "_", StringComparison.OrdinalIgnoreCase))
            {
                remaining = remaining.Substring(targetDb.Length + 1);
            }
            else
            {
                // Check if any of our known tenant DBs prefix this payload
                const string dbSuffix = "_db_";
                // dbIndex must be above zero, so a payload that begins with "_db_" is not treated
                // as carrying a tenant name.
                int dbIndex = payload.IndexOf(dbSuffix, StringComparison.OrdinalIgnoreCase);
                if (dbIndex > 0)
                {
                    // The minus one keeps "_db" but drops the trailing underscore: for
                    // "fleet_db_LOAD_12", dbIndex is 5, targetDb becomes the first 8 characters
                    // "fleet_db" and remaining starts at index 9, giving "LOAD_12".
                    targetDb = payload.Substring(0, dbIndex + dbSuffix.Length - 1);
                    remaining = payload.Substring(dbIndex + dbSuffix.Length);
                }
                else
                {
                    // Check for single-word tenant names prefix: demo_5_...
                    int firstUnderscore = payload.IndexOf('_');
                    // A leading word is taken as a tenant only when it contains one of a fixed set
                    // of name fragments; "_db" is then appended to form the database name.
                    if (firstUnderscore > 0)
                    {
                        string firstWord = payload.Substring(0, firstUnderscore);
                        if (firstWord.Contains("demo", StringComparison.OrdinalIgnoreCase) ||
                            firstWord.Contains("briterex", StringComparison.OrdinalIgnoreCase) ||
                            firstWord.Contains("nwb", StringComparison.OrdinalIgnoreCase) ||
                            firstWord.Contains("lorrevik", StringComparison.OrdinalIgnoreCase) ||
                            firstWord.Contains("talnomex", StringComparison.OrdinalIgnoreCase) ||
                            firstWord.Contains("abnormal", StringComparison.OrdinalIgnoreCase))
                        {
                            targetDb = firstWord.EndsWith("_db", StringComparison.OrdinalIgnoreCase) ? firstWord : firstWord + "_db";
                            remaining = payload.Substring(firstUnderscore + 1);
                        }
                    }
                }
            }

            // Credentials are resolved for the database named in the payload, which may differ
            // from the database of the webhook that received the update.
            var credentials = await ResolveBotCredentialsAsync(targetDb);
            string targetBotToken = credentials.botToken;

            if (string.IsNullOrWhiteSpace(targetBotToken))
            {
                _logger.LogWarning("Telegram Bot Token is not configured for database {Db}. Refusing to process on fallback bot.", targetDb);
                return false;
            }
            // Another company's database is used only when its bot is the bot this update came to.
            string hookDb = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            // When the payload names another tenant, that tenant's token must equal the receiving
            // bot's token, so one bot cannot act on a database served by a different bot.
            if (!string.Equals(targetDb, hookDb, StringComparison.OrdinalIgnoreCase) && targetBotToken != (await ResolveBotCredentialsAsync(hookDb)).botToken) return false;

            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(targetDb);
            
            // ---- 1. UNIFIED ROBUST TOKEN LOOKUP ----
            try
            {
                // The lookup uses the whole trimmed payload, tenant prefix included, because
                // stored tokens are matched as issued rather than as the stripped remainder.
                var linkRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT entity_type, entity_id, regno 
                    FROM telegram_dispatched_links 
                    WHERE token = @Token LIMIT 1;", new { Token = payload.Trim() });
                    
                // A row whose entity type is unknown or whose ID is not an integer falls through
                // to the prefix patterns below.
                if (linkRow != null)
                {
                    string linkEntity = Convert.ToString(linkRow.entity_type ?? "");
                    string entityId = Convert.ToString(linkRow.entity_id ?? "");
                    
                    if (linkEntity.ToUpperInvariant() == "DIESEL" && int.TryParse(entityId, out int dId))
                    {
                        var result = await DispatchFuelOrderAsync(targetDb, dId, chatId);
                        return result.Success;
                    }
                    else if (linkEntity.ToUpperInvariant() == "WASHBAY" && int.TryParse(entityId, out int wId))
                    {
                        var result = await DispatchWashbayOrderAsync(targetDb, wId, chatId);
                        return result.Success;
                    }
                    else if (linkEntity.ToUpperInvariant() == "LOAD" && int.TryParse(entityId, out int lId))
                    {
                        var result = await DispatchLoadAsync(targetDb, lId);
                        return result.Success;
                    }
                }
            }
            catch (Exception exLink)
            {
                // A failed token query, for example when the links table is absent, is only logged
                // so the prefix patterns still get a chance.
                _logger.LogWarning(exLink, "Could not check telegram_dispatched_links for token {Token}", payload);
            }

            // ---- 2. FALLBACK BACKWARD COMPATIBILITY STRING MATCHING ----
            // Check PRETRIP come first
            if (remaining.StartsWith("PRETRIP_", StringComparison.OrdinalIgnoreCase))
            {
                // Eight is the length of "PRETRIP_", so "PRETRIP_42" yields "42"; a non-numeric ID
                // falls through to the later patterns.
                string idStr = remaining.Substring(8);
                if (int.TryParse(idStr, out int pretripId))
                {
                    // The deep link is routed through the pre-trip callback handler with a
                    // synthetic callback query carrying ID "0" and the sender, or an empty user
                    // when none was given.
                    bool pretripSuccess = await HandlePreTripCallbackAsync(targetDb, targetBotToken, chatId, "pretrip_start", pretripId.ToString(),
                        new[] { "pretrip_start", targetDb, pretripId.ToString() },
                        new TelegramCallbackQuery { Id = "0", From = from ?? new TelegramUser() });
                    return pretripSuccess;
                }
            }

            if (remaining.StartsWith("TRUCK_", StringComparison.OrdinalIgnoreCase))
            {
                // The registration is trimmed and upper-cased before pairing, so "TRUCK_kc90cggp"
                // pairs the truck registered as "KC90CGGP".
                string truckReg = remaining.Substring(6).Trim().ToUpperInvariant();
                return await PairTruckDriverWithSignoutAsync(conn, targetDb, targetBotToken, chatId, truckReg, from);
            }

            // Parse load ID
            string loadPart = remaining.StartsWith("LOAD_", StringComparison.OrdinalIgnoreCase)
                ? remaining.Substring(5)
                : (remaining.StartsWith("L", StringComparison.OrdinalIgnoreCase) ? remaining.Substring(1) : "");

            // Both "LOAD_12" and "L12" dispatch load 12; an L-prefixed value that is not an
            // integer, such as "LX", falls through to the diesel and washbay checks.
            if (!string.IsNullOrEmpty(loadPart) && int.TryParse(loadPart, out int loadId))
            {
                var result = await DispatchLoadAsync(targetDb, loadId);
                return result.Success;
            }

            // Parse diesel order ID
            string dieselPart = remaining.StartsWith("DIESEL_", StringComparison.OrdinalIgnoreCase)
                ? remaining.Substring(7)
                : (remaining.StartsWith("D", StringComparison.OrdinalIgnoreCase) ? remaining.Substring(1) : "");

            // "DIESEL_7" and "D7" both dispatch fuel order 7 for this chat.
            if (!string.IsNullOrEmpty(dieselPart) && int.TryParse(dieselPart, out int orderId))
            {
                var result = await DispatchFuelOrderAsync(targetDb, orderId, chatId);
                return result.Success;
            }

            // Parse washbay order ID
            string washbayPart = remaining.StartsWith("WASHBAY_", StringComparison.OrdinalIgnoreCase)
                ? remaining.Substring(8)
                : (remaining.StartsWith("WASH_", StringComparison.OrdinalIgnoreCase)
                    ? remaining.Substring(5)
                    : (remaining.StartsWith("W", StringComparison.OrdinalIgnoreCase) ? remaining.Substring(1) : ""));

            // Washbay IDs accept three forms, "WASHBAY_3", "WASH_3" and "W3"; the longer prefixes
            // are tested first so their letters are not read as part of the ID.
            if (!string.IsNullOrEmpty(washbayPart) && int.TryParse(washbayPart, out int washId))
            {
                var result = await DispatchWashbayOrderAsync(targetDb, washId, chatId);
                return result.Success;
            }

            // User self-pairing
            if (remaining.StartsWith("USER_", StringComparison.OrdinalIgnoreCase))
            {
                string userCode = remaining.Substring(5).Trim();
                // The display name joins first and last name and trims, so a user with only a
                // first name shows no trailing space.
                string staffName = ((from?.FirstName ?? "") + " " + (from?.LastName ?? "")).Trim();
                // The reply goes out whether pairing succeeded or not, and the method returns true
                // in both cases.
                bool userPaired = await PairUserChatIdAsync(targetDb, userCode, chatId, from?.Username);
                string userText = userPaired
                    ? $"👤 *Staff Account Paired Successfully!*\n\n" +
                      $"*User Code:* `{userCode}`\n" +
                      $"*Telegram User:* {staffName} (@{from?.Username ?? "N/A"})\n" +
                      $"*Tenant:* {targetDb}\n\n" +
                      $"✅ You are now linked to receive real-time Telegram alerts for:\n" +
                      $"• Fuel orders where you are the 1st or 2nd controller\n" +
                      $"• Washbay orders created by your account"
                    : $"⚠️ Could not find user code `{userCode}` in staff table (`workemail`).";
                await SendMessageAsync(targetBotToken, chatId, userText);
                return true;
            }

            // The raw payload is echoed back so the user can report exactly what the QR code
            // carried.
            string fallbackText =
                $"⚠️ *QR Link Not Recognized or Expired*\n\n" +
                $"Token received: `{payload}`\n\n" +
                $"This QR code could not be matched to an active truck cab, trip load, fuel order, or washbay voucher.\n" +
                $"• If you are pairing a truck cab, you can also send:\n" +
                $"`/claim <TRUCK_REG>` (e.g. `/claim KC90CGGP`)\n" +
                $"• Or request a fresh dispatch voucher from your fleet controller.";

            await SendMessageAsync(targetBotToken, chatId, fallbackText);
            return true;
        }

        /// <summary>
        /// Claims a truck by registration on the receiving bot's own database only; unlike start,
        /// no tenant is parsed from the input.
        /// </summary>
        private async Task<bool> HandleClaimCommandAsync(string companyDb, long chatId, string regno, TelegramUser? from)
        {
            string db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;

            var credentials = await ResolveBotCredentialsAsync(db);
            string botToken = credentials.botToken;

            if (string.IsNullOrWhiteSpace(botToken))
            {
                return false;
            }

            // A missing registration gets a usage hint and counts as handled rather than failed.
            if (string.IsNullOrWhiteSpace(regno))
            {
                await SendMessageAsync(botToken, chatId, "Usage: `/claim <REGNO>`\nExample: `/claim KC90CGGP`");
                return true;
            }

            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
            
            // The connection is passed in and disposed here when the method returns.
            return await PairTruckDriverWithSignoutAsync(conn, db, botToken, chatId, regno, from);
        }

        /// <summary>
        /// Ends every truck session tied to this chat and records each one as a manual sign-out in
        /// the session history.
        /// </summary>
        private async Task<bool> HandleSignOutCommandAsync(string companyDb, long chatId, TelegramUser? from)
        {
            string db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            var credentials = await ResolveBotCredentialsAsync(db);
            string botToken = credentials.botToken;

            if (string.IsNullOrWhiteSpace(botToken))
            {
                return false;
            }

            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
            
            // Ensure tables exist
            await EnsureTruckSessionHistoryTableAsync(conn);

            // Current sessions are read first; the mappings table is consulted only when no
            // session row exists for this chat.
            var activeSessions = (await conn.QueryAsync<dynamic>(@"
                SELECT regno, driver_name 
                FROM telegram_truck_sessions 
                WHERE telegram_chat_id = @ChatId", new { ChatId = chatId })).ToList();

            if (activeSessions.Count == 0)
            {
                var legacySessions = await conn.QueryAsync<dynamic>(@"
                    SELECT regno, driver_name 
                    FROM telegram_truck_mappings 
                    WHERE telegram_chat_id = @ChatId", new { ChatId = chatId });
                activeSessions = legacySessions.ToList();
            }

            // With nothing found in either table, the user is told so and nothing is deleted or
            // recorded.
            if (activeSessions.Count == 0)
            {
                await SendMessageAsync(botToken, chatId, "ℹ️ You are not currently signed into any truck cab.");
                return true;
            }

            // Registrations are listed comma-separated in the reply, with a null registration
            // shown as empty.
            var trucksList = string.Join(", ", activeSessions.Select(s => (string)(s.regno ?? "")));
            var driverName = ((from?.FirstName ?? "") + " " + (from?.LastName ?? "")).Trim();
            // The name falls back from full name to username to "Driver #" plus the chat ID, and
            // the same value goes into each history row.
            if (string.IsNullOrWhiteSpace(driverName))
                driverName = from?.Username ?? $"Driver #{chatId}";

            // Rows are deleted from both tables whichever one supplied the sessions, so no stale
            // pairing remains in either.
            await conn.ExecuteAsync("DELETE FROM telegram_truck_sessions WHERE telegram_chat_id = @ChatId;", new { ChatId = chatId });
            await conn.ExecuteAsync("DELETE FROM telegram_truck_mappings WHERE telegram_chat_id = @ChatId;", new { ChatId = chatId });
            try
            {
                // Clearing conversation state is best-effort; a failure there does not stop the
                // sign-out.
                await conn.ExecuteAsync("DELETE FROM telegram_user_states WHERE chat_id = @ChatId;", new { ChatId = chatId });
            }
            catch { }

            // One history row is written per ended session, and a failed insert is skipped so the
            // remaining rows and the reply still go through.
            foreach (var session in activeSessions)
            {
                try
                {
                    await conn.ExecuteAsync(@"
                        INSERT INTO telegram_truck_session_history 
                            (regno, telegram_chat_id, driver_name, action, created_at)
                        VALUES 
                            (@RegNo, @ChatId, @DriverName, 'MANUAL_SIGN_OUT', NOW());",
                        new { RegNo = (string)(session.regno ?? ""), ChatId = chatId, DriverName = driverName });
                }
                catch { }
            }

            string text =
                $"👋 *Successfully Signed Out!*\n\n" +
                $"*Vehicle(s):* `{trucksList}`\n" +
                $"*Driver:* `{driverName}`\n\n" +
                $"You have ended your shift for this truck. You will no longer receive dispatch or fuel voucher notifications until you scan another truck cab QR code.";

            // The confirmation is sent after all deletions, so it reflects the sessions that were
            // actually removed.
            await SendMessageAsync(botToken, chatId, text);
            return true;
        }
    }
}
