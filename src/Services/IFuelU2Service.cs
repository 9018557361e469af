/*
 * Declares a FuelU2 client: product and depot sync, listing of stored catalogs, order create and
 * cancel by local order number, pull-and-finalize of orders, and driver and vehicle provisioning.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IFuelU2Service
    {
        Task<FuelU2Response> SyncProductsAsync(string? supplierCode = null);
        Task<FuelU2Response> SyncDepotsAsync(string? supplierCode = null);
        /// <summary>
        /// The override URL, email and password are optional; persistToDb defaults to true.
        /// </summary>
        Task<FuelU2SyncResult> SyncAllAsync(string? supplierCode = null, string? overrideUrl = null, string? overrideEmail = null, string? overridePassword = null, bool persistToDb = true);
        /// <summary>
        /// The connection test takes the same overrides and syncs the catalog by default.
        /// </summary>
        Task<FuelU2SyncResult> TestConnectionAsync(string? supplierCode = null, string? overrideUrl = null, string? overrideEmail = null, string? overridePassword = null, bool syncCatalog = true);
        Task<IEnumerable<FuelU2ProductDto>> GetProductsAsync();
        Task<IEnumerable<FuelU2DepotDto>> GetDepotsAsync();
        /// <summary>
        /// The target database is optional.
        /// </summary>
        Task<FuelU2Response> CreateOrderAsync(int orderNo, string? targetDatabase = null);
        Task<FuelU2Response> CancelOrderAsync(int orderNo, string cancelUser = "System", string? targetDatabase = null);
        /// <summary>
        /// Trigger defaults here are AUTO and SYSTEM, unlike the MANUAL defaults on the fuel
        /// provider pulls.
        /// </summary>
        Task<FuelU2PullResultDto> PullAndFinalizeOrdersAsync(string triggerType = "AUTO", string triggeredBy = "SYSTEM", CancellationToken cancellationToken = default);
        Task<bool> ProvisionDriverAsync(string driverName, string cellNumber);
        Task<bool> ProvisionVehicleAsync(string regNo, int capacity);
    }
}
