/*
 * Tracks failed attempts per address in memory and bans an address once its failures inside a
 * sliding time window reach a configured limit. RecordFailedAttempt feeds a per-address tracker
 * and may create a ban record. IsIpBanned is the lookup side, and it also drops any ban it finds
 * expired. The tracker and ban dictionaries are shared with a background timer that fires every 30
 * seconds to prune stale timestamps, expired bans and empty trackers, so any method may run
 * alongside cleanup. Every method taking an address normalizes it first, so the dictionaries hold
 * one string form per address.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services;

public class AntiBruteForceService : IAntiBruteForceService, IDisposable
{
    private readonly ILogger<AntiBruteForceService> _logger;
    /// <summary>
    /// Fixed at construction: failures older than the window no longer count, and the ban length is
    /// added to the moment the limit is reached.
    /// </summary>
    private readonly int _maxFailedAttempts;
    private readonly TimeSpan _slidingWindowDuration;
    private readonly TimeSpan _banDuration;

    /// <summary>
    /// Case-insensitive, so IPv6 hex digits match whatever their case.
    /// </summary>
    private readonly HashSet<string> _whitelistedIps = new(StringComparer.OrdinalIgnoreCase);
    private const int MaxIncidentHistory = 200;

    // Statistics
    private int _totalBansEnacted = 0;
    /// <summary>
    /// Updated with Interlocked.Increment and read with Interlocked.Read, because blocked checks
    /// come from concurrent callers.
    /// </summary>
    private long _totalBlockedRequests = 0;
    private readonly DateTimeOffset _serverStartedAt = DateTimeOffset.UtcNow;

    // Thread-safe storage state
    private readonly ConcurrentDictionary<string, IpSlidingWindowTracker> _trackers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds ban records until IsIpBanned or the cleanup timer finds them expired, so it can
    /// contain expired entries that GetActiveBans and GetStats filter out.
    /// </summary>
    private readonly ConcurrentDictionary<string, BannedIpInfo> _bannedIps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _recentIncidents, which is a plain List and not thread-safe on its own.
    /// </summary>
    private readonly object _incidentsLock = new();
    private readonly List<SecurityIncidentInfo> _recentIncidents = new();

    // Background timer to clean up memory
    private readonly Timer _cleanupTimer;
    private bool _disposed;

    /// <summary>
    /// Per-address failure state; the Last* fields are overwritten by each failure and so describe
    /// only the most recent one.
    /// </summary>
    private class IpSlidingWindowTracker
    {
        // List of failure timestamps (sorted ascending)
        public List<DateTimeOffset> FailureTimestamps { get; } = new();
        public string? LastReason { get; set; }
        public string? LastEndpoint { get; set; }
        public string? LastAttemptedKey { get; set; }
    }

    /// <summary>
    /// Missing keys fall back to 5 failures, a 120-second window and a 900-second ban; the cleanup
    /// timer's first tick comes 30 seconds after construction.
    /// </summary>
    public AntiBruteForceService(IConfiguration configuration, ILogger<AntiBruteForceService> logger)
    {
        _logger = logger;

        var configSection = configuration.GetSection("AntiBruteForce");
        _maxFailedAttempts = configSection.GetValue<int>("MaxFailedAttempts", 5);
        _slidingWindowDuration = TimeSpan.FromSeconds(configSection.GetValue<int>("SlidingWindowSeconds", 120));
        _banDuration = TimeSpan.FromSeconds(configSection.GetValue<int>("BanDurationSeconds", 900));

        _whitelistedIps.Add("127.0.0.1");
        _whitelistedIps.Add("::1");
        _whitelistedIps.Add("localhost");

        // Configured entries are trimmed but not normalized, so they match only when written in
        // normalized form, e.g. a plain IPv4 address rather than its ::ffff: mapped spelling;
        // blank entries are skipped.
        var whitelistedArray = configSection.GetSection("WhitelistedIps").Get<string[]>() ?? Array.Empty<string>();
        foreach (var ip in whitelistedArray)
        {
            if (!string.IsNullOrWhiteSpace(ip))
            {
                _whitelistedIps.Add(ip.Trim());
            }
        }

        // Run memory cleanup every 30 seconds
        _cleanupTimer = new Timer(CleanupStaleEntries, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));

        _logger.LogInformation("[ANTI-BRUTE-FORCE] Initialized in-memory sliding window protection: MaxFailed={MaxFailed}, Window={WindowSec}s, BanDuration={BanSec}s",
            _maxFailedAttempts, _slidingWindowDuration.TotalSeconds, _banDuration.TotalSeconds);
    }

    public bool IsWhitelisted(string ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress)) return false;
        var cleanIp = NormalizeIp(ipAddress);
        return _whitelistedIps.Contains(cleanIp) || cleanIp == "127.0.0.1" || cleanIp == "::1";
    }

    public bool IsIpBanned(string ipAddress, out BannedIpInfo? banInfo)
    {
        banInfo = null;
        if (string.IsNullOrWhiteSpace(ipAddress)) return false;

        var cleanIp = NormalizeIp(ipAddress);
        if (IsWhitelisted(cleanIp)) return false; // Never block whitelist IPs

        // Expiry is also checked lazily here, so an address is freed on its first check after
        // BannedUntil even if the timer has not yet run.
        if (_bannedIps.TryGetValue(cleanIp, out var info))
        {
            var now = DateTimeOffset.UtcNow;
            if (now < info.BannedUntil)
            {
                info.IncrementBlockedRequests();
                Interlocked.Increment(ref _totalBlockedRequests);
                banInfo = info;
                return true;
            }
            else
            {
                // Ban expired, remove automatically
                _bannedIps.TryRemove(cleanIp, out _);
                // Dropping the tracker as well means the address starts from an empty window, not
                // from failures recorded before the ban.
                _trackers.TryRemove(cleanIp, out _);
                _logger.LogInformation("[ANTI-BRUTE-FORCE] Ban expired automatically for IP {Ip}", cleanIp);
            }
        }
        return false;
    }

    /// <summary>
    /// With defaults (limit 5, window 120 s), failures at 0, 30, 60, 90 and 110 s all lie inside
    /// the window, so the fifth makes the count 5 and bans until 110 + 900 = 1010 s; had the first
    /// been at -20 s, the prune at 110 s (cutoff -10 s) would drop it and leave 4.
    /// </summary>
    public void RecordFailedAttempt(string ipAddress, string reason, string? endpoint = null, string? attemptedKey = null)
    {
        if (string.IsNullOrWhiteSpace(ipAddress)) return;

        var cleanIp = NormalizeIp(ipAddress);
        if (IsWhitelisted(cleanIp)) return;

        var now = DateTimeOffset.UtcNow;
        // Under contention GetOrAdd may run the factory more than once, but only one tracker is
        // stored, and all later steps use the instance it returns.
        var tracker = _trackers.GetOrAdd(cleanIp, _ => new IpSlidingWindowTracker());

        bool shouldBan = false;
        int currentFailures = 0;

        // The lock makes prune, append and count one step per address without blocking other
        // addresses.
        lock (tracker)
        {
            // 1. Clean out expired failures from the sliding window
            var cutoff = now - _slidingWindowDuration;
            tracker.FailureTimestamps.RemoveAll(ts => ts < cutoff);

            // 2. Add new failure
            tracker.FailureTimestamps.Add(now);
            tracker.LastReason = reason;
            tracker.LastEndpoint = endpoint;
            tracker.LastAttemptedKey = MaskKey(attemptedKey);

            currentFailures = tracker.FailureTimestamps.Count;

            // 3. Check if exceeded limit
            if (currentFailures >= _maxFailedAttempts)
            {
                shouldBan = true;
                var until = now + _banDuration;
                var banInfo = new BannedIpInfo
                {
                    IpAddress = cleanIp,
                    BannedAt = now,
                    BannedUntil = until,
                    Reason = reason,
                    ViolationCount = currentFailures,
                    BlockedRequestCount = 0,
                    LastEndpoint = endpoint,
                    LastAttemptedKey = tracker.LastAttemptedKey
                };
                _bannedIps[cleanIp] = banInfo;
                Interlocked.Increment(ref _totalBansEnacted);

                _logger.LogWarning("🚨 [ANTI-BRUTE-FORCE SECURITY ALERT] IP {Ip} has been BANNED for {Duration}s due to key scanning / brute force! " +
                    "Violations in window: {Violations}. Reason: {Reason}. Endpoint: {Endpoint}",
                    cleanIp, _banDuration.TotalSeconds, currentFailures, reason, endpoint);
            }
        }

        // Log incident
        lock (_incidentsLock)
        {
            // Inserting at index 0 keeps the list newest first, the order GetRecentIncidents
            // returns; TriggeredBan marks the failure that produced a ban.
            _recentIncidents.Insert(0, new SecurityIncidentInfo
            {
                Timestamp = now,
                IpAddress = cleanIp,
                Reason = reason,
                Endpoint = endpoint,
                AttemptedKeySnippet = MaskKey(attemptedKey),
                TriggeredBan = shouldBan
            });

            // Keep memory bounded
            if (_recentIncidents.Count > MaxIncidentHistory)
            {
                // With 201 entries this removes one item at index 200, the oldest, leaving exactly
                // MaxIncidentHistory.
                _recentIncidents.RemoveRange(MaxIncidentHistory, _recentIncidents.Count - MaxIncidentHistory);
            }
        }
    }

    /// <summary>
    /// Clears the window only when no ban entry exists; an expired ban that has not yet been
    /// removed also blocks the reset, and an empty tracker is left for the timer to remove.
    /// </summary>
    public void RecordSuccess(string ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress)) return;
        var cleanIp = NormalizeIp(ipAddress);

        // Only purge tracker if they are not actively banned (requirement: ban is strict for full window duration)
        if (!_bannedIps.ContainsKey(cleanIp))
        {
            if (_trackers.TryGetValue(cleanIp, out var tracker))
            {
                lock (tracker)
                {
                    tracker.FailureTimestamps.Clear();
                }
            }
        }
    }

    /// <summary>
    /// Also drops the tracker, so the address restarts with no failures; returns true, and logs,
    /// only if a ban entry existed.
    /// </summary>
    public bool UnbanIp(string ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress)) return false;
        var cleanIp = NormalizeIp(ipAddress);

        bool removed = _bannedIps.TryRemove(cleanIp, out _);
        _trackers.TryRemove(cleanIp, out _);

        if (removed)
        {
            _logger.LogInformation("[ANTI-BRUTE-FORCE] Admin manually UNBANNED IP {Ip}", cleanIp);
        }
        return removed;
    }

    /// <summary>
    /// Clearing trackers resets the failure count of every address, not only of banned ones.
    /// </summary>
    public void ClearAllBans()
    {
        var count = _bannedIps.Count;
        _bannedIps.Clear();
        _trackers.Clear();
        _logger.LogInformation("[ANTI-BRUTE-FORCE] Admin cleared ALL active bans ({Count} bans released)", count);
    }

    /// <summary>
    /// Overwrites any existing ban and leaves the tracker untouched; a zero or negative duration
    /// gives a record that IsIpBanned treats as expired and removes on the next check.
    /// </summary>
    public void BanIpManually(string ipAddress, TimeSpan duration, string? reason)
    {
        if (string.IsNullOrWhiteSpace(ipAddress)) return;
        var cleanIp = NormalizeIp(ipAddress);
        if (IsWhitelisted(cleanIp)) return;

        var now = DateTimeOffset.UtcNow;
        var banInfo = new BannedIpInfo
        {
            IpAddress = cleanIp,
            BannedAt = now,
            BannedUntil = now + duration,
            Reason = reason,
            ViolationCount = 1,
            BlockedRequestCount = 0
        };
        _bannedIps[cleanIp] = banInfo;
        Interlocked.Increment(ref _totalBansEnacted);
        _logger.LogWarning("[ANTI-BRUTE-FORCE] Admin manually BANNED IP {Ip} until {Until}. Reason: {Reason}", cleanIp, banInfo.BannedUntil, reason);
    }

    /// <summary>
    /// Returns a new list without expired records that are still waiting for removal, with the
    /// latest ban first.
    /// </summary>
    public IReadOnlyList<BannedIpInfo> GetActiveBans()
    {
        var now = DateTimeOffset.UtcNow;
        return _bannedIps.Values
            .Where(b => b.BannedUntil > now)
            .OrderByDescending(b => b.BannedAt)
            .ToList();
    }

    /// <summary>
    /// Copying under the lock gives a snapshot that later inserts and trims cannot change; because
    /// of the newest-first order, limit 50 yields the 50 latest incidents.
    /// </summary>
    public IReadOnlyList<SecurityIncidentInfo> GetRecentIncidents(int limit = 50)
    {
        lock (_incidentsLock)
        {
            return _recentIncidents.Take(limit).ToList();
        }
    }

    /// <summary>
    /// TrackedIpsCount includes trackers whose windows are empty but which the timer has not yet
    /// removed.
    /// </summary>
    public AntiBruteForceStats GetStats()
    {
        var now = DateTimeOffset.UtcNow;
        var activeBansCount = _bannedIps.Values.Count(b => b.BannedUntil > now);

        return new AntiBruteForceStats
        {
            IsEnabled = true,
            MaxFailedAttempts = _maxFailedAttempts,
            SlidingWindowSeconds = (int)_slidingWindowDuration.TotalSeconds,
            BanDurationSeconds = (int)_banDuration.TotalSeconds,
            ActiveBansCount = activeBansCount,
            TotalBansEnacted = _totalBansEnacted,
            TotalBlockedRequests = Interlocked.Read(ref _totalBlockedRequests),
            TrackedIpsCount = _trackers.Count,
            ServerStartedAt = _serverStartedAt
        };
    }

    /// <summary>
    /// Runs on a thread-pool thread alongside request threads; a ConcurrentDictionary may be
    /// enumerated while entries are removed, so no snapshot is needed.
    /// </summary>
    private void CleanupStaleEntries(object? state)
    {
        try
        {
            var now = DateTimeOffset.UtcNow;

            // 1. Clean expired bans
            foreach (var kvp in _bannedIps)
            {
                if (now >= kvp.Value.BannedUntil)
                {
                    _bannedIps.TryRemove(kvp.Key, out _);
                }
            }

            // 2. Clean stale failure trackers older than window
            var cutoff = now - _slidingWindowDuration;
            foreach (var kvp in _trackers)
            {
                var tracker = kvp.Value;
                var shouldRemove = false;
                lock (tracker)
                {
                    tracker.FailureTimestamps.RemoveAll(ts => ts < cutoff);
                    // Trackers are kept while a ban entry exists; bans removed in step 1 no longer
                    // hold their trackers.
                    if (tracker.FailureTimestamps.Count == 0 && !_bannedIps.ContainsKey(kvp.Key))
                    {
                        shouldRemove = true;
                    }
                }
                if (shouldRemove)
                {
                    _trackers.TryRemove(kvp.Key, out _);
                }
            }
        }
        catch (Exception ex)
        {
            // Catching here keeps an exception in one pass from escaping the callback, and the
            // next tick still runs.
            _logger.LogError(ex, "[ANTI-BRUTE-FORCE] Error during cleanup cycle");
        }
    }

    private static string NormalizeIp(string ipAddress)
    {
        var clean = ipAddress.Trim();
        if (IPAddress.TryParse(clean, out var ip))
        {
            // Convert IPv4-mapped IPv6 addresses (e.g. ::ffff:127.0.0.1) to pure IPv4
            if (ip.IsIPv4MappedToIPv6)
            {
                return ip.MapToIPv4().ToString();
            }
            return ip.ToString();
        }
        return clean;
    }

    /// <summary>
    /// A key of 8 characters becomes eight asterisks; ABCDEFGH12345 becomes ABCD••••••••2345,
    /// always with eight bullets whatever the length; blank input gives null.
    /// </summary>
    private static string? MaskKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        var trimmed = key.Trim();
        if (trimmed.Length <= 8)
        {
            return new string('*', trimmed.Length);
        }
        return trimmed.Substring(0, 4) + "••••••••" + trimmed.Substring(trimmed.Length - 4);
    }

    /// <summary>
    /// The flag makes repeated calls harmless; only the timer is released, and the dictionaries are
    /// left as they are.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            _cleanupTimer?.Dispose();
        }
    }
}
