using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Talnomex.Dashboard.Backend.Controllers;

// The hashing, signature and failure-recording helpers that AuthenticateExternalRequestAsync and
// GenerateCredentials call.
[BufferRequestBody]
public partial class ExternalOrdersController : ControllerBase
{
    // Lowercase hex SHA-256 of the UTF-8 text, as stored in external_api_credentials.api_secret_hash.
    private static string HashSha256(string input)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input ?? ""))).ToLowerInvariant();
    }

    // Lowercase hex HMAC-SHA256 of "timestamp.body" under the API secret, as the senders build X-Signature.
    private static string ComputeHmacSha256(string data, string secret)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(data))).ToLowerInvariant();
    }

    private static bool CryptographicEquals(string a, string b)
    {
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    }

    // Counts the failure against the caller's IP and tells AntiBruteForceMiddleware that the 401 is already recorded.
    private void RecordAuthFailure(string reason, string clientIp)
    {
        _antiBruteForceService?.RecordFailedAttempt(clientIp, reason, Request.Path.Value, Request.Headers["X-API-Key"].ToString());
        HttpContext.Items["AntiBruteForce_FailureRecorded"] = true;
    }
}

// The signed endpoints bind [FromBody] and then rewind Request.Body to read the raw text that
// X-Signature covers: the body is buffered before model binding so that rewind finds it.
public class BufferRequestBodyAttribute : Attribute, IResourceFilter
{
    public void OnResourceExecuting(ResourceExecutingContext context) => context.HttpContext.Request.EnableBuffering();

    public void OnResourceExecuted(ResourceExecutedContext context) { }
}
