namespace Talnomex.Dashboard.Backend.Services;

/// <summary>Creates and validates portal session tokens.</summary>
public interface ISessionTokenService
{
    /// <summary>
    /// A null lifetime leaves the token lifetime to the implementation; read-only staff tokens are
    /// marked at creation.
    /// </summary>
    string CreateStaffToken(string userCode, string email, string companyDb, bool isReadOnly = false, TimeSpan? lifetime = null, IEnumerable<string>? roles = null);
    string CreateSubcontractorToken(string subCode, string email, string companyDb, TimeSpan? lifetime = null);
    /// <summary>
    /// A client token may cover several debtor codes at once.
    /// </summary>
    string CreateClientToken(string email, IEnumerable<string> debCodes, string companyDb, TimeSpan? lifetime = null);
    /// <summary>
    /// Accepts a null token, so callers can pass a missing header straight through.
    /// </summary>
    SessionClaims ValidateToken(string? token);

    /// <summary>
    /// Returns the verified session for the currently-executing request.
    /// </summary>
    SessionClaims GetVerifiedSession(Microsoft.AspNetCore.Http.HttpContext httpContext);
}
