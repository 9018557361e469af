/*
 * Builds a per-vehicle fuel consumption report for a date range, reducing each truck's fuel by a
 * fixed number of liters for every load it carried and every wash it received. The active
 * operations groups are read first. Then one query returns every matching truck with its fuel
 * totals and odometer readings. From those rows two lookups are built: a set of registration
 * numbers and a fleet-to-registration map. The load and wash queries then use both lookups to
 * attribute their rows to a registration, so they must run after those lookups are filled. A final
 * pass over the truck rows computes each vehicle's distance, ratios and deductions and accumulates
 * the report totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelReportsController : ControllerBase
    {
        /// <summary>
        /// GET endpoint. The start date defaults to the first of the current month and the end date
        /// to today. The allowances are liters deducted per counted load (default 20) and per
        /// counted wash (default 5).
        /// </summary>
        [HttpGet("vehicle-consumption-loads-washes")]
        public async Task<IActionResult> GetVehicleConsumptionLoadsWashesReport(
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] int? operationsGroup = null,
            [FromQuery] decimal loadAllowanceLiters = 20m,
            [FromQuery] decimal washAllowanceLiters = 5m)
        {
            var start = startDate ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            var end = endDate ?? DateTime.Today;

            // A start later than the end is exchanged with it, so a reversed range still yields
            // data instead of matching nothing.
            if (start > end)
            {
                var swap = start;
                start = end;
                end = swap;
            }

            // One connection serves every query below in sequence and is disposed when the method
            // returns.
            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. Fetch Operations Groups for dropdown
            var groupSql = @"
                SELECT CODE AS Code, DESCRIPTION AS Description 
                FROM vehgroups 
                WHERE COALESCE(SUSPENDED, 'N') != 'Y' 
                ORDER BY Description ASC";
                
            // Groups with a null SUSPENDED value count as not suspended. The list is returned in
            // full for the dropdown whatever group filter is applied.
            var groupResult = await connection.QueryAsync<LookupItemDto>(groupSql);
            var operationsList = groupResult.ToList();

            // 2. Fetch Vehicle Master and Consumption Data
            var consumptionSql = @"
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

            // The filter clause must be appended before ORDER BY, and the matching parameter below
            // is added under the same condition, so the SQL and the parameters stay in step.
            if (operationsGroup.HasValue)
            {
                consumptionSql += " AND t.VEHGROUP = @OperationsGroup";
            }
            consumptionSql += " ORDER BY t.FLEETNO ASC";

            var parameters = new DynamicParameters();
            // Only the date part is sent, so any time of day on the inputs is dropped.
            parameters.Add("StartDate", start.Date);
            parameters.Add("EndDate", end.Date);
            if (operationsGroup.HasValue)
            {
                parameters.Add("OperationsGroup", operationsGroup.Value);
            }

            // Each row carries totals from non-cancelled truck transactions in the range. Liters
            // and cost use the invoiced figure when the order is invoiced and that figure is
            // positive, otherwise the order figure. Trucks with no transactions get zeros through
            // the left join. The odometer subqueries ignore cancelled orders and readings of zero
            // or less.
            var rawRows = (await connection.QueryAsync<dynamic>(consumptionSql, parameters)).ToList();

            // Map fleet numbers to registration numbers so loads and washes can be matched to vehicles
            var fleetToRegMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Holds every trimmed registration of the returned trucks, compared
            // case-insensitively, for matching load and wash rows.
            var regSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // This pass covers all truck rows, including those later skipped as inactive, so loads
            // and washes can still resolve against them.
            foreach (var row in rawRows)
            {
                string fleet = ((string)(row.FleetNo?.ToString() ?? "")).Trim();
                string reg = ((string)(row.RegistrationNo?.ToString() ?? "")).Trim();
                int orders = row.TotalOrders != null ? Convert.ToInt32(row.TotalOrders) : 0;

                if (!string.IsNullOrEmpty(reg))
                {
                    regSet.Add(reg);
                }

                if (!string.IsNullOrEmpty(fleet) && !string.IsNullOrEmpty(reg))
                {
                    // When a fleet number appears on more than one truck row, a later row replaces
                    // the earlier mapping if it has orders or if its registration differs from the
                    // fleet number. Otherwise the first mapping stays. Rows come ordered by fleet
                    // number, so the last qualifying row wins.
                    if (!fleetToRegMap.TryGetValue(fleet, out string? existingReg))
                    {
                        fleetToRegMap[fleet] = reg;
                    }
                    else
                    {
                        // Prefer the record that has actual fuel transactions
                        if (orders > 0 || !string.Equals(fleet, reg, StringComparison.OrdinalIgnoreCase))
                        {
                            fleetToRegMap[fleet] = reg;
                        }
                    }
                }
            }

            // 3. Fetch Successfully Completed Loads (Within Date Range)
            var loadsSql = @"
                SELECT 
                    l.LOADCONNO AS LoadConNo,
                    COALESCE(TRIM(l.REGNO), '') AS RegNo,
                    COALESCE(TRIM(l.FLEETNO), '') AS FleetNo
                FROM loadcons l
                WHERE COALESCE(l.CANCEL, 'N') != 'Y'
                  AND COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.OFFLOADEDDATE) >= @StartDate
                  AND COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.OFFLOADEDDATE) <= @EndDate";

            // A load falls in the range by its loaded date, or failing that its allocated date, or
            // failing that its offloaded date. Rows with CANCEL set to 'Y' are excluded, and a
            // null CANCEL counts as not cancelled.
            var loadsRows = await connection.QueryAsync<dynamic>(loadsSql, new { StartDate = start.Date, EndDate = end.Date });
            var loadsByReg = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var lr in loadsRows)
            {
                string laneLoadReg = ((string)(lr.RegNo?.ToString()));
                string laneLoadFleet = ((string)(lr.FleetNo?.ToString()));

                // Each load row adds one to the count of the registration this call returns, and
                // an empty result drops the row. The shared lookups are passed by reference.
                string matched = ResolveCanonicalRegistration(laneLoadReg, laneLoadFleet, ref laneLoadReg, ref regSet, ref fleetToRegMap);

                if (!string.IsNullOrEmpty(matched))
                {
                    // Increments an existing count or starts it at 1.
                    loadsByReg[matched] = loadsByReg.TryGetValue(matched, out int c) ? c + 1 : 1;
                }
            }

            // 4. Fetch Successful Washes (Within Date Range)
            var washesSql = @"
                SELECT 
                    j.JOBCARDNO AS JobCardNo,
                    DATE(j.JOBCARDDATE) AS WashDate,
                    COALESCE(TRIM(j.TRUCKREGNO), '') AS RegNo,
                    COALESCE(TRIM(j.FLEETNO), '') AS FleetNo
                FROM jobcards j
                WHERE COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'
                  AND DATE(j.JOBCARDDATE) >= @StartDate
                  AND DATE(j.JOBCARDDATE) <= @EndDate
                  AND EXISTS (
                      SELECT 1
                      FROM jobcarddetail d
                      LEFT JOIN jobcardtypes jct ON d.jobtypeselection = jct.autono
                      LEFT JOIN jobcostdesc cd ON d.costdescription = cd.autono
                      WHERE d.jobcardno = j.JOBCARDNO
                        AND (COALESCE(jct.washcost, 'N') = 'Y' OR UPPER(TRIM(COALESCE(jct.description, ''))) LIKE '%WASH%')
                        AND COALESCE(cd.use_in_fuel_wash_report, 'N') = 'Y'
                  )";

            // A job card counts as a single wash when at least one of its detail lines has a
            // wash-type job (the wash cost flag, or a description containing WASH) and a cost
            // description flagged for this report. Because of EXISTS, several such lines on one
            // card still count once.
            var washesRows = await connection.QueryAsync<dynamic>(washesSql, new { StartDate = start.Date, EndDate = end.Date });
            var washesByReg = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var wr in washesRows)
            {
                string laneWashReg = ((string)(wr.RegNo?.ToString()));
                string laneWashFleet = ((string)(wr.FleetNo?.ToString()));
                
                // Resolved the same way as loads, so a wash can be attributed through its fleet
                // number as well as its registration.
                string matched = ResolveCanonicalRegistration(laneWashReg, laneWashFleet, ref laneWashReg, ref regSet, ref fleetToRegMap);

                if (!string.IsNullOrEmpty(matched))
                {
                    washesByReg[matched] = washesByReg.TryGetValue(matched, out int c) ? c + 1 : 1;
                }
            }

            // 5. Compute and Aggregate Final Vehicle Metrics
            var vehicles = new List<VehicleConsumptionLoadsWashesSummaryDto>();
            decimal grandTotalLiters = 0, grandTotalCost = 0, grandTotalLoadLiters = 0, grandTotalWashLiters = 0, grandTotalDeductLiters = 0, grandTotalNettLiters = 0;
            int grandTotalKm = 0, grandTotalOrders = 0, grandActiveVehicles = 0, grandTotalLoadsCount = 0, grandTotalWashesCount = 0;

            foreach (var row in rawRows)
            {
                // Values are kept as returned for display. Only the load and wash lookups below
                // use the trimmed registration.
                string fleetNo = ((string)(row.FleetNo?.ToString() ?? ""));
                string regNo = ((string)(row.RegistrationNo?.ToString() ?? ""));
                string make = ((string)(row.Make?.ToString() ?? ""));
                string model = ((string)(row.Model?.ToString() ?? ""));
                int? vehGroupCode = row.OperationGroupCode != null ? Convert.ToInt32(row.OperationGroupCode) : null;
                string operationsGroupName = ((string)(row.OperationGroupName?.ToString() ?? ""));
                int orders = row.TotalOrders != null ? Convert.ToInt32(row.TotalOrders) : 0;
                decimal liters = row.TotalLiters != null ? Convert.ToDecimal(row.TotalLiters) : 0;
                decimal cost = row.TotalCost != null ? Convert.ToDecimal(row.TotalCost) : 0;

                // Effective Start Odo
                int? effectiveStart = (row.StartOdo != null) ? Convert.ToInt32(row.StartOdo) : (row.FallbackStartOdo != null ? Convert.ToInt32(row.FallbackStartOdo) : null);
                int? effectiveEnd = (row.EndOdo != null) ? Convert.ToInt32(row.EndOdo) : null;

                // Distance is the end reading minus the effective start, which is the last reading
                // before the range or, if there is none, the first reading inside it. For example,
                // a prior reading of 120000 and an end reading of 121500 give 1500 km. If either
                // reading is missing or the end is not greater than the start, distance stays 0.
                int km = 0;
                if (effectiveStart.HasValue && effectiveEnd.HasValue && effectiveEnd.Value > effectiveStart.Value)
                {
                    km = effectiveEnd.Value - effectiveStart.Value;
                }

                // A truck with no orders, liters or distance is left out entirely. Any loads or
                // washes attributed to it then appear neither in its row nor in the totals.
                if (orders == 0 && liters == 0 && km == 0) continue; // Skip inactive vehicles

                // Keys are trimmed registrations, matching how the count dictionaries were filled.
                // Lookups ignore case.
                int loads = loadsByReg.TryGetValue(regNo.Trim(), out int lc) ? lc : 0;
                int washes = washesByReg.TryGetValue(regNo.Trim(), out int wc) ? wc : 0;

                // Example with default allowances: 3 loads give 60 L and 2 washes give 10 L, a 70
                // L deduction. Against 500 L that leaves 430 L. Against 50 L the net is clamped to
                // 0 rather than going negative.
                decimal currentLoadL = loads * loadAllowanceLiters;
                decimal currentWashL = washes * washAllowanceLiters;
                decimal currentDeductL = currentLoadL + currentWashL;
                decimal currentNetL = Math.Max(0, liters - currentDeductL);

                // Each ratio falls back to 0 when its divisor is zero. With 500 L, 1500 km and 430
                // net liters: 3 km/L, 33.33 L/100km, 28.67 net L/100km and 3.49 net km/L. Net
                // ratios also stay 0 when net liters are 0.
                decimal p = liters > 0 ? cost / liters : 0;
                decimal kml = liters > 0 ? km / liters : 0;
                decimal l100km = km > 0 ? liters / km * 100 : 0;
                decimal cpk = km > 0 ? cost / km : 0;
                decimal netl100km = km > 0 && currentNetL > 0 ? currentNetL / km * 100 : 0;
                decimal netkml = currentNetL > 0 && km > 0 ? km / currentNetL : 0;

                // Totals take the unrounded values. Rounding happens only in the output objects,
                // so a total can differ slightly from the sum of the rounded rows.
                grandActiveVehicles++;
                grandTotalLiters += liters;
                grandTotalCost += cost;
                grandTotalKm += km;
                grandTotalOrders += orders;
                grandTotalLoadsCount += loads;
                grandTotalLoadLiters += currentLoadL;
                grandTotalWashesCount += washes;
                grandTotalWashLiters += currentWashL;
                grandTotalDeductLiters += currentDeductL;
                grandTotalNettLiters += currentNetL;

                vehicles.Add(new VehicleConsumptionLoadsWashesSummaryDto
                {
                    FleetNo = fleetNo,
                    RegistrationNo = regNo,
                    Make = make,
                    Model = model,
                    OperationGroupCode = vehGroupCode,
                    OperationGroupName = operationsGroupName,
                    TotalOrders = orders,
                    StartOdo = effectiveStart,
                    EndOdo = effectiveEnd,
                    DistanceKm = km,
                    TotalLiters = Math.Round(liters, 2),
                    TotalCost = Math.Round(cost, 2),
                    AveragePricePerLiter = Math.Round(p, 2),
                    L100km = Math.Round(l100km, 2),
                    KmL = Math.Round(kml, 2),
                    CostPerKm = Math.Round(cpk, 2),
                    TotalLoads = loads,
                    LoadLiters = Math.Round(currentLoadL, 2),
                    TotalWashes = washes,
                    WashLiters = Math.Round(currentWashL, 2),
                    TotalDeductionLiters = Math.Round(currentDeductL, 2),
                    NettLiters = Math.Round(currentNetL, 2),
                    NettL100km = Math.Round(netl100km, 2),
                    NettKmL = Math.Round(netkml, 2)
                });
            }

            // Report averages are ratios of the totals, not means of the per-vehicle ratios.
            // Vehicles with fuel but no distance still add their liters. For example, 1000 km with
            // 300 L plus 0 km with 200 L averages 50 L/100km.
            var grandAvgKmL = grandTotalLiters > 0 ? grandTotalKm / grandTotalLiters : 0;
            var grandAvgL100km = grandTotalKm > 0 ? grandTotalLiters / grandTotalKm * 100 : 0;
            var grandAvgCostPerKm = grandTotalKm > 0 ? grandTotalCost / grandTotalKm : 0;
            var grandNetL100 = grandTotalKm > 0 && grandTotalNettLiters > 0 ? grandTotalNettLiters / grandTotalKm * 100 : 0;
            var grandNetKmL = grandTotalNettLiters > 0 && grandTotalKm > 0 ? grandTotalKm / grandTotalNettLiters : 0;

            // The dates echoed back are the effective range after defaulting and any swap.
            var response = new VehicleConsumptionLoadsWashesReportResponse
            {
                StartDate = start.ToString("yyyy-MM-dd"),
                EndDate = end.ToString("yyyy-MM-dd"),
                OperationsGroup = operationsGroup,
                OperationsGroups = operationsList,
                Vehicles = vehicles,
                Summary = new VehicleConsumptionLoadsWashesReportSummaryDto
                {
                    TotalLiters = Math.Round(grandTotalLiters, 2),
                    TotalCost = Math.Round(grandTotalCost, 2),
                    TotalKilometers = grandTotalKm,
                    AverageL100km = Math.Round(grandAvgL100km, 2),
                    AverageKmL = Math.Round(grandAvgKmL, 2),
                    AverageCostPerKm = Math.Round(grandAvgCostPerKm, 2),
                    TotalOrders = grandTotalOrders,
                    ActiveVehiclesCount = grandActiveVehicles,
                    TotalLoads = grandTotalLoadsCount,
                    TotalLoadLiters = Math.Round(grandTotalLoadLiters, 2),
                    TotalWashes = grandTotalWashesCount,
                    TotalWashLiters = Math.Round(grandTotalWashLiters, 2),
                    TotalDeductionLiters = Math.Round(grandTotalDeductLiters, 2),
                    TotalNettLiters = Math.Round(grandTotalNettLiters, 2),
                    AverageNettL100km = Math.Round(grandNetL100, 2),
                    AverageNettKmL = Math.Round(grandNetKmL, 2)
                }
            };

            return Ok(response);
        }
    }
}
