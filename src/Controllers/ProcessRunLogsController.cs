/*
 * Exposes staff-only endpoints that report on background process runs and let a staff user start
 * one of those processes on demand. Every action first calls EnsureStaffAccess, which checks the
 * verified session and yields the user code that a manual run is attributed to. Summary and
 * history reads go to the run-log service, with the history filters bundled into one query object.
 * RunProcessNow normalises the route key and dispatches it to the matching service, passing
 * "MANUAL" as the trigger type in every case.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/process-logs")]
public class ProcessRunLogsController : ControllerBase
{
    /// <summary>
    /// Answers the summary and history reads, and is also passed into the TfnController built in
    /// RunProcessNow.
    /// </summary>
    private readonly IProcessRunLogService _processRunLogService;
    private readonly ISessionTokenService _sessionTokenService;
    /// <summary>
    /// Only used to construct the TfnController for the TFN pull; no action here opens a connection
    /// directly.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IDieselInvoicingService _dieselInvoicingService;
    private readonly IWashbayInvoicingService _washbayInvoicingService;
    private readonly IIntercompanyLoadService _intercompanyLoadService;
    /// <summary>
    /// Together with _dieselInvoicingService and _documentSequenceService, this is also a
    /// constructor argument for the TfnController built in RunProcessNow.
    /// </summary>
    private readonly ITfnService _tfnService;
    private readonly IFuelU2Service _fuelU2Service;
    private readonly IFuelProviderPullService _fuelProviderPullService;
    private readonly IDocumentSequenceService _documentSequenceService;

    public ProcessRunLogsController(
        IProcessRunLogService processRunLogService,
        ISessionTokenService sessionTokenService,
        DbConnectionFactory dbConnectionFactory,
        IDieselInvoicingService dieselInvoicingService,
        IWashbayInvoicingService washbayInvoicingService,
        IIntercompanyLoadService intercompanyLoadService,
        ITfnService tfnService,
        IFuelU2Service fuelU2Service,
        IFuelProviderPullService fuelProviderPullService,
        IDocumentSequenceService documentSequenceService)
    {
        _processRunLogService = processRunLogService;
        _sessionTokenService = sessionTokenService;
        _dbConnectionFactory = dbConnectionFactory;
        _dieselInvoicingService = dieselInvoicingService;
        _washbayInvoicingService = washbayInvoicingService;
        _intercompanyLoadService = intercompanyLoadService;
        _tfnService = tfnService;
        _fuelU2Service = fuelU2Service;
        _fuelProviderPullService = fuelProviderPullService;
        _documentSequenceService = documentSequenceService;
    }

    /// <summary>
    /// Returns null when the caller may proceed; otherwise it returns the 401 or 403 result, which
    /// the action returns unchanged. The out value starts as "MANUAL" and is replaced by a trimmed,
    /// upper-cased user code, so " ab12 " becomes "AB12".
    /// </summary>
    private IActionResult? EnsureStaffAccess(out string userCode)
    {
        userCode = "MANUAL";
        var claims = _sessionTokenService.GetVerifiedSession(HttpContext);
        if (claims == null)
        {
            return Unauthorized(new { message = "Authentication required." });
        }

        // The role comparison ignores case, so "Staff" and "STAFF" both pass. Any other role,
        // including a null or empty one, gets 403.
        if (!string.Equals(claims.Role, "staff", StringComparison.OrdinalIgnoreCase))
        {
            return StatusCode(403, new { message = "Staff access required to view or run background processes." });
        }

        // The session's user code takes priority. The X-User-Code header is read only when that
        // claim is null, empty or whitespace, and a blank header leaves "MANUAL" in place.
        if (!string.IsNullOrWhiteSpace(claims.UserCode))
        {
            userCode = claims.UserCode.Trim().ToUpperInvariant();
        }
        else if (Request.Headers.TryGetValue("X-User-Code", out var headerUser) && !string.IsNullOrWhiteSpace(headerUser))
        {
            userCode = headerUser.ToString().Trim().ToUpperInvariant();
        }

        return null;
    }

    [HttpGet("summary")]
    public async Task<IActionResult> GetSummary()
    {
        // The user code is discarded because this read passes nothing user-specific to the
        // service.
        var authFailure = EnsureStaffAccess(out _);
        if (authFailure != null)
        {
            return authFailure;
        }

        var result = await _processRunLogService.GetSummaryAsync();
        return Ok(result);
    }

    [HttpGet("history")]
    public async Task<IActionResult> GetHistory(
        [FromQuery] string? processKey = null,
        [FromQuery] string? status = null,
        [FromQuery] string? triggerType = null,
        [FromQuery] string? search = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        var authFailure = EnsureStaffAccess(out _);
        if (authFailure != null)
        {
            return authFailure;
        }

        // Filters pass through unchanged. page and pageSize default to 1 and 50 and are not
        // range-checked here, so any clamping is left to GetHistoryAsync.
        var result = await _processRunLogService.GetHistoryAsync(new ProcessRunHistoryQuery
        {
            ProcessKey = processKey,
            Status = status,
            TriggerType = triggerType,
            Search = search,
            StartDate = startDate,
            EndDate = endDate,
            Page = page,
            PageSize = pageSize
        });

        return Ok(result);
    }

    [HttpPost("{processKey}/run")]
    public async Task<IActionResult> RunProcessNow(string processKey)
    {
        var authFailure = EnsureStaffAccess(out var userCode);
        if (authFailure != null)
        {
            return authFailure;
        }

        // The null-safe, trimmed, upper-cased key makes matching case-insensitive, so
        // "tfn_invoice_pull" dispatches to the TFN case.
        var normalizedKey = (processKey ?? string.Empty).Trim().ToUpperInvariant();

        switch (normalizedKey)
        {
            // The diesel and washbay results are reshaped into a fixed four-field object, while
            // every later case returns its service result as is.
            case "TALNOMEX_DIESEL_PULL":
            {
                var dieselResult = await _dieselInvoicingService.SyncAllPendingIntercompanyOrdersFromSupplierAsync(triggerType: "MANUAL", triggeredBy: userCode);
                return Ok(new
                {
                    success = dieselResult.Success,
                    processedCount = dieselResult.ProcessedCount,
                    invoicesGenerated = dieselResult.GeneratedInvoiceNumbers,
                    message = dieselResult.Message
                });
            }

            case "TALNOMEX_WASHBAY_PULL":
            {
                var washbayResult = await _washbayInvoicingService.SyncAllPendingIntercompanyWashbayOrdersFromSupplierAsync(triggerType: "MANUAL", triggeredBy: userCode);
                return Ok(new
                {
                    success = washbayResult.Success,
                    processedCount = washbayResult.ProcessedCount,
                    invoicesGenerated = washbayResult.GeneratedInvoiceNumbers,
                    message = washbayResult.Message
                });
            }

            case "TALNOMEX_LOAD_PUSH":
            {
                // From here on the request-aborted token is passed, so a client disconnect can
                // cancel these runs; the diesel and washbay calls above receive no token.
                var loadResult = await _intercompanyLoadService.SyncPendingClientLoadInvoicesAsync("MANUAL", userCode, HttpContext.RequestAborted);
                return Ok(loadResult);
            }

            case "TFN_INVOICE_PULL":
            {
                // The full configured pull is a method of TfnController, so one is constructed
                // here from this controller's injected dependencies. Because it is created with
                // new and not by MVC, it has no controller context of its own.
                var controller = new TfnController(_dbConnectionFactory, _tfnService, _dieselInvoicingService, _documentSequenceService, _processRunLogService);
                var tfnResult = await controller.ExecuteFullConfiguredPullAsync("MANUAL", userCode, HttpContext.RequestAborted);
                return Ok(tfnResult);
            }

            case "FUELU2_INVOICE_PULL":
            {
                var result = await _fuelU2Service.PullAndFinalizeOrdersAsync("MANUAL", userCode, HttpContext.RequestAborted);
                return Ok(result);
            }

            // These seven keys share one provider-pull service, which receives the normalised key
            // to choose the provider. A new provider key needs its own case label here before it
            // can be run.
            case "TUNGSTEN_INVOICE_PULL":
            case "DEPOTFLOW_INVOICE_PULL":
            case "BBSOFT_INVOICE_PULL":
            case "FMS_INVOICE_PULL":
            case "RPS_INVOICE_PULL":
            case "MELNEZO_INVOICE_PULL":
            case "TFFL_INVOICE_PULL":
            {
                var result = await _fuelProviderPullService.PullByProcessKeyAsync(normalizedKey, "MANUAL", userCode, HttpContext.RequestAborted);
                return Ok(result);
            }

            default:
                // The message echoes the key exactly as sent, not the normalised form.
                return BadRequest(new { success = false, message = $"Unknown process key '{processKey}'." });
        }
    }
}
