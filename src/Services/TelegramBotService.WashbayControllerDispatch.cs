/*
 * Sends a washbay order voucher over Telegram to the order's primary and assistant controllers.
 * The method returns early when the bot token is missing, the company has Telegram set to N, the
 * order is absent, its depot suppresses messages, or no controller is set. Otherwise it uses one
 * connection to load services, trailers and workers, and builds one Markdown message with a
 * voucher link button and a slip-upload button. Each chat id comes from the order, then the worker
 * row, then a phone mapping that is written back to the worker. A QR photo is tried before plain
 * text, and the result records who received the voucher.
 */
using System.Net.Http.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QRCoder;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TelegramBotService : ITelegramBotService
{
    public async Task<TelegramDispatchResult> DispatchWashbayOrderToControllersAsync(string companyDb, int orderNo)
    {
        // An empty or whitespace companyDb falls back to the factory's default database name. That
        // tenant value then drives the credentials, connection, deep link, QR image and callback
        // data alike.
        var tenant = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
        var (botToken, fbId, baseUrl) = await ResolveBotCredentialsAsync(tenant);

        // Success starts false, so every early return below reports failure unless it sets Success
        // itself, as the depot suppression branch does.
        var result = new TelegramDispatchResult
        {
            Success = false,
            RecipientType = "CONTROLLER",
            RecipientNames = new List<string>(),
            SentChatIds = new List<long>()
        };
        if (string.IsNullOrWhiteSpace(botToken))
        {
            result.Message = "Telegram Bot Token is not configured for this company.";
            return result;
        }

        using var conn = _dbConnectionFactory.CreateConnectionForDatabase(tenant);

        // 1. Company enabled check
        var info = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT telegram_enabled FROM companyinfo LIMIT 1;");
        // A missing companyinfo row does not block dispatch; only an explicit N, in any case,
        // does.
        if (info != null && string.Equals((string)info.telegram_enabled, "N", StringComparison.OrdinalIgnoreCase))
        {
            result.Message = "Telegram integration is disabled in company settings.";
            return result;
        }

        // 2. Load Washbay Order Details
        var order = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT wt.ORDERNO, wt.HORSEREGNO, wt.FLEETNO, wt.ORDERDATE, wt.TIMEIN, wt.TIMEOUT,
                       wt.DEPOTCODE, COALESCE(d.DEPOTNAME, wt.DEPOTCODE) AS DEPOTNAME, wt.DEPOTPRICE, wt.AMOUNT, 
                       wt.CAPTUREBY, wt.CAPTUREDATETIME, wt.DRIVER, wt.DOCKET, wt.SUBCODE, 
                       wt.externalorderno, wt.tfnorderno,
                       wt.controllernotification, wt.acontrollernotification,
                       wt.controller_telegram_id, wt.acontroller_telegram_id,
                       COALESCE(d.no_send_message, 'N') AS no_send_message
                FROM washbaytrans wt
                LEFT JOIN washbay_depots d ON wt.DEPOTCODE = d.DEPOTCODE
                WHERE wt.ORDERNO = @OrderNo LIMIT 1;", new { OrderNo = orderNo });

        if (order is null)
        {
            result.Message = $"Washbay order #{orderNo} not found.";
            return result;
        }

        // Skip sending telegram notification if depot has 'Do Not Send Message' checked
        if (string.Equals(Convert.ToString(order.no_send_message ?? "N"), "Y", StringComparison.OrdinalIgnoreCase))
        {
            // Suppression is reported as success, so a depot that opts out is not treated as a
            // failed send.
            result.Success = true;
            result.Message = $"Telegram dispatch suppressed: Washbay depot is configured with 'Do Not Send Message'.";
            return result;
        }

        string primaryCode = (order.controllernotification?.ToString() ?? "").Trim();
        string assistantCode = (order.acontrollernotification?.ToString() ?? "").Trim();

        string primaryId = (order.controller_telegram_id?.ToString() ?? "").Trim();
        string assistantId = (order.acontroller_telegram_id?.ToString() ?? "").Trim();

        long? primaryChatId = null;
        // Order-stored ids that are blank, non-numeric, zero or negative stay null, so the worker
        // and phone-mapping fallbacks further down can supply them.
        if (!string.IsNullOrWhiteSpace(primaryId) && long.TryParse(primaryId, out long pid) && pid > 0)
        {
            primaryChatId = pid;
        }

        long? assistantChatId = null;
        if (!string.IsNullOrWhiteSpace(assistantId) && long.TryParse(assistantId, out long aid) && aid > 0)
        {
            assistantChatId = aid;
        }

        // Build recipient list (primary + assistant)
        var recipients = new List<(string Code, long? ChatId)>();
        // A controller is listed when it has either a code or a valid chat id; without a code it
        // gets a placeholder label such as 1st Controller.
        if (!string.IsNullOrWhiteSpace(primaryCode) || primaryChatId.HasValue)
            recipients.Add((string.IsNullOrWhiteSpace(primaryCode) ? "1st Controller" : primaryCode, primaryChatId));
        if (!string.IsNullOrWhiteSpace(assistantCode) || assistantChatId.HasValue)
        {
            string acode = string.IsNullOrWhiteSpace(assistantCode) ? "2nd Controller" : assistantCode;
            // The assistant is dropped only when its label equals the primary code
            // case-insensitively and both chat ids are equal. For example, code ABC with chat id
            // 42 in both slots yields one recipient, while ABC with 42 and 43 yields two.
            if (!(acode.Equals(primaryCode, StringComparison.OrdinalIgnoreCase) && assistantChatId == primaryChatId))
                recipients.Add((acode, assistantChatId));
        }

        // Returning here skips every service, trailer and worker query.
        if (recipients.Count == 0)
        {
            result.Message = $"No controller selected on Washbay Order #{orderNo}.";
            return result;
        }

        // 3. Washbay Services
        var services = (await conn.QueryAsync<string>(@"
                SELECT COALESCE(wt.NAME, CONCAT('Wash #', wot.WASHTYPE))
                FROM washordertypes wot
                LEFT JOIN washtypes wt ON wt.`NO` = wot.WASHTYPE
                WHERE wot.ORDERNO = @OrderNo;", new { OrderNo = orderNo })).ToList();
        // Services with no washtypes row appear as Wash # plus their type number; an order with no
        // service rows shows Standard Wash.
        string servicesList = services.Count > 0 ? string.Join(", ", services) : "Standard Wash";

        // 4. Trailers
        var trailers = (await conn.QueryAsync<string>(@"
                SELECT TRAILERREGNO FROM washbaytrailers WHERE WASHBAYORDER = @OrderNo ORDER BY TRAILERPOS ASC;", new { OrderNo = orderNo })).ToList();
        // Trailers keep their TRAILERPOS order; an empty list gives an empty string, which drops
        // the Trailers line from the message.
        string trailersList = trailers.Count > 0 ? string.Join(", ", trailers) : "";

        // 5. Build deep link
        string deepLinkUrl = await GetWashbayOrderDeepLinkAsync(tenant, orderNo);
        // The deep link is stored before sending, so it is returned even when nobody receives the
        // voucher.
        result.DeepLinkUrl = deepLinkUrl;

        string horseReg = (string?)order.HORSEREGNO ?? "";
        string fleet = (string?)order.FLEETNO ?? "";
        string fleetText = !string.IsNullOrWhiteSpace(fleet) ? $" (Fleet: {fleet})" : "";
        string depot = order.DEPOTNAME?.ToString() ?? $"Depot #{order.DEPOTCODE}";
        // AMOUNT wins over DEPOTPRICE, and both null gives 0; the message prints it with two
        // decimals, so 350 becomes R 350.00.
        decimal amount = Convert.ToDecimal(order.AMOUNT ?? order.DEPOTPRICE ?? 0);
        string driver = (string?)order.DRIVER ?? "";
        // A null ORDERDATE falls back to today's date on the server clock.
        string orderDate = order.ORDERDATE != null ? Convert.ToDateTime(order.ORDERDATE).ToString("yyyy-MM-dd") : DateTime.Today.ToString("yyyy-MM-dd");
        // tfnorderno is preferred over externalorderno; if both are null the TFN Ref line is left
        // out.
        string tfnOrderNo = (string?)order.tfnorderno ?? (string?)order.externalorderno ?? "";

        // 6. Pre-load all workers once
        var allWorkers = (await conn.QueryAsync<dynamic>(
            "SELECT SLNCODE, SLNNAME, cellnumber, telegram_chat_id FROM workemail")).ToList();
        // Labels start as the raw codes and become Name (CODE) when an exact, case-sensitive
        // SLNCODE match exists in workemail.
        string primaryLabel = primaryCode;
        string assistantLabel = assistantCode;
        var primaryWorker = allWorkers.FirstOrDefault(w => primaryCode != null && ((string)w.SLNCODE) == primaryCode);
        var assistantWorker = allWorkers.FirstOrDefault(w => assistantCode != null && ((string)w.SLNCODE) == assistantCode);
        if (primaryWorker != null)
            primaryLabel = $"{(string)primaryWorker.SLNNAME} ({primaryCode})";
        if (assistantWorker != null)
            assistantLabel = $"{(string)assistantWorker.SLNNAME} ({assistantCode})";
        // Both labels are joined with a slash only when an assistant code exists and differs from
        // the primary code.
        string controllerDisplay = !string.IsNullOrWhiteSpace(assistantCode) && !assistantCode.Equals(primaryCode, StringComparison.OrdinalIgnoreCase)
            ? $"{primaryLabel} / {assistantLabel}"
            : primaryLabel;

        // 7. Build the professional dispatch message
        string message =
            $"🧼 *WASHBAY VOUCHER #{orderNo}*\n" +
            $"────────────────────────\n" +
            $"*Truck:* `{horseReg}`{fleetText}\n" +
            (!string.IsNullOrWhiteSpace(trailersList) ? $"*Trailers:* `{trailersList}`\n" : "") +
            $"*Washbay Depot:* {depot}\n" +
            $"*Services:* {servicesList}\n" +
            $"*Amount:* R {amount:F2}\n" +
            (!string.IsNullOrWhiteSpace(tfnOrderNo) ? $"*TFN Ref:* `{tfnOrderNo}`\n" : "") +
            (!string.IsNullOrWhiteSpace(driver) ? $"*Driver:* {driver}\n" : "") +
            (!string.IsNullOrWhiteSpace(controllerDisplay) ? $"*Controller:* {controllerDisplay}\n" : "") +
            $"*Order Date:* {orderDate}\n" +
            $"────────────────────────\n" +
            $"Scan QR code or present this digital voucher at the washbay depot to authorize service:";

        // The callback data is washbay_slip_prompt followed by the tenant and the order number,
        // separated by colons.
        var keyboard = new TelegramInlineKeyboardMarkup
        {
            InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
            {
                new List<TelegramInlineKeyboardButton>
                {
                    new TelegramInlineKeyboardButton { Text = "🧼 View Washbay Voucher", Url = deepLinkUrl },
                    new TelegramInlineKeyboardButton { Text = "📸 Upload Docket / Slip", CallbackData = $"washbay_slip_prompt:{tenant}:{orderNo}" }
                }
            }
        };

        byte[]? qrImage = null;
        // A QR failure is logged and tolerated; recipients then get the text message only.
        try
        {
            qrImage = await GenerateWashbayQrImageAsync(tenant, orderNo);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not generate washbay QR image for controller dispatch Order #{OrderNo}", orderNo);
        }

        int successfulSends = 0;

        foreach (var rec in recipients)
        {
            // Worker lookup is an exact SLNCODE match, so a placeholder label such as 2nd
            // Controller finds no worker and keeps only the chat id from the order.
            var worker = allWorkers.FirstOrDefault(w => rec.Code != null && ((string)w.SLNCODE) == rec.Code);
            string name = rec.Code;

            // Resolve chatId — fall back to workemail.telegram_chat_id, then the phone mapping, if order record has none
            long? resolvedChatId = rec.ChatId;
            if (worker is not null)
            {
                name = worker.SLNNAME?.ToString() ?? rec.Code;
                // Worker fallbacks run only when the order gave no usable chat id, so an id taken
                // from the order is never replaced.
                if (resolvedChatId is null or <= 0)
                {
                    if (worker.telegram_chat_id != null && Convert.ToInt64(worker.telegram_chat_id) > 0)
                    {
                        resolvedChatId = Convert.ToInt64(worker.telegram_chat_id);
                    }
                    else
                    {
                        string pwCell = worker.cellnumber?.ToString() ?? "";
                        string? pwPhone = NormalizePhoneNumber(pwCell);
                        if (!string.IsNullOrWhiteSpace(pwPhone))
                        {
                            var mapping = await conn.QueryFirstOrDefaultAsync<dynamic>(
                                "SELECT telegram_chat_id FROM telegram_phone_mappings WHERE phone_normalized = @Norm LIMIT 1",
                                new { Norm = pwPhone });
                            if (mapping != null && mapping.telegram_chat_id != null)
                            {
                                resolvedChatId = Convert.ToInt64(mapping.telegram_chat_id);
                                // The mapped id is saved to workemail, so later dispatches take it
                                // from telegram_chat_id without needing the phone mapping query.
                                await conn.ExecuteAsync(
                                    "UPDATE workemail SET telegram_chat_id = @ChatId, telegram_paired_at = NOW() WHERE SLNCODE = @Code",
                                    new { ChatId = resolvedChatId, Code = rec.Code });
                            }
                        }
                    }
                }
            }

            if (resolvedChatId.HasValue && resolvedChatId.Value > 0)
            {
                bool isSent = false;
                // An empty or missing QR image skips the photo attempt. A failed photo send falls
                // through to a plain text send with the same message and keyboard.
                if (qrImage != null && qrImage.Length > 0)
                {
                    isSent = await SendPhotoAsync(botToken, resolvedChatId.Value, qrImage, $"washbay_voucher_{orderNo}_qr.png", message, keyboard);
                }
                if (!isSent)
                {
                    isSent = await SendMessageAsync(botToken, resolvedChatId.Value, message, keyboard);
                }
                
                if (isSent)
                {
                    successfulSends++;
                    // SentChatId ends up holding the last successful chat id, while SentChatIds
                    // collects every one of them. A resolved id whose sends both fail adds neither
                    // a name nor an id.
                    result.SentChatId = resolvedChatId.Value;
                    result.SentChatIds.Add(resolvedChatId.Value);
                    result.RecipientNames.Add(name);
                }
            }
            else
            {
                // Recipients with no resolvable chat id are still named, tagged Not paired, so the
                // failure message below can list them.
                result.RecipientNames.Add($"{name} (Not paired)");
            }
        }

        // Success needs at least one delivered message. With two recipients where only one is
        // paired and sent, Success is true and the count is 1, yet the names also include the
        // unpaired one.
        result.Success = successfulSends > 0;
        result.Message = successfulSends > 0
            ? $"Sent washbay voucher #{orderNo} to {successfulSends} controller(s): {string.Join(", ", result.RecipientNames)}."
            : $"Deep link ready ({deepLinkUrl}). Selected controller(s) have not yet paired Telegram ({string.Join(", ", result.RecipientNames)}).";

        return result;
    }
}
