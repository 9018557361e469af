// Stand-in for the MasterFuel forecourt pump controller (a device: the depot's pumps 1 to 8 and
// the controller that authorizes and meters them). It holds each pump's state in memory: an
// authorization puts the order on the pump, a cancel or completion frees it again. At completion
// the dispensed litres are those the request states, else the difference of the pump meter
// readings, and the order is completed through the terminal's own repositories: the cloud
// database when online, the local SQLite store otherwise (and for offline orders).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JALRODEX.Terminal.Core.Models;
using JALRODEX.Terminal.Data;

namespace JALRODEX.Terminal.Forecourt
{
    public class MasterFuelForecourtService
    {
        private readonly CloudRepository _cloudRepo;
        private readonly LocalSqliteRepository _localRepo;
        private readonly LocalSyncHostedService _syncService;
        private readonly ConcurrentDictionary<int, MasterFuelPumpState> _pumps = new();

        public MasterFuelForecourtService(CloudRepository cloudRepo, LocalSqliteRepository localRepo, LocalSyncHostedService syncService)
        {
            _cloudRepo = cloudRepo;
            _localRepo = localRepo;
            _syncService = syncService;
            for (int i = 1; i <= 8; i++) _pumps[i] = IdlePump(i);
        }

        private static MasterFuelPumpState IdlePump(int pumpNumber) => new() { PumpNumber = pumpNumber, Status = PumpStatus.Idle };

        public IEnumerable<MasterFuelPumpState> GetCurrentStates() => _pumps.Values.OrderBy(p => p.PumpNumber).ToList();

        public Task<bool> AuthorizePumpAsync(int pumpNumber, FuelOrder order, decimal preAuthLiters, decimal pricePerLiter)
        {
            if (!_pumps.ContainsKey(pumpNumber)) return Task.FromResult(false);
            _pumps[pumpNumber] = new MasterFuelPumpState
            {
                PumpNumber = pumpNumber,
                Status = PumpStatus.Authorized,
                FuelType = order.FuelTypeDescription,
                PricePerLiter = pricePerLiter,
                ActiveOrderNo = order.OrderNo,
                ActiveVehicleReg = order.HorseRegNo,
                ActiveDebtor = order.SubName,
                PreAuthLiters = preAuthLiters,
                PreAuthAmount = Math.Round(preAuthLiters * pricePerLiter, 2),
                AuthTimestamp = DateTime.Now
            };
            return Task.FromResult(true);
        }

        /// <summary>Frees the pump; order 0 frees it whatever it holds, another order only if the pump holds that one.</summary>
        public Task CancelOrReverseOrderAsync(int pumpNumber, int orderNo)
        {
            if (_pumps.TryGetValue(pumpNumber, out var pump) && (orderNo == 0 || pump.ActiveOrderNo == orderNo))
                _pumps[pumpNumber] = IdlePump(pumpNumber);
            return Task.CompletedTask;
        }

        public async Task<(decimal ActualDispensed, string InvoiceNo)> FinalizeOrderDetailedAsync(CompleteFuelOrderRequest req)
        {
            if (req.Liters <= 0) req.Liters = Math.Max(0, req.ClosingReading - req.OpeningReading);

            var result = req.OrderNo < 0 || !_syncService.IsOnline
                ? await _localRepo.CompleteFuelOrderOfflineAsync(req, true)
                : await _syncService.ExecuteWithOfflineFallbackAsync(
                    () => _cloudRepo.CompleteFuelOrderDetailedAsync(req),
                    () => _localRepo.CompleteFuelOrderOfflineAsync(req, true));

            foreach (var pump in _pumps.Values.Where(p => p.ActiveOrderNo == req.OrderNo || (p.PumpNumber == req.PumpNumber && p.ActiveOrderNo == null)))
                await CancelOrReverseOrderAsync(pump.PumpNumber, 0);
            return result;
        }
    }
}
