/*
 * Depot, order and provisioning operations behind the Tdn controller: sync and order calls return
 * a TdnResponse, while provisioning calls return only a success bool.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Services;

public interface ITdnService
{
    Task<TdnResponse> SyncDepotsAsync();
    Task<IEnumerable<TdnDepotDto>> GetDepotsAsync();
    Task<TdnResponse> CreateOrderAsync(int orderNo);
    Task<TdnResponse> CancelOrderAsync(int orderNo, string cancelUser = "System");
    Task<bool> ProvisionVehicleAsync(string regNo, string organisationId);
    Task<bool> ProvisionDriverAsync(string driverCode, string cellNumber, string organisationId);
}
