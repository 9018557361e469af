/*
 * Declares a BBSoft client for product fetches, order create and cancel, vehicle registration, and
 * a read of locally held products.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Extensions.Http;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IBbsoftService
    {
        /// <summary>
        /// API key and base URL are passed per call here; no other method takes them.
        /// </summary>
        Task<BbsoftResult> GetProductsAsync(string apiKey, string baseUrl);
        Task<BbsoftOrderResult> CreateOrderAsync(object order, object depot);
        Task<BbsoftResult> RegisterVehicleAsync(BbsoftVehicleDto vehicle);
        /// <summary>
        /// Cancel names the order by local number and Pastel reference, plus the depot.
        /// </summary>
        Task<BbsoftResult> CancelOrderAsync(int localOrderNo, string pastelRef, object depot);
        Task<List<BbsoftProductDto>> GetLocalProductsAsync();
    }
}
