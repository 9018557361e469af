/*
 * Returns one vehicle's non-cancelled fuel orders within a date range, each with its trip distance
 * and fuel economy. First it reads the last positive odometer reading before the range, which
 * seeds the running state. It then loads the orders in date-and-odometer order, joined with truck,
 * driver, depot and creator details, and walks them once. Two running values carry from row to
 * row: the last positive reading, used for each order's distance, and a baseline reading with the
 * litres added since it, used for economy at full fills. Because both values depend on the order
 * of rows, the query's ORDER BY and the loop must stay in step.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Data.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelReportsController : ControllerBase
    {
        [HttpGet("vehicle-consumption/{regNo}/orders")]
        public async Task<IActionResult> GetVehicleConsumptionOrders(
            string regNo, 
            [FromQuery] DateTime? startDate = null, 
            [FromQuery] DateTime? endDate = null)
        {
            // A blank or whitespace-only registration is rejected before any database work is
            // done.
            if (string.IsNullOrWhiteSpace(regNo))
                return BadRequest("Registration number is required.");

            // With no start date, the range begins on the first day of the current month, and with
            // no end date it ends today.
            DateTime start = startDate ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            DateTime end = endDate ?? DateTime.Today;

            // A reversed range is swapped rather than rejected, so 2024-05-31 to 2024-05-01 is
            // read as 1 May to 31 May.
            if (start > end)
            {
                var temp = start;
                start = end;
                end = temp;
            }

            using var connection = _dbConnectionFactory.CreateConnection();

            // Zero readings are excluded, so the seed is either positive or null. On the latest
            // earlier date, the highest reading wins.
            var prevOdoSql = @"
                SELECT ODOREADING 
                FROM dieseltrans 
                WHERE HORSEREGNO = @RegNo 
                  AND CANCELORDER != 'Y' 
                  AND ORDERDATE < @StartDate 
                  AND ODOREADING > 0
                ORDER BY ORDERDATE DESC, ODOREADING DESC, ORDERTIME DESC, ODERNO DESC 
                LIMIT 1";

            // This is null when the vehicle has no earlier order with a reading. Economy then
            // waits for the first positive reading inside the range.
            var previousOdo = await connection.QueryFirstOrDefaultAsync<int?>(
                prevOdoSql, new { RegNo = regNo, StartDate = start });

            var sql = @"
                SELECT 
                    d.ODERNO AS OrderNo,
                    COALESCE(NULLIF(TRIM(d.externaldocket), ''), NULLIF(TRIM(d.KWSORDER), '')) AS DocketNo,
                    d.ORDERDATE,
                    d.ORDERTIME,
                    d.HORSEREGNO AS RegistrationNo,
                    COALESCE(d.FLEETNO, t.FLEETNO, '') AS FleetNo,
                    d.DEPOTCODE AS DepotCode,
                    COALESCE(dep.DEPOTNAME, 'Unknown Depot') AS DepotName,
                    d.DRIVERNUMBER AS DriverNumber,
                    COALESCE(dr.DRIVERNAMES, '') AS DriverName,
                    COALESCE(dr.DRIVERSURENAME, '') AS DriverSurname,
                    COALESCE(NULLIF(dr.FULLNAMES, ''), CONCAT(dr.DRIVERNAMES, ' ', dr.DRIVERSURENAME)) AS DriverFullName,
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
                LEFT JOIN drivers dr ON d.DRIVERNUMBER = dr.DRIVERNO
                LEFT JOIN diesel_depots dep ON d.DEPOTCODE = dep.DEPOTCODE
                LEFT JOIN workemail w ON d.ORDERBYCODE = w.SLNCODE
                WHERE d.HORSEREGNO = @RegNo 
                  AND d.CANCELORDER != 'Y' 
                  AND d.ORDERDATE >= @StartDate 
                  AND d.ORDERDATE <= @EndDate
                ORDER BY d.ORDERDATE ASC, CASE WHEN d.ODOREADING > 0 THEN d.ODOREADING ELSE 99999999 END ASC, d.ORDERTIME ASC, d.ODERNO ASC";

            var rawOrders = await connection.QueryAsync<dynamic>(
                sql, 
                new { RegNo = regNo, StartDate = start, EndDate = end });
            
            var logs = new List<FuelOrderLogDto>();
            // A baseline of zero means no economy is computed until some row supplies a positive
            // reading.
            int baselineOdo = previousOdo ?? 0;
            int lastOdo = previousOdo ?? 0;
            decimal accumulatedLiters = 0.0m;

            foreach (var row in rawOrders)
            {
                int orderNo = Convert.ToInt32(row.OrderNo);
                string docketNo = row.DocketNo?.ToString()?.Trim() ?? "";
                bool hasMissingDocket = string.IsNullOrWhiteSpace(docketNo);
                string dateStr = row.ORDERDATE != null ? ((DateTime)row.ORDERDATE).ToString("yyyy-MM-dd") : "";
                string timeStr = row.ORDERTIME?.ToString() ?? "";
                string registrationNo = row.RegistrationNo?.ToString() ?? regNo;
                string fleetNo = row.FleetNo?.ToString() ?? "";
                int depotCode = row.DepotCode != null ? Convert.ToInt32(row.DepotCode) : 0;
                string depotName = row.DepotName?.ToString() ?? "";
                string driverNumber = row.DriverNumber?.ToString() ?? "";
                string driverName = row.DriverName?.ToString() ?? "";
                string driverSurname = row.DriverSurname?.ToString() ?? "";
                string driverFullName = row.DriverFullName?.ToString()?.Trim() ?? "";
                int odoReading = row.OdoReading != null ? Convert.ToInt32(row.OdoReading) : 0;
                decimal liters = row.Liters != null ? Convert.ToDecimal(row.Liters) : 0.0m;
                decimal pricePerLiter = row.PricePerLiter != null ? Convert.ToDecimal(row.PricePerLiter) : 0.0m;
                decimal amount = row.Amount != null ? Convert.ToDecimal(row.Amount) : 0.0m;
                int fuelFullType = row.fuelfulltype != null ? Convert.ToInt32(row.fuelfulltype) : 0;
                // Only a fuelfulltype of 1 is a partial fill. Any other value, including a null
                // that became 0, counts as a full fill.
                bool isFullFill = fuelFullType != 1;
                bool isInvoiced = row.INVOICED != null && row.INVOICED.ToString().Equals("Y", StringComparison.OrdinalIgnoreCase);
                bool isSInvoiced = row.SINVOICED != null && row.SINVOICED.ToString().Equals("Y", StringComparison.OrdinalIgnoreCase);
                // Completion is taken solely from the SINVOICED flag.
                bool isCompleted = isSInvoiced;
                string createdBy = row.CreatedBy?.ToString() ?? "";

                // Distance is measured from the last positive reading. It stays zero when either
                // reading is missing or when the odometer went backwards. For example, a last
                // reading of 120000 and a current reading of 120450 give 450 km.
                int startOdo = lastOdo;
                int distanceKm = 0;
                if (odoReading > 0 && startOdo > 0 && odoReading >= startOdo)
                {
                    distanceKm = odoReading - startOdo;
                }

                decimal kmL = 0.0m;
                decimal l100km = 0.0m;
                // Litres build up only once a baseline exists. Example: baseline 100000, a partial
                // fill of 40 L at 100300, then a full fill of 60 L at 100800 give 100 L over 800
                // km, which is 8 km/L and 12.5 L/100km.
                if (baselineOdo > 0)
                {
                    accumulatedLiters += liters;
                    if (isFullFill)
                    {
                        // When the reading is missing or below the baseline, the order's own
                        // distance is used instead. That distance is zero when the reading is
                        // missing, and then no economy is produced.
                        int currentDist = (odoReading > 0 && odoReading >= baselineOdo) ? (odoReading - baselineOdo) : distanceKm;
                        if (currentDist > 0 && accumulatedLiters > 0.0m)
                        {
                            kmL = currentDist / accumulatedLiters;
                            l100km = (accumulatedLiters / currentDist) * 100.0m;
                        }

                        // A full fill without a reading keeps the old baseline and its litres, so
                        // the next full fill's economy covers all litres since that baseline.
                        if (odoReading > 0)
                        {
                            baselineOdo = odoReading;
                            accumulatedLiters = 0.0m;
                        }
                    }
                }
                else if (odoReading > 0)
                {
                    // The row that first sets the baseline does not add its own litres to the
                    // accumulated total.
                    baselineOdo = odoReading;
                    accumulatedLiters = 0.0m;
                }

                // Values are rounded to two decimals only in the output. The running totals keep
                // full precision between rows.
                logs.Add(new FuelOrderLogDto
                {
                    OrderNo = orderNo,
                    DocketNo = docketNo,
                    HasMissingDocket = hasMissingDocket,
                    OrderDate = dateStr,
                    OrderTime = timeStr,
                    RegistrationNo = registrationNo,
                    FleetNo = fleetNo,
                    DepotCode = depotCode,
                    DepotName = depotName,
                    DriverNumber = driverNumber,
                    DriverName = driverName,
                    DriverSurname = driverSurname,
                    DriverFullName = driverFullName,
                    StartOdo = startOdo,
                    EndOdo = odoReading,
                    DistanceKm = distanceKm,
                    Liters = Math.Round(liters, 2),
                    PricePerLiter = Math.Round(pricePerLiter, 2),
                    Amount = Math.Round(amount, 2),
                    KmL = Math.Round(kmL, 2),
                    L100km = Math.Round(l100km, 2),
                    FuelFullType = fuelFullType,
                    IsFullFill = isFullFill,
                    IsInvoiced = isInvoiced,
                    IsSInvoiced = isSInvoiced,
                    IsCompleted = isCompleted,
                    CreatedBy = createdBy
                });

                // A zero reading does not move lastOdo, so the next order's distance spans back to
                // the last known reading.
                if (odoReading > 0) lastOdo = odoReading;
            }

            return Ok(logs);
        }
    }
}
