/*
 * Builds a fuel consumption report per driver for a date range and returns it as one response. It
 * loads employee types, drivers (optionally filtered by employee type) and the non-cancelled
 * diesel transactions in the range. It then walks each truck's transactions in odometer order and
 * credits the distance since the previous reading to the driver on each fill. Each truck's litres
 * per 100 km over all its fills is the baseline for that driver's stint in the vehicle, and stints
 * above it are flagged. Driver rows and fleet totals are then derived from those sums.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelReportsController : ControllerBase
{
    [HttpGet("driver-consumption")]
    public async Task<IActionResult> GetDriverConsumptionReport(
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] int? employeeType = null)
    {
        // With no dates given, the range runs from the first day of the current month to today,
        // both at midnight.
        var s = startDate ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var e = endDate ?? DateTime.Today;

        // A reversed range is swapped rather than rejected, so the report always covers the span
        // between the two dates.
        if (s > e)
        {
            var swap = s;
            s = e;
            e = swap;
        }

        // This one connection serves all four queries and is disposed when the method returns.
        using var db = _dbConnectionFactory.CreateConnection();

        // Load available employee types list
        var empTypesQuery = @"
                SELECT CAST(CODE AS CHAR) AS Code, DESCRIPTION AS Description 
                FROM employeetypes 
                ORDER BY Description ASC";
        // Employee types are loaded whether or not a filter is given and go out unchanged in the
        // response's EmployeeTypes list; the CAST makes each Code a string.
        var employeeTypesRaw = await db.QueryAsync<LookupItemDto>(empTypesQuery);
        var employeeTypes = employeeTypesRaw.ToList();

        // Load drivers
        var driversQuery = @"
                SELECT 
                    dr.DRIVERNO AS DriverNo,
                    COALESCE(dr.DRIVERNAMES, '') AS DriverNames,
                    COALESCE(dr.DRIVERSURENAME, '') AS DriverSurname,
                    COALESCE(NULLIF(TRIM(dr.FULLNAMES), ''), CONCAT(dr.DRIVERNAMES, ' ', dr.DRIVERSURENAME)) AS FullName,
                    dr.EMPLOYEETYPE AS EmployeeTypeCode,
                    COALESCE(et.DESCRIPTION, 'Unassigned') AS EmployeeTypeName,
                    COALESCE(dr.DRIVERCELL, '') AS CellNumber,
                    COALESCE(dr.DRIVERLICENSE, '') AS LicenseNo
                FROM drivers dr
                LEFT JOIN employeetypes et ON dr.EMPLOYEETYPE = et.CODE
                WHERE 1=1";
        // The employee type condition is added only when a filter is given; the parameter is still
        // passed when it is null but goes unused.
        if (employeeType.HasValue)
        {
            driversQuery += " AND dr.EMPLOYEETYPE = @EmployeeType";
        }
        driversQuery += " ORDER BY FullName ASC";

        var driversRaw = await db.QueryAsync<dynamic>(driversQuery, new { EmployeeType = employeeType });
        var driversList = driversRaw.ToList();
        // Drivers are keyed by driver number as text, ignoring case; duplicate numbers, including
        // ones that differ only in case, make ToDictionary throw.
        var driversDict = driversList.ToDictionary(d => (string)(d.DriverNo?.ToString() ?? ""), d => d, StringComparer.OrdinalIgnoreCase);

        // Query all transactions in range (active only)
        var transQuery = @"
                SELECT 
                    d.ODERNO AS OrderNo,
                    COALESCE(NULLIF(TRIM(d.externaldocket), ''), NULLIF(TRIM(d.KWSORDER), '')) AS DocketNo,
                    d.ORDERDATE,
                    d.ORDERTIME,
                    d.HORSEREGNO AS RegistrationNo,
                    COALESCE(d.FLEETNO, t.FLEETNO, '') AS FleetNo,
                    d.DRIVERNUMBER AS DriverNumber,
                    d.ODOREADING AS OdoReading,
                    CASE WHEN d.INVOICED = 'Y' AND d.INVOICELITERS > 0 THEN d.INVOICELITERS ELSE d.ORDERLITER END AS Liters,
                    CASE WHEN d.INVOICED = 'Y' AND d.INVOICEAMOUNT > 0 THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END AS Amount
                FROM dieseltrans d
                LEFT JOIN truckinfo t ON d.HORSEREGNO = t.REGISTRATIONO
                WHERE d.CANCELORDER != 'Y'
                  AND d.ORDERDATE >= @StartDate AND d.ORDERDATE <= @EndDate
                  AND d.DRIVERNUMBER IS NOT NULL AND d.DRIVERNUMBER <> ''
                ORDER BY d.HORSEREGNO, d.ORDERDATE ASC, CASE WHEN d.ODOREADING > 0 THEN d.ODOREADING ELSE 99999999 END ASC, d.ORDERTIME ASC, d.ODERNO ASC";
        // Liters and Amount use the invoice values when the order is invoiced and those values are
        // positive, otherwise the order values. The sort groups rows by truck and then by date,
        // odometer, time and order number. Rows with no positive reading are pushed after the
        // readings of their date. The loop below relies on this order, because each distance is
        // measured from the reading before it.
        var transactionsRaw = await db.QueryAsync<dynamic>(transQuery, new { StartDate = s, EndDate = e });
        var transactions = transactionsRaw.ToList();

        // Load previous odo readings prior to startDate to initialize stint distances
        var prevOdoQuery = @"
                SELECT d.HORSEREGNO, d.ODOREADING
                FROM dieseltrans d
                INNER JOIN (
                    SELECT HORSEREGNO, MAX(CONCAT(ORDERDATE, ' ', LPAD(ORDERTIME, 8, '0'), ' ', LPAD(ODERNO, 10, '0'))) AS MaxKey
                    FROM dieseltrans
                    WHERE CANCELORDER != 'Y'
                      AND ORDERDATE < @StartDate
                      AND ODOREADING > 0
                    GROUP BY HORSEREGNO
                ) latest ON d.HORSEREGNO = latest.HORSEREGNO 
                       AND CONCAT(d.ORDERDATE, ' ', LPAD(d.ORDERTIME, 8, '0'), ' ', LPAD(d.ODERNO, 10, '0')) = latest.MaxKey";
        // For each truck this finds the latest non-cancelled fill before the range with a positive
        // reading. "Latest" is the largest text key made from date, time padded to 8 characters
        // and order number padded to 10; the padding makes text order follow numeric order.
        var prevOdosRaw = await db.QueryAsync<dynamic>(prevOdoQuery, new { StartDate = s });
        var prevOdos = prevOdosRaw;

        var prevOdosDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var po in prevOdos)
        {
            string hr = po.HORSEREGNO?.ToString() ?? "";
            // Rows without a registration or reading are skipped; if several rows tie on the key,
            // the indexer keeps the last one.
            if (!string.IsNullOrEmpty(hr) && po.ODOREADING != null)
            {
                prevOdosDict[hr] = Convert.ToInt32(po.ODOREADING);
            }
        }

        // Group transactions by truck
        var truckTransactions = transactions.GroupBy(t => (string)(t.RegistrationNo?.ToString() ?? ""), StringComparer.OrdinalIgnoreCase);

        // Driver level aggregations, with a breakdown per vehicle driven
        var driverStats = new Dictionary<string, (decimal Liters, decimal Cost, int Kms, int Count, Dictionary<string, (string FleetNo, decimal Liters, decimal Cost, int Kms, int Count)> Vehicles)>(StringComparer.OrdinalIgnoreCase);
        // Truck level aggregations for variance comparison
        var truckStats = new Dictionary<string, (decimal Liters, int Kms, decimal L100km, decimal KmL)>(StringComparer.OrdinalIgnoreCase);

        // GroupBy keeps the SQL order inside each group, so each truck's rows are visited in
        // odometer order.
        foreach (var truckGroup in truckTransactions)
        {
            string reg = truckGroup.Key;
            // The running odometer starts at the last reading before the range, or 0, in which
            // case the first reading in the range only sets the baseline and adds no distance.
            int currentOdo = prevOdosDict.TryGetValue(reg, out int prev) ? prev : 0;

            decimal truckLiters = 0;
            int truckKms = 0;

            foreach (var o in truckGroup)
            {
                string driverNo = o.DriverNumber?.ToString()?.Trim() ?? "";
                int odo = o.OdoReading != null ? Convert.ToInt32(o.OdoReading) : 0;
                decimal liters = o.Liters != null ? Convert.ToDecimal(o.Liters) : 0m;
                decimal amount = o.Amount != null ? Convert.ToDecimal(o.Amount) : 0m;
                string fleet = o.FleetNo?.ToString() ?? "";

                int diff = 0;
                // Distance counts only when both readings are positive and do not go backwards.
                // For example, a previous reading of 120000 followed by 120450 adds 450 km.
                if (odo > 0 && currentOdo > 0 && odo >= currentOdo)
                {
                    diff = odo - currentOdo;
                }
                // Update running odo if valid odo reading
                if (odo > 0)
                {
                    // Any positive reading resets the running odometer, even a lower one: 119000
                    // after 120450 adds 0 km, and the next reading is measured from 119000. A
                    // reading of 0 leaves the running odometer unchanged.
                    currentOdo = odo;
                }

                // Truck totals include every fill, including those of drivers excluded by the
                // employee type filter or missing from the driver list.
                truckLiters += liters;
                truckKms += diff;

                // Only drivers in the loaded list collect stats, so with an employee type filter
                // the other drivers' fills count only toward the truck baseline.
                if (!string.IsNullOrEmpty(driverNo) && driversDict.ContainsKey(driverNo))
                {
                    // The stats are value tuples, so changes are made to a copy and must be
                    // written back at the end of this block. The same holds for the vehicle entry,
                    // which is stored back into the vehicle map.
                    if (!driverStats.TryGetValue(driverNo, out var stat))
                    {
                        stat = (0m, 0m, 0, 0, new Dictionary<string, (string FleetNo, decimal Liters, decimal Cost, int Kms, int Count)>(StringComparer.OrdinalIgnoreCase));
                    }
                    stat.Liters += liters;
                    stat.Cost += amount;
                    stat.Kms += diff;
                    stat.Count++;

                    if (!stat.Vehicles.TryGetValue(reg, out var vehicle))
                    {
                        vehicle = (fleet, 0m, 0m, 0, 0);
                    }
                    // The first non-empty fleet number seen for a vehicle is kept.
                    vehicle.FleetNo = string.IsNullOrEmpty(vehicle.FleetNo) ? fleet : vehicle.FleetNo;
                    vehicle.Liters += liters;
                    vehicle.Cost += amount;
                    vehicle.Kms += diff;
                    vehicle.Count++;
                    stat.Vehicles[reg] = vehicle;

                    driverStats[driverNo] = stat;
                }
            }

            // For example, 900 L over 2500 km gives 36 L/100km and 2.78 km/L; both are stored
            // rounded to 2 decimals.
            decimal truckL100 = truckKms > 0 ? (truckLiters / truckKms) * 100m : 0m;
            decimal truckKml = truckLiters > 0 ? (truckKms / truckLiters) : 0m;
            truckStats[reg] = (truckLiters, truckKms, Math.Round(truckL100, 2), Math.Round(truckKml, 2));
        }

        var drivers = new List<DriverConsumptionSummaryDto>();
        decimal totalFleetLiters = 0;
        decimal totalFleetCost = 0;
        int totalFleetKms = 0;
        int totalFleetOrders = 0;
        int activeDriversCount = 0;

        foreach (var entry in driverStats)
        {
            string driverNo = entry.Key;
            var stat = entry.Value;

            // The keys of driverStats come only from driversDict, so this lookup also supplies the
            // driver's details.
            if (driversDict.TryGetValue(driverNo, out var driverObj))
            {
                activeDriversCount++;
                totalFleetLiters += stat.Liters;
                totalFleetCost += stat.Cost;
                totalFleetKms += stat.Kms;
                totalFleetOrders += stat.Count;

                var vehicles = new List<DriverVehicleStintDto>();
                bool hasOutlier = false;
                var outlierVehicles = new List<string>();

                foreach (var vehicle in stat.Vehicles)
                {
                    decimal vL100 = vehicle.Value.Kms > 0 ? (vehicle.Value.Liters / vehicle.Value.Kms) * 100m : 0m;
                    decimal vKml = vehicle.Value.Liters > 0 ? (vehicle.Value.Kms / vehicle.Value.Liters) : 0m;

                    decimal truckAvgL100 = 0m;
                    decimal truckAvgKml = 0m;
                    bool isWorse = false;
                    decimal variancePercVal = 0m;

                    // A baseline is used only when the truck covered some distance and has a
                    // positive rate; otherwise the truck averages stay 0 and the stint is never
                    // flagged.
                    if (truckStats.TryGetValue(vehicle.Key, out var truck) && truck.Kms > 0 && truck.L100km > 0)
                    {
                        truckAvgL100 = truck.L100km;
                        truckAvgKml = truck.KmL;

                        // Only flag when the driver covered enough distance in the vehicle
                        if (vehicle.Value.Kms >= 20 && vL100 > truck.L100km)
                        {
                            isWorse = true;
                            variancePercVal = Math.Round(((vL100 - truck.L100km) / truck.L100km) * 100m, 1);
                            hasOutlier = true;
                            // The outlier label uses "Fleet" plus the fleet number when there is
                            // one, otherwise the registration.
                            string label = !string.IsNullOrEmpty(vehicle.Value.FleetNo) ? "Fleet " + vehicle.Value.FleetNo : vehicle.Key;
                            outlierVehicles.Add(label);
                        }
                    }

                    vehicles.Add(new DriverVehicleStintDto
                    {
                        RegistrationNo = vehicle.Key,
                        FleetNo = vehicle.Value.FleetNo,
                        TotalLiters = Math.Round(vehicle.Value.Liters, 2),
                        TotalCost = Math.Round(vehicle.Value.Cost, 2),
                        DistanceKm = vehicle.Value.Kms,
                        OrdersCount = vehicle.Value.Count,
                        L100km = Math.Round(vL100, 2),
                        KmL = Math.Round(vKml, 2),
                        TruckAvgL100km = truckAvgL100,
                        TruckAvgKmL = truckAvgKml,
                        IsWorseThanTruckAvg = isWorse,
                        VariancePerc = variancePercVal
                    });
                }

                // All ratios return 0 when their divisor is 0, so a driver with fills but no
                // measured distance shows 0 L/100km and 0 cost per km.
                decimal avgPrice = stat.Liters > 0 ? stat.Cost / stat.Liters : 0m;
                decimal kml = stat.Liters > 0 ? (stat.Kms / stat.Liters) : 0m;
                decimal l100km = stat.Kms > 0 ? (stat.Liters / stat.Kms) * 100m : 0m;
                decimal cpkm = stat.Kms > 0 ? (stat.Cost / stat.Kms) : 0m;

                drivers.Add(new DriverConsumptionSummaryDto
                {
                    DriverNo = driverNo,
                    FullName = driverObj.FullName?.ToString() ?? "",
                    DriverNames = driverObj.DriverNames?.ToString() ?? "",
                    DriverSurname = driverObj.DriverSurname?.ToString() ?? "",
                    EmployeeTypeCode = driverObj.EmployeeTypeCode != null ? Convert.ToInt32(driverObj.EmployeeTypeCode) : null,
                    EmployeeTypeName = driverObj.EmployeeTypeName?.ToString() ?? "",
                    CellNumber = driverObj.CellNumber?.ToString() ?? "",
                    LicenseNo = driverObj.LicenseNo?.ToString() ?? "",
                    VehiclesDriven = vehicles.OrderByDescending(x => x.OrdersCount).ToList(),
                    VehiclesCount = vehicles.Count,
                    TotalOrders = stat.Count,
                    TotalLiters = Math.Round(stat.Liters, 2),
                    TotalCost = Math.Round(stat.Cost, 2),
                    TotalDistanceKm = stat.Kms,
                    AveragePricePerLiter = Math.Round(avgPrice, 2),
                    L100km = Math.Round(l100km, 2),
                    KmL = Math.Round(kml, 2),
                    CostPerKm = Math.Round(cpkm, 2),
                    HasConsumptionOutlier = hasOutlier,
                    OutlierVehiclesCount = outlierVehicles.Count,
                    OutlierVehicles = outlierVehicles.Distinct().ToList()
                });
            }
        }

        // Drivers with the most orders come first; ties are ordered by full name.
        drivers = drivers.OrderByDescending(d => d.TotalOrders).ThenBy(d => d.FullName).ToList();

        // Calculate summary metrics
        decimal avgKml = totalFleetLiters > 0 ? (totalFleetKms / totalFleetLiters) : 0m;
        // Fleet averages come from the summed litres, distance and cost of the included drivers,
        // so each is weighted by volume. For example, 100 L over 400 km plus 300 L over 600 km
        // gives 40 L/100km, not the mean of the two driver rates, 37.5.
        decimal avgL100 = totalFleetKms > 0 ? (totalFleetLiters / totalFleetKms) * 100m : 0m;
        decimal avgCostPerKm = totalFleetKms > 0 ? (totalFleetCost / totalFleetKms) : 0m;

        // The response echoes the range after defaults and swapping are applied, formatted as
        // yyyy-MM-dd.
        var report = new DriverConsumptionReportResponse
        {
            StartDate = s.ToString("yyyy-MM-dd"),
            EndDate = e.ToString("yyyy-MM-dd"),
            EmployeeType = employeeType,
            EmployeeTypes = employeeTypes,
            Drivers = drivers,
            Summary = new DriverConsumptionReportSummaryDto
            {
                TotalLiters = Math.Round(totalFleetLiters, 2),
                TotalCost = Math.Round(totalFleetCost, 2),
                TotalKilometers = totalFleetKms,
                AverageL100km = Math.Round(avgL100, 2),
                AverageKmL = Math.Round(avgKml, 2),
                AverageCostPerKm = Math.Round(avgCostPerKm, 2),
                TotalOrders = totalFleetOrders,
                ActiveDriversCount = activeDriversCount
            }
        };

        // The report is returned with status 200 even when no drivers or transactions match, in
        // which case every total is 0.
        return Ok(report);
    }
}
