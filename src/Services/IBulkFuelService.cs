/*
 * Declares bulk fuel ordering: lookups and depot cost price, filtered paged order listing, create,
 * update and cancel, capture of delivery and invoice against an order number, and a purchase-order
 * PDF as bytes. Every write takes the HttpContext and returns a BulkFuelOperationResult.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Middleware;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IBulkFuelService
    {
        Task<BulkFuelLookupsResponse> GetLookupsAsync();
        /// <summary>
        /// The cost price is looked up for one depot at the order date.
        /// </summary>
        Task<DepotCostPriceLookupDto> GetDepotCostPriceAsync(int depotCode, DateTime orderDate);
        /// <summary>
        /// Every filter is optional; paging defaults to page 1 with 25 rows.
        /// </summary>
        Task<BulkFuelOrderListResponse> GetOrdersAsync(string? search, string? status, int? depotCode, string? supplierCode, DateTime? fromDate, DateTime? toDate, int page = 1, int pageSize = 25);
        /// <summary>
        /// The result is nullable.
        /// </summary>
        Task<BulkFuelOrderDto?> GetOrderByIdAsync(int bulkOrderNo);
        Task<BulkFuelOperationResult> CreateOrderAsync(SaveBulkFuelOrderRequest request, HttpContext httpContext);
        Task<BulkFuelOperationResult> UpdateOrderAsync(int bulkOrderNo, SaveBulkFuelOrderRequest request, HttpContext httpContext);
        Task<BulkFuelOperationResult> CancelOrderAsync(int bulkOrderNo, CancelBulkFuelOrderRequest request, HttpContext httpContext);
        Task<BulkFuelOperationResult> CaptureDeliveryAsync(int bulkOrderNo, CaptureBulkDeliveryRequest request, HttpContext httpContext);
        Task<BulkFuelOperationResult> CaptureInvoiceAsync(int bulkOrderNo, CaptureBulkInvoiceRequest request, HttpContext httpContext);
        Task<byte[]> GeneratePurchaseOrderPdfAsync(int bulkOrderNo);
    }

}
