/*
 * Decides whether the verified session on the current request may act on a given subcontractor
 * code. A staff role passes for any non-blank code. A subcontractor role passes when its own code
 * matches, or when its e-mail's access row owns a company row with that code. Everything else is
 * refused, including a missing session. The session comes from HttpContext, so the check only
 * works inside a request, and it runs on the caller's connection.
 */
using System.Security.Cryptography;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

// =========================================================================
// SUBCONTRACTOR PORTAL ENDPOINTS
// =========================================================================

[ApiController]
[Route("api/subcontractor")]
public partial class SubcontractorPortalController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly ICompanySuspensionService _companySuspensionService;
    private readonly ISessionTokenService _sessionTokenService;
    private readonly IGeminiDocumentExtractionService _geminiService;
    private readonly IWebHostEnvironment _env;
    private readonly IConfiguration _configuration;

    /// <summary>
    /// 15 × 1024 × 1024 = 15,728,640 bytes; the L suffix keeps the product in long arithmetic.
    /// </summary>
    private const long MaxUploadBytes = 15L * 1024 * 1024;

    public SubcontractorPortalController(
        DbConnectionFactory dbConnectionFactory,
        ICompanySuspensionService companySuspensionService,
        ISessionTokenService sessionTokenService,
        IGeminiDocumentExtractionService geminiService,
        IWebHostEnvironment env,
        IConfiguration configuration)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _companySuspensionService = companySuspensionService;
        _sessionTokenService = sessionTokenService;
        _geminiService = geminiService;
        _env = env;
        _configuration = configuration;
    }

    /// <summary>
    /// Verifies the session on the request may act for the sub-code the caller is
    /// claiming. Accepts both:
    ///   (a) Subcontractor session whose sub-code matches, or whose e-mail account
    ///       owns a company with that sub-code, and
    ///   (b) Staff session — allowed to operate cross-sub for management.
    /// </summary>
    private async Task<bool> IsAuthorizedForSubCodeAsync(System.Data.IDbConnection connection, string subCode)
    {
        // A blank code is refused before the session is read, so even staff cannot pass with it.
        if (string.IsNullOrWhiteSpace(subCode)) return false;
        var session = _sessionTokenService.GetVerifiedSession(HttpContext);
        if (session == null) return false;

        // Staff sessions get cross-sub access for management UIs.
        if (string.Equals(session.Role, "staff", StringComparison.OrdinalIgnoreCase))
            return true;

        // Roles other than staff or subcontractor, compared ignoring case, are denied.
        if (!string.Equals(session.Role, "subcontractor", StringComparison.OrdinalIgnoreCase))
            return false;

        var requested = subCode.Trim();
        // Both sides are trimmed and case is ignored, so a session code " ab1 " grants a request
        // for "AB1".
        if (!string.IsNullOrWhiteSpace(session.SubCode)
            && string.Equals(session.SubCode.Trim(), requested, StringComparison.OrdinalIgnoreCase))
            return true;

        // Without an e-mail the ownership lookup cannot run, so access is denied.
        if (string.IsNullOrWhiteSpace(session.Email))
            return false;

        // The e-mails are trimmed and lower-cased on both sides, but the company code is only
        // trimmed, so whether its case matters depends on the database collation.
        var n = await connection.ExecuteScalarAsync<int>(
            @"
                SELECT COUNT(*)
                FROM subscompany c
                INNER JOIN subsaccess a ON a.autono = c.subsaccessno
                WHERE LOWER(TRIM(a.emailaddress)) = LOWER(TRIM(@Email))
                  AND TRIM(c.subscode) = @SubCode",
            new { Email = session.Email.Trim(), SubCode = requested });

        // Any count above zero grants access, including several companies sharing the code.
        return n > 0;
    }
}
