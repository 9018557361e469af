/*
 * Serves one driver's consumption orders over HTTP GET, optionally bounded by start and end dates,
 * and wraps the service result in a JSON envelope with a success flag.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelReportsController : ControllerBase
{
    private readonly ISupplyDataService _supplyDataService;
    private readonly ILogger<FuelReportsController> _logger;

    /// <summary>
    /// Both dates are optional query parameters and reach the service as null when omitted.
    /// </summary>
    [HttpGet("driver-consumption/{driverNo}/orders")]
    public async Task<IActionResult> GetDriverConsumptionOrders(
        string driverNo,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null)
    {
        try
        {
            var response = await _supplyDataService.GetDriverConsumptionOrdersAsync(driverNo, startDate, endDate);
            return Ok(new { success = true, data = response.Data, total = response.Total });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting driver consumption orders for driver {DriverNo}", driverNo);
            // Any exception becomes a 500 response whose body carries success false and the
            // exception message.
            return StatusCode(500, new { success = false, message = "Error getting driver consumption orders", error = ex.Message });
        }
    }
}
