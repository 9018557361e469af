/*
 * ASP.NET Core API controller under api/bbsoft that connects local fuel-order and depot tables to
 * an external ordering service through IBbsoftService. Product sync calls the remote fetch, then
 * answers with the locally stored product list rather than the remote reply. Push and cancel load
 * the order row from dieseltrans, then its depot from diesel_depots by the order's DEPOTCODE, and
 * pass both to the service. Vehicle registration forwards the body after a RegNo check. Service
 * failures become 400 responses carrying the service's message.
 */
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models.Requests;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.Mvc;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/bbsoft")]
public class BbsoftController : ControllerBase
{
    private readonly IBbsoftService _bbsoftService;
    private readonly DbConnectionFactory _dbConnectionFactory;

    public BbsoftController(IBbsoftService bbsoftService, DbConnectionFactory dbConnectionFactory)
    {
        _bbsoftService = bbsoftService;
        _dbConnectionFactory = dbConnectionFactory;
    }

    [HttpPost("sync-products")]
    public async Task<IActionResult> SyncProducts([FromBody] SyncBbsoftProductsRequest request)
    {
        // A null body is tolerated: both values fall back to empty strings and are passed on
        // unchanged.
        var apiKey = request?.ApiKey ?? "";
        var baseUrl = request?.BaseUrl ?? "";
        var result = await _bbsoftService.GetProductsAsync(apiKey, baseUrl);
        // The raw remote content is echoed back so a failed fetch can be diagnosed from the
        // response.
        if (!result.Success) return BadRequest(new { success = false, message = result.Message, raw = result.RawContent });

        // The count is taken from the local list, not from the sync result.
        var products = await _bbsoftService.GetLocalProductsAsync();
        return Ok(new { success = true, message = result.Message, count = products.Count, products });
    }

    [HttpGet("products")]
    public async Task<IActionResult> GetProducts()
    {
        var products = await _bbsoftService.GetLocalProductsAsync();
        return Ok(new { success = true, count = products.Count, products });
    }

    [HttpPost("push-order/{orderNo}")]
    public async Task<IActionResult> PushOrder(int orderNo)
    {
        // Both queries share this connection, which is disposed when the method returns.
        using var conn = _dbConnectionFactory.CreateConnection();

        var order = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM dieseltrans WHERE ODERNO = @OrderNo", new { OrderNo = orderNo });

        if (order == null) return NotFound(new { success = false, message = $"Fuel order #{orderNo} not found." });

        // The cast gives Dapper a parameter member of static type object instead of a dynamic one.
        var depot = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM diesel_depots WHERE DEPOTCODE = @DepotCode", new { DepotCode = (object)order.DEPOTCODE });
        // A missing depot blocks the push, so the service always receives a non-null depot here.
        if (depot == null) return BadRequest(new { success = false, message = $"Fuel depot #{order.DEPOTCODE} not found." });

        var result = await _bbsoftService.CreateOrderAsync(order, depot);
        if (!result.Success) return BadRequest(new { success = false, message = result.Message });

        return Ok(new { success = true, message = result.Message, bbsoftOrderId = result.BbsoftOrderId, pastelRef = result.PastelRef });
    }

    [HttpPost("cancel-order/{orderNo}")]
    public async Task<IActionResult> CancelOrder(int orderNo)
    {
        using var conn = _dbConnectionFactory.CreateConnection();

        var order = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM dieseltrans WHERE ODERNO = @OrderNo", new { OrderNo = orderNo });
        if (order == null) return NotFound(new { success = false, message = $"Fuel order #{orderNo} not found." });

        // Unlike PushOrder, a missing depot does not stop cancellation, so depot may reach the
        // service as null.
        var depot = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM diesel_depots WHERE DEPOTCODE = @DepotCode", new { DepotCode = (object)order.DEPOTCODE });

        // A null PASTELREF becomes an empty string, and trimming removes any padding stored in the
        // column.
        string pastelRef = Convert.ToString(order.PASTELREF ?? "").Trim();

        var result = await _bbsoftService.CancelOrderAsync(orderNo, pastelRef, depot);
        if (!result.Success) return BadRequest(new { success = false, message = result.Message });

        return Ok(new { success = true, message = result.Message });
    }

    [HttpPost("register-vehicle")]
    public async Task<IActionResult> RegisterVehicle([FromBody] BbsoftVehicleDto dto)
    {
        // A whitespace-only RegNo counts as missing, and the request is rejected before the
        // service is called.
        if (dto == null || string.IsNullOrWhiteSpace(dto.RegNo))
            return BadRequest(new { success = false, message = "regNo is required." });
        var result = await _bbsoftService.RegisterVehicleAsync(dto);
        if (!result.Success) return BadRequest(new { success = false, message = result.Message });
        return Ok(new { success = true, message = result.Message });
    }
}
