/*
 * Two POST endpoints return a GuardScanResult whose vehicle and driver details are mostly fixed
 * values. The registration comes from the request, and expiry dates are computed relative to
 * today. In both endpoints, an "EXP" substring in the scanned text switches the PrDP fields to an
 * expired, RED_EXPIRED state.
 */
using Microsoft.AspNetCore.Mvc;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Api.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class GuardController : ControllerBase
    {
        [HttpPost("scan-disc")]
        public ActionResult<GuardScanResult> ScanVehicleDisc([FromBody] DiscScanRequest request)
        {
            // Uses the first non-null source in this order: raw barcode, then RegNo, then the
            // default. The result is trimmed, but a whitespace-only value still passes through.
            string clean = (request.RawBarcodeData ?? request.RegNo ?? "CA 482-910").Trim();

            // When the input contains '|', RegNo is the first segment kept as typed. For example,
            // " ab 1|x " becomes "ab 1". Otherwise the whole string is uppercased.
            var result = new GuardScanResult
            {
                RegNo = clean.Contains('|') ? clean.Split('|')[0] : clean.ToUpperInvariant(),
                Make = "VOLVO TRUCKS",
                Model = "FH 440 6X4 T/T",
                Vin = $"YV2AG20C78A69{DateTime.Now.Millisecond % 900 + 100}",
                EngineNo = "D13A440-10928",
                ExpiryDate = DateTime.Today.AddMonths(8).ToString("yyyy-MM-dd"),
                DiscValid = true
            };

            result.DriverInitials = "J.";
            result.DriverSurname = "Sithole";
            result.MaskedIdNumber = "850412*****87";
            result.LicenceCode = "EC (Heavy Articulated)";
            result.PrdpCategory = "Goods & Hazchem (PrDP-G/D)";
            result.PrdpExpiry = DateTime.Today.AddMonths(14).ToString("yyyy-MM-dd");
            result.IsPrdpValid = true;
            result.PrdpAlertStatus = "GREEN";

            // Any case of "EXP" anywhere in the input matches. This block must run after the
            // defaults above, because it overwrites them.
            if (clean.Contains("EXP", StringComparison.OrdinalIgnoreCase))
            {
                result.IsPrdpValid = false;
                result.PrdpAlertStatus = "RED_EXPIRED";
                result.PrdpExpiry = DateTime.Today.AddMonths(-2).ToString("yyyy-MM-dd");
            }

            return Ok(result);
        }

        [HttpPost("scan-driver")]
        public ActionResult<GuardScanResult> ScanDriverCard([FromBody] DriverScanRequest request)
        {
            string clean = (request.RawCardData ?? "J. Sithole").Trim();
            // Expired sets the expiry 15 days back; otherwise it is 11 months ahead.
            bool expired = clean.Contains("EXP", StringComparison.OrdinalIgnoreCase);

            var result = new GuardScanResult
            {
                RegNo = request.VehicleReg ?? "CA 482-910",
                Make = "SCANIA",
                Model = "R500 Highline",
                DriverInitials = "J.",
                DriverSurname = "Sithole",
                MaskedIdNumber = "880922*****08",
                LicenceCode = "EC (Heavy Articulated > 16,000kg)",
                PrdpCategory = "Goods & Hazardous Dangerous Goods (G/D)",
                PrdpExpiry = expired ? DateTime.Today.AddDays(-15).ToString("yyyy-MM-dd") : DateTime.Today.AddMonths(11).ToString("yyyy-MM-dd"),
                IsPrdpValid = !expired,
                PrdpAlertStatus = expired ? "RED_EXPIRED" : "GREEN"
            };

            return Ok(result);
        }
    }

    /// <summary>
    /// Every field is nullable, and each missing value falls back to a default.
    /// </summary>
    public class DiscScanRequest
    {
        public string? RawBarcodeData { get; set; }
        public string? RegNo { get; set; }
    }

    public class DriverScanRequest
    {
        public string? RawCardData { get; set; }
        public string? VehicleReg { get; set; }
    }
}
