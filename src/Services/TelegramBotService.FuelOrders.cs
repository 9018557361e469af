using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        private const string FuelOrderSql = @"
                SELECT dt.ODERNO, dt.HORSEREGNO, dt.FLEETNO, dt.ORDERLITER, dt.ORDERDATE, dt.ORDERTIME, dt.DEPOTCODE, dt.SUBCODE, dt.DRIVERNUMBER,
                       dt.externalorderno, dt.tfnorderno, dt.tfnvirtualcardnumber, dt.xfuelspinno, dt.tdnotp, dt.PASTELREF,
                       dt.controllernotification, dt.acontrollernotification, dt.controller_telegram_id, dt.acontroller_telegram_id,
                       COALESCE(d.DEPOTNAME, dt.DEPOTCODE) AS DEPOTNAME, d.DEPOTTEL, d.depot_address, d.google_maps_link,
                       d.diesel_msg_template, d.custom_msg_template, d.FMSonlinelink, d.fmssupplier,
                       COALESCE(d.no_send_message, 'N') AS no_send_message
                FROM dieseltrans dt
                LEFT JOIN diesel_depots d ON dt.DEPOTCODE = d.DEPOTCODE
                WHERE dt.ODERNO = @OrderNo LIMIT 1;";

        /// <summary>
        /// Sends the fuel order voucher (provider template, QR code, confirm and slip buttons) to
        /// targetChatId, or else to the truck cab paired with the order's registration. Without a
        /// recipient only the deep link is returned.
        /// </summary>
        public async Task<TelegramDispatchResult> DispatchFuelOrderAsync(string companyDb, int orderNo, long? targetChatId = null)
        {
            string db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            var (token, _, _) = await ResolveBotCredentialsAsync(db);
            var result = new TelegramDispatchResult { Success = false, RecipientType = "LINK_ONLY", RecipientNames = new List<string>(), SentChatIds = new List<long>() };

            if (string.IsNullOrWhiteSpace(token))
            {
                result.Message = "Telegram Bot Token is not configured for this company.";
                return result;
            }

            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
            var company = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT COMPANYNAME, telegram_enabled FROM companyinfo LIMIT 1;");
            if (company != null && string.Equals((string)company.telegram_enabled, "N", StringComparison.OrdinalIgnoreCase))
            {
                result.Message = "Telegram integration is disabled in company settings.";
                return result;
            }

            var order = await conn.QueryFirstOrDefaultAsync<dynamic>(FuelOrderSql, new { OrderNo = orderNo });
            if (order == null)
            {
                result.Message = $"Diesel order #{orderNo} not found.";
                return result;
            }

            if (targetChatId == null && string.Equals(Convert.ToString(order.no_send_message), "Y", StringComparison.OrdinalIgnoreCase))
            {
                result.Success = true;
                result.Message = "Telegram dispatch suppressed: Fuel depot is configured with 'Do Not Send Message'.";
                return result;
            }

            string deepLink = await GetFuelOrderDeepLinkAsync(db, orderNo);
            result.DeepLinkUrl = deepLink;
            string horseReg = Convert.ToString(order.HORSEREGNO ?? "");
            string driverName = Convert.ToString(order.DRIVERNUMBER ?? "");
            string msg = await RenderFuelOrderMessageAsync(conn, order, Convert.ToString(company?.COMPANYNAME ?? ""), orderNo, "", driverName, deepLink);

            var keyboard = new TelegramInlineKeyboardMarkup
            {
                InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                {
                    new List<TelegramInlineKeyboardButton>
                    {
                        new TelegramInlineKeyboardButton { Text = "⛽ Confirm Fuel Filled", CallbackData = $"fuel_confirm:{db}:{orderNo}" },
                        new TelegramInlineKeyboardButton { Text = "📸 Upload Fuel Slip", CallbackData = $"fuel_slip_prompt:{db}:{orderNo}" }
                    }
                }
            };

            long? sendChatId = null;
            if (targetChatId.HasValue && targetChatId.Value > 0)
            {
                sendChatId = targetChatId.Value;
            }
            else
            {
                string cleanReg = horseReg.Replace(" ", "").Replace("-", "").ToUpperInvariant();
                var session = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT telegram_chat_id, driver_name FROM telegram_truck_sessions
                    WHERE UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) = @CleanReg OR UPPER(TRIM(regno)) = UPPER(TRIM(@RegNo))
                    ORDER BY last_active_at DESC LIMIT 1;", new { CleanReg = cleanReg, RegNo = horseReg });
                if (session == null || session.telegram_chat_id == null)
                {
                    session = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT telegram_chat_id, driver_name FROM telegram_truck_mappings
                        WHERE UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) = @CleanReg OR UPPER(TRIM(regno)) = UPPER(TRIM(@RegNo))
                        ORDER BY updated_at DESC LIMIT 1;", new { CleanReg = cleanReg, RegNo = horseReg });
                }
                if (session != null && session.telegram_chat_id != null)
                {
                    sendChatId = Convert.ToInt64(session.telegram_chat_id);
                    result.RecipientNames.Add(Convert.ToString(session.driver_name ?? horseReg));
                }
            }

            if (sendChatId.HasValue && sendChatId.Value > 0)
            {
                byte[]? qrBytes = null;
                try
                {
                    qrBytes = await GenerateDieselQrImageAsync(db, orderNo);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not generate diesel QR image for Order #{OrderNo}", orderNo);
                }

                bool sent = qrBytes != null && qrBytes.Length > 0 && await SendPhotoAsync(token, sendChatId.Value, qrBytes, $"fuel_order_{orderNo}_qr.png", msg, keyboard);
                if (!sent) sent = await SendMessageAsync(token, sendChatId.Value, msg, keyboard);
                if (sent)
                {
                    result.Success = true;
                    result.SentChatId = sendChatId.Value;
                    result.SentChatIds.Add(sendChatId.Value);
                    result.RecipientType = targetChatId.HasValue ? "DIRECT_CHAT" : "TRUCK_CAB";
                    result.Message = $"Dispatched fuel order #{orderNo} to {(targetChatId.HasValue ? "direct user chat" : $"paired truck cab ({horseReg})")}.";
                    return result;
                }
            }

            result.Success = true;
            result.RecipientType = "LINK_ONLY";
            result.Message = "Fuel order deep link generated. Truck cab is not currently paired.";
            return result;
        }

        /// <summary>
        /// Sends the fuel order to its 1st and 2nd controller. A chat id on the order wins, then
        /// the controller's workemail chat id, then the phone mapping. The same order is sent to
        /// the controllers at most once a minute.
        /// </summary>
        public async Task<TelegramDispatchResult> DispatchFuelOrderToControllersAsync(string companyDb, int orderNo)
        {
            string db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            var (token, _, _) = await ResolveBotCredentialsAsync(db);
            var result = new TelegramDispatchResult { Success = false, RecipientType = "CONTROLLER", RecipientNames = new List<string>(), SentChatIds = new List<long>() };

            if (string.IsNullOrWhiteSpace(token))
            {
                result.Message = "Telegram Bot Token is not configured for this company.";
                return result;
            }

            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
            var company = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT COMPANYNAME, telegram_enabled, telegram_notify_diesel_controllers FROM companyinfo LIMIT 1;");
            if (company != null && string.Equals((string)company.telegram_enabled, "N", StringComparison.OrdinalIgnoreCase))
            {
                result.Message = "Telegram integration is disabled in company settings.";
                return result;
            }
            if (company != null && string.Equals((string)company.telegram_notify_diesel_controllers, "N", StringComparison.OrdinalIgnoreCase))
            {
                result.Message = "Telegram notifications for diesel controllers are disabled in company settings.";
                return result;
            }

            string dispatchKey = $"{db}:{orderNo}";
            if (_recentControllerDispatches.TryGetValue(dispatchKey, out var lastSent) && DateTime.UtcNow - lastSent < TimeSpan.FromMinutes(1))
            {
                result.Success = true;
                result.Message = $"Fuel order #{orderNo} was already sent to its controllers.";
                return result;
            }

            var order = await conn.QueryFirstOrDefaultAsync<dynamic>(FuelOrderSql, new { OrderNo = orderNo });
            if (order == null)
            {
                result.Message = $"Diesel order #{orderNo} not found.";
                return result;
            }

            if (string.Equals(Convert.ToString(order.no_send_message), "Y", StringComparison.OrdinalIgnoreCase))
            {
                result.Success = true;
                result.Message = "Telegram dispatch suppressed: Fuel depot is configured with 'Do Not Send Message'.";
                return result;
            }

            var recipients = new List<(string Code, long? ChatId)>();
            foreach (var (codeCol, idCol) in new[] { (order.controllernotification, order.controller_telegram_id), (order.acontrollernotification, order.acontroller_telegram_id) })
            {
                string code = Convert.ToString(codeCol ?? "").Trim();
                long? chatId = long.TryParse(Convert.ToString(idCol ?? "").Trim(), out long id) && id > 0 ? id : null;
                if ((string.IsNullOrWhiteSpace(code) && chatId == null) || recipients.Any(r => r.Code.Equals(code, StringComparison.OrdinalIgnoreCase) && r.ChatId == chatId)) continue;
                recipients.Add((string.IsNullOrWhiteSpace(code) ? (recipients.Count == 0 ? "1st Controller" : "2nd Controller") : code, chatId));
            }

            if (recipients.Count == 0)
            {
                result.Message = $"No controller selected on Fuel Order #{orderNo}.";
                return result;
            }

            string deepLink = await GetFuelOrderDeepLinkAsync(db, orderNo);
            result.DeepLinkUrl = deepLink;
            var keyboard = new TelegramInlineKeyboardMarkup
            {
                InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                {
                    new List<TelegramInlineKeyboardButton> { new TelegramInlineKeyboardButton { Text = "⛽ View Fuel Order", Url = deepLink } }
                }
            };

            int sentCount = 0;
            foreach (var rec in recipients)
            {
                var worker = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT SLNCODE, SLNNAME, cellnumber, telegram_chat_id FROM workemail WHERE SLNCODE = @Code LIMIT 1", new { Code = rec.Code });
                string name = Convert.ToString(worker?.SLNNAME ?? rec.Code);
                long? chatId = rec.ChatId;
                if (chatId == null && worker != null)
                {
                    if (worker.telegram_chat_id != null && Convert.ToInt64(worker.telegram_chat_id) > 0)
                    {
                        chatId = Convert.ToInt64(worker.telegram_chat_id);
                    }
                    else
                    {
                        string norm = NormalizePhoneNumber(Convert.ToString(worker.cellnumber ?? ""));
                        if (!string.IsNullOrWhiteSpace(norm))
                        {
                            var mapping = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT telegram_chat_id FROM telegram_phone_mappings WHERE phone_normalized = @Norm LIMIT 1", new { Norm = norm });
                            if (mapping != null && mapping.telegram_chat_id != null)
                            {
                                chatId = Convert.ToInt64(mapping.telegram_chat_id);
                                await conn.ExecuteAsync("UPDATE workemail SET telegram_chat_id = @ChatId, telegram_paired_at = NOW() WHERE SLNCODE = @Code", new { ChatId = chatId, Code = rec.Code });
                            }
                        }
                    }
                }

                if (chatId.HasValue && chatId.Value > 0)
                {
                    string msg = await RenderFuelOrderMessageAsync(conn, order, Convert.ToString(company?.COMPANYNAME ?? ""), orderNo, name, Convert.ToString(order.DRIVERNUMBER ?? ""), deepLink);
                    if (await SendMessageAsync(token, chatId.Value, msg, keyboard))
                    {
                        sentCount++;
                        result.SentChatId = chatId.Value;
                        result.SentChatIds.Add(chatId.Value);
                        result.RecipientNames.Add(name);
                    }
                }
                else
                {
                    result.RecipientNames.Add($"{name} (Not paired)");
                }
            }

            result.Success = sentCount > 0;
            if (result.Success) _recentControllerDispatches[dispatchKey] = DateTime.UtcNow;
            result.Message = sentCount > 0
                ? $"Sent fuel order #{orderNo} to {sentCount} controller(s): {string.Join(", ", result.RecipientNames)}."
                : $"Deep link ready ({deepLink}). Selected controller(s) have not yet paired Telegram ({string.Join(", ", result.RecipientNames)}).";
            return result;
        }

        /// <summary>
        /// Fills the depot's message template for one fuel order row of FuelOrderSql.
        /// </summary>
        private async Task<string> RenderFuelOrderMessageAsync(System.Data.IDbConnection conn, dynamic order, string companyName, int orderNo, string controllerName, string driverName, string accessLink)
        {
            bool isFmsDepot = Convert.ToString(order.FMSonlinelink ?? "").Trim().ToUpperInvariant() is "Y" or "1";
            string fmsSupplier = Convert.ToString(order.fmssupplier ?? ""), subCode = Convert.ToString(order.SUBCODE ?? "");
            string horseRegNo = Convert.ToString(order.HORSEREGNO ?? ""), orderExternalNo = Convert.ToString(order.externalorderno ?? "");
            (string externalOrderNo, string regNo) = await ResolveFmsOrderAndRegAsync(conn, isFmsDepot, fmsSupplier, subCode, orderNo, horseRegNo, orderExternalNo);
            string orderDate = order.ORDERDATE != null ? Convert.ToDateTime(order.ORDERDATE).ToString("yyyy-MM-dd") : DateTime.Today.ToString("yyyy-MM-dd");
            return RenderFuelOrderTemplate(FirstNonEmptyOrderVal(order.diesel_msg_template, "STANDARD"), Convert.ToString(order.custom_msg_template ?? ""),
                companyName, orderNo, orderDate, Convert.ToString(order.ORDERTIME ?? ""), regNo, Convert.ToString(order.FLEETNO ?? ""),
                Convert.ToDecimal(order.ORDERLITER ?? 0m), Convert.ToString(order.DEPOTNAME ?? ""), Convert.ToString(order.depot_address ?? ""),
                Convert.ToString(order.DEPOTTEL ?? ""), Convert.ToString(order.google_maps_link ?? ""), controllerName, driverName,
                FirstNonEmptyOrderVal(order.PASTELREF, order.tdnotp, order.xfuelspinno), externalOrderNo, accessLink, companyName, "",
                Convert.ToString(order.tfnorderno ?? ""), Convert.ToString(order.tfnvirtualcardnumber ?? ""), Convert.ToString(order.PASTELREF ?? ""),
                Convert.ToString(order.xfuelspinno ?? ""));
        }

        /// <summary>
        /// The form phone numbers are stored in telegram_phone_mappings: digits only, no leading
        /// plus, and a 10-digit local number starting with 0 turned into 27 and the other 9 digits.
        /// </summary>
        private static string NormalizePhoneNumber(string? rawPhone)
        {
            if (string.IsNullOrWhiteSpace(rawPhone)) return string.Empty;
            string digits = Regex.Replace(rawPhone.Trim(), @"[^\d]", "");
            if (digits.StartsWith("0") && digits.Length == 10) digits = "27" + digits.Substring(1);
            return digits;
        }
    }
}
