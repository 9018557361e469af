/*
 * Runs in the background and, every 30 seconds after a 25-second start delay, reads one
 * companyinfo row of per-provider toggles and interval minutes. For each provider that is enabled
 * and whose interval has elapsed, it runs a pull through IFuelProviderPullService. Schedule state
 * for the seven providers lives in _schedules and persists between ticks, while each tick gets a
 * fresh DI scope and database connection. A master disable flag skips whole ticks, and when it
 * clears, every enabled provider runs on that tick. Thrown pull failures are logged and, if a
 * run-log service is registered, recorded as ERROR runs.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services;

public class FuelProviderPullBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<FuelProviderPullBackgroundService> _logger;

    /// <summary>
    /// Records that the previous evaluated tick saw the master switch on, so the first tick after
    /// it turns off can reset every enabled schedule.
    /// </summary>
    private bool _wasMasterDisabled = false;

    /// <summary>
    /// EnabledCol and IntervalCol name the companyinfo columns read for this provider.
    /// LastAttemptTime and WasEnabled change on each tick, and a LastAttemptTime of
    /// DateTime.MinValue means the provider runs as soon as it is enabled.
    /// </summary>
    private sealed class ProviderScheduleState
    {
        public string ProcessKey { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string EnabledCol { get; init; } = string.Empty;
        public string IntervalCol { get; init; } = string.Empty;
        public DateTime LastAttemptTime { get; set; } = DateTime.MinValue;
        public bool WasEnabled { get; set; } = false;
    }

    /// <summary>
    /// EnabledCol and IntervalCol must match the aliases in the SELECT below. An unmatched flag
    /// reads as false in ReadFlag, so that provider would never run.
    /// </summary>
    private readonly ProviderScheduleState[] _schedules = new[]
    {
        new ProviderScheduleState { ProcessKey = "FMS_INVOICE_PULL", DisplayName = "FMS Fuel System", EnabledCol = "fms_pull_enabled", IntervalCol = "fms_pull_interval_minutes" },
        new ProviderScheduleState { ProcessKey = "MELNEZO_INVOICE_PULL", DisplayName = "Premi Point", EnabledCol = "melnezo_pull_enabled", IntervalCol = "melnezo_pull_interval_minutes" },
        new ProviderScheduleState { ProcessKey = "TFFL_INVOICE_PULL", DisplayName = "TFFL Fuel Order", EnabledCol = "tffl_pull_enabled", IntervalCol = "tffl_pull_interval_minutes" },
        new ProviderScheduleState { ProcessKey = "BBSOFT_INVOICE_PULL", DisplayName = "BB Soft", EnabledCol = "bbsoft_pull_enabled", IntervalCol = "bbsoft_pull_interval_minutes" },
        new ProviderScheduleState { ProcessKey = "RPS_INVOICE_PULL", DisplayName = "RPS", EnabledCol = "rps_pull_enabled", IntervalCol = "rps_pull_interval_minutes" },
        new ProviderScheduleState { ProcessKey = "DEPOTFLOW_INVOICE_PULL", DisplayName = "Depot Flow", EnabledCol = "depotflow_pull_enabled", IntervalCol = "depotflow_pull_interval_minutes" },
        new ProviderScheduleState { ProcessKey = "TUNGSTEN_INVOICE_PULL", DisplayName = "Tungsten", EnabledCol = "tungsten_pull_enabled", IntervalCol = "tungsten_pull_interval_minutes" }
    };

    public FuelProviderPullBackgroundService(
        IServiceProvider serviceProvider,
        ILogger<FuelProviderPullBackgroundService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("FuelProviderPullBackgroundService started (monitoring 7 fuel provider auto-pull toggles).");

        // This delay sits outside any try, so cancellation here throws OperationCanceledException
        // out of ExecuteAsync, as the delay at the end of the loop also does.
        await Task.Delay(TimeSpan.FromSeconds(25), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Exceptions are caught so that one failed tick does not end the hosted service,
                // and the loop simply tries again 30 seconds later.
                await CheckAndRunDueProvidersAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error in FuelProviderPullBackgroundService loop.");
            }

            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
        }

        _logger.LogInformation("FuelProviderPullBackgroundService stopped.");
    }

    private async Task CheckAndRunDueProvidersAsync(CancellationToken stoppingToken)
    {
        // A new scope per tick means scoped services and the connection are disposed when the tick
        // ends. The same connection is also handed to RecordRunAsync.
        using var scope = _serviceProvider.CreateScope();
        var connFactory = scope.ServiceProvider.GetRequiredService<Database.DbConnectionFactory>();
        using var conn = connFactory.CreateConnection();
        if (conn.State != System.Data.ConnectionState.Open) conn.Open();

        object? compObj;
        try
        {
            // COALESCE makes missing toggles read as 'N' and missing intervals as 15. Dapper's
            // dynamic rows implement IDictionary<string, object>, which the check below relies on.
            compObj = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT
                        COALESCE(disable_all_api_pull, 'N') AS disable_all_api_pull,
                        COALESCE(fms_pull_enabled, 'N') AS fms_pull_enabled,
                        COALESCE(fms_pull_interval_minutes, 15) AS fms_pull_interval_minutes,
                        COALESCE(melnezo_pull_enabled, 'N') AS melnezo_pull_enabled,
                        COALESCE(melnezo_pull_interval_minutes, 15) AS melnezo_pull_interval_minutes,
                        COALESCE(tffl_pull_enabled, 'N') AS tffl_pull_enabled,
                        COALESCE(tffl_pull_interval_minutes, 15) AS tffl_pull_interval_minutes,
                        COALESCE(bbsoft_pull_enabled, 'N') AS bbsoft_pull_enabled,
                        COALESCE(bbsoft_pull_interval_minutes, 15) AS bbsoft_pull_interval_minutes,
                        COALESCE(rps_pull_enabled, 'N') AS rps_pull_enabled,
                        COALESCE(rps_pull_interval_minutes, 15) AS rps_pull_interval_minutes,
                        COALESCE(depotflow_pull_enabled, 'N') AS depotflow_pull_enabled,
                        COALESCE(depotflow_pull_interval_minutes, 15) AS depotflow_pull_interval_minutes,
                        COALESCE(tungsten_pull_enabled, 'N') AS tungsten_pull_enabled,
                        COALESCE(tungsten_pull_interval_minutes, 15) AS tungsten_pull_interval_minutes
                    FROM companyinfo
                    LIMIT 1;");
        }
        catch
        {
            // A failed query silently skips the whole tick. No row yields null, which the next
            // check also turns into an early return.
            return;
        }

        if (compObj is not IDictionary<string, object> compDict)
        {
            return;
        }

        var masterDisable = ReadFlag(compDict, "disable_all_api_pull");
        if (masterDisable)
        {
            // Schedules are left untouched while the master switch is on, so their WasEnabled
            // values keep what the last evaluated tick saw.
            _wasMasterDisabled = true;
            return; // All Off
        }

        var unpausedFromMaster = _wasMasterDisabled;
        _wasMasterDisabled = false;

        var pullService = scope.ServiceProvider.GetRequiredService<IFuelProviderPullService>();
        // This may be null, in which case thrown failures are only logged.
        var logSvc = scope.ServiceProvider.GetService<IProcessRunLogService>();

        foreach (var sched in _schedules)
        {
            if (stoppingToken.IsCancellationRequested) break;

            var enabled = ReadFlag(compDict, sched.EnabledCol);

            // For example, a provider toggled from N to Y has WasEnabled false and enabled true,
            // so it runs this tick instead of waiting out an old interval.
            if ((enabled && !sched.WasEnabled) || (unpausedFromMaster && enabled))
            {
                sched.LastAttemptTime = DateTime.MinValue;
            }
            sched.WasEnabled = enabled;

            if (!enabled) continue;

            var intervalMins = ReadInt(compDict, sched.IntervalCol, 15);
            if (intervalMins < 1) intervalMins = 1;

            var now = DateTime.Now;
            // With a 15-minute interval and a last attempt at 10:00, a tick at 10:14:40 gives
            // 14.67 elapsed minutes and skips. The next tick near 10:15:10 runs, so the real
            // spacing rounds up to the 30-second tick.
            if (sched.LastAttemptTime > DateTime.MinValue)
            {
                var elapsed = (now - sched.LastAttemptTime).TotalMinutes;
                if (elapsed < intervalMins) continue;
            }

            // This is stamped before the pull, so a pull that throws still waits a full interval
            // before it is retried.
            sched.LastAttemptTime = now;

            _logger.LogInformation(
                "{Provider} Auto-Pull Processor triggered (interval: {Interval} min).",
                sched.DisplayName, intervalMins);

            try
            {
                // Providers are pulled one after another, so a slow pull delays later providers
                // and the next tick.
                var pullResult = await pullService.PullByProcessKeyAsync(sched.ProcessKey, "AUTO", "SYSTEM", stoppingToken);
                // A non-zero ErrorCount is only logged as a warning here. Only a thrown exception
                // produces the ERROR run record below.
                if (pullResult.ErrorCount == 0)
                {
                    _logger.LogInformation("{Provider} Auto-Pull completed: {Message}", sched.DisplayName, pullResult.Message);
                }
                else
                {
                    _logger.LogWarning("{Provider} Auto-Pull completed with issue(s): {Message}", sched.DisplayName, pullResult.Message);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error running {Provider} Auto-Pull Processor.", sched.DisplayName);
                if (logSvc != null)
                {
                    // StartedAt reuses the time captured before the pull, so the record spans the
                    // failed attempt.
                    await logSvc.RecordRunAsync(new ProcessRunLogWriteRequest
                    {
                        ProcessKey = sched.ProcessKey,
                        TriggerType = "AUTO",
                        TriggeredBy = "SYSTEM",
                        Status = "ERROR",
                        StartedAt = now,
                        CompletedAt = DateTime.Now,
                        ErrorCount = 1,
                        SummaryMessage = $"Failed to run {sched.DisplayName} Auto-Pull Processor: {ex.Message}",
                        ErrorDetails = ex.ToString()
                    }, conn);
                }
            }
        }
    }

    /// <summary>
    /// Keys are scanned case-insensitively, and only a trimmed "Y" in any case counts as true. A
    /// missing key or a null value gives false.
    /// </summary>
    private static bool ReadFlag(IDictionary<string, object> dict, string key)
    {
        foreach (var kvp in dict)
        {
            if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(Convert.ToString(kvp.Value ?? "N")?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
            }
        }
        return false;
    }

    private static int ReadInt(IDictionary<string, object> dict, string key, int fallback)
    {
        foreach (var kvp in dict)
        {
            if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                // Null, non-integer text such as "15.5", and values below 1 fall through to the
                // fallback, so intervals from this method are always at least 1.
                if (kvp.Value != null && int.TryParse(Convert.ToString(kvp.Value), out int val) && val >= 1)
                    return val;
            }
        }
        return fallback;
    }
}
