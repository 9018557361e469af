/*
 * Serves the forecourt shop entirely from the local SQLite repository: product listing, product
 * lookup, checkout and sales history. Checkout flattens the request basket into stock-code and
 * quantity tuples. It then asks the repository to record the sale with enqueueOutbox set and marks
 * the sale offline when the sync service does not report itself online.
 */
using Microsoft.AspNetCore.Mvc;
using JALRODEX.Terminal.Core.Models;
using JALRODEX.Terminal.Data;
using JALRODEX.Terminal.Forecourt;

namespace JALRODEX.Terminal.Api.Controllers;

/// <summary>
/// Request body for checkout. PaymentMode defaults to CASH, and the debtor, vehicle and
/// purchase-order fields stay null when the client omits them.
/// </summary>
public class CheckoutRequest
{
    public string PaymentMode { get; set; } = "CASH";
    public string? DebtorCode { get; set; }
    public string? DebtorName { get; set; }
    public string? VehicleReg { get; set; }
    public string? PurchaseOrder { get; set; }
    public decimal CashTendered { get; set; }
    public List<CartItemRequest> Items { get; set; } = new();
}

public class CartItemRequest
{
    public string StockCode { get; set; } = string.Empty;
    /// <summary>
    /// Quantity defaults to 1 when the JSON omits it, so a bare stock code counts as a single unit.
    /// </summary>
    public decimal Quantity { get; set; } = 1;
}

[ApiController]
[Route("api/[controller]")]
public class ShopController : ControllerBase
{
    private readonly LocalSqliteRepository _localRepo;
    private readonly LocalSyncHostedService _syncService;

    public ShopController(LocalSqliteRepository localRepo, LocalSyncHostedService syncService)
    {
        _localRepo = localRepo;
        _syncService = syncService;
    }

    [HttpGet("products")]
    public async Task<ActionResult<IEnumerable<ShopProduct>>> GetProducts([FromQuery] string? department = null)
    {
        // A null department is passed straight through to the repository, which decides how to
        // treat it.
        var products = await _localRepo.GetShopProductsAsync(department);
        return Ok(products);
    }

    [HttpGet("search")]
    public async Task<ActionResult<ShopProduct>> SearchProduct([FromQuery] string q)
    {
        if (string.IsNullOrWhiteSpace(q)) return BadRequest("Query cannot be empty.");
        // Every product is loaded and matched in memory in two passes. The first pass looks for an
        // exact, case-insensitive barcode match on the trimmed query. Only if that finds nothing
        // does the second pass look for a substring match on stock code or description. For
        // example, with q = " 6001 " a product whose barcode is 6001 wins over one whose
        // description merely contains 6001. Within a pass, the first product in repository order
        // is returned.
        var products = await _localRepo.GetShopProductsAsync();
        
        // Scanned barcodes match Barcode field, StockCode or Description
        var match = products.FirstOrDefault(p => 
            p.Barcode.Equals(q.Trim().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase)) ??
            products.FirstOrDefault(p =>
            p.StockCode.ToLowerInvariant().Contains(q.Trim().ToLowerInvariant()) ||
            p.Description.ToLowerInvariant().Contains(q.Trim().ToLowerInvariant()));

        if (match == null)
        {
            return NotFound(new { error = $"No product found for '{q}'" });
        }
        return Ok(match);
    }

    [HttpPost("checkout")]
    public async Task<ActionResult<ShopSale>> Checkout([FromBody] CheckoutRequest request)
    {
        // A null or empty basket is rejected before the repository is touched, so no sale is
        // attempted.
        if (request.Items == null || !request.Items.Any())
        {
            return BadRequest("Basket is empty.");
        }

        try
        {
            // Items are mapped to (StockCode, Quantity) tuples in basket order. Repeated stock
            // codes stay as separate tuples.
            var itemTuples = request.Items.Select(i => (i.StockCode, i.Quantity)).ToList();
            
            // Written to the local SQLite store; sales made while offline are flagged as pending
            var sale = await _localRepo.CheckoutShopSaleAsync(
                request.PaymentMode,
                request.DebtorCode,
                request.DebtorName,
                request.VehicleReg,
                request.PurchaseOrder,
                request.CashTendered,
                itemTuples,
                isOffline: !_syncService.IsOnline,
                enqueueOutbox: true);

            return Ok(sale);
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpGet("sales-history")]
    public async Task<ActionResult<IEnumerable<ShopSale>>> GetSalesHistory()
    {
        var history = await _localRepo.GetShopSalesHistoryAsync();
        return Ok(history);
    }
}
