/*
 * Builds a washbay voucher message for one order and sends it over Telegram, picking a single
 * primary chat and then fanning out to controllers and, in the background, to the creator. One
 * connection to the resolved company database loads the order, its wash types and trailers, and
 * then looks up a recipient in a fixed order: an explicit chat, the newest truck session, the
 * newest truck mapping, the creator's own chat id, and the creator's phone mapping. The message
 * goes out as a QR photo, or as text if that fails, and the order row is then marked as
 * dispatched. A single TelegramDispatchResult builds up through each step; its RecipientType and
 * the text of recipientLabel decide the later fan-out steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        /// <summary>
        /// Returns a result instead of throwing for a missing token, disabled integration or
        /// unknown order. A null targetChatId means a normal dispatch with recipient lookup, depot
        /// suppression, controller fan-out and background creator dispatch.
        /// </summary>
        public async Task<TelegramDispatchResult> DispatchWashbayOrderAsync(string companyDb, int orderNo, long? targetChatId = null)
        {
            // A blank or whitespace companyDb falls back to the factory's default database, and
            // every later query and callback uses this name.
            string db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            (string Token, string BotName, string WebAppUrl) = await ResolveBotCredentialsAsync(db);

            // Starts as a failed LINK_ONLY result, so the early returns below only need to set
            // Message.
            var result = new TelegramDispatchResult
            {
                Success = false,
                RecipientType = "LINK_ONLY",
                RecipientNames = new List<string>(),
                SentChatIds = new List<long>()
            };

            if (string.IsNullOrWhiteSpace(Token))
            {
                // Nothing is sent without a token, so no query runs either.
                result.Message = "Telegram Bot Token is not configured for this company.";
                return result;
            }

            // This connection serves every query in the method and is disposed on return; the
            // background task at the end gets only the database name.
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            // 1. Check if enabled globally
            var globalFlags = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT telegram_enabled, telegram_notify_washbay_creator FROM companyinfo LIMIT 1;");
            // Only an explicit "N" disables sending; a missing companyinfo row or any other value
            // lets dispatch go on.
            if (globalFlags != null && string.Equals((string)globalFlags.telegram_enabled, "N", StringComparison.OrdinalIgnoreCase))
            {
                result.Message = "Telegram integration is disabled in company settings.";
                return result;
            }

            // 2. Fetch order details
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
                // Success stays false here, unlike the suppression case below.
                result.Message = $"Washbay order #{orderNo} not found.";
                return result;
            }

            // Check if depot suppresses Telegram messages
            if (targetChatId == null && string.Equals(Convert.ToString(order.no_send_message ?? "N"), "Y", StringComparison.OrdinalIgnoreCase))
            {
                // A suppressed dispatch counts as success and returns before the deep link, QR or
                // any fan-out is built.
                result.Success = true;
                result.Message = "Telegram dispatch suppressed: Washbay depot is configured with 'Do Not Send Message'.";
                _logger.LogInformation($"Telegram washbay order dispatch suppressed for #{orderNo}: Depot #{order.DEPOTCODE} has no_send_message enabled.");
                return result;
            }

            // Fetch wash types
            var services = await conn.QueryAsync<string>(@"
                SELECT COALESCE(wt.NAME, CONCAT('Wash #', wot.WASHTYPE))
                FROM washordertypes wot
                LEFT JOIN washtypes wt ON wt.`NO` = wot.WASHTYPE
                WHERE wot.ORDERNO = @OrderNo;", new { OrderNo = orderNo });
            List<string> serviceNames = services.ToList();
            // For example, an order with no washordertypes rows shows "Standard Wash"; an unknown
            // type number shows as "Wash #n" through the SQL COALESCE.
            string servicesSummary = serviceNames.Count > 0 ? string.Join(", ", serviceNames) : "Standard Wash";

            var trailers = await conn.QueryAsync<string>(@"
                SELECT TRAILERREGNO FROM washbaytrailers WHERE WASHBAYORDER = @OrderNo ORDER BY TRAILERPOS ASC;", new { OrderNo = orderNo });
            List<string> trailerNames = trailers.ToList();
            // Trailers keep TRAILERPOS order, and an empty summary drops the Trailers line from
            // the message.
            string trailersSummary = trailerNames.Count > 0 ? string.Join(", ", trailerNames) : "";

            // Compile Telegram message
            string deepLink = await GetWashbayOrderDeepLinkAsync(db, orderNo);
            // The deep link is stored even when no chat is reached, which is what makes the
            // LINK_ONLY outcome useful.
            result.DeepLinkUrl = deepLink;

            string horseReg = (string)order.HORSEREGNO ?? "";
            string fleetNo = (string)order.FLEETNO ?? "";
            string fleetStr = !string.IsNullOrWhiteSpace(fleetNo) ? $" (Fleet: {fleetNo})" : "";
            // DEPOTNAME is already COALESCEd to DEPOTCODE in SQL, so the "Depot #" text only
            // appears when both are null.
            string depotName = (string)(order.DEPOTNAME?.ToString() ?? $"Depot #{order.DEPOTCODE}");
            // AMOUNT wins over DEPOTPRICE; for example AMOUNT null and DEPOTPRICE 150 prints "R
            // 150.00", and both null prints "R 0.00".
            decimal amount = Convert.ToDecimal(order.AMOUNT ?? order.DEPOTPRICE ?? 0);
            string driver = (string)order.DRIVER ?? "";
            // A null ORDERDATE prints today's date, not a blank.
            string orderDate = order.ORDERDATE != null ? Convert.ToDateTime(order.ORDERDATE).ToString("yyyy-MM-dd") : DateTime.Today.ToString("yyyy-MM-dd");
            // tfnorderno is preferred; externalorderno is used only when tfnorderno is null, and
            // the TFN Ref line is omitted when both are empty.
            string tfnRef = (string)order.tfnorderno ?? (string)order.externalorderno ?? "";

            // Telegram Markdown: asterisks make labels bold and backticks show plates and
            // references in monospace.
            string msg = $"🧼 *WASHBAY VOUCHER #{orderNo}*\n" +
                         $"────────────────────────\n" +
                         $"*Truck:* `{horseReg}`{fleetStr}\n" +
                         (!string.IsNullOrWhiteSpace(trailersSummary) ? $"*Trailers:* `{trailersSummary}`\n" : "") +
                         $"*Washbay Depot:* {depotName}\n" +
                         $"*Services:* {servicesSummary}\n" +
                         $"*Amount:* R {amount:F2}\n" +
                         (!string.IsNullOrWhiteSpace(tfnRef) ? $"*TFN Ref:* `{tfnRef}`\n" : "") +
                         (!string.IsNullOrWhiteSpace(driver) ? $"*Driver:* {driver}\n" : "") +
                         $"*Order Date:* {orderDate}\n" +
                         $"────────────────────────\n" +
                         $"Scan QR code or present this digital voucher at the washbay depot to authorize service:";

            // Inline Keyboard
            var keyboard = new TelegramInlineKeyboardMarkup
            {
                InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                {
                    new List<TelegramInlineKeyboardButton>
                    {
                        // Both buttons share one row; the URL button opens the same deep link
                        // returned in the result.
                        new TelegramInlineKeyboardButton { Text = "🧼 View Washbay Voucher", Url = deepLink },
                        new TelegramInlineKeyboardButton { Text = "📸 Upload Docket / Slip", CallbackData = $"washbay_slip_prompt:{db}:{orderNo}" }
                    }
                }
            };

            // Generate QR code for the voucher
            byte[]? qrBytes = null;
            // A QR failure is only logged; qrBytes stays null and the text path below is used
            // instead.
            try
            {
                qrBytes = await GenerateWashbayQrImageAsync(db, orderNo);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not generate washbay QR image for Order #{OrderNo}", orderNo);
            }

            // Determine target chat recipients
            long? sendChatId = null;
            string recipientLabel = "";

            // A zero or negative targetChatId is not treated as a direct chat and goes through the
            // lookup below, while the null checks elsewhere still treat it as a targeted call.
            if (targetChatId.HasValue && targetChatId.Value > 0)
            {
                // Direct user chat
                sendChatId = targetChatId.Value;
                // A direct chat adds no name to RecipientNames.
                recipientLabel = "direct user chat";
            }
            else
            {
                // --- Strategy A: Query telegram_truck_sessions (cab-paired) for dispatch notify matching HORSEREGNO ---
                string cleanReg = horseReg.Replace(" ", "").Replace("-", "").ToUpperInvariant();

                // The second OR branch matches a plate that differs only in case or surrounding
                // spaces; the most recently active session wins.
                var truckSession = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT telegram_chat_id, driver_name 
                    FROM telegram_truck_sessions 
                    WHERE UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) = @CleanReg
                       OR UPPER(TRIM(regno)) = UPPER(TRIM(@RegNo))
                    ORDER BY last_active_at DESC LIMIT 1;", new { CleanReg = cleanReg, RegNo = horseReg });

                // Falls back to the mapping table when there is no session or the session has no
                // chat id; the newest updated_at row wins.
                if (truckSession == null || truckSession?.telegram_chat_id == null)
                {
                    // Fallback: Query telegram_truck_mappings (cab-paired mapping)
                    truckSession = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT telegram_chat_id, driver_name 
                        FROM telegram_truck_mappings 
                        WHERE UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) = @CleanReg
                           OR UPPER(TRIM(regno)) = UPPER(TRIM(@RegNo))
                        ORDER BY updated_at DESC LIMIT 1;", new { CleanReg = cleanReg, RegNo = horseReg });
                }

                if (truckSession != null && truckSession?.telegram_chat_id != null)
                {
                    sendChatId = Convert.ToInt64(truckSession.telegram_chat_id);
                    // The label must start with "paired" because the RecipientType choice after
                    // sending relies on that prefix.
                    recipientLabel = $"paired truck cab ({truckSession.driver_name ?? horseReg})";
                    // The driver name is reported when known, otherwise the plate.
                    result.RecipientNames.Add(truckSession.driver_name ?? horseReg);
                }
                else
                {
                    // --- Strategy B: Match workemail CAPTUREBY (Order Creator / CASHIER) or CELLNUMBER ---
                    string captureBy = (order.CAPTUREBY?.ToString() ?? "").Trim();
                    // The creator route is only tried when no truck chat was found and CAPTUREBY
                    // is not blank.
                    if (!string.IsNullOrWhiteSpace(captureBy))
                    {
                        var creator = await conn.QueryFirstOrDefaultAsync<dynamic>(
                            @"SELECT SLNCODE, SLNNAME, cellnumber, telegram_chat_id FROM workemail WHERE SLNCODE = @Code LIMIT 1", 
                            new { Code = captureBy });

                        if (creator != null)
                        {
                            // The creator's own stored chat id is preferred; the phone mapping is
                            // only consulted when it is null or not positive.
                            if (creator.telegram_chat_id != null && Convert.ToInt64(creator.telegram_chat_id) > 0)
                            {
                                sendChatId = Convert.ToInt64(creator.telegram_chat_id);
                                recipientLabel = $"order creator ({creator.SLNNAME ?? captureBy})";
                                result.RecipientNames.Add(creator.SLNNAME ?? captureBy);
                            }
                            else
                            {
                                // Match via cellnumber phone normalization
                                string rawPhone = creator.cellnumber?.ToString() ?? "";
                                // An empty normalized phone skips the mapping query, so a creator
                                // without a usable number leaves sendChatId null.
                                string norm = NormalizePhoneNumber(rawPhone);
                                if (!string.IsNullOrWhiteSpace(norm))
                                {
                                    var phoneMapping = await conn.QueryFirstOrDefaultAsync<dynamic>(
                                        "SELECT telegram_chat_id FROM telegram_phone_mappings WHERE phone_normalized = @Norm LIMIT 1", 
                                        new { Norm = norm });

                                    if (phoneMapping != null && phoneMapping?.telegram_chat_id != null)
                                    {
                                        sendChatId = Convert.ToInt64(phoneMapping.telegram_chat_id);
                                        // Uses the same "order creator" prefix as above, which the
                                        // background creator step checks to avoid a second
                                        // message.
                                        recipientLabel = $"order creator ({creator.SLNNAME ?? captureBy})";
                                        result.RecipientNames.Add(creator.SLNNAME ?? captureBy);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // When no chat was resolved, nothing is sent here and the result falls through to
            // LINK_ONLY.
            if (sendChatId.HasValue && sendChatId.Value > 0)
            {
                // 1. Send QR photo if available, else text
                bool sentPhoto = false;
                if (qrBytes != null && qrBytes.Length > 0)
                {
                    // The message becomes the photo caption, so the voucher text and buttons
                    // arrive with the QR image.
                    sentPhoto = await SendPhotoAsync(Token, sendChatId.Value, qrBytes, $"washbay_voucher_{orderNo}_qr.png", msg, keyboard);
                }

                // With no QR bytes or a failed photo send, the same text and keyboard are sent as
                // a plain message.
                if (!sentPhoto)
                {
                    bool sentText = await SendMessageAsync(Token, sendChatId.Value, msg, keyboard);
                    sentPhoto = sentText;
                }

                if (sentPhoto)
                {
                    // 2. Mark washbaytrans table as dispatched
                    result.Success = true;
                    result.SentChatId = sendChatId.Value;
                    result.SentChatIds.Add(sendChatId.Value);
                    // A label like "paired truck cab (…)" gives TRUCK_CAB, any other resolved
                    // label gives CREATOR, and a supplied targetChatId gives DIRECT_CHAT.
                    result.RecipientType = targetChatId.HasValue ? "DIRECT_CHAT" : (recipientLabel.StartsWith("paired", StringComparison.OrdinalIgnoreCase) ? "TRUCK_CAB" : "CREATOR");
                    result.Message = $"Dispatched washbay voucher #{orderNo} with QR code to {recipientLabel}.";

                    // The Y flag and timestamp are written only after Telegram accepted the send.
                    try
                    {
                        await conn.ExecuteAsync(@"
                            UPDATE washbaytrans 
                            SET telegram_dispatched = 'Y',
                                telegram_dispatched_at = NOW()
                            WHERE ORDERNO = @OrderNo;", new { OrderNo = orderNo });
                    }
                    catch (Exception ex)
                    {
                        // A failed flag update is only logged; the result stays successful because
                        // the message already went out.
                        _logger.LogWarning(ex, "Failed to update telegram_dispatched on washbaytrans for #{OrderNo}", orderNo);
                    }
                }
            }

            // If no specific recipient was resolved directly, return LINK_ONLY success
            if (!result.Success)
            {
                // Reached when no chat was resolved or both sends failed; it still counts as
                // success because the deep link can be shared.
                result.Success = true;
                result.RecipientType = "LINK_ONLY";
                result.Message = "Washbay voucher deep link generated.";
            }

            // --- Strategy C: Always also dispatch to dispatch/washbay controllers as additional fan-out ---
            // Only when this was not a targeted-chat dispatch.
            if (targetChatId == null)
            {
                try
                {
                    // Controller fan-out runs even when the primary send failed, and its errors
                    // are logged without changing the outcome above.
                    var controllerResult = await DispatchWashbayOrderToControllersAsync(db, orderNo);
                    if (controllerResult != null && controllerResult.SentChatIds != null && controllerResult.SentChatIds.Count > 0)
                    {
                        foreach (long cid in controllerResult.SentChatIds)
                        {
                            // Merges without duplicates; for example [5] plus controller ids [5,
                            // 9] gives [5, 9].
                            if (!result.SentChatIds.Contains(cid))
                            {
                                result.SentChatIds.Add(cid);
                            }
                        }
                        foreach (string n in controllerResult.RecipientNames)
                        {
                            if (!result.RecipientNames.Contains(n))
                            {
                                result.RecipientNames.Add(n);
                            }
                        }
                        // If cab/creator didn't match, report controller as the sent recipient.
                        if (!result.SentChatId.HasValue || result.SentChatId.Value <= 0)
                        {
                            result.SentChatId = controllerResult.SentChatId;
                            result.RecipientType = "CONTROLLER";
                            result.Message = controllerResult.Message;
                        }
                        else
                        {
                            // With a primary chat, controller names are appended to the message
                            // and the primary fields are kept.
                            result.Message += " Also sent to controller(s): " + string.Join(", ", controllerResult.RecipientNames) + ".";
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Dispatch to washbay controllers for order #{OrderNo} failed", orderNo);
                }
            }

            // --- Strategy D: Fire-and-forget dispatch to the washbay order creator registered on the app ---
            if (targetChatId == null && !recipientLabel.StartsWith("order creator", StringComparison.OrdinalIgnoreCase))
            {
                // The task is not awaited, so the result returns before this send finishes; its
                // exceptions are caught inside because nothing else observes the task.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await DispatchWashbayOrderToCreatorAsync(db, orderNo);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Background dispatch to washbay creator for order #{OrderNo} failed", orderNo);
                    }
                });
            }

            // The returned result does not reflect the background creator dispatch.
            return result;
        }
    }
}
