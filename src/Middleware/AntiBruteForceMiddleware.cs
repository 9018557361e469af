/*
 * Turns away banned client addresses before the rest of the pipeline runs, and reports
 * unauthenticated attempts on selected API routes afterwards. InvokeAsync first resolves the
 * client address with ExtractClientIp, which reads forwarding headers only when the direct peer is
 * missing, loopback or a private IPv4 address. A banned address gets a 429 JSON reply and the
 * request stops there. Otherwise the address is stored in HttpContext.Items and the request
 * continues. When the response comes back as 401 on one of the listed paths, and no controller has
 * marked the failure as recorded, the service is told about a failed attempt.
 */
using System.Net;
using Microsoft.Extensions.Primitives;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Middleware;

public class AntiBruteForceMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<AntiBruteForceMiddleware> _logger;

    public AntiBruteForceMiddleware(RequestDelegate next, ILogger<AntiBruteForceMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    /// <summary>
    /// The service is a method parameter, so it is resolved from the request's services on each
    /// call rather than held by the middleware.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, IAntiBruteForceService antiBruteForceService)
    {
        var clientIp = ExtractClientIp(context);

        // 1. Check active ban status BEFORE processing request
        if (antiBruteForceService.IsIpBanned(clientIp, out var banInfo) && banInfo != null)
        {
            // Both ban time fields feed the reply: remaining seconds go to Retry-After and the
            // body, and the ban end goes to X-RateLimit-Reset as Unix seconds.
            var remainingSeconds = banInfo.RemainingSeconds;
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            context.Response.ContentType = "application/json";
            context.Response.Headers["Retry-After"] = remainingSeconds.ToString();
            context.Response.Headers["X-Anti-Brute-Force"] = "BLOCKED";
            context.Response.Headers["X-RateLimit-Reset"] = banInfo.BannedUntil.ToUnixTimeSeconds().ToString();
            context.Response.Headers["X-Blocked-Reason"] = "Automated key scanning or brute-force pattern detected";

            var errorResponse = new
            {
                success = false,
                status = "BLOCKED",
                errorCode = "BRUTE_FORCE_BLOCKED",
                message = "Access temporarily restricted by Anti-Brute Force Protection. Excessive failed authentication attempts or automated key scanning detected from this IP address.",
                ipAddress = clientIp,
                retryAfterSeconds = remainingSeconds,
                bannedUntil = banInfo.BannedUntil,
                reason = banInfo.Reason
            };

            await context.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(errorResponse));
            return;
        }

        // 2. Inject client IP into HttpContext.Items for controllers to access
        context.Items["ClientIpAddress"] = clientIp;

        // 3. Pass request down pipeline
        await _next(context);

        // 4. Post-request analysis: catch 401 Unauthorized responses on critical API routes
        if (context.Response.StatusCode == StatusCodes.Status401Unauthorized)
        {
            // A null path becomes an empty string, which matches none of the route fragments.
            // Matching is a case-insensitive substring test, so a path such as
            // /API/Auth/Login/extra also counts.
            var path = context.Request.Path.Value ?? "";
            bool isCriticalApiRoute = path.Contains("/api/v1/external-orders", StringComparison.OrdinalIgnoreCase) ||
                                     path.Contains("/api/external-orders", StringComparison.OrdinalIgnoreCase) ||
                                     path.Contains("/api/intercompany", StringComparison.OrdinalIgnoreCase) ||
                                     path.Contains("/api/auth/login", StringComparison.OrdinalIgnoreCase);

            // A controller that has already reported this failure sets this item, which keeps one
            // request from being counted twice.
            var controllerRecorded = context.Items.ContainsKey("AntiBruteForce_FailureRecorded");

            if (isCriticalApiRoute && !controllerRecorded)
            {
                // Unauthorized probe/scanner attempt detected at middleware level
                string apiKeyHeader = context.Request.Headers["X-API-Key"].ToString();
                if (string.IsNullOrEmpty(apiKeyHeader))
                {
                    var authHead = context.Request.Headers["Authorization"].ToString();
                    if (authHead.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                    {
                        // Seven is the length of "Bearer "; the trimmed remainder is passed on as
                        // the key, and an empty string is passed when neither header is present.
                        apiKeyHeader = authHead.Substring(7).Trim();
                    }
                }

                antiBruteForceService.RecordFailedAttempt(
                    clientIp,
                    "Unauthorized scanner probe / missing or invalid credentials (HTTP 401)",
                    path,
                    apiKeyHeader);
            }
        }
    }

    /// <summary>
    /// When the peer is missing, loopback or a private IPv4 address, the last X-Forwarded-For entry
    /// is used first, then CF-Connecting-IP, then X-Real-IP; for "client, proxy" the result is
    /// "proxy". Any other peer is reported as itself, and the loopback literal is returned only
    /// when there is no peer address and no usable header.
    /// </summary>
    private static string ExtractClientIp(HttpContext context)
    {
        var remoteIp = context.Connection.RemoteIpAddress;

        // Proxy security model
        bool isFromTrustedProxy = remoteIp == null || IsLoopbackOrPrivateIp(remoteIp);

        if (isFromTrustedProxy)
        {
            if (context.Request.Headers.TryGetValue("X-Forwarded-For", out StringValues forwardedFor) && !string.IsNullOrEmpty(forwardedFor))
            {
                var ipList = forwardedFor.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (ipList.Length > 0 && !string.IsNullOrWhiteSpace(ipList[^1]))
                {
                    return ipList[^1].Trim();
                }
            }

            if (context.Request.Headers.TryGetValue("CF-Connecting-IP", out StringValues cfIp) && !string.IsNullOrWhiteSpace(cfIp))
            {
                return cfIp.ToString().Trim();
            }

            if (context.Request.Headers.TryGetValue("X-Real-IP", out StringValues realIp) && !string.IsNullOrWhiteSpace(realIp))
            {
                return realIp.ToString().Trim();
            }
        }

        return remoteIp?.ToString() ?? "127.0.0.1";
    }

    /// <summary>
    /// Counts the IPv4 ranges 10/8, 172.16/12, 192.168/16 and 127/8 after unwrapping IPv4-mapped
    /// IPv6 addresses; any other IPv6 address returns false unless it is loopback.
    /// </summary>
    private static bool IsLoopbackOrPrivateIp(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip)) return true;

        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var bytes = ip.GetAddressBytes();
            return (bytes[0] == 10) ||
                   (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
                   (bytes[0] == 192 && bytes[1] == 168) ||
                   (bytes[0] == 127);
        }

        return false;
    }
}
