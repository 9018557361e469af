/*
 * Declares the procurement contract for purchase orders, deliveries against an order, supplier
 * invoices, supplier returns and stock pricing. List queries take nullable filters plus page and
 * pageSize and return a PagedProcurementResult. Write operations return a ProcurementActionResult
 * whose type argument differs by action, and each one accepts an optional HttpContext that
 * defaults to null.
 */
using Microsoft.AspNetCore.Http;

namespace Talnomex.Dashboard.Backend.Services;

public interface IProcurementService
{
    /// <summary>
    /// Only the order list filters by status and supplierCode; the delivery, invoice and return
    /// lists filter only by search, site and dates.
    /// </summary>
    Task<PagedProcurementResult<PurchaseOrderSummaryDto>> GetOrdersAsync(string? search, string? status, string? supplierCode, int? siteCode, DateTime? fromDate, DateTime? toDate, int page, int pageSize);
    /// <summary>
    /// Keyed by an int order number, like update, cancel and delivery preview; the return type is
    /// non-nullable, unlike GetResolvedItemPriceAsync.
    /// </summary>
    Task<PurchaseOrderDetailDto> GetOrderByIdAsync(int orderNo);
    Task<ProcurementActionResult<int>> CreateOrderAsync(SavePurchaseOrderRequest request, HttpContext? httpContext = null);
    Task<ProcurementActionResult<bool>> UpdateOrderAsync(int orderNo, SavePurchaseOrderRequest request, HttpContext? httpContext = null);
    Task<ProcurementActionResult<bool>> CancelOrderAsync(int orderNo, HttpContext? httpContext = null);
    Task<IEnumerable<ProcurementSupplierLookupDto>> GetSuppliersAsync(string? search);
    /// <summary>
    /// Pending deliveries have no date filter, unlike GetDeliveriesAsync below.
    /// </summary>
    Task<PagedProcurementResult<PendingDeliveryOrderDto>> GetPendingDeliveriesAsync(string? search, int? siteCode, int page, int pageSize);
    Task<DeliveryPreviewDto> GetDeliveryPreviewAsync(int orderNo);
    /// <summary>
    /// The target is identified inside the request rather than by an orderNo parameter, and the
    /// result carries an int.
    /// </summary>
    Task<ProcurementActionResult<int>> PostDeliveryAsync(PostDeliveryRequest request, HttpContext? httpContext = null);
    Task<PagedProcurementResult<DeliverySummaryDto>> GetDeliveriesAsync(string? search, int? siteCode, DateTime? fromDate, DateTime? toDate, int page, int pageSize);
    // Supplier Invoice processing — Delivery Notes not yet invoiced, Post Supplier Invoice + reports.
    Task<PagedProcurementResult<UninvoicedDeliveryDto>> GetUninvoicedDeliveriesAsync(string? search, int? siteCode, int page, int pageSize);
    Task<ProcurementActionResult<bool>> PostSupplierInvoiceAsync(PostSupplierInvoiceRequest request, HttpContext? httpContext = null);
    Task<PagedProcurementResult<SupplierInvoiceSummaryDto>> GetInvoicesAsync(string? search, int? siteCode, DateTime? fromDate, DateTime? toDate, int page, int pageSize);

    // Supplier Return — return goods to the supplier.
    Task<IEnumerable<ReturnableItemDto>> GetReturnableItemsAsync(string? search, int? siteCode, string? supplierCode);
    /// <summary>
    /// Posting a return yields a string result, where posting a delivery yields an int and posting
    /// an invoice a bool.
    /// </summary>
    Task<ProcurementActionResult<string>> PostSupplierReturnAsync(PostSupplierReturnRequest request, HttpContext? httpContext = null);
    Task<PagedProcurementResult<SupplierReturnSummaryDto>> GetReturnsAsync(string? search, int? siteCode, DateTime? fromDate, DateTime? toDate, int page, int pageSize);

    // Pricing maintenance.
    Task<PagedProcurementResult<StockPricingItemDto>> GetStockPricingPagedAsync(string? search, int? category, int? siteCode, int page, int pageSize);
    /// <summary>
    /// Takes a batch of stock codes in one call, unlike UpdatePricingAsync, which targets a single
    /// code.
    /// </summary>
    Task<ProcurementActionResult<int>> RecalculatePricesAsync(List<string> stockCodes, HttpContext? httpContext = null);
    Task<ProcurementActionResult<bool>> UpdatePricingAsync(string stockCode, UpdateStockPricingRequest request, HttpContext? httpContext = null);

    // Effective price for a stock item at a site.
    Task<ResolvedStockPriceDto?> GetResolvedItemPriceAsync(string stockCode, int siteCode, int? warehouse = null);

    // Revert a site-specific selling price row back to the global price.
    Task<ProcurementActionResult<bool>> RevertSitePriceToGlobalAsync(string stockCode, int siteCode, HttpContext? httpContext = null);
}
