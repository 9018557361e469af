/*
 * Builds one vehicle's activity report for a date range by gathering three lists and returning
 * them together: fuel issue orders, non-cancelled loads and wash job cards. It first settles the
 * date range, then takes orders from GetVehicleConsumptionOrders, then opens one connection for a
 * fleet-number lookup and the load and wash queries. The fleet number lets both queries also match
 * rows keyed by fleet rather than registration. Each load and wash row carries the per-event
 * allowance from the query string, and no totals are computed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelReportsController : ControllerBase
    {
        /// <summary>
        /// Allowances default to 20 and 5 liters and are not validated, so zero or negative values
        /// pass through. Every load row gets loadAllowanceLiters and every wash row gets
        /// washAllowanceLiters.
        /// </summary>
        [HttpGet("vehicle-consumption-loads-washes/{regNo}/details")]
        public async Task<IActionResult> GetVehicleConsumptionLoadsWashesDetails(
            string regNo,
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] decimal loadAllowanceLiters = 20m,
            [FromQuery] decimal washAllowanceLiters = 5m)
        {
            // An empty or whitespace-only registration is rejected with 400 before any database
            // work. Later queries use the trimmed value, while the orders helper receives regNo as
            // given.
            if (string.IsNullOrWhiteSpace(regNo))
            {
                return BadRequest("Registration number is required.");
            }

            // A missing start means the first of the current month and a missing end means today,
            // so a call on the 17th with no dates covers the 1st through the 17th.
            var start = startDate ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            var end = endDate ?? DateTime.Today;
            // Reversed dates are swapped rather than rejected: a start on the 10th and an end on
            // the 3rd becomes the 3rd through the 10th.
            if (start > end)
            {
                var tmp = start;
                start = end;
                end = tmp;
            }

            // Fetch actual fuel issue orders for the same period
            var vehicleConsResult = await GetVehicleConsumptionOrders(regNo, start, end);
            // Orders are kept only when the helper returns an OkObjectResult whose value is a
            // List<FuelOrderLogDto>. Any other result, such as an error response, yields an empty
            // list and the method carries on.
            var orders = (vehicleConsResult as OkObjectResult)?.Value as List<FuelOrderLogDto> ?? new List<FuelOrderLogDto>();

            // The using declaration disposes the connection when the method returns, so the fleet
            // lookup and both queries share it. If the truck has no row or a null fleet number,
            // fleetNo is "", and the @FleetNo <> '' guards then turn off every fleet-based match.
            using var connection = _dbConnectionFactory.CreateConnection();

            // Lookup FleetNo to match legacy fallback
            var fleetNo = await connection.QueryFirstOrDefaultAsync<string>(
                "SELECT COALESCE(FLEETNO, '') FROM truckinfo WHERE REGISTRATIONO = @RegNo LIMIT 1",
                new { RegNo = regNo.Trim() }) ?? "";

            // 1. Query loads (movements) from loadcons
            var loadsRaw = await connection.QueryAsync<dynamic>(
                """
                SELECT 
                    l.LOADCONNO AS LoadConNo,
                    COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.OFFLOADEDDATE) AS LoadDate,
                    l.OFFLOADEDDATE AS OffloadDate,
                    COALESCE(c.DEB_NAME, l.DEBCODE, '') AS ClientName,
                    COALESCE(cm.NAME, 'General Cargo') AS CommodityName,
                    CONCAT(COALESCE(c_load.NAME, ''), CASE WHEN c_load.NAME IS NOT NULL AND c_off.NAME IS NOT NULL THEN ' -> ' ELSE '' END, COALESCE(c_off.NAME, '')) AS RouteDescription,
                    COALESCE(l.CINVTONS, 0) AS Tonnage,
                    COALESCE(NULLIF(TRIM(dr.FULLNAMES), ''), CONCAT(COALESCE(dr.DRIVERNAMES, ''), ' ', COALESCE(dr.DRIVERSURENAME, '')), COALESCE(l.DRIVER, '')) AS DriverName
                FROM loadcons l
                LEFT JOIN clients c ON l.DEBCODE = c.DEB_CODE
                LEFT JOIN commodities cm ON l.COMMODITIESNO = cm.NO
                LEFT JOIN city c_load ON l.LOADCITYNO = c_load.NO
                LEFT JOIN city c_off ON l.OFFLOADCITYNO = c_off.NO
                LEFT JOIN drivers dr ON l.DRIVER = dr.DRIVERNO
                WHERE COALESCE(l.CANCEL, 'N') != 'Y'
                  AND COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.OFFLOADEDDATE) >= @StartDate
                  AND COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.OFFLOADEDDATE) < @EndDate + INTERVAL 1 DAY
                  AND (l.REGNO = @RegNo OR (@FleetNo <> '' AND COALESCE(TRIM(l.REGNO), '') = '' AND l.FLEETNO = @FleetNo) OR (@FleetNo <> '' AND l.FLEETNO = @FleetNo))
                ORDER BY LoadDate ASC, l.LOADCONNO ASC
                """,
                new { RegNo = regNo.Trim(), FleetNo = fleetNo.Trim(), StartDate = start.Date, EndDate = end.Date });

            // Load rows come back already ordered by date and consignment number. Null columns
            // become 0 or "", dates become "yyyy-MM-dd" strings, and tonnage is rounded to two
            // places, so 33.456 becomes 33.46. The load query's end bound is below EndDate plus
            // one day, so loads at any time on the end day are included.
            var loads = loadsRaw.Select(ld => new VehicleLoadDetailDto
            {
                LoadConNo = (ld.LoadConNo != null ? Convert.ToInt32(ld.LoadConNo) : 0),
                LoadDate = (ld.LoadDate != null ? Convert.ToDateTime(ld.LoadDate).ToString("yyyy-MM-dd") : ""),
                OffloadDate = (ld.OffloadDate != null ? Convert.ToDateTime(ld.OffloadDate).ToString("yyyy-MM-dd") : ""),
                ClientName = (ld.ClientName?.ToString() ?? "").Trim(),
                CommodityName = (ld.CommodityName?.ToString() ?? "").Trim(),
                RouteDescription = (ld.RouteDescription?.ToString() ?? "").Trim(),
                Tonnage = ld.Tonnage != null ? Math.Round(Convert.ToDecimal(ld.Tonnage), 2) : 0m,
                DriverName = (ld.DriverName?.ToString() ?? "").Trim(),
                AllowanceLiters = loadAllowanceLiters
            }).ToList();

            // 2. Query washes (cleanouts & washes) from jobcards for this vehicle/date range
            // Only jobcards with at least one wash line flagged for the fuel wash report are included.
            var washesRaw = await connection.QueryAsync<dynamic>(
                """
                SELECT 
                    j.JOBCARDNO AS JobCardNo,
                    DATE(j.JOBCARDDATE) AS WashDate,
                    (SELECT GROUP_CONCAT(DISTINCT CONCAT(COALESCE(NULLIF(TRIM(jct.description), ''), 'Wash'), ' - ', COALESCE(NULLIF(TRIM(cd.name), ''), 'Clean Out')) SEPARATOR ', ')
                     FROM jobcarddetail d
                     LEFT JOIN jobcardtypes jct ON d.jobtypeselection = jct.autono
                     LEFT JOIN jobcostdesc cd ON d.costdescription = cd.autono
                     WHERE d.jobcardno = j.JOBCARDNO
                       AND (COALESCE(jct.washcost, 'N') = 'Y' OR UPPER(TRIM(COALESCE(jct.description, ''))) LIKE '%WASH%')
                       AND COALESCE(cd.use_in_fuel_wash_report, 'N') = 'Y') AS ServiceTypeName,
                    (SELECT GROUP_CONCAT(DISTINCT CONCAT(COALESCE(NULLIF(TRIM(d.fleetno), ''), ''), CASE WHEN COALESCE(TRIM(d.STOCKDESCRIPTION), '') <> '' THEN CONCAT(CASE WHEN COALESCE(NULLIF(TRIM(d.fleetno), ''), '') <> '' THEN ' (' ELSE '' END, TRIM(d.STOCKDESCRIPTION), CASE WHEN COALESCE(NULLIF(TRIM(d.fleetno), ''), '') <> '' THEN ')' ELSE '' END) ELSE '' END) SEPARATOR ', ')
                     FROM jobcarddetail d
                     LEFT JOIN jobcardtypes jct ON d.jobtypeselection = jct.autono
                     LEFT JOIN jobcostdesc cd ON d.costdescription = cd.autono
                     WHERE d.jobcardno = j.JOBCARDNO
                       AND (COALESCE(jct.washcost, 'N') = 'Y' OR UPPER(TRIM(COALESCE(jct.description, ''))) LIKE '%WASH%')
                       AND COALESCE(cd.use_in_fuel_wash_report, 'N') = 'Y') AS WashLines
                FROM jobcards j
                WHERE COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'
                  AND DATE(j.JOBCARDDATE) >= @StartDate
                  AND DATE(j.JOBCARDDATE) <= @EndDate
                  AND (j.TRUCKREGNO = @RegNo OR (@FleetNo <> '' AND j.FLEETNO = @FleetNo))
                  AND EXISTS (
                      SELECT 1
                      FROM jobcarddetail d
                      LEFT JOIN jobcardtypes jct ON d.jobtypeselection = jct.autono
                      LEFT JOIN jobcostdesc cd ON d.costdescription = cd.autono
                      WHERE d.jobcardno = j.JOBCARDNO
                        AND (COALESCE(jct.washcost, 'N') = 'Y' OR UPPER(TRIM(COALESCE(jct.description, ''))) LIKE '%WASH%')
                        AND COALESCE(cd.use_in_fuel_wash_report, 'N') = 'Y'
                  )
                ORDER BY WashDate ASC, j.JOBCARDNO ASC
                """,
                new { RegNo = regNo.Trim(), FleetNo = fleetNo.Trim(), StartDate = start.Date, EndDate = end.Date });

            // Each qualifying job card becomes one wash row with source "Job Card" and reference
            // "JC #" plus the card number. The query's EXISTS filter has already limited cards to
            // those with a wash-flagged line.
            var washes = new List<VehicleWashDetailDto>();
            foreach (var wd in washesRaw)
            {
                // A null job card number becomes 0, giving reference "JC #0".
                int jNo = wd.JobCardNo != null ? Convert.ToInt32(wd.JobCardNo) : 0;
                string dt = wd.WashDate != null ? Convert.ToDateTime(wd.WashDate).ToString("yyyy-MM-dd") : "";
                // The fallbacks "Wash" and "Clean Out / Wash" apply only when a subquery returns
                // null. An empty string, such as from lines with no fleet number and no stock
                // description, stays empty after Trim.
                washes.Add(new VehicleWashDetailDto
                {
                    Source = "Job Card",
                    ReferenceNo = $"JC #{jNo}",
                    WashDate = dt,
                    ServiceDescription = (wd.ServiceTypeName?.ToString() ?? "Wash").Trim(),
                    Details = (wd.WashLines?.ToString() ?? "Clean Out / Wash").Trim(),
                    AllowanceLiters = washAllowanceLiters
                });
            }

            // The sort uses strings. Dates in "yyyy-MM-dd" order chronologically, but references
            // compare as text, so "JC #10" sorts before "JC #9" on the same day, unlike the SQL's
            // numeric order.
            washes = washes.OrderBy(w => w.WashDate).ThenBy(w => w.ReferenceNo).ToList();

            // The response is one object holding the three lists side by side. The lists are not
            // linked to each other, so matching orders to loads or washes is left to the caller.
            return Ok(new
            {
                orders,
                loads,
                washes
            });
        }
    }
}
