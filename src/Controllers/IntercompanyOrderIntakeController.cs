/*
 * Holds the request-scoped helpers of an intercompany order-intake API controller. They read the
 * caller's identity from request headers and turn loosely typed database values into dates,
 * numbers and time strings, with fallbacks instead of exceptions. They also choose a display name
 * for a partner company. That naming tries, in order, the raw partner name, a local entity name, a
 * cached or freshly queried company name from the partner's own database, and finally a fixed
 * label. The caller can share the optional cache dictionary across calls, so a target database
 * needs no further query once a usable name is stored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

// -------------------------------------------------------------------------
// DASHBOARD INTERCOMPANY ORDER INTAKE CONTROLLER
// -------------------------------------------------------------------------
[ApiController]
[Route("api/intercompany/order-intake")]
public partial class IntercompanyOrderIntakeController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly HttpClient _httpClient;
    private readonly ILogger<IntercompanyOrderIntakeController> _logger;

    public IntercompanyOrderIntakeController(DbConnectionFactory dbConnectionFactory, IHttpClientFactory httpClientFactory, ILogger<IntercompanyOrderIntakeController> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _httpClient = httpClientFactory.CreateClient("IntercompanyClient");
        _logger = logger;
    }

    // Helper method to extract identity from gateway-injected headers
    private (string UserEmail, string UserName) GetCurrentUserInfo()
    {
        // Defaults apply when no identity header is present. X-User-Code wins over X-User-Email,
        // and either is trimmed and upper-cased, so " ab12 " becomes "AB12".
        string currentEmail = "SYSTEM";
        string currentName = "System";

        // Use headers with fallbacks
        if (Request.Headers.TryGetValue("X-User-Code", out var userCode) && !string.IsNullOrWhiteSpace(userCode))
        {
            currentEmail = userCode.ToString().Trim().ToUpper();
        }
        else if (Request.Headers.TryGetValue("X-User-Email", out var userEmailHeader) && !string.IsNullOrWhiteSpace(userEmailHeader))
        {
            currentEmail = userEmailHeader.ToString().Trim().ToUpper();
        }
        
        // The name header is trimmed but keeps its case, unlike the code or email value.
        if (Request.Headers.TryGetValue("X-User-Name", out var userNameHeader) && !string.IsNullOrWhiteSpace(userNameHeader))
        {
            currentName = userNameHeader.ToString().Trim();
        }

        return (currentEmail, currentName);
    }

    private static DateTime? ParseValidDate(object? raw)
    {
        if (raw == null || raw is DBNull) return null;
        try
        {
            DateTime dt = Convert.ToDateTime(raw);
            // Any value in a year before 2000 returns null, and the time of day is cut off, so
            // only the calendar date remains.
            return dt.Year < 2000 ? null : dt.Date;
        }
        catch
        {
            return null;
        }
    }

    private static DateTime? ParseValidDateTime(object? raw)
    {
        if (raw == null || raw is DBNull) return null;
        try
        {
            DateTime dt = Convert.ToDateTime(raw);
            // Uses the same year-2000 cut-off as ParseValidDate but keeps the time of day.
            return dt.Year < 2000 ? null : dt;
        }
        catch
        {
            return null;
        }
    }
    
    private static decimal ParseSafeDecimal(object? raw, decimal fallback = 0m)
    {
        if (raw == null || raw is DBNull) return fallback;
        // Any conversion failure, such as non-numeric text, returns the fallback instead of
        // throwing.
        try { return Convert.ToDecimal(raw); } catch { return fallback; }
    }

    private static int ParseSafeInt(object? raw, int fallback = 0)
    {
        if (raw == null || raw is DBNull) return fallback;
        // Converts through decimal and rounds first, so "2.6" gives 3. Math.Round uses banker's
        // rounding, so 2.5 gives 2 and 3.5 gives 4. A value outside int range throws inside the
        // try and yields the fallback.
        try { return Convert.ToInt32(Math.Round(Convert.ToDecimal(raw))); } catch { return fallback; }
    }

    private static string FormatSafeTime(object? raw, string fallback = "00:00:00")
    {
        if (raw == null || raw is DBNull) return fallback;
        if (raw is TimeSpan ts)
            return $"{(int)ts.TotalHours:D2}:{Math.Abs(ts.Minutes):D2}:{Math.Abs(ts.Seconds):D2}";
        if (raw is DateTime dt)
            return dt.ToString("HH:mm:ss");
        string text = Convert.ToString(raw)?.Trim() ?? string.Empty;
        // Any other value is kept as text, cut to its first 10 characters. Blank text gets the
        // fallback.
        return string.IsNullOrWhiteSpace(text) ? fallback : (text.Length > 10 ? text.Substring(0, 10) : text);
    }

    private static string NormalizeReg(string? reg)
    {
        if (string.IsNullOrWhiteSpace(reg)) return string.Empty;
        // Strips spaces and hyphens and upper-cases, so "ab-12 3" becomes "AB123".
        return reg.Replace(" ", "", StringComparison.OrdinalIgnoreCase)
                  .Replace("-", "", StringComparison.OrdinalIgnoreCase)
                  .Trim().ToUpperInvariant();
    }

    private static bool LooksLikeDatabaseName(string? name, string targetDb)
    {
        // A blank name counts as database-like, so ResolvePartnerDisplayNameAsync moves on to its
        // next naming source.
        if (string.IsNullOrWhiteSpace(name)) return true;

        string candidate = name.Trim();
        if (!string.IsNullOrWhiteSpace(targetDb) && string.Equals(candidate, targetDb.Trim(), StringComparison.OrdinalIgnoreCase))
            return true;

        // A name equal to the target database, or shaped like "x_db" or "db_x", is treated as a
        // database identifier rather than a company name.
        if (candidate.EndsWith("_db", StringComparison.OrdinalIgnoreCase) ||
            candidate.StartsWith("db_", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    private async Task<string> ResolvePartnerDisplayNameAsync(string? rawPartnerName, string? targetDb, string? localEntityName, Dictionary<string, string>? remoteCompanyCache = null)
    {
        string partner = (rawPartnerName ?? string.Empty).Trim();
        string tDb = (targetDb ?? string.Empty).Trim();
        string localName = (localEntityName ?? string.Empty).Trim();

        // 1. Raw data first, only replace if unnamed/db-like
        if (!LooksLikeDatabaseName(partner, tDb)) return partner;
        // The local entity name is used only when it is not itself database-like.
        if (!string.IsNullOrWhiteSpace(localName) && !LooksLikeDatabaseName(localName, tDb)) return localName;

        // 2. Attempt cross-DB remote query
        if (!string.IsNullOrWhiteSpace(tDb))
        {
            // A cached name for this target database skips the remote query.
            if (remoteCompanyCache != null && remoteCompanyCache.TryGetValue(tDb, out string? cachedName) && !string.IsNullOrWhiteSpace(cachedName))
                return cachedName!;

            // Any error while connecting or querying is swallowed, and the method falls through to
            // the generic label.
            try
            {
                // Opens a connection to the partner's own database and reads the company name from
                // the first companyinfo row. The connection is disposed when the try block ends.
                using var remoteConn = _dbConnectionFactory.CreateConnectionForDatabase(tDb);
                var result = await remoteConn.QueryFirstOrDefaultAsync("SELECT COALESCE(COMPANYNAME, '') AS coname FROM companyinfo LIMIT 1;");
                string remoteName = Convert.ToString(result?.coname ?? string.Empty)?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(remoteName) && !LooksLikeDatabaseName(remoteName, tDb))
                {
                    // Only usable names are cached, so a blank or database-like result is queried
                    // again on the next call.
                    if (remoteCompanyCache != null) remoteCompanyCache[tDb] = remoteName;
                    return remoteName;
                }
            }
            catch { }
        }

        // 3. Generic fallback
        return "Partner Company";
    }
}
