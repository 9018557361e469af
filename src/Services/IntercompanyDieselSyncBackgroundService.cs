/*
 * Runs a hosted polling loop that reads on/off switches and minute intervals from the companyinfo
 * table every 30 seconds, then runs a diesel pull, a washbay pull and a load invoice push, each on
 * its own schedule. Each cycle creates a fresh DI scope and connection, reads one settings row,
 * and stops early if the master disable flag is set. The instance fields keep state between
 * cycles: the previous enabled state of each process and the time of its last attempt. These
 * decide whether a process is due, or should run at once because it was just switched on. The
 * three processes run in a fixed order within one cycle and share the same scope.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Registered as a BackgroundService, so the host creates one instance and calls ExecuteAsync
    /// once; every field below persists across polling cycles for the life of that instance.
    /// </summary>
    public class IntercompanyDieselSyncBackgroundService : BackgroundService
    {
        /// <summary>
        /// Root provider used only to create a new scope per cycle, so scoped services and the
        /// database connection last one cycle and are then disposed.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<IntercompanyDieselSyncBackgroundService> _logger;

        // Track enabled status changes to reset execution cycle instantly on toggle ON
        private bool _wasDieselEnabled;
        private bool _wasWashbayEnabled;
        private bool _wasLoadPushEnabled;
        /// <summary>
        /// Set while disable_all_api_pull is 'Y' and cleared on the first cycle where it is not, so
        /// that cycle can restart every enabled process at once.
        /// </summary>
        private bool _wasMasterDisabled;

        // Track last attempt times for independent interval scheduling
        private DateTime _lastDieselAttemptTime = DateTime.MinValue;
        private DateTime _lastWashbayAttemptTime = DateTime.MinValue;
        private DateTime _lastLoadPushAttemptTime = DateTime.MinValue;

        public IntercompanyDieselSyncBackgroundService(IServiceProvider serviceProvider, ILogger<IntercompanyDieselSyncBackgroundService> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        /// <summary>
        /// Waits 20 seconds, then repeats the check-and-run cycle every 30 seconds until the host
        /// signals stopping; the 30-second tick is the finest resolution any interval can have.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("IntercompanyDieselSyncBackgroundService started (polling companyinfo.st_diesel_pull_enabled, st_washbay_pull_enabled & st_load_push_enabled).");

            // Wait 20 seconds after app startup before starting the loop
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Any exception escaping a cycle is logged and swallowed, so one failed cycle
                    // does not end the loop; the next attempt happens after the normal 30-second
                    // delay.
                    await CheckAndRunTalnomexPullsIfDueAsync(stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unexpected error in IntercompanyDieselSyncBackgroundService execution loop.");
                }

                // Poll configuration and trigger checking every 30 seconds
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }

            _logger.LogInformation("IntercompanyDieselSyncBackgroundService stopped.");
        }

        /// <summary>
        /// Reads settings, updates the toggle-tracking fields, then for each enabled process
        /// decides whether it is due and calls its service. The order is diesel, washbay, load
        /// push, and cancellation is checked between them. All three share the one scope and
        /// connection created here, which are disposed when the method returns.
        /// </summary>
        private async Task CheckAndRunTalnomexPullsIfDueAsync(CancellationToken stoppingToken)
        {
            // Disposing this scope at the end of the method also disposes every scoped service
            // resolved from it for the three processes.
            using var scope = _serviceProvider.CreateScope();
            var factory = scope.ServiceProvider.GetRequiredService<DbConnectionFactory>();
            using var conn = factory.CreateConnection();

            // Opens the connection only if the factory returned it closed, so a connection handed
            // back already open is not opened twice.
            if (conn.State != System.Data.ConnectionState.Open)
            {
                conn.Open();
            }

            // Step 1: Query configuration parameters from consolidated companyinfo table
            dynamic? compSettings;
            // If this query throws for any reason, the narrower query below is tried instead. The
            // same happens when a column is missing.
            try
            {
                // Try including st_load_push_enabled first
                compSettings = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT
                            COALESCE(disable_all_api_pull, 'N') AS DisableAllApiPull,
                            COALESCE(st_diesel_pull_enabled, 'N') AS StDieselPullEnabled,
                            COALESCE(st_diesel_pull_interval_minutes, 15) AS StDieselPullIntervalMinutes,
                            COALESCE(st_washbay_pull_enabled, 'N') AS StWashbayPullEnabled,
                            COALESCE(st_washbay_pull_interval_minutes, 15) AS StWashbayPullIntervalMinutes,
                            COALESCE(st_load_push_enabled, 'N') AS StLoadPushEnabled,
                            COALESCE(st_load_push_interval_minutes, 15) AS StLoadPushIntervalMinutes
                        FROM companyinfo
                        LIMIT 1;");
            }
            catch
            {
                // Fallback query if st_load_push_enabled or st_load_push_interval_minutes columns don't exist yet
                try
                {
                    // This row has no StLoadPushEnabled or StLoadPushIntervalMinutes members, so
                    // the dictionary lookup below finds neither key and load push stays off with a
                    // 15-minute interval.
                    compSettings = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT
                            COALESCE(disable_all_api_pull, 'N') AS DisableAllApiPull,
                            COALESCE(st_diesel_pull_enabled, 'N') AS StDieselPullEnabled,
                            COALESCE(st_diesel_pull_interval_minutes, 15) AS StDieselPullIntervalMinutes,
                            COALESCE(st_washbay_pull_enabled, 'N') AS StWashbayPullEnabled,
                            COALESCE(st_washbay_pull_interval_minutes, 15) AS StWashbayPullIntervalMinutes
                        FROM companyinfo
                        LIMIT 1;");
                }
                catch
                {
                    // Skip silently if companyinfo table can't be read
                    return;
                }
            }

            // No row in companyinfo means no process runs, and the tracking fields are left
            // unchanged.
            if (compSettings == null) return;
            // The flag is trimmed and upper-cased, so ' y ' counts as 'Y'. Returning here skips
            // the lines that update the _was flags, so they keep their values from before the
            // master switch was set.
            string disableAll = Convert.ToString(compSettings.DisableAllApiPull ?? "N").Trim().ToUpperInvariant();
            if (disableAll == "Y")
            {
                _wasMasterDisabled = true; // Mark as disabled
                return;
            }

            // Only a value equal to 'Y' after trimming and upper-casing enables diesel; anything
            // else, including NULL coalesced to 'N', disables it.
            bool isDieselEnabled = Convert.ToString(compSettings.StDieselPullEnabled ?? "N").Trim().ToUpperInvariant() == "Y";
            int dieselInterval = 15;
            // A value that cannot convert to an int leaves the default of 15 minutes in place
            // instead of failing the cycle.
            try { dieselInterval = Convert.ToInt32(compSettings.StDieselPullIntervalMinutes ?? 15); } catch { }
            // Zero or negative intervals are clamped to 1 minute. For example, -5 becomes 1, so
            // diesel runs at most once per minute, checked on the 30-second tick.
            if (dieselInterval < 1) dieselInterval = 1;

            bool isWashbayEnabled = Convert.ToString(compSettings.StWashbayPullEnabled ?? "N").Trim().ToUpperInvariant() == "Y";
            int washbayInterval = 15;
            try { washbayInterval = Convert.ToInt32(compSettings.StWashbayPullIntervalMinutes ?? 15); } catch { }
            if (washbayInterval < 1) washbayInterval = 1;

            // Parse Load Invoice Auto-Push setting
            string statusStr = "N";
            int pushInterval = 15;
            // Dapper returns dynamic rows that implement IDictionary<string, object>, which lets
            // this code test for columns that exist only when the first query succeeded.
            IDictionary<string, object>? rowDict = compSettings as IDictionary<string, object>;
            if (rowDict != null)
            {
                if (rowDict.TryGetValue("StLoadPushEnabled", out object? val) && val != null)
                {
                    statusStr = Convert.ToString(val)!.Trim().ToUpperInvariant();
                }
                if (rowDict.TryGetValue("StLoadPushIntervalMinutes", out object? intervalVal) && intervalVal != null)
                {
                    try { pushInterval = Convert.ToInt32(intervalVal); } catch { }
                }
            }
            // The push interval is clamped to at least 1 minute, like the other two intervals.
            if (pushInterval < 1) pushInterval = 1;

            bool isLoadPushEnabled = statusStr == "Y";

            // Step 2: Detect toggle state changes and trigger immediate execution (reset timers to start)
            if ((isDieselEnabled && !_wasDieselEnabled) || (_wasMasterDisabled && isDieselEnabled))
            {
                // Clearing the timestamp makes diesel due this cycle. For example, if it last ran
                // at 10:00 with a 60-minute interval and was switched off and back on before
                // 10:10, it runs on the next tick instead of waiting until 11:00.
                _lastDieselAttemptTime = DateTime.MinValue;
            }
            if ((isWashbayEnabled && !_wasWashbayEnabled) || (_wasMasterDisabled && isWashbayEnabled))
            {
                _lastWashbayAttemptTime = DateTime.MinValue;
            }
            if ((isLoadPushEnabled && !_wasLoadPushEnabled) || (_wasMasterDisabled && isLoadPushEnabled))
            {
                _lastLoadPushAttemptTime = DateTime.MinValue;
            }

            // Clearing this here means the after-master-disable reset happens only once; on later
            // cycles only a real off-to-on change resets a timer.
            _wasMasterDisabled = false; // Reset master disable flag back to running state
            _wasDieselEnabled = isDieselEnabled;
            _wasWashbayEnabled = isWashbayEnabled;
            _wasLoadPushEnabled = isLoadPushEnabled;

            // One timestamp is taken for the whole cycle, so all three due checks and recorded
            // attempt times use the same moment, even if an earlier process runs for a long time.
            var now = DateTime.Now;

            // Diesel Auto-Pull Scheduling based on st_diesel_pull_interval_minutes
            if (isDieselEnabled)
            {
                // A process is due if its timer was reset or a full interval has passed. With a
                // 15-minute interval, a last attempt at 09:00 and now at 09:14:50 means it is not
                // due, and it runs on the first 30-second tick at or after 09:15.
                if (_lastDieselAttemptTime == DateTime.MinValue ||
                    (now - _lastDieselAttemptTime).TotalMinutes >= dieselInterval)
                {
                    // The attempt time is recorded before the call, so a failed or slow run still
                    // waits a full interval before the next try.
                    _lastDieselAttemptTime = now;
                    bool invokedService = false;

                    try
                    {
                        _logger.LogInformation("TalnoMex FMS Diesel Auto-Pull Processor triggered (interval: {Interval} min).", dieselInterval);

                        // GetRequiredService throws if the service is not registered;
                        // invokedService is still false then, so the catch block writes an ERROR
                        // run-log entry.
                        var dieselService = scope.ServiceProvider.GetRequiredService<IDieselInvoicingService>();
                        invokedService = true;

                        var syncResult = await dieselService.SyncAllPendingIntercompanyOrdersFromSupplierAsync(null, "AUTO", "SYSTEM");

                        // A successful run with nothing processed logs nothing. A run that reports
                        // success but whose message contains 'encountered an error' is logged as a
                        // warning.
                        if (syncResult.Success && syncResult.ProcessedCount > 0)
                        {
                            _logger.LogInformation("TalnoMex FMS Diesel Auto-Pull Processor finalized {Count} order(s): {Message}", syncResult.ProcessedCount, syncResult.Message);
                        }
                        else if (!syncResult.Success || (syncResult.Message != null && syncResult.Message.Contains("encountered an error", StringComparison.OrdinalIgnoreCase)))
                        {
                            _logger.LogWarning("TalnoMex FMS Diesel Auto-Pull Processor reported an issue: {Message}", syncResult.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error running TalnoMex FMS Diesel Auto-Pull Processor.");
                        // A run-log entry is written only when the failure happened before the
                        // sync call began. Once the service has been called, the exception is only
                        // logged here.
                        if (!invokedService)
                        {
                            var processRunLogService = scope.ServiceProvider.GetService<IProcessRunLogService>();
                            if (processRunLogService != null)
                            {
                                await processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                                {
                                    ProcessKey = "TALNOMEX_DIESEL_PULL",
                                    TriggerType = "AUTO",
                                    TriggeredBy = "SYSTEM",
                                    Status = "ERROR",
                                    StartedAt = now,
                                    CompletedAt = DateTime.Now,
                                    ErrorCount = 1,
                                    SummaryMessage = "Failed to initialize TalnoMex Diesel Auto-Pull: " + ex.Message,
                                    ErrorDetails = ex.ToString()
                                });
                            }
                        }
                    }
                }
            }

            // Stops between processes when shutdown is requested, so later processes are skipped
            // for this cycle; their timers are unchanged and they run on a later cycle.
            if (stoppingToken.IsCancellationRequested) return;

            // Washbay Auto-Pull Scheduling based on st_washbay_pull_interval_minutes
            if (isWashbayEnabled)
            {
                if (_lastWashbayAttemptTime == DateTime.MinValue ||
                    (now - _lastWashbayAttemptTime).TotalMinutes >= washbayInterval)
                {
                    _lastWashbayAttemptTime = now;
                    bool invokedService = false;

                    try
                    {
                        // Unlike diesel, the washbay service is optional; if it is not registered,
                        // the attempt time is still recorded and nothing else happens.
                        var washbayService = scope.ServiceProvider.GetService<IWashbayInvoicingService>();
                        if (washbayService != null)
                        {
                            _logger.LogInformation("TalnoMex FMS Washbay Auto-Pull Processor triggered (interval: {Interval} min).", washbayInterval);
                            invokedService = true;

                            var syncWashbayResult = await washbayService.SyncAllPendingIntercompanyWashbayOrdersFromSupplierAsync(null, "AUTO", "SYSTEM");

                            // A success with zero orders logs nothing; only a failed result
                            // produces a warning.
                            if (syncWashbayResult.Success && syncWashbayResult.ProcessedCount > 0)
                            {
                                _logger.LogInformation("TalnoMex FMS Washbay Auto-Pull Processor finalized {Count} washbay order(s): {Message}", syncWashbayResult.ProcessedCount, syncWashbayResult.Message);
                            }
                            else if (!syncWashbayResult.Success)
                            {
                                _logger.LogWarning("TalnoMex FMS Washbay Auto-Pull Processor reported an issue: {Message}", syncWashbayResult.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error running TalnoMex FMS Washbay Auto-Pull Processor.");
                        // As with diesel, the ERROR run-log entry is written only for failures
                        // before the washbay sync call started, and only if a run-log service is
                        // registered.
                        if (!invokedService)
                        {
                            var processRunLogService = scope.ServiceProvider.GetService<IProcessRunLogService>();
                            if (processRunLogService != null)
                            {
                                await processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                                {
                                    ProcessKey = "TALNOMEX_WASHBAY_PULL",
                                    TriggerType = "AUTO",
                                    TriggeredBy = "SYSTEM",
                                    Status = "ERROR",
                                    StartedAt = now,
                                    CompletedAt = DateTime.Now,
                                    ErrorCount = 1,
                                    SummaryMessage = "Failed to initialize TalnoMex Washbay Auto-Pull: " + ex.Message,
                                    ErrorDetails = ex.ToString()
                                });
                            }
                        }
                    }
                }
            }

            if (stoppingToken.IsCancellationRequested) return;

            // Load Invoice Auto-Push Scheduling based on st_load_push_interval_minutes
            if (isLoadPushEnabled)
            {
                // Uses the same due rule as the two pulls, with the push interval parsed from the
                // optional columns.
                if (_lastLoadPushAttemptTime == DateTime.MinValue ||
                    (now - _lastLoadPushAttemptTime).TotalMinutes >= pushInterval)
                {
                    _lastLoadPushAttemptTime = now;
                    bool invokedService = false;
                    try
                    {
                        // Optional service: if it is not registered, this due push is skipped
                        // silently but still counts as an attempt for interval timing.
                        var loadService = scope.ServiceProvider.GetService<IIntercompanyLoadService>();
                        if (loadService != null)
                        {
                            invokedService = true;
                            // This is the only one of the three calls that receives the stopping
                            // token, so only the push can be cancelled while it is running.
                            var syncPushResult = await loadService.SyncPendingClientLoadInvoicesAsync("AUTO", "SYSTEM", stoppingToken);

                            if (syncPushResult.Success && syncPushResult.ProcessedCount > 0)
                            {
                                _logger.LogInformation("TalnoMex FMS Load Invoice Auto-Push Processor dispatched {Count} invoice(s): {Message}", syncPushResult.ProcessedCount, syncPushResult.Message);
                            }
                            else if (!syncPushResult.Success)
                            {
                                _logger.LogWarning("TalnoMex FMS Load Invoice Auto-Push Processor reported an issue: {Message}", syncPushResult.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error running TalnoMex FMS Load Invoice Auto-Push Processor.");
                        // Records an ERROR run under the load push key when the failure came
                        // before the push call began; exceptions from the push itself are only
                        // logged above.
                        if (!invokedService)
                        {
                            var processRunLogService = scope.ServiceProvider.GetService<IProcessRunLogService>();
                            if (processRunLogService != null)
                            {
                                await processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                                {
                                    ProcessKey = "TALNOMEX_LOAD_PUSH",
                                    TriggerType = "AUTO",
                                    TriggeredBy = "SYSTEM",
                                    Status = "ERROR",
                                    StartedAt = now,
                                    CompletedAt = DateTime.Now,
                                    ErrorCount = 1,
                                    SummaryMessage = "Failed to initialize TalnoMex Load Auto-Push: " + ex.Message,
                                    ErrorDetails = ex.ToString()
                                });
                            }
                        }
                    }
                }
            }
        }
    }
}
