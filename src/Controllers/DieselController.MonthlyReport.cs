/*
 * Builds a per-vehicle diesel usage report for a date range and returns it with fleet totals. The
 * range comes either from an explicit start and end date or from a year and month. One SQL query
 * lists the selected trucks with their summed liters, cost and order count, plus three candidate
 * odometer readings. The C# loop then picks the start reading, derives kilometres and efficiency
 * ratios for each truck, drops idle trucks, and accumulates the fleet totals used for the
 * fleet-wide averages.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class DieselController : ControllerBase
{
    /// <summary>
    /// The explicit range is used only when both startDate and endDate are given. Otherwise a
    /// missing year or month defaults to today's, so an empty query string reports the current
    /// month.
    /// </summary>
    [HttpGet("monthly-report")]
    public async Task<IActionResult> GetMonthlyReport(
        [FromQuery] int? year = null,
        [FromQuery] int? month = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] int? operation = null)
    {
        DateTime queryStartDate;
        DateTime queryEndDate;

        if (startDate.HasValue && endDate.HasValue)
        {
            // The time of day is dropped, so both bounds are midnight values.
            queryStartDate = startDate.Value.Date;
            queryEndDate = endDate.Value.Date;
        }
        else
        {
            int y = year ?? DateTime.Today.Year;
            int m = month ?? DateTime.Today.Month;

            // These checks run before the DateTime constructor, which would throw on a month
            // outside 1 to 12.
            if (y < 2000 || y > 2100) return BadRequest("Invalid year");
            if (m < 1 || m > 12) return BadRequest("Invalid month");

            queryStartDate = new DateTime(y, m, 1);
            // For example, y=2024 and m=2 give a range from 2024-02-01 to 2024-02-29.
            queryEndDate = new DateTime(y, m, DateTime.DaysInMonth(y, m));
        }

        using var connection = _dbConnectionFactory.CreateConnection();

        // StartOdo is the last positive reading before the range, FallbackStartOdo is the first
        // one inside it, and EndOdo is the last one inside it. Ties on date are broken by time,
        // then by order number. Invoiced orders count their invoice liters and amount, and other
        // orders count their order values. The LEFT JOIN keeps trucks with no transactions, and
        // COALESCE turns their totals into 0.
        var sql = @"
            SELECT 
                t.FLEETNO AS FleetNo,
                t.REGISTRATIONO AS RegistrationNo,
                COALESCE(trans.TotalLiters, 0) AS TotalLiters,
                COALESCE(trans.TotalCost, 0) AS TotalCost,
                COALESCE(trans.TotalOrders, 0) AS TotalOrders,
                
                -- Start Odo (Last before start date)
                (SELECT d_start.ODOREADING 
                 FROM dieseltrans d_start 
                 WHERE d_start.HORSEREGNO = t.REGISTRATIONO 
                   AND d_start.CANCELORDER != 'Y' 
                   AND d_start.ORDERDATE < @StartDate 
                   AND d_start.ODOREADING > 0
                 ORDER BY d_start.ORDERDATE DESC, d_start.ORDERTIME DESC, d_start.ODERNO DESC 
                 LIMIT 1) AS StartOdo,
                 
                -- Fallback Start Odo (First in requested month)
                (SELECT d_start_fb.ODOREADING 
                 FROM dieseltrans d_start_fb 
                 WHERE d_start_fb.HORSEREGNO = t.REGISTRATIONO 
                   AND d_start_fb.CANCELORDER != 'Y' 
                   AND d_start_fb.ORDERDATE >= @StartDate AND d_start_fb.ORDERDATE <= @EndDate
                   AND d_start_fb.ODOREADING > 0
                 ORDER BY d_start_fb.ORDERDATE ASC, d_start_fb.ORDERTIME ASC, d_start_fb.ODERNO ASC 
                 LIMIT 1) AS FallbackStartOdo,
                 
                -- End Odo (Last in requested month)
                (SELECT d_end.ODOREADING 
                 FROM dieseltrans d_end 
                 WHERE d_end.HORSEREGNO = t.REGISTRATIONO 
                   AND d_end.CANCELORDER != 'Y' 
                   AND d_end.ORDERDATE >= @StartDate AND d_end.ORDERDATE <= @EndDate
                   AND d_end.ODOREADING > 0
                 ORDER BY d_end.ORDERDATE DESC, d_end.ORDERTIME DESC, d_end.ODERNO DESC 
                 LIMIT 1) AS EndOdo

            FROM truckinfo t
            LEFT JOIN (
                SELECT 
                    HORSEREGNO,
                    SUM(CASE WHEN INVOICED = 'Y' THEN INVOICELITERS ELSE ORDERLITER END) AS TotalLiters,
                    SUM(CASE WHEN INVOICED = 'Y' THEN INVOICEAMOUNT ELSE ORDERAMOUNT END) AS TotalCost,
                    COUNT(ODERNO) AS TotalOrders
                FROM dieseltrans
                WHERE CANCELORDER != 'Y'
                  AND ORDERDATE >= @StartDate AND ORDERDATE <= @EndDate
                GROUP BY HORSEREGNO
            ) trans ON t.REGISTRATIONO = trans.HORSEREGNO
            WHERE t.CRNUMBER = '999999'
              AND t.FLEETNO IS NOT NULL AND t.FLEETNO <> ''";

        // The optional filter is appended before ORDER BY, because the WHERE conditions must come
        // first. The matching parameter is added only when the clause is.
        if (operation.HasValue)
        {
            sql += " AND t.VEHGROUP = @Operation";
        }

        sql += " ORDER BY t.FLEETNO ASC";

        var parameters = new DynamicParameters();
        parameters.Add("StartDate", queryStartDate);
        parameters.Add("EndDate", queryEndDate);
        if (operation.HasValue)
        {
            parameters.Add("Operation", operation.Value);
        }

        var result = await connection.QueryAsync<dynamic>(sql, parameters);

        var details = new List<DieselMonthlyReportRow>();

        decimal fleetTotalLiters = 0;
        decimal fleetTotalCost = 0;
        int fleetTotalKilometers = 0;
        int fleetTotalOrders = 0;

        // Each row is dynamic, so every column is null-checked before it is converted.
        foreach (var r in result)
        {
            string fleetNo = r.FleetNo?.ToString() ?? "";
            string regNo = r.RegistrationNo?.ToString() ?? "";
            decimal totalLiters = r.TotalLiters != null ? Convert.ToDecimal(r.TotalLiters) : 0;
            decimal totalCost = r.TotalCost != null ? Convert.ToDecimal(r.TotalCost) : 0;
            int totalOrders = r.TotalOrders != null ? Convert.ToInt32(r.TotalOrders) : 0;
            
            int? startOdo = r.StartOdo != null ? Convert.ToInt32(r.StartOdo) : null;
            int? fallbackStartOdo = r.FallbackStartOdo != null ? Convert.ToInt32(r.FallbackStartOdo) : null;
            int? endOdo = r.EndOdo != null ? Convert.ToInt32(r.EndOdo) : null;

            // The last reading before the range is preferred, so distance driven since the
            // previous fill-up is counted. Without it, only the distance between fill-ups inside
            // the range is measured.
            int? startO = startOdo ?? fallbackStartOdo;

            int totalKilometers = 0;
            // For example, a start of 120000 and an end of 123500 give 3500 km. An end reading
            // that is equal or lower, or a missing reading, leaves 0.
            if (startO.HasValue && endOdo.HasValue && endOdo.Value > startO.Value)
            {
                totalKilometers = endOdo.Value - startO.Value;
            }

            // A truck with no fuel, cost, orders or distance is left out of both the rows and the
            // fleet totals.
            if (totalLiters == 0 && totalCost == 0 && totalOrders == 0 && totalKilometers == 0) continue;

            decimal kmL = 0;
            decimal rKm = 0;
            decimal l100km = 0;

            // The zero checks prevent a DivideByZeroException. For example, 3500 km, 1400 L and a
            // cost of 28000 give KmL 2.5, L100km 40 and RKm 8. The int kilometres are promoted to
            // decimal, so the division keeps its fraction.
            if (totalLiters > 0) kmL = totalKilometers / totalLiters;
            if (totalKilometers > 0)
            {
                rKm = totalCost / totalKilometers;
                l100km = totalLiters * 100 / totalKilometers;
            }

            details.Add(new DieselMonthlyReportRow
            {
                FleetNo = fleetNo,
                RegistrationNo = regNo,
                TotalOrders = totalOrders,
                TotalLiters = totalLiters,
                TotalCost = totalCost,
                StartOdo = startOdo,
                FallbackStartOdo = fallbackStartOdo,
                EndOdo = endOdo,
                TotalKilometers = totalKilometers,
                KmL = kmL,
                RKm = rKm,
                L100km = l100km
            });

            // Only rows that were kept add to the fleet sums.
            fleetTotalLiters += totalLiters;
            fleetTotalCost += totalCost;
            fleetTotalKilometers += totalKilometers;
            fleetTotalOrders += totalOrders;
        }

        decimal fleetAvgKmL = 0;
        decimal fleetAvgRKm = 0;
        decimal fleetAvgL100km = 0;

        // The fleet averages divide total by total, so they are weighted by volume rather than
        // being a mean of the per-truck ratios.
        if (fleetTotalLiters > 0) fleetAvgKmL = fleetTotalKilometers / fleetTotalLiters;
        if (fleetTotalKilometers > 0)
        {
            fleetAvgRKm = fleetTotalCost / fleetTotalKilometers;
            fleetAvgL100km = fleetTotalLiters * 100 / fleetTotalKilometers;
        }

        var report = new DieselMonthlyReport
        {
            Rows = details,
            FleetTotalLiters = fleetTotalLiters,
            FleetTotalCost = fleetTotalCost,
            FleetTotalKilometers = fleetTotalKilometers,
            FleetTotalOrders = fleetTotalOrders,
            FleetAverageKmL = fleetAvgKmL,
            FleetAverageRKm = fleetAvgRKm,
            FleetAverageL100km = fleetAvgL100km
        };

        return Ok(report);
    }
}
