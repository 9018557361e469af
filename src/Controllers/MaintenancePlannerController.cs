/*
 * Serves the read side of a maintenance planner under api/maintenance-planner, with endpoints that
 * return active vehicles with their latest permits, the schedules overlapping a month along with
 * their job cards, trailer options and suppliers. Each action opens connections from the injected
 * factory, runs fixed SQL through Dapper and returns the rows as 200 OK. The vehicles endpoint
 * runs the truck and trailer queries at the same time on two connections, then the permit query on
 * a third. It merges the results in memory, and each output row comes from BuildVehiclePermitRow.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/maintenance-planner")]
public partial class MaintenancePlannerController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IAuditService _auditService;

    /// <summary>
    /// Both dependencies are checked here, so a missing registration fails when the controller is
    /// built rather than inside a request.
    /// </summary>
    public MaintenancePlannerController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
    {
        _dbConnectionFactory = dbConnectionFactory ?? throw new ArgumentNullException(nameof(dbConnectionFactory));
        _auditService = auditService ?? throw new ArgumentNullException(nameof(auditService));
    }

    [HttpGet("vehicles")]
    public async Task<IActionResult> GetPlannerVehicles([FromQuery] string? month = null)
    {
        DateTime monthStart;
        DateTime monthEnd;
        // A "yyyy-MM" month gets "-01" added before parsing. For example, "2024-02" gives
        // 2024-02-01 00:00 to 2024-02-29 23:59:59, and a blank or unparsable month falls back to
        // the current month.
        if (!string.IsNullOrWhiteSpace(month) && DateTime.TryParse(month + "-01", out DateTime parsedMonth))
        {
            monthStart = new DateTime(parsedMonth.Year, parsedMonth.Month, 1);
            monthEnd = new DateTime(parsedMonth.Year, parsedMonth.Month, DateTime.DaysInMonth(parsedMonth.Year, parsedMonth.Month), 23, 59, 59);
        }
        else
        {
            monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            monthEnd = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month), 23, 59, 59);
        }
        // GROUP BY FLEETNO gives one row per fleet number, with MAX choosing each column's value
        // from duplicate rows. A NULL SUSPENDED counts as active, and blank or NULL fleet numbers
        // are left out.
        const string trucksSql = @"
                SELECT 
                    t.FLEETNO as FleetNo,
                    MAX(t.REGISTRATIONO) as RegistrationNo,
                    'TRUCK' as VehicleType,
                    COALESCE(MAX(t.CRNUMBER), '999999') as CrNumber,
                    COALESCE(MAX(t.VEHGROUP), '') as VehGroup,
                    MAX(t.COFDATE) as CofDate
                FROM truckinfo t
                WHERE COALESCE(t.SUSPENDED, 'N') != 'Y' AND t.FLEETNO != '' AND t.FLEETNO IS NOT NULL
                GROUP BY t.FLEETNO
                ORDER BY t.FLEETNO ASC";

        // Mirrors the truck query so the two result sets can be concatenated, but here CrNumber is
        // read from COMPANY and defaults to an empty string.
        const string trailersSql = @"
                SELECT 
                    tr.FLEETNO as FleetNo,
                    MAX(tr.REGISTRATIONNO) as RegistrationNo,
                    'TRAILER' as VehicleType,
                    COALESCE(MAX(tr.COMPANY), '') as CrNumber,
                    COALESCE(MAX(tr.VEHGROUP), '') as VehGroup,
                    MAX(tr.COFDATE) as CofDate
                FROM trailerainfo tr
                WHERE COALESCE(tr.SUSPENDED, 'N') != 'Y' AND tr.FLEETNO != '' AND tr.FLEETNO IS NOT NULL
                GROUP BY tr.FLEETNO
                ORDER BY tr.FLEETNO ASC";

        // Run these independent database queries in parallel
        using var trucksConnection = _dbConnectionFactory.CreateConnection();
        // Each query gets its own connection so both can be in flight at once, since one
        // connection does not run overlapping commands.
        using var trailersConnection = _dbConnectionFactory.CreateConnection();
        var trucksTask = trucksConnection.QueryAsync<dynamic>(trucksSql, commandTimeout: 60);
        var trailersTask = trailersConnection.QueryAsync<dynamic>(trailersSql, commandTimeout: 60);

        var maxKmMap = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        // WhenAll throws if either query fails. The awaits below only collect results from tasks
        // that have already completed.
        await Task.WhenAll(trucksTask, trailersTask);

        var trucks = await trucksTask;
        var trailers = await trailersTask;

        // The derived table keeps only each registration and permit code's latest non-null expiry
        // date, though tied rows on that date all come back. DaysLeft is the expiry minus today in
        // days, so an expiry of 2024-03-10 read on 2024-03-01 gives 9, and expired permits go
        // negative.
        const string permitsSql = @"
                SELECT 
                    pe.REGNO as RegNo,
                    pt.CODE as PermitCode,
                    pt.DESCRIPTION as PermitName,
                    pe.EXPDATE as PermitExpDate,
                    DATEDIFF(pe.EXPDATE, CURRENT_DATE()) as DaysLeft
                FROM permitexpdates pe
                JOIN permittypes pt ON pe.CODE = pt.CODE
                INNER JOIN (
                    SELECT REGNO, CODE, MAX(EXPDATE) as max_exp
                    FROM permitexpdates
                    WHERE EXPDATE IS NOT NULL
                    GROUP BY REGNO, CODE
                ) latest ON pe.REGNO = latest.REGNO AND pe.CODE = latest.CODE AND pe.EXPDATE = latest.max_exp
                ORDER BY pe.EXPDATE ASC";

        // This connection is opened only after the truck and trailer queries finish, so the permit
        // query runs on its own.
        using var connection = _dbConnectionFactory.CreateConnection();
        var permits = await connection.QueryAsync<dynamic>(permitsSql, commandTimeout: 60);
        var permitsList = permits.ToList();
        // Permits are indexed by registration, ignoring case. The SQL's ascending expiry order
        // carries into each list, so the soonest expiry comes first.
        var permitsMap = new Dictionary<string, List<dynamic>>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in permitsList)
        {
            // A RegNo that is NULL or not a string becomes empty and is skipped, so that permit is
            // attached to no vehicle.
            string regNo = p.RegNo as string ?? "";
            if (!string.IsNullOrEmpty(regNo))
            {
                if (!permitsMap.TryGetValue(regNo, out var list))
                {
                    list = new List<dynamic>();
                    permitsMap[regNo] = list;
                }
                list.Add(p);
            }
        }

        // Fleet numbers are trimmed and upper-cased before grouping, so "ab1 " and "AB1" of the
        // same type collapse to one row, while a truck and a trailer sharing a number stay
        // separate. In each group the row with the highest HighestKm, rounded to a whole number,
        // is kept, and on a tie the first row in query order wins. BuildVehiclePermitRow runs for
        // every row, including those later dropped.
        var mergedVehicles = trucks.Concat(trailers)
            .Select(v => new
            {
                FleetNo = ((string)v.FleetNo ?? "").Trim().ToUpperInvariant(),
                VehicleType = ((string)v.VehicleType ?? "").Trim().ToUpperInvariant(),
                HighestKm = maxKmMap.TryGetValue(((string)v.FleetNo ?? "").Trim(), out var dist) ? dist : 0m,
                Row = (object)BuildVehiclePermitRow(v, maxKmMap, permitsMap)
            })
            .GroupBy(v => new { v.FleetNo, v.VehicleType })
            .Select(g => g.OrderByDescending(x => Convert.ToInt64(x.HighestKm)).First())
            .OrderBy(v => v.FleetNo)
            .Select(v => v.Row)
            .ToList();

        return Ok(mergedVehicles);
    }

    [HttpGet("schedules")]
    public async Task<IActionResult> GetSchedules([FromQuery] string? month = null)
    {
        DateTime monthStart;
        // Unlike the vehicles endpoint, the parsed value becomes monthStart directly. Whitespace
        // or any value that fails parsing after "-01" is added falls back to the first of the
        // current month.
        if (string.IsNullOrEmpty(month) || !DateTime.TryParse(month + "-01", out monthStart))
        {
            monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        }
        // monthEnd is 23:59:59 on the month's last day. For example, "2024-02" gives
        // 2024-02-01 to 2024-02-29 23:59:59.
        var monthEnd = monthStart.AddMonths(1).AddSeconds(-1);

        // A schedule is returned when its span overlaps the month, meaning its start is on or
        // before MonthEnd and its end is on or after MonthStart. Completed schedules prefer actual
        // start and end times over estimates, while others prefer estimates, and scheduledate is
        // the last fallback. A NULL status counts as PLANNED, and matching ignores case. For
        // example, an open schedule estimated from Jan 30 to Feb 2 appears in both January and
        // February.
        const string scheduleSql = @"
                SELECT 
                    autono as Id,
                    fleetno as FleetNo,
                    regno as RegNo,
                    vehicletype as VehicleType,
                    scheduledate as ScheduleDate,
                    servicetypeid as ServiceTypeId,
                    servicetypename as ServiceTypeName,
                    status as Status,
                    notes as Notes,
                    estimatedkilos as EstimatedKilos,
                    supplierid as SupplierId,
                    suppliername as SupplierName,
                    startat as StartAt,
                    endat as EndAt,
                    est_startat as EstStartAt,
                    est_endat as EstEndAt,
                    trailera_fleetno as TrailerAFleetNo,
                    trailera_regno as TrailerARegNo,
                    trailerb_fleetno as TrailerBFleetNo,
                    trailerb_regno as TrailerBRegNo,
                    createdby as CreatedBy,
                    createddate as CreatedDate,
                    updateddate as UpdatedDate
                FROM maintenance_schedules
                WHERE (
                    (UPPER(COALESCE(status, 'PLANNED')) = 'COMPLETED' 
                     AND COALESCE(startat, est_startat, scheduledate) <= @MonthEnd 
                     AND COALESCE(endat, est_endat, startat, est_startat, scheduledate) >= @MonthStart)
                    OR
                    (UPPER(COALESCE(status, 'PLANNED')) != 'COMPLETED' 
                     AND COALESCE(est_startat, startat, scheduledate) <= @MonthEnd 
                     AND COALESCE(est_endat, endat, est_startat, startat, scheduledate) >= @MonthStart)
                )
                ORDER BY CASE WHEN UPPER(COALESCE(status, 'PLANNED')) = 'COMPLETED' THEN COALESCE(startat, est_startat, scheduledate) ELSE COALESCE(est_startat, startat, scheduledate) END ASC, fleetno ASC";

        using var connection = _dbConnectionFactory.CreateConnection();
        // Dapper maps each column alias onto the MaintenanceScheduleDto property of the same name.
        var schedules = await connection.QueryAsync<MaintenanceScheduleDto>(scheduleSql, new { MonthStart = monthStart, MonthEnd = monthEnd });
        var items = schedules.ToList();

        // With no schedules the job-card query is skipped, which saves a round trip.
        if (items.Count > 0)
        {
            // Dapper expands IN @ScheduleIds into one parameter per id. The LEFT JOIN keeps cards
            // that have no matching type, and for those JobTypeName is NULL. Cancelled cards are
            // left out, and a NULL JOBCARDCANCEL counts as not cancelled.
            const string linksSql = @"
                    SELECT 
                        j.JOBCARDNO as JobCardNo,
                        j.maintenancescheduleid as MaintenanceScheduleId,
                        j.JOBCARDDATE as JobCardDate,
                        j.COMPLETED as Completed,
                        j.JOBCARDTYPE as JobCardType,
                        jt.description as JobTypeName,
                        j.TOTALCOSTINCL as TotalCostIncl,
                        j.FLEETNO as FleetNo,
                        j.TRUCKREGNO as TruckRegNo
                    FROM jobcards j
                    LEFT JOIN jobcardtypes jt ON j.JOBCARDTYPE = jt.autono
                    WHERE j.maintenancescheduleid IN @ScheduleIds AND COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'
                    ORDER BY j.JOBCARDNO ASC";

            var scheduleIds = items.Select(x => x.Id).ToList();
            var linkedJobCards = await connection.QueryAsync<LinkedJobCardDto>(linksSql, new { ScheduleIds = scheduleIds });
            // Cards are grouped by schedule id and keep JOBCARDNO order within each group.
            var linksDict = linkedJobCards.ToList().GroupBy(j => j.MaintenanceScheduleId).ToDictionary(g => g.Key, g => g.ToList());

            foreach (var item in items)
            {
                // Schedules that have no linked cards keep their LinkedJobCards value unchanged.
                if (linksDict.TryGetValue(item.Id, out var linked))
                {
                    item.LinkedJobCards = linked;
                }
            }
        }

        return Ok(items);
    }

    [HttpGet("trailers")]
    public async Task<IActionResult> GetTrailers()
    {
        // Uses the same active-trailer filter as the vehicles endpoint but without grouping, so a
        // fleet number stored on several rows yields several options.
        const string sql = @"
                SELECT 
                    tr.FLEETNO as FleetNo,
                    tr.REGISTRATIONNO as RegistrationNo
                FROM trailerainfo tr
                WHERE COALESCE(tr.SUSPENDED, 'N') != 'Y' AND tr.FLEETNO != '' AND tr.FLEETNO IS NOT NULL
                ORDER BY tr.FLEETNO ASC";
        using var connection = _dbConnectionFactory.CreateConnection();
        var rows = await connection.QueryAsync<TrailerOptionDto>(sql);
        return Ok(rows);
    }

    [HttpGet("suppliers")]
    public async Task<IActionResult> GetSuppliers()
    {
        // Returns only subgeneralinfo rows whose SUBTYPES is 2 and whose name is not empty, sorted
        // by name, as dynamic rows with Id and Name.
        const string sql = @"
                SELECT 
                    CRNUMBER as Id, 
                    CRNAME as Name 
                FROM subgeneralinfo 
                WHERE SUBTYPES = 2 AND COALESCE(CRNAME, '') != '' 
                ORDER BY CRNAME ASC";
        using var connection = _dbConnectionFactory.CreateConnection();
        var rows = await connection.QueryAsync<dynamic>(sql);
        return Ok(rows);
    }
}
