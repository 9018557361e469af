/*
 * Issues and checks compact signed session tokens for three kinds of caller: staff, subcontractors
 * and clients. Each Create method fills a SessionClaims object. SignClaims then serializes it to
 * JSON, base64url-encodes it and appends an HMAC-SHA256 signature as "payload.signature".
 * ValidateToken reverses this: it recomputes the signature over the payload text, compares it in
 * fixed time, then decodes the claims and rejects expired ones. GetVerifiedSession finds a token
 * in the request and caches the verified claims in HttpContext.Items, so later calls in the same
 * request skip validation. Every step uses the signing key fixed at construction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>Claims embedded in Talnomex session tokens (HMAC signed, time-limited).</summary>
public class SessionClaims
{
    public bool IsReadOnly { get; set; }

    public string UserCode { get; set; } = string.Empty;

    public string Role { get; set; } = "staff";

    /// <summary>Staff: the role_access screens of the role, carried as further roles.</summary>
    public List<string> Roles { get; set; } = new();

    public string Email { get; set; } = string.Empty;

    public string CompanyDb { get; set; } = string.Empty;

    /// <summary>Client view: allowed doc/debtor codes (signed, not query-controllable).</summary>
    public List<string> DebCodes { get; set; } = new();

    /// <summary>Subcontractor: Sub_code claim.</summary>
    public string SubCode { get; set; } = string.Empty;

    /// <summary>
    /// Unix seconds in UTC. ValidateToken rejects only when Exp is less than now, so a token is
    /// still accepted during the second equal to Exp.
    /// </summary>
    public long Exp { get; set; }
}

public class SessionTokenService : ISessionTokenService
{
    /// <summary>
    /// Key under which GetVerifiedSession stores verified claims in HttpContext.Items for the rest
    /// of the request.
    /// </summary>
    public const string HttpContextSessionKey = "VerifiedSessionClaims";
    private readonly byte[] _signingKey;

    public SessionTokenService(IConfiguration configuration)
    {
        // The key comes from the first available source: configuration, then the environment
        // variable, then the persisted file, then a fresh random key. A configured string is used
        // as its UTF-8 bytes with no length check.
        var configured = configuration["Security:TokenSigningKey"]
                         ?? Environment.GetEnvironmentVariable("TALNOMEX_TOKEN_SIGNING_KEY")
                         ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            _signingKey = Encoding.UTF8.GetBytes(configured);
            return;
        }

        try
        {
            var appDataDir = Path.Combine(AppContext.BaseDirectory, "App_Data");
            Directory.CreateDirectory(appDataDir);
            var keyPath = Path.Combine(appDataDir, "token_signing.key");
            if (File.Exists(keyPath))
            {
                // The file holds a base64 key. One shorter than 32 bytes is replaced by a newly
                // generated key. Invalid base64 throws here and falls to the catch, which leaves a
                // key that is never written to disk.
                var persisted = Convert.FromBase64String(File.ReadAllText(keyPath).Trim());
                if (persisted.Length >= 32)
                {
                    _signingKey = persisted;
                    return;
                }
            }

            var generated = RandomNumberGenerator.GetBytes(32);
            File.WriteAllText(keyPath, Convert.ToBase64String(generated));
            _signingKey = generated;
        }
        catch
        {
            // This key lives only as long as this instance, so tokens it signs fail validation
            // after a restart.
            _signingKey = RandomNumberGenerator.GetBytes(32);
        }
    }

    public string CreateStaffToken(string userCode, string email, string companyDb, bool isReadOnly = false, TimeSpan? lifetime = null, IEnumerable<string>? roles = null)
    {
        // Only staff UserCode is upper-cased; subcontractor and client codes keep their case.
        // Roles are copied as given, without trimming or de-duplication.
        var claims = new SessionClaims
        {
            Role = "staff",
            UserCode = (userCode ?? string.Empty).Trim().ToUpperInvariant(),
            Email = (email ?? string.Empty).Trim(),
            CompanyDb = (companyDb ?? string.Empty).Trim(),
            IsReadOnly = isReadOnly,
            Roles = roles?.ToList() ?? new(),
            Exp = DateTimeOffset.UtcNow.Add(lifetime ?? TimeSpan.FromHours(24)).ToUnixTimeSeconds()
        };

        return SignClaims(claims);
    }

    public string CreateSubcontractorToken(string subCode, string email, string companyDb, TimeSpan? lifetime = null)
    {
        var claims = new SessionClaims
        {
            Role = "subcontractor",
            UserCode = (subCode ?? string.Empty).Trim(),
            SubCode = (subCode ?? string.Empty).Trim(),
            Email = (email ?? string.Empty).Trim(),
            CompanyDb = (companyDb ?? string.Empty).Trim(),
            Exp = DateTimeOffset.UtcNow.Add(lifetime ?? TimeSpan.FromHours(24)).ToUnixTimeSeconds()
        };

        return SignClaims(claims);
    }

    public string CreateClientToken(
        string email,
        IEnumerable<string> debCodes,
        string companyDb,
        TimeSpan? lifetime = null)
    {
        // Blank codes are dropped and the rest trimmed, then de-duplicated case-insensitively,
        // keeping the first spelling: [" A1", "a1", ""] becomes ["A1"].
        var allowed = (debCodes ?? Array.Empty<string>())
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var claims = new SessionClaims
        {
            Role = "client",
            UserCode = (email ?? string.Empty).Trim(),
            Email = (email ?? string.Empty).Trim(),
            DebCodes = allowed,
            CompanyDb = (companyDb ?? string.Empty).Trim(),
            Exp = DateTimeOffset.UtcNow.Add(lifetime ?? TimeSpan.FromHours(24)).ToUnixTimeSeconds()
        };

        return SignClaims(claims);
    }

    public SessionClaims? ValidateToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        var raw = token.Trim();
        // Strips a "Bearer " prefix in any case, so a raw Authorization header value validates the
        // same as a bare token.
        if (raw.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            raw = raw.Substring(7).Trim();

        var dot = raw.IndexOf('.');
        // Splits at the first dot. A dot at the start or end leaves an empty part, so "abc."
        // returns null.
        if (dot <= 0 || dot >= raw.Length - 1)
            return null;

        var payloadB64 = raw.Substring(0, dot);
        var signatureB64 = raw.Substring(dot + 1);

        // The signature is checked before the payload is decoded, so unsigned JSON never reaches
        // the deserializer. FixedTimeEquals returns false when the lengths differ.
        var expectedSignature = ComputeSignature(payloadB64);
        var signatureBytes = Encoding.UTF8.GetBytes(signatureB64);
        var expectedBytes = Encoding.UTF8.GetBytes(expectedSignature);

        if (!CryptographicOperations.FixedTimeEquals(signatureBytes, expectedBytes))
            return null;

        try
        {
            // Malformed base64 or JSON throws and is turned into null by the catch below.
            var payloadJson = Base64UrlDecode(payloadB64);
            var claims = JsonSerializer.Deserialize<SessionClaims>(payloadJson);
            if (claims == null)
                return null;

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (claims.Exp < now)
                return null;

            return claims;
        }
        catch
        {
            return null;
        }
    }

    public SessionClaims? GetVerifiedSession(HttpContext? httpContext)
    {
        if (httpContext == null)
            return null;

        // Only successful validations are cached, so a request without a valid token re-reads
        // headers on each call.
        if (httpContext.Items.TryGetValue(HttpContextSessionKey, out var cached)
            && cached is SessionClaims existing)
        {
            return existing;
        }

        // Token lookup order: Authorization, X-Session-Token, X-Auth-Token, then the "token" and
        // "sessionToken" query parameters; the first non-blank value wins.
        var token = httpContext.Request.Headers["Authorization"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(token))
            token = httpContext.Request.Headers["X-Session-Token"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(token))
            token = httpContext.Request.Headers["X-Auth-Token"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(token) && httpContext.Request.Query.TryGetValue("token", out var qt))
            token = qt.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(token) && httpContext.Request.Query.TryGetValue("sessionToken", out var qs))
            token = qs.FirstOrDefault();

        var claims = ValidateToken(token);
        if (claims != null)
            httpContext.Items[HttpContextSessionKey] = claims;

        return claims;
    }

    private string SignClaims(SessionClaims claims)
    {
        var payloadJson = JsonSerializer.SerializeToUtf8Bytes(claims);
        var payloadB64 = Base64UrlEncode(payloadJson);
        var signatureB64 = ComputeSignature(payloadB64);
        // The signature is computed over the encoded payload text, not the raw JSON, which lets
        // ValidateToken verify before decoding.
        return $"{payloadB64}.{signatureB64}";
    }

    private string ComputeSignature(string payloadB64)
    {
        // A new HMAC instance is created and disposed on each call.
        using var hmac = new HMACSHA256(_signingKey);
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payloadB64));
        return Base64UrlEncode(hash);
    }

    private static string Base64UrlEncode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static byte[] Base64UrlDecode(string input)
    {
        var normalized = input.Replace('-', '+').Replace('_', '/');
        // Restores the padding that Base64UrlEncode trimmed. A 32-byte hash encodes to 44
        // characters ending in one "=", is trimmed to 43, and 43 % 4 == 3 adds "=" back. A
        // remainder of 1 is left for FromBase64String to reject.
        switch (normalized.Length % 4)
        {
            case 2:
                normalized += "==";
                break;
            case 3:
                normalized += "=";
                break;
        }

        return Convert.FromBase64String(normalized);
    }
}
