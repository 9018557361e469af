/*
 * Sends a Telegram alert to a diesel order's controllers when the order's push to an external fuel
 * platform fails, stating that the order was not sent to the truck. It resolves the company
 * database and bot token, checks the company and depot switches, then loads the order joined to
 * its depot. It builds one Markdown message with a button that deep-links to the order. Recipients
 * come from the order's two controller fields, or else from up to five paired workemail rows, and
 * each one is resolved to a chat id before sending. The returned TelegramDispatchResult records
 * who was messaged and who is still unpaired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Models;
using QRCoder;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        /// <summary>
        /// Returns Success true only when at least one message was delivered, or when the depot
        /// suppresses messages; every other early exit returns false with an explanatory Message.
        /// </summary>
        public async Task<TelegramDispatchResult> DispatchTfnFailureToControllersAsync(string? companyDb, int orderNo, string? errorMessage = null)
        {
            // A blank or null companyDb falls back to the factory's default database, and that one
            // name is used for the credentials, the connection and the deep link.
            var resolvedCompanyDb = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            var (botToken, _, _) = await ResolveBotCredentialsAsync(resolvedCompanyDb);
            // The result starts as a failure, so each early return below only has to set Message.
            var result = new TelegramDispatchResult { Success = false, RecipientType = "CONTROLLER", RecipientNames = new List<string>(), SentChatIds = new List<long>() };

            if (string.IsNullOrWhiteSpace(botToken))
            {
                result.Message = "Telegram Bot Token is not configured for this company.";
                return result;
            }

            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(resolvedCompanyDb);

            // Step 0: Verify telegram is not disabled for this company
            var companyInfo = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT telegram_enabled FROM companyinfo LIMIT 1;");
            // Only an explicit "N" disables sending; a missing companyinfo row or any other value
            // lets dispatch continue.
            if (companyInfo != null && string.Equals((string)companyInfo.telegram_enabled, "N", StringComparison.OrdinalIgnoreCase))
            {
                result.Message = "Telegram integration is disabled in company settings.";
                return result;
            }

            var orderDto = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT dt.ODERNO, dt.HORSEREGNO, dt.FLEETNO, dt.ORDERLITER, dt.DEPOTPRICE, dt.ORDERAMOUNT, 
                       dt.DEPOTCODE, COALESCE(d.DEPOTNAME, dt.DEPOTCODE) AS DEPOTNAME, dt.ORDERDATE, dt.ORDERTIME, dt.DRIVERNUMBER,
                       dt.controllernotification, dt.acontrollernotification, dt.controller_telegram_id, dt.acontroller_telegram_id,
                       dt.tfnerrormsg, dt.tfnpushed, dt.tfnorderno,
                       COALESCE(d.no_send_message, 'N') AS no_send_message
                FROM dieseltrans dt
                LEFT JOIN diesel_depots d ON dt.DEPOTCODE = d.DEPOTCODE
                WHERE dt.ODERNO = @OrderNo LIMIT 1;", new { OrderNo = orderNo });

            if (orderDto == null)
            {
                result.Message = $"Diesel order #{orderNo} not found.";
                return result;
            }

            // Suppression counts as success, so callers treat the order as handled even though
            // nothing is sent.
            if (orderDto.no_send_message != null && string.Equals(orderDto.no_send_message.ToString(), "Y", StringComparison.OrdinalIgnoreCase))
            {
                result.Success = true;
                result.Message = "Telegram failure alert suppressed: Fuel depot is configured with 'Do Not Send Message'.";
                _logger.LogInformation("Telegram failure alert suppressed for #{OrderNo}: Depot #{DepotCode} has no_send_message enabled.", orderNo, (object)orderDto.DEPOTCODE);
                return result;
            }

            string trucks = (string)(orderDto.HORSEREGNO ?? "");
            string fleetNo = (string)(orderDto.FLEETNO ?? "");
            // Because the query already coalesces the depot name with the depot code, this
            // normally gives the name, or else the code, and "Fuel Depot" only when both are null.
            string depotStr = (string)(orderDto.DEPOTNAME?.ToString() ?? (orderDto.DEPOTCODE != null ? $"Depot #{orderDto.DEPOTCODE}" : "Fuel Depot"));
            // A missing litre value becomes 0, which later drops the Requested line from the
            // message.
            decimal orderLiter = orderDto.ORDERLITER == null ? 0 : Convert.ToDecimal(orderDto.ORDERLITER);
            string orderDateStr = orderDto.ORDERDATE == null ? DateTime.Today.ToString("yyyy-MM-dd") : Convert.ToDateTime(orderDto.ORDERDATE).ToString("yyyy-MM-dd");
            // The error text comes from the caller's errorMessage first, then the stored
            // tfnerrormsg, then a generic rejection text.
            string errMsg = string.IsNullOrWhiteSpace(errorMessage) ? (orderDto.tfnerrormsg?.ToString() ?? "Authorization rejected by TFN API.") : errorMessage;
            
            // Friendly translation for common TFN Premi Point / X-Fuels mismatches
            if (errMsg.Contains("not associated with product", StringComparison.OrdinalIgnoreCase))
            {
                errMsg = "TFN Product Type Mismatch: Depot fuel product is not associated with customer account.";
            }
            
            string? c1Raw = (orderDto.controllernotification?.ToString() ?? "").Trim();
            string? c2Raw = (orderDto.acontrollernotification?.ToString() ?? "").Trim();
            string? c1TelId = (orderDto.controller_telegram_id?.ToString() ?? "").Trim();
            string? c2TelId = (orderDto.acontroller_telegram_id?.ToString() ?? "").Trim();

            long? c1ChatId = null;
            long? c2ChatId = null;
            // A stored Telegram id is used only when it parses as a positive long; otherwise it
            // stays null and the loop below tries to resolve a chat id from the code.
            if (!string.IsNullOrWhiteSpace(c1TelId) && long.TryParse(c1TelId, out var cid1) && cid1 > 0) c1ChatId = cid1;
            if (!string.IsNullOrWhiteSpace(c2TelId) && long.TryParse(c2TelId, out var cid2) && cid2 > 0) c2ChatId = cid2;

            var recipients = new List<(string code, long? telegramId)>();
            // A controller slot counts if it has either a code or a chat id; with no code, a
            // placeholder name is used as the code.
            if (!string.IsNullOrWhiteSpace(c1Raw) || c1ChatId.HasValue)
                recipients.Add((!string.IsNullOrWhiteSpace(c1Raw) ? c1Raw : "1st Controller", c1ChatId));

            if (!string.IsNullOrWhiteSpace(c2Raw) || c2ChatId.HasValue)
            {
                var name2 = !string.IsNullOrWhiteSpace(c2Raw) ? c2Raw : "2nd Controller";
                // This skips a second controller that duplicates the first, e.g. codes "C01" and
                // "c01" with the same chat id 123; the same codes with chat ids 123 and 456 still
                // give two recipients.
                if (!name2.Equals(c1Raw, StringComparison.OrdinalIgnoreCase) || c2ChatId != c1ChatId)
                    recipients.Add((name2, c2ChatId));
            }

            // Fallback: notify up to five registered Telegram controllers if no controllers are assigned to the order
            if (recipients.Count == 0)
            {
                // Only codes are taken here, so the chat ids are filled in later from the matching
                // workemail rows in the send loop.
                var registered = await conn.QueryAsync<string>("SELECT SLNCODE FROM workemail WHERE COALESCE(telegram_chat_id, 0) > 0 LIMIT 5");
                foreach (var reg in registered.ToList())
                {
                    recipients.Add((reg, null));
                }
            }

            // Reached only when the order names no controller and the fallback query returned no
            // rows.
            if (recipients.Count == 0)
            {
                result.Message = $"Fuel order #{orderNo} failed TFN, but no controllers were found to notify. Order was NOT sent to truck.";
                _logger.LogWarning("Fuel order #{OrderNo} failed TFN push, but no controllers found. Truck dispatch was blocked.", orderNo);
                return result;
            }

            // Build deep link to the fuel order
            var deepLink = await GetFuelOrderDeepLinkAsync(resolvedCompanyDb, orderNo);
            result.DeepLinkUrl = deepLink;

            // The checks run in a fixed precedence: X-Fuels wins over TFFL, and TFFL wins over
            // FMS.
            bool isXFuels = errMsg.Contains("X-Fuels", StringComparison.OrdinalIgnoreCase) || 
                            errMsg.Contains("Premi Point", StringComparison.OrdinalIgnoreCase) ||
                            errMsg.Contains("MelneZo", StringComparison.OrdinalIgnoreCase);
            bool isTFFL = !isXFuels && errMsg.Contains("TFFL", StringComparison.OrdinalIgnoreCase);
            bool isFMS = !isXFuels && !isTFFL && errMsg.Contains("FMS", StringComparison.OrdinalIgnoreCase);
            bool isFuelU = errMsg.Contains("FuelU", StringComparison.OrdinalIgnoreCase);
            // FuelU is used only when none of the earlier platforms match; for example, "FMS
            // rejected FuelU card" gives "FMS", and text with no known platform gives "TFN".
            string platformName = isXFuels ? "X-FUELS / PREMI POINT" : (isTFFL ? "TFFL" : (isFMS ? "FMS" : (isFuelU ? "FUELU 2.0" : "TFN")));

            // Build highly professional management message
            string message = $"⚠️ *{platformName} FUEL ORDER FAILED*\n" +
                             $"────────────────────────\n" +
                             $"*Order #:* #{orderNo}\n" +
                             $"*Vehicle:* `{trucks}`{(!string.IsNullOrWhiteSpace(fleetNo) ? $" ({fleetNo})" : "")}\n" +
                             $"*Depot:* {depotStr}\n" +
                             $"{(orderLiter > 0 ? $"*Requested:* {orderLiter:F1} Litres\n" : "")}" +
                             $"*Date:* {orderDateStr}\n" +
                             $"────────────────────────\n" +
                             $"❌ *{platformName} Error:*\n" +
                             $"{errMsg}\n" +
                             $"────────────────────────\n" +
                             $"⛔ *Notice:* This order could NOT be created on {platformName}.\n" +
                             $"🚫 The order was NOT sent to the truck cab or driver.\n" +
                             $"Please review or update the order in Order Management.";

            // Every recipient gets the same message and the same single-button keyboard.
            var inlineKeyboard = new TelegramInlineKeyboardMarkup
            {
                InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                {
                    new List<TelegramInlineKeyboardButton>
                    {
                        new TelegramInlineKeyboardButton { Text = "⛽ Review Fuel Order", Url = deepLink }
                    }
                }
            };

            // All codes are fetched in one query instead of one query per recipient; the query is
            // skipped when the list is empty, so Dapper never builds an empty IN list.
            var allCodes = recipients.Select(t => t.code).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            List<dynamic> emailDbList;
            if (allCodes.Count > 0)
            {
                var result_emails = await conn.QueryAsync<dynamic>(
                    "SELECT SLNCODE, SLNNAME, cellnumber, telegram_chat_id, telegram_username FROM workemail WHERE SLNCODE IN @Codes", 
                    new { Codes = allCodes });
                emailDbList = result_emails.ToList();
            }
            else
            {
                emailDbList = new List<dynamic>();
            }

            int isTest = 0;
            try { if (orderDto.stsuborderno != null) int.TryParse(orderDto.stsuborderno.ToString(), out isTest); } catch { }

            int sentCount = 0;

            foreach (var target in recipients)
            {
                // If no workemail row matches the code, the display name falls back to the code
                // itself.
                var recipientRow = emailDbList.FirstOrDefault(e => e.SLNCODE == target.code);
                long? finalChatId = target.telegramId;
                string displayName = recipientRow?.SLNNAME?.ToString() ?? target.code;

                // The chat id is resolved in order: the id stored on the order, then the workemail
                // telegram_chat_id, then a lookup of the normalized cell number in the phone
                // mappings.
                if (finalChatId == null && recipientRow?.telegram_chat_id != null && Convert.ToInt64(recipientRow.telegram_chat_id) > 0)
                    finalChatId = Convert.ToInt64(recipientRow.telegram_chat_id);
                else if (finalChatId == null && recipientRow?.cellnumber != null)
                {
                    string normCell = NormalizePhoneNumber((string)recipientRow.cellnumber.ToString());
                    if (!string.IsNullOrWhiteSpace(normCell))
                    {
                        var mapping = await conn.QueryFirstOrDefaultAsync<dynamic>(
                            "SELECT telegram_chat_id FROM telegram_phone_mappings WHERE phone_normalized = @Norm LIMIT 1",
                            new { Norm = normCell });
                        
                        if (mapping != null && mapping.telegram_chat_id != null)
                        {
                            finalChatId = Convert.ToInt64(mapping.telegram_chat_id);
                            // The chat id found from the phone number is written back to
                            // workemail, so later dispatches resolve it directly from the row.
                            await conn.ExecuteAsync(
                                "UPDATE workemail SET telegram_chat_id = @ChatId, telegram_paired_at = NOW() WHERE SLNCODE = @Code",
                                new { ChatId = finalChatId, Code = target.code });
                        }
                    }
                }

                if (finalChatId.HasValue && finalChatId.Value > 0)
                {
                    // A failed send is neither counted nor named in the result, so that recipient
                    // is silently missing from RecipientNames.
                    var sent = await SendMessageAsync(botToken, finalChatId.Value, message, inlineKeyboard);
                    if (sent)
                    {
                        sentCount++;
                        result.SentChatIds.Add(finalChatId.Value);
                        result.RecipientNames.Add(displayName);
                    }
                }
                else
                {
                    // An unpaired recipient is listed with a suffix but does not change Success.
                    result.RecipientNames.Add($"{displayName} (Not paired)");
                }
            }

            // The failure text lists every name, including those marked unpaired, so that
            // operators can see who still needs to pair with the bot.
            result.Success = sentCount > 0;
            result.Message = sentCount > 0 
                ? $"Sent TFN failure alert to {sentCount} controller(s): {string.Join(", ", result.RecipientNames)}."
                : $"Controllers notified or pending pairing ({string.Join(", ", result.RecipientNames)}). Order was NOT sent to truck.";
            return result;
        }
    }
}
