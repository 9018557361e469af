/*
 * Serves a GET endpoint that reports fuel use per vehicle over a date range, optionally limited to
 * one operations group. One connection runs two queries: the first lists the non-suspended
 * operation groups for the filter. The second joins vehicle records to summed fuel transactions
 * and to three odometer subqueries. The rows are then walked in C# to derive distance and
 * efficiency ratios per vehicle, while running totals build a fleet summary. Both lists and the
 * summary go back in a single response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelReportsController : ControllerBase
    {
        /// <summary>
        /// Both dates are optional; missing ones are defaulted below and a reversed pair is
        /// swapped, so the SQL always receives start &lt;= end.
        /// </summary>
        [HttpGet("vehicle-consumption")]
        public async Task<IActionResult> GetVehicleConsumptionReport(
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] int? operationsGroup = null)
        {
            // Default to the current month
            DateTime start = startDate ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // With no parameters the range runs from the first of the current month up to today,
            // for example the 1st through the 17th.
            DateTime end = endDate ?? DateTime.Today;

            // Ensure start is before end
            if (start > end)
            {
                // Swapping instead of rejecting means a reversed request such as start on the 20th
                // and end on the 5th is treated as the 5th to the 20th, not as an error or an
                // empty report.
                var temp = start;
                start = end;
                end = temp;
            }

            // The connection is shared by both queries and disposed when the method returns.
            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. Fetch available operation groups
            var operationsList = (await connection.QueryAsync<LookupItemDto>(@"
                SELECT CODE AS Code, DESCRIPTION AS Description 
                FROM vehgroups 
                WHERE COALESCE(SUSPENDED, 'N') != 'Y' 
                ORDER BY Description ASC")).ToList();

            // 2. Per-vehicle totals with start and end odometer readings
            string baseQuery = @"
                SELECT 
                    t.FLEETNO AS FleetNo,
                    t.REGISTRATIONO AS RegistrationNo,
                    COALESCE(t.MAKE, '') AS Make,
                    COALESCE(t.MODEL, '') AS Model,
                    t.VEHGROUP AS OperationGroupCode,
                    COALESCE(vg.DESCRIPTION, '') AS OperationGroupName,
                    COALESCE(trans.TotalOrders, 0) AS TotalOrders,
                    COALESCE(trans.TotalLiters, 0) AS TotalLiters,
                    COALESCE(trans.TotalCost, 0) AS TotalCost,

                    -- Prior Odo (Last before start date)
                    (SELECT d_start.ODOREADING 
                     FROM dieseltrans d_start 
                     WHERE d_start.HORSEREGNO = t.REGISTRATIONO 
                       AND d_start.CANCELORDER != 'Y' 
                       AND (d_start.asset_type IS NULL OR d_start.asset_type = 'TRUCK')
                       AND d_start.ORDERDATE < @StartDate 
                       AND d_start.ODOREADING > 0
                     ORDER BY d_start.ORDERDATE DESC, d_start.ODOREADING DESC, d_start.ORDERTIME DESC, d_start.ODERNO DESC 
                     LIMIT 1) AS StartOdo,

                    -- Fallback Start Odo (First in selected date range)
                    (SELECT d_start_fb.ODOREADING 
                     FROM dieseltrans d_start_fb 
                     WHERE d_start_fb.HORSEREGNO = t.REGISTRATIONO 
                       AND d_start_fb.CANCELORDER != 'Y' 
                       AND (d_start_fb.asset_type IS NULL OR d_start_fb.asset_type = 'TRUCK')
                       AND d_start_fb.ORDERDATE >= @StartDate AND d_start_fb.ORDERDATE <= @EndDate
                       AND d_start_fb.ODOREADING > 0
                     ORDER BY d_start_fb.ORDERDATE ASC, d_start_fb.ODOREADING ASC, d_start_fb.ORDERTIME ASC, d_start_fb.ODERNO ASC 
                     LIMIT 1) AS FallbackStartOdo,

                    -- End Odo (Last in selected date range)
                    (SELECT d_end.ODOREADING 
                     FROM dieseltrans d_end 
                     WHERE d_end.HORSEREGNO = t.REGISTRATIONO 
                       AND d_end.CANCELORDER != 'Y' 
                       AND (d_end.asset_type IS NULL OR d_end.asset_type = 'TRUCK')
                       AND d_end.ORDERDATE >= @StartDate AND d_end.ORDERDATE <= @EndDate
                       AND d_end.ODOREADING > 0
                     ORDER BY d_end.ORDERDATE DESC, d_end.ODOREADING DESC, d_end.ORDERTIME DESC, d_end.ODERNO DESC 
                     LIMIT 1) AS EndOdo

                FROM truckinfo t
                LEFT JOIN vehgroups vg ON t.VEHGROUP = vg.CODE
                LEFT JOIN (
                    SELECT 
                        HORSEREGNO,
                        SUM(CASE WHEN INVOICED = 'Y' AND INVOICELITERS > 0 THEN INVOICELITERS ELSE ORDERLITER END) AS TotalLiters,
                        SUM(CASE WHEN INVOICED = 'Y' AND INVOICEAMOUNT > 0 THEN INVOICEAMOUNT ELSE ORDERAMOUNT END) AS TotalCost,
                        COUNT(ODERNO) AS TotalOrders
                    FROM dieseltrans
                    WHERE CANCELORDER != 'Y'
                      AND (asset_type IS NULL OR asset_type = 'TRUCK')
                      AND ORDERDATE >= @StartDate AND ORDERDATE <= @EndDate
                    GROUP BY HORSEREGNO
                ) trans ON t.REGISTRATIONO = trans.HORSEREGNO
                WHERE t.CRNUMBER = '999999'
                  AND t.FLEETNO IS NOT NULL AND t.FLEETNO <> ''";

            // The filter clause here and the parameter added further down are guarded by the same
            // check; changing one without the other leaves an unbound or unused parameter.
            if (operationsGroup.HasValue)
            {
                baseQuery += " AND t.VEHGROUP = @OperationsGroup";
            }

            // ORDER BY must follow every WHERE condition, so it is appended after the optional
            // filter.
            baseQuery += " ORDER BY t.FLEETNO ASC";

            var parameters = new DynamicParameters();
            parameters.Add("StartDate", start);
            parameters.Add("EndDate", end);
            if (operationsGroup.HasValue)
            {
                parameters.Add("OperationsGroup", operationsGroup.Value);
            }

            // Rows come back as dynamic objects whose members are the SQL column aliases, which
            // the property names read below must match exactly.
            var resultsRaw = await connection.QueryAsync<dynamic>(baseQuery, parameters);

            var list = new List<VehicleConsumptionSummaryDto>();
            decimal totalLitersSummary = 0;
            decimal totalCostSummary = 0;
            int totalKilometersSummary = 0;
            int totalOrdersSummary = 0;
            int activeVehiclesCount = 0;

            foreach (var row in resultsRaw)
            {
                // Each column is null-checked before use, since the LEFT JOINs and scalar
                // subqueries can produce NULL for a vehicle.
                string fleetNo = row.FleetNo?.ToString() ?? "";
                string registrationNo = row.RegistrationNo?.ToString() ?? "";
                string make = row.Make?.ToString() ?? "";
                string model = row.Model?.ToString() ?? "";
                int? groupCode = row.OperationGroupCode != null ? Convert.ToInt32(row.OperationGroupCode) : null;
                string groupName = row.OperationGroupName?.ToString() ?? "";
                
                // The SQL already coalesces these totals to 0, but the null checks keep the
                // conversions safe if that changes.
                int orders = row.TotalOrders != null ? Convert.ToInt32(row.TotalOrders) : 0;
                decimal liters = row.TotalLiters != null ? Convert.ToDecimal(row.TotalLiters) : 0;
                decimal cost = row.TotalCost != null ? Convert.ToDecimal(row.TotalCost) : 0;

                // Compute distance
                int? priorOdo = row.StartOdo != null ? Convert.ToInt32(row.StartOdo) : null;
                // Each odometer subquery yields NULL when the vehicle has no uncancelled truck
                // reading above zero in its window.
                int? endOdo = row.EndOdo != null ? Convert.ToInt32(row.EndOdo) : null;
                int? fallbackStartOdo = row.FallbackStartOdo != null ? Convert.ToInt32(row.FallbackStartOdo) : null;

                // The last reading before the range is preferred as the start because it includes
                // the distance driven up to the first fill inside the range; only without it does
                // the first in-range reading serve. Example: prior 120000, end 121500 gives 1500
                // km; with no prior and a first in-range reading of 120400 it gives 1100 km.
                int? effectiveStartOdo = priorOdo ?? fallbackStartOdo;
                int distanceKm = 0;
                // A missing reading, or an end not above the start (such as a single in-range
                // reading with no earlier one, where both are equal), leaves the distance at 0
                // instead of negative.
                if (effectiveStartOdo.HasValue && endOdo.HasValue && endOdo.Value > effectiveStartOdo.Value)
                {
                    distanceKm = endOdo.Value - effectiveStartOdo.Value;
                }

                // Vehicles with no orders, no liters and no distance are left out of the list and
                // the summary and are not counted as active.
                if (orders != 0 || liters != 0m || distanceKm != 0)
                {
                    activeVehiclesCount++;
                    totalLitersSummary += liters;
                    totalCostSummary += cost;
                    totalKilometersSummary += distanceKm;
                    totalOrdersSummary += orders;

                    // Every ratio checks its divisor and falls back to 0. Example: 1500 km, 500 L
                    // and cost 9000 give price per liter 18, km/L 3, L/100km 33.33 and cost per km
                    // 6.
                    decimal avgPricePerLiter = liters > 0 ? (cost / liters) : 0m;
                    decimal kmL = liters > 0 ? (distanceKm / liters) : 0m;
                    decimal l100km = distanceKm > 0 ? ((liters / distanceKm) * 100.0m) : 0m;
                    decimal costPerKm = distanceKm > 0 ? (cost / distanceKm) : 0m;

                    // Rounding to 2 places happens only when building the output; the running
                    // totals above use unrounded values so rounding error does not accumulate.
                    list.Add(new VehicleConsumptionSummaryDto
                    {
                        FleetNo = fleetNo,
                        RegistrationNo = registrationNo,
                        Make = make,
                        Model = model,
                        OperationGroupCode = groupCode,
                        OperationGroupName = groupName,
                        TotalOrders = orders,
                        StartOdo = effectiveStartOdo,
                        EndOdo = endOdo,
                        DistanceKm = distanceKm,
                        TotalLiters = Math.Round(liters, 2),
                        TotalCost = Math.Round(cost, 2),
                        AveragePricePerLiter = Math.Round(avgPricePerLiter, 2),
                        L100km = Math.Round(l100km, 2),
                        KmL = Math.Round(kmL, 2),
                        CostPerKm = Math.Round(costPerKm, 2)
                    });
                }
            }

            // Compute aggregates
            decimal averageKmL = totalLitersSummary > 0 ? (totalKilometersSummary / totalLitersSummary) : 0m;
            // These fleet averages, like averageKmL above, are ratios of the totals rather than
            // means of per-vehicle ratios, so vehicles burning more fuel weigh more. Example:
            // vehicle A with 1000 km and 100 L plus vehicle B with 0 km and 50 L give 1000 / 150 =
            // 6.67 km/L, not the mean of 10 and 0.
            decimal averageL100km = totalKilometersSummary > 0 ? ((totalLitersSummary / totalKilometersSummary) * 100.0m) : 0m;
            decimal averageCostPerKm = totalKilometersSummary > 0 ? (totalCostSummary / totalKilometersSummary) : 0m;

            // The dates are echoed as yyyy-MM-dd after defaulting and swapping, so the client sees
            // the range actually queried.
            var response = new VehicleConsumptionReportResponse
            {
                StartDate = start.ToString("yyyy-MM-dd"),
                EndDate = end.ToString("yyyy-MM-dd"),
                OperationsGroup = operationsGroup,
                OperationsGroups = operationsList,
                Vehicles = list,
                Summary = new VehicleConsumptionReportSummaryDto
                {
                    TotalLiters = Math.Round(totalLitersSummary, 2),
                    TotalCost = Math.Round(totalCostSummary, 2),
                    TotalKilometers = totalKilometersSummary,
                    AverageL100km = Math.Round(averageL100km, 2),
                    AverageKmL = Math.Round(averageKmL, 2),
                    AverageCostPerKm = Math.Round(averageCostPerKm, 2),
                    TotalOrders = totalOrdersSummary,
                    ActiveVehiclesCount = activeVehiclesCount
                }
            };

            return Ok(response);
        }
    }
}
