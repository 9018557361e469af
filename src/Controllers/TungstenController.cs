/*
 * Exposes Tungsten depot and order operations over HTTP under api/Tungsten, handing each request
 * to the injected service. The write actions answer 400 when the service's result has a false
 * Status.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class TungstenController : ControllerBase
    {
        private readonly ITungstenService _tungstenService;

        public TungstenController(ITungstenService tungstenService)
        {
            _tungstenService = tungstenService;
        }

        [HttpPost("sync-depots")]
        public async Task<IActionResult> SyncDepots()
        {
            var result = await _tungstenService.SyncDepotsAsync();
            // A failed result is still sent in full as the 400 body, so callers get the service's
            // details either way.
            return result.Status ? Ok(result) : BadRequest(result);
        }

        [HttpGet("depots")]
        public async Task<IActionResult> GetDepots()
        {
            var result = await _tungstenService.GetDepotsAsync();
            // There is no Status check here, so the result is always returned with 200.
            return Ok(result);
        }

        [HttpPost("push-order/{orderNo}")]
        public async Task<IActionResult> PushOrder(int orderNo)
        {
            var result = await _tungstenService.CreateOrderAsync(orderNo);
            return result.Status ? Ok(result) : BadRequest(result);
        }

        [HttpPost("cancel-order/{orderNo}")]
        public async Task<IActionResult> CancelOrder(int orderNo, [FromQuery] string cancelUser = "System")
        {
            var result = await _tungstenService.CancelOrderAsync(orderNo, cancelUser);
            return result.Status ? Ok(result) : BadRequest(result);
        }
    }
}
