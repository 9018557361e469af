/*
 * Serves two anonymous endpoints that work against a central database connection. The status probe
 * runs a fixed company-name update and then reports that it is online. The activation call looks
 * up a key, works out a display company name and returns that tenant's connection details. A
 * static failure counter for each caller address is shared by all requests in the process: it is
 * checked before the lookup, raised on a miss and cleared on success. A key matches with or
 * without dashes and must be active; unless it is a universal key, it is rejected after 24 hours
 * and deactivated once redeemed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using System.Net.Sockets;
using System.Collections.Concurrent;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// TestPhone defaults to an empty string, but TestMessage starts as null at runtime despite
    /// being declared non-nullable, so a body without it leaves it null.
    /// </summary>
    public class TestNotificationRequest
    {
        public string TestPhone { get; set; } = "";
        public string TestMessage { get; set; } = null!;
    }
    [ApiController]
    [Route("api/[controller]")]
    public class DiscoveryController : ControllerBase
    {
        /// <summary>
        /// Opens connections by database name: "stdbserver" for the key table and customer lookup,
        /// and the key's company_db for the tenant's own company info.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public DiscoveryController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        [AllowAnonymous]
        [HttpGet("status")]
        [HttpGet("probe")]
        public async Task<IActionResult> GetProbe()
        {
            // Any error from opening the connection or running the update is swallowed, so the
            // probe returns the online payload either way.
            try
            {
                using var conn = _dbConnectionFactory.CreateConnectionForDatabase("stdbserver");
                // Only rows for that one tenant whose name is the placeholder, null or empty are
                // rewritten, so repeated probes leave a corrected row untouched.
                await conn.ExecuteAsync(@"UPDATE mobile_activation_keys SET company_name = 'VELSAREX INTERNATIONAL (PTY) LTD' WHERE company_db = 'velsarex_db' AND (company_name = 'TalnoMex Fleet' OR company_name IS NULL OR company_name = '');");
            }
            catch { }
            return Ok(new
            {
                status = "online",
                service = "Talnomex Support Discovery Gateway",
                network = "TalnoMex Central Tenant Discovery",
                timestamp = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Maps a caller address to its failure count and the time its current 15-minute window
        /// began; five failures inside one window block further attempts.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (int Count, DateTime FirstAttempt)> FailedAttempts = new();

        [AllowAnonymous]
        [HttpPost("activate")]
        public async Task<IActionResult> ActivateDevice([FromBody] ActivateDeviceRequest request)
        {
            // The null-conditional also rejects a missing or null body.
            if (string.IsNullOrWhiteSpace(request?.ActivationKey))
                return BadRequest(new { error = "Activation key is required." });

            // Uses a value already stored in HttpContext.Items under "ClientIpAddress", then the
            // socket address; callers with neither share the "unknown" entry.
            string callerIp = HttpContext.Items["ClientIpAddress"]?.ToString() ?? HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";

            if (FailedAttempts.TryGetValue(callerIp, out var attemptsInfo))
            {
                // Example: five misses with the first at 10:00 means a request at 10:14 gets 429,
                // while one at 10:15 drops the entry and proceeds.
                if ((DateTime.UtcNow - attemptsInfo.FirstAttempt) < TimeSpan.FromMinutes(15) && attemptsInfo.Count >= 5)
                {
                    return StatusCode(429, new { error = "Too many failed activation attempts. Please wait 15 minutes before trying again." });
                }
                else if ((DateTime.UtcNow - attemptsInfo.FirstAttempt) >= TimeSpan.FromMinutes(15))
                {
                    // A stale entry is removed so the next miss starts a fresh window at count 1.
                    FailedAttempts.TryRemove(callerIp, out _);
                }
            }

            // Example: " ab-12 cd " becomes "AB-12CD" here and "AB12CD" without dashes below.
            string cleanKey = request.ActivationKey.Trim().ToUpper().Replace(" ", "");

            try
            {
                using var conn = _dbConnectionFactory.CreateConnectionForDatabase("stdbserver");
                string cleanSpaceless = cleanKey.Replace("-", "");

                // Matching either the exact form or the stored key with its dashes stripped lets a
                // dashless entry match a dashed key. Only active rows qualify.
                var keyRecord = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    @"
                    SELECT id, activation_key, company_db, company_name, server_url, user_code, user_email, is_active, created_at
                    FROM mobile_activation_keys
                    WHERE (activation_key = @CleanKey OR REPLACE(activation_key, '-', '') = @CleanKeyNoDash)
                      AND is_active = 1
                    LIMIT 1;",
                    new { CleanKey = cleanKey, CleanKeyNoDash = cleanSpaceless });

                if (keyRecord == null)
                {
                    // The first miss stores (1, now). Later misses within 15 minutes add one and
                    // keep the start time, and after 15 minutes the entry resets to (1, now).
                    FailedAttempts.AddOrUpdate(callerIp, new ValueTuple<int, DateTime>(1, DateTime.UtcNow), (_, prev) =>
                    {
                        if ((DateTime.UtcNow - prev.FirstAttempt) >= TimeSpan.FromMinutes(15))
                            return new ValueTuple<int, DateTime>(1, DateTime.UtcNow);
                        return new ValueTuple<int, DateTime>(prev.Count + 1, prev.FirstAttempt);
                    });

                    return BadRequest(new { error = "Invalid, expired, or already used activation key. Please request a new activation key from your system administrator." });
                }

                int keyId = (int)keyRecord.id;
                string serverUrl = (string)keyRecord.server_url;
                string companyName = (string)keyRecord.company_name;
                string companyDb = (string)keyRecord.company_db;
                string userCode = (string)keyRecord.user_code;
                string userEmail = (string)keyRecord.user_email;

                // A placeholder or empty name is replaced first from the tenant database and then,
                // if it is still empty or "TalnoMex Fleet", from the central customer record.
                if (string.IsNullOrWhiteSpace(companyName) || companyName.Equals("TalnoMex Fleet", StringComparison.OrdinalIgnoreCase) || companyName.Equals("Company Fleet", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // A failure to open or query the tenant database is ignored and the
                        // current name is kept.
                        using var targetDbConn = _dbConnectionFactory.CreateConnectionForDatabase(companyDb);
                        string? dynamicCompanyName = await targetDbConn.QueryFirstOrDefaultAsync<string>("SELECT companyname FROM companyinfo LIMIT 1;");
                        if (!string.IsNullOrWhiteSpace(dynamicCompanyName))
                        {
                            companyName = dynamicCompanyName.Trim();
                        }
                    }
                    catch { }

                    if (string.IsNullOrWhiteSpace(companyName) || companyName.Equals("TalnoMex Fleet", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // The LEFT JOIN yields a null AccountName when no customer row
                            // matches, and the check below then keeps the existing name.
                            var customerInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(
                                @"
                                SELECT c.accountname AS AccountName
                                FROM dbserverconfig d
                                LEFT JOIN customers c ON d.customeraccount = c.accountno
                                WHERE d.`database` = @Db OR d.databasename = @Db LIMIT 1;",
                                new { Db = companyDb });
                            if (customerInfo != null && !string.IsNullOrWhiteSpace((string)customerInfo.AccountName))
                            {
                                companyName = (string)customerInfo.AccountName;
                            }
                        }
                        catch { }
                    }
                }

                // The prefix is tested on the normalized key and the user code on a
                // case-insensitive basis. Universal keys skip the age check and stay active after
                // use.
                bool isUniversalGooglePlayKey = cleanKey.StartsWith("GOOG", StringComparison.OrdinalIgnoreCase) || string.Equals(userCode, "GOOGLE", StringComparison.OrdinalIgnoreCase);

                if (!isUniversalGooglePlayKey)
                {
                    // A null or non-DateTime created_at becomes null here, which skips the expiry
                    // check.
                    var createdAt = keyRecord.created_at as DateTime?;
                    // The stored value is labelled UTC without conversion. Example: created 09:00
                    // yesterday and checked at 09:01 today gives 24h 1m, so the key is
                    // deactivated. This path does not touch the failure counter.
                    if (createdAt != null && (DateTime.UtcNow - DateTime.SpecifyKind(createdAt.Value, DateTimeKind.Utc)) > TimeSpan.FromHours(24))
                    {
                        await conn.ExecuteAsync("UPDATE mobile_activation_keys SET is_active = 0 WHERE id = @Id;", new { Id = keyId });
                        return BadRequest(new { error = "Invalid, expired, or already used activation key. Please request a new activation key from your system administrator." });
                    }
                }

                // The counter is cleared only after the age check passes.
                FailedAttempts.TryRemove(callerIp, out _);

                if (!isUniversalGooglePlayKey)
                {
                    // A one-time key is deactivated and stamped, so reusing it finds no active row
                    // and counts as a failure.
                    await conn.ExecuteAsync(@"
                        UPDATE mobile_activation_keys 
                        SET is_active = 0, 
                            redeemed_at = @Now 
                        WHERE id = @Id;",
                        new { Now = DateTime.UtcNow, Id = keyId });
                }
                else
                {
                    // A universal key stays active, and redeemed_at records only its latest use.
                    await conn.ExecuteAsync(@"
                        UPDATE mobile_activation_keys 
                        SET redeemed_at = @Now,
                            is_active = 1
                        WHERE id = @Id;",
                        new { Now = DateTime.UtcNow, Id = keyId });
                }

                return Ok(new
                {
                    success = true,
                    serverUrl = serverUrl,
                    companyName = companyName,
                    companyDb = companyDb,
                    userCode = userCode,
                    userEmail = userEmail,
                    message = $"Successfully connected device to {companyName}."
                });
            }
            catch (Exception ex)
            {
                // Any database error becomes a 500 containing the exception message, and the
                // failure counter is left unchanged.
                return StatusCode(500, new { error = "Failed to verify activation key: " + ex.Message });
            }
        }
    }

    /// <summary>
    /// The empty default makes a missing key fail the whitespace check in ActivateDevice.
    /// </summary>
    public class ActivateDeviceRequest
    {
        public string ActivationKey { get; set; } = string.Empty;
    }
}
