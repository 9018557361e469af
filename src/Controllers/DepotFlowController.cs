using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Attribute routing with the [controller] token maps these actions under api/DepotFlow, so
    /// renaming the class changes every URL.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class DepotFlowController : ControllerBase
    {
        private readonly IDepotFlowService _depotFlowService;

        public DepotFlowController(IDepotFlowService depotFlowService)
        {
            _depotFlowService = depotFlowService;
        }

        [HttpPost("sync-depots")]
        public async Task<IActionResult> SyncDepots()
        {
            var result = await _depotFlowService.SyncDepotsAsync();
            // Only exactly 200 counts as success here, whereas PushOrder accepts any 2xx, so a 201
            // or 204 from sync is returned through StatusCode instead of Ok.
            if (result.StatusCode == 200)
                return Ok(result);
            // A zero or negative code falls back to 500, so 0 becomes 500 while 404 passes through
            // unchanged, with the result as the body.
            return StatusCode(result.StatusCode > 0 ? result.StatusCode : 500, result);
        }

        [HttpGet("depots")]
        public async Task<IActionResult> GetDepots()
        {
            var depots = await _depotFlowService.GetDepotsAsync();
            // The service result is returned without any status check.
            return Ok(depots);
        }

        [HttpPost("push-order/{orderNo}")]
        public async Task<IActionResult> PushOrder(int orderNo)
        {
            var result = await _depotFlowService.CreateOrderAsync(orderNo);
            // Any 2xx is accepted but rewritten to 200 by Ok, so a service 201 reaches the client
            // as 200.
            if (result.StatusCode >= 200 && result.StatusCode < 300)
                return Ok(result);
            return StatusCode(result.StatusCode > 0 ? result.StatusCode : 500, result);
        }

        [HttpPost("cancel-order/{orderNo}")]
        public async Task<IActionResult> CancelOrder(int orderNo, [FromQuery] string cancelUser = "System")
        {
            var result = await _depotFlowService.CancelOrderAsync(orderNo, cancelUser);
            if (result.StatusCode == 200)
                return Ok(result);
            return StatusCode(result.StatusCode > 0 ? result.StatusCode : 500, result);
        }
    }
}
