/*
 * Declares a DepotFlow client that syncs and lists depots and creates or cancels orders by local
 * order number.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IDepotFlowService
    {
        Task<DepotFlowResponse> SyncDepotsAsync();
        Task<IEnumerable<DepotFlowDepotDto>> GetDepotsAsync();
        Task<DepotFlowResponse> CreateOrderAsync(int orderNo);
        /// <summary>
        /// The cancel user defaults to "System" when none is given.
        /// </summary>
        Task<DepotFlowResponse> CancelOrderAsync(int orderNo, string cancelUser = "System");
    }
}
