/*
 * Holds the database connection factory and services injected for the controller's other partial
 * parts, routed under api/[controller], and resolves which user name to record for a call. The run
 * log service may be null, so any use must check it first.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
public partial class TfnController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly ITfnService _tfnService;
    private readonly IDieselInvoicingService _dieselInvoicingService;
    private readonly IDocumentSequenceService _documentSequenceService;
    private readonly IProcessRunLogService? _processRunLogService;

    public TfnController(
        DbConnectionFactory dbConnectionFactory,
        ITfnService tfnService,
        IDieselInvoicingService dieselInvoicingService,
        IDocumentSequenceService documentSequenceService,
        IProcessRunLogService? processRunLogService = null)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _tfnService = tfnService;
        _dieselInvoicingService = dieselInvoicingService;
        _documentSequenceService = documentSequenceService;
        _processRunLogService = processRunLogService;
    }

    /// <summary>
    /// Precedence is the explicit argument, then X-User-Code, then X-User-Name, then "MANUAL"; a
    /// header value " ab12 " becomes "AB12".
    /// </summary>
    private string ResolveCallerUser(string? explicitUser = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitUser))
        {
            return explicitUser.Trim();
        }

        // Skips header lookup when there is no current HTTP request, where HttpContext is null.
        if (HttpContext != null && Request != null)
        {
            if (Request.Headers.TryGetValue("X-User-Code", out var userCode) && !string.IsNullOrWhiteSpace(userCode))
            {
                // Only codes are uppercased, so the same code always records alike whatever its
                // case; names keep their case.
                return userCode.ToString().Trim().ToUpperInvariant();
            }

            if (Request.Headers.TryGetValue("X-User-Name", out var userName) && !string.IsNullOrWhiteSpace(userName))
            {
                return userName.ToString().Trim();
            }
        }

        return "MANUAL";
    }
}
