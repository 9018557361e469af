/*
 * Exposes HTTP endpoints under api/Tdn that forward depot syncing and listing, order push and
 * cancel, and vehicle and driver provisioning to an injected ITdnService. Each action awaits one
 * service call and maps its outcome to 200 or 400. Calls that return a TdnResponse send that
 * object back whole, with the status code chosen by its Status flag. The provisioning calls return
 * a bool, which the action wraps in an ApiResponse message after first checking its required query
 * parameters.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Both properties start as empty strings, so a new instance never holds null in them unless
    /// one is set explicitly.
    /// </summary>
    public class LookupItemDto
    {
        public string Code { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    [ApiController]
    [Route("api/[controller]")]
    public class TdnController : ControllerBase
    {
        private readonly ITdnService _tdnService;

        public TdnController(ITdnService tdnService)
        {
            _tdnService = tdnService;
        }

        [HttpPost("sync-depots")]
        public async Task<IActionResult> SyncDepots()
        {
            var result = await _tdnService.SyncDepotsAsync();
            // The same result object is the body on success and failure alike; only the HTTP
            // status code differs.
            return result.Status ? Ok(result) : BadRequest(result);
        }

        [HttpGet("depots")]
        public async Task<IActionResult> GetDepots()
        {
            var depots = await _tdnService.GetDepotsAsync();
            return Ok(depots);
        }

        [HttpPost("push-order/{orderNo}")]
        public async Task<IActionResult> PushOrder(int orderNo)
        {
            var result = await _tdnService.CreateOrderAsync(orderNo);
            return result.Status ? Ok(result) : BadRequest(result);
        }

        [HttpPost("cancel-order/{orderNo}")]
        public async Task<IActionResult> CancelOrder(int orderNo, [FromQuery] string cancelUser = "System")
        {
            var result = await _tdnService.CancelOrderAsync(orderNo, cancelUser);
            return result.Status ? Ok(result) : BadRequest(result);
        }

        [HttpPost("provision-vehicle")]
        public async Task<IActionResult> ProvisionVehicle([FromQuery] string regNo, [FromQuery] string organisationId)
        {
            // Whitespace-only values count as missing, so regNo=" " gets a 400 before the service
            // is ever called.
            if (string.IsNullOrWhiteSpace(regNo) || string.IsNullOrWhiteSpace(organisationId))
            {
                return BadRequest(new ApiResponse<string>("regNo and organisationId are required."));
            }

            var result = await _tdnService.ProvisionVehicleAsync(regNo, organisationId);
            return result ? Ok(ApiResponse<bool>.Success(true, "Vehicle provisioned successfully")) : BadRequest(ApiResponse<bool>.Error("Failed to provision vehicle"));
        }

        [HttpPost("provision-driver")]
        public async Task<IActionResult> ProvisionDriver([FromQuery] string driverCode, [FromQuery] string cellNumber, [FromQuery] string organisationId)
        {
            // cellNumber is optional: it is not validated, and a missing value reaches the service
            // as an empty string rather than null.
            if (string.IsNullOrWhiteSpace(driverCode) || string.IsNullOrWhiteSpace(organisationId))
            {
                return BadRequest(new ApiResponse<string>("driverCode and organisationId are required."));
            }

            var result = await _tdnService.ProvisionDriverAsync(driverCode, cellNumber ?? "", organisationId);
            return result ? Ok(ApiResponse<bool>.Success(true, "Driver provisioned successfully")) : BadRequest(ApiResponse<bool>.Error("Failed to provision driver"));
        }
    }
}
