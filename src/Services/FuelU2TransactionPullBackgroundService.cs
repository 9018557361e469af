/*
 * Runs as a hosted background loop that waits 22 seconds after startup and then wakes every 30
 * seconds. On each wake it reads pull settings from a single companyinfo row and decides whether
 * to run the Fuel U 2 pull-and-finalize routine. Each check creates its own DI scope and database
 * connection, so scoped services live for one tick only. Three fields persist between ticks and
 * track the previous enabled state, the master-disable state and the last run time. Together they
 * reset the timer when pulling is switched back on and throttle runs to the configured interval.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    public class FuelU2TransactionPullBackgroundService : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<FuelU2TransactionPullBackgroundService> _logger;

        /// <summary>
        /// Holds the enabled state seen on the previous tick; a change from false to true makes
        /// that tick run at once instead of waiting out the interval.
        /// </summary>
        private bool _wasEnabled = false;
        /// <summary>
        /// Set while the master disable flag is Y; the first enabled tick after the flag clears
        /// resets the timer.
        /// </summary>
        private bool _wasMasterDisabled = false;
        /// <summary>
        /// Holds the start time of the last triggered run; MinValue means the next enabled tick
        /// runs without waiting.
        /// </summary>
        private DateTime _lastAttemptTime = DateTime.MinValue;

        public FuelU2TransactionPullBackgroundService(
            IServiceProvider serviceProvider,
            ILogger<FuelU2TransactionPullBackgroundService> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("FuelU2TransactionPullBackgroundService started (polling companyinfo.fuelu2_pull_enabled).");

            // Slight initial delay to let other DB connections stabilize on startup
            await Task.Delay(TimeSpan.FromSeconds(22), stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                // Any exception from a check, including one from the pull itself, is logged here
                // so polling continues.
                try
                {
                    await CheckAndRunFuelU2PullIfDueAsync(stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unexpected error in FuelU2TransactionPullBackgroundService loop.");
                }

                // Poll every 30 seconds to check if it is enabled and enough time has passed
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }

            _logger.LogInformation("FuelU2TransactionPullBackgroundService stopped.");
        }

        private async Task CheckAndRunFuelU2PullIfDueAsync(CancellationToken stoppingToken)
        {
            // Disposing the scope at the end of the tick releases the scoped services and the
            // connection.
            using var scope = _serviceProvider.CreateScope();

            var connectionFactory = scope.ServiceProvider.GetRequiredService<DbConnectionFactory>();
            using var conn = connectionFactory.CreateConnection();
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            // Read config
            dynamic? config;
            // Any query failure skips this tick quietly, and the next tick tries again.
            try 
            {
                config = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT
                        COALESCE(disable_all_api_pull, 'N') AS DisableAllApiPull,
                        COALESCE(fuelu2_pull_enabled, 'N') AS FuelU2PullEnabled,
                        COALESCE(fuelu2_pull_interval_minutes, 15) AS FuelU2PullIntervalMinutes
                    FROM companyinfo
                    LIMIT 1;");
            }
            catch 
            {
                // Column might not exist yet before SQL migration applies
                return;
            }

            if (config == null) return;
            
            // Trimming and upper-casing the value makes " y " count as enabled; anything other
            // than Y counts as off.
            string disableAllApiPullValue = Convert.ToString(config.DisableAllApiPull ?? "N").Trim().ToUpperInvariant();
            bool disableAllApiPull = disableAllApiPullValue == "Y";
            // Returning here leaves _wasEnabled untouched, so the enabled state from before the
            // master switch is kept while the switch is on.
            if (disableAllApiPull) 
            {
                _wasMasterDisabled = true;
                return;
            }

            string fuelU2PullEnabledValue = Convert.ToString(config.FuelU2PullEnabled ?? "N").Trim().ToUpperInvariant();
            bool isCurrentlyEnabled = fuelU2PullEnabledValue == "Y";

            // Dynamically reset timer if it was disabled OR if Master Toggle was turned off
            if ((isCurrentlyEnabled && !_wasEnabled) || (_wasMasterDisabled && isCurrentlyEnabled))
            {
                _lastAttemptTime = DateTime.MinValue; // Resets timer
            }

            _wasMasterDisabled = false;
            _wasEnabled = isCurrentlyEnabled;

            if (!isCurrentlyEnabled)
            {
                return;
            }

            int intervalMinutes = 15;
            try
            {
                // A non-numeric value makes Convert throw, so the default of 15 is kept.
                intervalMinutes = Convert.ToInt32(config.FuelU2PullIntervalMinutes ?? 15);
            }
            catch { /* Fallback if parsing fails */ }

            // Zero or negative intervals become 1 minute; with 30-second polling, this gives about
            // one run a minute.
            if (intervalMinutes < 1) intervalMinutes = 1;

            // Check if enough time has passed since the last attempt
            DateTime now = DateTime.Now;
            // With a 15-minute interval and a last run at 10:00, a tick at 10:14:30 gives 14.5 and
            // returns, while a tick at 10:15 runs.
            if (_lastAttemptTime > DateTime.MinValue)
            {
                double minutesSinceLast = (now - _lastAttemptTime).TotalMinutes;
                if (minutesSinceLast < intervalMinutes)
                {
                    return; // Not due yet
                }
            }

            // It is time to run!
            _lastAttemptTime = now;

            // The time is stamped before the pull, so a failed run still waits the full interval
            // before it retries.
            _logger.LogInformation("Fuel U 2 Auto-Pull Processor triggered (interval: {Interval} min).", intervalMinutes);

            try
            {
                var fuelU2Svc = scope.ServiceProvider.GetRequiredService<IFuelU2Service>();

                // Call pull and invoice routine
                var result = await fuelU2Svc.PullAndFinalizeOrdersAsync("AUTO", "SYSTEM", stoppingToken);
                
                // A non-zero error count only changes the log level; it triggers no retry.
                if (result.ErrorCount == 0)
                {
                    _logger.LogInformation("Fuel U 2 Auto-Pull Processor completed successfully: {Message}", result.Message);
                }
                else
                {
                    _logger.LogWarning("Fuel U 2 Auto-Pull Processor completed with issue(s): {Message}", result.Message);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error running Fuel U 2 Auto-Pull Processor.");

                // Record failure in process_run_logs
                var procLogAuto = scope.ServiceProvider.GetService<IProcessRunLogService>();
                // When no run-log service is registered, the failure is only logged; StartedAt is
                // the moment the run was triggered.
                if (procLogAuto != null)
                {
                    // Reuses this tick's open connection; if recording fails, the exception
                    // reaches the loop's catch in ExecuteAsync.
                    await procLogAuto.RecordRunAsync(new ProcessRunLogWriteRequest
                    {
                        ProcessKey     = "FUELU2_INVOICE_PULL",
                        TriggerType    = "AUTO",
                        TriggeredBy    = "SYSTEM",
                        Status         = "ERROR",
                        StartedAt      = now,
                        CompletedAt    = DateTime.Now,
                        ErrorCount     = 1,
                        SummaryMessage = "Failed to run Fuel U 2 Auto-Pull Processor: " + ex.Message,
                        ErrorDetails   = ex.ToString()
                    }, conn);
                }
            }
        }
    }
}
