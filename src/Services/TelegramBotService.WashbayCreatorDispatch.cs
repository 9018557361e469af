/*
 * Sends a washbay order confirmation to the Telegram chat of the staff member recorded as the
 * order's creator. It first resolves the bot credentials and the company database, then checks the
 * company-level toggles and the depot's quiet flag. Next it loads the order, its wash services and
 * its linked trailers, and builds a formatted message with a single button that opens the Mini App
 * deep link. The creator is looked up in workemail by the CAPTUREBY code; if no chat id is stored
 * there, a phone-number mapping may supply one, which is written back. Every exit path returns a
 * TelegramDispatchResult whose Message explains the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using QRCoder;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        /// <summary>
        /// Expected failures come back as a result instead of an exception. Success becomes true
        /// only when a message is actually sent, or when the depot deliberately suppresses sending,
        /// in which case nothing is sent.
        /// </summary>
        public async Task<TelegramDispatchResult> DispatchWashbayOrderToCreatorAsync(string companyDb, int orderNo)
        {
            // A null or whitespace companyDb falls back to the factory's default database name, so
            // the credentials and the connection both use the same database.
            string db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            var (token, botUsername, _) = await ResolveBotCredentialsAsync(db);
            // Both lists are created up front, so callers can read RecipientNames and SentChatIds
            // on every early return without checking for null.
            var result = new TelegramDispatchResult { Success = false, RecipientType = "WASHBAY_CREATOR", RecipientNames = new List<string>(), SentChatIds = new List<long>() };

            if (string.IsNullOrWhiteSpace(token))
            {
                result.Message = "Telegram Bot Token is not configured for this company.";
                return result;
            }

            // The connection is opened only after a token is known to exist, and using var
            // disposes it when the method returns.
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            // 1. Check master toggles on companyinfo
            var settings = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT telegram_enabled, telegram_notify_washbay_creator FROM companyinfo LIMIT 1;");
            // If companyinfo has no row, both toggles count as on. Only an explicit "N" (in any
            // case) blocks sending, so null or any other value lets dispatch continue.
            if (settings != null)
            {
                if (string.Equals((string)settings.telegram_enabled, "N", StringComparison.OrdinalIgnoreCase))
                {
                    result.Message = "Telegram integration is disabled in company settings.";
                    return result;
                }
                if (string.Equals((string)settings.telegram_notify_washbay_creator, "N", StringComparison.OrdinalIgnoreCase))
                {
                    result.Message = "Telegram notifications for washbay order creator are disabled in company settings.";
                    return result;
                }
            }

            // 2. Fetch Washbay Order Details
            var order = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT wt.ORDERNO, wt.HORSEREGNO, wt.FLEETNO, wt.ORDERDATE, wt.TIMEIN, wt.TIMEOUT,
                       wt.DEPOTCODE, COALESCE(d.DEPOTNAME, wt.DEPOTCODE) AS DEPOTNAME, wt.DEPOTPRICE, wt.AMOUNT, 
                       wt.CAPTUREBY, wt.CAPTUREDATETIME, wt.DRIVER, wt.DOCKET, wt.SUBCODE, 
                       wt.externalorderno, wt.tfnorderno,
                       COALESCE(d.no_send_message, 'N') AS no_send_message
                FROM washbaytrans wt
                LEFT JOIN washbay_depots d ON wt.DEPOTCODE = d.DEPOTCODE
                WHERE wt.ORDERNO = @OrderNo LIMIT 1;", new { OrderNo = orderNo });

            if (order == null)
            {
                result.Message = $"Washbay order #{orderNo} not found.";
                return result;
            }

            // Quiet depot configuration check
            if (string.Equals(Convert.ToString(order.no_send_message ?? "N"), "Y", StringComparison.OrdinalIgnoreCase))
            {
                result.Success = true;
                result.Message = "Telegram creator dispatch suppressed: Washbay depot is configured with 'Do Not Send Message'.";
                string suppressedLog = $"Telegram washbay creator dispatch suppressed for #{orderNo}: Depot #{order.DEPOTCODE} has no_send_message enabled.";
                _logger.LogInformation(suppressedLog);
                return result;
            }

            // The code is trimmed because it serves both as the workemail lookup key and as the
            // code shown in the message.
            string captureBy = Convert.ToString(order.CAPTUREBY)?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(captureBy))
            {
                result.Message = $"Washbay order #{orderNo} has no creator captured in CAPTUREBY.";
                return result;
            }

            // 3. Fetch Wash Services List for this order
            var washServicesRaw = await conn.QueryAsync<string>(@"
                SELECT COALESCE(wt.NAME, CONCAT('Wash #', wot.WASHTYPE))
                FROM washordertypes wot
                LEFT JOIN washtypes wt ON wt.`NO` = wot.WASHTYPE
                WHERE wot.ORDERNO = @OrderNo;", new { OrderNo = orderNo });

            var washServices = washServicesRaw.ToList();
            // When the order has no washordertypes rows, the message reads "Standard Wash". A wash
            // type missing from washtypes is shown by number, for example "Wash #3".
            string servicesSummary = washServices.Count > 0 ? string.Join(", ", washServices) : "Standard Wash";

            // 4. Fetch Linked Trailers for this order
            var trailersRaw = await conn.QueryAsync<string>(@"
                SELECT TRAILERREGNO FROM washbaytrailers WHERE WASHBAYORDER = @OrderNo ORDER BY TRAILERPOS ASC;", new { OrderNo = orderNo });

            var trailerList = trailersRaw.ToList();
            // An empty string here removes the Trailers line from the message entirely.
            string trailersSummary = trailerList.Count > 0 ? string.Join(", ", trailerList) : "";

            // 5. Generate Deep link URL for Mini App
            string deepLink = await GetWashbayOrderDeepLinkAsync(db, orderNo);
            // The deep link is stored on the result before the creator lookup, so it is returned
            // even when no message is sent.
            result.DeepLinkUrl = deepLink;

            string horseReg = Convert.ToString(order.HORSEREGNO) ?? "";
            string fleetNo = Convert.ToString(order.FLEETNO) ?? "";
            string depotName = order.DEPOTNAME?.ToString() ?? $"Depot #{order.DEPOTCODE}";
            // AMOUNT takes priority. DEPOTPRICE is used only when AMOUNT is null, and 0 when both
            // are null; for example, AMOUNT null with DEPOTPRICE 150 shows "R 150.00".
            decimal amount = Convert.ToDecimal(order.AMOUNT ?? order.DEPOTPRICE ?? 0);
            string driver = Convert.ToString(order.DRIVER) ?? "";
            // A null ORDERDATE is shown as today's date rather than left blank.
            string orderDateStr = (order.ORDERDATE != null) ? Convert.ToDateTime(order.ORDERDATE).ToString("yyyy-MM-dd") : DateTime.Today.ToString("yyyy-MM-dd");
            // tfnorderno is preferred, and externalorderno is used only when it is null.
            string tfnOrder = Convert.ToString(order.tfnorderno ?? order.externalorderno) ?? "";

            // 6. Resolve Creator in workemail by CAPTUREBY code
            var creator = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT SLNCODE, SLNNAME, cellnumber, telegram_chat_id, telegram_username FROM workemail WHERE SLNCODE = @Code LIMIT 1", new { Code = captureBy });
            long? chatId = null;
            // When no workemail row matches, the raw code doubles as the display name. chatId then
            // stays null, so the method ends with the not-paired result.
            string creatorName = captureBy;

            if (creator != null)
            {
                creatorName = creator.SLNNAME?.ToString() ?? captureBy;
                // A stored chat id of zero or below is treated as unpaired, the same as null.
                chatId = (creator.telegram_chat_id != null && Convert.ToInt64(creator.telegram_chat_id) > 0) ? Convert.ToInt64(creator.telegram_chat_id) : null;

                // Attempt Phone Auto-Pairing if not paired
                if (chatId == null)
                {
                    string creatorMobile = Convert.ToString(creator.cellnumber) ?? "";
                    string phoneNorm = NormalizePhoneNumber(creatorMobile);
                    if (!string.IsNullOrWhiteSpace(phoneNorm))
                    {
                        // The normalized phone number is used to find a chat id recorded in
                        // telegram_phone_mappings. On a hit, the id and the pairing time are saved
                        // to workemail, so later dispatches find the id directly and skip this
                        // lookup.
                        var mapping = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT telegram_chat_id FROM telegram_phone_mappings WHERE phone_normalized = @Norm LIMIT 1", new { Norm = phoneNorm });
                        if (mapping != null && mapping.telegram_chat_id != null)
                        {
                            chatId = Convert.ToInt64(mapping.telegram_chat_id);
                            await conn.ExecuteAsync("UPDATE workemail SET telegram_chat_id = @ChatId, telegram_paired_at = NOW() WHERE SLNCODE = @Code", new { ChatId = chatId, Code = captureBy });
                        }
                    }
                }
            }

            // The creator's name is recorded even when no message ends up being sent.
            result.RecipientNames.Add(creatorName);

            // 7. Build Telegram formatted message
            var keyboardButtons = new TelegramInlineKeyboardMarkup
            {
                InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                {
                    new List<TelegramInlineKeyboardButton>
                    {
                        new TelegramInlineKeyboardButton
                        {
                            Text = "🧼 View Washbay Voucher",
                            Url = deepLink
                        }
                    }
                }
            };

            // Pairs of asterisks and backticks are Markdown-style markers for bold text and inline
            // code. The fleet number, trailers, TFN reference and driver lines are added only when
            // their values are non-blank.
            string text = $"🧼 *WASHBAY ORDER CONFIRMATION #{orderNo}*\n" +
                          $"────────────────────────\n" +
                          $"*Vehicle:* `{horseReg}`" + (!string.IsNullOrWhiteSpace(fleetNo) ? $" ({fleetNo})" : "") + "\n" +
                          (!string.IsNullOrWhiteSpace(trailersSummary) ? $"*Trailers:* `{trailersSummary}`\n" : "") +
                          $"*Washbay Depot:* {depotName}\n" +
                          $"*Services:* {servicesSummary}\n" +
                          $"*Amount:* R {amount:F2}\n" +
                          (!string.IsNullOrWhiteSpace(tfnOrder) ? $"*TFN Ref:* `{tfnOrder}`\n" : "") +
                          (!string.IsNullOrWhiteSpace(driver) ? $"*Driver:* {driver}\n" : "") +
                          $"*Date:* {orderDateStr}\n" +
                          $"────────────────────────\n" +
                          $"*Created By:* {creatorName} ({captureBy})\n" +
                          $"────────────────────────\n" +
                          $"Tap below to view washbay authorization voucher:";

            // 8. Dispatch message if creator has chat_id
            if (chatId.HasValue && chatId.Value > 0)
            {
                // A false return from SendMessageAsync falls through to the same failure result as
                // an unpaired creator.
                bool sent = await SendMessageAsync(token, chatId.Value, text, keyboardButtons);
                if (sent)
                {
                    result.Success = true;
                    result.SentChatId = chatId.Value;
                    result.SentChatIds.Add(chatId.Value);
                    result.Message = $"Dispatched washbay order confirmation #{orderNo} to creator {creatorName}.";
                    return result;
                }
            }

            result.Success = false;
            // This is reached when there is no usable chat id or the send failed. The message text
            // still includes the deep link and the creator's code.
            result.Message = $"Deep link ready ({deepLink}). Creator '{creatorName}' ({captureBy}) has not yet paired Telegram or linked their mobile number.";
            return result;
        }
    }
}
