/*
 * Exposes the bulk fuel purchase order endpoints under api/bulk-fuel as thin HTTP wrappers around
 * IBulkFuelService. Each action makes one service call and turns its outcome into a status code:
 * an exception becomes 500 with a short error text plus the exception message, and a null or empty
 * lookup becomes 404. Write actions return the service's result object as 400 when its Success is
 * false and as 200 otherwise. Those actions also pass the current HttpContext through to the
 * service. The controller holds no state of its own beyond the injected service.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/bulk-fuel")]
public class BulkFuelController : ControllerBase
{
    /// <summary>
    /// Every action delegates to this one injected service, so behaviour such as filtering,
    /// validation of order contents and PDF layout lives there.
    /// </summary>
    private readonly IBulkFuelService _bulkFuelService;

    public BulkFuelController(IBulkFuelService bulkFuelService)
    {
        _bulkFuelService = bulkFuelService;
    }

    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups()
    {
        try
        {
            var result = await _bulkFuelService.GetLookupsAsync();
            return Ok(result);
        }
        catch (Exception ex)
        {
            // The raw exception message goes back to the caller in the body, next to a fixed error
            // label for the endpoint.
            return StatusCode(500, new { error = "Error loading Bulk Fuel lookups", message = ex.Message });
        }
    }

    [HttpGet("depot-cost-price")]
    public async Task<IActionResult> GetDepotCostPrice([FromQuery] int depotCode, [FromQuery] DateTime? orderDate)
    {
        // Zero or negative depot codes are rejected here, before the service is called, so the
        // service only sees positive codes.
        if (depotCode <= 0)
        {
            return BadRequest(new { error = "Valid depotCode is required." });
        }

        try
        {
            // A missing orderDate falls back to DateTime.Today, which is the server's local date
            // at midnight, not the client's date.
            var result = await _bulkFuelService.GetDepotCostPriceAsync(depotCode, orderDate ?? DateTime.Today);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error looking up depot cost price", message = ex.Message });
        }
    }

    [HttpGet("orders")]
    public async Task<IActionResult> GetOrders(
        [FromQuery] string? search = null,
        [FromQuery] string? status = null,
        [FromQuery] int? depotCode = null,
        [FromQuery] string? supplierCode = null,
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25)
    {
        try
        {
            // All filters are optional and go to the service unchanged. Page and pageSize default
            // to 1 and 25 and are not range-checked here, so values such as 0 or -5 reach the
            // service as given.
            var result = await _bulkFuelService.GetOrdersAsync(search, status, depotCode, supplierCode, fromDate, toDate, page, pageSize);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error loading Bulk Fuel orders", message = ex.Message });
        }
    }

    [HttpGet("orders/{bulkOrderNo:int}")]
    public async Task<IActionResult> GetOrderById(int bulkOrderNo)
    {
        try
        {
            var result = await _bulkFuelService.GetOrderByIdAsync(bulkOrderNo);
            // The service signals an unknown order number with null, which maps to 404 instead of
            // an empty 200.
            if (result == null)
            {
                return NotFound(new { error = $"Bulk Fuel Order #{bulkOrderNo} not found." });
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error loading Bulk Fuel Order details", message = ex.Message });
        }
    }

    [HttpPost("orders")]
    public async Task<IActionResult> CreateOrder([FromBody] SaveBulkFuelOrderRequest request)
    {
        try
        {
            var result = await _bulkFuelService.CreateOrderAsync(request, HttpContext);
            // A failed result is returned whole with 400, so the client gets the service's own
            // failure details. Only thrown exceptions produce 500.
            if (!result.Success)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error creating Bulk Fuel Purchase Order", message = ex.Message });
        }
    }

    [HttpPut("orders/{bulkOrderNo:int}")]
    public async Task<IActionResult> UpdateOrder(int bulkOrderNo, [FromBody] SaveBulkFuelOrderRequest request)
    {
        try
        {
            var result = await _bulkFuelService.UpdateOrderAsync(bulkOrderNo, request, HttpContext);
            if (!result.Success)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error updating Bulk Fuel Purchase Order", message = ex.Message });
        }
    }

    [HttpPost("orders/{bulkOrderNo:int}/cancel")]
    public async Task<IActionResult> CancelOrder(int bulkOrderNo, [FromBody] CancelBulkFuelOrderRequest request)
    {
        try
        {
            // A null body is replaced by a default request, so the service never receives null
            // here.
            var result = await _bulkFuelService.CancelOrderAsync(bulkOrderNo, request ?? new CancelBulkFuelOrderRequest(), HttpContext);
            if (!result.Success)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error cancelling Bulk Fuel Purchase Order", message = ex.Message });
        }
    }

    [HttpPost("orders/{bulkOrderNo:int}/delivery")]
    public async Task<IActionResult> CaptureDelivery(int bulkOrderNo, [FromBody] CaptureBulkDeliveryRequest request)
    {
        try
        {
            // The route number and the body are passed separately; this action does not check
            // whether they agree.
            var result = await _bulkFuelService.CaptureDeliveryAsync(bulkOrderNo, request, HttpContext);
            if (!result.Success)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error capturing Delivery Note", message = ex.Message });
        }
    }

    [HttpPost("orders/{bulkOrderNo:int}/invoice")]
    public async Task<IActionResult> CaptureInvoice(int bulkOrderNo, [FromBody] CaptureBulkInvoiceRequest request)
    {
        try
        {
            var result = await _bulkFuelService.CaptureInvoiceAsync(bulkOrderNo, request, HttpContext);
            if (!result.Success)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error capturing Supplier Invoice", message = ex.Message });
        }
    }

    [HttpGet("orders/{bulkOrderNo:int}/pdf")]
    public async Task<IActionResult> DownloadPurchaseOrderPdf(int bulkOrderNo)
    {
        try
        {
            var bytes = await _bulkFuelService.GeneratePurchaseOrderPdfAsync(bulkOrderNo);
            // Both null and a zero-length array are read as a missing order, so an empty PDF is
            // never sent.
            if (bytes == null || bytes.Length == 0)
            {
                return NotFound(new { error = $"Bulk Fuel Order #{bulkOrderNo} not found." });
            }

            // D5 pads to five digits: order 42 gives Fuel_Purchase_Order_B00042.pdf, while 123456
            // keeps all six digits.
            var sourceDoc = $"Fuel_Purchase_Order_B{bulkOrderNo:D5}.pdf";
            return File(bytes, "application/pdf", sourceDoc);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Error generating Fuel Purchase Order PDF", message = ex.Message });
        }
    }
}
