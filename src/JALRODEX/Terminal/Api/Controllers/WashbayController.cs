/*
 * Serves the washbay terminal over HTTP: lookups, vehicle and order searches, authorizing,
 * advancing, cancelling and completing wash jobs, listing and reprinting slips, depot payments and
 * breakdown logs. Most actions pass one cloud-repository delegate and one local-SQLite delegate to
 * the sync service's ExecuteWithOfflineFallbackAsync, so each request has both a cloud and a local
 * path. Writes for a job with a negative order number, or made while the sync service reports
 * offline, skip the cloud and go straight to the local store. Queue and completed-slip reads merge
 * local-only records into the cloud results. The depot code that scopes tariffs, depot settings
 * and payments comes from the injected cloud settings.
 */
using Microsoft.AspNetCore.Mvc;
using JALRODEX.Terminal.Core.Models;
using JALRODEX.Terminal.Data;
using JALRODEX.Terminal.Forecourt;

namespace JALRODEX.Terminal.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class WashbayController : ControllerBase
{
    private readonly CloudRepository _cloudRepo;
    private readonly LocalSqliteRepository _localRepo;
    /// <summary>
    /// Shared by nearly every action: it supplies the online/offline wrapper and the IsOnline flag
    /// that routes writes and marks lookup responses.
    /// </summary>
    private readonly LocalSyncHostedService _syncService;
    private readonly CloudDbSettings _dbSettings;

    /// <summary>
    /// Static and shared across requests; GetServices returns these two tariffs only when building
    /// the live list throws. They carry Category "Truck", while mapped live tariffs carry
    /// "Washbay".
    /// </summary>
    private static readonly List<WashbayServiceType> _fallbackServiceTypes = new()
    {
        new WashbayServiceType { Id = 1, Name = "Truck Full Wash (Rigid / Horse)", Category = "Truck", Description = "Active depot tariff", Price = 450.00m, StdPrice = 450.00m, DebSubPrice = 450.00m, CostPrice = 350.00m, EstimatedMinutes = 35 },
        new WashbayServiceType { Id = 2, Name = "Superlink Combo Wash (Horse + 2 Trailers)", Category = "Truck", Description = "Active depot tariff", Price = 850.00m, StdPrice = 850.00m, DebSubPrice = 850.00m, CostPrice = 650.00m, EstimatedMinutes = 60 }
    };

    public WashbayController(CloudRepository cloudRepo, LocalSqliteRepository localRepo, LocalSyncHostedService syncService, CloudDbSettings dbSettings)
    {
        _cloudRepo = cloudRepo;
        _localRepo = localRepo;
        _syncService = syncService;
        _dbSettings = dbSettings;
    }

