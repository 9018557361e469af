/*
 * Builds a month-by-month diesel trend series that ends at a chosen month. It loads all
 * non-cancelled diesel transactions up to the end of that series, for trucks passing the fleet
 * filters, in one query. It then groups them by truck registration. For each month and each truck
 * it sums liters, cost, orders and odometer distance, then derives per-month efficiency ratios and
 * a full-month cost projection. The query's ordering matters, because the odometer baseline and
 * end readings are taken by position in each truck's list.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class DieselController : ControllerBase
{
    [HttpGet("monthly-trends")]
    public async Task<IActionResult> GetMonthlyTrends(
        [FromQuery] int? year = null,
        [FromQuery] int? month = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] int? operation = null,
        [FromQuery] int monthsCount = 12)
    {
        int selectedYear;
        int selectedMonth;

        // An endDate fixes the target month on its own. Otherwise year and month are used together
        // when both are given, and each missing part falls back to today.
        if (endDate != null)
        {
            selectedYear = endDate.Value.Year;
            selectedMonth = endDate.Value.Month;
        }
        else if (year != null && month != null)
        {
            selectedYear = year.Value;
            selectedMonth = month.Value;
        }
        else
        {
            // For example, a request with only year=2023, made in June, resolves to 2023-06.
            selectedYear = year ?? DateTime.Today.Year;
            selectedMonth = month ?? DateTime.Today.Month;
        }

        // These range checks also keep the DateTime constructors below from throwing for an
        // impossible year or month.
        if (selectedYear < 2000 || selectedYear > 2100) return BadRequest("Invalid year");
        if (selectedMonth < 1 || selectedMonth > 12) return BadRequest("Invalid month");

        // Define sets of months we are evaluating
        int countOfMonths = monthsCount > 0 ? monthsCount : 12;
        // A zero or negative monthsCount falls back to 12, and anything above 60 is reduced to 60.
        if (countOfMonths > 60) countOfMonths = 60; // cap

        var monthSeries = new List<(int Year, int Month)>();
        // Months are added oldest first, so the last entry is always the selected month. For
        // example, selecting 2024-02 with a count of 4 gives 2023-11, 2023-12, 2024-01 and
        // 2024-02, with the while loop borrowing a year whenever m drops to zero or below.
        for (int i = countOfMonths - 1; i >= 0; i--)
        {
            // compute month offset
            int m = selectedMonth - i;
            int y = selectedYear;
            while (m <= 0)
            {
                m += 12;
                y -= 1;
            }
            monthSeries.Add((y, m));
        }

        // Prepare a single end date boundary (latest month of the range)
        var lastMonthInSeries = monthSeries[monthSeries.Count - 1];
        // The query gets only this upper bound, so transactions before the first month are also
        // loaded and can serve as an odometer baseline for it.
        var seriesEndDate = new DateTime(lastMonthInSeries.Year, lastMonthInSeries.Month, DateTime.DaysInMonth(lastMonthInSeries.Year, lastMonthInSeries.Month));

        using var connection = _dbConnectionFactory.CreateConnection();

        var query = @"
            SELECT 
                d.HORSEREGNO,
                d.ORDERDATE,
                d.ORDERTIME,
                d.ODERNO,
                d.ODOREADING,
                d.INVOICED,
                d.INVOICELITERS,
                d.ORDERLITER,
                d.INVOICEAMOUNT,
                d.ORDERAMOUNT
            FROM dieseltrans d
            INNER JOIN truckinfo t ON t.REGISTRATIONO = d.HORSEREGNO
            WHERE d.CANCELORDER != 'Y'
              AND d.ORDERDATE <= @SeriesEnd
              AND t.CRNUMBER = '999999'
              AND t.FLEETNO IS NOT NULL AND t.FLEETNO <> ''";
        var parameters = new DynamicParameters();
        parameters.Add("SeriesEnd", seriesEndDate);

        if (operation != null)
        {
            // The operation filter is appended before the ORDER BY clause and passed as a
            // parameter rather than concatenated.
            query += " AND t.VEHGROUP = @Operation";
            parameters.Add("Operation", operation.Value);
        }

        // Sorting by truck and then by date, time and order number keeps each truck's list
        // chronological, which the first and last reading lookups below rely on.
        query += " ORDER BY d.HORSEREGNO, d.ORDERDATE ASC, d.ORDERTIME ASC, d.ODERNO ASC";

        var transactions = await connection.QueryAsync(query, parameters);

        // Group transactions and readings by truck
        var historyByTruck = new Dictionary<string, List<dynamic>>(StringComparer.OrdinalIgnoreCase);

        // Rows with a null or empty registration are skipped. The case-insensitive dictionary
        // merges registrations that differ only in letter case.
        foreach (var t in transactions)
        {
            string reg = t.HORSEREGNO?.ToString() ?? "";
            if (string.IsNullOrEmpty(reg)) continue;

            if (!historyByTruck.TryGetValue(reg, out var records))
            {
                records = new List<dynamic>();
                historyByTruck[reg] = records;
            }
            records.Add(t);
        }

        var trends = new List<DieselMonthlyTrendPoint>();
        // Index 0 is blank so that a month number from 1 to 12 indexes its label directly.
        string[] monthNames = ["", "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

        foreach (var monthTuple in monthSeries)
        {
            var monthYear = monthTuple.Year;
            var monthNum = monthTuple.Month;

            var monthStart = new DateTime(monthYear, monthNum, 1);
            var monthEnd = new DateTime(monthYear, monthNum, DateTime.DaysInMonth(monthYear, monthNum));

            decimal totalLiters = 0m;
            decimal totalCost = 0m;
            int totalKilometers = 0;
            int totalOrders = 0;

            foreach (var group in historyByTruck)
            {
                var records = group.Value;

                var monthTransactions = records.Where(t =>
                {
                    DateTime d = Convert.ToDateTime(t.ORDERDATE);
                    return d >= monthStart && d <= monthEnd;
                }).ToList();

                // Only earlier transactions with a positive odometer reading qualify, so that zero
                // or missing readings never become the baseline.
                var prevTransactions = records.Where(t =>
                {
                    DateTime d = Convert.ToDateTime(t.ORDERDATE);
                    int reading = t.ODOREADING != null ? Convert.ToInt32(t.ODOREADING) : 0;
                    return d < monthStart && reading > 0;
                }).ToList();

                decimal monthLiters = 0m;
                decimal monthCost = 0m;

                foreach (var tx in monthTransactions)
                {
                    string invoiced = tx.INVOICED?.ToString() ?? "";
                    // Invoiced rows count invoice liters and amount, and all other rows count the
                    // ordered figures, with nulls treated as zero.
                    var isInvoiced = invoiced == "Y";

                    monthLiters += isInvoiced
                        ? Convert.ToDecimal(tx.INVOICELITERS ?? 0)
                        : Convert.ToDecimal(tx.ORDERLITER ?? 0);
                    monthCost += isInvoiced
                        ? Convert.ToDecimal(tx.INVOICEAMOUNT ?? 0)
                        : Convert.ToDecimal(tx.ORDERAMOUNT ?? 0);
                }

                int monthOrders = monthTransactions.Count;

                int? lastReadingBefore = prevTransactions.Count > 0
                    ? Convert.ToInt32(prevTransactions[prevTransactions.Count - 1].ODOREADING)
                    : null;

                var readingTransactions = monthTransactions.Where(t =>
                {
                    int reading = t.ODOREADING != null ? Convert.ToInt32(t.ODOREADING) : 0;
                    return reading > 0;
                }).ToList();

                int? firstReadingInMonth = readingTransactions.Count > 0
                    ? Convert.ToInt32(readingTransactions[0].ODOREADING)
                    : null;
                int? lastReadingInMonth = readingTransactions.Count > 0
                    ? Convert.ToInt32(readingTransactions[readingTransactions.Count - 1].ODOREADING)
                    : null;

                // The last reading before the month is preferred as the baseline, falling back to
                // the first reading inside the month. For example, a prior reading of 10,000 and
                // month readings of 10,200 and 10,900 give 900 km, or 700 km without the prior
                // reading. Distance stays 0 when the odometer did not increase.
                int? startReading = lastReadingBefore ?? firstReadingInMonth;
                int monthKm = 0;
                if (startReading.HasValue && lastReadingInMonth.HasValue && lastReadingInMonth.Value > startReading.Value)
                {
                    monthKm = lastReadingInMonth.Value - startReading.Value;
                }

                if (monthLiters != 0m || monthCost != 0m || monthOrders != 0 || monthKm != 0)
                {
                    totalLiters += monthLiters;
                    totalCost += monthCost;
                    totalKilometers += monthKm;
                    totalOrders += monthOrders;
                }
            }

            // Each ratio is guarded so that a month with no liters or no kilometers yields 0
            // instead of dividing by zero.
            decimal kmPerLiter = totalLiters > 0m ? totalKilometers / totalLiters : 0m;
            decimal costPerKm = totalKilometers > 0 ? totalCost / totalKilometers : 0m;
            decimal litersPerKm = totalKilometers > 0 ? totalLiters / totalKilometers : 0m;

            int totalDays = DateTime.DaysInMonth(monthYear, monthNum);
            bool isCurrentMonth = monthYear == DateTime.Today.Year && monthNum == DateTime.Today.Month;
            // For the current month only the days so far count, at least 1. Every other month uses
            // its full length.
            int daysElapsed = isCurrentMonth
                ? Math.Max(1, Math.Min(DateTime.Today.Day, totalDays))
                : totalDays;
            decimal dailyAverage = daysElapsed > 0 ? totalCost / daysElapsed : 0m;
            // The provision projects the daily average over the whole month. For example, a cost
            // of 3,000 by day 10 of a 30-day month gives 300 a day and 9,000 in total. For a past
            // month it equals the total cost.
            decimal provisionTotal = Math.Round(dailyAverage * totalDays, 2);

            trends.Add(new DieselMonthlyTrendPoint
            {
                YearMonth = $"{monthYear}-{monthNum:D2}",
                MonthLabel = $"{monthNames[monthNum]} {monthYear}",
                Year = monthYear,
                Month = monthNum,
                TotalLiters = Math.Round(totalLiters, 1),
                TotalCost = Math.Round(totalCost, 2),
                TotalKilometers = totalKilometers,
                TotalOrders = totalOrders,
                KmL = Math.Round(kmPerLiter, 2),
                RKm = Math.Round(costPerKm, 2),
                L100km = Math.Round(litersPerKm * 100m, 2),
                ProvisionTotal = provisionTotal,
                DailyAverage = Math.Round(dailyAverage, 2),
                IsCurrentMonth = isCurrentMonth,
                DaysElapsed = daysElapsed,
                TotalDays = totalDays
            });
        }

        return Ok(new DieselMonthlyTrendsDto { Trends = trends });
    }
}
