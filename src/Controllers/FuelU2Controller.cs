/*
 * Exposes HTTP endpoints that forward each request to IFuelU2Service and turn its result into a
 * response. The sync, order and provisioning calls map a true Status or success flag to 200 and a
 * false one to 400. The test-connection and manual-pull calls always answer 200, and the read
 * endpoints return the service data as is. The three request classes are JSON bodies for the
 * test-connection and provisioning routes. The controller keeps no state beyond the injected
 * service.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public class FuelU2TestConnectionReq
    {
        public string? SupplierCode { get; set; }
        public string? ApiUrl { get; set; }
        public string? Email { get; set; }
        public string? Password { get; set; }
        /// <summary>
        /// Defaults to true, so a body that omits this field still asks for a catalog sync; the
        /// action also falls back to true when the whole body is missing.
        /// </summary>
        public bool SyncCatalog { get; set; } = true;
    }

    public class FuelU2ProvisionDriverReq
    {
        public string DriverName { get; set; } = string.Empty;
        public string CellNumber { get; set; } = string.Empty;
    }

    public class FuelU2ProvisionVehicleReq
    {
        public string RegNo { get; set; } = string.Empty;
        public int Capacity { get; set; }
    }

    [ApiController]
    [Route("api/[controller]")]
    public class FuelU2Controller : ControllerBase
    {
        private readonly IFuelU2Service _fuelU2Service;

        public FuelU2Controller(IFuelU2Service fuelU2Service)
        {
            _fuelU2Service = fuelU2Service;
        }

        [HttpPost("sync-all")]
        public async Task<IActionResult> SyncAll([FromQuery] string? supplierCode = null)
        {
            var result = await _fuelU2Service.SyncAllAsync(supplierCode);
            // Emits several values under two names with identical content (success/status,
            // message/msg, depotCount/depotsCount) and renames product fields: Id becomes
            // productId, Name becomes fuelName and Number becomes productCode.
            var formatted = new
            {
                success = result.Status,
                status = result.Status,
                message = result.Msg,
                msg = result.Msg,
                depotCount = result.DepotsCount,
                depotsCount = result.DepotsCount,
                productCount = result.ProductsCount,
                customerName = result.CustomerName,
                customerId = result.CustomerId,
                depots = result.Depots.Select(d => new { id = d.Id, name = d.Name }),
                products = result.Products.Select(p => new { productId = p.Id, fuelName = p.Name, productCode = p.Number })
            };

            // The same body is sent on both paths; only the status code differs, 200 when Status
            // is true and 400 otherwise.
            if (result.Status)
            {
                return Ok(formatted);
            }
            return BadRequest(formatted);
        }

        [HttpPost("test-connection")]
        public async Task<IActionResult> TestConnection([FromBody] FuelU2TestConnectionReq? req = null)
        {
            // With no body, req is null, so every connection field is passed as null and
            // SyncCatalog falls back to true.
            var result = await _fuelU2Service.TestConnectionAsync(req?.SupplierCode, req?.ApiUrl, req?.Email, req?.Password, req?.SyncCatalog ?? true);
            // Answers 200 whatever result.Status holds, so callers must read success or status
            // from the body; only the names of the first five depots are listed, while depotCount
            // still reports the full count.
            return Ok(new
            {
                success = result.Status,
                status = result.Status,
                message = result.Msg,
                customerName = result.CustomerName,
                customerId = result.CustomerId,
                depotCount = result.DepotsCount,
                productCount = result.ProductsCount,
                depots = result.Depots.Take(5).Select(d => d.Name).ToList()
            });
        }

        [HttpPost("sync-products")]
        public async Task<IActionResult> SyncProducts([FromQuery] string? supplierCode = null)
        {
            var result = await _fuelU2Service.SyncProductsAsync(supplierCode);
            // Here the service result is serialized unchanged, unlike the reshaped sync-all
            // response.
            if (result.Status)
            {
                return Ok(result);
            }
            return BadRequest(result);
        }

        [HttpPost("sync-depots")]
        public async Task<IActionResult> SyncDepots([FromQuery] string? supplierCode = null)
        {
            var result = await _fuelU2Service.SyncDepotsAsync(supplierCode);
            if (result.Status)
            {
                return Ok(result);
            }
            return BadRequest(result);
        }

        [HttpGet("products")]
        public async Task<IActionResult> GetProducts()
        {
            var products = await _fuelU2Service.GetProductsAsync();
            return Ok(products);
        }

        [HttpGet("depots")]
        public async Task<IActionResult> GetDepots()
        {
            var depots = await _fuelU2Service.GetDepotsAsync();
            return Ok(depots);
        }

        [HttpPost("push-order/{orderNo}")]
        public async Task<IActionResult> PushOrder(int orderNo)
        {
            var result = await _fuelU2Service.CreateOrderAsync(orderNo);
            if (result.Status)
            {
                return Ok(result);
            }
            return BadRequest(result);
        }

        [HttpPost("cancel-order/{orderNo}")]
        public async Task<IActionResult> CancelOrder(int orderNo, [FromQuery] string cancelUser = "System")
        {
            // cancelUser is "System" when the query string omits it.
            var result = await _fuelU2Service.CancelOrderAsync(orderNo, cancelUser);
            if (result.Status)
            {
                return Ok(result);
            }
            return BadRequest(result);
        }

        // ── Manual "Pull Transaction Data" ────────────────────────────────────────
        [HttpPost("pull-invoices")]
        [HttpPost("pull-transactions")]
        public async Task<IActionResult> PullInvoices([FromQuery] string? triggeredBy = null)
        {
            // The acting user is taken from the triggeredBy query value first, then the
            // X-User-Code header, then the literal MANUAL; a supplied value is trimmed and
            // upper-cased, so " ops1 " becomes "OPS1".
            var user = !string.IsNullOrWhiteSpace(triggeredBy)
                ? triggeredBy.Trim().ToUpperInvariant()
                : Request.Headers.TryGetValue("X-User-Code", out var h) && !string.IsNullOrWhiteSpace(h)
                    ? h.ToString().Trim().ToUpperInvariant()
                    : "MANUAL";

            // The source label is fixed to MANUAL and the resolved user is passed separately; the
            // request's abort token goes to the service, and the result is returned with 200
            // whatever it contains.
            var result = await _fuelU2Service.PullAndFinalizeOrdersAsync("MANUAL", user, HttpContext.RequestAborted);
            return Ok(result);
        }

        // ── Provisioning Routes ────────────────────────────────────────────────────

        [HttpPost("provision-driver")]
        public async Task<IActionResult> ProvisionDriver([FromBody] FuelU2ProvisionDriverReq req)
        {
            // The service returns a bare bool, so the response carries a fixed message and no
            // detail about why provisioning failed.
            var success = await _fuelU2Service.ProvisionDriverAsync(req.DriverName, req.CellNumber);
            if (success)
            {
                return Ok(new { status = true, message = "Driver provisioned successfully." });
            }
            return BadRequest(new { status = false, message = "Driver provisioning failed." });
        }

        [HttpPost("provision-vehicle")]
        public async Task<IActionResult> ProvisionVehicle([FromBody] FuelU2ProvisionVehicleReq req)
        {
            var success = await _fuelU2Service.ProvisionVehicleAsync(req.RegNo, req.Capacity);
            if (success)
            {
                return Ok(new { status = true, message = "Vehicle provisioned successfully." });
            }
            return BadRequest(new { status = false, message = "Vehicle provisioning failed." });
        }
    }
}
