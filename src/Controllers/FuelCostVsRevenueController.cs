/*
 * Serves two read-only GET endpoints, reachable under both the controller-name route and the fixed
 * fuel-cost-vs-revenue route, that supply selection lists for comparing fuel cost with revenue.
 * The lookups action takes a connection from the injected factory and runs two Dapper queries on
 * it, returning vehicle groups and site codes together. The periods action needs no database and
 * builds month ranges from the server's current date. The actions share only the factory field and
 * need no call order.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Route("api/fuel-cost-vs-revenue")]
    public partial class FuelCostVsRevenueController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;

        public FuelCostVsRevenueController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Suspended vehicle groups are left out, with a null SUSPENDED counted as not suspended.
        /// UNION removes duplicates across both tables, so a site code found in truckinfo and
        /// loadcons appears once, and the ORDER BY sorts the combined result.
        /// </summary>
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Both queries run on this one connection, so it is opened first unless the factory
            // already returned it open.
            if (connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
            }

            // 1. Query Vehicle Groups from vehgroups
            var vehicleGroupsSql = @"
                SELECT CODE AS Code, DESCRIPTION AS Description 
                FROM vehgroups 
                WHERE COALESCE(SUSPENDED, 'N') != 'Y' 
                ORDER BY Description ASC";

            // 2. Query Sites from truckinfo and loadcons sites
            var sitesSql = @"
                SELECT DISTINCT SITECODE AS Code, SITECODE AS Description 
                FROM truckinfo 
                WHERE SITECODE IS NOT NULL AND SITECODE <> ''
                UNION
                SELECT DISTINCT SITES AS Code, SITES AS Description 
                FROM loadcons 
                WHERE SITES IS NOT NULL AND SITES <> ''
                ORDER BY Description ASC";

            try
            {
                // The queries run one after the other, since the second is awaited only after the
                // first has finished on the same connection.
                var vehicleGroups = (await connection.QueryAsync<LookupItemDto>(vehicleGroupsSql)).ToList();
                var sites = (await connection.QueryAsync<LookupItemDto>(sitesSql)).ToList();

                return Ok(
                    new
                    {
                        vehicleGroups = vehicleGroups,
                        sites = sites
                    });
            }
            catch (Exception ex)
            {
                // A failure in either query gives a 500 with the exception text and no partial
                // lists.
                return StatusCode(500, new { message = "Failed to load lookups: " + ex.Message });
            }
        }

        /// <summary>
        /// Returns eleven ranges in this order: the latest rolling window, six earlier rolling
        /// windows, two calendar years and two financial years. Only the first is flagged as the
        /// current window.
        /// </summary>
        [HttpGet("available-periods")]
        public IActionResult GetAvailablePeriods()
        {
            var today = DateTime.Today;
            var options = new List<PeriodOptionDto>();

            // 1. Rolling 12-Month Windows (Current month and prior 6 months)
            var currentMonthStart = new DateTime(today.Year, today.Month, 1);

            // Latest/Default Rolling 12 months
            var startLatest = currentMonthStart.AddMonths(-11);
            // Both ends count as whole months, so start is eleven months back. For 15 Mar 2025,
            // start is Apr 2024 and the window is Apr 2024 - Mar 2025. Month names follow the
            // current culture.
            options.Add(new PeriodOptionDto
            {
                EndYear = currentMonthStart.Year,
                EndMonth = currentMonthStart.Month,
                StartYear = startLatest.Year,
                StartMonth = startLatest.Month,
                Label = $"Rolling 12 Months: {startLatest:MMM yyyy} - {currentMonthStart:MMM yyyy} (Latest)",
                WindowText = $"{startLatest:MMM yyyy} - {currentMonthStart:MMM yyyy}",
                IsCurrentWindow = true
            });

            // 6 past rolling windows back
            for (int i = 1; i <= 6; i++)
            {
                // Each step moves the whole window back one month; for 15 Mar 2025, i=1 gives Mar
                // 2024 - Feb 2025 and i=6 gives Oct 2023 - Sep 2024.
                var eMonthStart = currentMonthStart.AddMonths(-i);
                var sMonthStart = eMonthStart.AddMonths(-11);

                options.Add(new PeriodOptionDto
                {
                    EndYear = eMonthStart.Year,
                    EndMonth = eMonthStart.Month,
                    StartYear = sMonthStart.Year,
                    StartMonth = sMonthStart.Month,
                    Label = $"Ending {eMonthStart:MMMM yyyy} ({sMonthStart:MMM yyyy} - {eMonthStart:MMM yyyy})",
                    WindowText = $"{sMonthStart:MMM yyyy} - {eMonthStart:MMM yyyy}",
                    IsCurrentWindow = false
                });
            }

            // 2. Calendar Year (Jan - Dec) windows
            int currentYear = today.Year;
            int previousYear = currentYear - 1;

            // The current calendar year always runs to December, including months not yet reached.
            options.Add(new PeriodOptionDto
            {
                EndYear = currentYear,
                EndMonth = 12,
                StartYear = currentYear,
                StartMonth = 1,
                Label = $"Calendar Year {currentYear} (Jan {currentYear} - Dec {currentYear})",
                WindowText = $"Jan {currentYear} - Dec {currentYear}",
                IsCurrentWindow = false
            });

            options.Add(new PeriodOptionDto
            {
                EndYear = previousYear,
                EndMonth = 12,
                StartYear = previousYear,
                StartMonth = 1,
                Label = $"Calendar Year {previousYear} (Jan {previousYear} - Dec {previousYear})",
                WindowText = $"Jan {previousYear} - Dec {previousYear}",
                IsCurrentWindow = false
            });

            // 3. Financial Year (Apr - Mar) windows
            int fyEndYear = today.Month >= 4 ? currentYear + 1 : currentYear;
            // A financial year runs April to March, and from April onward the current one ends
            // next year. For May 2025, fyEndYear is 2026 (Apr 2025 - Mar 2026); for March 2025 it
            // is 2025 (Apr 2024 - Mar 2025).
            int fyStartYear1 = fyEndYear - 1;
            // This equals fyStartYear1 and serves as the end year of the prior financial year.
            int fyStartYear2 = fyEndYear - 1;
            // Start year of the prior financial year; for fyEndYear 2026 the prior range is Apr
            // 2024 - Mar 2025.
            int fyEndYear2 = fyStartYear1 - 1;

            options.Add(new PeriodOptionDto
            {
                EndYear = fyEndYear,
                EndMonth = 3,
                StartYear = fyStartYear1,
                StartMonth = 4,
                Label = $"Financial Year {fyStartYear1}/{fyEndYear} (Apr {fyStartYear1} - Mar {fyEndYear})",
                WindowText = $"Apr {fyStartYear1} - Mar {fyEndYear}",
                IsCurrentWindow = false
            });

            options.Add(new PeriodOptionDto
            {
                EndYear = fyStartYear2,
                EndMonth = 3,
                StartYear = fyEndYear2,
                StartMonth = 4,
                Label = $"Financial Year {fyEndYear2}/{fyStartYear2} (Apr {fyEndYear2} - Mar {fyStartYear2})",
                WindowText = $"Apr {fyEndYear2} - Mar {fyStartYear2}",
                IsCurrentWindow = false
            });

            // The list is returned in the order it was built.
            return Ok(options);
        }
    }
}
