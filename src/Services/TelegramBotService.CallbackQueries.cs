/*
 * Handles presses of Telegram inline buttons. The callback data is parsed as "action:database:id",
 * or as "action:id", which uses the bot's own database. When another database is named, it is
 * accepted only if that database's bot token matches this bot's token; a connection to it is then
 * opened. Pre-trip actions go to their own handler. Cab actions sign the driver out or report open
 * trips and unconfirmed fuel orders for a registration. Load actions stamp times on loadcons and
 * send the next step's buttons, whose callback data comes back into this method. Fuel and washbay
 * actions store a pending state row so a later reply can be tied to the order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        /// <summary>
        /// Returns false only when the data has fewer than two parts or the named database fails
        /// the token check; every other input returns true, including actions no branch matches.
        /// The load, fuel and washbay branches expect a numeric id, because int.Parse throws on
        /// anything else.
        /// </summary>
        private async Task<bool> HandleCallbackQueryAsync(string companyDb, TelegramCallbackQuery callback)
        {
            string data = callback.Data ?? string.Empty;
            // When the callback carries no message, the sender's user id is used as the chat to
            // reply to.
            long chatId = callback.Message?.Chat?.Id ?? callback.From.Id;

            // Format: action:database:id
            var parts = data.Split(':');
            // A bare "cab_signout" has one part and is rejected here, so even actions that use no
            // id still need a second segment.
            if (parts.Length < 2) return false;

            string action = parts[0];
            // An empty or blank companyDb falls back to the connection factory's default database
            // name.
            string botDb = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            // For example, "load_start:fleet:42" gives db "fleet" and id "42", while
            // "load_start:42" gives the bot's database and id "42".
            string db = parts.Length >= 3 ? parts[1] : botDb;
            string entityId = parts.Length >= 3 ? parts[2] : parts[1];

            // This token belongs to the target database and is used for every answer and message
            // sent below.
            var (token, _, _) = await ResolveBotCredentialsAsync(db);
            // Another company's database is used only when its bot is the bot this update came to.
            if (!string.Equals(db, botDb, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrEmpty(token) || token != (await ResolveBotCredentialsAsync(botDb)).botToken)) return false;
            // The connection is opened only after the token check passes, and it is disposed when
            // the method returns. The pre-trip branch is given the database name rather than this
            // connection.
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            // Handle Pre-Trip Inspection
            if (action.StartsWith("pretrip_"))
            {
                // The full parts array is passed so the pre-trip handler can read segments beyond
                // the third.
                return await HandlePreTripCallbackAsync(db, token, chatId, action, entityId, parts, callback);
            }

            // Handle Cab Sign-Out
            if (action == "cab_signout")
            {
                // The callback is answered before signing out, which stops the button's loading
                // spinner on the client while the sign-out runs.
                await AnswerCallbackAsync(token, callback.Id, "Signing out...");
                await HandleSignOutCommandAsync(db, chatId, callback.From);
                return true;
            }

            // Handle Cab Status Check
            if (action == "cab_status")
            {
                // The registration is normalised: for example, "abc 123-gp" becomes "ABC123GP".
                // The SQL applies the same normalisation to the stored column, so differences in
                // spacing, dashes or case still match.
                string cleanReg = entityId.Replace(" ", "").Replace("-", "").ToUpperInvariant();

                // Returns at most three loads that are not offloaded, newest LOADCONNO first. A
                // NULL OFFLOADED counts as still open.
                var activeLoads = await conn.QueryAsync(@"
                    SELECT LOADCONNO, ORDERNO, FROMNAME, TONAME, SUBCODE, DRIVERNAME
                    FROM loadcons 
                    WHERE UPPER(REPLACE(REPLACE(REGNO, ' ', ''), '-', '')) = @Reg
                      AND (OFFLOADED IS NULL OR OFFLOADED != 'Y')
                    ORDER BY LOADCONNO DESC LIMIT 3;", new { Reg = cleanReg });

                // A fuel order counts as pending while CRCONFIRM is NULL or anything other than
                // 'Y'. At most three are returned, newest order first.
                var pendingFuel = await conn.QueryAsync(@"
                    SELECT ODERNO, ORDERDATE, ORDERLITER, DEPOTNAME, DRIVERNAME
                    FROM dieseltrans
                    WHERE UPPER(REPLACE(REPLACE(HORSEREGNO, ' ', ''), '-', '')) = @Reg
                      AND (CRCONFIRM IS NULL OR CRCONFIRM != 'Y')
                    ORDER BY ODERNO DESC LIMIT 3;", new { Reg = cleanReg });

                // The results are copied into lists so the count check and the text formatting
                // below work on the same rows.
                var loadList = activeLoads.ToList();
                var fuelList = pendingFuel.ToList();

                string loadsText = loadList.Count > 0
                    ? string.Join("\n", loadList.Select(l => $"• Trip #{l.LOADCONNO}: {l.FROMNAME} ➔ {l.TONAME}"))
                    : "• No active open trips";

                string fuelText = fuelList.Count > 0
                    ? string.Join("\n", fuelList.Select(f => $"• Fuel Order #{f.ODERNO}: {f.ORDERLITER}L at {f.DEPOTNAME}"))
                    : "• No pending fuel orders";

                string statusMsg = $"📋 *Cab Status for* `{cleanReg}`\n\n" +
                                   $"*Active Trips:*\n{loadsText}\n\n" +
                                   $"*Pending Fuel Vouchers:*\n{fuelText}";

                await AnswerCallbackAsync(token, callback.Id, "Status fetched!");
                await SendMessageAsync(token, chatId, statusMsg);
                return true;
            }

            // Handle Load button actions
            if (action == "load_start")
            {
                // COALESCE keeps the first recorded times, so tapping Start again does not move
                // the loading start or arrival times.
                int loadconNo = int.Parse(entityId);
                await conn.ExecuteAsync(@"
                    UPDATE loadcons 
                    SET LOADINGST = COALESCE(LOADINGST, NOW()),
                        LOADINGARRTIME = COALESCE(LOADINGARRTIME, NOW())
                    WHERE LOADCONNO = @Id;", new { Id = loadconNo });

                string responseMsg = $"🚛 *Loading Started on Load #{loadconNo}!*\n\n" +
                                     $"When loading is complete, please tap *[ ⚖️ Weighbridge Slip ]* and send a clear photo of the weighbridge docket.";
                
                var inlineMarkup = new TelegramInlineKeyboardMarkup
                {
                    InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                    {
                        new() {
                            // Each button's data repeats the database and load number, so the next
                            // tap routes back to the same company database. Telegram limits
                            // callback data to 64 bytes, and this text must fit within that.
                            new TelegramInlineKeyboardButton { Text = "⚖️ Weighbridge Slip", CallbackData = $"load_wb_prompt:{db}:{loadconNo}" }, 
                            new TelegramInlineKeyboardButton { Text = "🛣️ In Transit", CallbackData = $"load_transit:{db}:{loadconNo}" }
                        }
                    }
                };

                await SendMessageAsync(token, chatId, responseMsg, inlineMarkup);
                await AnswerCallbackAsync(token, callback.Id, "Loading started recorded!");
                return true;
            }
            if (action == "load_transit")
            {
                int loadconNo = int.Parse(entityId);
                // Marks the load as loaded and keeps any existing departure time. The intercompany
                // service is then told that the load is loaded but not yet offloaded.
                await conn.ExecuteAsync(@"
                    UPDATE loadcons 
                    SET LOADINGDEPTIME = COALESCE(LOADINGDEPTIME, NOW()),
                        LOADED = 'Y'
                    WHERE LOADCONNO = @Id;", new { Id = loadconNo });

                // Notify client company
                await _intercompanyLoadService.SyncClientLoadStatusAsync(loadconNo, isLoaded: true, isOffloaded: false);

                string responseMsg = $"🛣️ *Trip #{loadconNo} is now IN TRANSIT!*\n\n" +
                                     $"Drive safely. When you arrive at the offloading destination, tap *[ 🏗️ Start Offloading ]*.";
                
                var inlineMarkup = new TelegramInlineKeyboardMarkup
                {
                    InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                    {
                        new() { 
                            // Both buttons are offered, so a driver can mark the load offloaded
                            // without first logging arrival.
                            new TelegramInlineKeyboardButton { Text = "🏗️ Start Offloading", CallbackData = $"load_offload_start:{db}:{loadconNo}" }, 
                            new TelegramInlineKeyboardButton { Text = "📦 Offloaded", CallbackData = $"load_offloaded:{db}:{loadconNo}" }
                        }
                    }
                };

                await SendMessageAsync(token, chatId, responseMsg, inlineMarkup);
                await AnswerCallbackAsync(token, callback.Id, "Trip marked In Transit!");
                return true;
            }
            if (action == "load_offload_start")
            {
                int loadconNo = int.Parse(entityId);
                // The first tap stamps both offloading arrival and start with the same time; later
                // taps leave both unchanged.
                await conn.ExecuteAsync(@"
                    UPDATE loadcons 
                    SET OFFLOADINGARRTIME = COALESCE(OFFLOADINGARRTIME, NOW()),
                        OFFLOADINGST = COALESCE(OFFLOADINGST, NOW())
                    WHERE LOADCONNO = @Id;", new { Id = loadconNo });

                string responseMsg = $"🏗️ *Offloading in Progress for Load #{loadconNo}*\n\n" +
                                     $"Once offloaded, tap *[ 📦 Offloaded ]* or send a photo of the signed delivery note / POD.";
                
                var inlineMarkup = new TelegramInlineKeyboardMarkup
                {
                    InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                    {
                        new() { 
                            new TelegramInlineKeyboardButton { Text = "📦 Offloaded", CallbackData = $"load_offloaded:{db}:{loadconNo}" }, 
                            new TelegramInlineKeyboardButton { Text = "📄 Upload Signed POD", CallbackData = $"load_pod_prompt:{db}:{loadconNo}" }
                        }
                    }
                };

                await SendMessageAsync(token, chatId, responseMsg, inlineMarkup);
                await AnswerCallbackAsync(token, callback.Id, "Offloading arrival logged!");
                return true;
            }
            if (action == "load_offloaded")
            {
                int loadconNo = int.Parse(entityId);
                // Setting OFFLOADED to 'Y' drops this load from the cab status list of open trips.
                // The intercompany service is then told the load is both loaded and offloaded, and
                // is given the current local time.
                await conn.ExecuteAsync(@"
                    UPDATE loadcons 
                    SET OFFLOADED = 'Y',
                        OFFLOADEDDATE = COALESCE(OFFLOADEDDATE, NOW()),
                        OFFLOADINGET = COALESCE(OFFLOADINGET, NOW())
                    WHERE LOADCONNO = @Id;", new { Id = loadconNo });

                // Notify client company
                await _intercompanyLoadService.SyncClientLoadStatusAsync(loadconNo, isLoaded: true, isOffloaded: true, offloadedDate: DateTime.Now);

                string responseMsg = $"📦 *Load #{loadconNo} marked as Offloaded!*\n\n" +
                                     $"⚠️ *Paperwork Required:* Please send a clear, straight photo of the *Signed POD / Delivery Note* so finance can approve this load for payment/invoicing.";
                
                var inlineMarkup = new TelegramInlineKeyboardMarkup
                {
                    InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                    {
                        new() { new TelegramInlineKeyboardButton { Text = "📸 Send POD Photo Now", CallbackData = $"load_pod_prompt:{db}:{loadconNo}" } }
                    }
                };

                await SendMessageAsync(token, chatId, responseMsg, inlineMarkup);
                await AnswerCallbackAsync(token, callback.Id, "Load offloaded logged!");
                return true;
            }
            if (action == "load_wb_prompt" || action == "load_pod_prompt")
            {
                // These two prompts only answer and send a message. Unlike the fuel and washbay
                // branches, they write no pending state row.
                int loadconNo = int.Parse(entityId);
                string docType = action == "load_wb_prompt" ? "Weighbridge Slip" : "Signed POD";
                
                await AnswerCallbackAsync(token, callback.Id, $"Ready for {docType} photo");
                await SendMessageAsync(token, chatId, $"📷 Please take or attach a photo of the *{docType}* for Load #{loadconNo} right now:");
                return true;
            }

            // Handle Fuel Confirm direct prompt
            if (action == "fuel_confirm" || action == "fuel_slip_prompt")
            {
                // The id here is a fuel order number (ODERNO), not a load. It is stored against
                // the chat in _pendingFuelSlipOrders as well as in the database state written
                // below.
                int loadconNo = int.Parse(entityId);
                _pendingFuelSlipOrders[chatId] = loadconNo;

                // If this is a "fuel_confirm", automatically update CRCONFIRM = 'Y' in the main dieseltrans table immediately!
                if (action == "fuel_confirm")
                {
                    try
                    {
                        // Invoice figures that are already positive are kept; otherwise the
                        // ordered figures are copied. For example, INVOICELITERS 0 with ORDERLITER
                        // 400 becomes 400. A failure is only logged, so the driver still gets the
                        // prompt.
                        await conn.ExecuteAsync(@"
                            UPDATE dieseltrans 
                            SET CRCONFIRM = 'Y',
                                telegram_fuel_confirmed = 'Y',
                                INVOICELITERS = CASE WHEN INVOICELITERS > 0 THEN INVOICELITERS ELSE ORDERLITER END,
                                INVOICEAMOUNT = CASE WHEN INVOICEAMOUNT > 0 THEN INVOICEAMOUNT ELSE ORDERAMOUNT END
                            WHERE ODERNO = @OrderNo;", new { OrderNo = loadconNo });
                    }
                    catch (Exception creEx) {
                        _logger.LogWarning(creEx, "Could not update CRCONFIRM on order {OrderNo}", loadconNo);
                    }
                        
                    // Save persistent telegram conversation state for 4 hours to survive server restarts / IIS recycles
                    try {
                        await EnsureTelegramUserStatesTableAsync(conn);
                        // On a key collision the existing row is overwritten with the new action,
                        // order and a fresh four-hour expiry. Each press therefore replaces the
                        // earlier pending state rather than adding a row. The order number is
                        // stored as text.
                        await conn.ExecuteAsync(@"
                            INSERT INTO telegram_user_states (chat_id, company_db, state_action, entity_id, created_at, expires_at)
                            VALUES (@ChatId, @Db, 'FUEL_CONFIRM_AWAITING_ODO_DOCKET', @OrderNo, NOW(), DATE_ADD(NOW(), INTERVAL 4 HOUR))
                            ON DUPLICATE KEY UPDATE 
                                company_db = @Db, state_action = 'FUEL_CONFIRM_AWAITING_ODO_DOCKET', entity_id = @OrderNo, 
                                created_at = NOW(), expires_at = DATE_ADD(NOW(), INTERVAL 4 HOUR);",
                            new { ChatId = chatId, Db = db, OrderNo = loadconNo.ToString() });
                    } catch (Exception stEx) {
                        _logger.LogWarning(stEx, "Could not persist telegram user state for chat {ChatId}", chatId);
                    }

                    await AnswerCallbackAsync(token, callback.Id, $"Fuel Order #{loadconNo} selected");
                    
                    // The message shows two accepted reply layouts, with and without units and
                    // commas.
                    await SendMessageAsync(token, chatId,
                        $"⛽ *Fuel Order #{loadconNo} - Confirm Fuel Filled*\n\n" +
                        $"Please reply with the *Litres Filled*, *Odometer Reading*, and *Docket Number*:\n\n" +
                        $"_Example:_ `400.00 L, 125550 km, DOK12345`\n" +
                        $"_(or simply: `400 125550 DOK12345`)_");

                    // The early return keeps the FUEL_SLIP state below from replacing the confirm
                    // state just written.
                    return true;
                }
                
                // Save persistent state for fuel slip attachment
                try {
                    // This is the fuel_slip_prompt path. It uses the same upsert as above, but
                    // with the FUEL_SLIP action and without touching dieseltrans.
                    await EnsureTelegramUserStatesTableAsync(conn);
                    await conn.ExecuteAsync(@"
                        INSERT INTO telegram_user_states (chat_id, company_db, state_action, entity_id, created_at, expires_at)
                        VALUES (@ChatId, @Db, 'FUEL_SLIP', @OrderNo, NOW(), DATE_ADD(NOW(), INTERVAL 4 HOUR))
                        ON DUPLICATE KEY UPDATE 
                            company_db = @Db, state_action = 'FUEL_SLIP', entity_id = @OrderNo, 
                            created_at = NOW(), expires_at = DATE_ADD(NOW(), INTERVAL 4 HOUR);",
                        new { ChatId = chatId, Db = db, OrderNo = loadconNo.ToString() });
                } catch (Exception stEx) {
                    _logger.LogWarning(stEx, "Could not persist telegram user state for chat {ChatId}", chatId);
                }

                await AnswerCallbackAsync(token, callback.Id, $"Ready for fuel slip #{loadconNo}");
                await SendMessageAsync(token, chatId,
                    $"📸 Please take or attach a clear photo of the *Fuel Pump Slip / Docket* for Fuel Order #{loadconNo}:");

                return true;
            }

            // Handle Washbay Slip attachment
            if (action == "washbay_slip_prompt" || action == "washbay_confirm")
            {
                // Both washbay actions follow the same steps: the id is treated as a washbay
                // order, and a WASHBAY_SLIP state is stored for four hours.
                int loadconNo = int.Parse(entityId);
                
                // Save persistent state for washbay slip attachment
                try {
                    await EnsureTelegramUserStatesTableAsync(conn);
                    await conn.ExecuteAsync(@"
                        INSERT INTO telegram_user_states (chat_id, company_db, state_action, entity_id, created_at, expires_at)
                        VALUES (@ChatId, @Db, 'WASHBAY_SLIP', @OrderNo, NOW(), DATE_ADD(NOW(), INTERVAL 4 HOUR))
                        ON DUPLICATE KEY UPDATE 
                            company_db = @Db, state_action = 'WASHBAY_SLIP', entity_id = @OrderNo, 
                            created_at = NOW(), expires_at = DATE_ADD(NOW(), INTERVAL 4 HOUR);",
                        new { ChatId = chatId, Db = db, OrderNo = loadconNo.ToString() });
                } catch (Exception stEx) {
                    _logger.LogWarning(stEx, "Could not persist telegram user state for chat {ChatId}", chatId);
                }

                await AnswerCallbackAsync(token, callback.Id, $"Ready for washbay docket #{loadconNo}");
                await SendMessageAsync(token, chatId,
                    $"📸 Please take or attach a clear photo of the *Washbay Docket / Slip* for Washbay Order #{loadconNo}:");

                return true;
            }

            // Actions that match no branch still count as handled, although no answer or message
            // is sent.
            return true;
        }
    }
}
