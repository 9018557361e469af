/*
 * Lets a signed-in staff user start a manual invoice pull for a provider named in the URL. The
 * request is checked for a verified session and then for the staff role. A caller label is worked
 * out, and the work is handed to the pull service, whose result is sent back as the response body.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/fuel-pulls")]
public class FuelProviderPullsController : ControllerBase
{
    private readonly IFuelProviderPullService _fuelProviderPullService;
    private readonly ISessionTokenService _sessionTokenService;

    public FuelProviderPullsController(
        IFuelProviderPullService fuelProviderPullService,
        ISessionTokenService sessionTokenService)
    {
        _fuelProviderPullService = fuelProviderPullService;
        _sessionTokenService = sessionTokenService;
    }

    [HttpPost("{provider}/pull-invoices")]
    public async Task<IActionResult> PullInvoices(string provider)
    {
        // Authentication is checked before the role, so a missing session yields 401 and a
        // non-staff session yields 403.
        var session = _sessionTokenService.GetVerifiedSession(HttpContext);
        if (session is null)
        {
            return Unauthorized(new { success = false, message = "Authentication required." });
        }

        // The comparison ignores case, so "Staff" or "STAFF" also pass.
        if (!string.Equals(session.Role, "staff", StringComparison.OrdinalIgnoreCase))
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { success = false, message = "Staff access required." });
        }

        // A user code of " ab12 " becomes "AB12". A blank or whitespace-only code falls back to
        // "MANUAL".
        var invokedBy = !string.IsNullOrWhiteSpace(session.UserCode)
            ? session.UserCode.Trim().ToUpperInvariant()
            : "MANUAL";

        // The process key is always "MANUAL" for this endpoint. RequestAborted passes the client's
        // disconnect on to the service as cancellation.
        var result = await _fuelProviderPullService.PullByProcessKeyAsync(
            provider,
            "MANUAL",
            invokedBy,
            HttpContext.RequestAborted);

        // The service result is returned with status 200 whatever it contains.
        return Ok(result);
    }
}
