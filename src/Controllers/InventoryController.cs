/*
 * An ASP.NET Core API controller that turns HTTP requests into calls on an injected
 * IInventoryService and maps the results and exceptions to status codes. Query and route values go
 * to the service mostly unchecked. The one validation here is a blank check in
 * GetGlobalAvailability. Write endpoints also pass the current HttpContext along with the body.
 * Exception types map per endpoint: ArgumentException to 400, KeyNotFoundException to 404, and
 * InvalidOperationException to 409 or 400. Other exceptions become 500 with the message in a
 * summary field, except serial insertion, which returns 400. GRN, transfer and bulk-link calls
 * report failure through a Success flag instead.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// With ApiController, a body that fails model binding or validation gets an automatic 400 before
/// the action runs, and the route token resolves to api/Inventory.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class InventoryController : ControllerBase
{
    /// <summary>
    /// This is the only dependency, so every lookup, write and business rule sits behind this
    /// interface.
    /// </summary>
    private readonly IInventoryService _inventoryService;

    /// <summary>
    /// Resolved by the dependency injection container for each controller instance.
    /// </summary>
    public InventoryController(IInventoryService inventoryService)
    {
        _inventoryService = inventoryService;
    }

    [HttpGet("availability/{stockCode}")]
    public async Task<IActionResult> GetGlobalAvailability(string stockCode)
    {
        // A whitespace-only code, such as an encoded space, is rejected with 400 before the
        // service is called.
        if (string.IsNullOrWhiteSpace(stockCode))
        {
            return BadRequest(new { message = "Stock code is required." });
        }

        var result = await _inventoryService.GetGlobalStockAvailabilityAsync(stockCode);
        // A null result means the code has no master catalog entry, so it maps to 404 and not to
        // an empty 200.
        if (result == null)
        {
            return NotFound(new { message = $"Stock item '{stockCode}' was not found in the master catalog." });
        }

        return Ok(result);
    }

    /// <summary>
    /// The flags default to false and category to null, so a bare call with no query string
    /// searches unfiltered, starting at page 1 with 20 rows per page. The page values are not
    /// range-checked here.
    /// </summary>
    [HttpGet("availability")]
    public async Task<IActionResult> SearchGlobalAvailability(
        [FromQuery] string? search = null,
        [FromQuery] int? category = null,
        [FromQuery] bool serializedOnly = false,
        [FromQuery] bool availableOnly = false,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20)
    {
        var result = await _inventoryService.SearchGlobalAvailabilityAsync(search, category, serializedOnly, availableOnly, page, pageSize);
        return Ok(result);
    }

    /// <summary>
    /// Unlike the other list endpoints, this one packs its query values into a
    /// SiteInventoryFilterRequest object instead of passing them as separate arguments.
    /// </summary>
    [HttpGet("vw-site-inventory")]
    public async Task<IActionResult> GetSiteInventory(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        [FromQuery] string? search = null,
        [FromQuery] int? siteCode = null,
        [FromQuery] int? warehouse = null,
        [FromQuery] int? category = null,
        [FromQuery] bool serializedOnly = false,
        [FromQuery] bool availableOnly = false)
    {
        // For example, ?siteCode=3&availableOnly=true yields Page 1, PageSize 20, SiteCode 3,
        // AvailableOnly true, and every other filter null or false.
        var request = new SiteInventoryFilterRequest
        {
            Page = page,
            PageSize = pageSize,
            Search = search,
            SiteCode = siteCode,
            Warehouse = warehouse,
            Category = category,
            SerializedOnly = serializedOnly,
            AvailableOnly = availableOnly
        };

        var result = await _inventoryService.GetSiteInventoryPagedAsync(request);
        return Ok(result);
    }

    /// <summary>
    /// The suspended and serialized filters are nullable bools, so an omitted value reaches the
    /// service as null, which is kept distinct from an explicit false.
    /// </summary>
    [HttpGet("stockmain")]
    public async Task<IActionResult> GetStockMain(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        [FromQuery] string? search = null,
        [FromQuery] int? category = null,
        [FromQuery] int? systemType = null,
        [FromQuery] bool? suspended = null,
        [FromQuery] bool? serialized = null)
    {
        // The service takes the filters first and the paging values last, which is not the order
        // of the query parameters above.
        var result = await _inventoryService.GetStockMainPagedAsync(search, category, systemType, suspended, serialized, page, pageSize);
        return Ok(result);
    }

    [HttpGet("systemtypes")]
    public async Task<IActionResult> GetSystemTypes()
    {
        var types = await _inventoryService.GetSystemTypesAsync();
        return Ok(types);
    }

    [HttpGet("stockmain/{stockcode}")]
    public async Task<IActionResult> GetStockMainByCode(string stockcode)
    {
        // No blank check is made here, and a null item becomes 404.
        var item = await _inventoryService.GetStockMainByCodeAsync(stockcode);
        if (item == null)
        {
            return NotFound(new { message = $"Stock item '{stockcode}' not found." });
        }
        return Ok(item);
    }

    [HttpPost("stockmain")]
    public async Task<IActionResult> CreateStockMain([FromBody] SaveStockMainRequest request)
    {
        // The general Exception clause must stay last, or it would catch the specific types first
        // and change the status codes.
        try
        {
            await _inventoryService.CreateStockMainAsync(request, HttpContext);
            // The location is built from GetStockMainByCode using the route value name stockcode,
            // which must match that action's parameter. The code is trimmed, so a body StockCode
            // of " AB1 " links to stockmain/AB1.
            return CreatedAtAction(nameof(GetStockMainByCode), new { stockcode = request.StockCode.Trim() }, new { 
                stockCode = request.StockCode.Trim(), 
                message = "Stock item created successfully in master catalog." 
            });
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            // Here an InvalidOperationException from the service becomes 409 Conflict, while the
            // other endpoints map the same type to 400.
            return Conflict(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            // The raw exception message is returned to the caller in the summary field.
            return StatusCode(500, new { message = "Failed to create master stock item.", summary = ex.Message });
        }
    }

    /// <summary>
    /// The item is identified by the route value, and the body only supplies the new field values.
    /// </summary>
    [HttpPut("stockmain/{stockcode}")]
    public async Task<IActionResult> UpdateStockMain(string stockcode, [FromBody] SaveStockMainRequest request)
    {
        try
        {
            await _inventoryService.UpdateStockMainAsync(stockcode, request, HttpContext);
            return Ok(new { message = "Stock item updated successfully in master catalog." });
        }
        catch (KeyNotFoundException ex)
        {
            return NotFound(new { message = ex.Message });
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to update master stock item.", summary = ex.Message });
        }
    }

    [HttpDelete("stockmain/{stockcode}")]
    public async Task<IActionResult> DeleteStockMain(string stockcode)
    {
        try
        {
            var deleted = await _inventoryService.DeleteStockMainAsync(stockcode, HttpContext);
            // A false return means nothing matched the code, so the call answers 404. Refusals
            // from the service arrive as InvalidOperationException and become 400.
            if (!deleted)
            {
                return NotFound(new { message = $"Stock item '{stockcode}' not found." });
            }
            return Ok(new { message = "Master stock item deleted successfully." });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to delete master stock item.", summary = ex.Message });
        }
    }

    // Direct Sites Lookup List
    [HttpGet("sites")]
    public async Task<IActionResult> GetSites()
    {
        // This call has no try/catch, so any exception from the service goes to the framework's
        // error handling.
        var sites = await _inventoryService.GetAvailableSitesAsync();
        return Ok(sites);
    }

    // Item Site Link Endpoints
    [HttpGet("stockmain/{stockcode}/sites")]
    public async Task<IActionResult> GetStockSiteLinks(string stockcode)
    {
        try
        {
            var result = await _inventoryService.GetStockSiteLinksAsync(stockcode);
            return Ok(result);
        }
        catch (KeyNotFoundException ex)
        {
            // A KeyNotFoundException from the service becomes 404 here, while a known item with no
            // links comes back as a normal 200 result.
            return NotFound(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to retrieve site links.", summary = ex.Message });
        }
    }

    [HttpPost("stockmain/{stockcode}/sites")]
    public async Task<IActionResult> UpdateStockSiteLinks(string stockcode, [FromBody] UpdateItemSiteLinksRequest request)
    {
        try
        {
            // Only the SiteLinks collection of the body is forwarded, so any other property on the
            // request is ignored here.
            await _inventoryService.UpdateStockSiteLinksAsync(stockcode, request.SiteLinks, HttpContext);
            return Ok(new { message = $"Successfully updated site links for item '{stockcode}'." });
        }
        catch (KeyNotFoundException ex)
        {
            return NotFound(new { message = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to update site links.", summary = ex.Message });
        }
    }

    /// <summary>
    /// The default pageSize here is 50, compared with 20 on the other paged endpoints. The
    /// linkedOnly filter is nullable, so leaving it out is distinct from passing false.
    /// </summary>
    [HttpGet("sites/{siteCode}/catalog-links")]
    public async Task<IActionResult> GetSiteCatalogLinks(
        int siteCode,
        [FromQuery] string? search = null,
        [FromQuery] int? category = null,
        [FromQuery] bool? linkedOnly = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        try
        {
            var result = await _inventoryService.GetSiteCatalogLinksAsync(siteCode, search, category, linkedOnly, page, pageSize);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to retrieve site catalog links.", summary = ex.Message });
        }
    }

    [HttpPost("sites/{siteCode}/bulk-links")]
    public async Task<IActionResult> BulkUpdateSiteLinks(int siteCode, [FromBody] BulkSiteLinkRequest request)
    {
        try
        {
            var result = await _inventoryService.BulkUpdateSiteLinksAsync(siteCode, request, HttpContext);
            // On failure the whole result object is returned as the 400 body, so clients read the
            // same shape whether the call succeeds or fails.
            if (!result.Success)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to bulk update site links.", summary = ex.Message });
        }
    }

    // Consolidated Site Stock Balance Endpoint
    [HttpGet("stock")]
    public async Task<IActionResult> GetStockBalances(
        [FromQuery] string? stockCode = null, 
        [FromQuery] int? siteCode = null, 
        [FromQuery] int? warehouse = null)
    {
        // Every filter is optional, and any that are omitted reach the service as null.
        var items = await _inventoryService.GetStockBalancesAsync(stockCode, siteCode, warehouse);
        return Ok(items);
    }

    [HttpPost("stock")]
    public async Task<IActionResult> SaveStockBalance([FromBody] SaveStockBalanceRequest request)
    {
        try
        {
            // ArgumentException and InvalidOperationException both become 400, while
            // KeyNotFoundException becomes 404.
            await _inventoryService.SaveStockBalanceAsync(request, HttpContext);
            return Ok(new { message = "Site stock balance saved successfully." });
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
        catch (KeyNotFoundException ex)
        {
            return NotFound(new { message = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to save site stock balance.", summary = ex.Message });
        }
    }

    // Serial Endpoints
    [HttpGet("serials")]
    public async Task<IActionResult> GetStockSerials(
        [FromQuery] string? stockCode = null, 
        [FromQuery] int? siteCode = null, 
        [FromQuery] int? warehouse = null, 
        [FromQuery] string? status = null)
    {
        var items = await _inventoryService.GetStockSerialsAsync(stockCode, siteCode, warehouse, status);
        return Ok(items);
    }

    [HttpPost("serials")]
    public async Task<IActionResult> AddStockSerial([FromBody] SaveStockSerialRequest request)
    {
        try
        {
            // The value returned by the service goes back to the client under the name
            // stockCodeId.
            var generatedId = await _inventoryService.AddStockSerialAsync(request, HttpContext);
            return Ok(new { stockCodeId = generatedId, message = "Serial number added successfully and synchronized with site stock." });
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
        catch (KeyNotFoundException ex)
        {
            return NotFound(new { message = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            // Unlike the other endpoints, unexpected exceptions here yield 400 instead of 500,
            // with a message that points to a possible existing serial for the site.
            return BadRequest(new { message = "Failed to insert serial number. It may already exist for this site.", summary = ex.Message });
        }
    }

    [HttpGet("serials/validate")]
    public async Task<IActionResult> ValidateSiteSerials([FromQuery] string stockCode, [FromQuery] int siteCode)
    {
        // The result is always returned as 200, whatever it reports about consistency. There is no
        // try/catch, so service errors go to the framework pipeline.
        var result = await _inventoryService.ValidateSiteSerialConsistencyAsync(stockCode, siteCode);
        return Ok(result);
    }

    // Supplier Costs
    [HttpGet("supplier-costs")]
    public async Task<IActionResult> GetSupplierCosts(
        [FromQuery] string? stockCode = null, 
        [FromQuery] int? siteCode = null, 
        [FromQuery] int? supplierId = null)
    {
        var items = await _inventoryService.GetSupplierCostsAsync(stockCode, siteCode, supplierId);
        return Ok(items);
    }

    [HttpPost("supplier-costs")]
    public async Task<IActionResult> SaveSupplierCost([FromBody] SaveSupplierCostRequest request)
    {
        try
        {
            // Only ArgumentException is mapped to 400, and every other failure becomes 500.
            await _inventoryService.SaveSupplierCostAsync(request, HttpContext);
            return Ok(new { message = "Supplier cost matrix saved successfully for site." });
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to save supplier cost.", summary = ex.Message });
        }
    }

    // GRN Post
    [HttpPost("grn-post")]
    public async Task<IActionResult> PostGRN([FromBody] GrnPostRequest request)
    {
        // There is no try/catch here, so exceptions from the service propagate, and a
        // business-level failure shows only through result.Success.
        var result = await _inventoryService.PostGrnAsync(request, HttpContext);
        if (!result.Success)
        {
            // The failed result itself is the response body, so its contents reach the client
            // along with the 400.
            return BadRequest(result);
        }
        return Ok(result);
    }

    // Stock Transfer
    [HttpPost("transfer")]
    public async Task<IActionResult> TransferStock([FromBody] StockTransferRequest request)
    {
        // This follows the same pattern as PostGRN: Success false becomes 400 with the result as
        // the body, and thrown exceptions are not caught.
        var result = await _inventoryService.TransferStockAsync(request, HttpContext);
        if (!result.Success)
        {
            return BadRequest(result);
        }
        return Ok(result);
    }
}
