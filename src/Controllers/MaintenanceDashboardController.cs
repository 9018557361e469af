/*
 * Serves the maintenance dashboard's filter options and builds parameterized SQL WHERE clauses
 * from the user's selections. GetFilters takes one connection from the injected factory, runs its
 * lookup queries one after another on it, and returns every result in one JSON object, or a 500 if
 * any query fails. The two private builders turn optional lists and dates into AND-joined
 * conditions plus a Dapper DynamicParameters. BuildWhereClause expects a query that aliases
 * jobcards as j and also has aliases d and p. BuildKiloWhereClause expects alias tk for truckinfo
 * and a row source m with DateVal, Y and M columns.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
public partial class MaintenanceDashboardController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;

    /// <summary>
    /// The connection factory is supplied by dependency injection; each request opens its own
    /// connection from it.
    /// </summary>
    public MaintenanceDashboardController(DbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// Served as GET api/MaintenanceDashboard/filters.
    /// </summary>
    [HttpGet("filters")]
    public async Task<IActionResult> GetFilters()
    {
        // The using declaration disposes the connection when the method returns. All eleven
        // queries below run one after another on this connection.
        using var connection = _dbConnectionFactory.CreateConnection();

        // Calendar years and months based on jobcard date
        var financialYearsQuery = @"
                SELECT DISTINCT CASE WHEN MONTH(JOBCARDDATE) >= 3 THEN YEAR(JOBCARDDATE) ELSE YEAR(JOBCARDDATE) - 1 END AS FinYear 
                FROM jobcards 
                WHERE JOBCARDDATE IS NOT NULL 
                ORDER BY FinYear DESC";
        // Calendar years and months are listed separately here, so a month value means that month
        // in any year. The year/month pairs query below counts only non-cancelled jobcards.
        var calendarYearsQuery = "SELECT DISTINCT YEAR(JOBCARDDATE) AS YearVal FROM jobcards WHERE JOBCARDDATE IS NOT NULL ORDER BY YearVal DESC";
        var monthsQuery = "SELECT DISTINCT MONTH(JOBCARDDATE) AS MonthVal FROM jobcards WHERE JOBCARDDATE IS NOT NULL ORDER BY MonthVal ASC";
        var yearMonthsQuery = @"
                SELECT DISTINCT YEAR(JOBCARDDATE) AS YearVal, MONTH(JOBCARDDATE) AS MonthVal
                FROM jobcards
                WHERE COALESCE(JOBCARDCANCEL, 'N') = 'N' AND JOBCARDDATE IS NOT NULL";

        // Unified fleets from both truckinfo and trailerainfo
        var unifiedFleetsQuery = @"
                SELECT FLEETNO AS FleetNo, REGISTRATIONO AS RegistrationNo, MAKE AS Make, MODEL AS Model, 'Truck' AS VehicleType, CATEGORY AS Category, VEHGROUP AS VehGroup, 0 AS TrailerPos
                FROM truckinfo WHERE FLEETNO IS NOT NULL AND FLEETNO <> '' AND CRNUMBER = '999999'
                UNION
                SELECT FLEETNO AS FleetNo, REGISTRATIONNO AS RegistrationNo, MAKE AS Make, MODEL AS Model, 'Trailer' AS VehicleType, CATEGORY AS Category, VEHGROUP AS VehGroup, TRAILERPOS AS TrailerPos
                FROM trailerainfo WHERE FLEETNO IS NOT NULL AND FLEETNO <> '' AND COMPANY = '999999'
                ORDER BY FleetNo ASC";

        // Category and vehicle group lookups leave out codes marked SUSPENDED = 'N' is false. A
        // null SUSPENDED also drops out here, unlike the COALESCE used for job cost descriptions.
        var categoriesQuery = "SELECT CODE AS Code, DESCRIPTION AS Description FROM vehcategories WHERE SUSPENDED = 'N' ORDER BY Description ASC";
        var groupsQuery = "SELECT CODE AS Code, DESCRIPTION AS Description FROM vehgroups WHERE SUSPENDED = 'N' ORDER BY Description ASC";
        var maintenancegroupsQuery = "SELECT autono AS Code, Description FROM Maintenancegroups ORDER BY Description ASC";
        var jobcardtypesQuery = "SELECT autono AS Code, description AS Description FROM jobcardtypes ORDER BY description ASC";
        var jobcostdescQuery = "SELECT autono AS Code, name AS Description FROM jobcostdesc WHERE COALESCE(SUSPENDED, 'N') <> 'Y' ORDER BY name ASC";
        var suppliersQuery = "SELECT CRNUMBER AS Code, CRNAME AS Description FROM subgeneralinfo WHERE SUBTYPES = 2 ORDER BY CRNAME ASC";

        try
        {
            // A financial year starts in March. A jobcard dated February 2024 counts in financial
            // year 2023, and one dated March 2024 counts in 2024.
            var financialYears = await connection.QueryAsync<int>(financialYearsQuery);
            var calendarYears = await connection.QueryAsync<int>(calendarYearsQuery);
            var months = await connection.QueryAsync<int>(monthsQuery);
            var yearMonths = await connection.QueryAsync<dynamic>(yearMonthsQuery);
            // UNION removes rows that are identical in every column. Trucks report TrailerPos 0,
            // and only trucks with CRNUMBER '999999' and trailers with COMPANY '999999' are
            // listed.
            var fleets = await connection.QueryAsync<dynamic>(unifiedFleetsQuery);
            var categories = await connection.QueryAsync<dynamic>(categoriesQuery);
            var groups = await connection.QueryAsync<dynamic>(groupsQuery);
            var maintenancegroups = await connection.QueryAsync<dynamic>(maintenancegroupsQuery);
            var jobcardtypes = await connection.QueryAsync<dynamic>(jobcardtypesQuery);
            var jobcostdescs = await connection.QueryAsync<dynamic>(jobcostdescQuery);
            var suppliers = await connection.QueryAsync<dynamic>(suppliersQuery);

            // The dynamic rows are projected into typed pairs so that the JSON carries Year and
            // Month property names.
            var yearMonthList = yearMonths.Select(x => new { Year = (int)x.YearVal, Month = (int)x.MonthVal }).ToList();

            return Ok(new
            {
                financialYears,
                calendarYears,
                months,
                yearMonths = yearMonthList,
                fleets,
                categories,
                groups,
                maintenancegroups,
                jobcardtypes,
                jobcostdescs,
                suppliers
            });
        }
        catch (Exception ex)
        {
            // A failure in any query returns nothing but this message, even if earlier queries
            // succeeded.
            return StatusCode(500, new { message = "Failed to load maintenance filter parameters: " + ex.Message });
        }
    }

    /// <summary>
    /// Each non-empty list adds one condition, so an empty or null list means no filtering on that
    /// field. The names j, d and p must match aliases in the caller's FROM/JOIN clause.
    /// </summary>
    private (string whereClause, DynamicParameters parameters) BuildWhereClause(
        List<int>? financialYears, List<int>? years, List<int>? months, List<string>? fleetNos, List<int>? categories, List<int>? groups, List<int>? maintenancegroups, List<int>? jobcardtypes, List<int>? jobcostdescs, List<string>? suppliers,
        DateTime? fromDate = null, DateTime? toDate = null)
    {
        // Cancelled jobcards are always excluded. Because the list starts non-empty, the clause
        // returned always begins with WHERE.
        var conditions = new List<string> { "COALESCE(j.JOBCARDCANCEL, 'N') = 'N'" };
        var parameters = new DynamicParameters();

        if (financialYears != null && financialYears.Count > 0)
        {
            var fyConditions = new List<string>();
            for (int i = 0; i < financialYears.Count; i++)
            {
                int fy = financialYears[i];
                // Take fy = 2023: the range runs from 2023-03-01 to 2024-02-29, since DaysInMonth
                // returns 29 for a leap-year February. For fy = 2024 it ends on 2025-02-28.
                DateTime fyStart = new DateTime(fy, 3, 1);
                DateTime fyEnd = new DateTime(fy + 1, 2, DateTime.DaysInMonth(fy + 1, 2));

                // Suffixing the loop index keeps parameter names unique when several financial
                // years are selected.
                string startParam = $"FyStart_{i}";
                string endParam = $"FyEnd_{i}";

                fyConditions.Add($"(j.JOBCARDDATE >= @{startParam} AND j.JOBCARDDATE <= @{endParam})");
                parameters.Add(startParam, fyStart);
                parameters.Add(endParam, fyEnd);
            }
            // Selected financial years are OR-ed together. The group is still AND-ed with every
            // other filter, so choosing both a financial year and a calendar year gives their
            // intersection.
            conditions.Add("(" + string.Join(" OR ", fyConditions) + ")");
        }

        if (years != null && years.Count > 0)
        {
            conditions.Add("YEAR(j.JOBCARDDATE) IN @CalendarYears");
            // Dapper expands a list parameter used with IN into one parameter per element.
            parameters.Add("CalendarYears", years);
        }

        if (months != null && months.Count > 0)
        {
            conditions.Add("MONTH(j.JOBCARDDATE) IN @Months");
            parameters.Add("Months", months);
        }

        if (fromDate.HasValue)
        {
            conditions.Add("j.JOBCARDDATE >= @FromDate");
            // .Date drops any time part, so the bound is midnight of the given day.
            parameters.Add("FromDate", fromDate.Value.Date);
        }

        if (toDate.HasValue)
        {
            conditions.Add("j.JOBCARDDATE <= @ToDate");
            parameters.Add("ToDate", toDate.Value.Date);
        }

        if (fleetNos != null && fleetNos.Count > 0)
        {
            // The values are compared against registration numbers. The effective registration is
            // d.regno, or else j.TRUCKREGNO, with empty strings treated as null. When both are
            // empty, the fleet number from d, falling back to j, is checked against fleets whose
            // truck or trailer registration is in the list.
            conditions.Add(@"
                    (COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) IN @FleetNos
                     OR (
                         COALESCE(d.regno, '') = '' 
                         AND COALESCE(j.TRUCKREGNO, '') = '' 
                         AND COALESCE(d.fleetno, j.FLEETNO) IN (
                             SELECT FLEETNO FROM truckinfo WHERE REGISTRATIONO IN @FleetNos AND CRNUMBER = '999999'
                             UNION
                             SELECT FLEETNO FROM trailerainfo WHERE REGISTRATIONNO IN @FleetNos AND COMPANY = '999999'
                          )
                      ))");
            parameters.Add("FleetNos", fleetNos);
        }

        if (categories != null && categories.Count > 0)
        {
            // The category is resolved in order: the jobcard's own VEHCATEGORY, then a truck or
            // trailer found by effective registration, then, only when there is no registration, a
            // truck or trailer found by fleet number. The first non-null value is compared.
            conditions.Add(@"
                    (COALESCE(
                        j.VEHCATEGORY,
                        (SELECT tk.CATEGORY FROM truckinfo tk WHERE tk.REGISTRATIONO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tk.CRNUMBER = '999999' LIMIT 1),
                        (SELECT tl.CATEGORY FROM trailerainfo tl WHERE tl.REGISTRATIONNO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tl.COMPANY = '999999' LIMIT 1),
                        (SELECT tk.CATEGORY FROM truckinfo tk WHERE COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) IS NULL AND tk.FLEETNO = COALESCE(d.fleetno, j.FLEETNO) AND tk.CRNUMBER = '999999' LIMIT 1),
                        (SELECT tl.CATEGORY FROM trailerainfo tl WHERE COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) IS NULL AND tl.FLEETNO = COALESCE(d.fleetno, j.FLEETNO) AND tl.COMPANY = '999999' LIMIT 1)
                    ) IN @Categories)");
            parameters.Add("Categories", categories);
        }

        if (groups != null && groups.Count > 0)
        {
            // Vehicle group is read only from the jobcard, with no fallback lookup.
            conditions.Add("j.VEHGROUP IN @Groups");
            parameters.Add("Groups", groups);
        }

        if (maintenancegroups != null && maintenancegroups.Count > 0)
        {
            // A maintenance group is matched through the jobcard types that belong to it, not
            // through a column on the row itself.
            conditions.Add("d.jobtypeselection IN (SELECT autono FROM jobcardtypes WHERE Maintgroup IN @MaintGroups)");
            parameters.Add("MaintGroups", maintenancegroups);
        }

        if (jobcardtypes != null && jobcardtypes.Count > 0)
        {
            conditions.Add("d.jobtypeselection IN @JobcardTypes");
            parameters.Add("JobcardTypes", jobcardtypes);
        }

        if (jobcostdescs != null && jobcostdescs.Count > 0)
        {
            conditions.Add("d.costdescription IN @JobcostDescs");
            parameters.Add("JobcostDescs", jobcostdescs);
        }

        if (suppliers != null && suppliers.Count > 0)
        {
            // Supplier codes are compared with p.ACCOUNTCODE, so the caller's query must join a
            // table under alias p.
            conditions.Add("p.ACCOUNTCODE IN @Suppliers");
            parameters.Add("Suppliers", suppliers);
        }

        string whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";
        return (whereClause, parameters);
    }

    /// <summary>
    /// Applies the same date logic to rows of m instead of jobcard dates. It has no job type, cost
    /// description or supplier filters, since those belong to jobcard detail rows.
    /// </summary>
    private (string whereClause, DynamicParameters parameters) BuildKiloWhereClause(
        List<int>? financialYears, List<int>? years, List<int>? months, List<string>? fleetNos, List<int>? categories, List<int>? groups, List<int>? maintenancegroups,
        DateTime? fromDate = null, DateTime? toDate = null)
    {
        // These fixed conditions keep the list non-empty, so this clause also always begins with
        // WHERE. A null SUSPENDED counts as not suspended.
        var conditions = new List<string> { "tk.CRNUMBER = '999999'", "COALESCE(tk.SUSPENDED, 'N') != 'Y'" };
        var parameters = new DynamicParameters();

        if (financialYears != null && financialYears.Count > 0)
        {
            var fyConditions = new List<string>();
            for (int i = 0; i < financialYears.Count; i++)
            {
                int fy = financialYears[i];
                DateTime fyStart = new DateTime(fy, 3, 1);
                DateTime fyEnd = new DateTime(fy + 1, 2, DateTime.DaysInMonth(fy + 1, 2));

                string startParam = $"FyStart_{i}";
                string endParam = $"FyEnd_{i}";

                // Financial years use the same March-to-February ranges as BuildWhereClause,
                // tested against m.DateVal.
                fyConditions.Add($"(m.DateVal >= @{startParam} AND m.DateVal <= @{endParam})");
                parameters.Add(startParam, fyStart);
                parameters.Add(endParam, fyEnd);
            }
            conditions.Add("(" + string.Join(" OR ", fyConditions) + ")");
        }

        if (years != null && years.Count > 0)
        {
            conditions.Add("m.Y IN @CalendarYears");
            parameters.Add("CalendarYears", years);
        }

        if (months != null && months.Count > 0)
        {
            conditions.Add("m.M IN @Months");
            parameters.Add("Months", months);
        }

        if (fromDate.HasValue)
        {
            conditions.Add("m.DateVal >= @FromDate");
            parameters.Add("FromDate", fromDate.Value.Date);
        }

        if (toDate.HasValue)
        {
            conditions.Add("m.DateVal <= @ToDate");
            parameters.Add("ToDate", toDate.Value.Date);
        }

        if (fleetNos != null && fleetNos.Count > 0)
        {
            // Unlike the jobcard filter, each value may match either a registration number or a
            // fleet number.
            conditions.Add("(tk.REGISTRATIONO IN @FleetNos OR tk.FLEETNO IN @FleetNos)");
            parameters.Add("FleetNos", fleetNos);
        }

        if (categories != null && categories.Count > 0)
        {
            // Category and group are taken straight from the truck record, without the fallback
            // chain used for jobcards.
            conditions.Add("tk.CATEGORY IN @Categories");
            parameters.Add("Categories", categories);
        }

        if (groups != null && groups.Count > 0)
        {
            conditions.Add("tk.VEHGROUP IN @Groups");
            parameters.Add("Groups", groups);
        }

        string whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";
        return (whereClause, parameters);
    }
}
