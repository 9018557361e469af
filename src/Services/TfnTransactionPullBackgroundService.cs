/*
 * Runs a hosted loop that, every 30 seconds, reads pull settings from the companyinfo table. When
 * the TFN pull is enabled and its interval has passed, it builds a TfnController in a fresh DI
 * scope and runs its full configured pull as an automatic SYSTEM run. Three fields carry state
 * between polls: whether the pull was enabled, whether the master switch was on, and when the last
 * attempt started. Together they let a switch turned back on fire at once. The result is
 * serialized to JSON and logged as success or warning by its error count.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Controllers;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Services
{
    public class TfnTransactionPullBackgroundService : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<TfnTransactionPullBackgroundService> _logger;
        /// <summary>
        /// These two flags hold the previous poll's view of the switches, so a change from off to
        /// on can be detected on the next poll.
        /// </summary>
        private bool _wasEnabled = false;
        private bool _wasMasterDisabled = false;
        /// <summary>
        /// MinValue means no attempt yet, which the due check treats as due at once.
        /// </summary>
        private DateTime _lastAttemptTime = DateTime.MinValue;

        public TfnTransactionPullBackgroundService(IServiceProvider serviceProvider, ILogger<TfnTransactionPullBackgroundService> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("TfnTransactionPullBackgroundService started (polling companyinfo.tfn_pull_enabled).");

            // Small delay on startup
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Exceptions from one poll are caught here so the loop keeps polling; a
                    // cancellation during either Task.Delay ends the method by throwing.
                    await CheckAndRunTfnPullIfDueAsync(stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unexpected error in TfnTransactionPullBackgroundService loop.");
                }

                // Poll every 30 seconds for configuration changes
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }

            _logger.LogInformation("TfnTransactionPullBackgroundService stopped.");
        }

        private async Task CheckAndRunTfnPullIfDueAsync(CancellationToken stoppingToken)
        {
            // A new scope on each poll, so the scoped services and the connection are disposed
            // when the poll returns.
            using var scope = _serviceProvider.CreateScope();
            var dbFactory = scope.ServiceProvider.GetRequiredService<DbConnectionFactory>();
            using var conn = dbFactory.CreateConnection();
            
            if (conn.State != System.Data.ConnectionState.Open)
            {
                conn.Open();
            }

            dynamic? settings;
            try
            {
                // COALESCE supplies defaults for NULL columns, and LIMIT 1 reads only the first
                // row; any query failure skips this poll silently.
                settings = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        COALESCE(disable_all_api_pull, 'N') AS DisableAllApiPull,
                        COALESCE(tfn_pull_enabled, 'N') AS TfnPullEnabled,
                        COALESCE(tfn_pull_interval_minutes, 15) AS TfnPullIntervalMinutes
                    FROM companyinfo
                    LIMIT 1;");
            }
            catch
            {
                // Column might not be created yet - skip gracefully
                return;
            }

            // With no companyinfo row nothing runs, and the state fields keep their previous
            // values.
            if (settings == null) return;

            string disableAllApiPull = Convert.ToString(settings.DisableAllApiPull ?? "N").Trim().ToUpperInvariant();
            bool isMasterDisabled = disableAllApiPull == "Y";
            // The master switch overrides tfn_pull_enabled; _wasEnabled is left as it was, and
            // only _wasMasterDisabled records the pause.
            if (isMasterDisabled)
            {
                _wasMasterDisabled = true;
                return;
            }

            string isEnabledStr = Convert.ToString(settings.TfnPullEnabled ?? "N").Trim().ToUpperInvariant();
            bool isEnabled = isEnabledStr == "Y";

            // && binds tighter than ||, so the reset happens when the pull is enabled now and was
            // either disabled or under the master switch at the last poll. Example: master on at
            // one poll, off at the next with the pull enabled, so the pull runs on that second
            // poll.
            if (isEnabled && !_wasEnabled || (_wasMasterDisabled && isEnabled))
            {
                // Toggled back on! Reset scheduler to fire immediately
                _lastAttemptTime = DateTime.MinValue;
            }
            _wasMasterDisabled = false;
            _wasEnabled = isEnabled;

            if (!isEnabled) return;

            int intervalMinutes = 15;
            try
            {
                // A value that cannot convert leaves 15, and anything below 1 becomes 1. Because
                // polls are 30 seconds apart, a run can come up to one poll late: with a 15-minute
                // interval and the last attempt at 10:00:00, a poll at 10:14:50 skips and the poll
                // at 10:15:20 runs.
                intervalMinutes = Convert.ToInt32(settings.TfnPullIntervalMinutes ?? 15);
            }
            catch { }
            if (intervalMinutes < 1) intervalMinutes = 1;

            var now = DateTime.Now;
            if (_lastAttemptTime > DateTime.MinValue)
            {
                var minutesSinceLast = (now - _lastAttemptTime).TotalMinutes;
                if (minutesSinceLast < intervalMinutes)
                {
                    return; // Not time yet
                }
            }

            // The time is stamped before the run, so a failed or slow pull still waits a full
            // interval before the next attempt.
            _lastAttemptTime = now;
            _logger.LogInformation("TFN Auto-Pull Processor triggered (interval: {Interval} min).", intervalMinutes);

            bool invokedController = false;
            try
            {
                var tfnService = scope.ServiceProvider.GetRequiredService<ITfnService>();
                var dieselService = scope.ServiceProvider.GetRequiredService<IDieselInvoicingService>();
                var docSeqService = scope.ServiceProvider.GetRequiredService<IDocumentSequenceService>();
                // GetService may return null; the process run log is optional, unlike the three
                // required services.
                var processRunLogService = scope.ServiceProvider.GetService<IProcessRunLogService>();

                var tfnController = new TfnController(dbFactory, tfnService, dieselService, docSeqService, processRunLogService);

                // The flag is set just before the pull starts, so only failures in resolving
                // services or building the controller are recorded in the run log below.
                invokedController = true;
                var pullResult = await tfnController.ExecuteFullConfiguredPullAsync("AUTO", "SYSTEM", stoppingToken);
                var resultJson = System.Text.Json.JsonSerializer.Serialize(pullResult);
                
                // The JSON round trip reads errorCount whatever the result type is. A missing
                // property counts as success, and a non-integer value makes GetInt32 throw into
                // the catch below.
                using var doc = System.Text.Json.JsonDocument.Parse(resultJson);
                if (!doc.RootElement.TryGetProperty("errorCount", out var errProp) || errProp.GetInt32() == 0)
                {
                    _logger.LogInformation("TFN Auto-Pull Processor completed successfully: {Result}", resultJson);
                }
                else
                {
                    _logger.LogWarning("TFN Auto-Pull Processor completed with issue(s): {Result}", resultJson);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error running TFN Auto-Pull Processor.");
                if (!invokedController)
                {
                    var processRunLogService = scope.ServiceProvider.GetService<IProcessRunLogService>();
                    if (processRunLogService != null)
                    {
                        // This writes on the poll's open connection, with the attempt's stamped
                        // time as StartedAt and one error.
                        await processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                        {
                            ProcessKey = "TFN_INVOICE_PULL",
                            TriggerType = "AUTO",
                            TriggeredBy = "SYSTEM",
                            Status = "ERROR",
                            StartedAt = now,
                            CompletedAt = DateTime.Now,
                            ErrorCount = 1,
                            SummaryMessage = $"Failed to initialize TFN Auto-Pull Processor: {ex.Message}",
                            ErrorDetails = ex.ToString()
                        }, conn);
                    }
                }
            }
        }
    }
}