    [HttpGet("services")]
    public async Task<ActionResult<IEnumerable<WashbayServiceType>>> GetServices()
    {
        try
        {
            var tariffs = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () =>
                {
                    var list = await _cloudRepo.GetActiveWashTypesForDepotAsync(_dbSettings.DepotCode);
                    return list.ToList();
                },
                offlineFunc: () => _localRepo.GetActiveWashTypesOfflineAsync()
            );

            // Turns tariff rows into service types. A standard or debtor price of zero or less
            // falls back to the effective price; for example, StdPrice 0 with EffectivePrice 450
            // gives StdPrice 450. EstimatedMinutes is fixed at 35 for every row.
            var washTypes = tariffs.Select(t => new WashbayServiceType
            {
                Id = t.WashTypeId,
                Name = t.WashTypeName,
                Category = "Washbay",
                Description = $"Active Depot #{t.DepotCode} Tariff",
                Price = t.EffectivePrice,
                StdPrice = t.StdPrice > 0 ? t.StdPrice : t.EffectivePrice,
                DebSubPrice = t.DebSubPrice > 0 ? t.DebSubPrice : t.EffectivePrice,
                CostPrice = t.CostPrice,
                EstimatedMinutes = 35
            }).ToList();
            
            return Ok(washTypes);
        }
        catch
        {
            // Any failure, including one during mapping, still answers 200 with the fallback
            // tariffs, so the caller cannot tell them from live data.
            return Ok(_fallbackServiceTypes);
        }
    }

    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups()
    {
        try
        {
            // The five lookups run one after another, each with its own fallback, so some can come
            // from the cloud and others from the local store if connectivity changes during the
            // request.
            var washTypes = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () =>
                {
                    var list = await _cloudRepo.GetActiveWashTypesForDepotAsync(_dbSettings.DepotCode);
                    return list.ToList();
                },
                offlineFunc: () => _localRepo.GetActiveWashTypesOfflineAsync()
            );

            var debtors = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () =>
                {
                    var list = await _cloudRepo.GetWashbayDebtorsAsync(true);
                    return list.ToList();
                },
                offlineFunc: () => _localRepo.GetWashbayDebtorsOfflineAsync()
            );

            var attendants = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () =>
                {
                    var list = await _cloudRepo.GetAttendantsAsync();
                    return list.ToList();
                },
                offlineFunc: () => _localRepo.GetAttendantsOfflineAsync()
            );

            var depot = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: () => _cloudRepo.GetDepotSettingsAsync(_dbSettings.DepotCode),
                offlineFunc: () => _localRepo.GetDepotSettingsOfflineAsync()
            );

            var companyInfo = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: () => _cloudRepo.GetCompanyInfoAsync(),
                offlineFunc: () => _localRepo.GetCompanyInfoOfflineAsync()
            );

            // Copy count is at least 1: a stored 0 becomes 1, and the copy labels are normalized
            // to that same count. A bay count of zero or less becomes 2.
            var printCopies = depot.SlipPrintCount > 0 ? depot.SlipPrintCount : 1;
            return Ok(new
            {
                DepotCode = _dbSettings.DepotCode,
                DepotName = depot.DepotName,
                WashbayCount = depot.WashbayCount > 0 ? depot.WashbayCount : 2,
                SlipPrintCount = printCopies,
                SlipCopyLabels = WashbayDepot.NormalizeSlipCopyLabels(depot.SlipCopyLabels, printCopies),
                LogoDataUrl = companyInfo.LogoDataUrl,
                EnableYardAccess = depot.EnableYardAccess,
                ServiceTypes = washTypes,
                Debtors = debtors,
                Attendants = attendants,
                IsOfflineMode = !_syncService.IsOnline
            });
        }
        catch (Exception ex)
        {
            // Unlike the other actions, lookup failures surface as 500 with the exception message.
            return StatusCode(500, new { Error = "Failed to load washbay lookups: " + ex.Message });
        }
    }

    [HttpGet("debtor-vehicles")]
    public async Task<ActionResult<IEnumerable<WashbayVehicleLookup>>> GetDebtorVehicles([FromQuery] string subCode)
    {
        try
        {
            var vehicles = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () =>
                {
                    var list = await _cloudRepo.GetDebtorVehiclesAsync(subCode);
                    return list.ToList();
                },
                offlineFunc: () => _localRepo.GetDebtorVehiclesOfflineAsync(subCode)
            );
            return Ok(vehicles);
        }
        catch
        {
            // Failure gives an empty list with 200, the same as a debtor with no vehicles.
            return Ok(Array.Empty<WashbayVehicleLookup>());
        }
    }

    [HttpGet("orders/search")]
    public async Task<ActionResult<IEnumerable<WashbayPendingOrder>>> SearchPendingOrders(
        [FromQuery] string? searchRef = null,
        [FromQuery] string? vehicleReg = null)
    {
        try
        {
            // Both filters are optional and passed through unchanged to whichever repository
            // serves the request.
            var orders = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () =>
                {
                    var list = await _cloudRepo.SearchPendingWashbayOrdersAsync(searchRef, vehicleReg);
                    return list.ToList();
                },
                offlineFunc: () => _localRepo.SearchPendingWashbayOrdersOfflineAsync(searchRef, vehicleReg)
            );
            return Ok(orders);
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    [HttpPost("authorize-order")]
    public async Task<ActionResult<WashbayJob>> AuthorizeWashOrder([FromBody] AuthorizeWashOrderRequest request)
    {
        try
        {
            // Order-based and non-order authorizations use separate repository methods; each
            // returns the created job to the client.
            var job = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: () => _cloudRepo.AuthorizeWashPerOrderAsync(request),
                offlineFunc: () => _localRepo.AuthorizeWashPerOrderOfflineAsync(request, true)
            );
            return Ok(job);
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    [HttpPost("authorize-non-order")]
    public async Task<ActionResult<WashbayJob>> AuthorizeWashNonOrder([FromBody] AuthorizeWashNonOrderRequest request)
    {
        try
        {
            var job = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: () => _cloudRepo.AuthorizeWashPerNonOrderAsync(request),
                offlineFunc: () => _localRepo.AuthorizeWashPerNonOrderOfflineAsync(request, true)
            );
            return Ok(job);
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    [HttpGet("queue")]
    public async Task<ActionResult<IEnumerable<WashbayJob>>> GetQueue()
    {
        try
        {
            // Online, the cloud queue is topped up with local jobs whose order number is negative
            // and not already in the cloud list. Each is inserted at index 0, so local jobs [-1,
            // -2] end up as [-2, -1, cloud jobs...]. Local entries with zero or positive numbers
            // are ignored on this path.
            var queue = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () =>
                {
                    var cloudQueue = await _cloudRepo.GetActiveWashQueueAsync();
                    var onlineQueue = cloudQueue.ToList();
                    
                    var offlineQueue = await _localRepo.GetActiveWashQueueOfflineAsync();
                    foreach (var loc in offlineQueue.Where(x => x.OrderNo < 0))
                    {
                        if (!onlineQueue.Any(o => o.OrderNo == loc.OrderNo))
                        {
                            onlineQueue.Insert(0, loc);
                        }
                    }
                    return onlineQueue;
                },
                offlineFunc: () => _localRepo.GetActiveWashQueueOfflineAsync()
            );
            return Ok(queue);
        }
        catch
        {
            // If the whole fallback call throws, the local queue is served directly; an exception
            // here is not caught and leaves the action.
            var cachedQueue = await _localRepo.GetActiveWashQueueOfflineAsync();
            return Ok(cachedQueue);
        }
    }

    [HttpPost("update-status")]
    public async Task<IActionResult> UpdateStatus([FromBody] UpdateWashStatusRequest request)
    {
        try
        {
            // A negative order number or offline state sends the update only to the local store,
            // then reloads the local queue to return the changed job.
            if (request.OrderNo < 0 || !_syncService.IsOnline)
            {
                await _localRepo.UpdateWashbayStageOfflineAsync(request.JobId, request.OrderNo, request.Status, true);
                var updated = await _localRepo.GetActiveWashQueueOfflineAsync();
                // Matches by JobId, or by order number when one was given; order number 0 never
                // matches by order, so a job found by neither yields null.
                var item = updated.FirstOrDefault(j => j.JobId == request.JobId || (request.OrderNo != 0 && j.OrderNo == request.OrderNo));
                return Ok(item);
            }

            // Online path: write the stage change, then reload the whole active queue, because the
            // repository update returns nothing to send back.
            await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () =>
                {
                    await _cloudRepo.UpdateWashbayStageAsync(request.JobId, request.OrderNo, request.Status);
                    return true;
                },
                offlineFunc: async () =>
                {
                    await _localRepo.UpdateWashbayStageOfflineAsync(request.JobId, request.OrderNo, request.Status, true);
                    return true;
                }
            );
            
            var updatedQueue = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () =>
                {
                    var list = await _cloudRepo.GetActiveWashQueueAsync();
                    return list.ToList();
                },
                offlineFunc: () => _localRepo.GetActiveWashQueueOfflineAsync()
            );
            // If the job no longer appears in the reloaded queue after its status change, the
            // result is null.
            var updatedJob = updatedQueue.FirstOrDefault(j => j.JobId == request.JobId || (request.OrderNo != 0 && j.OrderNo == request.OrderNo));
            return Ok(updatedJob);
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    [HttpPost("cancel-auth")]
    public async Task<IActionResult> CancelAuthorization([FromBody] CancelWashAuthRequest request)
    {
        try
        {
            // Same routing as status updates: negative order numbers and offline state write only
            // locally.
            if (request.OrderNo < 0 || !_syncService.IsOnline)
            {
                await _localRepo.CancelWashAuthorizationOfflineAsync(request, true);
            }
            else
            {
                await _syncService.ExecuteWithOfflineFallbackAsync(
                    onlineFunc: async () =>
                    {
                        await _cloudRepo.CancelWashAuthorizationAsync(request);
                        return true;
                    },
                    offlineFunc: async () =>
                    {
                        await _localRepo.CancelWashAuthorizationOfflineAsync(request, true);
                        return true;
                    }
                );
            }
            // The message echoes the requested order number, so a local job reads as, for example,
            // "Wash Order #-3".
            return Ok(new { Success = true, Message = $"Wash Order #{request.OrderNo} authorization reversed." });
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    [HttpPost("complete")]
    public async Task<ActionResult<CompleteWashOrderResult>> CompleteWashOrder([FromBody] CompleteWashOrderRequest request)
    {
        try
        {
            // Completion follows the same local-first routing; the local result is returned as is.
            if (request.OrderNo < 0 || !_syncService.IsOnline)
            {
                var offlineResult = await _localRepo.CompleteWashOrderOfflineAsync(request, true);
                return Ok(offlineResult);
            }
            
            var result = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: () => _cloudRepo.CompleteWashOrderAsync(request, false),
                offlineFunc: () => _localRepo.CompleteWashOrderOfflineAsync(request, true)
            );
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    [HttpGet("completed-slips")]
    public async Task<ActionResult<IEnumerable<CompletedWashSlipSummary>>> GetCompletedSlips(
        [FromQuery] string? search = null,
        [FromQuery] int limit = 50)
    {
        try
        {
            var slips = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () =>
                {
                    // Each source is asked for up to limit slips. A local slip is added at the
                    // front unless a cloud slip shares its order number or its invoice number,
                    // ignoring case.
                    var onlineSlips = (await _cloudRepo.GetCompletedWashbaySlipsAsync(search, limit)).ToList();
                    var offlineSlips = await _localRepo.GetCompletedWashbaySlipsOfflineAsync(search, limit);
                    foreach (var loc in offlineSlips)
                    {
                        if (!onlineSlips.Any(s => s.OrderNo == loc.OrderNo || string.Equals(s.InvoiceNo, loc.InvoiceNo, StringComparison.OrdinalIgnoreCase)))
                        {
                            onlineSlips.Insert(0, loc);
                        }
                    }
                    // The merged list can hold up to twice the limit; with limit 50, 50 cloud
                    // slips and 5 local-only ones give 55, trimmed to 50 by dropping the last 5
                    // cloud slips.
                    return onlineSlips.Take(limit).ToList();
                },
                offlineFunc: () => _localRepo.GetCompletedWashbaySlipsOfflineAsync(search, limit)
            );
            return Ok(slips);
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    [HttpPost("reprint-slip")]
    public async Task<ActionResult<CompleteWashOrderResult>> ReprintWashSlip([FromBody] ReprintWashSlipRequest request)
    {
        try
        {
            // Reprints for negative order numbers or while offline are built only from the local
            // store.
            if (request.OrderNo < 0 || !_syncService.IsOnline)
            {
                var offlineResult = await _localRepo.ReprintWashOrderSlipOfflineAsync(request.OrderNo, request.InvoiceNo);
                return Ok(offlineResult);
            }
            
            var result = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () =>
                {
                    // A cloud reprint failure is caught inside the online delegate and answered
                    // from the local store, so it does not depend on the wrapper's own fallback.
                    try
                    {
                        return await _cloudRepo.ReprintWashOrderSlipAsync(request.OrderNo, request.InvoiceNo);
                    }
                    catch
                    {
                        return await _localRepo.ReprintWashOrderSlipOfflineAsync(request.OrderNo, request.InvoiceNo);
                    }
                },
                offlineFunc: () => _localRepo.ReprintWashOrderSlipOfflineAsync(request.OrderNo, request.InvoiceNo)
            );
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    [HttpGet("depot-payments")]
    public async Task<ActionResult<IEnumerable<WashbayDepotPayment>>> GetDepotPayments([FromQuery] bool uncashedOnly = false)
    {
        try
        {
            var payments = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () =>
                {
                    // Only the cloud query is scoped by depot code; the local query takes just the
                    // uncashed filter.
                    var list = await _cloudRepo.GetWashbayDepotPaymentsAsync(_dbSettings.DepotCode, uncashedOnly);
                    return list.ToList();
                },
                offlineFunc: () => _localRepo.GetWashbayDepotPaymentsOfflineAsync(uncashedOnly)
            );
            return Ok(payments);
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    [HttpPost("book")]
    public async Task<ActionResult<WashbayJob>> BookWash([FromBody] BookWashRequest request)
    {
        try
        {
            // A simple booking is turned into a non-order authorization under a fixed sub code
            // with one service type. A null transporter becomes "Walk-In", a bay of zero or less
            // becomes 1, and a null attendant gets a generic name.
            var nonOrderReq = new AuthorizeWashNonOrderRequest
            {
                SubCode = "999999",
                SubName = request.TransporterName ?? "Walk-In",
                HorseRegNo = request.VehicleReg,
                WashTypeIds = new List<int> { request.ServiceTypeId },
                BayNumber = request.BayNumber > 0 ? request.BayNumber : 1,
                AttendantName = request.AttendantName ?? "Washbay Attendant"
            };

            var job = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: () => _cloudRepo.AuthorizeWashPerNonOrderAsync(nonOrderReq),
                offlineFunc: () => _localRepo.AuthorizeWashPerNonOrderOfflineAsync(nonOrderReq, true)
            );
            return Ok(job);
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    [HttpGet("breakdowns")]
    public async Task<ActionResult<IEnumerable<BreakdownLog>>> GetBreakdownLogs()
    {
        // Breakdown logs are read only from the local store; there is no catch, so failures
        // propagate to the request pipeline.
        var logs = await _localRepo.GetBreakdownLogsAsync();
        return Ok(logs);
    }

    [HttpPost("log-breakdown")]
    public async Task<ActionResult<BreakdownLog>> LogBreakdown([FromBody] BreakdownLog request)
    {
        // Stores the posted log locally and returns the repository's stored record rather than the
        // request object; failures are not caught here either.
        var log = await _localRepo.AddBreakdownLogAsync(request);
        return Ok(log);
    }
}
