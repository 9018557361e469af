/*
 * Sends a diesel order's notification to the order's controllers over WhatsApp, SMS and Telegram,
 * as enabled by the company's settings. It loads the company row and the order with its depot,
 * then resolves the display values, the PIN and an optional QR code once per order. For each
 * distinct controller code it looks up a cell number, renders the message and calls each enabled
 * gateway. It logs every attempt centrally and records each success in the company database.
 * Counts, cost and a summary are collected into the returned result, and exceptions are caught and
 * reported there rather than thrown.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Models;
using MySqlConnector;
using System.Text.Json;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models.DTOs.MBSFC;
using Talnomex.Dashboard.Backend.Models.DTOs.PushOverIot;
using SendMessageWhatsAppSmsDieselReqDto = Talnomex.Dashboard.Backend.Models.DTOs.MBSFC.SendMessageWhatsAppSmsDieselReqDto;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Service untuk manage notifikasi diesel
    /// </summary>
    public partial class DieselNotificationService : IDieselNotificationService
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IWhatsAppGatewayService _whatsAppGatewayService;
        private readonly ISmsGatewayService _smsGatewayService;
        private readonly IQrCodeService _qrCodeService;
        private readonly ILogger<DieselNotificationService> _logger;
        /// <summary>
        /// Optional dependency: when it is null, Telegram dispatch is skipped even if the company
        /// enables it.
        /// </summary>
        private readonly ITelegramBotService? _telegramBotService;

        public DieselNotificationService(
            DbConnectionFactory dbConnectionFactory,
            IWhatsAppGatewayService whatsAppGatewayService,
            ISmsGatewayService smsGatewayService,
            IQrCodeService qrCodeService,
            ILogger<DieselNotificationService> logger,
            ITelegramBotService? telegramBotService = null)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _whatsAppGatewayService = whatsAppGatewayService;
            _smsGatewayService = smsGatewayService;
            _qrCodeService = qrCodeService;
            _logger = logger;
            _telegramBotService = telegramBotService;
        }

        /// <summary>
        /// Sends the order's message to its controllers (1st and 2nd controller on dieseltrans)
        /// on every channel that companyinfo enables, logging each attempt centrally and in the
        /// company's smslog. A depot set to "Do Not Send Message" is skipped unless force is set.
        /// </summary>
        public async Task<NotificationDispatchResult> SendOrderNotificationAsync(int orderNo, string? companyDb = null, bool force = false)
        {
            var result = new NotificationDispatchResult();
            try
            {
                // A blank or whitespace companyDb falls back to the factory's default database,
                // and all queries and log entries use this name.
                string db = !string.IsNullOrWhiteSpace(companyDb) ? companyDb : _dbConnectionFactory.DatabaseName;
                using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

                // Only the first companyinfo row is read; it may be null, so every later company
                // access uses null-conditional fallbacks.
                var company = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM companyinfo LIMIT 1");
                // The LEFT JOIN keeps orders whose depot row is missing, with depot columns then
                // null and replaced by defaults further down.
                var order = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT dt.ODERNO, dt.HORSEREGNO, dt.FLEETNO, dt.ORDERLITER, dt.ORDERDATE, dt.ORDERTIME, dt.DEPOTCODE, dt.SUBCODE,
                           dt.controllernotification, dt.acontrollernotification, dt.externalorderno, dt.tfnorderno,
                           dt.tfnvirtualcardnumber, dt.xfuelspinno, dt.tdnotp, dt.PASTELREF,
                           d.DEPOTNAME, d.DEPOTTEL, d.depot_address, d.google_maps_link, d.diesel_msg_template, d.custom_msg_template,
                           d.include_qrcode, d.no_send_message, d.FMSonlinelink, d.fmssupplier
                    FROM dieseltrans dt
                    LEFT JOIN diesel_depots d ON dt.DEPOTCODE = d.DEPOTCODE
                    WHERE dt.ODERNO = @OrderNo LIMIT 1;", new { OrderNo = orderNo });

                if (order == null)
                {
                    result.Summary = $"Diesel order #{orderNo} not found.";
                    return result;
                }

                // A null no_send_message counts as "N". A suppressed order still reports Success,
                // with zero messages attempted.
                if (!force && string.Equals(Convert.ToString(order.no_send_message ?? "N"), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    result.Success = true;
                    result.Summary = "Notification suppressed: Fuel depot is configured with 'Do Not Send Message'.";
                    return result;
                }

                // The same channel rules as the notification config endpoint.
                string dispatchChannel = Convert.ToString(company?.diesel_dispatch_channel ?? "NONE").Trim().ToUpperInvariant();
                // Each per-channel company flag is ORed with the dispatch channel, so
                // whatsapp_enabled "Y" sends WhatsApp even when dispatchChannel is "SMS". The
                // smsdiesel flag counts only when dispatchChannel is "NONE". With no company row,
                // dispatchChannel is "NONE" and only those flags decide.
                bool enableWhatsApp = dispatchChannel is "WHATSAPP" or "BOTH" or "ALL" || string.Equals(Convert.ToString(company?.whatsapp_enabled ?? "N").Trim(), "Y", StringComparison.OrdinalIgnoreCase);
                bool enableSms = dispatchChannel is "SMS" or "BOTH" or "ALL" || (dispatchChannel == "NONE" && string.Equals(Convert.ToString(company?.smsdiesel ?? "N").Trim(), "Y", StringComparison.OrdinalIgnoreCase));
                bool enableTelegram = dispatchChannel is "TELEGRAM" or "ALL" || string.Equals(Convert.ToString(company?.telegram_enabled ?? "N").Trim(), "Y", StringComparison.OrdinalIgnoreCase);

                string companyName = Convert.ToString(company?.COMPANYNAME ?? "");
                // A null depot code becomes 0, so an order without depot data is shown as "Depot
                // #0".
                int depotCode = Convert.ToInt32(order.DEPOTCODE ?? 0);
                string depotName = FirstNonEmptyOrderVal(order.DEPOTNAME, $"Depot #{depotCode}");
                string fleetNo = Convert.ToString(order.FLEETNO ?? "").Trim();
                bool isFmsDepot = Convert.ToString(order.FMSonlinelink ?? "").Trim().ToUpperInvariant() is "Y" or "1";
                string fmsSupplier = Convert.ToString(order.fmssupplier ?? ""), subCode = Convert.ToString(order.SUBCODE ?? "");
                string horseRegNo = Convert.ToString(order.HORSEREGNO ?? ""), externalOrderNo = Convert.ToString(order.externalorderno ?? "");
                (string fmsOrderValue, string regNo) = await ResolveFmsOrderAndRegAsync(conn, isFmsDepot, fmsSupplier, subCode, orderNo, horseRegNo, externalOrderNo);
                // Defaults to "STANDARD" when the depot has no template or the depot row is
                // missing.
                string templateType = FirstNonEmptyOrderVal(order.diesel_msg_template, "STANDARD");
                // The PIN is the first non-blank of PASTELREF, tdnotp and xfuelspinno, or empty
                // when all three are blank.
                string pin = FirstNonEmptyOrderVal(order.PASTELREF, order.tdnotp, order.xfuelspinno);
                // A null order date falls back to today's date in the same yyyy-MM-dd format.
                string orderDate = order.ORDERDATE != null ? Convert.ToDateTime(order.ORDERDATE).ToString("yyyy-MM-dd") : DateTime.Today.ToString("yyyy-MM-dd");
                bool includeQr = string.Equals(Convert.ToString(order.include_qrcode ?? "N").Trim(), "Y", StringComparison.OrdinalIgnoreCase);
                // The QR code is generated once per order and shared by every controller. It
                // encodes the PIN, or the FMS order value when the PIN is empty.
                byte[]? qrBytes = includeQr ? _qrCodeService.GenerateQrCodePng(FirstNonEmptyOrderVal(pin, fmsOrderValue), 10) : null;

                // 1st and 2nd controller, the same code once.
                var codes = new List<string>();
                // The 2nd controller is skipped when blank or when it matches the 1st ignoring
                // case, e.g. "c01" and "C01" produce one entry.
                foreach (string c in new string[] { Convert.ToString(order.controllernotification ?? "").Trim(), Convert.ToString(order.acontrollernotification ?? "").Trim() })
                {
                    if (!string.IsNullOrWhiteSpace(c) && !codes.Contains(c, StringComparer.OrdinalIgnoreCase)) codes.Add(c);
                }

                // Built once and reused for every controller. A null cost column falls back to
                // 0.35 per message.
                var waConfig = new WhatsAppGatewayConfig
                {
                    Enabled = enableWhatsApp,
                    Provider = company?.whatsapp_provider?.ToString() ?? "GENERIC_HTTP",
                    ApiUrl = company?.whatsapp_api_url?.ToString() ?? "",
                    ApiToken = company?.whatsapp_api_token?.ToString() ?? "",
                    PhoneNumberId = company?.whatsapp_phone_number_id?.ToString() ?? "",
                    BusinessAccountId = company?.whatsapp_business_account_id?.ToString() ?? "",
                    CostPerMsg = Convert.ToDecimal(company?.whatsapp_cost_per_msg ?? 0.35m)
                };
                string smsUrl = company?.smsdieselurl?.ToString() ?? "";

                foreach (var code in codes)
                {
                    // A controller code with no workemail row keeps the code as its name and has
                    // an empty cell, so it is skipped below.
                    var controller = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT SLNNAME, cellnumber FROM workemail WHERE SLNCODE = @Code LIMIT 1", new { Code = code });
                    string controllerName = Convert.ToString(controller?.SLNNAME ?? code);
                    string cell = Convert.ToString(controller?.cellnumber ?? "").Trim();
                    // Controllers without a cell number are skipped before any channel is tried,
                    // so they add no attempts and no log entries.
                    if (string.IsNullOrWhiteSpace(cell)) continue;

                    // The message is rendered inside the loop because it includes the controller's
                    // name. The same text goes to every channel for that controller.
                    string msg = RenderTemplate(templateType, Convert.ToString(order.custom_msg_template ?? ""), companyName, orderNo, orderDate,
                        Convert.ToString(order.ORDERTIME ?? ""), regNo, fleetNo, Convert.ToDecimal(order.ORDERLITER ?? 0m), depotName,
                        Convert.ToString(order.depot_address ?? ""), Convert.ToString(order.DEPOTTEL ?? ""), Convert.ToString(order.google_maps_link ?? ""),
                        controllerName, pin, fmsOrderValue, "", companyName, "", Convert.ToString(order.tfnorderno ?? ""),
                        Convert.ToString(order.tfnvirtualcardnumber ?? ""), Convert.ToString(order.PASTELREF ?? ""), Convert.ToString(order.xfuelspinno ?? ""));

                    // Channel outcomes for this controller are collected first so that counting
                    // and logging happen in one pass after all sends.
                    var sends = new List<(string Channel, string Provider, bool Success, decimal Cost, string? Payload, string? Error)>();
                    if (enableWhatsApp)
                    {
                        var wa = await _whatsAppGatewayService.SendMessageAsync(waConfig, new WhatsAppSendRequest
                        {
                            RecipientPhone = cell,
                            RecipientName = controllerName,
                            MessageText = msg,
                            QrCodeBytes = qrBytes,
                            QrCodeBase64 = qrBytes != null ? "data:image/png;base64," + Convert.ToBase64String(qrBytes) : null,
                            OrderNo = orderNo,
                            DepotName = depotName,
                            VehicleReg = regNo
                        });
                        // Cost is recorded as the configured per-message rate, and it is added to
                        // the total only if the send succeeded.
                        sends.Add(("WHATSAPP", waConfig.Provider, wa.Success, waConfig.CostPerMsg, wa.ResponsePayload, wa.ErrorMessage));
                    }
                    if (enableSms)
                    {
                        var sms = await _smsGatewayService.SendSmsAsync(new SmsSendRequest
                        {
                            RecipientPhone = cell,
                            MessageText = msg,
                            GatewayUrl = smsUrl,
                            Username = company?.smsdieseluser?.ToString() ?? "",
                            Password = company?.smsdieselpassword?.ToString() ?? "",
                            OrderNo = orderNo
                        });
                        // SMS uses a fixed cost of 0.3000. The provider label is chosen by a
                        // case-sensitive check for "winsms" in the gateway URL.
                        sends.Add(("SMS", smsUrl.Contains("winsms") ? "WINSMS" : "GENERIC_SMS", sms.Success, 0.3000m, sms.ResponsePayload, sms.ErrorMessage));
                    }

                    foreach (var send in sends)
                    {
                        // Every channel call counts as one attempt, whether it succeeded or
                        // failed.
                        result.MessagesAttempted++;
                        if (!result.ChannelsUsed.Contains(send.Channel)) result.ChannelsUsed.Add(send.Channel);
                        if (send.Success)
                        {
                            result.MessagesSucceeded++;
                            result.TotalCost += send.Cost;
                            // Only successful sends are written to the company's local smslog.
                            await RecordLocalSmsLogAsync(conn, code, cell, msg, send.Channel);
                        }

                        // Every attempt is logged centrally, failures included, with status SENT
                        // or FAILED and any response payload or error.
                        await RecordCentralLogAsync(new CentralLogEntry
                        {
                            CompanyDb = db,
                            CompanyName = companyName,
                            Channel = send.Channel,
                            Provider = send.Provider,
                            OrderNo = orderNo,
                            DepotCode = depotCode,
                            DepotName = depotName,
                            VehicleReg = regNo,
                            ControllerCode = code,
                            ControllerName = controllerName,
                            RecipientCell = cell,
                            TemplateType = templateType,
                            HasQrCode = qrBytes != null && send.Channel == "WHATSAPP" ? "Y" : "N",
                            MessageBody = msg,
                            CostAmount = send.Cost,
                            Status = send.Success ? "SENT" : "FAILED",
                            ResponsePayload = send.Payload,
                            ErrorReason = send.Error
                        });
                    }
                }

                // Telegram runs after the per-controller loop and does not depend on the codes
                // found here. It counts as one attempt however many recipients it reaches and adds
                // no cost.
                if (enableTelegram && _telegramBotService != null)
                {
                    var telegram = await _telegramBotService.DispatchFuelOrderToControllersAsync(db, orderNo);
                    result.MessagesAttempted++;
                    result.ChannelsUsed.Add("TELEGRAM");
                    if (telegram.Success) result.MessagesSucceeded++;
                }

                // Success means at least one message got through. For example, 2 controllers ×
                // WhatsApp and SMS give 4 attempts, and 3 successes yield "Sent 3 of 4 … via
                // WHATSAPP, SMS".
                result.Success = result.MessagesSucceeded > 0;
                // With zero attempts, the summary tells apart an order with no controller codes
                // from one whose controllers lacked cells or had no channel enabled.
                result.Summary = result.MessagesAttempted == 0
                    ? (codes.Count == 0 ? $"No controller selected on diesel order #{orderNo}." : $"No notification channel or controller cell number for diesel order #{orderNo}.")
                    : $"Sent {result.MessagesSucceeded} of {result.MessagesAttempted} notification(s) for diesel order #{orderNo} via {string.Join(", ", result.ChannelsUsed)}.";
            }
            catch (Exception ex)
            {
                // Any exception, including connection or query errors, ends the dispatch here.
                // Counters already accumulated stay in the result, but Success is forced to false.
                _logger.LogError(ex, "Diesel order notification failed for Order #{OrderNo}", orderNo);
                result.Success = false;
                result.Summary = $"Error: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Returns the first value that is non-blank after trimming, already trimmed, or an empty
        /// string when none qualifies. For example, (null, " ", "AB ") gives "AB".
        /// </summary>
        private static string FirstNonEmptyOrderVal(params object?[] values)
        {
            foreach (var v in values)
            {
                var s = Convert.ToString(v ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }

            return string.Empty;
        }
    }
}
