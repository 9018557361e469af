/*
 * Handles POST fetch-orders by passing the request body to the intake service and returning its
 * result as 200 OK, or turning any exception into a logged 400 response.
 */
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        [HttpPost("fetch-orders")]
        public async Task<IActionResult> FetchOrders([FromBody] FetchIntakeOrdersRequestDto request)
        {
            try
            {
                _logger.LogInformation("=== FetchOrders START ===");

                var result = await _service.FetchIntakeOrdersAsync(request);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FetchOrders failed.");

                // The 400 body carries success false and the exception's own message, so service
                // error text reaches the client unchanged.
                return BadRequest(new
                {
                    success = false,
                    message = ex.Message ?? "Failed to fetch orders."
                });
            }
        }
    }
}
