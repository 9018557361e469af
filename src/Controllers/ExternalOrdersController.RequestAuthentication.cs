/*
 * Authenticates an external order request before any order work runs, using only the request
 * headers, the raw body and database lookups over one connection. The API key is resolved in a
 * fixed order: external credentials first, then intercompany tokens, then intercompany partners.
 * The matched credential then goes through an IP allow-list check, an account API-access flag
 * check and secret verification, which uses either an HMAC over timestamp and body or an
 * X-API-Secret header. Most rejections are reported through RecordAuthFailure, and success is
 * reported to the optional _antiBruteForceService. The returned tuple carries the credential
 * whenever a key resolved, even on failure.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Models.ExternalApi;
using Talnomex.Dashboard.Backend.Repositories;
using Talnomex.Dashboard.Backend.Repositories.ExternalApi;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ExternalOrdersController : ControllerBase
    {
        /// <summary>
        /// Dual authentication layer:
        /// hardened HMAC (X-Timestamp + X-Signature) OR pre-shared legacy X-API-Secret header.
        /// Validates both raw and hashed API secrets, checks client allowed IPs,
        /// and enforces anti-replay timestamp windows (300s drift).
        /// </summary>
        private async Task<(bool success, string errorMessage, ExternalApiCredentialModel? credential)> AuthenticateExternalRequestAsync(string rawBody)
        {
            // The client IP comes first from HttpContext.Items, then from the connection's remote
            // address, and falls back to the loopback literal. The same value is used for failure
            // and success recording and for the allow-list match.
            var clientIp = HttpContext?.Items["ClientIpAddress"]?.ToString() 
                          ?? HttpContext?.Connection?.RemoteIpAddress?.ToString() 
                          ?? "127.0.0.1";

            // Headers that are absent read as empty strings, which is why the checks below use
            // IsNullOrEmpty rather than null tests.
            var apiKey = Request.Headers["X-API-Key"].ToString();
            var timestampHeader = Request.Headers["X-Timestamp"].ToString();
            var signatureHeader = Request.Headers["X-Signature"].ToString();
            var authHeader = Request.Headers["Authorization"].ToString();
            var apiSecretHeader = Request.Headers["X-API-Secret"].ToString();

            // Support sending the API Key via standard Authorization Bearer
            if (string.IsNullOrEmpty(apiKey) && !string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                // Substring(7) drops the seven characters of "Bearer ", so "Bearer abc " becomes
                // "abc". This runs only when X-API-Key is empty, so an explicit X-API-Key header
                // wins over a bearer token.
                apiKey = authHeader.Substring(7).Trim();
            }

            if (string.IsNullOrEmpty(apiKey))
            {
                RecordAuthFailure("Missing X-API-Key or Bearer token header", clientIp);
                return (false, "Missing X-API-Key or Bearer token header", null);
            }

            // One connection serves every lookup below and is disposed when the method returns.
            using var connection = _dbConnectionFactory.CreateConnection();

            // Step 1: Check primary external_api_credentials
            var sqlCredential = @"
                SELECT 
                    id AS Id,
                    sub_code AS SubCode,
                    client_name AS ClientName,
                    api_key AS ApiKey,
                    api_secret_hash AS ApiSecretHash,
                    api_secret_raw AS ApiSecretRaw,
                    is_active AS IsActive,
                    allowed_ips AS AllowedIps
                FROM external_api_credentials
                WHERE api_key = @ApiKey AND is_active = 'Y'";

            // Only active rows match, and if several rows share a key, the first one returned is
            // used.
            var cred = await connection.QueryFirstOrDefaultAsync<ExternalApiCredentialModel>(sqlCredential, new { ApiKey = apiKey });

            // Step 2a: Lazily check intercompany_tokens if not found
            if (cred == null)
            {
                // Any database error from the token lookup is ignored so that resolution can
                // continue to the partners table.
                try
                {
                    var icToken = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT id, token_label, token_value, partner_company, supplier_code, scope, is_active FROM intercompany_tokens WHERE token_value = @ApiKey AND is_active = 'Y' LIMIT 1",
                        new { ApiKey = apiKey });
                    
                    if (icToken != null)
                    {
                        // For example, a supplier_code of " SUP1 " gives "SUP1". A blank or null
                        // supplier_code falls back to partner_company, and then to "INTERCOMPANY".
                        string subCode = !string.IsNullOrWhiteSpace(Convert.ToString(icToken.supplier_code))
                            ? Convert.ToString(icToken.supplier_code).Trim()
                            : Convert.ToString(icToken.partner_company ?? "INTERCOMPANY").Trim();
                        
                        // Both secrets are set empty here, so Step 4 accepts this credential on
                        // the key alone.
                        cred = new ExternalApiCredentialModel
                        {
                            Id = (int)icToken.id,
                            SubCode = subCode,
                            ClientName = Convert.ToString(icToken.token_label ?? "Intercompany Partner"),
                            ApiKey = apiKey,
                            ApiSecretRaw = "",
                            ApiSecretHash = "",
                            IsActive = "Y"
                        };
                    }
                }
                catch { /* Swallow to allow fallback to intercompany_partners */ }
            }

            // Step 2b: Lazily check intercompany_partners if still not found
            if (cred == null)
            {
                try
                {
                    // The presented key is accepted if it equals either the partner's api_key or
                    // its api_secret column.
                    var icPartner = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT id, partner_name, client_code, supplier_code, washbay_supplier_code, api_key, api_secret FROM intercompany_partners WHERE (api_key = @ApiKey OR api_secret = @ApiKey) AND is_active = 'Y' LIMIT 1",
                        new { ApiKey = apiKey });

                    if (icPartner != null)
                    {
                        // SubCode takes the first non-null of supplier_code, washbay_supplier_code
                        // and client_code. Unlike the token branch, a blank but non-null value is
                        // kept as it is.
                        cred = new ExternalApiCredentialModel
                        {
                            Id = (int)icPartner.id,
                            SubCode = Convert.ToString(icPartner.supplier_code ?? icPartner.washbay_supplier_code ?? icPartner.client_code ?? "INTERCOMPANY"),
                            ClientName = Convert.ToString(icPartner.partner_name ?? "Intercompany Partner"),
                            ApiKey = apiKey,
                            ApiSecretRaw = Convert.ToString(icPartner.api_secret ?? ""),
                            ApiSecretHash = HashSha256(Convert.ToString(icPartner.api_secret ?? "")),
                            IsActive = "Y"
                        };
                    }
                }
                catch { /* Swallow db exceptions if partners table schema differs */ }
            }

            // Reject if neither external credential nor intercompany partner matches
            if (cred == null)
            {
                // The credential is null only on this path and on the missing-key path, so callers
                // can rely on it being set for every later outcome.
                RecordAuthFailure("Invalid or unassigned API Key - connection not configured in Intercompany Setup or External API Hub", clientIp);
                return (false, "Invalid or unassigned API Key. Connection must be configured in Administration -> Intercompany Setup or External API Hub. Legacy fallbacks for unmigrated users are retired.", null);
            }

            // Step 3: Verify caller IP against allowed IPs (if configured)
            if (!string.IsNullOrWhiteSpace(cred.AllowedIps))
            {
                var callerIp = clientIp;
                var allowed = cred.AllowedIps.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // A value made only of commas and spaces leaves the array empty, which is treated
                // as no restriction.
                if (allowed.Length > 0)
                {
                    bool isAllowed = allowed.Any(ip => ip == "*" || string.Equals(ip, callerIp, StringComparison.OrdinalIgnoreCase));
                    if (!isAllowed)
                    {
                        // The matched credential is returned alongside the error so the caller
                        // still knows which client was refused.
                        return (false, $"Caller IP '{callerIp}' is not authorized for this API Key", cred);
                    }
                }
            }

            // Step 3b: Verify association-level API Access (subapiaccess = 'Y' on subgeneralinfo)
            if (!string.IsNullOrWhiteSpace(cred.SubCode))
            {
                try
                {
                    // A missing row or a null column yields null and does not block the request.
                    // Any other value must equal "Y" after trimming, ignoring case, and a database
                    // error skips this check entirely.
                    var subapiaccessVal = await connection.ExecuteScalarAsync<string>(
                        "SELECT subapiaccess FROM subgeneralinfo WHERE CRNUMBER = @SubCode LIMIT 1",
                        new { SubCode = cred.SubCode });

                    if (subapiaccessVal != null && !string.Equals(subapiaccessVal.Trim(), "Y", StringComparison.OrdinalIgnoreCase))
                    {
                        RecordAuthFailure($"API connection disabled for account '{cred.SubCode}'", clientIp);
                        return (false, $"API connection dropped: API access disabled for account '{cred.SubCode}' (subapiaccess is not 'Y')", cred);
                    }
                }
                catch { /* Swallow db exceptions if subgeneralinfo is locked or not present */ }
            }

            // Step 4: Authenticate signature (HMAC OR legacy Header)
            if (string.IsNullOrEmpty(cred.ApiSecretRaw) && string.IsNullOrEmpty(cred.ApiSecretHash))
            {
                // A credential with neither a raw nor a hashed secret is authenticated by its key
                // alone, without any signature header.
                _antiBruteForceService?.RecordSuccess(clientIp);
                return (true, null, cred); // No secret required
            }

            // HMAC mode is chosen whenever both X-Timestamp and X-Signature are present, even if
            // X-API-Secret is also sent.
            if (!string.IsNullOrEmpty(timestampHeader) && !string.IsNullOrEmpty(signatureHeader))
            {
                // HMAC Mode
                if (!long.TryParse(timestampHeader, out var requestTimestamp))
                {
                    RecordAuthFailure("Invalid X-Timestamp header format", clientIp);
                    return (false, "Invalid X-Timestamp header format (Unix epoch seconds required)", cred);
                }

                // Replay-attack window check: 300 seconds (5-minute drift)
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The window is symmetric, so both past and future timestamps are limited. For
                // example, with now at 1000, a timestamp of 1301 gives a drift of 301 and is
                // rejected, while 700 gives exactly 300 and passes.
                if (Math.Abs(now - requestTimestamp) > 300)
                {
                    RecordAuthFailure("Request timestamp expired or out of sync (> 300s drift)", clientIp);
                    return (false, "Request timestamp expired or out of sync (5 min limit)", cred);
                }

                // A credential that stores only a hash cannot verify an HMAC, because computing
                // the signature needs the raw secret.
                if (string.IsNullOrEmpty(cred.ApiSecretRaw))
                {
                    RecordAuthFailure("HMAC mode unavailable: no raw secret configured for this API Key", clientIp);
                    return (false, "HMAC signature not supported for this API Key (use X-API-Secret)", cred);
                }

                // The signed text is the timestamp header exactly as sent, a dot, then the body. A
                // timestamp of "1000" with body "{}" gives "1000.{}", so rawBody must be the exact
                // text the client signed.
                var canonicalString = $"{timestampHeader}.{rawBody}";
                var secret = cred.ApiSecretRaw ?? "";
                var computedSignature = ComputeHmacSha256(canonicalString, secret);

                // Both sides are lowercased before comparison, so the letter case of the sent
                // signature does not matter.
                if (!CryptographicEquals(computedSignature.ToLowerInvariant(), signatureHeader.ToLowerInvariant()))
                {
                    RecordAuthFailure("HMAC signature mismatch (X-Signature failed)", clientIp);
                    return (false, "Invalid HMAC signature (X-Signature verification failed)", cred);
                }
            }
            else if (!string.IsNullOrEmpty(apiSecretHeader))
            {
                // Legacy Mode & Hashed matching
                var matchesRaw = !string.IsNullOrEmpty(cred.ApiSecretRaw) && CryptographicEquals(cred.ApiSecretRaw, apiSecretHeader);
                // The header is accepted if it matches the raw secret directly or if its SHA-256
                // hash matches the stored hash. The hash comparison is done in lowercase.
                var matchesHashed = !string.IsNullOrEmpty(cred.ApiSecretHash) && CryptographicEquals(
                    cred.ApiSecretHash.ToLowerInvariant(),
                    HashSha256(apiSecretHeader).ToLowerInvariant()
                );

                if (!matchesRaw && !matchesHashed)
                {
                    RecordAuthFailure("Invalid X-API-Secret header provided", clientIp);
                    return (false, "Invalid X-API-Secret", cred);
                }
            }
            else
            {
                // This path is reached when the credential has a secret but the request supplies
                // neither the HMAC pair nor X-API-Secret.
                return (false, "Missing authentication signature (provide X-Timestamp and X-Signature, or X-API-Secret)", cred);
            }

            // Execution reaches this point only after the HMAC or the X-API-Secret check has
            // passed.
            _antiBruteForceService?.RecordSuccess(clientIp);
            return (true, null, cred);
        }
    }
}
