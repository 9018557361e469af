/*
 * Runs a background loop that keeps a local SQLite mirror in step with the cloud and tells callers
 * whether to use cloud or local data. At start it initialises SQLite, ensures the cloud sync
 * tables exist and runs a full cycle. A periodic timer then runs cycles that ping through
 * AppsServerSyncClient, push queued outbox items in batches and pull a depot snapshot into SQLite
 * when one is due. All cycles share one semaphore. The _cloudOnline flag, set by cycles and by
 * ExecuteWithOfflineFallbackAsync, drives IsOnline.
 */
using JALRODEX.Terminal.Core.Models;
using JALRODEX.Terminal.Data;

namespace JALRODEX.Terminal.Forecourt;

/// <summary>
/// Keeps the depot PC SQLite mirror aligned with the Apps Server / cloud MySQL database.
/// Used for offline fail-safe: terminal APIs delegate to local SQLite when the cloud is unreachable.
/// </summary>
public class LocalSyncHostedService : BackgroundService
{
    private readonly AppsServerSyncSettings _syncSettings;
    private readonly CloudDbSettings _cloudSettings;
    private readonly CloudRepository _cloudRepo;
    private readonly LocalSqliteDatabase _sqliteDb;
    private readonly LocalSqliteRepository _localRepo;
    private readonly AppsServerSyncClient _syncClient;

    /// <summary>
    /// Timestamps use DateTime.Now; _lastSnapshotTime also decides when the next snapshot is due
    /// and stays null until a snapshot is applied.
    /// </summary>
    private DateTime? _lastSyncTime;
    private DateTime? _lastSnapshotTime;
    private string? _lastSyncError;
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// Starts true, so IsOnline reports online before the first ping completes.
    /// </summary>
    private bool _cloudOnline = true;

    public LocalSyncHostedService(
        AppsServerSyncSettings syncSettings,
        CloudDbSettings cloudSettings,
        CloudRepository cloudRepo,
        LocalSqliteDatabase sqliteDb,
        LocalSqliteRepository localRepo,
        AppsServerSyncClient syncClient)
    {
        _syncSettings = syncSettings;
        _cloudSettings = cloudSettings;
        _cloudRepo = cloudRepo;
        _sqliteDb = sqliteDb;
        _localRepo = localRepo;
        _syncClient = syncClient;
    }

