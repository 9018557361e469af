/*
 * Serves a GET endpoint that reports one driver's non-cancelled diesel orders over a date range,
 * together with per-order, per-vehicle and overall fuel consumption. It loads the driver profile
 * and the driver's orders, then takes each vehicle's last odometer reading from before the range
 * as a starting point. It walks the orders in time order, working out the distance since the
 * previous reading and the litres per distance between full fills. A second pass reads every order
 * for the same vehicles in the range, from any driver, to build truck-wide averages. Each vehicle
 * stint is compared with its truck average, and everything is returned in one response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelReportsController : ControllerBase
    {
        /// <summary>
        /// Returns 400 when the driver number is blank, 404 when no driver row matches, and
        /// otherwise 200 with the profile, summary, vehicle breakdown and order log.
        /// </summary>
        [HttpGet("driver-orders")]
        public async Task<IActionResult> GetDriverOrders(string driverNo, DateTime? startDate, DateTime? endDate)
        {
            if (string.IsNullOrWhiteSpace(driverNo))
            {
                return BadRequest("Driver number is required.");
            }

            // With no dates given, the range runs from the first day of the current month to
            // today. A call on the 15th covers the 1st to the 15th.
            var start = startDate ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            var end = endDate ?? DateTime.Today;
            // A reversed range is swapped rather than rejected, so a start after the end still
            // returns the orders between the two dates.
            if (start > end)
            {
                var swap = start;
                start = end;
                end = swap;
            }

            using var connection = _dbConnectionFactory.CreateConnection();

            // FullName falls back to first names and surname joined by a space when FULLNAMES is
            // blank. The LEFT JOIN keeps drivers with no matching employee type, labelling them
            // 'Unassigned'.
            var driverQuery = @"
                SELECT 
                    dr.DRIVERNO AS DriverNo,
                    COALESCE(dr.DRIVERNAMES, '') AS DriverNames,
                    COALESCE(dr.DRIVERSURENAME, '') AS DriverSurname,
                    COALESCE(NULLIF(TRIM(dr.FULLNAMES), ''), CONCAT(dr.DRIVERNAMES, ' ', dr.DRIVERSURENAME)) AS FullName,
                    COALESCE(et.DESCRIPTION, 'Unassigned') AS EmployeeTypeName,
                    COALESCE(dr.DRIVERCELL, '') AS CellNumber,
                    COALESCE(dr.DRIVERLICENSE, '') AS LicenseNo
                FROM drivers dr
                LEFT JOIN employeetypes et ON dr.EMPLOYEETYPE = et.CODE
                WHERE dr.DRIVERNO = @DriverNo
                LIMIT 1";

            // Yields null when no row matches, which becomes the 404 below.
            var driver = await connection.QueryFirstOrDefaultAsync<dynamic>(driverQuery, new { DriverNo = driverNo });

            if (driver == null)
            {
                return NotFound($"Driver #{driverNo} not found.");
            }

            // The profile echoes the requested driver number rather than the stored one. Null
            // columns become empty strings.
            var profile = new DriverProfileDto
            {
                DriverNo = driverNo,
                FullName = driver.FullName?.ToString() ?? "",
                EmployeeTypeName = driver.EmployeeTypeName?.ToString() ?? "",
                CellNumber = driver.CellNumber?.ToString() ?? "",
                LicenseNo = driver.LicenseNo?.ToString() ?? ""
            };

            // The docket is the external docket, or else KWSORDER, or null when both are blank.
            // Litres and amount use the invoiced figures only when the order is invoiced and the
            // figure is positive, otherwise the ordered ones. The ORDER BY puts orders in
            // chronological order, which the odometer walk below depends on.
            var ordersQuery = @"
                SELECT 
                    d.ODERNO AS OrderNo,
                    COALESCE(NULLIF(TRIM(d.externaldocket), ''), NULLIF(TRIM(d.KWSORDER), '')) AS DocketNo,
                    d.ORDERDATE,
                    d.ORDERTIME,
                    d.HORSEREGNO AS RegistrationNo,
                    COALESCE(d.FLEETNO, t.FLEETNO, '') AS FleetNo,
                    d.DEPOTCODE AS DepotCode,
                    COALESCE(dep.DEPOTNAME, 'Unknown Depot') AS DepotName,
                    d.ODOREADING AS OdoReading,
                    CASE WHEN d.INVOICED = 'Y' AND d.INVOICELITERS > 0 THEN d.INVOICELITERS ELSE d.ORDERLITER END AS Liters,
                    d.DEPOTPRICE AS PricePerLiter,
                    CASE WHEN d.INVOICED = 'Y' AND d.INVOICEAMOUNT > 0 THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END AS Amount,
                    d.fuelfulltype,
                    d.INVOICED,
                    d.SINVOICED,
                    w.SLNNAME AS CreatedBy
                FROM dieseltrans d
                LEFT JOIN truckinfo t ON d.HORSEREGNO = t.REGISTRATIONO
                LEFT JOIN diesel_depots dep ON d.DEPOTCODE = dep.DEPOTCODE
                LEFT JOIN workemail w ON d.ORDERBYCODE = w.SLNCODE
                WHERE d.DRIVERNUMBER = @DriverNo 
                  AND d.CANCELORDER != 'Y' 
                  AND d.ORDERDATE >= @StartDate 
                  AND d.ORDERDATE <= @EndDate
                ORDER BY d.ORDERDATE ASC, d.ORDERTIME ASC, d.ODERNO ASC";

            var orders = (await connection.QueryAsync<dynamic>(ordersQuery, new { DriverNo = driverNo, StartDate = start, EndDate = end })).ToList();

            // Lists the distinct non-empty registrations, used to look up each vehicle's odometer
            // before the range.
            var vehicles = orders
                .Select(o => (string)(o.RegistrationNo?.ToString() ?? ""))
                .Where(r => !string.IsNullOrEmpty(r))
                .Distinct()
                .ToList();

            var priorOdo = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // For each vehicle, this finds the latest non-cancelled order before the range that
            // has a positive odometer, from any driver, and returns its reading. Time and order
            // number are zero-padded so the string MAX sorts chronologically; for example, order
            // 42 becomes 0000000042 and ranks above 0000000007. The join back on the same key then
            // fetches that row's reading.
            var priorOdoQuery = @"
                SELECT d.HORSEREGNO, d.ODOREADING
                FROM dieseltrans d
                INNER JOIN (
                    SELECT HORSEREGNO, MAX(CONCAT(ORDERDATE, ' ', LPAD(ORDERTIME, 8, '0'), ' ', LPAD(ODERNO, 10, '0'))) AS MaxKey
                    FROM dieseltrans
                    WHERE CANCELORDER != 'Y'
                      AND ORDERDATE < @StartDate
                      AND ODOREADING > 0
                      AND HORSEREGNO IN @Vehicles
                    GROUP BY HORSEREGNO
                ) latest ON d.HORSEREGNO = latest.HORSEREGNO 
                       AND CONCAT(d.ORDERDATE, ' ', LPAD(d.ORDERTIME, 8, '0'), ' ', LPAD(d.ODERNO, 10, '0')) = latest.MaxKey";

            // Skipped when no order carries a registration, which leaves no seed readings.
            if (vehicles.Count > 0)
            {
                var priorRows = await connection.QueryAsync<dynamic>(priorOdoQuery, new { StartDate = start, Vehicles = vehicles });
                foreach (var row in priorRows)
                {
                    string reg = row.HORSEREGNO?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(reg) && row.ODOREADING != null)
                    {
                        // If several rows share a registration, the last one read wins.
                        priorOdo[reg] = Convert.ToInt32(row.ODOREADING);
                    }
                }
            }

            // Both the last-reading and last-full-fill anchors start from the prior reading, so
            // the first order in the range can already show a distance and a consumption figure.
            // Litres since the last full fill start empty.
            var lastOdo = new Dictionary<string, int>(priorOdo, StringComparer.OrdinalIgnoreCase);
            var lastFullOdo = new Dictionary<string, int>(priorOdo, StringComparer.OrdinalIgnoreCase);
            var litersSinceFull = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var logs = new List<FuelOrderLogDto>();
            // Running totals per registration. Orders with no registration share the empty-string
            // key.
            var vehicleStats = new Dictionary<string, (string FleetNo, decimal Liters, decimal Cost, int Distance, int Orders)>(StringComparer.OrdinalIgnoreCase);
            decimal totalLiters = 0;
            decimal totalCost = 0;
            int totalDistance = 0;

            foreach (var row in orders)
            {
                int orderNo = Convert.ToInt32(row.OrderNo);
                string docketNo = row.DocketNo?.ToString()?.Trim() ?? "";
                bool missingDocket = string.IsNullOrWhiteSpace(docketNo);
                string orderDate = row.ORDERDATE != null ? ((DateTime)row.ORDERDATE).ToString("yyyy-MM-dd") : "";
                string orderTime = row.ORDERTIME?.ToString() ?? "";
                string regNo = row.RegistrationNo?.ToString() ?? "";
                string fleetNo = row.FleetNo?.ToString() ?? "";
                int depotCode = row.DepotCode != null ? Convert.ToInt32(row.DepotCode) : 0;
                string depotName = row.DepotName?.ToString() ?? "";
                int odo = row.OdoReading != null ? Convert.ToInt32(row.OdoReading) : 0;
                decimal liters = row.Liters != null ? Convert.ToDecimal(row.Liters) : 0m;
                decimal price = row.PricePerLiter != null ? Convert.ToDecimal(row.PricePerLiter) : 0m;
                decimal amount = row.Amount != null ? Convert.ToDecimal(row.Amount) : 0m;
                int fullType = row.fuelfulltype != null ? Convert.ToInt32(row.fuelfulltype) : 0;
                // Only a fuelfulltype of 1 counts as a partial fill; any other value, including a
                // missing one read as 0, counts as a full fill.
                bool isFullFill = fullType != 1;
                bool isInvoiced = (row.INVOICED?.ToString() ?? "").Equals("Y", StringComparison.OrdinalIgnoreCase);
                bool isSInvoiced = (row.SINVOICED?.ToString() ?? "").Equals("Y", StringComparison.OrdinalIgnoreCase);
                // Completion mirrors the SINVOICED flag alone.
                bool isCompleted = isSInvoiced;
                string createdBy = row.CreatedBy?.ToString() ?? "";

                // Distance is counted only when both readings are positive and the new one is not
                // lower. For example, 120000 then 120450 gives 450; a lower reading gives 0.
                // Orders without a reading do not move the anchor, so the next reading is measured
                // from the last known one.
                int prevOdo = lastOdo.TryGetValue(regNo, out var lastOdoValue) ? lastOdoValue : 0;
                int distance = 0;
                if (odo > 0 && prevOdo > 0 && odo >= prevOdo)
                {
                    distance = odo - prevOdo;
                }
                if (odo > 0)
                {
                    lastOdo[regNo] = odo;
                }

                totalLiters += liters;
                totalCost += amount;
                totalDistance += distance;

                // The tuple is a value copy, so it must be stored back after updating.
                if (!vehicleStats.TryGetValue(regNo, out var stats))
                {
                    stats = (fleetNo, 0m, 0m, 0, 0);
                }
                // Keeps the first non-empty fleet number seen for the vehicle.
                stats.FleetNo = string.IsNullOrEmpty(stats.FleetNo) ? fleetNo : stats.FleetNo;
                stats.Liters += liters;
                stats.Cost += amount;
                stats.Distance += distance;
                stats.Orders++;
                vehicleStats[regNo] = stats;

                // Fill-to-fill consumption: litres from every fill after the anchor, including
                // this one, are divided into the distance from the anchor to this full fill. For
                // example, with an anchor at 100000, a partial fill of 200 L and then a full fill
                // of 300 L at 101000, the figures are 1000 km over 500 L, which is 2 km/L or 50
                // L/100km.
                decimal kmL = 0;
                decimal l100 = 0;
                int lastFull = lastFullOdo.TryGetValue(regNo, out var lastFullValue) ? lastFullValue : 0;
                decimal accLiters = litersSinceFull.TryGetValue(regNo, out var accValue) ? accValue : 0m;
                if (lastFull > 0)
                {
                    accLiters += liters;
                    if (isFullFill)
                    {
                        // Without a usable reading, this falls back to the order's own distance. A
                        // fill with no reading has a distance of 0, so it yields no figures.
                        int fillDistance = odo > 0 && odo >= lastFull ? odo - lastFull : distance;
                        if (fillDistance > 0 && accLiters > 0)
                        {
                            kmL = fillDistance / accLiters;
                            l100 = accLiters / fillDistance * 100;
                        }
                        // A fill without an odometer keeps the older anchor and its litres, so
                        // the next fill's figures cover all litres put in since that anchor.
                        if (odo > 0)
                        {
                            lastFullOdo[regNo] = odo;
                            litersSinceFull[regNo] = 0;
                        }
                        else
                        {
                            litersSinceFull[regNo] = accLiters;
                        }
                    }
                    else
                    {
                        // Partial fills only add their litres and never produce figures.
                        litersSinceFull[regNo] = accLiters;
                    }
                }
                else if (odo > 0)
                {
                    lastFullOdo[regNo] = odo;
                    litersSinceFull[regNo] = 0;
                }

                // StartOdo is 0 when no earlier reading is known. Values are rounded only here;
                // the totals keep full precision.
                logs.Add(new FuelOrderLogDto
                {
                    OrderNo = orderNo,
                    DocketNo = docketNo,
                    HasMissingDocket = missingDocket,
                    OrderDate = orderDate,
                    OrderTime = orderTime,
                    RegistrationNo = regNo,
                    FleetNo = fleetNo,
                    DepotCode = depotCode,
                    DepotName = depotName,
                    DriverNumber = driverNo,
                    DriverName = driver.DriverNames?.ToString() ?? "",
                    DriverSurname = driver.DriverSurname?.ToString() ?? "",
                    DriverFullName = driver.FullName?.ToString() ?? "",
                    StartOdo = prevOdo,
                    EndOdo = odo,
                    DistanceKm = distance,
                    Liters = Math.Round(liters, 2),
                    PricePerLiter = Math.Round(price, 2),
                    Amount = Math.Round(amount, 2),
                    KmL = Math.Round(kmL, 2),
                    L100km = Math.Round(l100, 2),
                    FuelFullType = fullType,
                    IsFullFill = isFullFill,
                    IsInvoiced = isInvoiced,
                    IsSInvoiced = isSInvoiced,
                    IsCompleted = isCompleted,
                    CreatedBy = createdBy
                });
            }

            // Truck averages cover every vehicle the driver used, including the empty-registration
            // key if present.
            var regNos = vehicleStats.Keys.ToList();
            var truckAverages = new Dictionary<string, (decimal Liters, int Distance, decimal L100km, decimal KmL)>(StringComparer.OrdinalIgnoreCase);

            if (regNos.Count > 0)
            {
                // Runs the same prior-reading query again, this time over the vehicle-stat keys,
                // as the starting point for the truck-wide walk.
                var truckPriorRows = await connection.QueryAsync<dynamic>(priorOdoQuery, new { StartDate = start, Vehicles = regNos });
                var truckPriorOdo = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in truckPriorRows)
                {
                    string reg = row.HORSEREGNO?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(reg) && row.ODOREADING != null)
                    {
                        truckPriorOdo[reg] = Convert.ToInt32(row.ODOREADING);
                    }
                }

                // Fetches every non-cancelled order for these vehicles in the range, from any
                // driver. Within a day, orders are sorted by ascending odometer, with missing
                // readings (mapped to 99999999) placed last, and only then by time and order
                // number.
                var truckOrdersQuery = @"
                    SELECT 
                        HORSEREGNO,
                        ODOREADING,
                        CASE WHEN INVOICED = 'Y' AND INVOICELITERS > 0 THEN INVOICELITERS ELSE ORDERLITER END AS Liters
                    FROM dieseltrans
                    WHERE HORSEREGNO IN @RegNos
                      AND CANCELORDER != 'Y'
                      AND ORDERDATE >= @StartDate AND ORDERDATE <= @EndDate
                    ORDER BY HORSEREGNO, ORDERDATE ASC, CASE WHEN ODOREADING > 0 THEN ODOREADING ELSE 99999999 END ASC, ORDERTIME ASC, ODERNO ASC";

                var truckOrders = await connection.QueryAsync<dynamic>(truckOrdersQuery, new { RegNos = regNos, StartDate = start, EndDate = end });

                // Grouping is case-insensitive, matching the dictionaries keyed by registration.
                foreach (var group in truckOrders.GroupBy(o => (string)(o.HORSEREGNO?.ToString() ?? ""), StringComparer.OrdinalIgnoreCase))
                {
                    var reg = group.Key;
                    int prev = truckPriorOdo.TryGetValue(reg, out var priorValue) ? priorValue : 0;
                    decimal groupLiters = 0;
                    int groupDistance = 0;

                    // Uses the same distance rule as the driver walk. Litres from orders without a
                    // reading are still summed.
                    foreach (var row in group)
                    {
                        int odoValue = row.ODOREADING != null ? Convert.ToInt32(row.ODOREADING) : 0;
                        decimal litersValue = row.Liters != null ? Convert.ToDecimal(row.Liters) : 0m;
                        if (odoValue > 0 && prev > 0 && odoValue >= prev)
                        {
                            groupDistance += odoValue - prev;
                        }
                        if (odoValue > 0)
                        {
                            prev = odoValue;
                        }
                        groupLiters += litersValue;
                    }

                    // For example, 900 L over 3000 km gives 30 L/100km and 3.33 km/L. A zero
                    // distance or zero litres leaves the figure at 0.
                    decimal avgL100 = groupDistance > 0 ? groupLiters / groupDistance * 100 : 0m;
                    decimal avgKmL = groupLiters > 0 ? groupDistance / groupLiters : 0m;
                    truckAverages[reg] = (groupLiters, groupDistance, Math.Round(avgL100, 2), Math.Round(avgKmL, 2));
                }
            }

            var stints = new List<DriverVehicleStintDto>();
            foreach (var kvp in vehicleStats)
            {
                // Stint figures use the vehicle's summed litres and distance from this driver's
                // orders only.
                decimal stintL100 = kvp.Value.Distance > 0 ? kvp.Value.Liters / kvp.Value.Distance * 100 : 0m;
                decimal stintKmL = kvp.Value.Liters > 0 ? kvp.Value.Distance / kvp.Value.Liters : 0m;
                decimal truckL100 = 0;
                decimal truckKmL = 0;
                bool isWorse = false;
                decimal variance = 0;

                // The comparison is made only when the truck average has a distance and a positive
                // L/100km; otherwise both truck fields stay 0.
                if (truckAverages.TryGetValue(kvp.Key, out var avg) && avg.Distance > 0 && avg.L100km > 0)
                {
                    truckL100 = avg.L100km;
                    truckKmL = avg.KmL;
                    // A stint needs at least 20 km to be flagged. Variance is the percentage above
                    // the truck average, rounded to one decimal: a stint at 36 against a truck
                    // average of 30 gives 20.0.
                    if (kvp.Value.Distance >= 20 && stintL100 > avg.L100km)
                    {
                        isWorse = true;
                        variance = Math.Round((stintL100 - avg.L100km) / avg.L100km * 100, 1);
                    }
                }

                stints.Add(new DriverVehicleStintDto
                {
                    RegistrationNo = kvp.Key,
                    FleetNo = kvp.Value.FleetNo,
                    TotalLiters = Math.Round(kvp.Value.Liters, 2),
                    TotalCost = Math.Round(kvp.Value.Cost, 2),
                    DistanceKm = kvp.Value.Distance,
                    OrdersCount = kvp.Value.Orders,
                    L100km = Math.Round(stintL100, 2),
                    KmL = Math.Round(stintKmL, 2),
                    TruckAvgL100km = truckL100,
                    TruckAvgKmL = truckKmL,
                    IsWorseThanTruckAvg = isWorse,
                    VariancePerc = variance
                });
            }

            // Overall figures come from the unrounded totals, with zero guards. For example, 1500
            // L, 4500 km and a cost of 30000 give 3 km/L, 33.33 L/100km, 6.67 per km and 20 per
            // litre.
            decimal overallKmL = totalLiters > 0 ? totalDistance / totalLiters : 0m;
            decimal overallL100 = totalDistance > 0 ? totalLiters / totalDistance * 100 : 0m;
            decimal costPerKm = totalDistance > 0 ? totalCost / totalDistance : 0m;
            decimal avgPrice = totalLiters > 0 ? totalCost / totalLiters : 0m;

            // VehiclesDriven is its own sorted list over the same stint objects, with the most
            // orders first.
            var summary = new DriverConsumptionSummaryDto
            {
                DriverNo = driverNo,
                FullName = profile.FullName,
                EmployeeTypeName = profile.EmployeeTypeName,
                CellNumber = profile.CellNumber,
                LicenseNo = profile.LicenseNo,
                VehiclesCount = stints.Count,
                TotalOrders = logs.Count,
                TotalLiters = Math.Round(totalLiters, 2),
                TotalCost = Math.Round(totalCost, 2),
                TotalDistanceKm = totalDistance,
                AveragePricePerLiter = Math.Round(avgPrice, 2),
                L100km = Math.Round(overallL100, 2),
                KmL = Math.Round(overallKmL, 2),
                CostPerKm = Math.Round(costPerKm, 2),
                VehiclesDriven = stints.OrderByDescending(v => v.OrdersCount).ToList()
            };

            // Orders keep the chronological order of the query; the breakdown is sorted with the
            // most orders first.
            var response = new DriverOrdersResponse
            {
                Driver = profile,
                Summary = summary,
                VehicleBreakdown = stints.OrderByDescending(v => v.OrdersCount).ToList(),
                Orders = logs
            };

            return Ok(response);
        }
    }
}
