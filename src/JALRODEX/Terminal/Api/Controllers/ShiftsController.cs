/*
 * Exposes the shift lifecycle over HTTP: listing and logging in shift users, reading the current
 * shift and its reconciliation, opening and closing a shift, reprinting a cash-up, reading tanks
 * and pumps, and logging fuel intake. Most actions give the sync service a pair of delegates, one
 * calling the cloud repository and one calling the local SQLite repository, so either store can
 * serve the same request. Tank and pump reads and fuel-intake logging call the cloud repository
 * alone, with no local delegate. Every action turns a thrown exception into a 400 that carries the
 * exception message. Login is the exception: an InvalidOperationException there becomes a 401.
 */
using Microsoft.AspNetCore.Mvc;
using JALRODEX.Terminal.Core.Models;
using JALRODEX.Terminal.Data;
using JALRODEX.Terminal.Forecourt;

namespace JALRODEX.Terminal.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class ShiftsController : ControllerBase
{
    /// <summary>
    /// All three dependencies come from dependency injection, and the controller keeps no state of
    /// its own between requests.
    /// </summary>
    private readonly CloudRepository _cloudRepo;
    private readonly LocalSqliteRepository _localRepo;
    private readonly LocalSyncHostedService _syncService;

    public ShiftsController(CloudRepository cloudRepo, LocalSqliteRepository localRepo, LocalSyncHostedService syncService)
    {
        _cloudRepo = cloudRepo;
        _localRepo = localRepo;
        _syncService = syncService;
    }

    [HttpGet("users")]
    public async Task<ActionResult<List<ShiftWorkEmailUserLookup>>> GetShiftUsers()
    {
        try
        {
            // The lambdas defer both repository calls, so neither call runs until the sync service
            // invokes it.
            var users = await _syncService.ExecuteWithOfflineFallbackAsync(
                () => _cloudRepo.GetWorkEmailUsersAsync(),
                () => _localRepo.GetWorkEmailUsersOfflineAsync()
            );
            return Ok(users);
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpPost("login")]
    public async Task<ActionResult<ShiftUserAuthResult>> LoginShiftUser([FromBody] ShiftUserLoginRequest request)
    {
        try
        {
            // The credentials go unchanged to whichever repository runs. The catch order below
            // matters: InvalidOperationException is caught first so it maps to 401, and any other
            // exception falls through to the generic 400.
            var auth = await _syncService.ExecuteWithOfflineFallbackAsync(
                () => _cloudRepo.AuthenticateWorkEmailUserAsync(request.UserIdentifier, request.Password),
                () => _localRepo.AuthenticateWorkEmailUserOfflineAsync(request.UserIdentifier, request.Password)
            );
            return Ok(auth);
        }
        catch (InvalidOperationException ex)
        {
            return Unauthorized(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpGet("current")]
    public async Task<ActionResult<ShiftRecord?>> GetCurrentShift()
    {
        try
        {
            // Reads from the cloud, falling back to the local SQLite store when offline
            var shift = await _syncService.ExecuteWithOfflineFallbackAsync(
                () => _cloudRepo.GetCurrentShiftAsync(),
                () => _localRepo.GetCurrentShiftOfflineAsync()
            );
            // When the repository returns null, the default output formatters write Ok(null) as
            // 204 No Content rather than as a 200 JSON body, so clients must handle an empty
            // response.
            return Ok(shift);
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpPost("open")]
    public async Task<ActionResult<ShiftRecord>> OpenShift([FromBody] OpenShiftRequest request)
    {
        try
        {
            // Both paths receive the same request object and the same true flag, so whatever that
            // flag selects applies equally online and offline.
            var shift = await _syncService.ExecuteWithOfflineFallbackAsync(
                () => _cloudRepo.OpenShiftAsync(request, true),
                () => _localRepo.OpenShiftOfflineAsync(request, true)
            );
            return Ok(shift);
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpGet("reconciliation")]
    public async Task<ActionResult<ShiftReconciliation?>> GetReconciliation()
    {
        try
        {
            var reconciliation = await _syncService.ExecuteWithOfflineFallbackAsync(
                () => _cloudRepo.GetShiftReconciliationAsync(),
                () => _localRepo.GetShiftReconciliationOfflineAsync()
            );
            return Ok(reconciliation);
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpGet("tanks-and-pumps")]
    public async Task<ActionResult<DepotTanksAndPumpsResponse>> GetTanksAndPumps()
    {
        try
        {
            // Queries live fuel tank inventories and mapped pump dispenser nozzles
            var institutions = await _cloudRepo.GetDepotTanksAndPumpsAsync();
            // Unlike the fallback actions, a cloud failure here has no local alternative and goes
            // straight to the 400 handler.
            return Ok(institutions);
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpPost("close")]
    public async Task<ActionResult<ShiftReconciliation>> CloseShift([FromBody] CloseShiftRequest request)
    {
        try
        {
            var reconciliation = await _syncService.ExecuteWithOfflineFallbackAsync(
                () => _cloudRepo.CloseShiftAsync(request, true),
                () => _localRepo.CloseShiftOfflineAsync(request, true)
            );
            return Ok(reconciliation);
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpPost("reprint-cashup")]
    public async Task<ActionResult<ShiftReconciliation>> ReprintCashup([FromBody] ReprintCashupRequest request)
    {
        try
        {
            // Only the shift number from the body is used to pick the cash-up to reprint.
            var rec = await _syncService.ExecuteWithOfflineFallbackAsync(
                () => _cloudRepo.ReprintShiftCashUpAsync(request.ShiftNumber),
                () => _localRepo.ReprintShiftCashUpOfflineAsync(request.ShiftNumber)
            );
            return Ok(rec);
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpPost("fuel-intake")]
    public async Task<ActionResult<object>> LogFuelDeliveryIntake([FromBody] FuelIntakeRequest request)
    {
        try
        {
            // Intake is logged in the cloud only. The result is typed as object, so its JSON shape
            // is whatever the repository returns.
            var result = await _cloudRepo.LogFuelDeliveryIntakeAsync(request);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }
}
