/*
 * Maps purchase-order, delivery, supplier-invoice, supplier-return and stock-pricing routes under
 * api/procurement onto IProcurementService, with one service call per action. Each action wraps
 * its call in a try/catch that turns any exception into a 500 carrying a fixed error label plus
 * the exception's message. Read actions return the service result with 200, except that a null
 * order or delivery preview gives 404. Write actions also pass the current HttpContext to the
 * service and turn a result whose Success is false into a 400 with that result as the body. The
 * class itself makes no access check.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
public class ProcurementController : ControllerBase
{
    /// <summary>
    /// The only dependency; every action delegates to it.
    /// </summary>
    private readonly IProcurementService _procurementService;

    public ProcurementController(IProcurementService procurementService)
    {
        _procurementService = procurementService;
    }

    /// <summary>
    /// Every filter is optional and forwarded as given. page and pageSize default to 1 and 20 and
    /// are not validated here.
    /// </summary>
    [HttpGet("orders")]
    public async Task<IActionResult> GetOrders(
        [FromQuery] string? search,
        [FromQuery] string? status,
        [FromQuery] string? supplierCode,
        [FromQuery] int? siteCode,
        [FromQuery] DateTime? fromDate,
        [FromQuery] DateTime? toDate,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20)
    {
        try
        {
            var result = await _procurementService.GetOrdersAsync(search, status, supplierCode, siteCode, fromDate, toDate, page, pageSize);
            return Ok(result);
        }
        catch (Exception ex)
        {
            // The caught exception's Message is copied into the 500 body, so text thrown by the
            // service or database layer reaches the caller.
            return StatusCode(500, new { error = "Error fetching purchase orders", message = ex.Message });
        }
    }

    [HttpGet("orders/{orderNo}")]
    public async Task<IActionResult> GetOrderById(int orderNo)
    {
        try
        {
            // A null result means the order number matched nothing, and it becomes a 404 with the
            // number in the message rather than an empty 200.
            var result = await _procurementService.GetOrderByIdAsync(orderNo);
            if (result == null)
            {
                return NotFound(new { message = $"Purchase Order #{orderNo} not found." });
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error fetching purchase order details", message = ex.Message });
        }
    }

    [HttpPost("orders")]
    public async Task<IActionResult> CreateOrder([FromBody] SavePurchaseOrderRequest request)
    {
        try
        {
            // HttpContext is passed only on writes and is what the service receives about the
            // caller. A result with Success false is returned as the 400 body.
            var result = await _procurementService.CreateOrderAsync(request, HttpContext);
            if (!result.Success)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error creating purchase order", message = ex.Message });
        }
    }

    [HttpPut("orders/{orderNo}")]
    public async Task<IActionResult> UpdateOrder(int orderNo, [FromBody] SavePurchaseOrderRequest request)
    {
        try
        {
            // The order number comes from the route and the new contents from the body; the body
            // is not checked here to carry a matching number.
            var result = await _procurementService.UpdateOrderAsync(orderNo, request, HttpContext);
            if (!result.Success)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error updating purchase order", message = ex.Message });
        }
    }

    [HttpDelete("orders/{orderNo}")]
    public async Task<IActionResult> CancelOrder(int orderNo)
    {
        try
        {
            // Cancelling uses HTTP DELETE on the same route that GetOrderById and UpdateOrder use,
            // so only the verb tells the three apart.
            var result = await _procurementService.CancelOrderAsync(orderNo, HttpContext);
            if (!result.Success)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error cancelling purchase order", message = ex.Message });
        }
    }

    [HttpGet("suppliers")]
    public async Task<IActionResult> GetSuppliers([FromQuery] string? search)
    {
        try
        {
            // search is optional, and the result is returned unpaged.
            var result = await _procurementService.GetSuppliersAsync(search);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error fetching suppliers", message = ex.Message });
        }
    }

    [HttpGet("pending-deliveries")]
    public async Task<IActionResult> GetPendingDeliveries(
        [FromQuery] string? search,
        [FromQuery] int? siteCode,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20)
    {
        try
        {
            // Same paging defaults as the order list, 1 and 20, with an optional site filter.
            var result = await _procurementService.GetPendingDeliveriesAsync(search, siteCode, page, pageSize);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error fetching pending deliveries", message = ex.Message });
        }
    }

    [HttpGet("orders/{orderNo}/delivery-preview")]
    public async Task<IActionResult> GetDeliveryPreview(int orderNo)
    {
        try
        {
            // Uses the same 404 message as GetOrderById, so a missing order looks the same from
            // both routes.
            var result = await _procurementService.GetDeliveryPreviewAsync(orderNo);
            if (result == null)
            {
                return NotFound(new { message = $"Purchase Order #{orderNo} not found." });
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error fetching delivery preview", message = ex.Message });
        }
    }

    [HttpPost("deliveries")]
    public async Task<IActionResult> PostDelivery([FromBody] PostDeliveryRequest request)
    {
        try
        {
            // The deliveries route carries no key, so the service gets everything from the body
            // and HttpContext. Success false gives 400 with the result.
            var result = await _procurementService.PostDeliveryAsync(request, HttpContext);
            if (!result.Success)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error posting delivery", message = ex.Message });
        }
    }

    [HttpGet("deliveries")]
    public async Task<IActionResult> GetDeliveries(
        [FromQuery] string? search,
        [FromQuery] int? siteCode,
        [FromQuery] DateTime? fromDate,
        [FromQuery] DateTime? toDate,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20)
    {
        try
        {
            // The date range is passed through as two independent nullable bounds; either or both
            // may be missing.
            var result = await _procurementService.GetDeliveriesAsync(search, siteCode, fromDate, toDate, page, pageSize);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error fetching delivery history", message = ex.Message });
        }
    }

    [HttpGet("uninvoiced-deliveries")]
    public async Task<IActionResult> GetUninvoicedDeliveries(
        [FromQuery] string? search,
        [FromQuery] int? siteCode,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20)
    {
        try
        {
            // Takes the same filters and defaults as GetPendingDeliveries but calls a separate
            // service method.
            var result = await _procurementService.GetUninvoicedDeliveriesAsync(search, siteCode, page, pageSize);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error fetching uninvoiced deliveries", message = ex.Message });
        }
    }

    [HttpPost("invoices")]
    public async Task<IActionResult> PostSupplierInvoice([FromBody] PostSupplierInvoiceRequest request)
    {
        try
        {
            // Follows the same write pattern as the order actions: a 400 carrying the result when
            // Success is false, and a 500 on an exception.
            var result = await _procurementService.PostSupplierInvoiceAsync(request, HttpContext);
            if (!result.Success)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error posting supplier invoice", message = ex.Message });
        }
    }

    [HttpGet("invoices")]
    public async Task<IActionResult> GetInvoices(
        [FromQuery] string? search,
        [FromQuery] int? siteCode,
        [FromQuery] DateTime? fromDate,
        [FromQuery] DateTime? toDate,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20)
    {
        try
        {
            // Filter and paging parameters match GetDeliveries and GetReturns, so clients can
            // share one query shape across the three history lists.
            var result = await _procurementService.GetInvoicesAsync(search, siteCode, fromDate, toDate, page, pageSize);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error fetching invoices", message = ex.Message });
        }
    }

    [HttpGet("returnable-items")]
    public async Task<IActionResult> GetReturnableItems(
        [FromQuery] string? search,
        [FromQuery] int? siteCode,
        [FromQuery] string? supplierCode)
    {
        try
        {
            // There are no page or pageSize parameters, so the whole filtered list is returned in
            // one response.
            var result = await _procurementService.GetReturnableItemsAsync(search, siteCode, supplierCode);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error fetching returnable items", message = ex.Message });
        }
    }
    
    [HttpPost("returns")]
    public async Task<IActionResult> PostSupplierReturn([FromBody] PostSupplierReturnRequest request)
    {
        try
        {
            // A failed return posting gives 400 with the service result as the body.
            var result = await _procurementService.PostSupplierReturnAsync(request, HttpContext);
            if (!result.Success)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error posting return to supplier", message = ex.Message });
        }
    }

    [HttpGet("returns")]
    public async Task<IActionResult> GetReturns(
        [FromQuery] string? search,
        [FromQuery] int? siteCode,
        [FromQuery] DateTime? fromDate,
        [FromQuery] DateTime? toDate,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20)
    {
        try
        {
            // Takes the same filters and defaults as GetInvoices.
            var result = await _procurementService.GetReturnsAsync(search, siteCode, fromDate, toDate, page, pageSize);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error fetching returns", message = ex.Message });
        }
    }

    [HttpGet("pricing")]
    public async Task<IActionResult> GetStockPricing(
        [FromQuery] string? search,
        [FromQuery] int? category,
        [FromQuery] int? siteCode,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20)
    {
        try
        {
            // category and siteCode are nullable, and a missing value reaches the service as null.
            var result = await _procurementService.GetStockPricingPagedAsync(search, category, siteCode, page, pageSize);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error fetching stock pricing", message = ex.Message });
        }
    }

    [HttpPost("pricing/recalculate")]
    public async Task<IActionResult> RecalculatePrices([FromBody] List<string> stockCodes)
    {
        try
        {
            // The body is a bare JSON array of stock codes. The result is returned with 200
            // whatever it contains, because this action, unlike the other writes, has no Success
            // check.
            var result = await _procurementService.RecalculatePricesAsync(stockCodes, HttpContext);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error recalculating stock prices", message = ex.Message });
        }
    }

    [HttpPut("pricing/{stockCode}")]
    public async Task<IActionResult> UpdatePricing(string stockCode, [FromBody] UpdateStockPricingRequest request)
    {
        try
        {
            // The stock code comes from the route and the new pricing from the body; Success false
            // gives 400.
            var result = await _procurementService.UpdatePricingAsync(stockCode, request, HttpContext);
            if (!result.Success)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error updating pricing", message = ex.Message });
        }
    }

    [HttpGet("pricing/resolved/{stockCode}")]
    public async Task<IActionResult> GetResolvedPrice(
        string stockCode,
        [FromQuery] int siteCode = 1,
        [FromQuery] int? warehouse = null)
    {
        try
        {
            // siteCode defaults to 1 and warehouse to null, so a request with neither resolves the
            // price for site 1 with no warehouse given.
            var result = await _procurementService.GetResolvedItemPriceAsync(stockCode, siteCode, warehouse);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error fetching resolved stock price", message = ex.Message });
        }
    }

    [HttpPost("pricing/{stockCode}/revert-to-global")]
    public async Task<IActionResult> RevertToGlobal(
        string stockCode,
        [FromQuery] int siteCode = 1)
    {
        try
        {
            // siteCode also defaults to 1 here, so omitting it reverts the price for site 1.
            // Success false gives 400 with the result.
            var result = await _procurementService.RevertSitePriceToGlobalAsync(stockCode, siteCode, HttpContext);
            if (!result.Success)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error reverting site price to global", message = ex.Message });
        }
    }
}
