using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
[Route("api/fuel-reports")]
public class FuelReportsController : ControllerBase
{
    private readonly ISupplyDataService _supplyDataService;
    private readonly ILogger<FuelReportsController> _logger;

    public FuelReportsController(ISupplyDataService supplyDataService, ILogger<FuelReportsController> logger)
    {
        _supplyDataService = supplyDataService;
        _logger = logger;
    }

    [HttpGet("driver-consumption")]
    public async Task<IActionResult> GetDriverConsumptionReport(
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] int? employeeType = null)
    {
        try
        {
            // All three filters are optional and forwarded as null when omitted; the service
            // decides what a missing date or employee type means.
            var response = await _supplyDataService.GetDriverConsumptionReportAsync(startDate, endDate, employeeType);
            return Ok(new { success = true, data = response.Data, total = response.Total });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting driver consumption report");
            // Any exception becomes a 500 whose body carries ex.Message, and the success flag lets
            // clients branch without checking status codes.
            return StatusCode(500, new { success = false, message = "Error getting driver consumption report", error = ex.Message });
        }
    }

    [HttpGet("driver-consumption/{driverNo}/orders")]
    public async Task<IActionResult> GetDriverConsumptionOrders(
        string driverNo,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null)
    {
        try
        {
            // driverNo comes from the path as a raw string and is passed on unchecked.
            var response = await _supplyDataService.GetDriverConsumptionOrdersAsync(driverNo, startDate, endDate);
            return Ok(new { success = true, data = response.Data, total = response.Total });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting driver consumption orders for driver {DriverNo}", driverNo);
            return StatusCode(500, new { success = false, message = "Error getting driver consumption orders", error = ex.Message });
        }
    }
}
