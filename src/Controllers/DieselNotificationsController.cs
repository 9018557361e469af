/*
 * Serves the dashboard's diesel notification endpoints. The summary and log endpoints read from
 * the central stdbserver database, filtered to the current company database. The config endpoint
 * reads the company's own database to decide which channels are enabled. The test and dispatch
 * endpoints hand work to the injected notification service. The connection factory supplies both
 * the current database name and the connections; each querying handler opens and disposes its own
 * connection within the request. The query handlers turn exceptions into a 500 carrying the
 * exception message, while the test and dispatch handlers let exceptions propagate.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/notifications/diesel")]
    public class DieselNotificationsController : ControllerBase
    {
        /// <summary>
        /// Supplies the current company's DatabaseName and creates connections, either to that
        /// database or to a named one such as stdbserver.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IDieselNotificationService _dieselNotificationService;

        public DieselNotificationsController(
            DbConnectionFactory dbConnectionFactory,
            IDieselNotificationService dieselNotificationService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _dieselNotificationService = dieselNotificationService;
        }

        // 1. Get Monthly Cost & Usage Summary
        [HttpGet("summary")]
        public async Task<IActionResult> GetMonthlyUsageSummary([FromQuery] string? month = null)
        {
            try
            {
                // Default to current month if not specified (YYYY-MM)
                string targetMonth = !string.IsNullOrWhiteSpace(month) 
                    ? month.Trim() 
                    : DateTime.UtcNow.ToString("yyyy-MM");
                
                // The company filter matches either the exact name or the names with every "_db"
                // substring removed from both sides, so "acme_db" and "acme" match each other.
                string currentDb = _dbConnectionFactory.DatabaseName;

                // Always use stdbserver for logs as they are centralized
                using var conn = _dbConnectionFactory.CreateConnectionForDatabase("stdbserver");

                // Aggregate total costs and channel statistics
                const string sql = @"
                    SELECT 
                        COUNT(*) AS TotalMessages,
                        SUM(CASE WHEN channel = 'WHATSAPP' THEN 1 ELSE 0 END) AS WhatsAppCount,
                        SUM(CASE WHEN channel = 'SMS' THEN 1 ELSE 0 END) AS SmsCount,
                        SUM(CASE WHEN channel = 'WHATSAPP' THEN cost_amount ELSE 0 END) AS WhatsAppCost,
                        SUM(CASE WHEN channel = 'SMS' THEN cost_amount ELSE 0 END) AS SmsCost,
                        SUM(cost_amount) AS TotalCost,
                        SUM(CASE WHEN status = 'SENT' OR status = 'DELIVERED' THEN 1 ELSE 0 END) AS SuccessCount,
                        SUM(CASE WHEN status = 'FAILED' THEN 1 ELSE 0 END) AS FailedCount
                    FROM diesel_notification_log
                    WHERE (companydb = @CurrentDb OR REPLACE(companydb, '_db', '') = REPLACE(@CurrentDb, '_db', ''))
                      AND billing_period = @BillingPeriod;";

                // With no matching rows, COUNT gives 0 but the SUMs give NULL, hence the ?? 0
                // fallbacks below; the null-conditional also covers a missing row.
                var summary = await conn.QueryFirstOrDefaultAsync(sql, new { CurrentDb = currentDb, BillingPeriod = targetMonth });

                // Convert normalises whatever numeric type the driver returns on the dynamic row
                // into int or decimal.
                var totalMessages = Convert.ToInt32(summary?.TotalMessages ?? 0);
                var whatsappCount = Convert.ToInt32(summary?.WhatsAppCount ?? 0);
                var smsCount = Convert.ToInt32(summary?.SmsCount ?? 0);
                var whatsappCost = Convert.ToDecimal(summary?.WhatsAppCost ?? 0);
                var smsCost = Convert.ToDecimal(summary?.SmsCost ?? 0);
                var totalCost = Convert.ToDecimal(summary?.TotalCost ?? 0);
                var successCount = Convert.ToInt32(summary?.SuccessCount ?? 0);
                var failedCount = Convert.ToInt32(summary?.FailedCount ?? 0);

                // Costs are rounded to two decimals. The success rate counts SENT plus DELIVERED
                // over all rows, so 45 of 50 gives 90.0. With no messages it reports 100.0 instead
                // of dividing by zero. Currency is fixed to ZAR whatever the currency column
                // holds.
                return Ok(new
                {
                    BillingPeriod = targetMonth,
                    CompanyDb = currentDb,
                    TotalMessages = totalMessages,
                    WhatsAppCount = whatsappCount,
                    SmsCount = smsCount,
                    WhatsAppCost = Math.Round(whatsappCost, 2),
                    SmsCost = Math.Round(smsCost, 2),
                    TotalCost = Math.Round(totalCost, 2),
                    Currency = "ZAR",
                    SuccessCount = successCount,
                    FailedCount = failedCount,
                    SuccessRatePercent = totalMessages > 0 
                        ? Math.Round((double)successCount / totalMessages * 100, 1) 
                        : 100.0
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Error loading notification summary", Error = ex.Message });
            }
        }

        // 2. Get Paginated Notification Logs
        [HttpGet("logs")]
        public async Task<IActionResult> GetNotificationLogs(
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 20,
            [FromQuery] string? month = null,
            [FromQuery] string? channel = null)
        {
            try
            {
                // A page below 1 becomes 1. A pageSize outside 1–100 is reset to 20 rather than
                // clamped, so 150 becomes 20. Page 3 of size 20 gives offset 40.
                if (page < 1) page = 1;
                if (pageSize < 1 || pageSize > 100) pageSize = 20;
                int offset = (page - 1) * pageSize;

                string targetMonth = !string.IsNullOrWhiteSpace(month) 
                    ? month.Trim() 
                    : DateTime.UtcNow.ToString("yyyy-MM");
                
                string currentDb = _dbConnectionFactory.DatabaseName;

                using var conn = _dbConnectionFactory.CreateConnectionForDatabase("stdbserver");

                // The clauses are built only from fixed strings; every caller-supplied value goes
                // through DynamicParameters, so the interpolated SQL below carries no request
                // text.
                var whereClauses = new List<string> 
                { 
                    "(companydb = @CurrentDb OR REPLACE(companydb, '_db', '') = REPLACE(@CurrentDb, '_db', ''))" 
                };
                
                var parameters = new DynamicParameters();
                parameters.Add("CurrentDb", currentDb);

                // The billing-period filter is added only when month is supplied, so omitting it
                // lists logs from all periods.
                if (!string.IsNullOrWhiteSpace(month))
                {
                    whereClauses.Add("billing_period = @Month");
                    parameters.Add("Month", month.Trim());
                }

                // A blank channel or "ALL" in any case applies no channel filter; other values are
                // upper-cased to match stored values such as WHATSAPP or SMS.
                if (!string.IsNullOrWhiteSpace(channel) && !channel.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                {
                    whereClauses.Add("channel = @Channel");
                    parameters.Add("Channel", channel.Trim().ToUpperInvariant());
                }

                string whereClause = "WHERE " + string.Join(" AND ", whereClauses);

                // Total records count
                string countSql = $"SELECT COUNT(*) FROM diesel_notification_log {whereClause}";
                // The count runs before Limit and Offset are added, so it reflects the whole
                // filtered set and not the current page.
                int totalCount = await conn.ExecuteScalarAsync<int>(countSql, parameters);

                // Paged data
                string dataSql = $@"
                    SELECT 
                        autono AS Id,
                        companydb AS CompanyDb,
                        channel AS Channel,
                        provider AS Provider,
                        orderno AS OrderNo,
                        depotcode AS DepotCode,
                        depotname AS DepotName,
                        vehiclereg AS VehicleReg,
                        controller_code AS ControllerCode,
                        controller_name AS ControllerName,
                        recipient_cell AS RecipientCell,
                        template_type AS TemplateType,
                        has_qrcode AS HasQrCode,
                        message_body AS MessageBody,
                        cost_amount AS CostAmount,
                        currency AS Currency,
                        status AS Status,
                        error_reason AS ErrorReason,
                        sent_datetime AS SentDateTime,
                        billing_period AS BillingPeriod
                    FROM diesel_notification_log
                    {whereClause}
                    ORDER BY sent_datetime DESC, autono DESC
                    LIMIT @Limit OFFSET @Offset;";

                // These are added after the count query, which does not reference them, and are
                // shared with the data query through the same parameter object.
                parameters.Add("Limit", pageSize);
                parameters.Add("Offset", offset);

                // The column aliases become the property names of the dynamic rows that are
                // serialised in Data.
                var data = await conn.QueryAsync(dataSql, parameters);

                // TotalPages rounds up, so 41 rows at 20 per page gives 3 pages, and 0 rows gives
                // 0 pages.
                return Ok(new
                {
                    Data = data,
                    TotalCount = totalCount,
                    Page = page,
                    PageSize = pageSize,
                    TotalPages = (int)Math.Ceiling(totalCount / (double)pageSize)
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Error loading notification logs", Error = ex.Message });
            }
        }

        // 3. Test sending WhatsApp
        [HttpPost("test-whatsapp")]
        public async Task<IActionResult> TestWhatsApp([FromBody] TestNotificationRequest request)
        {
            // Only the phone number is required; a null message falls back to a default text.
            if (request == null || string.IsNullOrWhiteSpace(request.TestPhone))
            {
                return BadRequest(new { Message = "Recipient phone number is required" });
            }

            var result = await _dieselNotificationService.SendTestWhatsAppAsync(
                request.TestPhone, 
                request.TestMessage ?? "Test notification message from setup dashboard."
            );

            // A failure reported by the service becomes a 400 carrying its summary, not a 500.
            if (result.Success)
            {
                return Ok(new { Success = true, Message = result.Summary });
            }

            return BadRequest(new { Success = false, Message = result.Summary });
        }

        // 4. Test sending SMS
        [HttpPost("test-sms")]
        public async Task<IActionResult> TestSms([FromBody] TestNotificationRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.TestPhone))
            {
                return BadRequest(new { Message = "Recipient phone number is required" });
            }

            var result = await _dieselNotificationService.SendTestSmsAsync(
                request.TestPhone, 
                request.TestMessage ?? "Test SMS notification from setup dashboard."
            );

            if (result.Success)
            {
                return Ok(new { Success = true, Message = result.Summary });
            }

            return BadRequest(new { Success = false, Message = result.Summary });
        }

        // 5. Load company configuration for notifications
        [HttpGet("config")]
        public async Task<IActionResult> GetNotificationConfig()
        {
            try
            {
                // Unlike the log endpoints, this reads the company's own database through the
                // factory's default connection.
                using var conn = _dbConnectionFactory.CreateConnection();
                
                const string sql = "SELECT * FROM companyinfo LIMIT 1";
                var systemInfo = await conn.QueryFirstOrDefaultAsync(sql);

                // With no companyinfo row, every channel is reported disabled with an empty list;
                // this shape has no DefaultProvider field.
                if (systemInfo == null)
                {
                    return Ok(new
                    {
                        ActiveChannel = "NONE",
                        EnableWhatsApp = false,
                        EnableSms = false,
                        EnableTelegram = false,
                        Description = "Notification",
                        Channels = new List<string>()
                    });
                }

                // Null columns fall back to NONE or N. The dispatch channel is upper-cased, and
                // the per-channel flags are compared to Y case-insensitively.
                var dispatchChannelRaw = (systemInfo.diesel_dispatch_channel ?? "NONE").ToString().Trim().ToUpperInvariant();
                var whatsappEnabledRaw = (systemInfo.whatsapp_enabled ?? "N").ToString().Trim();
                var smsEnabledRaw = (systemInfo.smsdiesel ?? "N").ToString().Trim();
                var telegramEnabledRaw = (systemInfo.telegram_enabled ?? "N").ToString().Trim();

                // Each channel is enabled either by the dispatch channel or by its own flag,
                // except that the SMS flag counts only when the dispatch channel is NONE. For
                // example, dispatch WHATSAPP with smsdiesel Y yields WhatsApp only, whereas
                // telegram_enabled Y would still add Telegram. BOTH covers WhatsApp and SMS but
                // not Telegram.
                bool enableWhatsApp = dispatchChannelRaw == "WHATSAPP" || dispatchChannelRaw == "BOTH" || dispatchChannelRaw == "ALL" || whatsappEnabledRaw.Equals("Y", StringComparison.OrdinalIgnoreCase);
                bool enableSms = dispatchChannelRaw == "SMS" || dispatchChannelRaw == "BOTH" || dispatchChannelRaw == "ALL" || (dispatchChannelRaw == "NONE" && smsEnabledRaw.Equals("Y", StringComparison.OrdinalIgnoreCase));
                bool enableTelegram = dispatchChannelRaw == "TELEGRAM" || dispatchChannelRaw == "ALL" || telegramEnabledRaw.Equals("Y", StringComparison.OrdinalIgnoreCase);

                // The insertion order Telegram, WhatsApp, SMS fixes the order in Description and
                // which channel becomes DefaultProvider.
                var channels = new List<string>();
                if (enableTelegram) channels.Add("Telegram");
                if (enableWhatsApp) channels.Add("WhatsApp");
                if (enableSms) channels.Add("SMS");

                // When no channel is enabled, the description still names all three channels.
                string friendlyDescription = channels.Count > 0 
                    ? string.Join(" / ", channels) 
                    : "SMS / WhatsApp / Telegram";

                // DefaultProvider is the single enabled channel upper-cased (e.g. "WHATSAPP"),
                // MULTI when several are enabled, and NONE when none are.
                return Ok(new
                {
                    ActiveChannel = dispatchChannelRaw,
                    EnableWhatsApp = enableWhatsApp,
                    EnableSms = enableSms,
                    EnableTelegram = enableTelegram,
                    Channels = channels,
                    Description = friendlyDescription,
                    DefaultProvider = channels.Count == 1 ? channels[0].ToUpperInvariant() : (channels.Count > 1 ? "MULTI" : "NONE")
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Error loading notification config", Error = ex.Message });
            }
        }

        // 6. Dispatch Notification Manually
        [HttpPost("orders/{orderNo}/dispatch")]
        public async Task<IActionResult> DispatchOrderNotification(
            int orderNo, 
            [FromQuery] string? companyDb = null,
            [FromQuery] bool force = true)
        {
            // A null companyDb is passed through as is, and force defaults to true. The service
            // result is returned as a 200 whatever its outcome, and there is no catch here.
            var result = await _dieselNotificationService.SendOrderNotificationAsync(orderNo, companyDb, force);
            return Ok(result);
        }
    }
}
