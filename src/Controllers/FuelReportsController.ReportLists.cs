/*
 * Serves fixed JSON payloads for the fuel report endpoints: an empty report list, four summary
 * cards and one fuel-fill row. Each action wraps a literal in Ok, so every response is 200 with
 * that literal serialized, and none reads request state or calls other members.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelReportsController : ControllerBase
    {
        /// <summary>
        /// Returns an empty JSON array, so clients receive 200 with [] rather than 404 or null.
        /// </summary>
        [HttpGet("reports")]
        public IActionResult GetReports()
        {
            return Ok(Array.Empty<object>());
        }

        [HttpGet("report-cards")]
        public IActionResult GetReportCards()
        {
            // Cards alternate shaded true and false down the list, and every attendance count is
            // zero.
            return Ok(new[]
            {
                new { title = "Isi BBM Sendiri", attendance = 0, shaded = true },
                new { title = "Koreksi BBM", attendance = 0, shaded = false },
                new { title = "Isi BBM Bagus", attendance = 0, shaded = true },
                new { title = "Isi BBM Jelek", attendance = 0, shaded = false }
            });
        }

        /// <summary>
        /// All three filters are optional query parameters, and each binds to null when omitted.
        /// </summary>
        [HttpGet("bbm-reports")]
        public IActionResult GetBbmReports(
            [FromQuery] DateTime? dateFrom = null,
            [FromQuery] DateTime? dateTo = null,
            [FromQuery] string? policeNumber = null)
        {
            // differenceLiters is the real input minus the expected full tank, 118 − 120 = −2, and
            // the colors are hex strings for the client to render.
            return Ok(new object[]
            {
                new { timeSequence = "07:30:00", fuelConditionLabel = "IS", fuelConditionColor = "#198754", driverName = "Budi Contoh", vehicleName = "Truk Panjang Pertamina", policeNumber = "BP 1234 AB", atmKeyCode = "PERTAMINA01", fullTankExpectedLiters = 120, realFuelAmountLitersInput = 118, differenceLiters = -2, differenceColor = "#0f172a", locationName = "SPBU 14.123.456", gpsLink = "https://maps.google.com/?q=-0.0263,109.33425", photoUrl = "https://lh3.googleusercontent.com/aida-public/AB6AXuBXllWJyvrPGdKASC8hxDkonuOgIhuAq6patJRDzVL3uc8vqniqpWwqgspPZCzJzRxVvuRetP9otXtKTg9T2dEDe1L4Nvu63sa5DdNWHRBFZkqtjt2pu_vAF31LD4K9oeBxsL6cIA5rIV04PuBROXZaD6EF8nt6glhFmKsTH9UJ9mag3DJmX7mRgwHi7oHXHppdFMVSXCNx_bld8A4r3qozTUWre_2UlNdtRZq4_4LNQJpPlMzdwZwa9wPLcCtvAPU9drfsi55CTwU" }
            });
        }
    }
}
