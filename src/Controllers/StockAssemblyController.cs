/*
 * Exposes HTTP endpoints under api/StockAssembly for BOM recipes, cost previews and assembly
 * orders. Each action passes its route, query or body values straight to the injected
 * IStockAssemblyService and turns the outcome into a status code. Saves, deletes, order creation,
 * approval and rejection also hand the service the current HttpContext, while reads and the cost
 * preview do not. Read actions have no try/catch, so their exceptions reach the framework
 * pipeline. Write actions return 400 for argument errors and 500 for any other exception, with the
 * message in a details field.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
public class StockAssemblyController : ControllerBase
{
    /// <summary>
    /// The service is the controller's only state; it is supplied through the constructor and used
    /// by every action.
    /// </summary>
    private readonly IStockAssemblyService _assemblyService;

    public StockAssemblyController(IStockAssemblyService assemblyService)
    {
        _assemblyService = assemblyService;
    }

    // -------------------------------------------------------------------------
    // BOM Recipes
    // -------------------------------------------------------------------------

    [HttpGet("boms")]
    public async Task<IActionResult> GetBoms(
        [FromQuery] string? search = null,
        [FromQuery] string? stockCode = null,
        [FromQuery] bool? activeOnly = true)
    {
        // activeOnly defaults to true when the query string omits it, so a plain GET asks the
        // service for active recipes only; callers must send activeOnly=false to widen the filter.
        var boms = await _assemblyService.GetBomsAsync(search, stockCode, activeOnly);
        return Ok(boms);
    }

    [HttpGet("boms/{bomId}")]
    public async Task<IActionResult> GetBomById(int bomId)
    {
        var bom = await _assemblyService.GetBomByIdAsync(bomId);
        // A null result is reported as 404 with the id echoed back, e.g. bomId 42 gives "BOM
        // recipe #42 was not found."
        if (bom == null)
            return NotFound(new { error = $"BOM recipe #{bomId} was not found." });

        return Ok(bom);
    }

    [HttpPost("boms")]
    public async Task<IActionResult> SaveBom([FromBody] SaveBomRequest request)
    {
        // ArgumentException is caught ahead of the general Exception so invalid input becomes 400
        // with just its message; C# requires the more specific catch to come first.
        try
        {
            var result = await _assemblyService.SaveBomAsync(request, HttpContext);
            return Ok(result);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to save BOM recipe.", details = ex.Message });
        }
    }

    [HttpDelete("boms/{bomId}")]
    public async Task<IActionResult> DeleteBom(int bomId)
    {
        try
        {
            var success = await _assemblyService.DeleteBomAsync(bomId, HttpContext);
            // Any false result is treated as a missing recipe and answered with 404.
            if (!success)
                return NotFound(new { error = $"BOM recipe #{bomId} not found." });

            return Ok(new { message = "BOM recipe deleted successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to delete BOM recipe.", details = ex.Message });
        }
    }

    [HttpPost("preview-cost")]
    public async Task<IActionResult> PreviewCost([FromBody] CostPreviewRequest request)
    {
        try
        {
            // There is no ArgumentException branch here, so every failure, bad input included, is
            // returned as 500.
            var result = await _assemblyService.PreviewAssemblyCostAsync(request);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to calculate assembly preview cost.", details = ex.Message });
        }
    }

    // -------------------------------------------------------------------------
    // Assembly Orders & Approval
    // -------------------------------------------------------------------------

    [HttpGet("orders")]
    public async Task<IActionResult> GetOrders(
        [FromQuery] int? siteCode = null,
        [FromQuery] string? status = null,
        [FromQuery] string? search = null,
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null)
    {
        // All five filters are optional and forwarded unchanged; date parsing is left to model
        // binding.
        var orders = await _assemblyService.GetAssemblyOrdersAsync(siteCode, status, search, fromDate, toDate);
        return Ok(orders);
    }

    [HttpGet("orders/{assemblyId}")]
    public async Task<IActionResult> GetOrderById(int assemblyId)
    {
        var order = await _assemblyService.GetAssemblyOrderByIdAsync(assemblyId);
        if (order == null)
            return NotFound(new { error = $"Assembly order #{assemblyId} was not found." });

        return Ok(order);
    }

    [HttpPost("orders")]
    public async Task<IActionResult> CreateOrder([FromBody] CreateAssemblyOrderRequest request)
    {
        try
        {
            var result = await _assemblyService.CreateAssemblyOrderAsync(request, HttpContext);
            // CreatedAtAction answers 201 with the result as body and a Location header built from
            // the GetOrderById route, e.g. an AssemblyId of 17 points to
            // api/StockAssembly/orders/17.
            return CreatedAtAction(nameof(GetOrderById), new { assemblyId = result.AssemblyId }, result);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to create assembly order.", details = ex.Message });
        }
    }

    [HttpPost("orders/{assemblyId}/approve")]
    public async Task<IActionResult> ApproveOrder(int assemblyId)
    {
        try
        {
            var result = await _assemblyService.ApproveAssemblyOrderAsync(assemblyId, HttpContext);
            // A failed approval returns 400 carrying the whole result object rather than an error
            // wrapper, so clients read the result's own fields for the reason.
            if (!result.Success)
                return BadRequest(result);

            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to approve assembly order.", details = ex.Message });
        }
    }

    [HttpPost("orders/{assemblyId}/reject")]
    public async Task<IActionResult> RejectOrder(int assemblyId, [FromBody] RejectAssemblyRequest request)
    {
        try
        {
            // False maps to 404, ArgumentException and InvalidOperationException both map to 400
            // with their message, and only other exceptions become 500.
            var success = await _assemblyService.RejectAssemblyOrderAsync(assemblyId, request, HttpContext);
            if (!success)
                return NotFound(new { error = $"Assembly order #{assemblyId} not found." });

            return Ok(new { message = "Assembly order rejected." });
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to reject assembly order.", details = ex.Message });
        }
    }
}
