/*
 * Authenticates an intercompany request by taking a token from the request headers, matching it
 * against one of two database tables, and checking its active flag, expiry and scope before
 * returning the matched record. A Bearer value in the Authorization header wins, and the custom
 * header is read only when that yields nothing. A token not found in intercompany_tokens, or whose
 * query throws, is looked up in external_api_credentials and reshaped into the same field names.
 * Each failed check returns false, a message and a null record; success stamps last_used_at and
 * returns true with the record.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        /// <summary>
        /// An empty or whitespace requiredScope skips the scope check entirely, so any active,
        /// unexpired token passes.
        /// </summary>
        private async Task<(bool IsValid, string ErrorMessage, dynamic? TokenRecord)> AuthenticateTokenAsync(string requiredScope = "")
        {
            string token = string.Empty;

            // 1. Extract from standard HTTP Authorization Bearer header
            var authHeader = Request.Headers["Authorization"].ToString();
            if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                // Seven characters is the length of "Bearer ", so "Bearer  abc " yields "abc"
                // after trimming.
                token = authHeader.Substring(7).Trim();
            }

            // 2. Fall back to custom X-Intercompany-Token header
            if (string.IsNullOrEmpty(token))
            {
                // Reached when Authorization is absent, uses another scheme, or holds "Bearer"
                // with a blank value.
                token = Request.Headers["X-Intercompany-Token"].ToString().Trim();
            }

            if (string.IsNullOrEmpty(token))
            {
                return (false, "Missing Authorization Bearer token or X-Intercompany-Token header.", null);
            }

            // One connection serves the primary lookup, the fallback lookup and the usage update,
            // and is disposed when the method returns.
            using var conn = _dbConnectionFactory.CreateConnection();

            // 3. Look up token in intercompany_tokens table
            const string lookupSql = @"
                SELECT id, token_label, token_value, partner_company, supplier_code, client_code, 
                       scope, is_active, expires_at, last_used_at
                FROM intercompany_tokens
                WHERE token_value = @Token LIMIT 1;";

            dynamic? tokenRecord = null;
            try
            {
                // No matching row gives null; an exception also leaves tokenRecord null, so both
                // cases go on to the credentials table.
                tokenRecord = await conn.QueryFirstOrDefaultAsync<dynamic>(lookupSql, new { Token = token });
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Token query error (table might not exist yet): {Message}", ex.Message);
            }

            // Fallback priority 2: Check the existing registered integrations credentials table (external_api_credentials)
            if (tokenRecord == null)
            {
                try
                {
                    const string credLookupSql = @"SELECT id, sub_code AS supplier_code, client_name AS partner_company, api_key AS token_value, is_active FROM external_api_credentials WHERE api_key = @Token AND is_active = 'Y' LIMIT 1;";
                    var credRecord = await conn.QueryFirstOrDefaultAsync<dynamic>(credLookupSql, new { Token = token });
                    if (credRecord != null)
                    {
                        // The anonymous object carries the same property names as the primary
                        // query, so the dynamic reads of is_active, expires_at and scope below
                        // work for either source; its null expires_at skips the expiry check.
                        tokenRecord = new
                        {
                            id = credRecord.id,
                            partner_company = credRecord.partner_company,
                            token_value = credRecord.token_value,
                            token_label = credRecord.partner_company,
                            supplier_code = credRecord.supplier_code,
                            client_code = "",
                            scope = "loads,diesel,washbays",
                            is_active = "Y",
                            expires_at = (DateTime?)null,
                            last_used_at = (DateTime?)null
                        };
                    }
                }
                catch { /* Ignore fallback errors */ }
            }

            // Reached when neither table matched the token or both queries threw.
            if (tokenRecord == null)
            {
                return (false, "Invalid or unrecognized intercompany pairing token.", null);
            }

            // 4. Check active status
            string isActive = Convert.ToString(tokenRecord.is_active ?? "Y");
            // A null is_active is treated as "Y", and the comparison ignores case, so "y" also
            // passes.
            if (!string.Equals(isActive, "Y", StringComparison.OrdinalIgnoreCase))
            {
                return (false, "This intercompany pairing token has been revoked or deactivated.", null);
            }

            // 5. Check expiration date
            if (tokenRecord.expires_at != null)
            {
                // The stored value is compared with DateTime.UtcNow, and the strict greater-than
                // lets a token whose expiry equals the current instant still pass.
                DateTime expiryTime = Convert.ToDateTime(tokenRecord.expires_at);
                if (DateTime.UtcNow > expiryTime)
                {
                    return (false, "This intercompany pairing token has expired.", null);
                }
            }

            // 6. Verify scope permissions
            if (!string.IsNullOrWhiteSpace(requiredScope))
            {
                // A null scope column falls back to the same three scopes given to
                // credentials-table tokens.
                string tokenScopes = Convert.ToString(tokenRecord.scope ?? "loads,diesel,washbays").ToLowerInvariant();
                // Entries are trimmed and empties dropped, so " Loads , diesel,," becomes
                // ["loads", "diesel"].
                string[] scopeList = tokenScopes.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
                // Scopes are matched as whole comma-separated entries, so "loads,diesel" with requiredScope "diesel"
                // passes. A scope entry of exactly "all" or "*" grants every scope.
                if (!scopeList.Contains(requiredScope.Trim().ToLowerInvariant()) && 
                    !scopeList.Contains("all") && 
                    !scopeList.Contains("*"))
                {
                    return (false, $"Token lacks the required scope: {requiredScope}", null);
                }
            }

            // 7. Update last_used_at
            try
            {
                // Only intercompany_tokens is updated, so a token matched in the credentials table
                // updates no row here.
                const string updateSql = @"UPDATE intercompany_tokens SET last_used_at = NOW() WHERE token_value = @Token;";
                await conn.ExecuteAsync(updateSql, new { Token = token });
            }
            catch { /* Safe to ignore failures */ }

            return (true, null, tokenRecord);
        }
    }
}
