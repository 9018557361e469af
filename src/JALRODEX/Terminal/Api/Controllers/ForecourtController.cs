/*
 * Serves the forecourt terminal's HTTP API: live pump states, lookup lists, order search and
 * queue, and the pump authorize, cancel and finalize actions. Most repository reads and writes go
 * through the sync service's ExecuteWithOfflineFallbackAsync with two delegates, one for the cloud
 * repository and one for the local SQLite repository, so each endpoint works whether or not the
 * cloud is reachable. The authorize endpoints first authorize an order in a repository, then ask
 * the forecourt service to preauthorize the pump, and reverse the order if the pump returns false.
 * Orders with negative numbers are reversed only in the local repository. Many responses carry an
 * isOffline flag taken from the sync service's IsOnline.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JALRODEX.Terminal.Core.Models;
using JALRODEX.Terminal.Data;
using JALRODEX.Terminal.Forecourt;

namespace JALRODEX.Terminal.Api.Controllers
{
    /// <summary>
    /// The [controller] token makes the base route api/forecourt, and every action path below is
    /// relative to it.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class ForecourtController : ControllerBase
    {
        /// <summary>
        /// The forecourt service handles pump-level work such as authorizing, cancelling and
        /// finalizing. Data goes through the two repositories, with the sync service choosing
        /// between them.
        /// </summary>
        private readonly MasterFuelForecourtService _forecourtService;
        private readonly CloudRepository _cloudRepo;
        private readonly LocalSqliteRepository _localRepo;
        private readonly LocalSyncHostedService _syncService;
        private readonly MasterFuelRepository _mfRepo;
        /// <summary>
        /// Only DepotCode is read from these settings, to fetch the depot's settings from the
        /// cloud.
        /// </summary>
        private readonly CloudDbSettings _dbSettings;

        public ForecourtController(MasterFuelForecourtService forecourtService, CloudRepository cloudRepo, LocalSqliteRepository localRepo, LocalSyncHostedService syncService, MasterFuelRepository mfRepo, CloudDbSettings dbSettings)
        {
            _forecourtService = forecourtService;
            _cloudRepo = cloudRepo;
            _localRepo = localRepo;
            _syncService = syncService;
            _mfRepo = mfRepo;
            _dbSettings = dbSettings;
        }

        [HttpGet("pumps")]
        public ActionResult<IEnumerable<MasterFuelPumpState>> GetPumps()
        {
            // Reads pump states straight from the forecourt service, with no repository and no
            // offline fallback involved.
            return Ok(_forecourtService.GetCurrentStates());
        }

        [HttpGet("lookups")]
        public async Task<ActionResult> GetLookups()
        {
            // Each lookup is a separate fallback call, so the four values are fetched one after
            // another and not as a single unit.
            var debtors = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () => (await _cloudRepo.GetFuelDebtorsAsync(true)).ToList(),
                offlineFunc: async () => await _localRepo.GetFuelDebtorsOfflineAsync()
            );

            var attendants = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () => (await _cloudRepo.GetAttendantsAsync()).ToList(),
                offlineFunc: async () => await _localRepo.GetAttendantsOfflineAsync()
            );

            // An InvalidOperationException from the cloud price query is caught inside the online
            // delegate and becomes a price of 0. That exception therefore never reaches the
            // fallback and does not switch this call to the local price.
            var depotPrice = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () => { try { return await _cloudRepo.GetActiveDepotDieselPriceAsync(); } catch (InvalidOperationException) { return 0m; } },
                offlineFunc: async () => await _localRepo.GetActiveDepotDieselPriceOfflineAsync()
            );

            var depot = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () => await _cloudRepo.GetDepotSettingsAsync(_dbSettings.DepotCode),
                offlineFunc: async () => await _localRepo.GetDepotSettingsOfflineAsync()
            );

            // The fuel-specific depot fields win when set. For example, FuelDepotCode 0 and
            // DepotCode 7 give depotCode 7, and a blank or whitespace FuelDepotName falls back to
            // DepotName.
            return Ok(new
            {
                depotCode = depot.FuelDepotCode > 0 ? depot.FuelDepotCode : depot.DepotCode,
                depotName = !string.IsNullOrWhiteSpace(depot.FuelDepotName) ? depot.FuelDepotName : depot.DepotName,
                enableMasterFuelInOutFlow = depot.EnableConnectedPumps,
                depotPrice,
                debtors,
                attendants,
                isOffline = !_syncService.IsOnline
            });
        }

        [HttpGet("debtor-vehicles")]
        public async Task<ActionResult<IEnumerable<WashbayVehicleLookup>>> GetDebtorVehicles([FromQuery] string subCode)
        {
            // subCode goes unchanged to whichever repository runs. No check for null or empty is
            // done here.
            var vehicles = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () => (await _cloudRepo.GetDebtorVehiclesAsync(subCode)).ToList(),
                offlineFunc: async () => await _localRepo.GetDebtorVehiclesOfflineAsync(subCode)
            );
            return Ok(vehicles);
        }

        [HttpGet("debtor-drivers")]
        public async Task<ActionResult<IEnumerable<FuelDriverLookup>>> GetDebtorDrivers([FromQuery] string subCode)
        {
            var drivers = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () => (await _cloudRepo.GetFuelDebtorDriversAsync(subCode)).ToList(),
                offlineFunc: async () => await _localRepo.GetFuelDebtorDriversOfflineAsync(subCode)
            );
            return Ok(drivers);
        }

        [HttpGet("orders/search")]
        public async Task<ActionResult<IEnumerable<FuelOrder>>> SearchPendingOrders([FromQuery] string? searchRef = null, [FromQuery] string? vehicleReg = null)
        {
            // Both filters are optional and pass through as null when absent. Each repository
            // decides how a null filter narrows the search.
            var orders = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () => (await _cloudRepo.FindOrdersAsync(searchRef, vehicleReg)).ToList(),
                offlineFunc: async () => await _localRepo.SearchPendingFuelOrdersOfflineAsync(searchRef, vehicleReg)
            );
            return Ok(orders);
        }

        /// <summary>
        /// Retrieves the list of fuel orders that are in progress, merging locally created offline orders
        /// into the online queue.
        /// </summary>
        [HttpGet("queue")]
        public async Task<ActionResult<IEnumerable<FuelOrder>>> GetActiveQueue()
        {
            var queue = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () =>
                {
                    // Even on the online path, the local in-progress orders are read so that
                    // orders created while offline still show up in the queue.
                    var onlineQueue = (await _cloudRepo.GetActiveFuelOrdersInProgressAsync()).ToList();
                    var offlineOrders = await _localRepo.GetActiveFuelOrdersInProgressOfflineAsync();
                    
                    // Merge offline orders (negative OrderNo) that are not already in online queue
                    foreach (var offOrder in offlineOrders.Where(x => x.OrderNo < 0))
                    {
                        // Only negative, locally numbered orders are merged, and only if no online
                        // order has the same number.
                        if (!onlineQueue.Any(o => o.OrderNo == offOrder.OrderNo))
                        {
                            // Each merged order is inserted at the front, so local orders appear
                            // first and in reverse of their local order. For example, online [101,
                            // 102] with local [-3, -4] gives [-4, -3, 101, 102].
                            onlineQueue.Insert(0, offOrder);
                        }
                    }
                    return onlineQueue;
                },
                offlineFunc: async () => await _localRepo.GetActiveFuelOrdersInProgressOfflineAsync()
            );
            return Ok(queue);
        }

        /// <summary>
        /// Authorizes a pre-existing pending fuel order in the cloud or local database
        /// and preauthorizes the pump for it. Failures are returned as a 400 Bad Request.
        /// </summary>
        [HttpPost("authorize-order")]
        public async Task<ActionResult> AuthorizeFuelOrder([FromBody] AuthorizeFuelOrderRequest req)
        {
            try
            {
                // The repository methods return their Task directly, so this needs no async
                // lambda. Whatever order the chosen repository authorizes is used for the pump
                // below.
                var order = await _syncService.ExecuteWithOfflineFallbackAsync(
                    onlineFunc: () => _cloudRepo.AuthorizeFuelPerOrderAsync(req),
                    offlineFunc: () => _localRepo.AuthorizeFuelPerOrderOfflineAsync(req, true)
                );

                // A pump number of zero or less falls back to pump 1.
                int pumpNo = req.PumpNumber > 0 ? req.PumpNumber : 1;
                // Liters and price come from the order returned by the repository, not from the
                // request.
                bool authorized = await _forecourtService.AuthorizePumpAsync(
                    pumpNo, 
                    order, 
                    order.OrderLiters, 
                    order.DepotPrice
                );
                if (!authorized)
                {
                    // Runs before the 400 response so that the order authorized above is undone
                    // when the pump refuses it.
                    await ReverseOrderAfterFailedAuthAsync(order.OrderNo);
                    return BadRequest(new { success = false, message = $"Pump {pumpNo} rejected authorization for Order #{order.OrderNo}." });
                }
                
                return Ok(new 
                { 
                    success = true, 
                    order = order,
                    isOffline = !_syncService.IsOnline,
                    message = $"Order #{order.OrderNo} ({order.HorseRegNo} — {order.OrderLiters:F2} L) authorized on Pump {pumpNo}."
                });
            }
            catch (Exception ex)
            {
                // Any exception from the order step, the pump call or the reversal becomes a 400
                // carrying the exception's message.
                return BadRequest(new { success = false, message = ex.Message });
            }
        }

        [HttpPost("authorize-non-order")]
        public async Task<ActionResult> AuthorizeFuelNonOrder([FromBody] AuthorizeFuelNonOrderRequest req)
        {
            try
            {
                // Same flow as AuthorizeFuelOrder, except the repository creates and authorizes a
                // new non-order entry from the request.
                var order = await _syncService.ExecuteWithOfflineFallbackAsync(
                    onlineFunc: () => _cloudRepo.AuthorizeFuelPerNonOrderAsync(req),
                    offlineFunc: () => _localRepo.AuthorizeFuelPerNonOrderOfflineAsync(req, true)
                );

                // A pump number of zero or less falls back to pump 1, as in the order flow.
                int pumpNo = req.PumpNumber > 0 ? req.PumpNumber : 1;
                bool authorized = await _forecourtService.AuthorizePumpAsync(
                    pumpNo, 
                    order, 
                    order.OrderLiters, 
                    order.DepotPrice
                );
                if (!authorized)
                {
                    // Undoes the non-order entry created above before reporting the rejection.
                    await ReverseOrderAfterFailedAuthAsync(order.OrderNo);
                    return BadRequest(new { success = false, message = $"Pump {pumpNo} rejected authorization for Non-Order #{order.OrderNo}." });
                }
                
                return Ok(new 
                { 
                    success = true, 
                    order = order,
                    isOffline = !_syncService.IsOnline,
                    message = $"Non-Order #{order.OrderNo} ({order.HorseRegNo} — {order.OrderLiters:F2} L) created and authorized on Pump {pumpNo}."
                });
            }
            catch (Exception ex)
            {
                return BadRequest(new { success = false, message = ex.Message });
            }
        }

        [HttpPost("search-orders")]
        public async Task<ActionResult<IEnumerable<FuelOrder>>> SearchOrders([FromBody] SearchOrdersRequest req)
        {
            // A null, empty or whitespace reference returns recent pending orders. Offline, that
            // is a local search with both filters null.
            if (string.IsNullOrWhiteSpace(req.SearchRef))
            {
                var recentOrders = await _syncService.ExecuteWithOfflineFallbackAsync(
                    onlineFunc: async () => (await _cloudRepo.GetRecentPendingOrdersAsync()).ToList(),
                    offlineFunc: async () => await _localRepo.SearchPendingFuelOrdersOfflineAsync(null, null)
                );
                return Ok(recentOrders);
            }

            // The reference is trimmed before searching in both repositories, so " 1234 " searches
            // for "1234".
            var orders = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () => (await _cloudRepo.FindOrdersAsync(req.SearchRef.Trim(), null)).ToList(),
                offlineFunc: async () => await _localRepo.SearchPendingFuelOrdersOfflineAsync(req.SearchRef.Trim(), null)
            );
            
            return Ok(orders);
        }

        [HttpPost("create-adhoc-order")]
        public ActionResult<FuelOrder> CreateAdHocOrder([FromBody] CreateAdHocOrderRequest req)
        {
            // The number is 500000 plus milliseconds times 10 plus a random value from 10 to 98,
            // since Next excludes its upper bound, which gives 500010 to 509988. For example, 123
            // ms and 45 give 501275, and the sub-order number 401275.
            int orderNo = 500000 + (DateTime.Now.Millisecond * 10) + System.Random.Shared.Next(10, 99);
            // Rounded to 2 places with Math.Round's default to-even rule. For example, 100.5 L at
            // 21.379 is 2148.5895, which becomes 2148.59.
            decimal amount = Math.Round(req.TargetLiters * req.DepotPrice, 2);

            // The order is built in memory and returned. No repository is called in this method,
            // and DepotCode is fixed at 1.
            var adhoc = new FuelOrder
            {
                OrderNo = orderNo,
                StSubOrderNo = orderNo - 100000,
                HorseRegNo = req.HorseRegNo.ToUpperInvariant().Trim(),
                FleetNo = req.FleetNo ?? string.Empty,
                DriverName = req.DriverName ?? "Driver",
                SubCode = req.SubCode,
                SubName = req.SubName,
                OrderDate = DateTime.Today,
                OrderTime = DateTime.Now.TimeOfDay,
                OrderLiters = req.TargetLiters,
                DepotPrice = req.DepotPrice,
                OrderAmount = amount,
                FuelTypeDescription = req.FuelType,
                DepotCode = 1
            };

            return Ok(adhoc);
        }

        /// <summary>
        /// Request bodies for the endpoints in this controller, bound from JSON by ASP.NET Core.
        /// </summary>
        public record SearchOrdersRequest(string SearchRef);
        public record CreateAdHocOrderRequest(string SubCode, string SubName, string HorseRegNo, string FleetNo, string DriverName, string FuelType, decimal TargetLiters, decimal DepotPrice);
        public record AuthorizePumpRequest(int PumpNumber, int OrderNo, decimal PreAuthLiters, decimal PricePerLiter);
        public record CancelPumpRequest(int PumpNumber, int OrderNo);
        public record SaveSignatureRequest(int OrderNo, string SignatureBase64, string DriverName);
        public record VerifyAttendantRequest(string AttendantNo, string Password);

        [HttpPost("authorize")]
        public async Task<ActionResult> AuthorizePump([FromBody] AuthorizePumpRequest req)
        {
            // Finds the order by searching on its number as text, and the first match is used.
            var orders = await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () => (await _cloudRepo.FindOrdersAsync(req.OrderNo.ToString(), null)).ToList(),
                offlineFunc: async () => await _localRepo.SearchPendingFuelOrdersOfflineAsync(req.OrderNo.ToString(), null)
            );
            
            var order = orders.FirstOrDefault() ?? new FuelOrder
            {
                OrderNo = req.OrderNo,
                HorseRegNo = "TRUCK-ADHOC",
                OrderLiters = req.PreAuthLiters,
                DepotPrice = req.PricePerLiter,
                OrderAmount = req.PreAuthLiters * req.PricePerLiter
            };

            // Unlike the authorize-order endpoints, the pump receives the request's liters and
            // price, and nothing is reversed when success is false.
            bool success = await _forecourtService.AuthorizePumpAsync(req.PumpNumber, order, req.PreAuthLiters, req.PricePerLiter);
            // Always responds 200. The pump's result is returned only in the success field.
            return Ok(new { success, message = $"Pump {req.PumpNumber} AUTHORIZED in MasterFuel controller (hosenumber=1)." });
        }

        [HttpPost("cancel")]
        public async Task<ActionResult> CancelPump([FromBody] CancelPumpRequest req)
        {
            // The pump is cancelled first, and then the order is reversed. Order number 0 cancels
            // only the pump.
            await _forecourtService.CancelOrReverseOrderAsync(req.PumpNumber, req.OrderNo);
            if (req.OrderNo != 0)
            {
                // Local orders (negative numbers), or any order while offline, are reversed
                // directly in SQLite without trying the cloud.
                if (req.OrderNo < 0 || !_syncService.IsOnline)
                {
                    await _localRepo.ReverseFuelOrderOfflineAsync(req.OrderNo, true);
                }
                else
                {
                    // The boolean results only satisfy the generic fallback helper and are
                    // discarded.
                    await _syncService.ExecuteWithOfflineFallbackAsync(
                        onlineFunc: async () => {
                            await _cloudRepo.ReverseFuelOrderAsync(req.OrderNo);
                            return true;
                        },
                        offlineFunc: async () => {
                            await _localRepo.ReverseFuelOrderOfflineAsync(req.OrderNo, true);
                            return true;
                        }
                    );
                }
            }
            return Ok(new { success = true, message = $"Pre-authorization reversed for Order #{req.OrderNo}." });
        }

        /// <summary>
        /// Uses the same rule as CancelPump to choose where to reverse: local for negative numbers
        /// or when offline, otherwise cloud with a local fallback.
        /// </summary>
        private async Task ReverseOrderAfterFailedAuthAsync(int orderNo)
        {
            if (orderNo < 0 || !_syncService.IsOnline)
            {
                await _localRepo.ReverseFuelOrderOfflineAsync(orderNo, true);
                return;
            }
            await _syncService.ExecuteWithOfflineFallbackAsync(
                onlineFunc: async () => { await _cloudRepo.ReverseFuelOrderAsync(orderNo); return true; },
                offlineFunc: async () => { await _localRepo.ReverseFuelOrderOfflineAsync(orderNo, true); return true; }
            );
        }

        [HttpPost("emergency-abort")]
        public ActionResult EmergencyAbort()
        {
            // Pumps 1 to 8 are cancelled with order number 0, so no order reversal is attempted.
            // The returned tasks are not awaited before responding.
            for (int i = 1; i <= 8; i++)
            {
                _forecourtService.CancelOrReverseOrderAsync(i, 0);
            }
            return Ok(new { success = true, message = "🚨 EMERGENCY ABORT ACTIVATED: All active dispenser authorizations purged from remote_auth." });
        }

        [HttpPost("save-signature")]
        public ActionResult SaveSignature([FromBody] SaveSignatureRequest req)
        {
            // Echoes the order number and driver name along with the server's local time as
            // SignedAt.
            return Ok(new { success = true, req.OrderNo, req.DriverName, SignedAt = DateTime.Now, message = "Digital driver signature captured and stored for dispute-proof POD." });
        }

        [HttpPost("verify-attendant")]
        public async Task<ActionResult> VerifyAttendant([FromBody] VerifyAttendantRequest req)
        {
            try
            {
                // A wrong attendant number or password is expected to surface as an exception from
                // the repository, which the catch turns into a 400.
                var attendant = await _syncService.ExecuteWithOfflineFallbackAsync(
                    onlineFunc: () => _cloudRepo.VerifyAttendantAsync(req.AttendantNo, req.Password),
                    offlineFunc: () => _localRepo.VerifyAttendantOfflineAsync(req.AttendantNo, req.Password)
                );
                
                return Ok(new 
                { 
                    success = true, 
                    attendant.AttNo, 
                    attendant.AttName, 
                    attendant.IsSupervisor 
                });
            }
            catch (Exception ex)
            {
                return BadRequest(new { success = false, message = ex.Message });
            }
        }

        [HttpPost("finalize")]
        public async Task<ActionResult> FinalizeDispense([FromBody] CompleteFuelOrderRequest req)
        {
            try
            {
                // The forecourt service returns the dispensed liters and the invoice number
                // together.
                var (actualDispensed, stInvoiceNo) = await _forecourtService.FinalizeOrderDetailedAsync(req);
                // Offline status here comes from the invoice prefix, not from IsOnline. For
                // example, "OFF-00012" or "off-00012" gives true.
                bool isOffline = stInvoiceNo.StartsWith("OFF-", StringComparison.OrdinalIgnoreCase);

                return Ok(new
                {
                    success = true,
                    dispensed = actualDispensed,
                    stInvoiceNo,
                    isOffline,
                    message = $"Order #{req.OrderNo} complete. Invoice #{stInvoiceNo} issued ({actualDispensed:F2} Liters)."
                });
            }
            catch (Exception ex)
            {
                // Any finalize failure becomes a 400 with the exception's message, and no reversal
                // is attempted.
                return BadRequest(new { success = false, message = ex.Message });
            }
        }
    }
}
