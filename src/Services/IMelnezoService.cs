/*
 * Declares a Melnezo client whose every call takes an environment defaulting to LIVE. Order
 * create, update and cancel take a request DTO, while the status, depot, product and PDF calls
 * take a token instead.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Client for Melnezo fuel orders, depots, products and invoice PDFs.
    /// </summary>
    public interface IMelnezoService
    {
        Task<MelnezoOrderResult> CreateOrderAsync(MelnezoOrderRequestDto request, string environment = "LIVE");
        Task<MelnezoOrderResult> UpdateOrderAsync(MelnezoOrderRequestDto request, string environment = "LIVE");
        Task<MelnezoOrderResult> CancelOrderAsync(MelnezoOrderRequestDto request, string environment = "LIVE");
        /// <summary>
        /// The status is looked up by custOrderRef.
        /// </summary>
        Task<MelnezoOrderStatusResult> GetOrderStatusAsync(string custOrderRef, string token, string environment = "LIVE");
        
        Task<List<MelnezoDepotDto>> GetDepotsAsync(string token, string environment = "LIVE");
        Task<List<MelnezoProductDto>> GetProductsAsync(string token, string environment = "LIVE");
        
        /// <summary>
        /// Returns the invoice PDF as raw bytes.
        /// </summary>
        Task<byte[]> DownloadInvoicePdfAsync(string token, string invoiceRef, string environment = "LIVE");
    }
}
