/*
 * Serves two read-only endpoints, each reachable under both route prefixes. One queries the
 * vehgroups table for groups that are not suspended. The other builds a fixed list of selectable
 * twelve-month reporting windows from the server's current date, without touching the database.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/twelvemonthgrossprofit")]
    [Route("api/management-reports/12-month-gross-profit")]
    public class TwelveMonthGrossProfitController : ControllerBase
    {
        /// <summary>
        /// Injected per controller instance; each action opens its own connection from it rather
        /// than sharing one.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public TwelveMonthGrossProfitController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            // The using declaration disposes the connection when the method exits, including when
            // the catch block returns the 500.
            using var connection = _dbConnectionFactory.CreateConnection();
            // COALESCE makes a NULL SUSPENDED count as 'N', so only rows explicitly marked 'Y' are
            // excluded.
            const string groupsSql = @"
                SELECT CODE AS Code, DESCRIPTION AS Description 
                FROM vehgroups 
                WHERE COALESCE(SUSPENDED, 'N') != 'Y' 
                ORDER BY Description ASC";

            try
            {
                // ToList reads all rows before the connection is disposed, so the result no longer
                // depends on the open connection.
                var groups = (await connection.QueryAsync<dynamic>(groupsSql)).ToList();
                return Ok(new { groups });
            }
            catch (Exception ex)
            {
                // Any query failure becomes a 500 whose body carries the exception message.
                return StatusCode(500, new { message = "Failed to load lookups: " + ex.Message });
            }
        }

        [HttpGet("available-periods")]
        public async Task<IActionResult> GetAvailablePeriods()
        {
            // Today is the server's local date with no time part, so every window below follows
            // the server clock.
            var now = DateTime.Today;
            var options = new List<TwelveMonthPeriodOptionDto>();

            // 1. Current running 12 Months window ending in the current month
            var currentStartDate = new DateTime(now.Year, now.Month, 1);
            // Go by the values, not the names: currentStartDate, the first of this month, is the
            // window's end, and currentEndDate, eleven months earlier, is its start. In May, the
            // window runs from June of the previous year through May.
            var currentEndDate = currentStartDate.AddMonths(-11);
            options.Add(new TwelveMonthPeriodOptionDto
            {
                EndYear = currentStartDate.Year,
                EndMonth = currentStartDate.Month,
                StartYear = currentEndDate.Year,
                StartMonth = currentEndDate.Month,
                Label = $"Last 12 Months: {currentEndDate:MMM yyyy} - {currentStartDate:MMM yyyy} (Current)",
                WindowText = $"{currentEndDate:MMM yyyy} - {currentStartDate:MMM yyyy}",
                IsCurrentWindow = true
            });

            // 2. Preceding 6 months offsets
            for (int offset = 1; offset <= 6; offset++)
            {
                // Offsets 1 to 6 give windows ending one to six months back. In May, offset 1 ends
                // in April and starts in May of the previous year.
                var pastMonthDate = currentStartDate.AddMonths(-offset);
                var pastStartDate = pastMonthDate.AddMonths(-11);
                options.Add(new TwelveMonthPeriodOptionDto
                {
                    EndYear = pastMonthDate.Year,
                    EndMonth = pastMonthDate.Month,
                    StartYear = pastStartDate.Year,
                    StartMonth = pastStartDate.Month,
                    Label = $"Ending {pastMonthDate:MMMM yyyy} ({pastStartDate:MMM yyyy} - {pastMonthDate:MMM yyyy})",
                    WindowText = $"{pastStartDate:MMM yyyy} - {pastMonthDate:MMM yyyy}",
                    IsCurrentWindow = false
                });
            }

            // 3. Calendar Years & Financial Years
            int currentYear = now.Year;
            int previousYear = currentYear - 1;
            // Financial years run April to March. In March the year ends this March. From April on
            // it rolls forward and ends next March.
            int currentFyEndYear = now.Month >= 4 ? currentYear + 1 : currentYear;
            int currentFyStartYear = currentFyEndYear - 1;

            // Calendar-year windows span all twelve months even when later months have not yet
            // arrived.
            options.Add(new TwelveMonthPeriodOptionDto
            {
                EndYear = currentYear,
                EndMonth = 12,
                StartYear = currentYear,
                StartMonth = 1,
                Label = $"Calendar Year {currentYear} (Jan {currentYear} - Dec {currentYear})",
                WindowText = $"Jan {currentYear} - Dec {currentYear}",
                IsCurrentWindow = false
            });
            options.Add(new TwelveMonthPeriodOptionDto
            {
                EndYear = previousYear,
                EndMonth = 12,
                StartYear = previousYear,
                StartMonth = 1,
                Label = $"Calendar Year {previousYear} (Jan {previousYear} - Dec {previousYear})",
                WindowText = $"Jan {previousYear} - Dec {previousYear}",
                IsCurrentWindow = false
            });
            options.Add(new TwelveMonthPeriodOptionDto
            {
                EndYear = currentFyEndYear,
                EndMonth = 3,
                StartYear = currentFyStartYear,
                StartMonth = 4,
                Label = $"Financial Year {currentFyStartYear}/{currentFyEndYear} (Apr {currentFyStartYear} - Mar {currentFyEndYear})",
                WindowText = $"Apr {currentFyStartYear} - Mar {currentFyEndYear}",
                IsCurrentWindow = false
            });

            // The list always holds ten options in this order: current window, six earlier
            // windows, two calendar years, one financial year.
            return Ok(options);
        }

        /// <summary>
        /// Describes a single month inside a window. The string properties default to empty, so
        /// they are never null on a new instance.
        /// </summary>
        private class MonthWindow
        {
            public int Index { get; set; }
            public int Year { get; set; }
            public int Month { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public string MonthKey { get; set; } = string.Empty;
            public string Label { get; set; } = string.Empty;
            public string ShortName { get; set; } = string.Empty;
        }
    }
}
