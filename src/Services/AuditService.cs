/*
 * Writes one row to audit_logs per call, naming the acting user from caller overrides, verified
 * session claims stored in HttpContext.Items, and a workemail lookup, and falling back to SYSTEM.
 * Before- and after-values are turned into JSON, unless they are already strings. Object keys that
 * look sensitive are then replaced with [REDACTED] by a recursive walk before the insert. Any
 * exception raised along the way is caught and written to the console, so a failed audit never
 * reaches the caller.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Talnomex.Dashboard.Backend.Database;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Services
{
    public class AuditService : IAuditService
    {
        /// <summary>
        /// Each LogAsync call opens its own connection from this factory and disposes it when the
        /// insert finishes.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public AuditService(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Robust audit log writer. 
        /// </summary>
        public async Task LogAsync(string entityName, string entityId, string action, HttpContext? httpContext, object preChangeValues = null, object postChangeValues = null, string details = null, string? overrideUserCode = null, string? overrideUserName = null)
        {
            try
            {
                string userCode = overrideUserCode ?? string.Empty;
                string userName = overrideUserName ?? string.Empty;
                string userEmail = string.Empty;

                // 1. Extract from HttpContext (verified session claims) if not overridden
                if (httpContext != null && httpContext.Items.TryGetValue("VerifiedSessionClaims", out var claimsObj) && claimsObj is SessionClaims claims)
                {
                    // An override code takes priority; the claim code only fills a blank one. The
                    // claim email below is used whether or not an override is given.
                    if (string.IsNullOrWhiteSpace(userCode) && !string.IsNullOrWhiteSpace(claims.UserCode))
                    {
                        userCode = claims.UserCode;
                    }
                    if (!string.IsNullOrWhiteSpace(claims.Email))
                    {
                        userEmail = claims.Email;
                    }
                }

                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // 2. Resolve user code and name from database if missing or defaulted
                    if (!string.IsNullOrWhiteSpace(userCode) || !string.IsNullOrWhiteSpace(userEmail))
                    {
                        // Blank values are sent as null, which matches no row in SQL. Code is also
                        // compared against EMAIL, so a code that is really an email address still
                        // resolves. LIMIT 1 keeps the first match when several rows qualify.
                        var user = await connection.QueryFirstOrDefaultAsync<dynamic>(
                            "SELECT SLNCODE, SLNNAME, EMAIL FROM workemail WHERE SLNCODE = @Code OR EMAIL = @Email OR EMAIL = @Code LIMIT 1",
                            new { Code = string.IsNullOrWhiteSpace(userCode) ? null : userCode, Email = string.IsNullOrWhiteSpace(userEmail) ? null : userEmail });

                        if (user != null)
                        {
                            // SYSTEM counts as a placeholder: a caller passing SYSTEM whose claims
                            // email matches a row gets that row's SLNCODE, or its EMAIL if SLNCODE
                            // is null.
                            if (string.IsNullOrWhiteSpace(userCode) || userCode == "SYSTEM")
                            {
                                userCode = (string)user.SLNCODE ?? (string)user.EMAIL;
                            }
                            // A name that is blank or only repeats the code is replaced with the
                            // stored name, falling back to the email.
                            if (string.IsNullOrWhiteSpace(userName) || userName == userCode)
                            {
                                userName = (string)user.SLNNAME ?? (string)user.EMAIL;
                            }
                        }
                    }

                    // 3. Fallbacks
                    if (string.IsNullOrWhiteSpace(userCode))
                    {
                        // Reached when there are no overrides, no usable claims and no matching
                        // row.
                        userCode = "SYSTEM";
                    }
                    if (string.IsNullOrWhiteSpace(userName))
                    {
                        userName = userCode;
                    }

                    // 4. Get IP Address from HttpContext
                    var ipAddress = httpContext?.Items["ClientIpAddress"]?.ToString() ?? httpContext?.Connection?.RemoteIpAddress?.ToString();

                    // 5. Serialize pre/post values safely
                    string? preJson = preChangeValues == null ? null : (preChangeValues as string ?? System.Text.Json.JsonSerializer.Serialize(preChangeValues));
                    // A string argument is stored as given. If it is not valid JSON, redaction
                    // cannot parse it and it stays unredacted.
                    string? postJson = postChangeValues == null ? null : (postChangeValues as string ?? System.Text.Json.JsonSerializer.Serialize(postChangeValues));

                    // 6. Mask/Redact sensitive keys to avoid exposing passwords, API keys, etc.
                    string redactedPreJson = RedactSensitiveJson(preJson);
                    string redactedPostJson = RedactSensitiveJson(postJson);

                    // 7. Execute database insert into audit_logs table
                    string sql = @"
                    INSERT INTO audit_logs (
                        entity_name, entity_id, action, changed_by_user_code, changed_by_user_name,
                        pre_change_values, post_change_values, details, ip_address, created_at
                    )
                    VALUES (
                        @EntityName, @EntityId, @Action, @UserCode, @UserName,
                        @PreJson, @PostJson, @Details, @IpAddress, @Now
                    );";

                    // The action is upper-cased and trimmed, so " update" becomes "UPDATE". A null
                    // action throws here and ends in the catch below, so no row is written.
                    await connection.ExecuteAsync(sql, new
                    {
                        EntityName = entityName,
                        EntityId = entityId,
                        Action = action.ToUpper().Trim(),
                        UserCode = userCode,
                        UserName = userName,
                        PreJson = redactedPreJson,
                        PostJson = redactedPostJson,
                        Details = details,
                        IpAddress = ipAddress,
                        Now = DateTime.UtcNow
                    });
                }
            }
            catch (Exception ex)
            {
                // The error is swallowed on purpose, so a logging failure never interrupts the
                // operation being audited.
                Console.WriteLine($"[AuditService Error] Failed to log audit record for {entityName} {entityId}: {ex.Message}");
            }
        }

        private static bool IsSensitiveKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            var k = key.Trim().ToLowerInvariant();
            // Matching is a case-insensitive substring test, so "DbPassword", "refresh_token" and
            // even "passengerCount" (via "pass") are all redacted.
            return k.Contains("password") ||
                   k.Contains("pass") ||
                   k.Contains("secret") ||
                   k.Contains("token") ||
                   k.Contains("apikey") ||
                   k.Contains("api_key") ||
                   k.Contains("webserverkey");
        }

        private static string? RedactSensitiveJson(string? json)
        {
            // Null or blank input is returned unchanged, which keeps null columns null.
            if (string.IsNullOrWhiteSpace(json)) return json;
            try
            {
                var node = System.Text.Json.Nodes.JsonNode.Parse(json);
                // The JSON text "null" parses to a null node and is returned as it was.
                if (node == null) return json;

                RedactJsonNode(node);
                // Any parse or redaction error is caught below, and the original text is returned
                // instead.
                return node.ToJsonString();
            }
            catch
            {
                return json;
            }
        }

        private static void RedactJsonNode(System.Text.Json.Nodes.JsonNode node)
        {
            if (node is System.Text.Json.Nodes.JsonObject obj)
            {
                // The keys are copied first because the loop below assigns into obj, and changing
                // an object while enumerating it throws.
                var keys = new List<string>();
                foreach (var kvp in obj)
                {
                    keys.Add(kvp.Key);
                }
                foreach (var key in keys)
                {
                    if (IsSensitiveKey(key))
                    {
                        // The whole value is replaced, even when it is a nested object, so
                        // {"secret":{"a":1}} becomes {"secret":"[REDACTED]"}.
                        obj[key] = "[REDACTED]";
                    }
                    else if (obj[key] != null)
                    {
                        RedactJsonNode(obj[key]!);
                    }
                }
            }
            else if (node is System.Text.Json.Nodes.JsonArray arr)
            {
                // Array items are only descended into: plain values in arrays are never redacted,
                // only keys inside objects nested in them.
                foreach (var item in arr)
                {
                    if (item != null)
                    {
                        RedactJsonNode(item);
                    }
                }
            }
        }
    }
}
