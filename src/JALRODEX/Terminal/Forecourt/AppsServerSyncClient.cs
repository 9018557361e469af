/*
 * Routes depot sync calls either to a remote Apps Server over HTTP or straight to the cloud
 * repository. Each public operation first honours the simulate-offline setting. It then asks
 * IsRemoteAppsServerConfigured whether a usable non-local URL is set. If one is, it builds a
 * request through CreateRemoteRequest, which attaches the site key and company database headers;
 * otherwise it calls the matching CloudRepository method. Ping and snapshot pulls absorb remote
 * failures, while batch pushes let HTTP errors reach the caller.
 */
using System.Net.Http.Json;
using JALRODEX.Terminal.Core.Models;
using JALRODEX.Terminal.Data;

namespace JALRODEX.Terminal.Forecourt;

/// <summary>
/// Speaks to the dashboard Apps Server sync API (when deployed remotely) or wraps
/// direct cloud database access when running locally.
/// </summary>
public class AppsServerSyncClient
{
    private readonly AppsServerSyncSettings _syncSettings;
    private readonly CloudDbSettings _cloudSettings;
    private readonly CloudRepository _cloudRepo;
    private readonly HttpClient _httpClient;

    public AppsServerSyncClient(
        AppsServerSyncSettings syncSettings,
        CloudDbSettings cloudSettings,
        CloudRepository cloudRepo)
    {
        _syncSettings = syncSettings;
        _cloudSettings = cloudSettings;
        _cloudRepo = cloudRepo;
        // One client serves each instance with a 15-second timeout; HttpClient reports a timeout
        // as TaskCanceledException, which the ping and snapshot paths catch.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public bool IsRemoteAppsServerConfigured()
    {
        if (string.IsNullOrWhiteSpace(_syncSettings.AppsServerUrl))
            return false;

        var url = _syncSettings.AppsServerUrl.Trim().TrimEnd('/');

        // Never treat localhost dashboard URLs as remote.
        if (url.Contains("localhost:5155", StringComparison.OrdinalIgnoreCase) ||
            url.Contains("127.0.0.1:5155", StringComparison.OrdinalIgnoreCase) ||
            url.Contains("localhost:5023", StringComparison.OrdinalIgnoreCase) ||
            url.Contains("127.0.0.1:5023", StringComparison.OrdinalIgnoreCase) ||
            url.Contains("localhost:5000", StringComparison.OrdinalIgnoreCase) ||
            url.Contains("127.0.0.1:5000", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return Uri.TryCreate(url, UriKind.Absolute, out _);
    }

    private HttpRequestMessage CreateRemoteRequest(HttpMethod method, string relativePath)
    {
        // The null-forgiving read relies on callers checking IsRemoteAppsServerConfigured first;
        // relativePath needs a leading slash because it is appended to the slash-trimmed base.
        var baseUrl = _syncSettings.AppsServerUrl!.Trim().TrimEnd('/');
        var req = new HttpRequestMessage(method, baseUrl + relativePath);

        if (!string.IsNullOrWhiteSpace(_syncSettings.SiteApiKey))
            req.Headers.TryAddWithoutValidation("X-Site-Api-Key", _syncSettings.SiteApiKey.Trim());

        // A trimmed company database from the sync settings wins over the cloud database name;
        // when both are blank the header is omitted.
        var db = !string.IsNullOrWhiteSpace(_syncSettings.CompanyDatabase)
            ? _syncSettings.CompanyDatabase.Trim()
            : _cloudSettings.DatabaseName;
        if (!string.IsNullOrWhiteSpace(db))
            req.Headers.TryAddWithoutValidation("X-Company-Database", db);

        return req;
    }

    public async Task<SyncPingResponse> PingAppsServerAsync(CancellationToken ct = default)
    {
        // Simulated offline returns before any network or database call, reporting failure with
        // the current UTC time.
        if (_syncSettings.SimulateOfflineMode)
        {
            return new SyncPingResponse
            {
                Success = false,
                ServerMode = "SimulatedOffline",
                DatabaseReachable = false,
                ServerTimeUtc = DateTime.UtcNow
            };
        }

        if (IsRemoteAppsServerConfigured())
        {
            try
            {
                using var req = CreateRemoteRequest(HttpMethod.Get, "/api/sync/ping");
                using var resp = await _httpClient.SendAsync(req, ct);
                // A non-success status, a JSON body that reads as null, or any exception all give
                // the same failure response, with ServerMode and ServerTimeUtc left at their
                // defaults.
                if (!resp.IsSuccessStatusCode)
                    return new SyncPingResponse { Success = false, DatabaseReachable = false };

                return await resp.Content.ReadFromJsonAsync<SyncPingResponse>(ct)
                    ?? new SyncPingResponse { Success = false, DatabaseReachable = false };
            }
            catch
            {
                return new SyncPingResponse { Success = false, DatabaseReachable = false };
            }
        }

        // On the local path, success and reachability both mirror the database ping, and the
        // response is filled from local settings.
        var reachable = await _cloudRepo.PingDatabaseAsync();
        return new SyncPingResponse
        {
            Success = reachable,
            ServerMode = _syncSettings.DeploymentMode,
            CompanyDatabase = _cloudSettings.DatabaseName,
            DepotCode = _cloudSettings.DepotCode,
            DatabaseReachable = reachable,
            ServerTimeUtc = DateTime.UtcNow
        };
    }

    public async Task<DepotSnapshotDto?> PullSnapshotAsync(int depotCode, CancellationToken ct = default)
    {
        // Returns null when offline is simulated, and also when the remote server answers with a
        // body that deserialises to null.
        if (_syncSettings.SimulateOfflineMode)
            return null;

        if (IsRemoteAppsServerConfigured())
        {
            DepotSnapshotDto? remoteSnapshot = null;
            try
            {
                using var req = CreateRemoteRequest(HttpMethod.Get, $"/api/sync/snapshot?depotCode={depotCode}");
                using var resp = await _httpClient.SendAsync(req, ct);
                resp.EnsureSuccessStatusCode();
                remoteSnapshot = await resp.Content.ReadFromJsonAsync<DepotSnapshotDto>(ct);
            }
            catch
            {
                // If the remote request fails, build the snapshot from the cloud database directly.
                return await _cloudRepo.BuildDepotSnapshotAsync(depotCode);
            }

            // A remote snapshot is kept but backfilled from the cloud database when it has no work
            // email users or at most one debtor; backfill errors are swallowed so the remote
            // values stand.
            if (remoteSnapshot != null)
            {
                if (remoteSnapshot.WorkEmailUsers == null || remoteSnapshot.WorkEmailUsers.Count == 0)
                {
                    try
                    {
                        remoteSnapshot.WorkEmailUsers = await _cloudRepo.GetWorkEmailSnapshotItemsAsync();
                    }
                    catch { }
                }

                if (remoteSnapshot.Debtors == null || remoteSnapshot.Debtors.Count <= 1)
                {
                    try
                    {
                        remoteSnapshot.Debtors = await _cloudRepo.GetWashbayDebtorsAsync(true);
                    }
                    catch { }
                }
            }

            return remoteSnapshot;
        }

        return await _cloudRepo.BuildDepotSnapshotAsync(depotCode);
    }

    public async Task<SyncOutboxBatchResponse?> PushBatchAsync(
        SyncOutboxBatchRequest batch,
        CancellationToken ct = default)
    {
        if (_syncSettings.SimulateOfflineMode)
            return null;

        if (IsRemoteAppsServerConfigured())
        {
            // This call has no catch: a non-success status or a network failure throws to the
            // caller, and a null body returns null.
            using var req = CreateRemoteRequest(HttpMethod.Post, "/api/sync/push-batch");
            req.Content = JsonContent.Create(batch);
            using var resp = await _httpClient.SendAsync(req, ct);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<SyncOutboxBatchResponse>(ct);
        }

        return await _cloudRepo.ProcessSyncOutboxBatchAsync(batch);
    }
}
