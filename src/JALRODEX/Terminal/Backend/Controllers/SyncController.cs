/*
 * Serves the api/sync endpoints that link a terminal's local sync state with the cloud database.
 * Every endpoint except status first calls ValidateSiteApiKey and answers 401 when it fails. Ping,
 * snapshot and push-batch hand their work to the cloud repository. Trigger, retry-failed and
 * simulate-offline act on the local SQLite repository and the hosted sync service. Snapshot and
 * push-batch turn any exception into a 400 that carries the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using JALRODEX.Terminal.Core.Engines;
using JALRODEX.Terminal.Core.Models;
using JALRODEX.Terminal.Data;
using JALRODEX.Terminal.Forecourt;
using Talnomex.Dashboard.Backend.Services;

namespace JALRODEX.Terminal.Backend.Controllers;

[ApiController]
[Route("api/sync")]
public class SyncController : ControllerBase
{
    private readonly AppsServerSyncSettings _syncSettings;
    private readonly CloudDbSettings _cloudSettings;
    private readonly CloudRepository _cloudRepo;
    private readonly LocalSqliteRepository _localRepo;
    private readonly LocalSyncHostedService _syncService;

    public SyncController(
        AppsServerSyncSettings syncSettings,
        CloudDbSettings cloudSettings,
        CloudRepository cloudRepo,
        LocalSqliteRepository localRepo,
        LocalSyncHostedService syncService)
    {
        _syncSettings = syncSettings;
        _cloudSettings = cloudSettings;
        _cloudRepo = cloudRepo;
        _localRepo = localRepo;
        _syncService = syncService;
    }

    /// <summary>
    /// Tries three paths in order and returns true on the first match, so the session lookup runs
    /// only when the header key fails. Path C example: with DeploymentMode "CloudServer" and a
    /// non-blank key, a LAN request is refused, while any other mode accepts it.
    /// </summary>
    private bool ValidateSiteApiKey()
    {
        // Path A: terminal sync uses the X-Site-Api-Key header.
        if (SecurityEngine.HasValidSiteApiKey(HttpContext, _syncSettings.SiteApiKey))
            return true;

        // Path B: dashboard user already authenticated via session.
        var sessionService = HttpContext.RequestServices.GetService(typeof(ISessionTokenService)) as ISessionTokenService;
        // If no ISessionTokenService is registered, the null-conditional call leaves session null
        // and the check falls through to path C.
        var session        = sessionService?.GetVerifiedSession(HttpContext);
        if (session is not null)
            return true;

        // Path C: localhost/LAN request, allowed when the server is not in cloud mode
        // or when no SiteApiKey is configured.
        if (SecurityEngine.IsLoopbackOrPrivateLanRequest(HttpContext) &&
            (!string.Equals(_syncSettings.DeploymentMode, "CloudServer", StringComparison.OrdinalIgnoreCase)
             || string.IsNullOrWhiteSpace(_syncSettings.SiteApiKey)))
            return true;

        // All three paths failed, so each caller answers 401.
        return false;
    }

    [HttpGet("ping")]
    public async Task<IActionResult> Ping()
    {
        if (!ValidateSiteApiKey())
            return Unauthorized(new { success = false, message = "Invalid X-Site-Api-Key header." });

        // Success mirrors database reachability, so an unreachable database still gets a 200 and
        // the client has to read Success or DatabaseReachable.
        var reachable = await _cloudRepo.PingDatabaseAsync();
        return Ok(new SyncPingResponse
        {
            Success = reachable,
            ServerMode = _syncSettings.DeploymentMode,
            CompanyDatabase = _cloudSettings.DatabaseName,
            DepotCode = _cloudSettings.DepotCode,
            DatabaseReachable = reachable,
            ServerTimeUtc = DateTime.UtcNow
        });
    }

    [HttpGet("snapshot")]
    public async Task<IActionResult> GetSnapshot([FromQuery] int? depotCode)
    {
        if (!ValidateSiteApiKey())
            return Unauthorized(new { success = false, message = "Invalid X-Site-Api-Key header." });

        try
        {
            // A missing, zero or negative query value falls back to the configured depot. For
            // example, depotCode=0 uses _cloudSettings.DepotCode, while depotCode=12 uses 12.
            var depot = depotCode.HasValue && depotCode.Value > 0 ? depotCode.Value : _cloudSettings.DepotCode;
            var snapshot = await _cloudRepo.BuildDepotSnapshotAsync(depot);
            return Ok(snapshot);
        }
        catch (Exception ex)
        {
            // Any failure while building the snapshot, database errors included, is reported as a
            // 400 with the raw exception message.
            return BadRequest(new { success = false, message = ex.Message });
        }
    }

    [HttpPost("push-batch")]
    public async Task<IActionResult> PushBatch([FromBody] SyncOutboxBatchRequest request)
    {
        if (!ValidateSiteApiKey())
            return Unauthorized(new { success = false, message = "Invalid X-Site-Api-Key header." });

        try
        {
            // The repository applies the whole outbox batch, and its result object is returned to
            // the caller unchanged.
            var result = await _cloudRepo.ProcessSyncOutboxBatchAsync(request);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { success = false, message = ex.Message });
        }
    }

    [HttpGet("status")]
    public async Task<IActionResult> GetLocalStatus()
    {
        // Returns the hosted service's combined status object as it stands.
        var status = await _syncService.GetFullStatusAsync();
        return Ok(status);
    }

    [HttpPost("trigger")]
    public async Task<IActionResult> TriggerSyncNow([FromQuery] bool forceSnapshot = true)
    {
        if (!ValidateSiteApiKey())
            return Unauthorized(new { success = false, message = "Invalid X-Site-Api-Key header." });

        // forceSnapshot defaults to true, so a bare POST also asks for a snapshot. The message
        // then depends on whether the service reports itself effectively online.
        var status = await _syncService.TriggerImmediateSyncAsync(forceSnapshot);
        return Ok(new
        {
            success = true,
            message = status.EffectiveOnline ? $"Sync completed. Pending queue: {status.PendingOutboxCount}." : "Terminal is currently in Offline Mode.",
            status
        });
    }

    [HttpPost("retry-failed")]
    public async Task<IActionResult> RetryFailed()
    {
        if (!ValidateSiteApiKey())
            return Unauthorized(new { success = false, message = "Invalid X-Site-Api-Key header." });

        // Failed outbox items are reset before the sync runs, so this same pass (without a forced
        // snapshot) can resend them. resetCount reports how many were reset.
        var resetCount = await _localRepo.RetryFailedOutboxItemsAsync();
        var status = await _syncService.TriggerImmediateSyncAsync(false);
        return Ok(new
        {
            success = true,
            resetCount,
            status
        });
    }

    [HttpPost("simulate-offline")]
    public async Task<IActionResult> SetSimulateOffline([FromBody] SimulateOfflineRequest request)
    {
        if (!ValidateSiteApiKey())
            return Unauthorized(new { success = false, message = "Invalid X-Site-Api-Key header." });

        await _syncService.SetSimulateOfflineModeAsync(request.SimulateOffline);
        // Status is read after the flag is set, so the response shows the new simulate flag and
        // the EffectiveOnline value that follows from it.
        var status = await _syncService.GetFullStatusAsync();
        return Ok(new
        {
            success = true,
            simulateOffline = status.SimulateOfflineMode,
            effectiveOnline = status.EffectiveOnline,
            status
        });
    }

    /// <summary>
    /// If SimulateOffline is missing from the JSON body, it binds to false, which turns simulated
    /// offline mode off.
    /// </summary>
    public class SimulateOfflineRequest
    {
        public bool SimulateOffline { get; set; }
    }
}
