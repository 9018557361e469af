/*
 * Serves a vehicle's diesel log for one month or an explicit date range, with distance and fuel
 * economy for each fill. GetVehicleLogs first reads the latest positive odometer reading before
 * the range. It then fetches the non-cancelled orders in the range, joined to driver, depot and
 * creator names. It walks those rows in date-then-odometer order, passing each positive reading
 * forward as the next row's start kilos. Litres are pooled across fills until a full fill closes a
 * block, and only then are km/L and L/100 km set.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using System.Threading.Tasks;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class DieselController : ControllerBase
{
    /// <summary>
    /// Get diesel transaction logs for a specific vehicle and month.
    /// Where startKilos is the EndKilos of the previous month.
    /// </summary>
    [HttpGet("vehicle-logs")]
    public async Task<IActionResult> GetVehicleLogs([FromQuery] string registrationNo, [FromQuery] int? year = null, [FromQuery] int? month = null, [FromQuery] DateTime? startDate = null, [FromQuery] DateTime? endDate = null)
    {
        // An empty or whitespace registration returns 400 before any database work.
        if (string.IsNullOrWhiteSpace(registrationNo))
        {
            return BadRequest("Registration number is required");
        }

        DateTime start;
        DateTime end;

        // Both bounds must be supplied; if only one is given, it is ignored and the month path is
        // used.
        if (startDate.HasValue && endDate.HasValue)
        {
            // Explicitly requested date range takes precedence
            start = startDate.Value.Date;
            end = endDate.Value.Date;
        }
        else
        {
            // Defaults and range checks apply only on the month path, e.g. year 2024 with month 2
            // gives 1 Feb to 29 Feb.
            var y = year ?? DateTime.Today.Year;
            var m = month ?? DateTime.Today.Month;

            if (y < 2000 || y > 2100) return BadRequest("Invalid year");
            if (m < 1 || m > 12) return BadRequest("Invalid month");

            // Define date range for the month
            start = new DateTime(y, m, 1);
            end = new DateTime(y, m, DateTime.DaysInMonth(y, m));
        }

        using var connection = _dbConnectionFactory.CreateConnection();

        // Seeds the odometer chain. Cancelled orders and non-positive readings are skipped, and
        // same-day ties resolve to the highest reading, then the latest time and order number.
        var previousMonthEndKilosSql = @"
                SELECT ODOREADING 
                FROM dieseltrans 
                WHERE HORSEREGNO = @RegNo 
                  AND CANCELORDER != 'Y' 
                  AND ORDERDATE < @StartDate 
                  AND ODOREADING > 0
                ORDER BY ORDERDATE DESC, ODOREADING DESC, ORDERTIME DESC, ODERNO DESC 
                LIMIT 1";

        // Null when no earlier reading exists; it becomes 0 below, which the loop treats as an
        // unknown start.
        var previousMonthLastOdo = await connection.QueryFirstOrDefaultAsync<int?>(previousMonthEndKilosSql, new { RegNo = registrationNo, StartDate = start });

        // The CASE pushes rows without a positive reading after the rows that have one on the same
        // date, so readings climb within each day.
        var sql = @"
                SELECT 
                    d.ODERNO,
                    d.ORDERDATE,
                    d.ORDERTIME,
                    d.DRIVERNUMBER,
                    dr.DRIVERNAMES AS DriverName,
                    dr.DRIVERSURENAME AS DriverSurname,
                    dep.DEPOTNAME AS DepotName,
                    d.ORDERLITER,
                    d.ORDERAMOUNT,
                    d.INVOICELITERS,
                    d.INVOICEAMOUNT,
                    d.INVOICED,
                    COALESCE(d.SINVOICED, 'N') AS SINVOICED,
                    COALESCE(d.invoicenumber, '0') AS invoicenumber,
                    d.ODOREADING,
                    d.fuelfulltype,
                    d.KWSORDER,
                    d.telegram_slip_path,
                    d.telegram_slip_uploaded,
                    d.telegram_slip_count,
                    w.SLNNAME AS CreatedBy
                FROM dieseltrans d
                LEFT JOIN drivers dr ON d.DRIVERNUMBER = dr.DRIVERNO
                LEFT JOIN diesel_depots dep ON d.DEPOTCODE = dep.DEPOTCODE
                LEFT JOIN workemail w ON d.ORDERBYCODE = w.SLNCODE
                WHERE d.HORSEREGNO = @RegNo 
                  AND d.CANCELORDER != 'Y' 
                  AND d.ORDERDATE >= @StartDate 
                  AND d.ORDERDATE <= @EndDate
                ORDER BY d.ORDERDATE ASC, CASE WHEN d.ODOREADING > 0 THEN d.ODOREADING ELSE 99999999 END ASC, d.ORDERTIME ASC, d.ODERNO ASC";

        var rows = await connection.QueryAsync<dynamic>(sql, new { RegNo = registrationNo, StartDate = start, EndDate = end });
        var result = new List<DieselVehicleLogDto>();

        // prevEndKilos chains the last positive reading, lastKnownReading is where the last block
        // closed, lastReadingInRunningBlock is where that block began, and currentBlockLiters
        // pools litres not yet assigned to a block.
        int prevEndKilos = previousMonthLastOdo ?? 0;
        int lastKnownReading = prevEndKilos; // Odometer reading that closed the last block
        int lastReadingInRunningBlock = prevEndKilos; // Start reading of the last closed block
        decimal currentBlockLiters = 0; // Tracks all liters since lastKnownReading

        foreach (var row in rows)
        {
            int orderNo = Convert.ToInt32(row.ODERNO);
            string date = row.ORDERDATE != null ? ((DateTime)row.ORDERDATE).ToString("yyyy-MM-dd") : "";

            string invoiced = row.INVOICED?.ToString() ?? "N";

            // Invoice figures win only when INVOICED is exactly "Y" and the invoice column is
            // non-null; otherwise order figures are used, or 0.
            decimal liters = (invoiced == "Y" && row.INVOICELITERS != null)
                ? Convert.ToDecimal(row.INVOICELITERS)
                : (row.ORDERLITER != null ? Convert.ToDecimal(row.ORDERLITER) : 0m);
            decimal amount = (invoiced == "Y" && row.INVOICEAMOUNT != null)
                ? Convert.ToDecimal(row.INVOICEAMOUNT)
                : (row.ORDERAMOUNT != null ? Convert.ToDecimal(row.ORDERAMOUNT) : 0m);

            int odoReading = row.ODOREADING != null ? Convert.ToInt32(row.ODOREADING) : 0;

            // A null fuelfulltype counts as 0, so it is a full fill; only a value of 1 marks a
            // partial fill.
            bool isFullFill = Convert.ToInt32(row.fuelfulltype ?? 0) != 1;

            // Start is the previous positive reading in this walk, not only the one before the
            // range, so a row without a reading still gets a start but has TotalKilos 0.
            int startKilos = prevEndKilos;
            int endKilos = odoReading;
            int totalKilos = (startKilos > 0 && endKilos > startKilos) ? (endKilos - startKilos) : 0;

            decimal kmL = 0;
            decimal literKm = 0;

            // Example: the chain starts at 10000, then a partial fill of 40 L at 10200 pools 40 L
            // without closing. A full fill of 60 L at 10500 gives 500 km over 100 L, so 5 km/L and
            // 20 L/100 km.
            if (odoReading > lastKnownReading)
            {
                // Reading beyond the last closed block: accumulate liters until a full fill
                int currentBlockKm = (lastKnownReading > 0) ? (odoReading - lastKnownReading) : ((startKilos > 0 && odoReading > startKilos) ? (odoReading - startKilos) : 0);

                currentBlockLiters += liters;

                // A full fill closes the block
                if (isFullFill && currentBlockKm > 0 && currentBlockLiters > 0)
                {
                    kmL = currentBlockKm / currentBlockLiters;
                    literKm = currentBlockLiters / currentBlockKm;

                    // Reset block
                    lastReadingInRunningBlock = (lastKnownReading > 0) ? lastKnownReading : prevEndKilos;
                    lastKnownReading = odoReading;
                    currentBlockLiters = 0;
                }
            }
            else
            {
                // Reading at or below the last closed block: measure against that block's start
                int currentBlockKm = (lastReadingInRunningBlock > 0) ? (odoReading - lastReadingInRunningBlock) : ((startKilos > 0 && odoReading > startKilos) ? (odoReading - startKilos) : 0);

                // Only this row's litres are used here; the pooled litres and block markers are
                // left untouched.
                if (isFullFill && currentBlockKm > 0 && liters > 0)
                {
                    kmL = currentBlockKm / liters;
                    literKm = liters / currentBlockKm;
                }
            }

            result.Add(new DieselVehicleLogDto
            {
                ODERNO = orderNo,
                ORDERDATE = date,
                ORDERTIME = row.ORDERTIME?.ToString() ?? "",
                DRIVERNUMBER = row.DRIVERNUMBER?.ToString() ?? "",
                DriverName = row.DriverName?.ToString() ?? "",
                DriverSurname = row.DriverSurname?.ToString() ?? "",
                DepotName = row.DepotName?.ToString() ?? "",
                Liters = liters,
                Amount = amount,
                StartKilos = startKilos,
                EndKilos = endKilos,
                TotalKilos = totalKilos,
                KmL = kmL,
                ConsumptionL100 = literKm * 100,
                IsFullFill = isFullFill,
                Invoiced = invoiced,
                SInvoiced = row.SINVOICED?.ToString() ?? "N",
                InvoiceNumber = row.invoicenumber?.ToString() ?? "0",
                KWSORDER = row.KWSORDER?.ToString() ?? "",
                CreatedBy = row.CreatedBy?.ToString() ?? "",
                telegram_slip_path = row.telegram_slip_path?.ToString(),
                telegram_slip_uploaded = row.telegram_slip_uploaded?.ToString() ?? "N",
                telegram_slip_count = row.telegram_slip_count != null ? Convert.ToInt32(row.telegram_slip_count) : 0
            });

            // Only positive readings advance the chain, so rows without a reading do not reset the
            // next row's start kilos.
            if (odoReading > 0) prevEndKilos = odoReading;
        }

        return Ok(result);
    }
}
