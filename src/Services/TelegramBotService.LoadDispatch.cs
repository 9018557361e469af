/*
 * Sends a load consignment confirmation through Telegram to the first reachable recipient: a
 * paired truck cab, then a subcontractor desk chat, and otherwise it reports only a deep link.
 * DispatchLoadAsync resolves the company database and bot token and builds a deep link. It then
 * reads the consignment together with its contract, client, commodity and route names, and formats
 * a message with asterisk and backtick formatting plus an inline keyboard. One connection serves
 * the consignment, truck session and subcontractor lookups. Success is false only when the token
 * is missing or the consignment is not found.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        public async Task<Models.TelegramDispatchResult> DispatchLoadAsync(string companyDb, int loadconNo)
        {
            // A blank or whitespace companyDb falls back to the factory's default database name.
            // The resolved name is used for credentials, the deep link, the connection and every
            // callback payload.
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            var (token, botUsername, _) = await ResolveBotCredentialsAsync(db);

            // Starts as a failure so that the early returns for a missing token or missing
            // consignment report Success false without setting it again.
            var result = new Models.TelegramDispatchResult { Success = false };
            if (string.IsNullOrWhiteSpace(token))
            {
                result.Message = "Telegram Bot Token is not configured for this company.";
                return result;
            }

            // The deep link is fetched before the consignment lookup and stored on the result, so
            // it is present even when the consignment is missing or dispatch is suppressed.
            var deepLink = await GetLoadDeepLinkAsync(db, loadconNo);
            result.DeepLinkUrl = deepLink;

            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            // 1. Query load consignment details
            var load = await conn.QueryFirstOrDefaultAsync<dynamic>(
                @"
                SELECT l.*, c.CONTRACTNAME, COALESCE(c.no_send_message, 'N') AS ContractNoSendMessage, cl.DEB_NAME, com.NAME as COMMODITY_NAME,
                       lp_load.NAME as LoadingPoint, lp_off.NAME as OffloadingPoint
                FROM loadcons l
                LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                LEFT JOIN clients cl ON l.DEBCODE = cl.DEB_CODE
                LEFT JOIN commodities com ON l.COMMODITIESNO = com.NO
                LEFT JOIN loadinginfo lp_load ON l.LOADINGNO = lp_load.LOADINGNO
                LEFT JOIN loadinginfo lp_off ON l.OFFLOADINGNO = lp_off.LOADINGNO
                WHERE l.LOADCONNO = @Id",
                new { Id = loadconNo });

            if (load == null)
            {
                result.Message = $"Load consignment #{loadconNo} not found.";
                return result;
            }

            // A contract flag of Y, in any letter case, stops sending but still reports success. A
            // consignment with no matching contract gets N from the COALESCE, so dispatch
            // continues.
            if (string.Equals(Convert.ToString(load.ContractNoSendMessage ?? "N"), "Y", StringComparison.OrdinalIgnoreCase))
            {
                result.Success = true;
                result.Message = $"Telegram dispatch suppressed: Contract is configured with 'Do Not Send Message'.";
                _logger.LogInformation(
                    $"Telegram load dispatch suppressed for #{loadconNo}: Contract #{load.CONTRACTNO} has no_send_message enabled.");
                return result;
            }

            // Null columns become display defaults. An empty registration is still passed to the
            // truck session lookup below.
            var regno = (string)(load.REGNO ?? "");
            var subcode = (string)(load.SUBCODE ?? "");
            var debName = (string)(load.DEB_NAME ?? "Client");
            var commName = (string)(load.COMMODITY_NAME ?? "Commodity");
            var loadName = (string)(load.LoadingPoint ?? "Loading Point");
            var offName = (string)(load.OffloadingPoint ?? "Offload Point");
            // CINVTONS is preferred, LOADMASS is used when it is null, and 0 when both are null.
            // For example, CINVTONS null and LOADMASS 32.5 prints "32.50 tons" through the F2
            // format below.
            decimal cinvtons = Convert.ToDecimal(load.CINVTONS ?? load.LOADMASS ?? 0);

            var messageText =
                $"🚚 *LOAD CONFIRMATION #{loadconNo}*\n" +
                $"────────────────────────\n" +
                $"*Truck:* `{regno}`\n" +
                $"*Client:* {debName}\n" +
                $"*Commodity:* {commName}\n" +
                $"*Route:* {loadName} ➔ {offName}\n" +
                $"*Target Tons:* {cinvtons:F2} tons\n" +
                $"────────────────────────\n" +
                $"Tap below to manage your load workflow:";

            var keyboard = new TelegramInlineKeyboardMarkup
            {
                InlineKeyboard = new System.Collections.Generic.List<System.Collections.Generic.List<TelegramInlineKeyboardButton>>
                {
                    new System.Collections.Generic.List<TelegramInlineKeyboardButton>
                    {
                        // Callback data follow the form action:database:consignment, so
                        // consignment 1042 gives load_start:<db>:1042. Every button carries the
                        // resolved database so the callback can reach the right company.
                        new TelegramInlineKeyboardButton { Text = "🚛 Start Loading", CallbackData = $"load_start:{db}:{loadconNo}" },
                        new TelegramInlineKeyboardButton { Text = "⚖\uFE0F Weighbridge", CallbackData = $"load_wb_prompt:{db}:{loadconNo}" }
                    },
                    new System.Collections.Generic.List<TelegramInlineKeyboardButton>
                    {
                        new TelegramInlineKeyboardButton { Text = "🛣\uFE0F In Transit", CallbackData = $"load_transit:{db}:{loadconNo}" },
                        new TelegramInlineKeyboardButton { Text = "📦 Offloaded", CallbackData = $"load_offloaded:{db}:{loadconNo}" }
                    },
                    new System.Collections.Generic.List<TelegramInlineKeyboardButton>
                    {
                        new TelegramInlineKeyboardButton { Text = "📄 Upload Signed POD", CallbackData = $"load_pod_prompt:{db}:{loadconNo}" }
                    }
                }
            };

            // 2. Lookup Telegram session for truck cab
            var session = await conn.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT telegram_chat_id, driver_name FROM telegram_truck_sessions WHERE regno = @RegNo",
                new { RegNo = regno });

            // 3. Attempt direct cab dispatch
            if (session != null && session.telegram_chat_id != null)
            {
                // If this send fails, nothing is returned here; control falls through to the
                // subcontractor attempt.
                long chatId = Convert.ToInt64(session.telegram_chat_id);
                var success = await SendMessageAsync(token, chatId, messageText, keyboard);
                if (success)
                {
                    result.Success = true;
                    result.SentChatId = chatId;
                    result.RecipientType = "TRUCK_CAB";
                    result.Message = $"Dispatched directly to paired truck cab ({session.driver_name ?? regno}).";
                    return result;
                }
            }

            // 4. Fallback: dispatch to subcontractor allocation group/DM
            if (!string.IsNullOrWhiteSpace(subcode))
            {
                // The consignment's SUBCODE is matched against crnumber to find the
                // subcontractor's Telegram chat.
                var subDesk = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT telegram_chat_id, telegram_group_title FROM subgeneralinfo WHERE crnumber = @SubCode",
                    new { SubCode = subcode });

                if (subDesk != null && subDesk.telegram_chat_id != null)
                {
                    long chatId = Convert.ToInt64(subDesk.telegram_chat_id);
                    // Unlike the cab message, this copy is prefixed with an allocation header
                    // naming the subcontractor and ends with the deep link, so the desk can pass
                    // it to the driver.
                    var subMessage = $"📋 *SUBCONTRACTOR LOAD ALLOCATED*\n*Subcontractor:* {subcode}\n" + messageText + $"\n\n📲 *Driver Access Link:* {deepLink}";
                    
                    var success = await SendMessageAsync(token, chatId, subMessage, keyboard);
                    if (success)
                    {
                        result.Success = true;
                        result.SentChatId = chatId;
                        result.RecipientType = "SUB_GROUP";
                        result.Message = $"Dispatched to subcontractor desk ({subDesk.telegram_group_title ?? subcode}).";
                        return result;
                    }
                }
            }

            // Reached when neither chat is paired or both sends failed. It still reports success,
            // with SentChatId left unset and only the deep link available.
            result.Success = true;
            result.RecipientType = "LINK_ONLY";
            result.Message = "Deep link generated. Truck or subcontractor desk is not currently paired.";
            return result;
        }
    }
}
