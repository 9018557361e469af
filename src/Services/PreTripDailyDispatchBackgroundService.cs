/*
 * Runs a hosted polling loop that, once per local calendar day during the 01:00 hour, makes sure a
 * pending inspection row exists for each active truck linked to each active template, and sends a
 * Telegram message with a start button to each truck that has a linked chat. ExecuteAsync checks
 * the clock every 60 seconds and keeps the date of the last completed run in _lastDispatchDate.
 * RunDailyDispatchesAsync opens one DI scope and one database connection for the whole run. It
 * checks the company Telegram flag first, then loads templates, then loads each template's trucks,
 * so a disabled flag or an empty template list ends the run before any row is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Background worker that dispatches daily pre-trip inspection checklists at 01:00 AM.
    /// Specifically dispatches automated 01:00 AM daily safety checks to all trucks registered in pretrip_template_trucks.
    /// </summary>
    public class PreTripDailyDispatchBackgroundService : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<PreTripDailyDispatchBackgroundService> _logger;
        /// <summary>
        /// Starts at MinValue so the first 01:00 hour after startup always qualifies. It is held
        /// only in memory, so after a restart within that hour the run repeats, reusing existing
        /// inspection rows but sending the messages again.
        /// </summary>
        private DateTime _lastDispatchDate = DateTime.MinValue;

        /// <summary>
        /// Only the root provider is kept; the connection factory and Telegram service are resolved
        /// from a fresh scope on each run.
        /// </summary>
        public PreTripDailyDispatchBackgroundService(IServiceProvider serviceProvider, ILogger<PreTripDailyDispatchBackgroundService> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("PreTripDailyDispatchBackgroundService has started.");

            // Wait 20 seconds after startup
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Local server time drives both the hour test and the once-per-day key. For
                    // example, a poll at 01:00:30 with a last run on the previous day dispatches,
                    // and a poll at 01:01:30 sees the same date and skips.
                    var now = DateTime.Now;

                    // Trigger daily 01:00 AM dispatch if current hour is 1 (meaning between 01:00:00 and 01:59:59)
                    if (now.Hour == 1 && now.Date != _lastDispatchDate.Date)
                    {
                        _logger.LogInformation("01:00 AM Daily Pre-Trip automated dispatch initiated for date {Date:yyyy-MM-dd}", now.Date);
                        await RunDailyDispatchesAsync();
                        // Set only after the run returns. If the run throws, the catch below logs
                        // it and the next poll within the same hour retries the whole run.
                        _lastDispatchDate = now.Date;
                    }
                }
                catch (Exception ex)
                {
                    // Catching everything here keeps the polling loop alive after a failed run.
                    _logger.LogError(ex, "Unexpected error in PreTripDailyDispatchBackgroundService execution loop.");
                }

                // Check time every 60 seconds
                await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
            }

            _logger.LogInformation("PreTripDailyDispatchBackgroundService is stopping.");
        }

        /// <summary>
        /// Every query and insert shares this one connection. The database name is also placed in
        /// each button's callback data.
        /// </summary>
        private async Task RunDailyDispatchesAsync()
        {
            using var scope = _serviceProvider.CreateScope();
            var dbFactory = scope.ServiceProvider.GetRequiredService<DbConnectionFactory>();
            var telegramService = scope.ServiceProvider.GetRequiredService<ITelegramBotService>();

            var db = dbFactory.DatabaseName;
            using var conn = dbFactory.CreateConnectionForDatabase(db);

            // 1. Check if Telegram is enabled for this company
            const string companySql = "SELECT COALESCE(telegram_enabled, 'N') as TelegramEnabled FROM companyinfo LIMIT 1;";
            var companyRow = await conn.QueryFirstOrDefaultAsync(companySql);
            // A missing companyinfo row or a NULL flag counts as disabled. The comparison ignores
            // case, so 'y' also enables dispatch.
            bool isEnabled = companyRow != null && string.Equals((string)(companyRow.TelegramEnabled ?? "N"), "Y", StringComparison.OrdinalIgnoreCase);

            if (!isEnabled)
            {
                _logger.LogInformation("Telegram is not enabled for company {Db}. Automated 01:00 AM Telegram dispatch skipped.", db);
                return;
            }

            // 2. Load all active pre-trip templates
            const string activeTplSql = @"
                SELECT id, template_name, dispatch_time, driver_auth_method
                FROM pretrip_templates 
                WHERE is_active = 'Y';";

            var templates = (await conn.QueryAsync(activeTplSql)).ToList();
            if (templates.Count == 0)
            {
                _logger.LogInformation("No active pre-trip templates found in database {Db}.", db);
                return;
            }

            // 3. Get Telegram settings
            var botToken = TelegramBotService.SanitizeBotToken(await conn.ExecuteScalarAsync<string>("SELECT telegram_bot_token FROM companyinfo LIMIT 1;"));

            // The bot token is read once per run. If it is blank, inspection rows are still
            // created for every truck, but no messages are sent.
            foreach (var tpl in templates)
            {
                // Dapper returns dynamic rows whose numeric column type depends on the provider,
                // so the id is converted explicitly.
                int templateId = Convert.ToInt32(tpl.id);
                string tplName = (string)(tpl.template_name ?? "Daily Pre-Trip");

                // 4. Find all trucks associated with this template
                const string trucksSql = @"
                    SELECT pt.fleetno, pt.regno, s.telegram_chat_id, s.driver_name
                    FROM pretrip_template_trucks pt
                    LEFT JOIN telegram_truck_sessions s ON pt.regno = s.regno
                    WHERE pt.template_id = @TplId AND pt.is_active = 1;";

                // The LEFT JOIN keeps trucks that have no Telegram session, which come back with a
                // null chat id. If a registration has several sessions, the truck appears once per
                // session and each chat is messaged about the same inspection.
                var truckRows = (await conn.QueryAsync(trucksSql, new { TplId = templateId })).ToList();
                int dispatchedCount = 0;

                foreach (var tr in truckRows)
                {
                    string fleetNo = (string)(tr.fleetno ?? "");
                    string regNo = (string)(tr.regno ?? "");
                    long? chatId = tr.telegram_chat_id != null ? Convert.ToInt64(tr.telegram_chat_id) : null;

                    // Ensure an inspection record exists for today
                    const string checkInspSql = @"
                        SELECT id FROM pretrip_inspections 
                        WHERE template_id = @TplId AND regno = @Reg AND inspection_date = CURDATE()
                        LIMIT 1;";

                    // CURDATE() is the database server's date, which need not match the
                    // DateTime.Now date used to trigger the run.
                    int? existingId = await conn.QueryFirstOrDefaultAsync<int?>(checkInspSql, new { TplId = templateId, Reg = regNo });

                    int inspectionId;
                    // A null or non-positive result is treated as no row for today, so a new one
                    // is inserted.
                    if (existingId != null && existingId > 0)
                    {
                        inspectionId = existingId.Value;
                    }
                    else
                    {
                        const string insertInspSql = @"
                            INSERT INTO pretrip_inspections 
                            (template_id, source_channel, inspection_date, fleetno, regno, status, dispatched_at, created_at)
                            VALUES 
                            (@TplId, 'TELEGRAM', CURDATE(), @FleetNo, @RegNo, 'PENDING', NOW(), NOW());
                            SELECT LAST_INSERT_ID();";

                        // The insert and LAST_INSERT_ID() run as one command on the same
                        // connection, which returns the id of the row just created.
                        inspectionId = await conn.QuerySingleAsync<int>(insertInspSql, new { TplId = templateId, FleetNo = fleetNo, RegNo = regNo });
                    }

                    // Dispatch Telegram message
                    if (chatId.HasValue && chatId.Value > 0 && !string.IsNullOrWhiteSpace(botToken))
                    {
                        try
                        {
                            // The text is sent with Markdown parse mode. The fleet number sits in
                            // backticks so it shows as code, and the date shown uses local server
                            // time.
                            var text = $"🌅 *DAILY VEHICLE PRE-TRIP INSPECTION (01:00 AM)*\n" +
                                       $"────────────────────────\n" +
                                       $"🚛 *Truck:* `{fleetNo}` ({regNo})\n" +
                                       $"📋 *Template:* {tplName}\n" +
                                       $"📅 *Date:* {DateTime.Now:dddd, dd MMM yyyy}\n" +
                                       $"────────────────────────\n" +
                                       $"Good morning! Please complete your mandatory daily walkaround safety check before driving.\n\n" +
                                       $"Tap below to begin:";

                            // One row with one button. Its callback data is
                            // "pretrip_start:{db}:{inspectionId}", for example
                            // pretrip_start:fleetdb:42, and it must stay within Telegram's 64-byte
                            // callback_data limit.
                            var keyboard = new TelegramInlineKeyboardMarkup
                            {
                                InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                                {
                                    new List<TelegramInlineKeyboardButton>
                                    {
                                        new TelegramInlineKeyboardButton
                                        {
                                            Text = "🚀 Start Pre-Trip Inspection",
                                            CallbackData = $"pretrip_start:{db}:{inspectionId}"
                                        }
                                    }
                                }
                            };

                            using var http = new HttpClient();
                            // The API base URL can be overridden in configuration at
                            // ExternalApis:Telegram; otherwise the public Telegram endpoint is
                            // used.
                            var url = $"{scope.ServiceProvider.GetRequiredService<IConfiguration>()["ExternalApis:Telegram"] ?? "https://api.telegram.org"}/bot{botToken}/sendMessage";
                            // The property names match Telegram's sendMessage fields because
                            // System.Text.Json keeps anonymous-type property names as written by
                            // default.
                            var payload = new
                            {
                                chat_id = chatId.Value,
                                text = text,
                                parse_mode = "Markdown",
                                reply_markup = keyboard
                            };

                            var json = JsonSerializer.Serialize(payload);
                            using var content = new StringContent(json, Encoding.UTF8, "application/json");
                            var response = await http.PostAsync(url, content);

                            // A non-success status is neither logged nor thrown; the truck is just
                            // left out of the count.
                            if (response.IsSuccessStatusCode)
                            {
                                dispatchedCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catching per truck lets the remaining trucks and templates continue
                            // after one send fails.
                            _logger.LogWarning(ex, "Failed to send 01:00 AM pre-trip dispatch to Truck {RegNo} (Chat {ChatId})", regNo, chatId);
                        }
                    }
                }

                // The count covers only successful sends, not the inspection rows created or
                // reused.
                _logger.LogInformation("Completed 01:00 AM Pre-Trip dispatch for Template #{TplId} ({Name}): {Count} trucks dispatched.", templateId, tplName, dispatchedCount);
            }
        }
    }
}
