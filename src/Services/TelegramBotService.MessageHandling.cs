/*
 * Routes one incoming Telegram message to a handler by testing its content in a fixed priority
 * order: the sender's own contact card, photo or document uploads, chat-id commands, /start,
 * /claim, sign-out commands, then unexpired conversational states stored in telegram_user_states,
 * and finally a welcome text. Each branch works against companyDb, or the connection factory's
 * default database when companyDb is blank, and resolves bot credentials there before replying.
 * The first matching branch ends processing, so moving a check changes which inputs later branches
 * ever see.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        /// <summary>
        /// Returns the chosen handler's result, or true once an inline branch has dealt with the
        /// message; it returns false only when the fallback finds no bot token.
        /// </summary>
        private async Task<bool> HandleMessageAsync(string companyDb, TelegramMessage message)
        {
            long chatId = message.Chat.Id;
            // A null text becomes empty, so the string tests below never throw and contact-only or
            // media-only messages still pass through them.
            string text = message.Text?.Trim() ?? string.Empty;

            // -------------------------------------------------------------------------
            // 1. CONTACT SHARING (Link Controller Phone to workemail.cellnumber), only the sender's own contact card
            // -------------------------------------------------------------------------
            if (message.Contact != null && message.From != null && message.Contact.UserId == message.From.Id)
            {
                // Only reached when the card's UserId equals the sender's id, so a forwarded card
                // belonging to someone else falls through to the later checks instead.
                string defaultDb = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
                var phone = message.Contact.PhoneNumber;
                
                // The linking result only selects which of the two reply texts is sent; a reply
                // goes out either way and the branch returns true.
                var linked = await LinkUserTelegramByPhoneAsync(defaultDb, phone, chatId, message.From?.Username, message.Contact.FirstName, message.Contact.LastName);
                var bot = await ResolveBotCredentialsAsync(defaultDb);
                string botToken = bot.Item1;
                // A null LastName concatenates as empty, so "Ann" plus a space plus null gives
                // "Ann " and Trim leaves "Ann".
                string fullName = (message.Contact.FirstName + " " + message.Contact.LastName).Trim();

                string replyText = linked
                    ? $"📱 *Phone Number Verified & Paired!*\n\n" +
                      $"*Mobile:* `{phone}`\n" +
                      $"*Name:* {fullName}\n\n" +
                      $"✅ Your Telegram account is now matched with your TalnoMex staff profile in `workemail`.\n" +
                      $"You will receive real-time notifications for fuel orders and washbay vouchers."
                    : $"📱 *Phone Number Registered!*\n\n" +
                      $"*Mobile:* `{phone}`\n" +
                      $"*Name:* {fullName}\n\n" +
                      $"We have recorded your mobile number. Once linked to your user profile in `workemail` (cellnumber), order notifications will dispatch directly to this chat.";

                await SendMessageAsync(botToken, chatId, replyText, null);
                return true;
            }

            // -------------------------------------------------------------------------
            // 2. MEDIA UPLOAD (Photograph / Scan Documents for Orders & Telemetry)
            // -------------------------------------------------------------------------
            if ((message.Photo != null && message.Photo.Count > 0) || message.Document != null)
            {
                // Uploads are handed off here before any command or stored state is examined, so a
                // pending conversation never sees a photo or document message.
                return await HandleMediaUploadAsync(companyDb, message);
            }

            // -------------------------------------------------------------------------
            // 3. /myid COMMAND
            // -------------------------------------------------------------------------
            if (text.Equals("/myid", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("/id", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("/chatid", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("/whoami", StringComparison.OrdinalIgnoreCase))
            {
                string defaultDb = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
                var botMyid = await ResolveBotCredentialsAsync(defaultDb);
                string botTokenMyid = botMyid.Item1;
                // With no token nothing is sent, yet true is still returned, so the message counts
                // as handled and the fallback is skipped.
                if (!string.IsNullOrWhiteSpace(botTokenMyid))
                {
                    string reply = $"🆔 *Your Telegram Chat ID:*\n`{chatId}`\n" +
                                   $"_(Tap the number above to copy)_\n\n" +
                                   $"📋 *How to Link Your Account:*\n" +
                                   $"• Copy your Chat ID above (`{chatId}`).\n" +
                                   $"• Open the TalnoMex Dashboard and go to *User Access* (or your controller profile).\n" +
                                   $"• Paste it into the *Telegram Chat ID* field and save.\n\n" +
                                   $"✅ You will then automatically receive digital fuel vouchers and dispatch notifications in this chat.";

                    await SendMessageAsync(botTokenMyid, chatId, reply, null);
                }
                return true;
            }

            // -------------------------------------------------------------------------
            // 4. /start COMMAND
            // -------------------------------------------------------------------------
            if (text.StartsWith("/start", StringComparison.OrdinalIgnoreCase))
            {
                // "/start" is six characters long, so "/start abc123" yields the payload "abc123".
                // Because StartsWith is used, "/startx" also lands here with payload "x".
                string commandPayload = text.Length > 6 ? text.Substring(6).Trim() : string.Empty;
                return await HandleStartCommandAsync(companyDb, chatId, commandPayload, message.From);
            }

            // -------------------------------------------------------------------------
            // 5. /claim COMMAND
            // -------------------------------------------------------------------------
            if (text.StartsWith("/claim", StringComparison.OrdinalIgnoreCase))
            {
                // "/claim kc90cggp" becomes "KC90CGGP"; a bare "/claim" passes an empty
                // registration to the handler.
                string truckReg = text.Length > 6 ? text.Substring(6).Trim().ToUpperInvariant() : string.Empty;
                return await HandleClaimCommandAsync(companyDb, chatId, truckReg, message.From);
            }

            // -------------------------------------------------------------------------
            // 5.4 /signout / /unclaim COMMAND (before any pending conversational state)
            // -------------------------------------------------------------------------
            if (text.StartsWith("/signout", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("/logout", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("/unclaim", StringComparison.OrdinalIgnoreCase))
            {
                // Any text after the command word is ignored, and all three spellings go to the
                // same handler.
                return await HandleSignOutCommandAsync(companyDb, chatId, message.From);
            }

            // -------------------------------------------------------------------------
            // 5.5 CONVERSATIONAL STATE HANDLING (Awaiting ODO Reading or Docket Photo)
            // -------------------------------------------------------------------------
            string activeDb = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            // The fuel-confirmation state is checked on its own connection, before the pre-trip
            // state, so it takes priority when both are active.
            using (var conn = _dbConnectionFactory.CreateConnectionForDatabase(activeDb))
            {
                await EnsureTelegramUserStatesTableAsync(conn);
                // Only unexpired rows with exactly this action are considered, and the newest one
                // wins.
                var fuelState = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT state_action, entity_id, company_db FROM telegram_user_states
                    WHERE chat_id = @ChatId AND expires_at > NOW() AND state_action = 'FUEL_CONFIRM_AWAITING_ODO_DOCKET'
                    ORDER BY created_at DESC LIMIT 1;", new { ChatId = chatId });

                int fuelOrderNo = 0;
                // entity_id is converted to a string and parsed, so both numeric and text columns
                // work. A missing, non-numeric or zero id skips this branch and moves on to the
                // pre-trip lookup.
                if (fuelState != null && int.TryParse(Convert.ToString(fuelState.entity_id), out fuelOrderNo) && fuelOrderNo > 0)
                {
                    // Despite its name, this variable holds the database name taken from the state
                    // row, falling back to activeDb. That database then drives both the credential
                    // lookup and the handler.
                    string phone = (string)(fuelState.company_db ?? activeDb);
                    var bot = await ResolveBotCredentialsAsync(phone);
                    string botToken = bot.Item1;
                    // The text may be empty here, for example when another user's contact card was
                    // sent.
                    return await HandleFuelConfirmOdoDocketTextMessageAsync(phone, botToken, chatId, text, fuelOrderNo);
                }
            }

            // -------------------------------------------------------------------------
            // 5.6 CONVERSATIONAL STATE TEXT CAPTURE (Pre-Trip Booking Start, Issue reporting, Comments)
            // -------------------------------------------------------------------------
            using (var conn = _dbConnectionFactory.CreateConnectionForDatabase(activeDb))
            {
                // The table check is repeated because this block opens a fresh connection.
                await EnsureTelegramUserStatesTableAsync(conn);
                // Matches any state whose action starts with the pre-trip prefix. Only the most
                // recent unexpired row is used.
                var pretripState = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT state_action, entity_id, company_db FROM telegram_user_states
                    WHERE chat_id = @ChatId AND expires_at > NOW() AND state_action LIKE 'PRETRIP_%'
                    ORDER BY created_at DESC LIMIT 1;", new { ChatId = chatId });

                if (pretripState != null)
                {
                    string stateAction = (string)pretripState.state_action;
                    string phone = (string)(pretripState.company_db ?? activeDb);
                    var bot = await ResolveBotCredentialsAsync(phone);
                    string botToken = bot.Item1;
                    // A null entity id is passed as an empty string rather than null.
                    string entityId = (string)(pretripState.entity_id ?? "");
                    // The whole message is passed along with its trimmed text, so the handler can
                    // read fields beyond the text.
                    return await HandlePreTripTextMessageAsync(phone, botToken, chatId, text, stateAction, entityId, message);
                }
            }

            // -------------------------------------------------------------------------
            // 7. FALLBACK
            // -------------------------------------------------------------------------
            string defaultDbFallback = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            var botFallback = await ResolveBotCredentialsAsync(defaultDbFallback);
            string botFallbackToken = botFallback.Item1;
            // This is the only path that returns false, signalling that nothing could be sent.
            if (string.IsNullOrWhiteSpace(botFallbackToken)) return false;

            // Any text not matched above, including unknown commands, receives this guide.
            string welcomeText = "👋 *Welcome to TalnoMex Transport Operations Bot*\n\n" +
                                 "• Scan your truck's cab QR code to pair your shift\n" +
                                 "• Or use `/claim <TRUCK_REG>` (e.g. `/claim KC90CGGP`)\n" +
                                 "• Use `/signout` to end your shift and disconnect from your truck\n" +
                                 "• Share your Contact card to link your Controller/Staff phone number\n" +
                                 "• When you receive a load or fuel voucher link, tap it to begin workflow buttons and document capture.";
            await SendMessageAsync(botFallbackToken, chatId, welcomeText, null);
            return true;
        }
    }
}