    public bool CloudOnline => _cloudOnline;
    public bool SimulateOfflineMode => _syncSettings.SimulateOfflineMode;
    public bool IsOnline => _cloudOnline && !_syncSettings.SimulateOfflineMode;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _sqliteDb.InitializeAsync();
        }
        catch (Exception ex)
        {
            // A failed SQLite init is recorded but does not stop the service; the first sync cycle
            // still runs.
            _lastSyncError = $"SQLite init warning: {ex.Message}";
        }

        // Ensure sync/outbox tables exist on the cloud database
        try
        {
            if (!_syncSettings.SimulateOfflineMode)
                await _cloudRepo.EnsureSyncAndYardShopTablesAsync();

            await RunSyncCycleAsync(forceSnapshot: true, stoppingToken);
        }
        catch (Exception ex)
        {
            _lastSyncError = ex.Message;
        }

        // Both intervals have floors: a push interval of 2 becomes 5 seconds, and a snapshot
        // interval of 10 becomes 15, so with a 30-second tick every tick pulls a snapshot.
        var pushIntervalSeconds = Math.Max(5, _syncSettings.OutboxPushIntervalSeconds);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(pushIntervalSeconds));

        while (!stoppingToken.IsCancellationRequested && await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                var needsSnapshot = _lastSnapshotTime == null ||
                                    (DateTime.Now - _lastSnapshotTime.Value).TotalSeconds >=
                                    Math.Max(15, _syncSettings.SnapshotIntervalSeconds);

                await RunSyncCycleAsync(forceSnapshot: needsSnapshot, stoppingToken);
            }
            catch (Exception ex)
            {
                _lastSyncError = ex.Message;
            }
        }
    }

    /// <summary>
    /// If offline is simulated, or another cycle holds the lock for over 30 seconds, no sync
    /// happens and the returned status reflects the previous run.
    /// </summary>
    public async Task<LocalSyncStatusDto> TriggerImmediateSyncAsync(bool forceSnapshot = true, CancellationToken ct = default)
    {
        await RunSyncCycleAsync(forceSnapshot, ct);
        return await GetFullStatusAsync();
    }

    public async Task SetSimulateOfflineModeAsync(bool simulateOffline, CancellationToken ct = default)
    {
        var wasOffline = _syncSettings.SimulateOfflineMode;
        // Only the offline-to-online transition triggers a full cycle; going offline just sets the
        // flag, which the cycle, the outbox drain and IsOnline read.
        _syncSettings.SimulateOfflineMode = simulateOffline;

        // When going back online, immediately sync so the cloud gets the full picture
        if (wasOffline && !simulateOffline)
        {
            await RunSyncCycleAsync(forceSnapshot: true, ct);
        }
    }

    public async Task RunSyncCycleAsync(bool forceSnapshot, CancellationToken ct = default)
    {
        if (_syncSettings.SimulateOfflineMode)
            return;

        // Serialises cycles started by the timer, manual triggers and the offline toggle; a caller
        // that cannot get the lock within 30 seconds returns without syncing instead of queueing.
        var acquired = await _syncLock.WaitAsync(TimeSpan.FromSeconds(30), ct);
        if (!acquired)
            return;

        try
        {
            var ping = await _syncClient.PingAppsServerAsync(ct);
            // If the ping fails or the database is unreachable, the cycle stops before pushing or
            // pulling and leaves _lastSyncTime unchanged.
            _cloudOnline = ping.Success && ping.DatabaseReachable;

            if (!_cloudOnline)
            {
                _lastSyncError = "Apps server / cloud database unreachable. Running on local SQLite.";
                return;
            }

            // If a push throws, control jumps to the catch below, which marks the cloud offline,
            // so no snapshot is pulled in that cycle.
            await DrainOutboxQueueInternalAsync(ct);

            if (forceSnapshot)
            {
                // A depot code of zero or less falls back to 12, the same fallback used when
                // building outbox batches.
                var depotCode = _cloudSettings.DepotCode > 0 ? _cloudSettings.DepotCode : 12;
                var snapshot = await _syncClient.PullSnapshotAsync(depotCode, ct);
                // A null snapshot leaves _lastSnapshotTime as it was, so the next tick asks for a
                // snapshot again.
                if (snapshot != null)
                {
                    await _localRepo.ApplyCloudSnapshotAsync(snapshot);
                    _lastSnapshotTime = DateTime.Now;
                }
            }

            _lastSyncTime = DateTime.Now;
            _lastSyncError = null;
        }
        catch (Exception ex)
        {
            _cloudOnline = false;
            _lastSyncError = ex.Message;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    private async Task DrainOutboxQueueInternalAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !_syncSettings.SimulateOfflineMode)
        {
            // Each batch takes up to 25 items. The loop ends when none are pending, the push
            // returns null or no results, offline simulation is switched on, or a whole batch
            // failed, in which case the first error message is kept.
            var pending = await _localRepo.GetPendingOutboxItemsAsync(25);
            if (pending.Count == 0)
                break;

            var batch = new SyncOutboxBatchRequest
            {
                DepotCode = _cloudSettings.DepotCode > 0 ? _cloudSettings.DepotCode : 12,
                CompanyDatabase = !string.IsNullOrWhiteSpace(_syncSettings.CompanyDatabase)
                    ? _syncSettings.CompanyDatabase
                    : _cloudSettings.DatabaseName,
                TerminalId = Environment.MachineName,
                Items = pending
            };

            var batchResp = await _syncClient.PushBatchAsync(batch, ct);
            if (batchResp == null || batchResp.Results.Count == 0)
                break;

            // Results are written back before the failure check, so the successes in a mixed batch
            // are recorded and draining goes on.
            await _localRepo.ApplySyncBatchResultsAsync(batchResp.Results);

            if (batchResp.FailedCount > 0 && batchResp.SyncedCount == 0)
            {
                var firstError = batchResp.Results.FirstOrDefault(r => !r.Success)?.ErrorMessage;
                if (!string.IsNullOrWhiteSpace(firstError))
                    _lastSyncError = firstError;
                break;
            }
        }
    }

    public async Task<LocalSyncStatusDto> GetFullStatusAsync()
    {
        // Starts from the status stored in SQLite and overlays the in-memory sync state.
        var status = await _localRepo.GetLocalSyncStatusAsync();
        status.DeploymentMode = _syncSettings.DeploymentMode;
        status.CloudOnline = _cloudOnline;
        status.SimulateOfflineMode = _syncSettings.SimulateOfflineMode;
        status.EffectiveOnline = IsOnline;
        status.AppsServerUrl = _syncSettings.AppsServerUrl;
        status.CompanyDatabase = !string.IsNullOrWhiteSpace(_syncSettings.CompanyDatabase)
            ? _syncSettings.CompanyDatabase
            : _cloudSettings.DatabaseName;
        status.DepotCode = _cloudSettings.DepotCode;
        status.LastSyncTime = _lastSyncTime;
        status.LastSnapshotTime = _lastSnapshotTime;
        status.LastSyncError = _lastSyncError;
        return status;
    }

    /// <summary>
    /// Runs offlineFunc directly when offline. Otherwise a successful online call marks the cloud
    /// online without waiting for a cycle, and a connectivity failure marks it offline and retries
    /// through offlineFunc. Any other exception propagates unchanged.
    /// </summary>
    public async Task<T> ExecuteWithOfflineFallbackAsync<T>(
        Func<Task<T>> onlineFunc,
        Func<Task<T>> offlineFunc)
    {
        if (!IsOnline)
            return await offlineFunc();

        try
        {
            var result = await onlineFunc();
            _cloudOnline = true;
            return result;
        }
        catch (Exception ex) when (IsConnectivityException(ex))
        {
            _cloudOnline = false;
            _lastSyncError = ex.Message;
            return await offlineFunc();
        }
    }

    public static bool IsConnectivityException(Exception ex)
    {
        // NEVER fall back to SQLite for data/logic bugs. Only network, host, TCP, and
        // timeout failures should trigger cloud-to-SQLite switchover.
        if (ex is InvalidOperationException)
            return false;

        // ToString includes inner exceptions and the stack trace, so a wrapped connection error
        // still matches the text checks. Any exception whose type name contains MySql also counts,
        // as do HttpClient timeouts raised as TaskCanceledException.
        var message = ex.ToString();

        return ex is HttpRequestException
               || ex is TaskCanceledException
               || ex is TimeoutException
               || ex.GetType().Name.Contains("MySql", StringComparison.OrdinalIgnoreCase)
               || message.Contains("Unable to connect", StringComparison.OrdinalIgnoreCase)
               || message.Contains("Connect Timeout", StringComparison.OrdinalIgnoreCase)
               || message.Contains("Connection refused", StringComparison.OrdinalIgnoreCase)
               || message.Contains("No such host", StringComparison.OrdinalIgnoreCase);
    }
}
