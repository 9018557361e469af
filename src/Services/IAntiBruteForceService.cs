using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Middleware;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Tracks failed authentication per IP address and bans addresses, with manual ban, unban and
    /// whitelist controls.
    /// </summary>
    public interface IAntiBruteForceService
    {
        /// <summary>Checks if an IP address is currently banned.</summary>
        bool IsIpBanned(string ipAddress, out BannedIpInfo? banInfo);

        /// <summary>Records a failed authentication attempt.</summary>
        void RecordFailedAttempt(string ipAddress, string reason, string? endpoint = null, string? attemptedKey = null);

        /// <summary>Records a successful login.</summary>
        void RecordSuccess(string ipAddress);

        /// <summary>Manually unbans an IP address.</summary>
        bool UnbanIp(string ipAddress);

        /// <summary>Clears all active bans.</summary>
        void ClearAllBans();

        /// <summary>Manually bans an IP address for a given duration with custom reason.</summary>
        void BanIpManually(string ipAddress, TimeSpan duration, string reason);

        /// <summary>Gets a snapshot list of all currently banned IPs.</summary>
        IReadOnlyList<BannedIpInfo> GetActiveBans();

        /// <summary>Gets a list of recent security incidents.</summary>
        IReadOnlyList<SecurityIncidentInfo> GetRecentIncidents(int limit = 50);

        /// <summary>Returns security monitoring statistics snapshot.</summary>
        AntiBruteForceStats GetStats();

        /// <summary>Checks if an IP is explicitly whitelisted.</summary>
        bool IsWhitelisted(string ipAddress);
    }
}
